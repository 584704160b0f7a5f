/*
 * Builds an iTextSharp table from report execution cells and hands it to a subclass, one block at
 * a time, for the subclass to write into the real document. CreateDocument prepares the page size,
 * margins and a reusable docTable, then lets the execution data drive the report through Process.
 * Process fills rows through GetCells and GetRow and flushes the table to AddTableToDocument.
 * Cells covered by row or column spans are tracked in cellSpanList so they are skipped, and in
 * allCellSpans so an empty continuation cell after a page break can copy the look of its spanning
 * cell. Widget cells get empty placeholder cells first; their images are rendered on at most two
 * background tasks, then scaled and placed into the placeholders before the table is added.
 * Subclasses supply page creation, image loading, page-number cells, padding and image scale
 * percentages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;

using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Cell = QuaneVo.Api.Reports.Cell;
using Section = QuaneVo.Api.Reports.Section;
using Utilities = QuaneVo.Api.Common.Utilities;
using Image = iTextSharp.text.Image;
using Rectangle = iTextSharp.text.Rectangle;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// Concrete exporters implement the abstract page, table, image and page-number members, and
    /// may override the empty hooks for colors, fonts, headers and page events.
    /// </summary>
    public abstract class PdfRtfBaseExporter : TrackingBaseExporter
    {
        /// <summary>
        /// Working data for one block of rows. Cells holds the iText cells in the order they were
        /// created, and GetCellColumnIndex relies on that order to rebuild each cell's grid column.
        /// RowData gets one entry per processed row.
        /// </summary>
        public class ITextTableData
        {
            public List<RowData> RowData = new List<RowData>();
            public List<float> CalculatedRowHeights = new List<float>();
            public List<iTextSharp.text.Cell> Cells = new List<iTextSharp.text.Cell>();

            public void Clear()
            {
                RowData.Clear();
                CalculatedRowHeights.Clear();
                Cells.Clear();
            }
        }
        /// <summary>
        /// Row heights in points, where -1 means the row sizes to its content; GetRowData adds one
        /// point to fixed heights.
        /// </summary>
        public class RowData
        {
            public float rowHeight = -1f;
            public float calculatedRowHeight = -1f;
        }

        /// <summary>
        /// A grid position covered by a span but not its origin; InCellSpanList consumes each one
        /// once.
        /// </summary>
        public class CellPos
        {
            public int Row;
            public int Col;

            public CellPos(int row, int col)
            {
                this.Row = row;
                this.Col = col;
            }
        }

        protected const int Resolution = 96;
        /// <summary>
        /// Widgets are rendered at this zoom, and cropping and placement divide bitmap sizes by it
        /// to get back to pixel sizes.
        /// </summary>
        protected const float ZoomFactor = 5f;
        public const char PageNumberMarker = '\x07';

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        protected PageInfo pageInfo;
        protected ReportExecutionData executionData;

        /// <summary>
        /// The block most recently built by GetCells; FlushTable places pending widgets against it
        /// to find their columns.
        /// </summary>
        private ITextTableData currentTableData = null;

        /// <summary>
        /// Reused for the whole document: FlushTable hands it to AddTableToDocument and then
        /// deletes its rows, keeping the column setup from CreateTable.
        /// </summary>
        protected Table docTable = null;
        protected bool isDetailRowsAdded = false;
        protected string upcomingRowSectionIdx = null;
        protected bool isStaticPageHeader = false;
        protected bool isStaticPageFooter = false;

        /// <summary>
        /// Rows added to docTable since the last flush; zero means there is nothing to flush.
        /// </summary>
        private int tableRowCnt = 0;

        /// <summary>
        /// Widget cells waiting to be rendered and placed; PlaceWidgets empties it from the front.
        /// </summary>
        private List<WidgetCell> widgetCells = new List<WidgetCell>();

        /// <summary>
        /// Recomputed on each flush as (rows + 1) * 5, so a flush of 3 rows sets it to 20.
        /// </summary>
        protected int maxNumPagesForFlush = 5;
        protected PdfRtfBaseExportPackage exportPackage;

        protected bool isImageScaleInPoints = false;

        /// <summary>
        /// Covered positions still to be skipped on the current page; NewPage clears it.
        /// </summary>
        private List<CellPos> cellSpanList = new List<CellPos>();
        /// <summary>
        /// Keyed by the "row,col" text of each covered position and mapping to the cell that starts
        /// the span; only the first span recorded for a position is kept.
        /// </summary>
        protected Dictionary<string, Cell> allCellSpans = new Dictionary<string, Cell>();
        /// <summary>
        /// False only while AddPage runs, so any cells filled during that call neither clear
        /// allCellSpans nor add to it.
        /// </summary>
        private bool saveSpanInfo = true;

        public static iTextSharp.text.Font blankFont = null;

        protected const string BlankFontName = "Arial";
        protected const int BlankFontSize = 5;

        Chapter chap = new Chapter(1);

        /// <summary>
        /// Ratio by which image widths shrink when the columns are wider than the page body; set by
        /// CreateTable, and 1 when the columns fit.
        /// </summary>
        float documentScaleFactor = 1;

        /// <summary>
        /// Static font for the empty chunk added right after the document opens: 5-point Arial in
        /// normal style.
        /// </summary>
        static PdfRtfBaseExporter()
        {
            blankFont = FontFactory.GetFont(PdfRtfBaseExporter.BlankFontName);
            blankFont.Size = PdfRtfBaseExporter.BlankFontSize;
            blankFont.SetStyle(iTextSharp.text.Font.NORMAL);
        }

        public PdfRtfBaseExporter(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public virtual void ResetSizeAndOrientation()
        {
        }

        /// <summary>
        /// Runs a whole export in a fixed order. Page events, size, table and margins are set
        /// before the package opens, and the setup-info rows and report body go between opening and
        /// the final flush. Returns true; failures propagate as exceptions.
        /// </summary>
        public bool CreateDocument(PdfRtfBaseExportPackage exportPackage, ReportExecutionData executionData)
        {
            logger.Debug("CreateDocument: Start");

            this.executionData = executionData;
            this.exportPackage = exportPackage;

            SetPageEvents();

            // When the package is already open, size and orientation are reset first. A chained
            // report then starts on a new page if the package asks for breaks between chained
            // reports.
            if (exportPackage.IsOpen)
            {
                this.ResetSizeAndOrientation();
                if (pageInfo.Report.ParentReportType == wrParentReportType.Chained && exportPackage.BreakPageOnChained)
                {
                    this.NewPage();
                }
            }

            this.Initialize();

            // The table is created after Initialize sets the page size, because its width is
            // measured against PageBodyWidth.
            docTable = this.CreateTable();
            this.SetDocumentHeaders(true);
            this.SetWillPrintOption();

            isDetailRowsAdded = false;
            exportPackage.Open();
            SetDefaultFontHeight();

            // Setup info at the top is filled into docTable and then pushed onto its own page by
            // NewPage, which flushes it. The span map is cleared so report rows don't inherit its
            // spans.
            if (this.pageInfo.Report.IncludeSetupInfo == "Top")
            {
                this.FillCells(this.executionData.GetSetupInfo());
                allCellSpans.Clear();
                this.NewPage();
            }

            logger.Debug("CreateDocument: Report Start");
            this.executionData.WriteReport(this);
            logger.Debug("CreateDocument: Report Complete");

            // At the bottom the page break comes first, so the setup info starts a fresh page, and
            // the flush below writes it.
            if (this.pageInfo.Report.IncludeSetupInfo == "Bottom")
            {
                allCellSpans.Clear();
                this.NewPage();
                this.FillCells(this.executionData.GetSetupInfo());
            }

            logger.Debug("CreateDocument: After IncludeSetupInfo");

            // Rows left over from the last FillCells, such as bottom setup info, are written here.
            if (tableRowCnt > 0)
            {
                FlushTable();
            }

            logger.Debug("CreateDocument End");
            return true;
        }

        /// <summary>
        /// Records which section the next rows belong to before filling them.
        /// </summary>
        public override void Process(ExecuteCellCollection cells, Section section)
        {
            this.upcomingRowSectionIdx = section.SectionPrepend + section.SectionIdx;
            this.Process(cells);
        }
        /// <summary>
        /// Each call fills its rows and flushes at once, so every batch of cells reaches the
        /// document as its own table.
        /// </summary>
        public override void Process(ExecuteCellCollection cells)
        {
            FillCells(cells);
            FlushTable();
        }

        /// <summary>
        /// Registers font directories with FontFactory so style names can resolve, then reads the
        /// static header and footer flags before sizing the page.
        /// </summary>
        protected void Initialize()
        {
            FontFactory.RegisterDirectories();
            isStaticPageHeader = executionData.IsStaticPageHeader;
            isStaticPageFooter = executionData.IsStaticPageFooter;
            this.InitializeDocument();
        }

        protected void InitializeDocument()
        {
            this.InitializeDocument(this.pageInfo.Report.PageSize, this.pageInfo.Report.PageOrientation);
        }

        /// <summary>
        /// SetPageSize ignores names it doesn't know, leaving the current size in place. Landscape
        /// rotates whatever size is set.
        /// </summary>
        protected void InitializeDocument(string pageSize, string pageOrientation)
        {
            this.SetPageSize(pageSize);

            if (pageOrientation == "Landscape")
            {
                exportPackage.Document.SetPageSize(exportPackage.Document.PageSize.Rotate());
            }
        }

        /// <summary>
        /// Margins are half an inch on each side when requested. The top and bottom margins grow by
        /// the header and footer heights returned by SetHeadersFooters; for example, a 20-point
        /// header adds 20 points to the half-inch top margin.
        /// </summary>
        protected void SetDocumentHeaders(bool setPageMargins)
        {
            float[] docMargins = this.SetHeadersFooters();
            float newMargin = setPageMargins ? Utilities.InchesToPoints(0.5) : 0;
            exportPackage.Document.SetMargins(newMargin, newMargin, newMargin + docMargins[0], newMargin + docMargins[1]);
        }

        protected void SetWillPrintOption()
        {
            this.SetWillPrint();
        }

        /// <summary>
        /// Flushes pending rows, then asks the subclass for a page. Span recording is paused during
        /// that call, and the span list and row count are reset.
        /// </summary>
        protected void NewPage()
        {
            // A group-header page break followed by a cell page break in a detail section is
            // consumed here, so the pair yields only one new page. The flag is reset either way.
            if (groupHeaderPageBreakFired)
            {
                groupHeaderPageBreakFired = false;
                if (this.CurrentSection.Type == Section.SectionType.Detail && this.PageBreakType == BreakType.Cell && this.PreviousPageBreakType == BreakType.GroupHeader)
                {
                    return;
                }
            }

            this.FlushTable();
            // Spans are not carried onto the new page through cellSpanList; an empty continued
            // cell is rebuilt from allCellSpans in GetRow instead.
            this.cellSpanList.Clear();
            this.saveSpanInfo = false;
            this.AddPage();
            this.saveSpanInfo = true;
            this.tableRowCnt = 0;
        }

        /// <summary>
        /// Widgets collected since the last placement are rendered and placed before docTable is
        /// handed over. The rows are deleted afterwards so the same table object can hold the next
        /// block.
        /// </summary>
        private void FlushTable()
        {
            if (tableRowCnt > 0)
            {
                RenderWidgets(this.widgetCells);
                PlaceWidgets(this.widgetCells, this.currentTableData);
                maxNumPagesForFlush = (tableRowCnt + 1) * 5;
                AddTableToDocument(docTable);
                docTable.DeleteAllRows();
                tableRowCnt = 0;
            }
        }

        /// <summary>
        /// Adds an empty chunk in the 5-point blank font to the document that has just been opened.
        /// </summary>
        private void SetDefaultFontHeight()
        {
            Chunk hello = new Chunk("", blankFont);
            exportPackage.Document.Add(hello);
        }

        protected Table CreateTable()
        {
            // One column per export column width, with no table border and left alignment.
            Table docTable = new Table(this.executionData.ExportColumnWidths.Count);
            docTable.Border = Rectangle.NO_BORDER;

            var colWidths = this.GetColumnPcntWidths(this.executionData.ExportColumnWidths);
            docTable.Widths = colWidths;

            // Natural table width as a percentage of the page body. For example, columns totalling
            // 750 points on a 540-point body give about 138.9 percent, a scale factor of 0.72 and
            // a table clamped to 100 percent.
            float width = Utilities.PixelsToPoints(this.executionData.ExportColumnWidths.TotalWidth) * 100 / PageBodyWidth;
            documentScaleFactor = width > 100 ? 100 / width : 1;
            // Fit-to-width tables and oversized tables both fill the body; otherwise the table
            // keeps its natural share.
            if (pageInfo.Report.FitToPageWidth || width > 100)
            {
                docTable.Width = 100;
            }
            else
            {
                docTable.Width = width;
            }

            docTable.Padding = this.TablePadding;
            docTable.CellsFitPage = false;
            docTable.Alignment = Element.ALIGN_LEFT;

            // while the autosized row height is stored, the autosized col width is lost.  that's just how iText works.  here we caculate
            // the scaled pixel widths so we can properly size the widgets for placement on the row back in Process()

            if (pageInfo.Report.FitToPageWidth || width > 100)
            {
                // Converts each column's percentage of the body width to whole pixels. Dropped
                // fractions are carried forward, and a pixel is added once they exceed one, so
                // three columns of 33.4 pixels come out as 33, 33 and 34. The result is stored as
                // AdjustedWidth, which GetCellWidth uses to size widgets.
                float fractionalPart = 0;
                for (int i = 0; i < colWidths.Length; i++)
                {
                    float adjustedWidth = Utilities.PointsToPixels(this.PageBodyWidth) * colWidths[i] / 100;
                    float decimalPart = adjustedWidth - (int)adjustedWidth;
                    fractionalPart += decimalPart;
                    int intPart = (int)adjustedWidth;
                    if (fractionalPart > 1)
                    {
                        intPart++;
                        fractionalPart--;
                    }
                    this.executionData.ExportColumnWidths[i].AdjustedWidth = intPart;
                }
            }

            return docTable;
        }

        /// <summary>
        /// Returns each column's share of the total width as a percentage, in column order.
        /// </summary>
        protected float[] GetColumnPcntWidths(ReportExecutionData.ExportColumnWidthCollection columnWidths)
        {
            float[] pcntWidths = new float[columnWidths.Count];

            int totalWidths = columnWidths.TotalWidth;

            float totalPcnt = 0;
            for (int i = 0; i < columnWidths.Count; i++)
            {
                pcntWidths[i] = columnWidths[i].Width * 100 / totalWidths;
                // iTextSharp doesn't handle 0% width columns
                if (pcntWidths[i] == 0) pcntWidths[i] = 0.0001f;
                totalPcnt += pcntWidths[i];
            }

            // If the total width not equals 100%, the diiference is added to the last column
            if (totalPcnt != 100)
            {
                // Three equal columns give 33.333… each. Whatever the sum falls short of or
                // exceeds 100 is added to the last column, so the widths add up to 100 within
                // float rounding.
                float diff = 100 - totalPcnt;
                int lastCol = pcntWidths.Length - 1;
                pcntWidths[lastCol] += diff;
            }

            return pcntWidths;
        }

        /// <summary>
        /// Fills docTable directly. The span map is reset for each new batch except while AddPage
        /// runs, and empty collections add nothing.
        /// </summary>
        protected void FillCells(ExecuteCellCollection dataCells, bool isHeader = false)
        {
            if (saveSpanInfo)
            {
                this.allCellSpans.Clear();
            }

            if (dataCells.RowCnt > 0)
            {
                this.AddCellsToTable(this.GetCells(dataCells, forPdfTable: false, isHeader: isHeader), docTable);
            }
        }

        /// <summary>
        /// Same as the overload above but fills the given table; it is virtual so subclasses can
        /// change how cells reach it.
        /// </summary>
        protected virtual void FillCells(ExecuteCellCollection dataCells, iTextSharp.text.Table table, bool isHeader = false)
        {
            if (saveSpanInfo)
            {
                this.allCellSpans.Clear();
            }

            if (dataCells.RowCnt > 0)
            {
                this.AddCellsToTable(this.GetCells(dataCells, false, isHeader), table);
            }
        }

        /// <summary>
        /// Builds every row of the collection into a fresh ITextTableData and counts each row
        /// toward the next flush. It then renders and places the widget cells GetRow queued, so
        /// their images are in place before the caller adds the cells.
        /// </summary>
        protected ITextTableData GetCells(ExecuteCellCollection dataCells, bool forPdfTable, bool isHeader)
        {
            ITextTableData tableData = new ITextTableData();
            // Kept so FlushTable can place widgets against this block's cells.
            this.currentTableData = tableData;

            isDetailRowsAdded = true;

            int rowCount = dataCells.RowCnt;
            int colCount = dataCells.ColCnt;

            for (int row = 0; row < rowCount; row++)
            {
                GetRow(tableData, dataCells, row, forPdfTable, this.widgetCells, isHeader);
                tableRowCnt++;
            }

            RenderWidgets(this.widgetCells);
            PlaceWidgets(this.widgetCells, tableData);
            return tableData;
        }

        /// <summary>
        /// Loads the cell's image, either from a hyperlink's image data or from the subclass. It
        /// scales the image to fit the width of the spanned columns and the height of the spanned
        /// rows.
        /// </summary>
        private Image GetScaledImage(Cell dataCell, ExecuteCellCollection dataCells, int row, int col, RowData rowData)
        {
            Image image;
            if (dataCell.ExecuteFormulaData is UdfHyperlinkData && ((UdfHyperlinkData)dataCell.ExecuteFormulaData).imageData != null)
            {
                CellType cellType;
                var dataString = Utilities.GetImageString(pageInfo, ((UdfHyperlinkData)dataCell.ExecuteFormulaData).imageData, out cellType);
                image = this.GetImageFromString(dataString);
            }
            else
            {
                image = this.GetImage(dataCell);
            }

            // Sum of the spanned column widths, shrunk by documentScaleFactor when the table was
            // clamped to the page; two 100-pixel columns at factor 0.72 give 144.
            float width = 0;
            for (int i = 0; i < dataCell.ColSpan; i++)
            {
                width += executionData.ExportColumnWidths[col + i].Width;
            }
            width *= documentScaleFactor;

            // The height adds up the spanned rows, e.g. 20 + 15 = 35 for a two-row span. If the
            // first row or any spanned row sizes to its content, the image's own height is used
            // instead.
            double height = rowData.rowHeight;
            bool hasRowHeightOfZero = rowData.rowHeight == (double)-1;
            for (int i = 1; i < dataCell.RowSpan; i++)
            {
                int newRow = row + i;
                RowData newRowData = this.GetRowData(newRow, dataCells);
                if (newRowData.rowHeight == -1)
                {
                    hasRowHeightOfZero = true;
                    break;
                }
                else
                {
                    height += newRowData.rowHeight;
                }
            }

            int scaledHeight = hasRowHeightOfZero ? (int)image.Height : (int)height;
            // With point-based scaling the height is converted to pixels. Otherwise the top and
            // bottom border widths are subtracted so the image fits inside the borders.
            if (this.isImageScaleInPoints)
            {
                scaledHeight = Utilities.PointsToPixels(scaledHeight);
            }
            else
            {
                scaledHeight -= Utilities.PointsToPixels(dataCell.Style.BorderTopWidth);
                scaledHeight -= Utilities.PointsToPixels(dataCell.Style.BorderBottomWidth);
            }

            bool isWidget = dataCell.Type == CellType.Widget;
            // Only widgets look up their FitToCell setting; other images pass false.
            bool fitToCell = isWidget && pageInfo.Report.Widgets.GetById(dataCell.WidgetId).FitToCell;
            this.ScaleImage(width, scaledHeight, image, isWidget: isWidget, isFitToCellWidget: fitToCell);

            return image;
        }

        /// <summary>
        /// Converts one row of execution cells into iText cells appended to tableData. It handles a
        /// page break at the row's start, span-covered positions, hidden columns, widgets, images,
        /// text styling, spans, alignment, colors and borders. The row's widget cells are sized and
        /// queued for rendering at the end.
        /// </summary>
        private void GetRow(ITextTableData tableData, ExecuteCellCollection dataCells, int row, bool forPdfTable, List<WidgetCell> widgetCells, bool isHeader)
        {
            //parse cells
            int colCount = dataCells.ColCnt;

            // A page-break flag on the row's first cell triggers a break, except in header rows.
            if (dataCells.GetCell(row, 0).PageBreakFlag && !isHeader)
            {
                if (this.CurrentSection != null && this.CurrentSection.Type == Section.SectionType.GroupHeader)
                {
                    this.PageBreakType = BreakType.GroupHeader;
                }
                else
                {
                    this.PageBreakType = BreakType.Cell;
                }

                // Rows already built in this block are written before the break so they land on
                // the current page.
                AddCellsToTable(tableData, docTable);

                // A new page is skipped only when the previous section is a group header whose
                // break state is BeforePageBreak. Setting groupHeaderPageBreakFired first lets
                // NewPage recognise a detail break that follows.
                if (!this.HasPreviousSection || this.PreviousSection.Type != Section.SectionType.GroupHeader || this.GroupHeaderBreakState != BreakState.BeforePageBreak)
                {
                    groupHeaderPageBreakFired = true;
                    this.NewPage();
                }
                // Cells already added, with or without a new page, must not be added a second time.
                tableData.Clear();
            }

            // Row height comes from the row's first cell.
            RowData rowData = GetRowData(row, dataCells);
            tableData.RowData.Add(rowData);

            List<WidgetCell> rowWidgetCells = new List<WidgetCell>();

            for (int col = 0; col < colCount; col++)
            {
                // Positions covered by an earlier span get no cell of their own; the spanning cell
                // already occupies them.
                if (InCellSpanList(row, col))
                {
                    continue;
                }

                Cell dataCell = dataCells.GetCell(row, col);

                iTextSharp.text.Cell cell = null;
                bool allCellsInSpaningColAreHidden = true;
                // A cell counts as hidden only if every column it spans is hidden; IsColumnHidden
                // is told when the current column is the row's last.
                for (int aColNum = dataCell.Col; aColNum < dataCell.Col + dataCell.ColSpan; aColNum++)
                {
                    if (!executionData.IsColumnHidden(aColNum, (col == colCount - 1)))
                    {
                        allCellsInSpaningColAreHidden = false;
                        break;
                    }
                }
                // Hidden cells still get an empty, borderless cell so later cells keep their grid
                // positions.
                if (allCellsInSpaningColAreHidden)
                {
                    cell = new iTextSharp.text.Cell();
                    cell.BorderWidth = 0;
                    tableData.Cells.Add(cell);
                }
                else
                {
                    // changing rowspan back and forth, look

                    int realRowSpan = dataCell.RowSpan;
                    // For PdfPTable output the row span is dropped while the cell is built and
                    // restored at the end of this branch.
                    if (forPdfTable)
                    {
                        dataCell.RowSpan = 1;
                    }

                    // Widget cells start empty and are recorded with their row, so sizing,
                    // rendering and placement can happen once column widths are known.
                    if (dataCell.IsExecutionImageType && dataCell.WidgetId != -1)
                    {
                        // these are re-rendered below once the table column widths are known
                        cell = new iTextSharp.text.Cell();
                        rowWidgetCells.Add(new WidgetCell() { ITextCell = cell, ExecutionCell = dataCell, rowNum = row });
                    }
                    else if (dataCell.IsExecutionImageType)
                    {
                        // If the image can't be loaded, the cell becomes a text cell holding the
                        // localized error message and falls through to the text branch below.
                        try
                        {
                            cell = new iTextSharp.text.Cell(GetScaledImage(dataCell, dataCells, row, col, rowData));
                        }
                        catch
                        {
                            dataCell.Text = pageInfo.LanguageDict.GetInfo("ExecuteLoadImageErrorMsg").Html;
                            dataCell.Type = CellType.Text;
                        }
                    }

                    if (dataCell.Type == CellType.Text || dataCell.Type == CellType.Hyperlink || dataCell.Type == CellType.ExcelFormula)
                    {
                        iTextSharp.text.Font font;

                        if (dataCell.Text == "")
                        {
                            // there was no cell content, check cell spans to see if this is one of those cells
                            if (this.allCellSpans.ContainsKey(String.Format(@"{0},{1}", dataCell.Row, dataCell.Col)))
                            {
                                // An empty cell at a covered position is replaced by a copy of the
                                // spanning cell without its text, so the borders and background
                                // continue. Its row span shrinks by how far it lies below the
                                // span's start: a 4-row span starting at row 3, seen again at row
                                // 5, keeps 4 - (5 - 3) = 2 rows.
                                Cell newCell = new Cell(this.pageInfo);
                                Cell originalCellFromMap = allCellSpans[String.Format(@"{0},{1}", dataCell.Row, dataCell.Col)];
                                newCell.CloneCell(originalCellFromMap, true, false);
                                if (newCell.RowSpan > 1)
                                {
                                    newCell.RowSpan = originalCellFromMap.RowSpan - (dataCell.Row - originalCellFromMap.Row);
                                }
                                newCell.Row = dataCell.Row;
                                newCell.Col = dataCell.Col;
                                newCell.Text = "";
                                newCell.ExecuteText = "";
                                newCell.Value = "";
                                dataCell = newCell;
                            }

                            // Empty cells use a plain font by name in normal style, which is
                            // enough to give the cell its height.
                            font = FontFactory.GetFont(dataCell.Style.Name);
                            font.Size = dataCell.Style.Size;
                            font.SetStyle(iTextSharp.text.Font.NORMAL);
                        }
                        else
                        {
                            // Styled text starts from the embedded font and keeps any style the
                            // font itself has. Bold and italic are then toggled with XOR, and the
                            // underline flags are added.
                            font = GetEmbeddedFont(dataCell.Style);
                            font.Size = dataCell.Style.Size;
                            //if base style doesn't have a style, then set it to NORMAL(0) else set it to existing style to clear styles
                            int tmpStyle = font.Style > 0 ? font.Style : iTextSharp.text.Font.NORMAL;
                            if (dataCell.Style.Bold)
                            {
                                //Need a bitwise XOR (^) to combine as we may have a native font with bold like Arial Black
                                //and hence cannot use other attributes that are supported by iTextSharp.
                                tmpStyle = tmpStyle ^ iTextSharp.text.Font.BOLD;
                            }
                            if (dataCell.Style.Italic)
                            {
                                tmpStyle = tmpStyle ^ iTextSharp.text.Font.ITALIC;
                            }
                            if (dataCell.Style.Underline)
                            {
                                switch (dataCell.Style.UnderlineStyle)
                                {
                                    case CellStyle.UnderlineType.Single:
                                        tmpStyle |= iTextSharp.text.Font.UNDERLINE;
                                        break;
                                    case CellStyle.UnderlineType.Double:
                                        tmpStyle |= 16;
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // The style is reset before the combined flags are applied.
                            font.SetStyle(iTextSharp.text.Font.UNDEFINED);
                            font.SetStyle(tmpStyle);

                            // NoColor leaves the font's default color.
                            if (dataCell.ForegroundColor != Constants.NoColor)
                            {
                                font.Color = new iTextSharp.text.BaseColor(dataCell.ForegroundColor);
                                AddColor(font.Color);
                            }
                        }

                        string content;
                        // "!nl!" markers become line breaks and force wrapping. Empty rich text
                        // becomes a single space so the styled phrase isn't empty.
                        if (dataCell.RichText.IndexOf("!nl!") != -1)
                        {
                            content = dataCell.RichText.Replace("!nl!", "\n");
                            dataCell.WrapTextFlag = true;
                        }
                        else
                        {
                            content = dataCell.RichText == "" ? " " : dataCell.RichText;
                        }

                        // GetStyledPhrase splits the content into formatted chunks. Null means no
                        // formatting, and then the raw rich text goes into one phrase with the
                        // cell font.
                        var formatted = BaseExporter.GetStyledPhrase(content);
                        iTextSharp.text.Phrase phrase;

                        if (formatted != null)
                        {
                            phrase = new iTextSharp.text.Phrase();
                            this.AddFont(font);

                            foreach (var chunk in formatted)
                            {
                                // Handle styles
                                var fontCopy = new iTextSharp.text.Font(font);
                                // Each chunk gets its own copy of the cell font, whose style is
                                // replaced by the chunk's bold, italic and underline flags alone,
                                // so the shared font is not changed.
                                var style = 0;
                                if (chunk.Style.HasFlag(FormattingChunk.FormattingStyle.Bold)) style |= iTextSharp.text.Font.BOLD;
                                if (chunk.Style.HasFlag(FormattingChunk.FormattingStyle.Italic)) style |= iTextSharp.text.Font.ITALIC;
                                if (chunk.Style.HasFlag(FormattingChunk.FormattingStyle.Underline)) style |= iTextSharp.text.Font.UNDERLINE;
                                fontCopy.SetStyle(style);

                                phrase.Add(new iTextSharp.text.Chunk(chunk.Value, fontCopy));
                            }
                        }
                        else
                        {
                            phrase = new iTextSharp.text.Phrase(dataCell.RichText, font);
                        }

                        // Computes the cell's rendered height and first-line height from the exact
                        // column widths; both are used below, for leading and for MaxLines.
                        dataCell.CalculateHeight(this.executionData.ExportColumnWidths, calculateExact: true);

                        // Leading is the line height, RenderedLineHeight stores the line height of
                        // the first line of text in the cell (RenderedLineHeight may be -1 if
                        // the cell hasn't been calculated yet)
                        // Note - word wrap is currently done before exporting, hence we don't need
                        // to multiply the leading by the number of lines
                        phrase.Leading = dataCell.RenderedLineHeight == -1 ? 8 : dataCell.RenderedLineHeight;

                        // Hyperlinks that carry an image become image cells. If the image fails,
                        // the exception message is shown as text instead.
                        if (dataCell.IsHyperlink && ((UdfHyperlinkData)dataCell.ExecuteFormulaData).imageData != null)
                        {
                            try
                            {
                                cell = CreateImageHyperlinkCell(dataCell, GetScaledImage(dataCell, dataCells, row, col, rowData));
                            }
                            catch (Exception ex)
                            {
                                phrase = new iTextSharp.text.Phrase(ex.Message, font);
                                cell = CreateCell(dataCell, phrase, font);
                            }
                        }
                        else
                        {
                            cell = CreateCell(dataCell, phrase, font);
                        }

                        //if cell is taller than it's row height.. then adjust the Max Lines so that
                        //row doesn't stretch beyond it's height
                        double rowHld = rowData.rowHeight;
                        // For a fixed-height row, rowHld adds the fixed heights of the other
                        // spanned rows; auto-height rows among them add nothing.
                        if (rowHld != -1)
                        {
                            for (int i = 1; i < dataCell.RowSpan; i++)
                            {
                                int newRow = row + i;
                                RowData newRowData = this.GetRowData(newRow, dataCells);
                                if (newRowData.rowHeight >= 0)
                                {
                                    rowHld += newRowData.rowHeight;
                                }
                            }
                        }

                        // Text taller than its fixed rows is capped to the lines that fit, rounded
                        // half to even and never below 1. For example, a row height of 30 with a
                        // line height of 12 gives round(2.5) = 2 lines.
                        if (dataCell.RenderedHeight >= rowHld && rowHld != -1 && dataCell.Text != string.Empty)
                        {
                            // Cell height can't be less than the text bounding box height
                            var lhlines = (int)Math.Round((decimal)(rowHld / dataCell.RenderedLineHeight), 0);
                            cell.MaxLines = lhlines <= 0 ? 1 : lhlines;
                        }

                    }

                    // Records every position the span covers, so later rows skip them and page
                    // continuations can find the spanning cell.
                    if (dataCell.RowSpan > 1 || dataCell.ColSpan > 1)
                    {
                        this.AddToCellSpanList(dataCell, row, col);
                    }

                    cell.Rowspan = dataCell.RowSpan;
                    cell.Colspan = dataCell.ColSpan;
                    cell.UseAscender = true;
                    cell.UseDescender = true;
                    cell.UseBorderPadding = true;
                    cell.ShowTruncation = "...";

                    // Only cells flagged for wrapping may wrap, including those given "!nl!"
                    // breaks above.
                    if (!dataCell.WrapTextFlag)
                    {
                        cell.NoWrap = true;
                    }

                    // Unknown alignments fall back to left horizontally and to middle vertically.
                    switch (dataCell.Style.HorizontalAlign)
                    {
                        case wrHorizontalAlign.Left:
                            cell.HorizontalAlignment = Element.ALIGN_LEFT;
                            break;
                        case wrHorizontalAlign.Center:
                            cell.HorizontalAlignment = Element.ALIGN_CENTER;
                            break;
                        case wrHorizontalAlign.Right:
                            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
                            break;
                        case wrHorizontalAlign.Justify:
                            cell.HorizontalAlignment = Element.ALIGN_JUSTIFIED;
                            break;
                        default:
                            cell.HorizontalAlignment = Element.ALIGN_LEFT;
                            break;
                    }

                    switch (dataCell.Style.VerticalAlign)
                    {
                        case wrVerticalAlign.Top:
                            cell.VerticalAlignment = Element.ALIGN_TOP;
                            break;
                        case wrVerticalAlign.Middle:
                            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            break;
                        case wrVerticalAlign.Bottom:
                            cell.VerticalAlignment = Element.ALIGN_BOTTOM;
                            break;
                        default:
                            cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                            break;
                    }

                    // AddColor lets subclasses register each color used; fonts go through AddFont
                    // the same way.
                    if (dataCell.BackgroundColor != Constants.NoColor)
                    {
                        cell.BackgroundColor = new iTextSharp.text.BaseColor(dataCell.BackgroundColor);
                        AddColor(cell.BackgroundColor);
                    }

                    //borders
                    if (dataCell.Style.BorderWidth > 0 && dataCell.Style.BorderColor != "")
                    {
                        // A uniform border applies only when there is a width and a color name;
                        // otherwise each side is set on its own, starting from no border. Widths
                        // are converted from pixels to points.
                        var borderWidth = Utilities.PixelsToPoints(dataCell.Style.BorderWidth);
                        cell.BorderWidth = borderWidth;
                        cell.BorderWidthTop = borderWidth;
                        cell.BorderWidthBottom = borderWidth;
                        cell.BorderWidthLeft = borderWidth;
                        cell.BorderWidthRight = borderWidth;
                        cell.BorderColor = GetiTextColorFromName(dataCell.Style.BorderColor);
                        AddColor(cell.BorderColor);
                    }
                    else
                    {
                        cell.Border = Rectangle.NO_BORDER;
                        if (dataCell.Style.BorderTopWidth > 0)
                        {
                            cell.BorderWidthTop = Utilities.PixelsToPoints(dataCell.Style.BorderTopWidth);
                            cell.BorderColorTop = GetiTextColorFromName(dataCell.Style.BorderTopColor);
                            AddColor(cell.BorderColorTop);
                        }
                        if (dataCell.Style.BorderBottomWidth > 0)
                        {
                            cell.BorderWidthBottom = Utilities.PixelsToPoints(dataCell.Style.BorderBottomWidth);
                            cell.BorderColorBottom = GetiTextColorFromName(dataCell.Style.BorderBottomColor);
                            AddColor(cell.BorderColorBottom);
                        }
                        if (dataCell.Style.BorderLeftWidth > 0)
                        {
                            cell.BorderWidthLeft = Utilities.PixelsToPoints(dataCell.Style.BorderLeftWidth);
                            cell.BorderColorLeft = GetiTextColorFromName(dataCell.Style.BorderLeftColor);
                            AddColor(cell.BorderColorLeft);
                        }
                        if (dataCell.Style.BorderRightWidth > 0)
                        {
                            cell.BorderWidthRight = Utilities.PixelsToPoints(dataCell.Style.BorderRightWidth);
                            cell.BorderColorRight = GetiTextColorFromName(dataCell.Style.BorderRightColor);
                            AddColor(cell.BorderColorRight);
                        }
                    }

                    tableData.Cells.Add(cell);

                    // Restores the row span changed for PdfPTable output.
                    dataCell.RowSpan = realRowSpan;
                }
            }

            // This row's widgets are sized now, while tableData holds the row's cells, then queued
            // on the shared list for RenderWidgets.
            this.CalculateWidgetSizes(rowWidgetCells, rowData, tableData, dataCells);

            for (int i = 0; i < rowWidgetCells.Count; i++)
            {
                widgetCells.Add(rowWidgetCells[i]);
            }
        }

        /// <summary>
        /// Builds a PdfPTable version of the block, with the same column percentages and width rule
        /// as CreateTable. Its total width is the natural width in points, and it is used only to
        /// measure heights.
        /// </summary>
        protected PdfPTable CreatePdfPTable(ITextTableData tableData)
        {
            PdfPTable pTable = new PdfPTable(this.executionData.ExportColumnWidths.Count);

            float[] colWidths = this.GetColumnPcntWidths(this.executionData.ExportColumnWidths);
            pTable.SetWidths(colWidths);

            float totalWidth = Utilities.PixelsToPoints(this.executionData.ExportColumnWidths.TotalWidth);
            float pcntWidth = totalWidth * 100 / PageBodyWidth;

            if (pageInfo.Report.FitToPageWidth || pcntWidth > 100)
            {
                pTable.WidthPercentage = 100;
            }
            else
            {
                pTable.WidthPercentage = pcntWidth;
            }

            pTable.TotalWidth = totalWidth;

            this.AddCellsToTable(tableData, pTable);

            return pTable;
        }

        /// <summary>
        /// Copies only each cell's column span, borders and content elements into PdfPCells.
        /// </summary>
        private void AddCellsToTable(ITextTableData tableData, PdfPTable table)
        {
            foreach (iTextSharp.text.Cell newCell in tableData.Cells)
            {
                PdfPCell pdfCell = new PdfPCell();
                pdfCell.Colspan = newCell.Colspan;
                pdfCell.Border = newCell.Border;
                pdfCell.BorderColor = newCell.BorderColor;
                pdfCell.BorderColorBottom = newCell.BorderColorBottom;
                pdfCell.BorderColorTop = newCell.BorderColorTop;
                pdfCell.BorderColorLeft = newCell.BorderColorLeft;
                pdfCell.BorderColorRight = newCell.BorderColorRight;
                pdfCell.BorderWidth = newCell.BorderWidth;
                pdfCell.BorderWidthBottom = newCell.BorderWidthBottom;
                pdfCell.BorderWidthTop = newCell.BorderWidthTop;
                pdfCell.BorderWidthLeft = newCell.BorderWidthLeft;
                pdfCell.BorderWidthRight = newCell.BorderWidthRight;

                foreach (IElement element in newCell.Elements)
                {
                    pdfCell.AddElement(element);
                }

                table.AddCell(pdfCell);
            }
        }

        /// <summary>
        /// Adds the cells to a throwaway PDF in memory at the report's page size and orientation,
        /// then returns the table's TotalHeight. It measures every cell in tableData so far, and a
        /// page size missing from this switch throws.
        /// </summary>
        private double CalculateRowHeight(ITextTableData tableData)
        {
            PdfPTable pTable = this.CreatePdfPTable(tableData);
            iTextSharp.text.Rectangle docPageSize;

            switch (pageInfo.Report.PageSize)
            {
                case "Letter":
                    docPageSize = PageSize.Letter;
                    break;
                case "Legal":
                    docPageSize = PageSize.Legal;
                    break;
                case "A4":
                    docPageSize = PageSize.A4;
                    break;
                case "A5":
                    docPageSize = PageSize.A5;
                    break;
                case "B5":
                    docPageSize = PageSize.B5;
                    break;
                case "Executive":
                    docPageSize = PageSize.Executive;
                    break;
                case "Ledger":
                    docPageSize = PageSize.Ledger;
                    break;
                case "Tabloid":
                    docPageSize = PageSize.Tabloid;
                    break;
                case "A0":
                    docPageSize = PageSize.A0;
                    break;
                case "A1":
                    docPageSize = PageSize.A1;
                    break;
                case "A10":
                    docPageSize = PageSize.A10;
                    break;
                case "A2":
                    docPageSize = PageSize.A2;
                    break;
                case "A3":
                    docPageSize = PageSize.A3;
                    break;
                case "A6":
                    docPageSize = PageSize.A6;
                    break;
                case "A7":
                    docPageSize = PageSize.A7;
                    break;
                case "A8":
                    docPageSize = PageSize.A8;
                    break;
                case "A9":
                    docPageSize = PageSize.A9;
                    break;
                case "B0":
                    docPageSize = PageSize.B0;
                    break;
                case "B1":
                    docPageSize = PageSize.B1;
                    break;
                case "B10":
                    docPageSize = PageSize.B10;
                    break;
                case "B2":
                    docPageSize = PageSize.B2;
                    break;
                case "B3":
                    docPageSize = PageSize.B3;
                    break;
                case "B4":
                    docPageSize = PageSize.B4;
                    break;
                case "B6":
                    docPageSize = PageSize.B6;
                    break;
                case "B7":
                    docPageSize = PageSize.B7;
                    break;
                case "B8":
                    docPageSize = PageSize.B8;
                    break;
                case "B9":
                    docPageSize = PageSize.B9;
                    break;
                default:
                    throw new Exception("Unhandled page size");
            }

            if (pageInfo.Report.PageOrientation == "Landscape")
            {
                docPageSize = docPageSize.Rotate();
            }

            using (MemoryStream memStream = new MemoryStream())
            {
                Document assessDoc = new Document(docPageSize);
                PdfWriter.GetInstance(assessDoc, memStream);
                assessDoc.Open();
                assessDoc.Add(pTable);
                assessDoc.Close();

                return pTable.TotalHeight;
            }
        }

        /// <summary>
        /// Sets each widget's render size: its defined size by default, or the cell's size when it
        /// fits to the cell. The row height is the row's fixed height, or comes from
        /// CalculateRowHeight for auto rows, plus the heights of the spanned rows.
        /// </summary>
        private void CalculateWidgetSizes(List<WidgetCell> widgetCells, RowData rowData, ITextTableData tableData, ExecuteCellCollection dataCells)
        {
            for (int m = 0; m < widgetCells.Count; m++)
            {
                WidgetCell widgetCell = widgetCells[m];
                Cell cell = widgetCell.ExecutionCell;
                iTextSharp.text.Cell iTextCell = widgetCell.ITextCell;

                double rowHeight = rowData.rowHeight;
                if (rowHeight == -1)
                {
                    rowHeight = CalculateRowHeight(tableData);
                }

                if (cell.WidgetExecutionData != null)
                {
                    var widget = pageInfo.Report.Widgets.GetById(cell.WidgetId);
                    widgetCell.Height = widget.Height;
                    widgetCell.Width = widget.Width;

                    // GetCellWidth needs the row's cells in tableData to find the widget's column.
                    int cellWidth = this.GetCellWidth(iTextCell, tableData);

                    double totalRowSpanHeight = rowHeight;

                    for (int i = 1; i < cell.RowSpan; i++)
                    {
                        int newRow = widgetCell.rowNum + i;
                        RowData newRowData = this.GetRowData(newRow, dataCells);
                        totalRowSpanHeight += newRowData.rowHeight;
                    }

                    // The point height is truncated to whole points before conversion to pixels.
                    int cellHeight = Utilities.PointsToPixels((int)totalRowSpanHeight);

                    if (widget.FitToCell)
                    {
                        widgetCell.Height = cellHeight;
                        widgetCell.Width = cellWidth;

                        // Fit-to-cell widgets in auto-height rows are kept at least
                        // Widget.MinAutoHeight tall.
                        if ((dataCells.GetCell(widgetCell.rowNum, 0).RowHeight == -1) && widgetCell.Height < Widget.MinAutoHeight)
                        {
                            widgetCell.Height = Widget.MinAutoHeight;
                        }
                    }
                    else
                    {
                        // Widgets that don't fit the cell keep their size but record the cell
                        // height for cropping in RenderWidgets.
                        widgetCell.CellHeight = cellHeight;
                    }

                    // a little round down just to avoid text boxes showing scrollbars. the 10 is a little arbitrary
                    if (widgetCell.Width <= cellWidth && widgetCell.Width >= cellWidth - 10)
                    {
                        // For example, a 195-pixel widget in a 200-pixel cell renders at 185.
                        widgetCell.Width -= 10;
                    }
                }
            }
        }

        /// <summary>
        /// Renders a bitmap for every widget cell that has execution data, on at most two tasks at
        /// once. Each result is stored back into its WidgetCell by index.
        /// </summary>
        private void RenderWidgets(List<WidgetCell> widgetCells)
        {
            // tasks are started only up to a fixed limit to prevent overloading resources,
            // as starting one for every widget at once would create every widget image up front.
            // each time a task returns, its result is stored and a new task may be started

            var taskList = new List<Task<WidgetImageReturnPackage>>();
            // numRunning always equals taskList.Count; both change together.
            var numRunning = 0;
            var maxRunning = 2;

            for (var widgetCellIndex = 0; widgetCellIndex < widgetCells.Count; widgetCellIndex++)
            {
                WidgetCell widgetCell = widgetCells[widgetCellIndex];
                Cell cell = widgetCell.ExecutionCell;
                iTextSharp.text.Cell iTextCell = widgetCell.ITextCell;

                if (cell.WidgetExecutionData != null)
                {
                    var widget = pageInfo.Report.Widgets.GetById(cell.WidgetId);

                    if (numRunning < maxRunning)
                    {
                        // Concerned about asynchronous tasks overwriting the image data
                        // of a widget currently in use by another thread.
                        var localWidgetCellIndex = widgetCellIndex;
                        taskList.Add(Task.Factory.StartNew(() =>
                        {
                            // Each task enters a PageInfoActive scope for pageInfo while it
                            // renders.
                            using (new PageInfoActive(pageInfo, "PdfRtfBaseExporter.RenderWidgets"))
                            {
                                // A widget definition fetched by id is shared by every cell with
                                // that id. Its Height, Width and loaded data are set for this one
                                // render and cleared afterwards, so renders of the same widget
                                // must not overlap.
                                lock (widget)
                                {
                                    // The size comes from CalculateWidgetSizes.
                                    widget.Height = widgetCell.Height;
                                    widget.Width = widgetCell.Width;
                                    widget.LoadExecutionData(cell.WidgetExecutionData);
                                    var bmp = widget.GetImage(cell, true, PdfRtfBaseExporter.ZoomFactor);

                                    // Starts from the height recorded in CalculateWidgetSizes. If
                                    // the first report row containing this widget has auto height,
                                    // the value becomes -1, which skips cropping below. If no row
                                    // contains the widget, the method throws, and that surfaces
                                    // through the task's Result as an AggregateException.
                                    int cellHeight = widgetCell.CellHeight;
                                    bool foundRow = false;
                                    foreach (var row in pageInfo.Report.Rows)
                                    {
                                        Cell execCell = row.Cells.GetCellByWidgetId(widget.Id);
                                        if (execCell != null)
                                        {
                                            if (row.Height == -1) cellHeight = row.Height;
                                            foundRow = true;
                                            break;
                                        }
                                    }
                                    if (!foundRow) throw new Exception("Widget cell not found");

                                    // Widgets that don't fit the cell are cropped from the
                                    // top-left to their width and the cell height, each capped at
                                    // the bitmap's size divided by ZoomFactor, then scaled back
                                    // up. A 100x40 request on a 500x300 bitmap crops 500x200.
                                    if (bmp != null && !widget.FitToCell && cellHeight != -1)
                                    {
                                        Bitmap unZoomed = new Bitmap(bmp);
                                        int height = (int)(unZoomed.Width / PdfRtfBaseExporter.ZoomFactor);
                                        int width = (int)(unZoomed.Height / PdfRtfBaseExporter.ZoomFactor);
                                        int w = widget.Width;
                                        int h = cellHeight;
                                        if (w > height)
                                        {
                                            w = height;
                                        }
                                        if (h > width)
                                        {
                                            h = width;
                                        }
                                        bmp = unZoomed.Clone(new System.Drawing.Rectangle(0, 0, (int)(w * PdfRtfBaseExporter.ZoomFactor), (int)(h * PdfRtfBaseExporter.ZoomFactor)),
                                                                unZoomed.PixelFormat);
                                    }

                                    // The package carries the index so results can be matched
                                    // however the tasks finish; the widget's data is cleared
                                    // before the lock is released.
                                    var package = new WidgetImageReturnPackage(localWidgetCellIndex, bmp, widget.WidgetRenderErrorText);
                                    widget.ClearData();

                                    return package;
                                }
                            }
                        }));

                        numRunning++;
                    }
                    else
                    {
                        // At the limit: wait for any task, store its result, and step the index
                        // back so the current widget is tried again with a free slot.
                        var tasks = taskList.ToArray();
                        var widgetCellIndexId = Task.WaitAny(tasks);
                        // WaitAny returns a position in the array, which matches taskList because
                        // the array was just copied from it.
                        var index = taskList[widgetCellIndexId].Result.widgetCellIndex;

                        widgetCells[index].imageData = taskList[widgetCellIndexId].Result.imageData;
                        widgetCells[index].WidgetRenderErrorText = taskList[widgetCellIndexId].Result.WidgetRenderErrorText;

                        // Removing the finished task keeps the list and the next copied array
                        // aligned.
                        taskList.RemoveAt(widgetCellIndexId);

                        numRunning--;
                        widgetCellIndex--;
                    }
                }
            }

            // Collects the results of the tasks still running.
            while (numRunning > 0)
            {
                var tasks = taskList.ToArray();
                var widgetCellIndexId = Task.WaitAny(tasks);
                var index = taskList[widgetCellIndexId].Result.widgetCellIndex;

                widgetCells[index].imageData = taskList[widgetCellIndexId].Result.imageData;
                widgetCells[index].WidgetRenderErrorText = taskList[widgetCellIndexId].Result.WidgetRenderErrorText;

                taskList.RemoveAt(widgetCellIndexId);

                numRunning--;
            }
        }

        /// <summary>
        /// A queued widget cell: its placeholder iText cell, execution cell and row, render size in
        /// pixels, cell height for cropping, and the rendered bitmap or error text.
        /// </summary>
        private class WidgetCell
        {
            public iTextSharp.text.Cell ITextCell;
            public Cell ExecutionCell;
            public int rowNum;
            public int Height;
            public int Width;
            public Bitmap imageData;
            public string WidgetRenderErrorText;
            public int CellHeight;
        }

        /// <summary>
        /// Result of one render task; CompareTo orders by widget cell index, with null first.
        /// </summary>
        private class WidgetImageReturnPackage : IComparable<WidgetImageReturnPackage>
        {
            public Bitmap imageData;
            public string WidgetRenderErrorText;
            public int widgetCellIndex;

            public WidgetImageReturnPackage(int widgetCellIndex, Bitmap imageData, string WidgetRenderErrorText)
            {
                this.widgetCellIndex = widgetCellIndex;
                this.imageData = imageData;
                this.WidgetRenderErrorText = WidgetRenderErrorText;
            }

            public int CompareTo(WidgetImageReturnPackage wirp)
            {
                if (wirp == null)
                {
                    return 1;
                }
                return this.widgetCellIndex.CompareTo(wirp.widgetCellIndex);
            }
        }

        /// <summary>
        /// Drains the queue from the front, so the list is empty afterwards and later calls don't
        /// place a widget twice. Each placeholder gets either the render error text in 8-point
        /// Arial, allowed to wrap, or the bitmap as an image scaled to the cell's width.
        /// </summary>
        private void PlaceWidgets(List<WidgetCell> widgetCells, ITextTableData tableData)
        {
            int count = widgetCells.Count;
            for (int i = 0; i < count; i++)
            {
                WidgetCell widgetCell = widgetCells[0];
                Cell cell = widgetCell.ExecutionCell;
                cell.ImageData = widgetCell.imageData;
                iTextSharp.text.Cell iTextCell = widgetCell.ITextCell;
                if (widgetCell.imageData == null)
                {
                    iTextCell.AddElement(new iTextSharp.text.Phrase(widgetCell.WidgetRenderErrorText, iTextSharp.text.FontFactory.GetFont(PdfRtfBaseExporter.BlankFontName, 8)));
                    iTextCell.NoWrap = false;
                    widgetCells.RemoveAt(0);
                }
                else
                {
                    // The stored bitmap is turned into bytes to build the iText image.
                    Image scaledImage = Image.GetInstance(Base64Encoding.GetByteArrayFromImage(cell.ImageData));

                    int cellWidth = this.GetCellWidth(iTextCell, tableData);
                    int borderXWidth = Utilities.PointsToPixels(cell.Style.BorderLeftWidth + cell.Style.BorderRightWidth);
                    int borderYWidth = Utilities.PointsToPixels(cell.Style.BorderTopWidth + cell.Style.BorderBottomWidth);
                    // The bitmap height is divided by ZoomFactor to undo the render zoom.
                    // Fit-to-cell widgets also leave the borders plus 2 pixels free in each
                    // direction.
                    if (pageInfo.Report.Widgets.GetById(widgetCell.ExecutionCell.WidgetId).FitToCell)
                    {
                        this.ScaleImage(cellWidth - (borderXWidth + 2), (scaledImage.Height / PdfRtfBaseExporter.ZoomFactor) - (borderYWidth + 2), scaledImage, isWidget: true, isFitToCellWidget: true);
                    }
                    else
                    {
                        this.ScaleImage(cellWidth, scaledImage.Height / PdfRtfBaseExporter.ZoomFactor, scaledImage, isWidget: true, isFitToCellWidget: false);
                    }

                    iTextCell.AddElement(scaledImage);

                    widgetCells.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Scales both axes by the subclass percentage, reduced in proportion on any axis that
        /// overflows the cell, and applies the smaller result. At 100 percent, a 400x100 image in a
        /// 200x200 cell gets 50 percent.
        /// </summary>
        private void ScaleImage(float cellWidth, float cellHeight, iTextSharp.text.Image image, bool isWidget, bool isFitToCellWidget)
        {
            var percentage = this.ImageScalePcnt(isWidget, isFitToCellWidget);
            float imageScaleWidth = (image.Width <= cellWidth ? percentage : (percentage * (cellWidth / image.Width)));
            float imageScaleHeight = (image.Height <= cellHeight ? percentage : (percentage * (cellHeight / image.Height)));
            image.ScalePercent(Math.Min(imageScaleWidth, imageScaleHeight));
        }

        /// <summary>
        /// Rebuilds a cell's grid column by walking the cells in creation order. Each cell advances
        /// the column by its column span, wrapping at the column count, and columns held by pending
        /// row spans are stepped over. With 3 columns and a first cell spanning 2 rows, the first
        /// cell of the next row lands in column 1. Cells are matched by reference.
        /// </summary>
        private int GetCellColumnIndex(ITextTableData tableData, iTextSharp.text.Cell cell)
        {
            int tableCellColNum = 0;
            Dictionary<int, CellSpans> cellSpans = new Dictionary<int, CellSpans>();
            foreach (iTextSharp.text.Cell aCell in tableData.Cells)
            {
                while (cellSpans.ContainsKey(tableCellColNum))
                {
                    int tCellColSpan = cellSpans[tableCellColNum].ColSpan;
                    if (cellSpans[tableCellColNum].RowSpan == 1)
                    {
                        cellSpans.Remove(tableCellColNum);
                    }
                    else
                    {
                        cellSpans[tableCellColNum].RowSpan--;
                    }

                    tableCellColNum = (tableCellColNum + tCellColSpan) % this.docTable.Columns;
                }

                if (aCell == cell)
                {
                    break;
                }

                if (aCell.Rowspan > 1)
                {
                    cellSpans.Add(tableCellColNum, new CellSpans() { RowSpan = aCell.Rowspan - 1, ColSpan = aCell.Colspan });
                }

                tableCellColNum = (tableCellColNum + aCell.Colspan) % this.docTable.Columns;
            }

            return tableCellColNum;
        }

        /// <summary>
        /// Sums AdjustedWidth over the columns the cell spans, starting at its rebuilt column.
        /// </summary>
        private int GetCellWidth(iTextSharp.text.Cell cell, ITextTableData tableData)
        {
            int width = 0;

            int iCol = this.GetCellColumnIndex(tableData, cell);
            for (int j = 0; j < cell.Colspan; j++)
            {
                width += this.executionData.ExportColumnWidths[iCol + j].AdjustedWidth;
            }

            return width;
        }

        /// <summary>
        /// Hook called with every color used; empty here, like AddFont below.
        /// </summary>
        protected virtual void AddColor(iTextSharp.text.BaseColor color)
        {

        }

        protected virtual void AddFont(iTextSharp.text.Font font)
        {
        }

        /// <summary>
        /// Reads the height from the row's first cell. A fixed height is converted to points and
        /// one point is added; -1 stays -1.
        /// </summary>
        private RowData GetRowData(int row, ExecuteCellCollection dataCells)
        {
            RowData rowData = new RowData();

            Cell dataCell = dataCells.GetCell(row, 0);

            rowData.rowHeight = dataCell.RowHeight == -1 ? -1 : Utilities.PixelsToPoints(dataCell.RowHeight) + 1;

            return rowData;
        }

        /// <summary>
        /// Converts a color name through Utilities.GetColorFromName into an iText color.
        /// </summary>
        private iTextSharp.text.BaseColor GetiTextColorFromName(string colorName)
        {
            return new iTextSharp.text.BaseColor(Utilities.GetColorFromName(colorName, true));
        }

        /// <summary>
        /// Widgets are rendered and placed before the cells are added, so their images are already
        /// in the cells.
        /// </summary>
        private void AddCellsToTable(ITextTableData tableData, Table table)
        {
            RenderWidgets(this.widgetCells);
            PlaceWidgets(this.widgetCells, tableData);

            foreach (iTextSharp.text.Cell newCell in tableData.Cells)
            {
                table.AddCell(newCell);
            }

            // The package's table rows take the height of their content; it has no fixed row height.
        }

        /// <summary>
        /// Records each position a span covers except its top-left origin; a 2x2 span at (4,1) adds
        /// (4,2), (5,1) and (5,2).
        /// </summary>
        private void AddToCellSpanList(Cell dataCell, int startRow, int startCol)
        {
            for (int r = 0; r < dataCell.RowSpan; r++)
            {
                for (int c = 0; c < dataCell.ColSpan; c++)
                {
                    if ((r != 0) || (c != 0))
                    {
                        int row = startRow + r;
                        int col = startCol + c;

                        CellPos newCell = new CellPos(row, col);

                        this.cellSpanList.Add(newCell);

                        if (this.saveSpanInfo && !this.allCellSpans.ContainsKey(String.Format(@"{0},{1}", row, col)))
                        {
                            this.allCellSpans.Add(String.Format(@"{0},{1}", row, col), dataCell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the matching position when found, so each covered position is skipped once;
        /// returning right after the removal ends the enumeration.
        /// </summary>
        private bool InCellSpanList(int row, int col)
        {
            foreach (CellPos cp in this.cellSpanList)
            {
                if (cp.Row == row && cp.Col == col)
                {
                    this.cellSpanList.Remove(cp);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the document page size from a name; names not listed leave the size unchanged.
        /// </summary>
        public void SetPageSize(string pageSize)
        {
            switch (pageSize)
            {
                case "Letter":
                    exportPackage.Document.SetPageSize(PageSize.Letter);
                    break;
                case "Legal":
                    exportPackage.Document.SetPageSize(PageSize.Legal);
                    break;
                case "Executive":
                    exportPackage.Document.SetPageSize(PageSize.Executive);
                    break;
                case "Ledger":
                    exportPackage.Document.SetPageSize(PageSize.Ledger);
                    break;
                case "Tabloid":
                    exportPackage.Document.SetPageSize(PageSize.Tabloid);
                    break;
                case "A4":
                    exportPackage.Document.SetPageSize(PageSize.A4);
                    break;
                case "A5":
                    exportPackage.Document.SetPageSize(PageSize.A5);
                    break;
                case "B5":
                    exportPackage.Document.SetPageSize(PageSize.B5);
                    break;
                case "A0":
                    exportPackage.Document.SetPageSize(PageSize.A0);
                    break;
                case "A1":
                    exportPackage.Document.SetPageSize(PageSize.A1);
                    break;
                case "A10":
                    exportPackage.Document.SetPageSize(PageSize.A10);
                    break;
                case "A2":
                    exportPackage.Document.SetPageSize(PageSize.A2);
                    break;
                case "A3":
                    exportPackage.Document.SetPageSize(PageSize.A3);
                    break;
                case "A6":
                    exportPackage.Document.SetPageSize(PageSize.A6);
                    break;
                case "A7":
                    exportPackage.Document.SetPageSize(PageSize.A7);
                    break;
                case "A8":
                    exportPackage.Document.SetPageSize(PageSize.A8);
                    break;
                case "A9":
                    exportPackage.Document.SetPageSize(PageSize.A9);
                    break;
                case "B0":
                    exportPackage.Document.SetPageSize(PageSize.B0);
                    break;
                case "B1":
                    exportPackage.Document.SetPageSize(PageSize.B1);
                    break;
                case "B10":
                    exportPackage.Document.SetPageSize(PageSize.B10);
                    break;
                case "B2":
                    exportPackage.Document.SetPageSize(PageSize.B2);
                    break;
                case "B3":
                    exportPackage.Document.SetPageSize(PageSize.B3);
                    break;
                case "B4":
                    exportPackage.Document.SetPageSize(PageSize.B4);
                    break;
                case "B6":
                    exportPackage.Document.SetPageSize(PageSize.B6);
                    break;
                case "B7":
                    exportPackage.Document.SetPageSize(PageSize.B7);
                    break;
                case "B8":
                    exportPackage.Document.SetPageSize(PageSize.B8);
                    break;
                case "B9":
                    exportPackage.Document.SetPageSize(PageSize.B9);
                    break;
            }
        }

        /// <summary>
        /// The printable area inside the margins, in points.
        /// </summary>
        public float PageBodyHeight
        {
            get { return exportPackage.Document.PageSize.Height - exportPackage.Document.TopMargin - exportPackage.Document.BottomMargin; }
        }
        public float PageBodyWidth
        {
            get { return exportPackage.Document.PageSize.Width - exportPackage.Document.LeftMargin - exportPackage.Document.RightMargin; }
        }
        public float DocumentHeight
        {
            get { return exportPackage.Document.PageSize.Height; }
        }
        public float DocumentWidth
        {
            get { return exportPackage.Document.PageSize.Width; }
        }
        /// <summary>
        /// The left margin, in points.
        /// </summary>
        public float Margin
        {
            get { return exportPackage.Document.LeftMargin; }
        }

        protected virtual void SetPageEvents()
        {
        }
        /// <summary>
        /// Returns the header and footer heights that are added to the top and bottom margins; the
        /// default pair of zeros adds nothing.
        /// </summary>
        protected virtual float[] SetHeadersFooters()
        {
            return new float[2];
        }

        protected virtual void SetWillPrint()
        {
        }

        protected virtual void AddHeadersToBody(ExecuteCellCollection dataCells)
        {
        }

        /// <summary>
        /// Checks each non-blank header or footer cell for a page number once; the flag stops
        /// repeat checks. Blank cells are not flagged, so they are looked at again on later calls.
        /// </summary>
        protected void CheckHeaderFooterCells(Cell[,] cells)
        {
            foreach (var cell in cells)
            {
                if (cell != null)
                {
                    if (!cell.isPageNumberChecked)
                    {
                        if (!string.IsNullOrWhiteSpace(cell.Text))
                        {
                            CheckCellForPageNumber(cell);
                            cell.isPageNumberChecked = true;
                        }
                    }
                }
            }
        }

        abstract protected iTextSharp.text.Cell CreatePageNumberCell(string prefix, iTextSharp.text.Font font);

        /// <summary>
        /// Leading is the first-line height converted to points, or 8 when it hasn't been
        /// calculated.
        /// </summary>
        protected virtual iTextSharp.text.Cell CreateImageHyperlinkCell(Cell dataCell, iTextSharp.text.Image image)
        {
            var cell = this.GetHyperlinkImageCell(dataCell, image);
            cell.Leading = dataCell.RenderedLineHeight == -1 ? 8 : Utilities.PixelsToPoints(dataCell.RenderedLineHeight);
            return cell;
        }

        /// <summary>
        /// Hyperlink cells wrap the phrase in an anchor to the link's URL, cells with a page-number
        /// prefix come from the subclass, and all others hold the phrase.
        /// </summary>
        protected virtual iTextSharp.text.Cell CreateCell(Cell dataCell, iTextSharp.text.Phrase phrase, iTextSharp.text.Font font)
        {
            iTextSharp.text.Cell cell;

            if (dataCell.Type == CellType.Hyperlink)
            {
                var hyperlinkData = (UdfHyperlinkData)(dataCell.ExecuteFormulaData);
                cell = new iTextSharp.text.Cell(new iTextSharp.text.Anchor(phrase) { Reference = hyperlinkData.Url });
            }
            else if (dataCell.pageNumberPrefix == null)
            {
                cell = new iTextSharp.text.Cell(phrase);
            }
            else
            {
                cell = CreatePageNumberCell(dataCell.pageNumberPrefix, font);
            }

            cell.Leading = dataCell.RenderedLineHeight == -1 ? 8 : Utilities.PixelsToPoints(dataCell.RenderedLineHeight);

            return cell;
        }

        protected abstract void CheckCellForPageNumber(Cell dataCell);
        protected abstract void AddPage();
        protected abstract void AddTableToDocument(Table table);
        protected abstract Image GetImage(Cell dataCell);
        protected abstract Image GetImageFromString(string base64Data);
        protected abstract iTextSharp.text.Cell GetHyperlinkImageCell(Cell dataCell, Image image);

        /// <summary>
        /// Tries the style name first, and falls back to the extended name when FontFactory returns
        /// a font with no base font.
        /// </summary>
        protected virtual iTextSharp.text.Font GetEmbeddedFont(CellStyle style)
        {
            iTextSharp.text.Font font = iTextSharp.text.FontFactory.GetFont(style.Name);
            if (font.BaseFont == null)
            {
                return iTextSharp.text.FontFactory.GetFont(style.ExtendedName);
            }
            else
            {
                return font;
            }
        }

        protected abstract float TablePadding { get; }
        protected abstract float ImageScalePcnt(bool isWidget, bool isFitToCellWidget);

        /// <summary>
        /// Public entry point that does the same as CreateDocument.
        /// </summary>
        public bool Export(PdfRtfBaseExportPackage package, ReportExecutionData executionData)
        {
            return CreateDocument(package, executionData);
        }

        /// <summary>
        /// A row span still pending at a column during GetCellColumnIndex: the rows left to skip
        /// and the number of columns to skip.
        /// </summary>
        private class CellSpans
        {
            public int RowSpan;
            public int ColSpan;
        }
    }
}
