/*
 * Renders an executed report into paged HTML and records where each page sits in the output.
 * Export opens the package and measures the header, footer and body heights, and BeginHtml emits
 * the shared CSS and writes the meta file. The execution data then calls Process for each section,
 * and FillCells turns each cell collection into table rows, starting a new page through NewPage
 * when a row would overflow the body height. EndPage appends each finished page to the HTML file
 * and writes one index line with the page's byte offset, length and image files, which GetHtml
 * later uses to read single pages. CellStyleCollection merges cells with identical font or border
 * settings into numbered wrci classes that the cells then reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.CloudStorage;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Drawing;
using Newtonsoft.Json;

namespace QuaneVo.Api.Export
{
    public partial class HtmlExporter : TrackingBaseExporter
    {
        /// <summary>
        /// Marks a grid position covered by a spanning cell, other than the span's origin.
        /// RemainingRowSpan counts the rows from this position to the bottom of the span and is
        /// used to restart the span after a page break.
        /// </summary>
        public class CellPos
        {
            public int Row;
            public int Col;
            public int RemainingRowSpan;
            public Cell Cell;

            public CellPos(Cell cell, int row, int col, int remainingRowSpan)
            {
                this.Cell = cell;
                this.Row = row;
                this.Col = col;
                this.RemainingRowSpan = remainingRowSpan;
            }
        }

        /// <summary>
        /// Actual is the rendered pixel height. Calculated is the same value except that it is 0
        /// for collapsed rows, so hidden rows take no page space.
        /// </summary>
        public class RowHeight
        {
            public int Actual;      // height attribute for text
            public int Calculated;  // height attribute for calculation
        }

        /// <summary>
        /// Cells are grouped by matching font settings (filled) and by matching border settings
        /// (common), and the first cell of each group is kept as its representative. Both kinds
        /// draw numbers from one counter, so a filled class and a common class never share a
        /// number, and number 0 stays free for the empty-cell class.
        /// </summary>
        public class CellStyleCollection
        {
            int styleIdx;
            IList<Cell> filledCellStyles = new List<Cell>(); 
            IList<Cell> commonCellStyles = new List<Cell>(); 
            /// <summary>
            /// Maps a filled class number to its representative's position in filledCellStyles, for
            /// use by GetFilledStyleCell.
            /// </summary>
            IDictionary<int, int> filledStyleDict = new Dictionary<int, int>();
            PageInfo pageInfo;

            public CellStyleCollection(PageInfo pageInfo)
            {
                this.pageInfo = pageInfo;
            }

            public void AddStyle(Cell reportCell)
            {
                AddFilledStyle(reportCell);
                AddCommonStyle(reportCell);
            }
            /// <summary>
            /// Scans the existing groups linearly. LineHeight is not among the compared properties,
            /// so a group's class carries the line height of its first cell.
            /// </summary>
            void AddFilledStyle(Cell reportCell)
            {
                foreach (Cell cell in filledCellStyles)
                {
                    if (reportCell.Style.Name == cell.Style.Name &&
                        reportCell.Style.Size == cell.Style.Size &&
                        reportCell.Style.Bold == cell.Style.Bold &&
                        reportCell.Style.Italic == cell.Style.Italic &&
                        reportCell.Style.Underline == cell.Style.Underline &&
                        reportCell.Style.UnderlineStyle == cell.Style.UnderlineStyle &&
                        reportCell.Style.HorizontalAlign == cell.Style.HorizontalAlign &&
                        reportCell.Style.VerticalAlign == cell.Style.VerticalAlign
                        )
                    {
                        reportCell.ExecuteFilledStyleIdx = cell.ExecuteFilledStyleIdx;
                        return;
                    }
                }
                // The pre-increment makes the first class number 1.
                reportCell.ExecuteFilledStyleIdx = ++styleIdx;
                filledCellStyles.Add(reportCell);
                filledStyleDict.Add(reportCell.ExecuteFilledStyleIdx, filledCellStyles.Count - 1);
            }
            /// <summary>
            /// A cell with zero border width on every side gets no common class and keeps its
            /// current ExecuteCommonStyleIdx.
            /// </summary>
            void AddCommonStyle(Cell reportCell)
            {
                if (reportCell.Style.BorderTopWidth == 0 && reportCell.Style.BorderBottomWidth == 0 && 
                    reportCell.Style.BorderLeftWidth == 0 && reportCell.Style.BorderRightWidth == 0)
                {
                    return;
                }

                foreach (Cell cell in commonCellStyles)
                {
                    if (reportCell.Style.BorderTopWidth == cell.Style.BorderTopWidth &&
                        reportCell.Style.BorderBottomWidth == cell.Style.BorderBottomWidth &&
                        reportCell.Style.BorderLeftWidth == cell.Style.BorderLeftWidth &&
                        reportCell.Style.BorderRightWidth == cell.Style.BorderRightWidth &&
                        reportCell.Style.BorderTopColor == cell.Style.BorderTopColor &&
                        reportCell.Style.BorderBottomColor == cell.Style.BorderBottomColor &&
                        reportCell.Style.BorderLeftColor == cell.Style.BorderLeftColor &&
                        reportCell.Style.BorderRightColor == cell.Style.BorderRightColor
                        )
                    {
                        reportCell.ExecuteCommonStyleIdx = cell.ExecuteCommonStyleIdx;
                        return;
                    }
                }
                reportCell.ExecuteCommonStyleIdx = ++styleIdx;
                commonCellStyles.Add(reportCell);
            }

            /// <summary>
            /// Must run after every cell has been added, because each representative becomes one
            /// CSS rule. Rule 0 shrinks the font to 0pt, and FillCells applies it to
            /// execution-empty cells.
            /// </summary>
            public void RenderStyles(HtmlRenderer htmlRenderer)
            {
                StringBuilder sb = new StringBuilder("");

                AddStyleAttribute(sb, "font-size", "0pt");
                htmlRenderer.AddStyle(GetClassName(0), sb.ToString());

                foreach (Cell cell in filledCellStyles)
                {
                    sb = new StringBuilder("");
                    AddStyleAttribute(sb, "font-family", cell.Style.Name);
                    AddStyleAttribute(sb, "font-size", cell.Style.Size.ToString() + "pt");
                    AddStyleAttribute(sb, "line-height", cell.Style.LineHeight);

                    if (cell.Style.Bold)
                    {
                        AddStyleAttribute(sb, "font-weight", "bold");
                    }
                    if (cell.Style.Italic)
                    {
                        AddStyleAttribute(sb, "font-style", "italic");
                    }
                    if (cell.Style.Underline &&
                        cell.Style.UnderlineStyle == CellStyle.UnderlineType.Single)
                    {
                        AddStyleAttribute(sb, "text-decoration", "underline");
                    }
                    if (cell.Style.HorizontalAlign != wrHorizontalAlign.Left)
                    {
                        // The enum is appended through object formatting, so its name appears as
                        // written rather than lowercased as in FillCells.
                        AddStyleAttribute(sb, "text-align", cell.Style.HorizontalAlign);
                    }
                    if (cell.Style.VerticalAlign != wrVerticalAlign.Middle)
                    {
                        AddStyleAttribute(sb, "vertical-align", cell.Style.VerticalAlign);
                    }

                    htmlRenderer.AddStyle(GetClassName(cell.ExecuteFilledStyleIdx), sb.ToString());
                }
                foreach (Cell cell in commonCellStyles)
                {
                    sb = new StringBuilder("");
                    // The all-sides BorderWidth and BorderColor shortcut wins when both are set;
                    // otherwise each side with a positive width gets its own rule.
                    if (cell.Style.BorderWidth > 0 && cell.Style.BorderColor != "")
                    {
                        AddStyleAttribute(sb, "border", GetBorderStyle(cell.Style.BorderWidth, cell.Style.BorderColor));
                    }
                    else
                    {
                        if (cell.Style.BorderTopWidth > 0)
                        {
                            AddStyleAttribute(sb, "border-top", GetBorderStyle(cell.Style.BorderTopWidth, cell.Style.BorderTopColor));
                        }
                        if (cell.Style.BorderBottomWidth > 0)
                        {
                            AddStyleAttribute(sb, "border-bottom", GetBorderStyle(cell.Style.BorderBottomWidth, cell.Style.BorderBottomColor));
                        }
                        if (cell.Style.BorderLeftWidth > 0)
                        {
                            AddStyleAttribute(sb, "border-left", GetBorderStyle(cell.Style.BorderLeftWidth, cell.Style.BorderLeftColor));
                        }
                        if (cell.Style.BorderRightWidth > 0)
                        {
                            AddStyleAttribute(sb, "border-right", GetBorderStyle(cell.Style.BorderRightWidth, cell.Style.BorderRightColor));
                        }
                    }
                

                    htmlRenderer.AddStyle(GetClassName(cell.ExecuteCommonStyleIdx), sb.ToString());
                }
            }
            string GetClassName(int styleIdx)
            {
                // For example, 3 gives ".wrci3"; FillCells adds the bare class "wrci3" to cells.
                return ".wrci" + styleIdx.ToString();
            }
            string GetBorderStyle(int width, string colorName)
            {
                // For example, width 2 and "red" give "solid 2px red".
                StringBuilder sb = new StringBuilder("solid ");

                sb.Append(width);
                sb.Append("px ");
                sb.Append(colorName);
                return sb.ToString();
            }
            /// <summary>
            /// For example, "font-size" and "10pt" append "font-size:10pt;".
            /// </summary>
            void AddStyleAttribute(StringBuilder styleSb, string styleName, object styleValue)
            {
                styleSb.Append(styleName);
                styleSb.Append(":"); 
                styleSb.Append(styleValue);
                styleSb.Append(";");
            }
            public Cell GetFilledStyleCell(int styleIdx)
            {
                // The dictionary indexer throws KeyNotFoundException for a number that
                // AddFilledStyle never issued.
                int arrayIdx = filledStyleDict[styleIdx];
                return filledCellStyles[arrayIdx];
            }
        }

        protected PageInfo pageInfo;
        ReportExecutionData executionData;
        HtmlRenderer htmlRenderer = null;
        CellStyleCollection cellStyles;
        int pageHeaderHeight;
        int pageFooterHeight;
        /// <summary>
        /// The usable body height of each page in pixels, fixed once in Export.
        /// </summary>
        int pageBodyHeight;
        /// <summary>
        /// The body height used on the current page, summed from Calculated row heights; crossing
        /// pageBodyHeight starts a new page.
        /// </summary>
        int rowHeightTot;
        /// <summary>
        /// The same sum over Actual heights, so it includes collapsed rows. With collapsible rows
        /// it splits the table within a page, and it restarts for each table.
        /// </summary>
        int rowHeightTotActual;

        /// <summary>
        /// Pending covered positions of body spans. Header and footer spans use the second list, so
        /// repeated header content never takes body entries.
        /// </summary>
        List<CellPos> cellSpanList = new List<CellPos>();
        List<CellPos> headerfooterCellSpanList = new List<CellPos>();
        HtmlExporterHelper htmlExporterHelper = null;
        int pageNum;
        /// <summary>
        /// Added to the page number in div ids, so numbering can continue from an earlier offset.
        /// </summary>
        int pageOffset;
        /// <summary>
        /// The HTML file's length after the last WriteHtml, which is the start offset of whatever
        /// is written next.
        /// </summary>
        long pageFilePos;
        /// <summary>
        /// isTopRow drives the top grid border. isFirstDataRow marks the first body row of a page
        /// or footer table, where spans from the previous page are continued.
        /// </summary>
        bool isTopRow = true;
        bool isFirstDataRow = true;
        int totalColumnWidth;
        int totalRowHeight;
        HtmlExportPackage exportPackage;
        /// <summary>
        /// Image files of the page being built; EndPage lists them on the page's index line.
        /// </summary>
        List<string> pageSupportFiles = new List<string>(); //  used for cloud cleanup
        /// <summary>
        /// Self-contained output embeds images and widget bitmaps in the HTML and drops links,
        /// click actions and the meta file.
        /// </summary>
        bool isSelfContained;
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        ActiveLocalExecution execution;
        /// <summary>
        /// collapseId is the id of the latest collapsible row; collapseIds holds the ids of the
        /// current collapsible ancestors, indexed by nesting level.
        /// </summary>
        string collapseId;
        bool containsCollapsibleRows;
        List<string> collapseIds = new List<string>();        // used for data-clpsids

        public HtmlExporter(PageInfo pageInfo, bool isSelfContained, int pageOffset = 0)
        {
            this.pageInfo = pageInfo;
            this.isSelfContained = isSelfContained;
            this.pageOffset = pageOffset;
        }
        /// <summary>
        /// Returns true on completion. A failure propagates as an exception after the finally block
        /// has recorded the totals.
        /// </summary>
        public bool Export(HtmlExportPackage package, ActiveLocalExecution execution, ReportExecutionData executionData, ExecuteFilters executeFilters)
        {
            try
            {
                this.execution = execution;
                this.executionData = executionData;
                this.exportPackage = package;
                if (execution.ReportObject.ResumeDataPull)
                {
                    // Resumed data pulls open the package through OpenResume instead of Open.
                    exportPackage.OpenResume();
                }
                else
                {
                    exportPackage.Open();
                }

                htmlExporterHelper = new HtmlExporterHelper(pageInfo, true, this.executionData.ExportColumnWidths);
                // Uses the heights of page 0's header and footer for every page.
                pageHeaderHeight = GetSectionHeight(this.executionData.GetPageHeader(0, true));
                pageFooterHeight = GetSectionHeight(this.executionData.GetPageFooter(0, true));
                this.executionData.SetNumPages(0);
                // For example, with document height 1056, header 40, footer 30 and margin 48, the
                // body gets 1056 - 40 - 30 - 96 = 890 pixels.
                pageBodyHeight = htmlExporterHelper.DocumentHeight - pageHeaderHeight - pageFooterHeight - 2 * htmlExporterHelper.Margin;
                containsCollapsibleRows = pageInfo.Report.Rows.ContainsCollapsible;

                // BeginHtml must follow the height setup, because the page and footer styles use
                // pageFooterHeight and the helper. It must also precede BeginPage, which needs
                // htmlRenderer.
                BeginHtml(executeFilters);
                BeginPage();
                if (pageInfo.Report.IncludeSetupInfo == "Top")
                {
                    FillCells(this.executionData.GetSetupInfo(), false);
                    NewPage();
                }

                logger.Debug("Report Start");
                // WriteReport drives the body, calling Process back for each section in report
                // order.
                this.executionData.WriteReport(this);
                logger.Debug("Report Complete");

                // Setup info placed at the bottom is left out when the execution reports row
                // overflow.
                if (pageInfo.Report.IncludeSetupInfo == "Bottom" && !execution.RowOverflow)
                {
                    NewPage();
                    FillCells(this.executionData.GetSetupInfo(), false);
                }
                // The last page passes false, so no divider follows it.
                EndPage(false);
                EndHtml();
                return true;
            }
            finally
            {
                if (htmlExporterHelper != null)
                {
                    totalColumnWidth = htmlExporterHelper.TotalColumnWidth;
                    // For a single page, the height shrinks to the margins, header and footer plus
                    // the body height actually used; for example, 1056 - 890 + 300 = 466. With
                    // more pages it is the full document height.
                    totalRowHeight = pageNum == 1 ? htmlExporterHelper.DocumentHeight - pageBodyHeight + rowHeightTot :
                        htmlExporterHelper.DocumentHeight;
                    rowHeightTotActual = totalRowHeight;
                    htmlExporterHelper = null;
                }
            }
        }
        public override void Process(ExecuteCellCollection cells, Section section)
        {
            // Group header sections pass their section key, so a page break inside them can repeat
            // the matching headers.
            FillCells(cells, false, section.Type == Section.SectionType.GroupHeader ? section.SectionPrepend + section.SectionIdx.ToString() : null);
        }

        public override void Process(ExecuteCellCollection cells)
        {
            FillCells(cells, false);
        }

        /// <summary>
        /// isPageHeader marks header, repeating header, footer and setup content. Such rows skip
        /// pagination and use the separate span list.
        /// </summary>
        private void FillCells(ExecuteCellCollection dataCells, bool isPageHeader, string upcomingRowSectionIdx = null)
        {
            // SUPPRESS >> if rowcnt == 0, skip.
            if (dataCells.RowCnt == 0 && !dataCells.IsCollectionSuppressed && !isPageHeader)
            {
                // An empty, unsuppressed body collection sets CancelNextPageBreak and emits
                // nothing; the next non-empty collection clears the flag.
                CancelNextPageBreak = true;
                return;
            }

            if (dataCells.RowCnt > 0 && CancelNextPageBreak)
            {
                CancelNextPageBreak = false;
            }

            RowHeight[] rowHeights = GetRowHeights(dataCells);
            int rowCnt = dataCells.RowCnt;
            int colCnt = dataCells.ColCnt;

            for (int r = 0; r < rowCnt; r++)
            {
                Cell cell0 = dataCells.GetCell(r, 0);

                // Pagination
                if (!isPageHeader)
                {
                    // A page breaks when the first cell of a visible row carries a break flag, or
                    // when the row's Calculated height would push the body past pageBodyHeight. A
                    // row taller than the body therefore gets a page of its own.
                    if (cell0.PageBreakFlag && !cell0.IsRowCollapsed ||
                        rowHeightTot + rowHeights[r].Calculated > pageBodyHeight)
                    {
                        // The break type records whether the break happened inside a group header;
                        // NewPage compares it with the previous break type.
                        if(CurrentSection != null && CurrentSection.Type == Section.SectionType.GroupHeader)
                        {
                            PageBreakType = BreakType.GroupHeader;
                        }
                        else
                        {
                            PageBreakType = BreakType.Cell;
                        }
                        NewPage(upcomingRowSectionIdx, r);
                    }
                    else if (containsCollapsibleRows && rowHeightTotActual + rowHeights[r].Actual > pageBodyHeight)
                    {
                        // With collapsible rows, an overflow of the Actual total only starts a new
                        // table on the same page, because that total includes collapsed rows that
                        // take no page space.
                        NewTable();
                    }

                    // Both totals grow after the break check, so the row that triggered a break
                    // counts toward the new page.
                    rowHeightTot += rowHeights[r].Calculated;
                    rowHeightTotActual += rowHeights[r].Actual;
                }

                // Collapsible / HTML Level set
                HtmlTableRow collapseHtmlRow = null;
                int collapseTdIndex = -1;
                if (cell0.IsRowCollapsible || cell0.IsRowCollapsed)
                {
                    // Level n keeps only the first n ancestor ids; for example, level 1 with ids
                    // [a,b,c] trims the list to [a].
                    int level = cell0.CollapseLevelNum + 1;

                    if (level + 1 <= collapseIds.Count)
                    {
                        collapseIds.RemoveRange(level, collapseIds.Count - level);
                    }

                    collapseHtmlRow = new HtmlTableRow();
                    if (cell0.IsRowCollapsed)
                    {
                        // Collapsed rows are hidden and carry the ids of their collapsible
                        // ancestors as a JSON array.
                        collapseHtmlRow.Visible = false;
                        collapseHtmlRow.Attributes.Add("data-clpsids", Json.Serialize(collapseIds, false, Json.Encoding.HtmlAttribute));
                    }
                    if (cell0.IsRowCollapsible)
                    {
                        // Four characters of a new GUID name this group; the rows inside it
                        // reference the name through data-clpsids.
                        collapseId = Utilities.GetGuid().Substring(0, 4);
                        collapseHtmlRow.Attributes.Add("data-clpsparentid", collapseId);
                        level = cell0.CollapseLevelNum + 1;
                        // The new id is appended only when the list, after the trim above, has at
                        // most level + 1 entries.
                        if (level + 1 >= collapseIds.Count)
                        {
                            collapseIds.Add(collapseId);
                        }

                        // The toggle button goes into the first column with content, or into
                        // column 0 when no cell has content.
                        collapseTdIndex = 0;
                        for (int j = 0; j < colCnt; j++)
                        {
                            if (dataCells.GetCell(r, j).HasContent)
                            {
                                collapseTdIndex = j;
                                break;
                            }
                        }
                    }
                }

                // BeginRow
                if (dataCells.IsRowEmpty(r) && cell0.RowHeight == -1)
                {
                    // Empty auto-height rows get a fixed height of 16 pixels, fixed-height rows
                    // use their Actual height, and all other rows size to their content.
                    htmlRenderer.BeginRow(new Unit(16), collapseHtmlRow);
                }
                else if (cell0.RowHeight != -1)
                {
                    htmlRenderer.BeginRow(new Unit(rowHeights[r].Actual), collapseHtmlRow);
                }
                else
                {
                    htmlRenderer.BeginRow(collapseHtmlRow);
                }

                // Columns
                for (int c = 0; c < colCnt; c++)
                {
                    Cell dataCell = dataCells.GetCell(r, c);
                    int cellSpan;
                    string cellText;
                    bool isSpannedCell;

                    /// Cell/Widget Render Begin
                    int cellHeight = GetCellHeight(rowHeights, r, dataCell.RowSpan);
                    Widget widget = pageInfo.Report.Widgets.GetById(dataCell.WidgetId);

                    if (widget != null)
                    {
                        if (dataCell.WidgetExecutionData != null)
                        {
                            widget.LoadExecutionData(dataCell.WidgetExecutionData, false);

                            // In linked output the widget's parcel is serialized into the cell
                            // text for the browser to draw. An auto-height row turns off
                            // fit-to-cell and uses the minimum auto height.
                            if (!isSelfContained)
                            {
                                if (widget.FitToCell && cell0.RowHeight == -1)
                                {
                                    widget.FitToCell = false;
                                    widget.Height = Widget.MinAutoHeight;
                                }

                                dataCell.Text = Json.Serialize(widget.GetWidgetParcel(false, null, false), false, Json.Encoding.None);
                            }
                            else
                            {
                                // Self-contained output draws the widget here. The widget is sized
                                // to the cell when fit-to-cell is set, and it never goes below the
                                // minimum height in auto-height rows.
                                if(widget.FitToCell)
                                {
                                    widget.Height = rowHeights[r].Actual;
                                    widget.Width = dataCell.CalculateWidth();
                                }

                                if (cell0.RowHeight == -1 && widget.Height < Widget.MinAutoHeight)
                                {
                                    widget.Height = Widget.MinAutoHeight;
                                }

                                ImageConverter converter = new ImageConverter();
                                Bitmap image = widget.GetImage(dataCell, false, 5.0);
                                if (image == null)
                                {
                                    dataCell.Text = widget.WidgetRenderErrorText;
                                }
                                else
                                {
                                    Bitmap original = image;
                                    image = new Bitmap(image, widget.Width, widget.Height);// fix for resize image in some extreme ranges
                                    original.Dispose();

                                    // The bitmap's bytes become base64 cell text marked as an
                                    // embedded image, which GetCellImageString later wraps in a
                                    // data URI.
                                    string imageString = System.Convert.ToBase64String(
                                        (byte[])converter.ConvertTo(image, typeof(byte[])));
                                    dataCell.Text = imageString;
                                    dataCell.Type = CellType.EmbeddedImage;
                                    image.Dispose();
                                }
                            }
                        }
                        // Widget data is released after each cell, except for visualization
                        // reports.
                        if (!pageInfo.Report.IsVisualizationReport)
                        {
                            widget.ClearData();
                        }
                    }

                    HtmlTableCell td = new HtmlTableCell();

                    // A match is removed from the span list as it is returned.
                    CellPos cellPos = InCellSpanList(dataCell, isPageHeader);
                    if (cellPos != null)
                    {
                        // On the first body row of a page, a position covered by a span from an
                        // earlier row in the same column is emitted again. It becomes an empty
                        // cell that copies the origin cell's styling and takes the remaining row
                        // span, so the span continues on the new page. Every other covered
                        // position emits nothing.
                        if (!isPageHeader && isFirstDataRow && cellPos.Cell.Row != dataCell.Row && cellPos.Cell.Col == dataCell.Col)
                        {
                            // The spanned cell is rendered again from the original cell with its remaining row span.
                            cellSpan = cellPos.RemainingRowSpan;
                            dataCell = cellPos.Cell;
                            cellText = "";
                            isSpannedCell = true;
                        }
                        else
                        {
                            continue;
                        }
                    } else {
                        // For example, column 2 spanning 2 columns gives "|2||3|".
                        td.Attributes.Add("data-idx", GetDataIdxForCell(dataCell));

                        if (dataCell.IsExecutionImageType || (widget != null && isSelfContained))
                        {
                            SetCellImage(dataCell, cellHeight, cell0.RowHeight == -1);
                            
                            // Text cells with these flags are in the .wrw class which causes them to be white space pre-wrapped which breaks the image
                            td.Attributes.Add("data-conditional", "0");
                            td.Attributes.Add("data-filter", "0");
                        }
                        else if (dataCell.Type == CellType.Video)
                        {
                            SetCellVideo(dataCell, rowHeights[r].Actual);

                            // Video cell needs CellType.Text since Emailing shouldn't get marked as an Image Cell type
                            td.Attributes.Add("data-conditional", "0");
                            td.Attributes.Add("data-filter", "0");
                        }
                        else if (dataCell.Type == CellType.Hyperlink)
                        {
                            // Hyperlink cells have their text replaced with anchor markup.
                            SetCellHyperlink(dataCell, cellHeight, cell0.RowHeight == -1);
                        } 

                        // Cell loop normal (not spanned)
                        cellText = dataCell.RichText.Trim();
                        cellSpan = dataCell.RowSpan;
                        isSpannedCell = false;
                    }

                    /// Cell / Widget Rendering End            

                    td.Attributes.Add("data-id", dataCell.Id.ToString());
                    // Only data and formula cells carry their text and client value as encoded
                    // data attributes.
                    if (dataCell.ExecuteReportCell != null)
                        if (dataCell.ExecuteReportCell.Type == CellType.Data || dataCell.ExecuteReportCell.Type == CellType.Formula)
                        {
                            td.Attributes.Add("data-text", HttpUtility.HtmlAttributeEncode(cellText));
                            td.Attributes.Add("data-value", HttpUtility.HtmlAttributeEncode(dataCell.ClientValue));
                        }
                    // An empty cell gets a non-breaking space. Non-widget text keeps double spaces
                    // visible by turning each pair into two non-breaking spaces.
                    if (cellText.Length == 0)
                    {
                        cellText = "&nbsp;";
                    }
                    else if (dataCell.WidgetId == -1)  // Other (non widget)
                    {
                        cellText = cellText.Replace("  ", "&nbsp;&nbsp;");
                    }

                    // The "!nl!" marker becomes a line break.
                    if (cellText.IndexOf("!nl!") != -1)
                    {
                        cellText = cellText.Replace("!nl!", "<br>");
                    }

                    StringBuilder sbTdClass = new StringBuilder("wrco");
                    StringBuilder sbInnerHtml = new StringBuilder("");
                    // Collapsible Row Header
                    if (c == collapseTdIndex)
                    {
                        // The toggle sits in a relatively positioned cell with visible overflow,
                        // so the header div can be placed against the cell.
                        sbInnerHtml.AppendFormat(
                            "<div class=\"wrHvCollapseHeader\"><div class=\"wrHvOpenHeaderButton\" data-clpsid=\"{0}\" onclick=\"wrOpenGrp(event)\"></div></div>",
                            collapseId);

                        td.Style.Add("position", "relative");
                        td.Style.Add("overflow", "visible");
                    }

                    // Cell Span
                    sbInnerHtml.Append("<span");

                    string styleB = "";
                    string cssDisplay = "block";
                    // A double underline needs inline-block display on the span.
                    if (dataCell.Style.UnderlineStyle == CellStyle.UnderlineType.Double)
                    {
                        cssDisplay = "inline-block";
                    }
                    // Only fixed-height rows cap the span's height at the summed row height.
                    if (cell0.RowHeight != -1)
                    {
                        sbInnerHtml.AppendFormat(" style=\"max-height:{0}px;display:{1};{2}\"",
                            cellHeight, cssDisplay, styleB);
                    }

                    // Cell Span Classes
                    if (dataCell.WrapTextFlag && !HasClickEvent(dataCell))
                    {
                        // Wrapping cells without a click action put wrw on the td itself. All
                        // other cells put the wrap or no-wrap class, the double-underline class
                        // and the pointer class on the span, together with any onclick handler.
                        sbTdClass.Append(" wrw");
                        if (dataCell.Style.UnderlineStyle == CellStyle.UnderlineType.Double)
                        {
                            sbInnerHtml.Append(" class=\"wrDoubleUnderline\"");
                        }
                    }
                    else
                    {
                        sbInnerHtml.Append(" class=\"");
                        bool isClassAdded = false;
                        isClassAdded = AddClassToString(sbInnerHtml, htmlRenderer.GetUniqueName(dataCell.WrapTextFlag ? "wrw" : "wrnw"), isClassAdded);
                        if (dataCell.Style.UnderlineStyle == CellStyle.UnderlineType.Double)
                        {
                            isClassAdded = AddClassToString(sbInnerHtml, "wrDoubleUnderline", isClassAdded);
                        }
                        if (HasClickEvent(dataCell))
                        {
                            isClassAdded = AddClassToString(sbInnerHtml, htmlRenderer.GetUniqueName("wrlr"), isClassAdded);
                        }
                        sbInnerHtml.Append("\"");
                        if (IsLinkedCell(dataCell))
                        {
                            sbInnerHtml.AppendFormat(" onclick=\"{0}\"", HttpUtility.HtmlAttributeEncode(GetReportLink(dataCell)));
                        }
                        else if (IsClickActionCell(dataCell))
                        {
                            sbInnerHtml.AppendFormat(" onclick=\"{0}\"", HttpUtility.HtmlAttributeEncode(GetClickActionLink(dataCell)));
                        }
                    }

                    // Linked cells that cannot be followed, because their condition has no value,
                    // show a localized tooltip instead.
                    if (HasLinkedReport(dataCell) && !IsLinkedCell(dataCell))
                    {
                        sbInnerHtml.AppendFormat(" title=\"{0}\"", pageInfo.LanguageDict.GetInfo("ExecuteLinkedNoDataQualifiedMsg", false).Html);
                    }

                    // Cell Span's End            
                    sbInnerHtml.Append(">");

                    // Text goes into the span unless a widget is drawn client-side. Styled phrases
                    // keep their markup after script removal, and all other text is HTML-encoded.
                    if (widget == null || isSelfContained)
                    {
                        sbInnerHtml.Append(
                            BaseExporter.GetStyledPhrase(cellText) == null ?
                                HttpUtility.HtmlEncode(Utilities.RemoveScriptAttacks(cellText)) :
                                Utilities.RemoveScriptAttacks(cellText));
                    }

                    if (widget != null && dataCell.WidgetExecutionDataErrorText != null)
                    {
                        sbInnerHtml.Append(dataCell.WidgetExecutionDataErrorText);
                    }



                    sbInnerHtml.Append("</span>"); // Cell Span End

                    td.InnerHtml = sbInnerHtml.ToString();

                    // Spans of 1 are left off the td.
                    if (cellSpan > 1)
                    {
                        td.RowSpan = cellSpan;
                    }
                    if (dataCell.ColSpan > 1)
                    {
                        td.ColSpan = dataCell.ColSpan;
                    }

                    // Cell Grid            
                    if (pageInfo.Report.ShowGrid)
                    {
                        // Grid cells draw only right and bottom borders, so the top row and the
                        // first column add the missing top and left edges.
                        if (isTopRow) sbTdClass.Append(" wrcot");
                        if (c == 0) sbTdClass.Append(" wrcol");
                    }

                    if (dataCell.ExecuteCommonStyleIdx != -1)
                    {
                        sbTdClass.Append(" wrci");
                        sbTdClass.Append(dataCell.ExecuteCommonStyleIdx);
                    }

                    // Client-drawn widgets get their id, a fresh GUID, the serialized parcel and
                    // the cell height as attributes, and the cell is left empty.
                    if (widget != null && !isSelfContained && dataCell.WidgetExecutionDataErrorText == null)
                    {
                        td.Attributes.Add("data-widgetid", widget.Id.ToString());
                        td.Attributes.Add("data-widgetguid", Guid.NewGuid().ToString());
                        td.Attributes.Add("data-widgetdata", HttpUtility.HtmlAttributeEncode(cellText));
                        td.Attributes.Add("data-cellheight", cellHeight.ToString());
                        td.Style.Add("position", "relative");

                        // Nothing to render, render for Widgets only.
                        td.InnerHtml = "";
                    }

                    // Execution-empty cells take class wrci0, the 0pt font rule.
                    if (dataCell.IsExecuteEmpty)
                    {
                        sbTdClass.Append(" wrci0");
                    }
                    else if (dataCell.ExecuteFilledStyleIdx != -1)
                    {
                        sbTdClass.Append(" wrci");
                        sbTdClass.Append(dataCell.ExecuteFilledStyleIdx);
                        // The class carries the representative cell's font. Where this cell
                        // differs, an inline style overrides the class and a data-style attribute
                        // records the value.
                        Cell filledStyleCell = cellStyles.GetFilledStyleCell(dataCell.ExecuteFilledStyleIdx);
                        if (dataCell.Style.Name != filledStyleCell.Style.Name)
                        {
                            td.Style.Add("font-family", dataCell.Style.Name);

                            td.Attributes.Add("data-style-font", dataCell.Style.Name);
                        }
                        if (dataCell.Style.Size != filledStyleCell.Style.Size)
                        {
                            td.Style.Add("font-size", dataCell.Style.Size.ToString() + "pt");

                            td.Attributes.Add("data-style-size", dataCell.Style.Size.ToString());
                        }
                        if (dataCell.Style.Bold != filledStyleCell.Style.Bold)
                        {
                            td.Style.Add("font-weight", dataCell.Style.Bold ? "bold" : "normal");

                            td.Attributes.Add("data-style-bold", dataCell.Style.Bold ? "1" : "0");
                        }
                        if (dataCell.Style.Italic != filledStyleCell.Style.Italic)
                        {
                            td.Style.Add("font-style", dataCell.Style.Italic ? "italic" : "normal");

                            td.Attributes.Add("data-style-italic", dataCell.Style.Italic ? "1" : "0");
                        }
                        if (dataCell.Style.Underline != filledStyleCell.Style.Underline)
                        {
                            td.Style.Add("text-decoration", dataCell.Style.Underline ? "underline" : "none");

                            td.Attributes.Add("data-style-underline", dataCell.Style.Underline ? "1" : "0");
                        }
                        // Any underline style is recorded, and styles other than single clear the
                        // text decoration.
                        if (dataCell.Style.UnderlineStyle != CellStyle.UnderlineType.None)
                        {
                            if (dataCell.Style.UnderlineStyle != CellStyle.UnderlineType.Single)
                            {
                                td.Style.Add("text-decoration", "none");
                            }
                            td.Attributes.Add("data-style-underline-style", dataCell.Style.UnderlineStyle.ToString());
                        }
                        if (dataCell.Style.HorizontalAlign != filledStyleCell.Style.HorizontalAlign)
                        {
                            td.Style.Add("text-align", dataCell.Style.HorizontalAlign.ToString().ToLower());

                            td.Attributes.Add("data-style-horizontalalign", dataCell.Style.HorizontalAlign.ToString().ToLower());
                        }
                        if (dataCell.Style.VerticalAlign != filledStyleCell.Style.VerticalAlign)
                        {
                            td.Style.Add("vertical-align", dataCell.Style.VerticalAlign.ToString().ToLower());

                            td.Attributes.Add("data-style-verticalalign", dataCell.Style.VerticalAlign.ToString().ToLower());
                        }
                    }
                    else
                    {
                        // Cells without a filled class get their full font style inline.
                        td.Style.Add("font-family", dataCell.Style.Name);
                        td.Style.Add("font-size", dataCell.Style.Size.ToString() + "pt");

                        if (dataCell.Style.Bold)
                        {
                            td.Style.Add("font-weight", "bold");
                        }
                        if (dataCell.Style.Italic)
                        {
                            td.Style.Add("font-style", "italic");
                        }
                        if (dataCell.Style.Underline &&
                            dataCell.Style.UnderlineStyle == CellStyle.UnderlineType.Single)
                        {
                            td.Style.Add("text-decoration", "underline");
                        }
                        if (dataCell.Style.HorizontalAlign != wrHorizontalAlign.Left)
                        {
                            td.Style.Add("text-align", dataCell.Style.HorizontalAlign.ToString().ToLower());
                        }
                        if (dataCell.Style.VerticalAlign != wrVerticalAlign.Middle)
                        {
                            td.Style.Add("vertical-align", dataCell.Style.VerticalAlign.ToString().ToLower());
                        }
                    }
                    // Cells with empty text never show an underline.
                    if (dataCell.Text == "")
                    {
                        td.Style["text-decoration"] = "none";
                        td.Attributes["data-style-underline"] = "0";
                    }

                    if (dataCell.ForegroundColor != Constants.NoColor)
                    {
                        string stringColor = Utilities.GetNameFromColor(dataCell.ForegroundColor);

                        td.Style.Add("color", stringColor);

                        td.Attributes.Add("data-style-color", stringColor);
                    }
                    if (dataCell.BackgroundColor != Constants.NoColor)
                    {
                        string stringColor = Utilities.GetNameFromColor(dataCell.BackgroundColor);
                        td.Style.Add("background-color", stringColor);

                        td.Attributes.Add("data-style-background", stringColor);
                    }
                    td.Attributes.Add("class", sbTdClass.ToString());

                    // The td is emitted only after all its attributes and styles are set, and any
                    // preset Html is inserted inside it.
                    htmlRenderer.BeginCell(td);

                    if (dataCell.Html != null)
                    {
                        htmlRenderer.AddString(dataCell.Html);
                    }
                    htmlRenderer.EndCell();

                    // Only origin cells register span positions, so an emitted continuation does
                    // not register its span a second time.
                    if (!isSpannedCell)
                    {
                        if (dataCell.RowSpan > 1 || dataCell.ColSpan > 1)
                        {
                            AddToCellSpanList(dataCell, isPageHeader);
                        }
                    }
                }
                htmlRenderer.EndRow();

                // Header rows clear isTopRow but leave isFirstDataRow set, so the first body row
                // after repeated headers still continues spans.
                isTopRow = false;
                if (!isPageHeader)
                {
                    isFirstDataRow = false;
                }
            }
        }
        /// <summary>
        /// rowIndex + rowSpan must not exceed the array length. For example, a span of 2 over rows
        /// of 20 and 30 pixels gives 50.
        /// </summary>
        private int GetCellHeight(RowHeight[]rowHeights, int rowIndex, int rowSpan)
        {
            int height = 0;
            for (int i = 0; i < rowSpan; i++)
            {
                height += rowHeights[i + rowIndex].Actual;
            }
            return height;
        }
        private string GetDataIdxForCell(Cell cell)
        {
            string text = "";
            for(int i = 0; i < cell.ColSpan; i++)
            {
                int column = cell.Col + i;
                text += "|" + column + "|";
            }

            return text;
        }
        /// <summary>
        /// Sums the Calculated heights, so an empty collection gives 0.
        /// </summary>
        private int GetSectionHeight(ExecuteCellCollection dataCells)
        {
            int height = 0;
            if (dataCells.RowCnt > 0)
            {
                RowHeight[] rowHeights = GetRowHeights(dataCells);

                foreach (RowHeight r in rowHeights)
                {
                    height += r.Calculated;
                }
            }
            return height;
        }
        /// <summary>
        /// The cell in the first column sets the row's font and any explicit row height.
        /// </summary>
        private RowHeight[] GetRowHeights(ExecuteCellCollection dataCells)
        {
            RowHeight[] rowHeights = new RowHeight[dataCells.RowCnt];
            for (int r = 0; r < dataCells.RowCnt; r++)
            {
                Cell dataCell = dataCells.GetCell(r, 0);
                RowHeight rowHeight = new RowHeight();

                // Converts points to pixels at 96 per 72; for example, 10pt with line height 1.2
                // gives 16 pixels.
                int textHeight = (int)(dataCell.Style.Size * float.Parse(dataCell.Style.LineHeight, System.Globalization.CultureInfo.InvariantCulture) * 96f / 72f);
                if (dataCell.RowHeight != -1)
                {
                    rowHeight.Actual = dataCell.RowHeight;
                }
                else
                {
                    rowHeight.Actual = textHeight;

                    // An auto-height row takes the tallest rendered cell in the row, but never
                    // less than one text line.
                    for (int c = 0; c < dataCells.ColCnt; c++)
                    {
                        Cell dataCell2 = dataCells.GetCell(r, c);
                        dataCell2.CalculateHeight(executionData.ExportColumnWidths, false);
                        if (dataCell2.RenderedHeight > rowHeight.Actual)
                        {
                            rowHeight.Actual = dataCell2.RenderedHeight;
                        }
                    }
                    // Rounds to whole text lines: 42 pixels with 16-pixel lines gives 42/16 =
                    // 2.625, which rounds to 3, so the row is 48 pixels. Math.Round sends exact
                    // halves to the even number.
                    rowHeight.Actual = textHeight * (int)Math.Round(((float)rowHeight.Actual / (float)textHeight));
                }

                // Collapsed rows keep their Actual height but count 0 toward pagination.
                rowHeight.Calculated = (dataCell.IsRowCollapsed) ? 0 : rowHeight.Actual;

                rowHeights[r] = rowHeight;
            }
            return rowHeights;
        }

        private bool HasLinkedReport(Cell cell)
        {
            // Linking is off in self-contained output.
            return !isSelfContained && cell.IsLinkedReport;
        }
        private bool IsLinkedCell(Cell cell)
        {
            if (!HasLinkedReport(cell))
            {
                return false;
            }

            // A conditional link whose linked value is empty is not clickable.
            if (cell.ExecuteReportCell.LinkedReportVariable.HasCondition &&
                string.IsNullOrEmpty(cell.ExecuteReportCell.LinkedValueStr))
            {
                return false;
            }

            return true;
        }
        private bool IsClickActionCell(Cell cell)
        {
            return !isSelfContained && cell.ActionItems.HasClickAction;
        }
        private bool HasClickEvent(Cell cell)
        {
            return IsLinkedCell(cell) || IsClickActionCell(cell);
        }
        /// <summary>
        /// Returns true so the caller knows any following class needs a space separator.
        /// </summary>
        private bool AddClassToString(StringBuilder sb, string className, bool isClassAdded)
        {
            if (isClassAdded)
            {
                sb.Append(" ");
            }
            sb.Append(className);
            return true;
        }

        /// <summary>
        /// Returns img markup, or the exception message when UDF image data cannot be turned into a
        /// file.
        /// </summary>
        private string GetCellImageString(Cell dataCell, double rowHeight, bool isAutoHeightCell, UdfLoadImageData imageData = null)
        {
            StringBuilder sb = new StringBuilder("");
            string imageFn;
            if (imageData == null)
            {
                imageFn = dataCell.GetExecutionFileImage();
            }
            else
            {
                CellType cellType;
                try
                {
                    string imgFn = Utilities.GetImageString(pageInfo, imageData, out cellType);
                    imageFn = Base64Encoding.CreateHtmlFileImage(pageInfo, imgFn, null);
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }

            sb.Append("<img src='");
            // Self-contained output expects the cell text to already hold base64 image data.
            if (isSelfContained)
            {
               sb.Append("data:image/png;base64, "+dataCell.Text);
            }
            else
            {
                sb.Append(Utilities.GetFullImageSrc(pageInfo, imageFn));                
            }
            // Auto-height rows let the image fill the cell; fixed-height rows cap its height at
            // the row height in pixels.
            if (isAutoHeightCell)
            {
                sb.Append("' style='border:0;max-width:100%;max-height:100%;' />");
            }
            else
            {
                sb.AppendFormat("' style='border:0;max-width:100%;max-height:{0}px;' />", rowHeight);
            }
            pageSupportFiles.Add(imageFn);        // used for cloud cleanup at the end of a successful export

            // The image file is also registered with the execution as a support file.
            execution.AddSupportFile(imageFn);

            return sb.ToString();
        }
        private void SetCellImage(Cell dataCell, double rowHeight, bool isAutoHeightCell, UdfLoadImageData imageData = null)
        {
            try
            {
                dataCell.Text = GetCellImageString(dataCell, rowHeight, isAutoHeightCell, imageData);
                // The cell is typed as text so later steps treat the markup as cell text; any
                // failure shows a localized error message instead.
                dataCell.Type = CellType.Text;
            }
            catch
            {
                dataCell.Text = pageInfo.LanguageDict.GetInfo("ExecuteLoadImageErrorMsg", false).Html;
                dataCell.Type = CellType.Text;
            }
        }
        private void SetCellVideo(Cell dataCell, int rowHeight)
        {
            try
            {
                // Before this runs, the cell text holds the source video path.
                FileInfo fi = new FileInfo(dataCell.Text);

                // Copy video to temp url directory and use that 
                string fnNewTempFileName = string.Format("video_{0}{1}", Utilities.GetGuid(), fi.Extension);
                string fnNewTempFile = string.Format("{0}{1}", pageInfo.SetupData.TempUrlPath, fnNewTempFileName);

                // File.Copy throws if the target already exists; the GUID in the name makes each
                // target distinct.
                File.Copy(dataCell.Text, fnNewTempFile);

                UdfLoadVideoData udfData = ((UdfLoadVideoData)dataCell.ExecuteFormulaData);

                // A height attribute is set from the row height only when the UDF height is 0, and
                // non-empty UDF options replace "controls".
                dataCell.Text = string.Format("<video src='{0}{1}'{2}{3}>Unable to display video content</video>",
                    pageInfo.SetupData.TempUrl,
                    fnNewTempFileName,
                    udfData.Height == 0 ? string.Format(" height='{0}'", rowHeight) : "",
                    string.IsNullOrEmpty(udfData.Options) ? "controls" : udfData.Options);
                dataCell.Type = CellType.Text;
            }
            catch 
            {
                dataCell.Text = pageInfo.LanguageDict.GetInfo("ExecuteLoadVideoErrorMsg", false).Html;
                dataCell.Type = CellType.Text;
            }                            
        }
        private void SetCellHyperlink(Cell dataCell, double rowHeight, bool isAutoHeightCell)
        {
            UdfHyperlinkData udfData = (UdfHyperlinkData)dataCell.ExecuteFormulaData;
            StringBuilder sb = new StringBuilder("");

            // The URL is attribute-encoded and the display text is HTML-encoded; image data, when
            // present, replaces the text.
            sb.AppendFormat("<a href='{0}' target='blank' class='external'", HttpUtility.HtmlAttributeEncode(udfData.Url));
            if (dataCell.ForegroundColor != Constants.NoColor)
            {
                sb.AppendFormat(" style='color:{0};'", Utilities.GetNameFromColor(dataCell.ForegroundColor));
            }

            string linkText;
            if (udfData.imageData != null)
            {
                linkText = GetCellImageString(dataCell, rowHeight, isAutoHeightCell, udfData.imageData);
            }
            else
            {
                linkText = HttpUtility.HtmlEncode(udfData.DisplayText);
            }
            sb.AppendFormat(">{0}</a>", linkText);

            dataCell.Text = sb.ToString();
        }
        private string GetReportLink(Cell dataCell)
        {
            try
            {
                // For example, index 3, value "abc" and a condition give "wrLnk(3,'abc',true)";
                // the index comes from AddLinkedReportsData. Any error yields an empty handler.
                string srcTemplate = "wrLnk({0},'{1}',{2})";
                object e = dataCell.ExecuteReportCell.LinkedReportExecuteIdx;
                string lv = HttpUtility.JavaScriptStringEncode(dataCell.ExecuteReportCell.LinkedValueStr);
                bool hc = dataCell.ExecuteReportCell.LinkedReportVariable.HasCondition;
                return string.Format(srcTemplate, e, lv, hc.ToString().ToLower());
            }
            catch
            {
                return "";
            }
        }

        private string GetClickActionLink(Cell dataCell)
        {
            try
            {
                JavascriptActionData webActionData = dataCell.ActionItems.GetInitialJavascriptDataByUserAction(UserActionType.Click);
                if(webActionData == null)
                {
                    return "";
                }

                // Serializes the click action data as JavaScript-encoded JSON into a wrAExe call;
                // a missing action or an error yields an empty string.
                return string.Format("wrAExe(Utilities.GetEventSource(event),'{0}')", Json.Serialize(webActionData, false, Json.Encoding.Javascript));
            }
            catch
            {
                return "";
            }
        }

        private void NewPage(string upcomingRowSectionIdx = null, int upcomingRowIdx = -1)
        {
            // SUPPRESS >> IF SOTT
            if (HasCurrentSection && CurrentSection.Type == Section.SectionType.Detail
                && PageBreakType == BreakType.Cell && PreviousPageBreakType == BreakType.GroupHeader)
            {
                // A cell-driven break in a detail section that directly follows a group-header
                // break is skipped, and the next page break is cancelled instead.
                CancelNextPageBreak = true;
                return;
            }

            // Ends the current page as not the last one, so a divider may follow, then starts the
            // next page with headers for the upcoming row.
            EndPage(true);
            BeginPage(upcomingRowSectionIdx, upcomingRowIdx);
        }

        private void BeginPage(string upcomingRowSectionIdx = null, int upcomingRowIdx = -1)
        {
            // Cleared so the index line lists only this page's images.
            pageSupportFiles.Clear();
            // Flushes pending output, such as the styles or the previous page's divider, before
            // the page starts, so the page's recorded byte range holds only its own div.
            WriteHtml();
            pageNum++;

            // For example, offset 10 and page 2 give the id "wrpg_12".
            string divName = string.Format("wrpg_{0}", pageOffset + pageNum);
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes.Add("data-page", "1");

            htmlRenderer.BeginDiv(string.Format("{0}{1}", htmlRenderer.GetUniqueName("wrpg"), pageInfo.Report.SimulatePdf ? " wrHvPdfPage" : ""),
                divName, false, attributes);

            htmlRenderer.BeginTable("wrtbl", true);
            AddTableColumns();

            isTopRow = true;
            isFirstDataRow = true;
            executionData.GetPageHeader(pageNum, true);
            FillCells(executionData.GetPageHeader(pageNum, true), true); 

            // Headers repeated for the section and row that caused the break follow the page
            // header.
            var headers = executionData.GetRepeatingHeaders(upcomingRowSectionIdx, upcomingRowIdx);
            foreach (var item in headers)
            {
                FillCells(item.Collection, true);
            }

            // The grid's one-pixel top border counts toward the body height.
            rowHeightTot = (pageInfo.Report.ShowGrid) ? 1 : 0;
            rowHeightTotActual = (pageInfo.Report.ShowGrid) ? 1 : 0;
        }
        /// <summary>
        /// Footer rows go into a separate footer table inside the page div.
        /// </summary>
        public void EndPage(Boolean isMorePages)
        {
            htmlRenderer.EndTable();
            ExecuteCellCollection footer = executionData.GetPageFooter(pageNum, true);

            if (footer.RowCnt > 0)
            {
                BeginFooterTable();
                FillCells(footer, true);
                EndFooterTable();
            }
            htmlRenderer.EndDiv();



            // The offset is taken before the write; for example, a page of 5120 bytes written from
            // byte 0 gives the line "0,5120|~|" followed by its image names.
            long startPos = pageFilePos;
            int dataLength = WriteHtml();

            StringBuilder sb = new StringBuilder();
            sb.Append(startPos.ToString());
            sb.Append(",");
            sb.Append(dataLength.ToString());
            sb.Append("|~|");
            // Names are joined with the delimiter, and the last name is written without one.
            for (int i = 0; i < pageSupportFiles.Count - 1; i++)
            {
                sb.Append(pageSupportFiles[i]);
                sb.Append("|*{*}*|");
            }
            if (pageSupportFiles.Count > 0)
            {
                sb.Append(pageSupportFiles[pageSupportFiles.Count - 1]);
            }

            // Flushing after each page lets GetHtml read finished pages while the export is still
            // running.
            exportPackage.pageFile.WriteLine(sb.ToString());
            exportPackage.pageFile.Flush();

            executionData.SetNumPages(pageNum);

            // Without HTML paging, a divider separates pages. It is flushed with the next page's
            // start, so it falls outside both pages' byte ranges.
            if (!pageInfo.SetupData.General.IsHtmlPaging & isMorePages)
            {
                WritePageDivider();
            }
        }
        private void ResumeHtmlFile()
        {
        }

        /// <summary>
        /// Splits the table on the same page: only the Actual total restarts, and the page total
        /// keeps growing.
        /// </summary>
        private void NewTable()
        {
            htmlRenderer.EndTable();
            htmlRenderer.BeginTable("wrtbl", true);
            AddTableColumns();

            rowHeightTotActual = pageInfo.Report.ShowGrid ? 1 : 0;
        }
        private void WritePageDivider()
        {
            htmlRenderer.AddString("<div class=\"wrpd\"></div>");
        }
        /// <summary>
        /// Returns the number of bytes this write added to the HTML file, measured from the stream
        /// length after flushing.
        /// </summary>
        private int WriteHtml()
        {
            string htmlStr = htmlRenderer.ToString(true);

            exportPackage.htmlFile.Write(htmlStr);
            exportPackage.htmlFile.Flush();

            int dataLength = (int)(exportPackage.htmlFile.BaseStream.Length - pageFilePos);
            pageFilePos = exportPackage.htmlFile.BaseStream.Length;

            return dataLength;
        }
        /// <summary>
        /// For example, RowSpan 2 and ColSpan 2 at row 5, column 1 add (5,2,2), (6,1,1) and
        /// (6,2,1); the origin position is left out.
        /// </summary>
        private void AddToCellSpanList(Cell dataCell, bool isPageHeader)
        {
            List<CellPos> spanList = isPageHeader ? headerfooterCellSpanList : cellSpanList;

            for (int r = 0; r < dataCell.RowSpan; r++)
            {
                for (int c = 0; c < dataCell.ColSpan; c++)
                {
                    if (r != 0 || c != 0)
                    {
                        CellPos cp = new CellPos(dataCell, dataCell.Row + r, dataCell.Col + c, dataCell.RowSpan - r);
                        spanList.Add(cp);
                    }
                }
            }
        }
        /// <summary>
        /// Returns on the first match, so removing the entry inside the loop never continues the
        /// enumeration.
        /// </summary>
        private CellPos InCellSpanList(Cell dataCell, bool isPageHeader)
        {
            List<CellPos> spanList = isPageHeader ? headerfooterCellSpanList : cellSpanList;

            foreach (CellPos cp in spanList)
            {
                if (cp.Row == dataCell.Row && cp.Col == dataCell.Col)
                {
                    spanList.Remove(cp);
                    return cp;
                }
            }
            return null;
        }
        private void BeginHtml(ExecuteFilters executeFilters)
        {
            string uniqueSuffix = null;
            if (execution.ReportObject.ResumeDataPull && File.Exists(GetMetaFn(execution)))
            {
                // On resume, the four-character suffix after the table class in the saved style is
                // reused, so new HTML matches the class names already written; for example,
                // ".wrtblab12" gives "ab12".
                string style = new MetaData(GetMetaContent(pageInfo, execution)).Style;
                Regex regex = new Regex(".*\\.wrtbl([\\w\\d]{4}).*");
                if (regex.IsMatch(style))
                {
                    uniqueSuffix = regex.Match(style).Groups[1].ToString();
                }
            }

            if (string.IsNullOrEmpty(uniqueSuffix))
            {
                htmlRenderer = new HtmlRenderer(true);
            }
            else
            {
                htmlRenderer = new HtmlRenderer(uniqueSuffix);
            }

            // The order of these calls fixes the order of the CSS rules, and all rules are built
            // before the first page.
            htmlRenderer.BeginStyles();
            AddTableParentStyle();
            AddTableStyle();
            AddFooterTableStyle();
            AddCellGridStyle();
            AddWrapStyle();
            AddNoWrapStyle();
            AddPageDividerStyle();
            AddLinkedReportStyle();
            CreateCellStyles();
            htmlRenderer.EndStyles(null);

            // Self-contained output writes no meta file.
            if (isSelfContained)
            {
                return;
            }

            MetaData meta = new MetaData();
            meta.DynamicFilters = GetDynamicFilters(pageInfo.Report, executeFilters);
            meta.HasCollapsibleRows = pageInfo.Report.Rows.ContainsCollapsible;
            // The output counts as resumable when the report sets a range end.
            meta.IsResumable = pageInfo.Report.RangeEnd > 0;
            meta.Style = htmlRenderer.ToString(true);
            // Must run before any cell is rendered, so the link indices that GetReportLink reads
            // are already set.
            AddLinkedReportsData(meta);
            meta.Render(exportPackage);

            CloudStorageBase.StoreTempFile(pageInfo, exportPackage.metaFn, CloudStoragePathType.None);
        }
        private void AddTableParentStyle()
        {
            StringBuilder sb = new StringBuilder("");
            sb.Append("position:relative;");
            if (pageInfo.Report.SimulatePdf)
            {
                // Simulated PDF pages get a fixed width, padding of one margin, and extra bottom
                // padding for the absolutely positioned footer.
                AddStyleItem(sb, "width", "px", htmlExporterHelper.DocumentWidth);
                AddStyleItem(sb, "min-height", "px", htmlExporterHelper.DocumentHeight * 2 / 3);
                AddStyleItem(sb, "padding", "px", htmlExporterHelper.Margin);
                AddStyleItem(sb, "padding-bottom", "px", htmlExporterHelper.Margin + pageFooterHeight);
            }
            htmlRenderer.AddStyle(".wrpg", sb.ToString());
        }
        private void AddTableStyle()
        {
            StringBuilder sb = new StringBuilder("");
            sb.Append("table-layout:fixed;");
            if (pageInfo.Report.SimulatePdf)
            {
                // The table width is the column total, capped at the page body width for simulated
                // PDF.
                AddStyleItem(sb, "width", "px", htmlExporterHelper.TotalColumnWidth < htmlExporterHelper.PageBodyWidth ?
                    htmlExporterHelper.TotalColumnWidth : htmlExporterHelper.PageBodyWidth);
            }
            else
            {
                AddStyleItem(sb, "width", "px", htmlExporterHelper.TotalColumnWidth);
            }
            htmlRenderer.AddStyle(".wrtbl", sb.ToString());
        }
        private void AddFooterTableStyle()
        {
            StringBuilder sb = new StringBuilder("");
            sb.Append("table-layout:fixed;");
            if (pageInfo.Report.SimulatePdf)
            {
                // Pins the footer table to the bottom of the page div.
                sb.Append("position:absolute;bottom:0px;left:0px;");
                AddStyleItem(sb, "margin", "px", htmlExporterHelper.Margin);
                sb.Append("margin-top:0px;");
                AddStyleItem(sb, "width", "px", htmlExporterHelper.TotalColumnWidth < htmlExporterHelper.PageBodyWidth ?
                    htmlExporterHelper.TotalColumnWidth : htmlExporterHelper.PageBodyWidth);
            }
            else
            {
                AddStyleItem(sb, "width", "px", htmlExporterHelper.TotalColumnWidth);
            }
            htmlRenderer.AddStyle(".wrftbl", sb.ToString());
        }
        private void AddCellGridStyle()
        {
            if (pageInfo.Report.ShowGrid)
            {
                // Grid cells draw only right and bottom borders; wrcot and wrcol add the top and
                // left borders for edge cells.
                htmlRenderer.AddStyle(".wrco", "border-color:#989898;border-style:solid;border-width:1px;border-left-width:0px;border-top-width:0px;padding-left:3px;overflow:hidden;height:auto;");
                htmlRenderer.AddStyle(".wrcot", "border-top-width:1px;");
                htmlRenderer.AddStyle(".wrcol", "border-left-width:1px;");
                return;
            }
            htmlRenderer.AddStyle(".wrco", "padding-left:3px;overflow:hidden;height:auto;");
        }
        private void AddWrapStyle()
        {
            htmlRenderer.AddStyle(".wrw", "word-wrap:break-word;");
        }
        private void AddNoWrapStyle()
        {
            htmlRenderer.AddStyle(".wrnw", "white-space:nowrap;");
        }
        private void AddPageDividerStyle()
        {
            if (pageInfo.Report.SimulatePdf)
            {
                htmlRenderer.AddStyle(".wrpd", "height:6px;width:100%;");
                return;
            }
            htmlRenderer.AddStyle(".wrpd", "height:20px;width:100%;");
        }
        private void AddLinkedReportStyle()
        {
            htmlRenderer.AddStyle(".wrlr", "cursor:pointer;");
        }
        private void CreateCellStyles()
        {
            // Classes are built from the report cells, and data cells carry those cells' class
            // numbers into FillCells.
            cellStyles = new CellStyleCollection(pageInfo);
            foreach (Cell cell in pageInfo.Report.Cells)
            {
                cellStyles.AddStyle(cell);
            }
            cellStyles.RenderStyles(htmlRenderer);
        }
        private void AddTableColumns()
        {
            htmlRenderer.BeginColgroup();
            float totalWidth = executionData.ExportColumnWidths.TotalAdjustedWidth;
            for (int i = 0; i < executionData.ExportColumnWidths.Count; i++)
            {
                // For example, a width of 150 out of a total of 600 gives 25%.
                float width = executionData.ExportColumnWidths[i].AdjustedWidth * 100 / totalWidth;
                htmlRenderer.AddColumn(new Unit(width, UnitType.Percentage));
            }
            htmlRenderer.EndColgroup();
        }
        private void BeginFooterTable()
        {
            htmlRenderer.BeginTable("wrftbl", true);
            AddTableColumns();
            // A footer table resets the top-row and first-data-row flags.
            isTopRow = true;
            isFirstDataRow = true;
        }
        private void EndFooterTable()
        {
            htmlRenderer.EndTable();
        }
        private void AddLinkedReportsData(MetaData metaData)
        {
            foreach (Cell cell in pageInfo.Report.Cells)
            {
                if (HasLinkedReport(cell))
                {
                    // Cells with the same link target share one index.
                    cell.LinkedReportExecuteIdx = metaData.LinkedReports.AddLinkedReport(pageInfo,
                        cell.LinkedReportData.LinkedReportName, cell.LinkedFieldNameStr, cell.LinkedReportData.LinkedReportUdfData);
                }
            }
        }
        private void EndHtml()
        {
            // The page count goes into the HTML before the final flush.
            htmlRenderer.AddInfo("wrPageCount", pageNum);
            WriteHtml();
        }
        private void AddStyleItem(StringBuilder sb, string itemName, string valueUnit, object itemValue)
        {
            // For example, "width", "px" and 800 give "width:800px;".
            sb.AppendFormat("{0}:{1}{2};", itemName, itemValue, valueUnit);
        }

        /// <summary>
        /// These totals are set in Export's finally block.
        /// </summary>
        public int TotalColumnWidth
        {
            get { return totalColumnWidth; }
        }
        public int TotalRowHeight
        {
            get { return totalRowHeight; }
        }
        public int TotalPages
        {
            get { return pageNum; }
        }
    }
}
