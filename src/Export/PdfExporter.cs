/*
 * Writes report output as a PDF with iTextSharp. Report cells arrive as iText Cell objects and are
 * turned into PdfPCell rows of a PdfPTable. Headers and footers are separate tables built for the
 * coming page; the nested PdfPageEvents draws them in the page margins at each page end, then
 * rebuilds them and resizes the margins to their heights. Page-number placeholders become a marker
 * that is replaced by the real number whenever a header or footer is built, and TrueType fonts are
 * embedded and cached by PostScript name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using iTextSharp.text.pdf;
using iTextSharp.text;
using QuaneVo.Api.Common;
using Utilities = QuaneVo.Api.Common.Utilities;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    public class PdfExporter : PdfRtfBaseExporter
    {
        public PdfExporter(PageInfo pageInfo, bool initializeDocument)
            : base(pageInfo)
        {
            // HighPrecision makes iTextSharp write numbers with more decimal places; the flag is
            // static, so it applies to every PDF the process writes afterwards.
            PdfInitialize();

            // The one-argument constructor never initializes the document; HtmlExporterHelper uses
            // it and calls InitializeDocument itself.
            if (initializeDocument == true)
            {
                this.InitializeDocument();
            }
        }

        public PdfExporter(PageInfo pageInfo)
            : base(pageInfo)
        {
            PdfInitialize();
        }

        private void PdfInitialize()
        {
            iTextSharp.text.pdf.ByteBuffer.HighPrecision = true;
        }

        protected override float TablePadding
        {
            get { return 0.8f; }
        }

        protected override float ImageScalePcnt(bool isWidget, bool isFitToCellWidget)
        {
            return isWidget ? Utilities.PixelsToPoints(100) : 100f;
        }

        protected override void SetPageEvents()
        {
            ((PdfExportPackage)this.exportPackage).Writer.PageEvent = null;
            this.pdfPageEvents = new PdfPageEvents(this);
            ((PdfExportPackage)this.exportPackage).Writer.PageEvent = this.pdfPageEvents;
        }

        public override void ResetSizeAndOrientation()
        {
            // Rotate() swaps width and height and adds 90 to the rotation, while the portrait
            // branch builds a fresh unrotated rectangle with the sides swapped back; for example,
            // a landscape request on an unrotated 612 x 792 page gives 792 x 612.
            this.SetPageSize(pageInfo.Report.PageSize);
            int pdfPageOrientation = this.exportPackage.Document.PageSize.Rotation;
            if (pageInfo.Report.PageOrientation == "Landscape")
            {
                if (pdfPageOrientation == 0)
                {
                    this.exportPackage.Document.SetPageSize(this.exportPackage.Document.PageSize.Rotate());
                }
            }
            else
            {
                if (pdfPageOrientation == 90)
                {
                    this.exportPackage.Document.SetPageSize(new Rectangle(this.exportPackage.Document.PageSize.Height, this.exportPackage.Document.PageSize.Width));
                }
            }
        }

        protected override void CheckCellForPageNumber(Reports.Cell dataCell)
        {
            // Only a cell whose whole text is one of the two placeholders, in any letter case,
            // matches; CreateHeaderFooter later replaces the marker with the number.
            string lowerText = dataCell.Text.ToLower();
            if (lowerText == "pagenumber()" || lowerText == "@pagenumber@")
            {
                dataCell.Text = PageNumberMarker.ToString();
            }
        }

        protected override float[] SetHeadersFooters()
        {
            this.SetHeader(-1);
            this.SetFooter();
            // Header height first, then footer height, with 0 for a table that was never built.
            return new float[] 
                { this.headerTable == null ? 0 : this.headerTable.TotalHeight, 
                  this.footerTable == null ? 0 : this.footerTable.TotalHeight };
        }

        protected override void SetWillPrint()
        {
            this.SetWillPrint(this.pageInfo.Report.ExportType == wrExportType.Print);
        }

        private void SetHeader(int upcomingRowIdx = -1)
        {
            this.allCellSpans.Clear();

            List<ExecuteCellCollection> dataCellCollections = new List<ExecuteCellCollection>();
            // The writer's page number plus one: at the end of page 3, this header is built for
            // page 4. The number is stored in the setup parameters before the header cells are
            // fetched.
            int pageNum = ((PdfExportPackage)this.exportPackage).Writer.PageNumber + 1;
            this.pageInfo.SetupData.Parameters.PageNumber = pageNum;
            bool addNonRepeatingHeaders = true;

            headerDataCells = this.executionData.GetPageHeader(pageNum, false);
            if (headerDataCells.RowCnt > 0)
            {
                dataCellCollections.Add(headerDataCells);
            }

            var repeatingHeaders = this.executionData.GetRepeatingHeaders(this.upcomingRowSectionIdx, upcomingRowIdx);
            // Repeating headers are filtered only when all of these hold: some exist, the break
            // came from a group header, and the current section is a group header or footer. In
            // every other case all of them are added.
            if (repeatingHeaders.Count > 0 &&
                (this.PageBreakType == TrackingBaseExporter.BreakType.GroupHeader) &&
                (this.CurrentSection.Type == Reports.Section.SectionType.GroupHeader || 
                 this.CurrentSection.Type == Reports.Section.SectionType.GroupFooter))
            {
                // A one-row header-group section drops them. Otherwise they stay if there is no
                // previous section, the previous one was a detail section, the break state is not
                // BeforePageBreak, or the break falls before the section's first row
                // (upcomingRowIdx 0).
                if (this.HasCurrentSection &&
                    this.CurrentSection.IsHeaderGroup && this.CurrentSection.RowCnt == 1)
                {
                    addNonRepeatingHeaders = false;
                }
                else
                {
                    addNonRepeatingHeaders = (!this.HasPreviousSection || 
                            this.PreviousSection.Type == Reports.Section.SectionType.Detail || 
                            this.PageBreakType != TrackingBaseExporter.BreakType.GroupHeader || 
                            this.GroupHeaderBreakState != TrackingBaseExporter.BreakState.BeforePageBreak ||
                            upcomingRowIdx == 0);
                }
            }
            if (addNonRepeatingHeaders)
            {
                foreach (var item in repeatingHeaders) {
                    dataCellCollections.Add(item.Collection);
                }
            }
            // The upcoming-section index serves one header only. PageBreakType goes back to
            // Overflow, so a later break counts as overflow unless it is set again.
            this.upcomingRowSectionIdx = null;

            // With no rows at all, headerTable is not replaced and keeps its earlier table.
            if (dataCellCollections.Count > 0)
            {
                this.headerTable = this.CreateHeaderFooter(dataCellCollections, pageNum);
            }
            this.PageBreakType = TrackingBaseExporter.BreakType.Overflow;
        }

        private void SetFooter()
        {
            this.allCellSpans.Clear();
            int pageNum = ((PdfExportPackage)this.exportPackage).Writer.PageNumber + 1;
            this.pageInfo.SetupData.Parameters.PageNumber = pageNum;

            this.footerDataCells = this.executionData.GetPageFooter(pageNum, false);
            // The page count moves to pageNum after the footer cells are fetched; with no footer
            // rows, footerTable keeps its earlier table.
            this.executionData.SetNumPages(pageNum);
            if (this.footerDataCells.RowCnt > 0)
            {
                List<ExecuteCellCollection> dataCells = new List<ExecuteCellCollection>();
                dataCells.Add(this.footerDataCells);
                this.footerTable = this.CreateHeaderFooter(dataCells, pageNum);
            }
        }

        /// <summary>
        /// Page-number placeholders are replaced with pageNum in the cell texts before the cells are
        /// filled.
        /// </summary>
        private PdfPTable CreateHeaderFooter(List<ExecuteCellCollection> dataCellCollections, int pageNum)
        {
            PdfPTable table = CreateTable(true, executionData.ExportColumnWidths);
            foreach (var collection in dataCellCollections)
            {
                this.CheckHeaderFooterCells(collection.CellArray);
            }
            foreach (var collection in dataCellCollections)
            {
                foreach (Reports.Cell dataCell in collection.CellArray)
                {
                    // The cells are changed in place; for example, with pageNum 4, the text Page
                    // followed by a space and the marker becomes Page 4.
                    if (dataCell != null && dataCell.Text.IndexOf(PageNumberMarker) >= 0)
                    {
                        dataCell.Text = dataCell.Text.Replace(PageNumberMarker.ToString(), pageNum.ToString());
                    }
                }
                this.FillCells(collection, table, false);
            }
            // A header or footer is fixed per page, so it is rebuilt at each page end and drawn
            // there by PdfPageEvents.
            return table;
        }

        private void SetWillPrint(bool willPrint)
        {
            if (willPrint == true)
            {
                PdfWriter pdfWriter = ((PdfExportPackage)this.exportPackage).Writer;
                // For Print exports, the PDF opens the print dialog when it is opened.
                PdfAction action = new PdfAction(PdfAction.PRINTDIALOG);
                pdfWriter.SetOpenAction(action);
            }
        }

        protected override void AddPage()
        {
            // The cached header and footer cells are dropped; NewPage then ends the current page,
            // which fires OnEndPage to draw and rebuild them.
            headerDataCells = null;
            footerDataCells = null;

            this.exportPackage.Document.NewPage();
        }

        protected PdfPTable CreateTable(bool isFitToPageCheck,
            QuaneVo.Api.Reports.ReportExecutionData.ExportColumnWidthCollection columnWidths)
        {
            PdfPTable table;

            float tableWidth = Utilities.PixelsToPoints(columnWidths.TotalWidth);

            // Percentage widths at 100 percent are used when fitting is checked and the report
            // asks for page width or the table exceeds the body. Otherwise the pixel widths serve
            // as relative widths, and the table takes its share of the body; for example, 300
            // points on a 500-point body gives 60 percent.
            if (isFitToPageCheck && (pageInfo.Report.FitToPageWidth || tableWidth > this.PageBodyWidth))
            {
                float[] widths = new float[columnWidths.Count];
                float[] pcntWidths = GetColumnPcntWidths(columnWidths);
                for (int i = 0; i < widths.Length; ++i)
                {
                    widths[i] = pcntWidths[i];
                }
                table = new PdfPTable(widths);
                table.WidthPercentage = 100;
            }
            else
            {
                float[] widths = new float[columnWidths.Count];
                for (int i = 0; i < widths.Length; ++i)
                {
                    widths[i] = columnWidths[i].Width;
                }
                table = new PdfPTable(widths);
                table.WidthPercentage = (tableWidth * 100) / this.PageBodyWidth;
            }
            // An absolute TotalWidth is needed for TotalHeight and WriteSelectedRows, which the
            // page events use to size and draw headers and footers.
            table.TotalWidth = this.PageBodyWidth * table.WidthPercentage / 100;
            table.DefaultCell.Padding = this.TablePadding;
            return table;
        }

        protected void FillCells(Reports.ExecuteCellCollection dataCells, PdfPTable table, bool isHtmlExporter)
        {
            // Only the first element of each cell is carried over. Text and anchors are copied
            // into new objects, images go through Image.GetInstance, and an empty cell becomes a
            // blank PdfPCell; any other element type stops the export with an exception.
            ITextTableData innerTable = this.GetCells(dataCells, true, true); 
            foreach (iTextSharp.text.Cell cell in innerTable.Cells)
            {
                PdfPCell pdfCell = null;
                if (cell.Elements.Count == 0)
                {
                    pdfCell = new PdfPCell();
                }
                else
                {
                    IElement obj = cell.Elements[0];
                    switch (obj.Type)
                    {
                        case Element.PHRASE:
                            pdfCell = new PdfPCell(new Phrase((Phrase)obj));
                            break;
                        case Element.ANCHOR:
                            pdfCell = new PdfPCell(new Anchor((Anchor)obj));
                            break;
                        case Element.JPEG:
                        case Element.JPEG2000:
                        case Element.IMGRAW:
                        case Element.IMGTEMPLATE:
                            pdfCell = new PdfPCell(Image.GetInstance((Image)obj), false);
                            break;
                        default:
                            throw new Exception("Unknown element type: " + obj.Type.ToString());
                    }
                }

                pdfCell.Colspan = cell.Colspan;
                pdfCell.Rowspan = cell.Rowspan;
                pdfCell.UseAscender = cell.UseAscender;
                pdfCell.UseDescender = cell.UseDescender;
                pdfCell.NoWrap = cell.NoWrap;
                pdfCell.HorizontalAlignment = cell.HorizontalAlignment;
                pdfCell.VerticalAlignment = cell.VerticalAlignment;
                pdfCell.BackgroundColor = cell.BackgroundColor;
                pdfCell.BorderWidthTop = cell.BorderWidthTop;
                pdfCell.BorderWidthBottom = cell.BorderWidthBottom;
                pdfCell.BorderWidthLeft = cell.BorderWidthLeft;
                pdfCell.BorderWidthRight = cell.BorderWidthRight;
                pdfCell.BorderColorTop = cell.BorderColorTop;
                pdfCell.BorderColorBottom = cell.BorderColorBottom;
                pdfCell.BorderColorLeft = cell.BorderColorLeft;
                pdfCell.BorderColorRight = cell.BorderColorRight;
                pdfCell.UseBorderPadding = cell.UseBorderPadding;
                // Header and footer tables go through here too, so they get the same one-point
                // left-padding cut.
                if (!isHtmlExporter)
                {
                    pdfCell.PaddingLeft -= 1F;
                }
                table.AddCell(pdfCell);
            }
        }

        protected override iTextSharp.text.Cell CreatePageNumberCell(string prefix, Font font)
        {
            // An empty prefix gives just the marker; otherwise the cell holds the prefix, a space
            // and the marker, so Page gives Page followed by the marker.
            if (prefix == string.Empty)
            {
                return new iTextSharp.text.Cell(new Phrase(PdfRtfBaseExporter.PageNumberMarker.ToString()));
            }
            else
            {
                return new iTextSharp.text.Cell(new Phrase(string.Format("{0} {1}", prefix, PdfRtfBaseExporter.PageNumberMarker)));
            }
        }

        protected override void AddTableToDocument(Table table)
        {
            try
            { 
                this.exportPackage.Document.Add(table);
            }
            catch (Exception e)
            {
                // A failed add is logged and tried once more; a second failure propagates.
                logger.Error("AddTableToDocument, first add failed, try again", e);
              this.exportPackage.Document.Add(table);
            }
        }

        protected override Image GetImage(QuaneVo.Api.Reports.Cell dataCell)
        {
            return Image.GetInstance(dataCell.GetExecutionImageByteArray());
        }

        protected override Image GetImageFromString(string base64Data)
        {
            // Convert.FromBase64String throws FormatException on malformed input.
            return Image.GetInstance(Convert.FromBase64String(base64Data));
        }

        protected override iTextSharp.text.Cell GetHyperlinkImageCell(Reports.Cell dataCell, Image image)
        {
            // The cell's formula data must be hyperlink data. Its URL becomes a link annotation on
            // the image, and new Uri throws UriFormatException when the URL is not an absolute
            // URI.
            UdfHyperlinkData hyperlinkData = (UdfHyperlinkData) dataCell.ExecuteFormulaData;
            image.Annotation = new Annotation(0, 0, 0, 0, new Uri(hyperlinkData.Url));
            return new iTextSharp.text.Cell(image);
        }

        protected override Font GetEmbeddedFont(CellStyle style)
        {
            // The lookup key appends " Bold" and " Italic" to the style name, so a bold style
            // named X gives "X Bold". When that key finds no base font, ExtendedName is tried
            // instead.
            string key = style.Name;
            if (style.Bold)
            {
                key += " Bold";
            }
            if (style.Italic)
            {
                key += " Italic";
            }
            Font font = FontFactory.GetFont(key);
            if (font.BaseFont == null)
            {
                font = FontFactory.GetFont(style.ExtendedName);
            }
            else
            {
                if (style.Bold)
                {
                    font.SetStyle(Font.BOLD);
                }
                if (style.Italic)
                {
                    font.SetStyle(Font.ITALIC);
                }
            }
            // A TrueType font is replaced by an embedded Identity-H version, created once per
            // PostScript name and cached; size -1 is iText's undefined size. If creating the
            // embedded font throws, the font found above is returned as is.
            if (font.BaseFont != null && font.BaseFont.FontType == BaseFont.FONT_TYPE_TT)
            {
                if (embeddedFonts.ContainsKey(font.BaseFont.PostscriptFontName))
                {
                    font = new Font(embeddedFonts[font.BaseFont.PostscriptFontName], -1, font.Style);
                }
                else
                {
                    try
                    {
                        BaseFont newfont = FontFactory.GetFont(font.BaseFont.PostscriptFontName, "Identity-H", true).BaseFont;
                        embeddedFonts.Add(font.BaseFont.PostscriptFontName, newfont);
                        font = new Font(newfont, -1, font.Style);

                    }
                    catch { }
                }
            }
            return font;
        }

        private PdfPTable headerTable;
        private PdfPTable footerTable;
        private PdfPageEvents pdfPageEvents;
        private ExecuteCellCollection headerDataCells;
        private ExecuteCellCollection footerDataCells;
        /// <summary>
        /// Per-exporter cache of embedded base fonts, keyed by PostScript name.
        /// </summary>
        private IDictionary<string, BaseFont> embeddedFonts = new Dictionary<string, BaseFont>();
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        public class PdfPageEvents : PdfPageEventHelper
        {
            private PdfExporter pdfExporter;
            public PdfPageEvents(PdfExporter pdfExporter)
            {
                this.pdfExporter = pdfExporter;                
            }

            public override void OnEndPage(PdfWriter writer, Document document)
            {
                // This page's header and footer are drawn in the margins kept for them, the last
                // page's too (the package clears Document before it closes it).
                pdfExporter.headerTable?.WriteSelectedRows(0, -1, document.Left, document.Top + pdfExporter.headerTable.TotalHeight, writer.DirectContent);
                pdfExporter.footerTable?.WriteSelectedRows(0, -1, document.Left, document.Bottom, writer.DirectContent);
                if (pdfExporter.exportPackage.Document == null)
                {
                    return;
                }

                // The writer does not tell at which row of the table the page broke; each section
                // is flushed as its own table, so the break is taken to come before its first row.
                pdfExporter.SetHeader(0);
                pdfExporter.SetFooter();
                // The next page's margins make room for the new header and footer; for example, a
                // 36-point margin with a 50-point header gives a top margin of 86.
                float margin = document.LeftMargin;
                document.SetMargins(margin, margin, margin + (pdfExporter.headerTable?.TotalHeight ?? 0), margin + (pdfExporter.footerTable?.TotalHeight ?? 0));
                // Each page end uses up one of maxNumPagesForFlush; once the count falls below
                // zero, the export stops with a localized user message.
                if (--pdfExporter.maxNumPagesForFlush < 0)
                {
                    throw new WrUserMessage(pdfExporter.pageInfo.LanguageDict.GetInfo("ExecuteReportPageHeaderFooterTooLongMsg", false).Html, 
                        WrUserMessageType.Text);
                }
            }
        }
    }
}
