/*
 * Fills a Word or RTF template by bookmark name. Each template bookmark becomes a field, and its
 * name prefix sorts it into one of three kinds: fill-in text or image, a "KeepIf" conditional
 * section, or a "RepeatForEach" section. Initialize loads the template, adds it to the export
 * package, binds one navigator to the template and one to the output document, and sorts the
 * fields into the three collections. RenderPage imports template content into the output document,
 * and ProcessRenderPage then fills, prunes or repeats bookmarks there. repeatContentDict and
 * renderRepeatContent carry repeat state from one RenderPage call to the next, and Finalize
 * removes the last pending repeat copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;
using QuaneVo.Api.ReportMgmt;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocIO;
using Entity = Syncfusion.DocIO.DLS.Entity;
using System.Drawing;

namespace QuaneVo.Api.Export
{
    public class RtfMerger : BaseMerger
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// The source document. Its content is imported into the output on each fresh render, and
        /// repeat sections are cloned from it.
        /// </summary>
        private WordDocument template;
        /// <summary>
        /// Used only by AddRepeatContentV2 to read a repeat bookmark's content from the template.
        /// </summary>
        private BookmarksNavigator templateBookmarksNavigator;
        /// <summary>
        /// Bound to the output document. Every replace or delete through it acts on the bookmark
        /// last passed to MoveToBookmark, so callers move to the bookmark first.
        /// </summary>
        private BookmarksNavigator bookmarksNavigator;

        /// <summary>
        /// Maps a repeat bookmark name to the value that started its repeat. A later row with the
        /// same non-empty value appends another copy. A different or empty value ends the repeat
        /// and removes the key.
        /// </summary>
        private IDictionary<string, string> repeatContentDict = new Dictionary<string, string>();
        /// <summary>
        /// True when the last ProcessRenderPage left a repeat open. The next RenderPage then
        /// processes the existing document before deciding whether to import the template again.
        /// </summary>
        private bool renderRepeatContent = false;

        protected RtfMergeExportPackage exportPackage;
        protected FieldDataCollection fillInData = new FieldDataCollection();
        protected FieldDataCollection keepContentData = new FieldDataCollection();
        protected FieldDataCollection repeatContenttData = new FieldDataCollection();

        public RtfMerger(PageInfo pageInfo) : base(pageInfo)
        {
        }

        protected override void Initialize(BaseExportPackage package)
        {
            // Throws InvalidCastException if any other package type is passed.
            exportPackage = (RtfMergeExportPackage)package;

            template = GetReportTemplate(pageInfo, null);

            // "_GoBack" is the hidden bookmark Word uses for the last edit position. It is removed
            // so it never reaches the output document.
            if (template.Bookmarks["_GoBack"] != null)
                template.Bookmarks.Remove(template.Bookmarks["_GoBack"]);

            // The template is handed to the package before Open, and the output navigator is built
            // only after Open.
            exportPackage.AddTemplate(template);
            exportPackage.Open();

            templateBookmarksNavigator = new BookmarksNavigator(template);
            bookmarksNavigator = new BookmarksNavigator(exportPackage.Document);

            // Fields come from the template's bookmarks. PopulateFieldCollections and
            // FixOverlappingBookmarks both read fieldDataArray, so they run after this.
            InitializeData(ExtractFields(pageInfo, template));

            PopulateFieldCollections();
            FixOverlappingBookmarks();
        }

        /// <summary>
        /// Sorts fieldDataArray by FieldDataType into the fill-in, keep and repeat collections. A
        /// type not named in the switch goes into none of them.
        /// </summary>
        private void PopulateFieldCollections()
        {
            RtfFieldData rtfFieldData;
            foreach (FieldData fieldData in this.fieldDataArray)
            {
                rtfFieldData = (RtfFieldData)fieldData;
                switch (rtfFieldData.FieldDataType)
                {
                    case RtfFieldDataType.FillIn:
                        fillInData.Add(rtfFieldData);
                        break;
                    case RtfFieldDataType.KeepContent:
                        keepContentData.Add(rtfFieldData);
                        break;
                    case RtfFieldDataType.RepeatContent:
                        repeatContenttData.Add(rtfFieldData);
                        break;
                }
            }
        }

        /// <summary>
        /// For each field bookmark whose end marker directly follows the start of another field's
        /// bookmark, the end is reinserted one slot earlier. Example: children [StartA, StartB,
        /// EndA] have EndA at index 2, and inserting it at index 1 puts it ahead of StartB. Because
        /// a previous sibling exists, index is at least 1, so index - 1 is never negative.
        /// </summary>
        private void FixOverlappingBookmarks()
        {
            Bookmark s_Bookmark;
            string b_Bookmark;
            foreach (RtfFieldData rtfFieldData in fieldDataArray)
            {
                // If last bookmark start is right before a bookmark end, move it up one item if its in the fields array 
                // this effective trims a bookmark which overlaps another one
                s_Bookmark = template.Document.Bookmarks[rtfFieldData.pdfMap.FieldName];
                if (s_Bookmark != null && s_Bookmark.BookmarkEnd != null
                    && s_Bookmark.BookmarkEnd.PreviousSibling is BookmarkStart)
                {
                    b_Bookmark = ((BookmarkStart)s_Bookmark.BookmarkEnd.PreviousSibling).Name;
                    if (b_Bookmark != s_Bookmark.Name && fieldDataArray.ContainsName(b_Bookmark))
                    {
                        try
                        {
                            BookmarkEnd bookmarkEnd = s_Bookmark.BookmarkEnd;
                            WParagraph wParagraph = s_Bookmark.BookmarkEnd.OwnerParagraph;
                            int index = wParagraph.ChildEntities.IndexOf(bookmarkEnd);
                            wParagraph.ChildEntities.Insert(index - 1, bookmarkEnd);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e);
                            // The DocIO failure is logged, then reported as a user message that
                            // names the broken bookmark.
                            throw new WrUserMessage("WordTemplateBookmarkErrorMsg", WrUserMessageType.Id, this.pageInfo, s_Bookmark.Name);
                        }
                    }
                }
            }
        }

        protected override void Finalize(bool exceptionThrown)
        {
            // After a failure only the templates are closed. Otherwise open repeat copies are
            // stripped, and one render is forced if no row arrived, so the output still holds the
            // template once.
            if (exceptionThrown == true)
            {
                exportPackage.CloseTemplates();
            }
            else
            {
                RemoveRepeatContentParagraphs();
                if (!pageRendered)
                    RenderPage(0);
            }
        }

        /// <summary>
        /// The merged output is treated as a single page, and every field uses pageIdx 0.
        /// </summary>
        protected override int GetPageCount() { return 1; }

        /// <summary>
        /// Picks the template source in this order. A named template is fetched through report
        /// management. Without an embedded template, PdfTemplate is a name to fetch. An embedded
        /// RTF template is the PdfTemplate text itself, encoded as UTF-8. Any other embedded
        /// template is PdfTemplate decoded from base64.
        /// </summary>
        private static WordDocument GetReportTemplate(PageInfo pageInfo, string templateName)
        {
            if (templateName != null)
                return new WordDocument(new MemoryStream(ReportMgmtBase.GetObject(pageInfo, null).GetTemplate(templateName)),
                    GetTemplateFormatType(pageInfo, templateName));

            if (string.IsNullOrEmpty(pageInfo.Report.EmbeddedPdfTemplate))
              return new WordDocument(new MemoryStream(ReportMgmtBase.GetObject(pageInfo, null).GetTemplate(pageInfo.Report.PdfTemplate)),
                    GetTemplateFormatType(pageInfo, null));

            if (pageInfo.Report.TemplateType == Reports.Report.ReportTemplateType.Rtf)
              return new WordDocument(new MemoryStream(Encoding.UTF8.GetBytes(pageInfo.Report.PdfTemplate)), 
                GetTemplateFormatType(pageInfo, null));

            return new WordDocument(new MemoryStream(Base64Encoding.Decode(pageInfo.Report.PdfTemplate)),
                GetTemplateFormatType(pageInfo, null));
        }

        /// <summary>
        /// A template name's extension wins, compared case-insensitively, so "Form.DOCX" gives
        /// Docx. A name with no or unknown extension gives AutoDetect. Without a name, the report's
        /// TemplateType decides.
        /// </summary>
        private static FormatType GetTemplateFormatType(PageInfo pageInfo, string templateName)
        {
            if (!string.IsNullOrEmpty(templateName))
            {
                switch (Path.GetExtension(templateName).ToLower())
                {
                    case ".rtf":
                        return FormatType.Rtf;
                    case ".doc":
                        return FormatType.Doc;
                    case ".docx":
                        return FormatType.Docx;
                    default:
                        return FormatType.AutoDetect;
                }
            }

            switch (pageInfo.Report.TemplateType)
            {
                case Reports.Report.ReportTemplateType.Rtf:
                    return FormatType.Rtf;
                case Reports.Report.ReportTemplateType.Doc:
                    return FormatType.Doc;
                case Reports.Report.ReportTemplateType.Docx:
                    return FormatType.Docx;
                default:
                    return FormatType.AutoDetect;
            }
        }

        /// <summary>
        /// Classifies by prefix after leading spaces, ignoring case. For example " keepifPaid"
        /// becomes KeepContent and "RepeatForEachLine" becomes RepeatContent. Any other name keeps
        /// the FieldDataType that RtfFieldData starts with.
        /// </summary>
        protected override FieldData GetFieldData(PdfMap pdfMap)
        {
            RtfFieldData rtfFieldData = new RtfFieldData();
            rtfFieldData.pdfMap = pdfMap;
            rtfFieldData.pageIdx = 0;
            if (pdfMap.FieldName.TrimStart().StartsWith("KeepIf", StringComparison.OrdinalIgnoreCase))
                rtfFieldData.FieldDataType = RtfFieldDataType.KeepContent;
            else if (pdfMap.FieldName.TrimStart().StartsWith("RepeatForEach", StringComparison.OrdinalIgnoreCase))
                rtfFieldData.FieldDataType = RtfFieldDataType.RepeatContent;
            return rtfFieldData;
        }

        /// <summary>
        /// While a repeat is open, the current row is first processed against the already appended
        /// copy. Only when that pass ends the repeat does the method import a fresh template and
        /// process the same row there. The first import passes true and later imports pass false.
        /// </summary>
        protected override void RenderPage(int pageIdx)
        {
            if (renderRepeatContent)
            {
                renderRepeatContent = ProcessRenderPage();
                if (renderRepeatContent)
                    return;
            }

            if (!pageRendered)
                exportPackage.Document.ImportContent(template, true);
            else
                exportPackage.Document.ImportContent(template, false);

            renderRepeatContent = ProcessRenderPage();
            pageRendered = true;
        }

        /// <summary>
        /// Returns true when at least one repeat section got another copy appended, which is how
        /// RenderPage knows a repeat is still open.
        /// </summary>
        private bool ProcessRenderPage()
        {
            bool result = false;
            Bookmark bookmark;
            System.Drawing.Image image;
            WPicture picture;
            float resolutionScalingFactor;

            // Fill in data
            foreach (RtfFieldData rtfFieldData in fillInData)
            {
                // Lookups go to the output document. Each handled bookmark is removed afterwards,
                // so a later pass finds only bookmarks that came in with newly imported or cloned
                // content.
                bookmark = exportPackage.Document.Bookmarks[rtfFieldData.pdfMap.FieldName];
                if (bookmark != null)
                {
                    bookmarksNavigator.MoveToBookmark(rtfFieldData.pdfMap.FieldName);
                    switch (rtfFieldData.pdfMap.FieldType)
                    {
                        case PdfMapDataType.Text:
                            try
                            {
                                // A null cell value is written as empty text.
                                bookmarksNavigator.ReplaceBookmarkContent(rtfFieldData.pdfMap.CellValue == null ? "" : rtfFieldData.pdfMap.CellValue, true);
                            }
                            catch (Exception e)
                            {
                                logger.Error(e);
                                throw new WrUserMessage("WordTemplateBookmarkFillinErrorMsg", WrUserMessageType.Id, this.pageInfo, bookmark.Name);
                            }
                            break;
                        case PdfMapDataType.Image:
                            try
                            {
                                bookmarksNavigator.ReplaceBookmarkContent("", true);
                            } 
                            catch (Exception e)
                            {
                                logger.Error(e);
                                throw new WrUserMessage("WordTemplateBookmarkFillinErrorMsg", WrUserMessageType.Id, this.pageInfo, bookmark.Name);
                            }
                            // For image fields, CellValue holds base64 image bytes, which are
                            // turned into an Image to read its resolution.
                            image = (System.Drawing.Image)TypeDescriptor.GetConverter(typeof(System.Drawing.Image)).ConvertFrom(Base64Encoding.Decode(rtfFieldData.pdfMap.CellValue));
                            picture = bookmarksNavigator.InsertParagraphItem(ParagraphItemType.Picture) as WPicture;
                            // Scales by resolution relative to 75 dpi, in percent. At 96 dpi: 96 *
                            // 100 / 75 = 128, and at 75 dpi the scale is 100.
                            resolutionScalingFactor = image.VerticalResolution * 100.0f / 75.0f; 
                            picture.WidthScale = picture.HeightScale = resolutionScalingFactor;
                            picture.LoadImage((byte[])new ImageConverter().ConvertTo(image, typeof(byte[])));
                            break;
                    }

                    // The bookmark is dropped once it is filled, so later passes skip this field.
                    RemoveBookmark(bookmark);
                }
            }

            // Prune keep content for false conditional
            foreach (RtfFieldData rtfFieldData in keepContentData)
            {
                bookmark = exportPackage.Document.Bookmarks[rtfFieldData.pdfMap.FieldName];
                if (bookmark != null)
                {
                    bookmarksNavigator.MoveToBookmark(rtfFieldData.pdfMap.FieldName);
                    // Only "false" (any case) or "0" removes the section. Any other value,
                    // including null, keeps the content and drops just the bookmark.
                    if (string.Compare(rtfFieldData.pdfMap.CellValue, "false", true) == 0
                        || string.Compare(rtfFieldData.pdfMap.CellValue, "0", true) == 0)
                        RemoveBookmarkContent(bookmark);
                    else
                        RemoveBookmark(bookmark);
                }
            }

            // Repeat content rows and pages
            foreach (RtfFieldData rtfFieldData in repeatContenttData)
            {
                bookmark = exportPackage.Document.Bookmarks[rtfFieldData.pdfMap.FieldName];
                if (bookmark != null)
                {
                    bookmarksNavigator.MoveToBookmark(rtfFieldData.pdfMap.FieldName);
                    // The first time a repeat bookmark is seen, a non-empty value opens a repeat,
                    // and an empty value deletes the section outright.
                    if (!renderRepeatContent)
                    {
                        if (!string.IsNullOrEmpty(rtfFieldData.pdfMap.CellValue))
                        {
                            result = true;
                            repeatContentDict.Add(rtfFieldData.pdfMap.FieldName, rtfFieldData.pdfMap.CellValue);
                        }
                        else
                        {
                            RemoveBookmarkContent(bookmark);
                        }
                    }
                    else
                    {
                        // During a repeat, a matching non-empty value continues it. Otherwise the
                        // pending copy, already filled with this row's data, is deleted and the
                        // key is dropped.
                        if (repeatContentDict.ContainsKey(rtfFieldData.pdfMap.FieldName))
                        {
                            if (!string.IsNullOrEmpty(rtfFieldData.pdfMap.CellValue) && repeatContentDict[rtfFieldData.pdfMap.FieldName] == rtfFieldData.pdfMap.CellValue)
                            {
                                result = true;
                            }
                            else { 
                                RemoveBookmarkContent(bookmark);
                                repeatContentDict.Remove(rtfFieldData.pdfMap.FieldName);
                            }
                        }
                    }
                }
            }
            // Even with a repeat pending, this becomes false if none of the repeat bookmarks can
            // still be found.
            if (result)
                result = AddRepeatContentParagraphs();

            return result;
        }
        
        /// <summary>
        /// Removes the bookmark from the output document's collection so that later lookups by its
        /// name return null.
        /// </summary>
        private void RemoveBookmark(Bookmark bookmark)
        {
            if (bookmark != null)
            {
                exportPackage.Document.Bookmarks.Remove(bookmark);
            }
        }

        /// <summary>
        /// Deletes what a bookmark encloses. The navigator must already be on this bookmark. A
        /// bookmark spanning a whole table row deletes the row. One inside a single cell is
        /// emptied. One that crosses cells otherwise, or is only half inside a table, raises a user
        /// message.
        /// </summary>
        private void RemoveBookmarkContent(Bookmark bookmark)
        {
            if (bookmark.BookmarkEnd != null)
            {
                EntityType bookmarkStartParentEntityType = bookmark.BookmarkStart.OwnerParagraph.Owner.EntityType;
                EntityType bookmarkEndEntityType = bookmark.BookmarkEnd.OwnerParagraph.Owner.EntityType;
                if (bookmarkStartParentEntityType == EntityType.TableCell
                    && bookmarkEndEntityType == EntityType.TableCell)
                {
                    WTableCell startCell = bookmark.BookmarkStart.OwnerParagraph.Owner as WTableCell;
                    WTableCell endCell = bookmark.BookmarkEnd.OwnerParagraph.Owner as WTableCell;
                    WTableRow parentRow = startCell.OwnerRow;
                    
                    // A whole row means the start is in the first cell's first paragraph and the
                    // end is in the last cell's last paragraph.
                    if (parentRow.Cells[0] == startCell
                        && parentRow.Cells[parentRow.Cells.Count - 1] == endCell
                        && bookmark.BookmarkStart.OwnerParagraph.PreviousSibling == null 
                        && bookmark.BookmarkEnd.OwnerParagraph.NextSibling == null)
                    {
                        // The bookmark is removed before its row, and the row is then taken out of
                        // its owning table.
                        RemoveBookmark(bookmark);
                        ((WTable)parentRow.Owner).Rows.Remove(parentRow);
                    }
                    else if (startCell == endCell)
                    {
                        bookmarksNavigator.ReplaceBookmarkContent("", false);
                        RemoveBookmark(bookmark);
                    }
                    else
                    {
                        throw new WrUserMessage("WordTemplateBookmarkErrorMsg", WrUserMessageType.Id, this.pageInfo, bookmark.Name);
                    }
                }
                else if (bookmarkStartParentEntityType == EntityType.TableCell
                    || bookmarkEndEntityType == EntityType.TableCell)
                {
                    throw new WrUserMessage("WordTemplateBookmarkErrorMsg", WrUserMessageType.Id, this.pageInfo, bookmark.Name);
                }
                else
                {
                    bookmarksNavigator.DeleteBookmarkContent(false);
                    RemoveBookmark(bookmark);
                }
            }
            else
            {
                bookmarksNavigator.DeleteBookmarkContent(false);
                RemoveBookmark(bookmark);
            }
        }

        /// <summary>
        /// Appends another copy for each pending repeat whose bookmark still exists in the output.
        /// Keys whose bookmark is gone are gathered and removed after the loop, because the
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        private bool AddRepeatContentParagraphs()
        {
            bool result = false;
            List<string> rowKeyList = new List<string>();
            Bookmark bookmark, templateBookmark;
            
            foreach (KeyValuePair<string, string> kv in repeatContentDict)
            {
                bookmark = exportPackage.Document.Bookmarks[kv.Key];
                if (bookmark == null)
                {
                    rowKeyList.Add(kv.Key);
                }
                else
                {
                    result = true;
                    templateBookmark = template.Bookmarks[kv.Key];
                    // Repeats anchored in a table cell grow by whole rows, and all others grow by
                    // copied body content.
                    if (templateBookmark.BookmarkStart.OwnerParagraph.Owner != null
                        && templateBookmark.BookmarkStart.OwnerParagraph.Owner.EntityType == EntityType.TableCell)
                    {
                        AddRepeatTableRow(templateBookmark, bookmark, kv.Key);
                    }
                    else
                    {
                        AddRepeatContentV2(bookmark, kv.Key);
                    }
                }
            }

            foreach (string rowKey in rowKeyList)
                repeatContentDict.Remove(rowKey);

            return result;
        }

        /// <summary>
        /// Clones the template row that contains the bookmark (the cell's owner) and adds it at the
        /// end of the output table. The old bookmark goes first, so the clone's same-named bookmark
        /// is the one the next pass finds, and its paragraph gets zero spacing after it.
        /// </summary>
        private void AddRepeatTableRow(Bookmark templateBookmark, Bookmark bookmark, string key)
        {
            WTableRow clonedRow = (WTableRow)templateBookmark.BookmarkStart.OwnerParagraph.Owner.Owner.Clone();
            WTable parentTable = (WTable)bookmark.BookmarkStart.OwnerParagraph.Owner.Owner.Owner;
            exportPackage.Document.Bookmarks.Remove(bookmark);
            parentTable.Rows.Add(clonedRow);

            exportPackage.Document.Bookmarks[key].BookmarkStart.OwnerParagraph.ParagraphFormat.AfterSpacing = 0;
        }

        /// <summary>
        /// Inserts a clone of the template's bookmark paragraph directly after the output paragraph
        /// holding the bookmark, once the old bookmark is removed.
        /// </summary>
        private void AddRepeatContentV1(Bookmark templateBookmark, Bookmark bookmark, string key)
        {
            WParagraph clonedParagraph = (WParagraph)templateBookmark.BookmarkStart.OwnerParagraph.Clone();
            int insertPosition = bookmark.BookmarkStart.OwnerParagraph.OwnerTextBody.ChildEntities.IndexOf(bookmark.BookmarkStart.OwnerParagraph) + 1;
            WParagraph existingParagraph = bookmark.BookmarkStart.OwnerParagraph;
            exportPackage.Document.Bookmarks.Remove(bookmark);
            existingParagraph.OwnerTextBody.ChildEntities.Insert(insertPosition, clonedParagraph);
        }

        /// <summary>
        /// Copies the template bookmark's content and wraps the copied items in start and end
        /// markers named after the key, so the next pass can find them. Clones are inserted after
        /// the paragraph holding the old end marker. With the end paragraph at index 5 and three
        /// copied items, the clones land at 6, 7 and 8.
        /// </summary>
        private void AddRepeatContentV2(Bookmark bookmark, string key)
        { 
            int insertPosition = bookmark.BookmarkEnd.OwnerParagraph.OwnerTextBody.ChildEntities.IndexOf(bookmark.BookmarkEnd.OwnerParagraph);
            WParagraph existingParagraph = bookmark.BookmarkEnd.OwnerParagraph;
            exportPackage.Document.Bookmarks.Remove(bookmark);
            
            templateBookmarksNavigator.MoveToBookmark(key);
            TextBodyPart textBodyPart = templateBookmarksNavigator.GetBookmarkContent();
            ((WParagraph)textBodyPart.BodyItems.FirstItem).ChildEntities.Insert(0, new BookmarkStart(template, key));
            ((WParagraph)textBodyPart.BodyItems.LastItem).ChildEntities.Add(new BookmarkEnd(template, key));
            Bookmark templateBookmark = template.Bookmarks[key];
            int index;
            index = templateBookmark.BookmarkStart.OwnerParagraph.ChildEntities.IndexOf(templateBookmark.BookmarkStart);
            // If a KeepIf bookmark starts immediately before this repeat in the template, its
            // markers are also wrapped around each copy, so the condition applies to every
            // repetition.
            if (index > 0)
            {
                Entity p = templateBookmark.BookmarkStart.OwnerParagraph.ChildEntities[index - 1];
                if (p.EntityType == EntityType.BookmarkStart
                    && ((BookmarkStart)p).Name.StartsWith("KeepIf"))
                {
                    ((WParagraph)textBodyPart.BodyItems.FirstItem).ChildEntities.Insert(0, new BookmarkStart(template, ((BookmarkStart)p).Name));
                    ((WParagraph)textBodyPart.BodyItems.LastItem).ChildEntities.Add(new BookmarkEnd(template, ((BookmarkStart)p).Name));
                }
            }

            existingParagraph.AppendBookmarkStart(key);
            foreach (Entity bodyItem in textBodyPart.BodyItems)
               existingParagraph.OwnerTextBody.ChildEntities.Insert(++insertPosition, bodyItem.Clone());
            existingParagraph.AppendBookmarkEnd(key);
        }

        /// <summary>
        /// Runs from Finalize. A still-open repeat has a trailing copy that was appended for a row
        /// that never came, so that copy is deleted.
        /// </summary>
        private void RemoveRepeatContentParagraphs()
        {
            Bookmark bookmark;
            foreach (KeyValuePair<string, string> kv in repeatContentDict)
            {
                bookmark = exportPackage.Document.Bookmarks[kv.Key];
                if (bookmark != null)
                {
                    bookmarksNavigator.MoveToBookmark(kv.Key);
                    RemoveBookmarkContent(bookmark);
                }
            }
        }

        protected override void PopulateField(PdfMap pdfMap, int pageIdx, String value)
        {
            // The "!nl!" token becomes a newline, so "A!nl!B" is stored as "A\nB".
            if (value.IndexOf("!nl!") != -1)
                value = value.Replace("!nl!", "\n");

            InitializeField(pdfMap, pageIdx, value);
        }

        /// <summary>
        /// Builds one Rtf PdfMap per bookmark, skipping "_GoBack", and returns the list sorted. Any
        /// exception makes it return null instead of throwing.
        /// </summary>
        private static ReportPdfMapCollection ExtractFields(PageInfo pageInfo, WordDocument template)
        {
            try
            {
                ReportPdfMapCollection fieldList = new ReportPdfMapCollection(pageInfo);
                foreach (Bookmark bookmark in template.Bookmarks)
                {
                    if (bookmark.Name != "_GoBack")
                    {
                        PdfMap pdfMap = new PdfMap(PdfMapType.Rtf);
                        pdfMap.FieldName = bookmark.Name;
                        fieldList.Add(pdfMap);
                    }
                }

                fieldList.Sort();
                return fieldList;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists a template's fields without exporting. The loaded document is closed in the
        /// finally block even when extraction fails.
        /// </summary>
        public static ReportPdfMapCollection GetFields(PageInfo pageInfo, string templateName)
        {
            WordDocument wordDocument = null;
            try
            {
                wordDocument = GetReportTemplate(pageInfo, templateName);
                return ExtractFields(pageInfo, wordDocument);
            }
            finally
            {
                if (wordDocument != null)
                    wordDocument.Close();
            }
        }
    }
}
