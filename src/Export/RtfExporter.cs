/*
 * Builds an RTF document from the report's rows using iTextSharp's RTF writer on top of the shared
 * PDF and RTF exporter. Page headers and footers are filled as tables and wrapped in RTF header
 * and footer objects, rebuilt at each new page unless marked static. Page numbers travel through
 * the cells as a marker character that CreatePageNumberCell turns into RTF page-number fields.
 * Images are redrawn at the exporter's resolution before they are embedded.
 */
using System;
using System.Drawing.Imaging;
using QuaneVo.Api.Common;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using iTextSharp.text;
using iTextSharp.text.rtf;
using iTextSharp.text.rtf.style;
using iTextSharp.text.rtf.graphic;
using iTextSharp.text.rtf.document.output;
using iTextSharp.text.rtf.field;
using iTextSharp.text.rtf.headerfooter;
using Cell = QuaneVo.Api.Reports.Cell;

namespace QuaneVo.Api.Export
{
	/// <summary>
    /// This class is a state machine that takes the filled in rows from 
    /// Report, builds an RTF document, and then returns it back the online handler.
    /// Uses the itextsharp dll from sourceforge.net
    /// </summary>
    public class RtfExporter : PdfRtfBaseExporter
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        protected override float TablePadding
        {
            get { return 1.5f; }
        }

        public RtfExporter(PageInfo pageInfo) : base(pageInfo)
        {
            // Image sizes are taken as points for this format.
            this.isImageScaleInPoints = true;
        }

        protected override float ImageScalePcnt(bool isWidget, bool isFitToCellWidget)
        {
            // Only widgets fitted to their cell are scaled to 200%; everything else stays at 100%.
            return !isWidget || !isFitToCellWidget ? 100 : 200;
        }

        protected override float[] SetHeadersFooters()
        {
            // Header and footer are built before the base class works out the header and footer
            // sizes it returns.
            this.SetHeader();
            this.SetFooter();
            return base.SetHeadersFooters();
        }

        protected override void CheckCellForPageNumber(Cell dataCell)
        {
            if (dataCell.Text.IndexOf(PageNumberMarker) >= 0)
            {
                dataCell.pageNumberPrefix = dataCell.Text.Replace(PageNumberMarker, PageNumberMarker);
            }
            // A cell whose whole text is a page-number call, in any letter case, becomes the
            // marker alone, so the cell shows just the number.
            if (dataCell.Text.ToLower() == "pagenumber()" || dataCell.Text.ToLower() == "@pagenumber@")
            {                
                dataCell.pageNumberPrefix = PageNumberMarker.ToString();
            }
        }

        private void SetHeader()
        {
            // Clears spans left from an earlier table so they do not carry into the header table.
            this.allCellSpans.Clear();
            Table table = this.CreateTable();
            // Page-number text is set to the marker before the cells are fetched, so page numbers
            // in the header come out as the marker instead of a fixed number.
            this.pageInfo.SetupData.Parameters.PageNumberStr = PageNumberMarker.ToString();
            ExecuteCellCollection headerCells = this.executionData.GetPageHeader(1, false);
            // A header with no rows leaves the document's current header as it is.
            if (headerCells.RowCnt > 0)
            {
                this.CheckHeaderFooterCells(headerCells.CellArray);
                base.FillCells(headerCells, table, false);
                this.ValidateBorders(table);
                HeaderFooter header = new RtfHeaderFooter(table);
                header.Border = 0;
                this.exportPackage.Document.Header = header;
            }
        }
        
        private void SetFooter()
        {
            this.allCellSpans.Clear();
            Table table = this.CreateTable();
            this.pageInfo.SetupData.Parameters.PageNumberStr = PageNumberMarker.ToString();
            ExecuteCellCollection footerCells = this.executionData.GetPageFooter(1, false);
            // The page count is set to 1 after fetching the footer cells, before they are filled.
            this.executionData.SetNumPages(1);
            if (footerCells.RowCnt > 0)
            {
                this.CheckHeaderFooterCells(footerCells.CellArray);
                base.FillCells(footerCells, table, false);
                this.ValidateBorders(table);
                HeaderFooter footer = new RtfHeaderFooter(table);
                footer.Border = 0;
                this.exportPackage.Document.Footer = footer;
            }
        }

        protected override void AddPage()
        {
            // Adds a chapter holding a single blank-font space before the header and footer are
            // rebuilt for the next page.
            WriteChapter(this.exportPackage.Document);
            if (!this.isStaticPageHeader)
            {                
                this.SetHeader();
            }
            if (!this.isStaticPageFooter)
            {
                this.SetFooter();
            }
        }

