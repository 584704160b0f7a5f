// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.DocIO.DLS): the Word document
// and the bookmarks navigator. Reading and writing are done by DocxFormat (.docx parts) and RtfFormat (RTF).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Syncfusion.DocIO.DLS
{
    /// <summary>
    /// A Word document: one body of paragraphs and tables, read from and saved to .docx or .rtf
    /// (.doc is saved as RTF text; binary .doc files cannot be read).
    /// </summary>
    public class WordDocument
    {
        /// <summary>A new, empty document.</summary>
        public WordDocument()
        {
            Body = new WTextBody();
            Bookmarks = new BookmarkCollection(this);
        }

        /// <summary>Reads a document from a stream in the given format (AutoDetect: from its first bytes).</summary>
        public WordDocument(Stream stream, FormatType formatType) : this()
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            byte[] data = copy.ToArray();
            if (data.Length >= 2 && data[0] == 'P' && data[1] == 'K')
            {
                DocxFormat.Read(this, data);
                LoadedFormat = FormatType.Docx;
            }
            else if (data.Length >= 4 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0)
            {
                throw new NotSupportedException("Binary Word 97-2003 (.doc) files cannot be read; save the template as .docx or .rtf.");
            }
            else
            {
                RtfFormat.Read(this, data);
                LoadedFormat = FormatType.Rtf;
            }
        }

        /// <summary>The document body.</summary>
        internal WTextBody Body { get; private set; }

        /// <summary>The .docx package the document came from (its other parts are written back), or null.</summary>
        internal byte[] Package { get; set; }

        /// <summary>The w:document element of the package, without its body, or null.</summary>
        internal XElement DocumentElement { get; set; }

        /// <summary>The body's final w:sectPr (page size and margins), or null.</summary>
        internal XElement SectionProperties { get; set; }

        internal FormatType LoadedFormat { get; private set; } = FormatType.Docx;

        /// <summary>The document itself.</summary>
        public WordDocument Document
        {
            get { return this; }
        }

        /// <summary>The bookmarks.</summary>
        public BookmarkCollection Bookmarks { get; private set; }

        /// <summary>
        /// Appends a copy of another document's content. The first import also takes the source's package,
        /// page setup and styles; each later import starts on a new page.
        /// </summary>
        public void ImportContent(WordDocument source, bool importStyles)
        {
            if (Package == null && source.Package != null)
            {
                Package = source.Package;
                DocumentElement = new XElement(source.DocumentElement);
            }
            if (SectionProperties == null && source.SectionProperties != null)
            {
                SectionProperties = new XElement(source.SectionProperties);
            }
            if (Body.ChildEntities.Count > 0)
            {
                WParagraph pageBreak = new WParagraph();
                pageBreak.ChildEntities.Add(new WTextRange(new XElement(Wml.W + "r",
                    new XElement(Wml.W + "br", new XAttribute(Wml.W + "type", "page")))));
                Body.ChildEntities.Add(pageBreak);
            }
            foreach (Entity item in source.Body.ChildEntities)
            {
                Body.ChildEntities.Add(item.Clone());
            }
        }

        /// <summary>Writes the document: Docx as a .docx package, Rtf and Doc as RTF text.</summary>
        public void Save(Stream stream, FormatType formatType)
        {
            if (formatType == FormatType.AutoDetect)
            {
                formatType = LoadedFormat;
            }
            if (formatType == FormatType.Docx)
            {
                DocxFormat.Write(this, stream);
            }
            else
            {
                RtfFormat.Write(this, stream);
            }
            stream.Flush();
        }

        /// <summary>Releases the document's content.</summary>
        public void Close()
        {
            foreach (Entity item in Body.ChildEntities)
            {
                Body.ChildEntities.Remove(item);
            }
            Package = null;
            DocumentElement = null;
        }

        /// <summary>Every paragraph item of the document, in document order (table cells included).</summary>
        internal IEnumerable<ParagraphItem> AllParagraphItems()
        {
            return ItemsOf(Body);
        }

        internal static IEnumerable<ParagraphItem> ItemsOf(WTextBody body)
        {
            foreach (Entity item in body.ChildEntities)
            {
                if (item is WParagraph)
                {
                    foreach (Entity child in ((WParagraph)item).ChildEntities)
                    {
                        yield return (ParagraphItem)child;
                    }
                }
                else if (item is WTable)
                {
                    foreach (Entity row in ((WTable)item).Rows)
                    {
                        foreach (Entity cell in ((WTableRow)row).Cells)
                        {
                            foreach (ParagraphItem child in ItemsOf((WTableCell)cell))
                            {
                                yield return child;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works on the content of one bookmark at a time: reads, replaces or deletes what lies between its
    /// start and end, and inserts items after its start.
    /// </summary>
    public class BookmarksNavigator
    {
        private readonly WordDocument document;
        private Bookmark current;

        /// <summary>A navigator over a document's bookmarks.</summary>
        public BookmarksNavigator(WordDocument document)
        {
            this.document = document;
        }

        /// <summary>Makes the named bookmark the current one.</summary>
        public void MoveToBookmark(string name)
        {
            current = document.Bookmarks[name];
            if (current == null)
            {
                throw new ArgumentException("No bookmark named " + name + " in the document.");
            }
        }

        /// <summary>Replaces the current bookmark's content with text, formatted as its first run when saveFormatting.</summary>
        public void ReplaceBookmarkContent(string text, bool saveFormatting)
        {
            XElement runProperties = DeleteContent(saveFormatting);
            if (text.Length > 0)
            {
                InsertAfterStart(WTextRange.Create(text, runProperties));
            }
        }

        /// <summary>Deletes the current bookmark's content.</summary>
        public void DeleteBookmarkContent(bool saveFormatting)
        {
            DeleteContent(saveFormatting);
        }

        /// <summary>Inserts a new item after the current bookmark's start and returns it.</summary>
        public ParagraphItem InsertParagraphItem(ParagraphItemType type)
        {
            WPicture picture = new WPicture();
            InsertAfterStart(picture);
            return picture;
        }

        /// <summary>
        /// A detached copy of the current bookmark's content, as paragraphs (and tables between them): the
        /// first holds what follows the start in its paragraph, the last what precedes the end.
        /// </summary>
        public TextBodyPart GetBookmarkContent()
        {
            TextBodyPart part = new TextBodyPart();
            WParagraph startParagraph = current.BookmarkStart.OwnerParagraph;
            int startIndex = startParagraph.ChildEntities.IndexOf(current.BookmarkStart);
            if (current.BookmarkEnd == null)
            {
                part.BodyItems.Add(CopyItems(startParagraph, startIndex + 1, startParagraph.ChildEntities.Count));
                return part;
            }
            WParagraph endParagraph = current.BookmarkEnd.OwnerParagraph;
            int endIndex = endParagraph.ChildEntities.IndexOf(current.BookmarkEnd);
            if (startParagraph == endParagraph)
            {
                part.BodyItems.Add(CopyItems(startParagraph, startIndex + 1, endIndex));
                return part;
            }
            part.BodyItems.Add(CopyItems(startParagraph, startIndex + 1, startParagraph.ChildEntities.Count));
            EntityCollection body = startParagraph.OwnerTextBody.ChildEntities;
            Entity endItem = AncestorIn(endParagraph, startParagraph.Owner);
            int from = body.IndexOf(startParagraph) + 1;
            int to = endItem == null ? body.Count : body.IndexOf(endItem);
            for (int i = from; i < to; i++)
            {
                part.BodyItems.Add(body[i].Clone());
            }
            if (endItem == endParagraph)
            {
                part.BodyItems.Add(CopyItems(endParagraph, 0, endIndex));
            }
            return part;
        }

        private static WParagraph CopyItems(WParagraph paragraph, int from, int to)
        {
            WParagraph copy = paragraph.CloneEmpty();
            for (int i = from; i < to; i++)
            {
                copy.ChildEntities.Add(paragraph.ChildEntities[i].Clone());
            }
            return copy;
        }

        /// <summary>The entity holding item that sits directly in owner, or null.</summary>
        private static Entity AncestorIn(Entity item, Entity owner)
        {
            while (item != null && item.Owner != owner)
            {
                item = item.Owner;
            }
            return item;
        }

        private void InsertAfterStart(ParagraphItem item)
        {
            WParagraph paragraph = current.BookmarkStart.OwnerParagraph;
            paragraph.ChildEntities.Insert(paragraph.ChildEntities.IndexOf(current.BookmarkStart) + 1, item);
        }

        /// <summary>
        /// Deletes what lies between the current bookmark's start and end. Paragraphs wholly inside go; the
        /// rest of the end's paragraph joins the start's. Markers of other bookmarks whose other marker lies
        /// outside stay. Returns the first deleted run's w:rPr when keepFormatting.
        /// </summary>
        private XElement DeleteContent(bool keepFormatting)
        {
            WParagraph startParagraph = current.BookmarkStart.OwnerParagraph;
            List<ParagraphItem> doomed = new List<ParagraphItem>();
            List<Entity> doomedBodyItems = new List<Entity>();
            WParagraph joinParagraph = null;
            int startIndex = startParagraph.ChildEntities.IndexOf(current.BookmarkStart);
            if (current.BookmarkEnd == null)
            {
                return null;
            }
            WParagraph endParagraph = current.BookmarkEnd.OwnerParagraph;
            int endIndex = endParagraph.ChildEntities.IndexOf(current.BookmarkEnd);
            if (startParagraph == endParagraph)
            {
                for (int i = startIndex + 1; i < endIndex; i++)
                {
                    doomed.Add((ParagraphItem)startParagraph.ChildEntities[i]);
                }
            }
            else
            {
                for (int i = startIndex + 1; i < startParagraph.ChildEntities.Count; i++)
                {
                    doomed.Add((ParagraphItem)startParagraph.ChildEntities[i]);
                }
                EntityCollection body = startParagraph.OwnerTextBody.ChildEntities;
                Entity endItem = AncestorIn(endParagraph, startParagraph.Owner);
                int from = body.IndexOf(startParagraph) + 1;
                int to = endItem == null ? body.Count : body.IndexOf(endItem);
                for (int i = from; i < to; i++)
                {
                    doomedBodyItems.Add(body[i]);
                    if (body[i] is WParagraph || body[i] is WTable)
                    {
                        doomed.AddRange(body[i] is WParagraph
                            ? ((WParagraph)body[i]).ChildEntities.Cast<ParagraphItem>()
                            : TableItems((WTable)body[i]));
                    }
                }
                for (int i = 0; i < endIndex; i++)
                {
                    doomed.Add((ParagraphItem)endParagraph.ChildEntities[i]);
                }
                if (endItem == endParagraph)
                {
                    joinParagraph = endParagraph;
                }
            }

            HashSet<string> startsInside = new HashSet<string>(doomed.OfType<BookmarkStart>().Select(s => s.Name));
            HashSet<string> endsInside = new HashSet<string>(doomed.OfType<BookmarkEnd>().Select(e => e.Name));
            List<ParagraphItem> kept = doomed.Where(i => (i is BookmarkStart && !endsInside.Contains(((BookmarkStart)i).Name))
                                                      || (i is BookmarkEnd && !startsInside.Contains(((BookmarkEnd)i).Name))).ToList();
            WTextRange firstRun = doomed.OfType<WTextRange>().FirstOrDefault();
            XElement runProperties = keepFormatting && firstRun != null && firstRun.RunProperties != null
                ? new XElement(firstRun.RunProperties) : null;

            foreach (ParagraphItem item in doomed)
            {
                if (!kept.Contains(item) && item.OwnerCollection != null)
                {
                    item.OwnerCollection.Remove(item);
                }
            }
            int insertAt = startParagraph.ChildEntities.IndexOf(current.BookmarkStart) + 1;
            foreach (ParagraphItem item in kept)
            {
                startParagraph.ChildEntities.Insert(insertAt++, item);
            }
            foreach (Entity item in doomedBodyItems)
            {
                item.OwnerCollection.Remove(item);
            }
            if (joinParagraph != null)
            {
                foreach (Entity item in joinParagraph.ChildEntities)
                {
                    startParagraph.ChildEntities.Add(item);
                }
                joinParagraph.OwnerCollection.Remove(joinParagraph);
            }
            return runProperties;
        }

        private static IEnumerable<ParagraphItem> TableItems(WTable table)
        {
            foreach (Entity row in table.Rows)
            {
                foreach (Entity cell in ((WTableRow)row).Cells)
                {
                    foreach (ParagraphItem item in WordDocument.ItemsOf((WTableCell)cell))
                    {
                        yield return item;
                    }
                }
            }
        }
    }
}