        public static void WriteChapter(Document document)
        {
            Chapter chapter = new Chapter(1);
            chapter.Add(new Phrase(" ", blankFont));
            document.Add(chapter);
        }

        protected override void AddTableToDocument(Table table)
        {
            // Tables are written only once detail rows have been added.
            if (this.isDetailRowsAdded)
            {
                this.ValidateBorders(table);
                this.exportPackage.Document.Add(table);
            }
        }

        /// <summary>
        /// Where two vertically adjacent cells both have a border on their shared edge but of
        /// different widths, both get the wider width; 0.5 and 1.5 both become 1.5. The row loop
        /// stops one short because each row is compared with the row below.
        /// </summary>
        private void ValidateBorders(Table table)
        {
            for (int i = 0 ; i < table.Size - 1; i++)
            {
                for (int j = 0; j < table.Columns; j++)
                {
                    iTextSharp.text.Cell cell = (iTextSharp.text.Cell)table.GetElement(i, j);
                    iTextSharp.text.Cell nextCell = (iTextSharp.text.Cell)table.GetElement(i + 1, j);

                    if (cell != null && nextCell != null && cell.BorderWidthBottom > 0 && nextCell.BorderWidthTop > 0 && cell.BorderWidthBottom != nextCell.BorderWidthTop)
                    {
                        if (cell.BorderWidthBottom > nextCell.BorderWidthTop)
                        {
                            nextCell.BorderWidthTop = cell.BorderWidthBottom;
                        }
                        else
                        {
                            cell.BorderWidthBottom = nextCell.BorderWidthTop;
                        }
                    }
                }
            }
        }

        protected override void AddHeadersToBody(ExecuteCellCollection dataCells)
        {
            if (dataCells.RowCnt > 0)
            {
                for (int i = 0; i < dataCells.RowCnt; i++)
                {
                    for (int j = 0; j < dataCells.ColCnt; j++)
                    {
                        Cell dataCell = dataCells.GetCell(i, j);
                        // Each header cell's text becomes a one-point dot, so the rows keep their
                        // cell layout while their text is close to invisible.
                        dataCell.Text = ".";
                        dataCell.Style.Size = 1;
                    }
                }
                FillCells(dataCells, false);
            }
        }

        protected override iTextSharp.text.Cell CreatePageNumberCell(string prefix, Font font)
        {
            // The prefix is the cell text with the marker where the page number goes. The parts are
            // inserted by position, and the cell gets a paragraph, so the field is not merged into
            // a plain chunk.
            Paragraph paragraph = new Paragraph();
            // A prefix such as "Page X of 5", with X as the marker, splits into "Page " and " of
            // 5", giving a chunk, a page-number field, then a chunk.
            string[] parts = prefix.Split(PageNumberMarker);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    paragraph.Add(paragraph.Count, new RtfPageNumber(font));
                }
                paragraph.Add(paragraph.Count, new Chunk(parts[i], font));
            }
            return new iTextSharp.text.Cell(paragraph);
        }

        protected override Image GetImage(Cell dataCell)
        {
            System.Drawing.Image img = dataCell.GetExecutionImage();
            // An image already at the target resolution is copied into a bitmap as it is;
            // otherwise it is redrawn at the same pixel size onto a 24-bit bitmap at that
            // resolution, with bicubic interpolation.
            if (img.HorizontalResolution == Resolution && img.VerticalResolution == Resolution)
            {
                return Image.GetInstance(Base64Encoding.GetByteArrayFromImage(new System.Drawing.Bitmap(img)));
            }
            else
            {
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
                bitmap.SetResolution(Resolution, Resolution);
                System.Drawing.Graphics graphic = System.Drawing.Graphics.FromImage(bitmap);
                graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphic.DrawImage(img, new System.Drawing.Rectangle(0, 0, img.Width, img.Height));
                return Image.GetInstance(Base64Encoding.GetByteArrayFromImage(bitmap));
            }
        }

        protected override Image GetImageFromString(string base64Data)
        {
            // The string must be standard base64; anything else makes Convert throw.
            return Image.GetInstance(Convert.FromBase64String(base64Data));
        }

        protected override iTextSharp.text.Cell GetHyperlinkImageCell(Cell dataCell, Image image)
        {
            // The cell's formula result must be hyperlink data, or the cast throws.
            UdfHyperlinkData udfLink = (UdfHyperlinkData)dataCell.ExecuteFormulaData;
            Anchor anchor = new Anchor(new Chunk(image, 0, 0, false));
            anchor.Reference = udfLink.Url;
            return new iTextSharp.text.Cell(anchor);
        }
    }
}
