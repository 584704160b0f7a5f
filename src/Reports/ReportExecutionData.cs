/*
 * Turns a report definition into rows of execution cells and passes them, section by section, to
 * an exporter. WriteReport pulls sections from a ReportExecutionSection and runs each through
 * WriteSectionCells. That method evaluates cell values, formulas, conditionals, duplicate
 * suppression, widgets and shading, then hands the filled collection to the exporter or to the
 * cross-tab writer. Page headers, footers and repeating group headers are rendered on request into
 * separate collections, through the same WriteSectionCells path but with no exporter. State
 * carried from one section to the next lives in instance fields, so one instance serves one
 * execution in order: pending page breaks, whether a body row has been written, the last value per
 * cell, and the list of repeating headers.
 */
namespace QuaneVo.Api.Reports
{
    using Charts;
    using Common;
    using Execute;
    using Export;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using Widgets;

    /// <summary>
    /// Holds the per-execution state shared across sections. The constructor fixes the column count
    /// and sizes the three reusable cell collections, which later calls refill in place.
    /// </summary>
    public class ReportExecutionData
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        private PageInfo pageInfo;
        private Report report;
        /// <summary>
        /// Source of the sections to write, and of the cross-tab executor that reports the column
        /// count and data column range the cross tab needs.
        /// </summary>
        private ReportExecutionSection executionSection;
        private ActiveLocalExecution execution;
        private wrExportType execExportType;
        /// <summary>
        /// Set only once a row from a section other than a page header or footer is kept; until
        /// then SetPageBreak ignores breaks unless early page breaks are allowed.
        /// </summary>
        private bool hasFirstRowBeenWritten;
        private ExecuteCellCollection mainCellCollection;
        private ExecuteCellCollection headerCellCollection;
        private ExecuteCellCollection footerCellCollection;
        /// <summary>
        /// Width of every cell grid built here: the larger of the report's column count and the
        /// number of columns the cross tab requires.
        /// </summary>
        private int numExecutionColumns;
        /// <summary>
        /// True only while FillCrossTab runs, so that a page header requested during a cross tab
        /// reserves and fills the cross-tab header rows.
        /// </summary>
        private bool writingCrossTab;
        /// <summary>
        /// Set when a page break falls on a suppressed row; the next row actually kept takes the
        /// break, and the flag is then cleared.
        /// </summary>
        private bool pageBreakNext;
        private ExportColumnWidthCollection exportColumnWidths;
        /// <summary>
        /// Last value seen per report cell id, used by GridCellValue to blank a cell whose value
        /// repeats the previous one when SuppressDuplicatesFlag is set.
        /// </summary>
        private Dictionary<int, string> presentationSuppressValueCollection = new Dictionary<int, string>();
        /// <summary>
        /// Last client value per report cell id; a suppressed cell adds an empty entry only when
        /// the id is absent, so a value stored earlier is kept.
        /// </summary>
        private Dictionary<int, string> categorySuppressValueCollection = new Dictionary<int, string>();
        private System.Collections.Generic.Dictionary<Section, int> headerSectionCollection = new System.Collections.Generic.Dictionary<Section, int>();
        /// <summary>
        /// Captured repeat rows per group header section, in the order each section first wrote
        /// one; WriteReport removes the last entry when that header section comes round again.
        /// </summary>
        private List<RepeatingCells> repeatingHeaders = new List<RepeatingCells>();
        /// <summary>
        /// Builds a hidden flag for every execution column. Report columns map one to one. Extra
        /// columns added by a cross tab copy column Count-2 when a right-placed total exists, else
        /// column Count-1, and the last slot always copies the last report column. Example: 4
        /// report columns, 7 slots, right total: slots 3 to 5 copy column 2 (overwriting slot 3)
        /// and slot 6 copies column 3. Without a right total, slots 4 and 5 copy column 3.
        /// </summary>
        public bool[] GetHiddenCellsArray()
        {
            int numExecuteCellColumns = this.numExecutionColumns;
            if (this.report.Columns.Count > this.numExecutionColumns)
            {
                numExecuteCellColumns = this.report.Columns.Count;
            }

            bool[] hiddenCells = new bool[numExecuteCellColumns];

            for (var col = 0; col < this.report.Columns.Count; ++col)
            {
                hiddenCells[col] = this.report.Columns[col].IsHidden;
            }

            if (numExecuteCellColumns > this.report.Columns.Count)
            {
                // Only the first cross tab's column headers are checked for a total placed on the
                // right.
                var rightVisible = this.report.CrossTabs.Count > 0 ? this.report.CrossTabs[0].ColumnHeaders.Any(header => header.TotalPlacement == ReportCrossTab.TotalPlacement.Right) : false;
                var totalHidden = rightVisible ? this.report.Columns[this.report.Columns.Count - 2].IsHidden : this.report.Columns[this.report.Columns.Count - 1].IsHidden;
                for (var col = rightVisible ? this.report.Columns.Count - 1 : this.report.Columns.Count; col < numExecuteCellColumns - 1; ++col)
                {
                    hiddenCells[col] = totalHidden;
                }

                hiddenCells[numExecuteCellColumns - 1] = this.report.Columns[this.report.Columns.Count - 1].IsHidden;
            }

            return hiddenCells;
        }

        /// <summary>
        /// Maps an execution column back to a report column's hidden flag. Example with 5 report
        /// columns and a right total: columns 0 to 2 map directly, any later column that is not the
        /// last maps to column 3, and the last maps to column 4. Without a right total, columns 0
        /// to 3 map directly and the rest map to column 4. With no cross tab, an index past the
        /// report's columns counts as visible.
        /// </summary>
        public bool IsColumnHidden(int col, bool isLastCol)
        {
            if (this.report.CrossTabs.Count > 0)
            {
                var rightVisible = this.report.CrossTabs[0].ColumnHeaders.Exists(header => header.TotalPlacement == ReportCrossTab.TotalPlacement.Right);
                if (!rightVisible && col < (this.report.Columns.Count - 1) || rightVisible && col < (this.report.Columns.Count - 2))
                {
                    return this.report.Columns[col].IsHidden;
                }
                else if (!isLastCol && rightVisible)
                {
                    return this.report.Columns[this.report.Columns.Count - 2].IsHidden;
                }
                else
                {
                    return this.report.Columns[this.report.Columns.Count - 1].IsHidden;
                }
            }
            else
            {
                return col < this.report.Columns.Count ? this.report.Columns[col].IsHidden : false;
            }
        }

        public ReportExecutionData(PageInfo pageInfo, Report report, ReportExecutionSection executionSection, ActiveLocalExecution execution)
        {
            this.pageInfo = pageInfo;
            this.report = report;
            this.execution = execution;

            execExportType = this.report.ExecExportType;
            this.executionSection = executionSection;

            this.hasFirstRowBeenWritten = false;
            // The cross tab can need more columns than the report defines, so every grid is sized
            // to the larger of the two counts.
            this.numExecutionColumns = Math.Max(report.Columns.Count, this.executionSection.CrossTabExecute.NumColumnsRequired);

            this.exportColumnWidths = new ExportColumnWidthCollection();

            // Width rule: columns inside the cross-tab data range [start, end) all take the width
            // of the report column at start; other columns map directly, except that columns from
            // Count-1 onward take the last column's width. Example: 4 report columns, data range 2
            // to 5, 6 slots: slots 0 and 1 use columns 0 and 1, slots 2 to 4 use column 2, and
            // slot 5 uses column 3.
            var cDataStartIdx = this.executionSection.CrossTabExecute.DataColumnStartIndex;
            var cDataEndIdx = this.executionSection.CrossTabExecute.DataColumnEndIndex;
            for (var col = 0; col < this.numExecutionColumns; ++col)
            {
                Column c;
                if (col >= cDataStartIdx && col < cDataEndIdx)
                {
                    c = this.report.Columns[cDataStartIdx];
                }
                else
                {
                    c = (col < this.report.Columns.Count - 1) ? this.report.Columns[col] : this.report.Columns[this.report.Columns.Count - 1];
                }

                this.exportColumnWidths.Add(new ExportColumnWidth(c.Width));
            }

            // Main, header and footer collections are created once here; later calls resize and
            // refill the same instances, so a returned collection changes on the next call for the
            // same kind.
            mainCellCollection = new ExecuteCellCollection(this.pageInfo);
            mainCellCollection.SetDimensions(report.Rows.Count, this.numExecutionColumns);

            headerCellCollection = new ExecuteCellCollection(this.pageInfo);
            headerCellCollection.SetDimensions(report.Rows.Count, this.numExecutionColumns);

            footerCellCollection = new ExecuteCellCollection(this.pageInfo);
            footerCellCollection.SetDimensions(report.Rows.Count, this.numExecutionColumns);
        }

        public ExportColumnWidthCollection ExportColumnWidths
        {
            get
            {
                return this.exportColumnWidths;
            }
        }

        public bool HasData
        {
            get
            {
                return this.executionSection.Results == ReportExecutionSection.DataResults.Data;
            }
        }

        /// <summary>
        /// Builds a one-column summary sheet of the report setup. It lists categories, sorts,
        /// filters, top-N items and dynamic filters, each under a bold underlined heading with one
        /// blank row before it. Headings and "none" lines are language ids resolved in
        /// SetSetupCell; detail lines are literal text.
        /// </summary>
        public ExecuteCellCollection GetSetupInfo()
        {
            logger.Debug("GetSetupInfo: Start");
            ReportFilterCollection filters = this.report.ExecVisibleFilters;
            ReportGroupFilterCollection groupFilters = this.report.GroupVisibleFilters;
            ReportSortCollection sorts = this.report.Sorts;
            ReportDynamicFilterCollection dynamicFilters = this.report.DynamicFilters;
            var hasTopn = this.report.TopNItems.Count > 0 && this.report.TopNItems[0].UseTopNItem;

            // Counts the dynamic filters that will be listed: those marked for display that have
            // at least one value. The listing loop below skips the others with the same test.
            int showDynamicFilters = 0;
            foreach (ReportDynamicFilter dynamicFilter in dynamicFilters)
            {
                if (dynamicFilter.ShouldDisplay && dynamicFilter.Values.Count > 0)
                {
                    ++showDynamicFilters;
                }
            }

            // Row budget: rowNum is pre-incremented from 0, so row 0 stays blank. With one line
            // each for filters, top-N and dynamic filters, the last line lands on row 16, and 18
            // rows cover indexes 0 to 17. When both filter kinds exist they take one extra line,
            // and each dynamic filter beyond the first takes one more.
            int rowCnt = 18;
            if (filters.Count > 0 && groupFilters.Count > 0)
            {
                ++rowCnt;
            }

            if (showDynamicFilters > 1)
            {
                rowCnt += showDynamicFilters - 1;
            }

            ExecuteCellCollection setupCellCollection = new ExecuteCellCollection(this.pageInfo);
            setupCellCollection.SetDimensions(rowCnt, this.numExecutionColumns);
            // Passing isSpanCols true gives column 0 a ColSpan over all columns, so each summary
            // line can use the full width.
            this.CreateCells(setupCellCollection, rowCnt, true);

            int rowNum = 0;
            this.SetSetupCell(setupCellCollection, ++rowNum, "ExportSetupInfoTitle", true, 12, true, true, CellStyle.UnderlineType.Single);
            this.SetSetupCell(setupCellCollection, rowNum += 2, "ExportSetupInfoCategories", true, 10, true, true, CellStyle.UnderlineType.Single);

            // Comma-separated entity names; this yields an empty line when the report has no
            // entities.
            StringBuilder sb = new StringBuilder("");
            foreach (Entity e in this.report.Entities)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(e.Name);
            }

            this.SetSetupCell(setupCellCollection, ++rowNum, sb.ToString(), false, 10, false, false, CellStyle.UnderlineType.Single);
            this.SetSetupCell(setupCellCollection, rowNum += 2, "ExportSetupInfoSorts", true, 10, true, true, CellStyle.UnderlineType.Single);

            sb.Length = 0;
            // With no sorts the line is the literal word rather than a language id; otherwise each
            // sort shows its text plus the localized ascending or descending word, and sorts are
            // separated by commas.
            if (sorts.Count == 0)
            {
                sb.Append("None");
            }
            else
            {
                foreach (Sort sort in sorts)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(sort.SortText);
                    sb.Append(" ");
                    sb.Append(pageInfo.LanguageDict.GetInfo(sort.AscendingFlag ? "ReportSortsAscending" : "ReportSortsDescending", false).Html);
                }
            }

            this.SetSetupCell(setupCellCollection, ++rowNum, sb.ToString(), false, 10, false, false, CellStyle.UnderlineType.Single);
            this.SetSetupCell(setupCellCollection, rowNum += 2, "ExportSetupInfoFilters", true, 10, true, true, CellStyle.UnderlineType.Single);

            sb.Length = 0;
            if (filters.Count == 0 && groupFilters.Count == 0)
            {
                this.SetSetupCell(setupCellCollection, ++rowNum, "ExportSetupInfoFiltersNone", true, 10, false, false, CellStyle.UnderlineType.Single);
            }
            else
            {
                if (filters.Count > 0)
                {
                    // Parentheses follow the GroupWithNext chain. A filter opens "(" when it
                    // groups with the next filter and the previous one did not, and a filter
                    // closes ")" when it does not group with the next but the previous one did.
                    // Example: A (groups with next) then B gives "(A op v AND B op v)".
                    // GroupStartCnt and GroupEndCnt then add further explicit brackets.
                    bool lastGroupWithNext = false;
                    foreach (Filter filter in filters)
                    {
                        sb.Append(filter.GroupWithNext && !lastGroupWithNext ? "(" : "");

                        for (int groupStartCnt = 0; groupStartCnt < filter.GroupStartCnt; groupStartCnt++)
                        {
                            sb.Append("(");
                        }

                        sb.Append(filter.FilterText);
                        sb.Append(" ");
                        sb.Append(filter.DisplayOperatorText);
                        sb.Append(" ");
                        sb.Append(filter.DisplayValue);
                        sb.Append(!filter.GroupWithNext && lastGroupWithNext ? ")" : "");

                        for (int groupEndCnt = 0; groupEndCnt < filter.GroupEndCnt; groupEndCnt++)
                        {
                            sb.Append(")");
                        }

                        // A connector is added only between filters. IndexOf finds the position,
                        // so nothing follows the last filter, and the AND or OR word comes from
                        // the current filter's AndFlag.
                        if (filters.IndexOf(filter) + 1 < filters.Count)
                        {
                            sb.Append(" ");
                            sb.Append(pageInfo.LanguageDict.GetInfo(filter.AndFlag ? "ReportFiltersAnd" : "ReportFiltersOr", false).Html);
                            sb.Append(" ");
                        }

                        lastGroupWithNext = filter.GroupWithNext;
                    }

                    this.SetSetupCell(setupCellCollection, ++rowNum, sb.ToString(), false, 10, false, false, CellStyle.UnderlineType.Single);
                }

                // Group filters take their own line, comma separated, each reading operator, name,
                // the localized for-each word, then the group name.
                if (groupFilters.Count > 0)
                {
                    sb.Length = 0;
                    foreach (var filter in groupFilters)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(filter.DisplayOperatorText);
                        sb.Append(" ");
                        sb.Append(filter.Name);
                        sb.Append(" ");
                        sb.Append(pageInfo.LanguageDict.GetInfo("ReportFiltersForeachLabel", false).Html);
                        sb.Append(" ");
                        sb.Append(filter.GroupName);
                    }
                    this.SetSetupCell(setupCellCollection, ++rowNum, sb.ToString(), false, 10, false, false, CellStyle.UnderlineType.Single);
                }
            }

            this.SetSetupCell(setupCellCollection, rowNum += 2, "ExportSetupInfoTopNFilters", true, 10, true, true, CellStyle.UnderlineType.Single);

            // hasTopn looks only at the first item's UseTopNItem, but once it is true every top-N
            // item gets its own row.
            if (hasTopn)
            {
                foreach (TopNItem topNItem in this.report.TopNItems)
                {
                    sb.Length = 0;
                    // The row reads as action word, number, then the referenced cell's text, with
                    // one for-each phrase per group. Example: the top word, 10, then the cell
                    // text, for each group name.
                    var columnNameText = this.pageInfo.Report.Cells.GetCellById(topNItem.CellId).RichText;
                    var actionText = topNItem.Action == TopNAction.top ? this.pageInfo.LanguageDict.GetInfo("ExportSetupInfoTopNTop", false).Html : this.pageInfo.LanguageDict.GetInfo("ExportSetupInfoTopNBottom", false).Html;
                    sb.Append(string.Format("{0} {1} {2}", actionText, topNItem.Number, columnNameText));

                    foreach (var group in topNItem.ForEachGroup)
                    {
                        sb.Append(string.Format(" {0} {1}", this.pageInfo.LanguageDict.GetInfo("ExportSetupInfoTopNForEach", false).Html, group));
                    }

                    this.SetSetupCell(setupCellCollection, ++rowNum, sb.ToString(), false, 10, false, false, CellStyle.UnderlineType.Single);
                }
            }
            else
            {
                this.SetSetupCell(setupCellCollection, ++rowNum, "ExportSetupInfoDynamicFiltersNone", true, 10, false, false, CellStyle.UnderlineType.Single);
            }

            this.SetSetupCell(setupCellCollection, rowNum += 2, "ExportSetupInfoDynamicFilters", true, 10, true, true, CellStyle.UnderlineType.Single);
            if (showDynamicFilters == 0)
            {
                this.SetSetupCell(setupCellCollection, ++rowNum, "ExportSetupInfoDynamicFiltersNone", true, 10, false, false, CellStyle.UnderlineType.Single);
            }
            else
            {
                foreach (ReportDynamicFilter dynamicFilter in dynamicFilters)
                {
                    if (!dynamicFilter.ShouldDisplay || dynamicFilter.Values.Count == 0)
                    {
                        continue;
                    }

                    sb.Length = 0;
                    sb.Append(dynamicFilter.Text);
                    sb.Append(" ");

                    // Range slider filters always show the between operator instead of their own
                    // Operation.
                    if (dynamicFilter is ReportRangeSliderDynamicFilter)
                    {
                        sb.Append(wrFilterOperator.Between.DisplayText(pageInfo));
                    }
                    else
                    {
                        sb.Append(dynamicFilter.Operation.DisplayText(pageInfo));
                    }

                    sb.Append(" ");
                    sb.Append("(");
                    // Each value goes through the filter's format and the unique form is written
                    // quoted, followed by a comma that is trimmed after the loop. Example: values
                    // a and b give "('a','b')".
                    foreach (string dynamicFilterValue in dynamicFilter.Values)
                    {
                        string valueUnique;
                        string valueCommon;
                        dynamicFilter.Format.FormatText(null, dynamicFilterValue, out valueUnique, out valueCommon);

                        sb.Append("'");
                        sb.Append(valueUnique);
                        sb.Append("',");
                    }

                    if (dynamicFilter.Values.Count > 0)
                    {
                        sb.Remove(sb.Length - 1, 1);
                    }

                    sb.Append(")");
                    this.SetSetupCell(setupCellCollection, ++rowNum, sb.ToString(), false, 10, false, false, CellStyle.UnderlineType.Single);
                }
            }

            return setupCellCollection;
        }

        /// <summary>
        /// Writes one summary line into column 0 of the given row; when isLangId is true the text
        /// is treated as a language id and replaced by its localized HTML.
        /// </summary>
        private void SetSetupCell(ExecuteCellCollection setupCellCollection, int rowNum, string text, bool isLangId, int fontSize, bool boldFlag, bool underlineFlag, CellStyle.UnderlineType underlineStyle = CellStyle.UnderlineType.Single)
        {
            Cell cell = setupCellCollection.GetCell(rowNum, 0);
            cell.WrapTextFlag = true;
            cell.Text = (isLangId ? this.pageInfo.LanguageDict.GetInfo(text, false).Html : text);
            cell.Style.Size = fontSize;
            cell.Style.Bold = boldFlag;
            cell.Style.UnderlineStyle = underlineStyle;
            cell.Style.Underline = underlineFlag;
        }
        /// <summary>
        /// A report without a page header section counts as having a static one, and
        /// IsStaticPageFooter below applies the same rule to footers.
        /// </summary>
        public bool IsStaticPageHeader
        {
            get
            {
                if (this.report.Sections.PageHeader == null)
                {
                    return true;
                }
                else
                {
                    return this.report.Sections.PageHeader.IsStatic;
                }
            }
        }
        public bool IsStaticPageFooter
        {
            get
            {
                if (this.report.Sections.PageFooter == null)
                {
                    return true;
                }
                else
                {
                    return this.report.Sections.PageFooter.IsStatic;
                }
            }
        }

        public void ResetHeaderCellCollections()
        {
        }

        /// <summary>
        /// Main write loop: takes sections until NextSection returns null and writes each into the
        /// main collection, which WriteSectionCells passes on to the exporter.
        /// </summary>
        public void WriteReport(IExporter exporter)
        {
            int levelNum = -1;
            TrackingBaseExporter trackbleExporter = exporter as TrackingBaseExporter;

            while (true)
            {
                // Blocks while the execution is suspended; because the check runs before each
                // section, a pause takes effect between sections.
                SuspendThread.WaitUntilUnsuspended();
                Section section = this.executionSection.NextSection();
                if (section == null)
                {
                    break;
                }
                // Subreport sections that hold a widget and no cross tab are skipped entirely.
                if (section.Type == Section.SectionType.SubReport && !section.HasCrossTab && section.HasWidget)
                {
                    continue;
                }
                if (trackbleExporter != null)
                {
                    trackbleExporter.CurrentSection = section;
                }

                // Only HtmlExporter tracks nesting levels; a negative result from SetLevelNums
                // leaves the previous level in effect.
                if (exporter is HtmlExporter)
                {
                    int newLevelNum = section.SetLevelNums(levelNum);
                    if (newLevelNum >= 0)
                    {
                        levelNum = newLevelNum;
                    }
                }

                // When the group header at the end of the repeating list comes round again, its
                // old snapshot is dropped so the new group's repeat rows can be captured fresh.
                if (section.Type == Section.SectionType.GroupHeader && this.repeatingHeaders.Count > 0 && section.SectionIdx == this.repeatingHeaders[this.repeatingHeaders.Count - 1].Section.SectionIdx)
                {
                    this.repeatingHeaders.RemoveAt(this.repeatingHeaders.Count - 1);
                }

                // addRepeatRows is true only here, so rows flagged to repeat are recorded only
                // during the main pass.
                this.WriteSectionCells(exporter, mainCellCollection, section, 0, true);

                // The tracking exporter can ask to drop a page break that was left pending from a
                // suppressed row.
                if (this.pageBreakNext && trackbleExporter != null && trackbleExporter.CancelNextPageBreak)
                {
                    this.pageBreakNext = false;
                    trackbleExporter.CancelNextPageBreak = false;
                }

                // Any non-detail section restarts the detail shading sequence, so alternating
                // colors begin again after each header or footer.
                if (section.Type != Section.SectionType.Detail)
                {
                    report.Sections.ResetDetailShadingColor();
                }
            }
        }

        /// <summary>
        /// Fills the shared header collection for a page. When a cross tab is being written and
        /// needs its header on each page, that many extra rows are reserved after the page header
        /// rows and filled by the cross-tab executor, starting at the header's kept row count, or
        /// at 0 when there is no page header.
        /// </summary>
        public ExecuteCellCollection GetPageHeader(int pageNum, bool setParameter = true)
        {
            int numRowsToAdd = 0;
            // The page number is set before evaluation, so page number values in header cells show
            // this page.
            if (setParameter) { this.pageInfo.SetupData.Parameters.PageNumber = pageNum; }

            if (this.writingCrossTab && this.executionSection.CrossTabExecute.ShouldWriteHeaderOnPage)
            {
                numRowsToAdd = this.executionSection.CrossTabExecute.NumRowsInCurrentHeader;
            }

            Section runningSection = this.report.Sections.PageHeader;
            if (runningSection != null)
            {
                this.WriteSectionCells(null, this.headerCellCollection, runningSection, numRowsToAdd);
            }
            else
            {
                this.CreateCells(this.headerCellCollection, numRowsToAdd, false);
            }

            if (numRowsToAdd > 0)
            {
                this.executionSection.CrossTabExecute.FillCrossTabHeader(this.headerCellCollection, runningSection == null ? 0 : runningSection.NonSuppressedRowCnt);
            }

            return this.headerCellCollection;
        }

        /// <summary>
        /// Renders copies of the captured repeating headers, up to and including the one whose
        /// section matches the upcoming row. In that section, rows at or below the upcoming row's
        /// offset are hidden for the render, so only rows above it repeat. Example: upcoming offset
        /// 2 in a four-row header means rows 2 and 3 are suppressed, written, then restored.
        /// </summary>
        public List<RepeatingCells> GetRepeatingHeaders(string upcomingRowSectionIdx, int upcomingRowIdx)
        {
            var returnList = new List<RepeatingCells>();
            var skippedRows = new List<Row>();

            foreach (RepeatingCells item in this.repeatingHeaders)
            {
                var cellCollectionClone = new ExecuteCellCollection(this.pageInfo);
                cellCollectionClone.CloneExecuteCellCollection(item.Collection);

                // Cloning the collection and section keeps the temporary suppression and the write
                // from altering the stored snapshot.
                var sectionClone = Section.DeepClone(this.pageInfo, item.Section);

                returnList.Add(new RepeatingCells() { Collection = cellCollectionClone, Section = sectionClone });

                var x = returnList[returnList.Count - 1];
                // Rows that were already suppressed are remembered, so the restore step below does
                // not un-suppress them.
                if (item.Section.SectionPrepend + item.Section.SectionIdx == upcomingRowSectionIdx)
                {
                    foreach (var row in x.Section.Rows)
                    {
                        if (row.SuppressFlag)
                        {
                            skippedRows.Add(row);
                        }
                        else if (row.Index - x.Section.StartRowNum >= upcomingRowIdx)
                        {
                            x.Section.SuppressRow(row);
                        }
                    }
                }

                // A null exporter means the collection is only filled; the caller decides where
                // the repeated rows go.
                this.WriteSectionCells(null, x.Collection, x.Section, 0);

                if (item.Section.SectionPrepend + item.Section.SectionIdx == upcomingRowSectionIdx)
                {
                    foreach (var row in x.Section.Rows)
                    {
                        if (!skippedRows.Contains(row) && row.Index - x.Section.StartRowNum >= upcomingRowIdx)
                        {
                            x.Section.UnSuppressRow(row);
                        }
                    }
                }

                // Headers captured after the matching section are not returned.
                if (item.Section.SectionPrepend + item.Section.SectionIdx == upcomingRowSectionIdx)
                {
                    break;
                }
            }

            return returnList;
        }

        /// <summary>
        /// Same as GetPageHeader, without cross-tab rows; with no footer section the collection is
        /// reset to zero rows.
        /// </summary>
        public ExecuteCellCollection GetPageFooter(int pageNum, bool setParameter = true)
        {
            if (setParameter) { this.pageInfo.SetupData.Parameters.PageNumber = pageNum; }

            Section runningSection = this.report.Sections.PageFooter;

            if (runningSection != null)
            {
                this.WriteSectionCells(null, this.footerCellCollection, runningSection, 0, false);
            }
            else
            {
                this.CreateCells(this.footerCellCollection, 0, false);
            }
            return this.footerCellCollection;
        }

        public void SetNumPages(int pageNum)
        {
            this.execution.SetNumPages(pageNum);
        }

        /// <summary>
        /// Resets the collection to rowCnt rows of empty cells, each stamped with its row and
        /// column. With isSpanCols, the cell in column 0 spans every column. A rowCnt of 0 leaves
        /// the collection empty, which is how a suppressed section is blanked.
        /// </summary>
        private void CreateCells(ExecuteCellCollection cellCollection, int rowCnt, bool isSpanCols)
        {
            int colCnt = this.numExecutionColumns;

            cellCollection.RowCnt = rowCnt;
            cellCollection.ClearCells();

            for (int r = 0; r < rowCnt; ++r)
            {
                for (int c = 0; c < colCnt; ++c)
                {
                    Cell cell = cellCollection.GetCell(r, c);

                    cell.Row = r;
                    cell.Col = c;
                    if (isSpanCols && c == 0)
                    {
                        cell.ColSpan = colCnt;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the widget's data points in interleaved order. For each value index j there is
        /// one point per data cell id that is not -1 and has values. For example, ids {5,-1,7}
        /// with 3 values each give 6 points in the order 5,7,5,7,5,7.
        /// </summary>
        private static List<WidgetDataPoint> GetWidgetExecutionData(PageInfo pageInfo, Widget widget, Cell reportCell, Cell executeCell, SectionVariableValueProvider sectionVariableValueProvider)
        {
            List<WidgetDataPoint> executeWidgetData = new List<WidgetDataPoint>();

            List<List<string>> widgetData = new List<List<string>>();
            List<List<string>> widgetLinkedData = new List<List<string>>();
            bool hasSomeCellId = false;

            // widgetData keeps one entry per DataCellIds slot, with null for id -1, so
            // widgetData[i] always lines up with DataCellIds[i]. widgetLinkedData follows the same
            // slots only when the cell has a linked report variable.
            for (int i = 0; i < widget.DataCellIds.Count; ++i)
            {
                if (widget.DataCellIds[i] == -1)
                {
                    widgetData.Add(null);
                    if (reportCell.LinkedReportVariable != null)
                    {
                        widgetLinkedData.Add(null);
                    }
                    continue;
                }

                hasSomeCellId = true;

                WidgetCellReference reference = null;
                // The matching widget variable is the one whose name equals the RefString of the
                // cell that the data id points to.
                for (int j = 0; j < reportCell.WidgetVariables.Variables.Length; ++j)
                {
                    if (pageInfo.Report.Cells.GetCellById(widget.DataCellIds[i]).RefString == reportCell.WidgetVariables.Variables[j].Name)
                    {
                        reference = (WidgetCellReference)reportCell.WidgetVariables.Variables[j];
                        break;
                    }
                }

                // A reference with no values adds a null entry like a placeholder, so later
                // entries still line up with DataCellIds.
                if (reference.NumValues == 0)
                {
                    widgetData.Add(null);
                    if (reportCell.LinkedReportVariable != null)
                    {
                        widgetLinkedData.Add(null);
                    }
                    continue;
                }

                widgetData.Add(reference.GetValues(sectionVariableValueProvider, true));
                if (reportCell.LinkedReportVariable != null)
                {
                    widgetLinkedData.Add(reference.GetLinkedValues());
                }
            }

            // Every non-null value list must have the same length, or
            // WrWidgetNonUniformDataException is thrown. WriteSectionCells catches it and shows a
            // localized error. If all lists are null, valuesCount stays -1 and no points are
            // produced.
            int valuesCount = -1;
            foreach (var widgetDataArray in widgetData)
            {
                if (widgetDataArray == null)
                {
                    continue;
                }

                if (valuesCount == -1)
                {
                    valuesCount = widgetDataArray.Count;
                }
                else if (widgetDataArray.Count != valuesCount)
                {
                    throw new WrWidgetNonUniformDataException();
                }
            }

            // This check runs after the length check, so a widget whose ids are all -1 passes the
            // loop above and fails here.
            if (!hasSomeCellId)
            {
                throw new Exception(widget.Name + " does not contain any cell ID's!");
            }

            if (widgetData.Count > 0)
            {
                for (int j = 0; j < valuesCount; ++j)
                {
                    for (int i = 0; i < widget.DataCellIds.Count; ++i)
                    {
                        if (widgetData[i] == null)
                        {
                            continue;
                        }

                        executeWidgetData.Add(new WidgetDataPoint()
                        {
                            DataCellIndex = i,
                            LinkedValue = reportCell.LinkedReportVariable != null ? widgetLinkedData[i][j] : null,
                            Value = widgetData[i][j],
                        });
                    }
                }
            }

            return executeWidgetData;
        }


        /// <summary>
        /// Fills cellCollection with one section's rows. It evaluates each report cell, drops
        /// suppressed rows, applies shading and finally sends the result to the exporter, or to
        /// FillCrossTab for cross-tab sections. A null exporter only fills the collection, which is
        /// how headers and footers are built.
        /// </summary>
        private void WriteSectionCells(IExporter exporter, ExecuteCellCollection cellCollection, Section section, int addRowCount, bool addRepeatRows = false)
        {
            SectionVariableValueProvider sectionVariableValueProvider = section.SectionVariableValueProvider;
            // GroupTreeExporter gets every row, including suppressed ones, and the blanking of
            // suppressed cell text is skipped for it.
            bool showAllColSpanGrouped = exporter is GroupTreeExporter;

            int rowCnt = 0;
            int execRowCnt = (showAllColSpanGrouped ? section.RowCnt : section.NonSuppressedRowCnt);
            int startRemoveIndex = -1;
            ReportCrossTab crossTab = null;
            if (section.HasCrossTab)
            {
                crossTab = this.report.CrossTabs.GetItem(section.CrossTabId);
                var controlCell = this.report.Cells.GetControlCellByCrossTabId(section.CrossTabId);
                if (crossTab != null && controlCell != null)
                {
                    // startRemoveIndex is the control cell's output row, counted without
                    // suppressed rows. Example: section starts at row 10, control cell at row 14,
                    // row 12 suppressed: 4 - 1 = 3.
                    startRemoveIndex = controlCell.Row - section.StartRowNum;

                    for (var i = section.StartRowNum; i < controlCell.Row; ++i)
                    {
                        if (this.report.Rows[i].SuppressFlag)
                        {
                            --startRemoveIndex;
                        }
                    }

                    // For cross-tab sections the row count covers only non-cross-tab cells on kept
                    // rows, row spans included. Example: start 10 and a cell at row 12 with
                    // RowSpan 2 give max 13, so 4 rows. With no such cells, max stays at start - 1
                    // and the count is 0.
                    int max = section.StartRowNum - 1;
                    foreach (Cell cell in section.Cells)
                    {
                        if (!cell.CrossTabFlag && !this.report.Rows.GetRow(cell.Row).SuppressFlag && max < (cell.Row + (cell.RowSpan - 1)))
                        {
                            max = cell.Row + (cell.RowSpan - 1);
                        }
                    }

                    execRowCnt = max - section.StartRowNum + 1;
                }
            }

            // addRowCount reserves extra trailing rows, such as the cross-tab header rows
            // requested by GetPageHeader.
            execRowCnt += addRowCount;
            this.CreateCells(cellCollection, execRowCnt, false);

            // For Excel output with one group per worksheet, each new group increments the group
            // number and marks the first cell of the main collection as a worksheet break.
            if (exporter is ExcelExporter && section.GroupsOnSeparateWorksheets && section.IsHeaderGroup)
            {
                section.CurrentGroupNum++;
                this.mainCellCollection.GroupBreakValue = section.CurrentGroupValue;
                this.mainCellCollection.GetCell(0, 0).WorksheetBreakFlag = true;
            }

            // A non-static detail section starts out unused and becomes used only when a kept row
            // yields non-blank text other than the suppression marker; an unused section is
            // emptied at the end.
            bool unUsedSection = (section.IsDetail && !section.IsStatic);
            IReadOnlyList<List<Cell>> reportCellsByRow = this.report.CellsByRow;
            for (int r = section.StartRowNum; r <= section.EndRowNum; ++r)
            {
                Row row = this.report.Rows[r];
                bool suppressRow = false;
                // When a group header is rendered for repetition (addRepeatRows false), its rows
                // without RepeatFlag are dropped, so only the repeat rows appear.
                if (section.IsHeaderGroup && !addRepeatRows && !row.RepeatFlag)
                {
                    suppressRow = true;
                }

                // Row-level properties go on column 0 of the output row. A page break on a
                // suppressed row is deferred through pageBreakNext to the next kept row.
                if (!row.SuppressFlag || showAllColSpanGrouped)
                {
                    this.SetRowProperties(cellCollection.GetCell(rowCnt, 0), row);
                }
                else if (row.PagebreakFlag)
                {
                    this.pageBreakNext = true;
                }

                foreach (Cell reportCell in reportCellsByRow[r])
                {
                    if (reportCell.CrossTabFlag)
                    {
                        continue;
                    }

                    bool isSuppress = false;
                    string cellText;
                    string cellValue;
                    // GridCellValue runs before CloneCell, so the cell type and formula data that
                    // RenderCellFormula sets on the report cell are copied into the execute cell.
                    this.GridCellValue(reportCell, sectionVariableValueProvider, showAllColSpanGrouped, out cellText, out cellValue, out isSuppress);

                    if (cellText.Trim().Length > 0 && !row.SuppressFlag && cellValue != "!sup!")
                    {
                        unUsedSection = false;
                    }

                    Cell executeCell = null;
                    // Cells on suppressed rows are still evaluated, which keeps the duplicate and
                    // category value caches current, but they are written to a detached cell.
                    if (!row.SuppressFlag || showAllColSpanGrouped)
                    {
                        executeCell = cellCollection.GetCell(rowCnt, reportCell.Col);
                    }
                    else
                    {
                        executeCell = new Cell(pageInfo);
                    }

                    executeCell.Text = cellText;
                    executeCell.Value = cellValue;
                    executeCell.ExecuteReportCell = reportCell;
                    executeCell.CloneCell(reportCell, true, false);

                    if (isSuppress && !showAllColSpanGrouped)
                    {
                        executeCell.Type = CellType.Text;
                    }
                    else
                    {
                        reportCell.Conditionals.Evaluate(sectionVariableValueProvider, executeCell, true);
                    }

                    bool hideColSpanCell = true;
                    // A cell whose spanned columns are all hidden gets blank text unless the
                    // export is HtmlLocal.
                    for (int col = reportCell.Col; col < reportCell.Col + reportCell.ColSpan; ++col)
                    {
                        if (!this.report.Columns[col].IsHidden)
                        {
                            hideColSpanCell = false;
                            break;
                        }
                    }

                    if ((cellValue == "!sup!" || (hideColSpanCell && this.execExportType != wrExportType.HtmlLocal)) && !showAllColSpanGrouped)
                    {
                        executeCell.Text = "";
                    }

                    executeCell.Id = reportCell.Id;
                    executeCell.ExecuteFormulaData = reportCell.ExecuteFormulaData;

                    // This second evaluation returns the row, section and page break decisions.
                    // The first call above runs only when the cell is not suppressed.
                    ReportCellConditionalCollection.EvaluateReturnData conditionalData = reportCell.Conditionals.Evaluate(sectionVariableValueProvider, executeCell, false);

                    if (conditionalData.SuppressRow)
                    {
                        suppressRow = true;
                    }

                    // Suppressing the section empties the collection and returns before the
                    // exporter is called, so nothing from this section is emitted.
                    if (conditionalData.SuppressSection)
                    {
                        this.CreateCells(cellCollection, 0, false);
                        return;
                    }

                    if (conditionalData.PageBreak && !section.IsPageHeader && !section.IsPageFooter)
                    {
                        this.SetPageBreak(cellCollection.GetCell(rowCnt, 0), row);
                    }

                    Widget widget = this.report.Widgets.GetById(reportCell.WidgetId);
                    // Widget cells carry data points instead of text. A chart that already has
                    // error text skips building, and a data-length mismatch stores a localized
                    // error on both the cell and the chart.
                    if (widget != null)
                    {
                        executeCell.Value = null;
                        executeCell.Text = null;

                        Chart myChart = widget as Chart;
                        if (myChart != null && !string.IsNullOrEmpty(myChart.ErrorText))
                        {
                            executeCell.WidgetExecutionDataErrorText = myChart.ErrorText;
                        }
                        else
                        {
                            try
                            {
                                executeCell.WidgetExecutionData = GetWidgetExecutionData(pageInfo, widget, reportCell, executeCell, sectionVariableValueProvider);
                            }
                            catch (WrWidgetNonUniformDataException)
                            {
                                executeCell.WidgetExecutionDataErrorText = this.pageInfo.LanguageDict.GetInfo(string.Format("{0}ErrorNonUniformData", widget.Name), false).Html;
                                if (myChart != null)
                                {
                                    myChart.ErrorText = executeCell.WidgetExecutionDataErrorText;
                                }
                            }
                        }

                        if (myChart != null)
                        {
                            myChart.LinkedReportExecuteIdx = reportCell.LinkedReportExecuteIdx;
                        }
                    }
                }

                // Repeat rows are captured after all their cells are filled, and before the
                // suppressed-row removal below.
                if (row.RepeatFlag && addRepeatRows)
                {
                    this.AddRowToRepeatingHeaders(row, cellCollection, section);
                }

                if (!row.SuppressFlag || showAllColSpanGrouped)
                {
                    // Removing the row and skipping ++rowCnt lets the next report row reuse the
                    // same output index.
                    if (suppressRow && !showAllColSpanGrouped)
                    {
                        cellCollection.RemoveRowAt(rowCnt);
                        continue;
                    }
                    else
                    {
                        // A break deferred from an earlier suppressed row lands on this first kept
                        // row.
                        if (this.pageBreakNext)
                        {
                            SetPageBreak(cellCollection.GetCell(rowCnt, 0), row);
                            this.pageBreakNext = false;
                        }

                        if (section.Type != Section.SectionType.PageHeader && section.Type != Section.SectionType.PageFooter)
                        {
                            this.hasFirstRowBeenWritten = true;
                        }
                    }

                    ++rowCnt;
                }

                // The collection is notified at the output index the suppressed row would have
                // taken.
                if (row.SuppressFlag)
                {
                    cellCollection.DecrementRowSpan(rowCnt);
                }
            }

            // An unused detail section is emptied row by row; otherwise the section's next shading
            // color fills cells in the shading column range that have no background of their own.
            if (unUsedSection && !showAllColSpanGrouped)
            {
                while (cellCollection.RowCnt > 0)
                {
                    cellCollection.RemoveRowAt(0);
                }
            }
            else if (cellCollection.RowCnt > 0)
            {
                Color shadingColor = section.NextShadingColor;
                for (int r = 0; r < cellCollection.RowCnt; ++r)
                {
                    for (int c = section.ShadingStartColIdx; c <= section.ShadingEndColIdx; ++c)
                    {
                        Cell cell = cellCollection.GetCell(r, c);
                        if (cell.BackgroundColor == Constants.NoColor)
                        {
                            cell.BackgroundColor = shadingColor;
                        }
                    }
                }
            }

            // The flag is raised only around FillCrossTab, which takes over the export for
            // cross-tab sections; GetPageHeader reads it if a page break happens during this call.
            if (crossTab != null)
            {
                this.writingCrossTab = true;
                this.executionSection.CrossTabExecute.FillCrossTab(crossTab, cellCollection, exporter, sectionVariableValueProvider, startRemoveIndex);
                this.writingCrossTab = false;
            }
            else
            {
                if (exporter != null)
                {
                    exporter.Process(cellCollection, section);
                }
            }
        }
        /// <summary>
        /// Copies height, collapse settings and the repeat flag onto the row's first execute cell,
        /// and applies the row's own page break.
        /// </summary>
        private void SetRowProperties(Cell executeRowCell, Row row)
        {
            executeRowCell.RowHeight = row.Height;
            executeRowCell.IsRowCollapsible = row.CollapseHeaderFlag;
            executeRowCell.CollapseLevelNum = row.CollapseLevelNum;
            executeRowCell.RepeatOnNewPage = row.RepeatFlag;

            if (row.PagebreakFlag)
            {
                this.SetPageBreak(executeRowCell, row);
            }
        }

        /// <summary>
        /// A cell takes at most one break. Breaks are ignored until a body row has been written,
        /// unless the setup allows early breaks. Each applied break advances the page number
        /// parameter, so later page number values see the new page.
        /// </summary>
        private void SetPageBreak(Cell executeRowCell, Row row)
        {
            if (!executeRowCell.PageBreakFlag)
            {
                if (this.hasFirstRowBeenWritten || this.pageInfo.SetupData.General.AllowEarlyPageBreak)
                {
                    executeRowCell.PageBreakFlag = true;
                    this.pageInfo.SetupData.Parameters.IncrementPageNumber(1);
                }
            }
        }

        /// <summary>
        /// Computes a report cell's raw value and display text. It runs formulas, records the
        /// category value, clears widget cells, blanks duplicates and formats the result. The
        /// isTopn flag, which receives showAllColSpanGrouped from WriteSectionCells, turns off
        /// suppression by marker or hidden columns.
        /// </summary>
        private void GridCellValue(Cell reportCell, SectionVariableValueProvider sectionVariableValueProvider, bool isTopn, out string text, out string value, out bool isSuppress)
        {
            isSuppress = false;
            reportCell.IsExecuteError = false;

            // Rtf and Pdf exports pass true when reading the execute text. Text starting with "="
            // or recognised as an Excel formula is evaluated instead of shown.
            value = reportCell.GetExecuteText(this.execExportType == wrExportType.Rtf || this.execExportType == wrExportType.Pdf);
            if (value.StartsWith("=") || Cell.IsExcelFormula(this.pageInfo, value))
            {
                value = this.RenderCellFormula(reportCell, sectionVariableValueProvider);
            }

            bool hideColSpanCell = true;
            for (int c = reportCell.Col; c < reportCell.Col + reportCell.ColSpan; ++c)
            {
                if (!this.report.Columns[c].IsHidden)
                {
                    hideColSpanCell = false;
                    break;
                }
            }
            if ((value == "!sup!" || (hideColSpanCell && execExportType != wrExportType.HtmlLocal)) && !isTopn)
            {
                isSuppress = true;
                if (!this.categorySuppressValueCollection.ContainsKey(reportCell.Id))
                {
                    this.categorySuppressValueCollection.Add(reportCell.Id, "");
                }
            }
            else
            {
                this.categorySuppressValueCollection[reportCell.Id] = reportCell.GetClientValue(value);
            }

            if (report.Widgets.GetById(reportCell.WidgetId) != null)
            {
                value = "";
            }

            // Duplicate suppression skips repeat rows. Example: successive values A, A, B show as
            // A, blank, B; a blanked value is not stored, so a third A after A would also blank.
            if (reportCell.SuppressDuplicatesFlag && !this.report.Rows.GetRow(reportCell.Row).RepeatFlag)
            {
                if (!this.presentationSuppressValueCollection.ContainsKey(reportCell.Id))
                {
                    this.presentationSuppressValueCollection.Add(reportCell.Id, value);
                }
                else
                {
                    string previousRowValue = this.presentationSuppressValueCollection[reportCell.Id].ToString();

                    if (value == previousRowValue)
                    {
                        value = "";
                        isSuppress = true;
                    }
                    else
                    {
                        this.presentationSuppressValueCollection[reportCell.Id] = value;
                    }
                }
            }

            if (reportCell.LinkedReportVariable != null)
            {
                reportCell.LinkedValueStr = reportCell.LinkedReportVariable.GetValueString(sectionVariableValueProvider, true);
            }

            // Text is formatted only for formattable cells; otherwise the raw value is returned as
            // the text.
            reportCell.SaveFormat();

            text = reportCell.IsFormattable ? reportCell.GetFormattedValue(value) : value;
        }

        /// <summary>
        /// Evaluates a cell's formula to display text. A hidden custom column yields an empty
        /// string without evaluation. An exception yields "ERROR: " plus its message, and a null
        /// result yields an empty string. Image, video, hyperlink and Excel formula results also
        /// set the report cell's Type, and all but images set its ExecuteFormulaData.
        /// </summary>
        private string RenderCellFormula(Cell reportCell, ICellVariableValueProvider valueProvider)
        {
            object localData = null;
            try
            {
                if (reportCell.IsCustomColumn && !reportCell.IsVisible)
                {
                    localData = null;
                }
                else
                {
                    localData = reportCell.Formula.Evaluate(valueProvider, true, reportCell.IsCustomColumn);
                }
            }
            catch (Exception ex)
            {
                return string.Format("ERROR: {0}", ex.Message);
            }

            if (localData == null)
            {
                return "";
            }

            Type formulaReturnType = localData.GetType();

            if (formulaReturnType == typeof(UdfLoadImageData))
            {
                UdfLoadImageData imageData = (UdfLoadImageData)localData;
                try
                {
                    CellType cType;
                    // An image that cannot be turned into a string shows the exception message as
                    // plain text.
                    localData = Utilities.GetImageString(pageInfo, imageData, out cType);
                    reportCell.Type = cType;
                }
                catch (Exception ex)
                {
                    localData = ex.Message;
                    reportCell.Type = CellType.Text;
                }
            }
            else if (formulaReturnType == typeof(UdfLoadVideoData))
            {
                UdfLoadVideoData videoData = (UdfLoadVideoData)localData;
                localData = videoData.VideoTag;
                reportCell.ExecuteFormulaData = videoData;
                reportCell.Type = CellType.Video;
            }
            else if (formulaReturnType == typeof(UdfHyperlinkData))
            {
                UdfHyperlinkData hyperlinkData = (UdfHyperlinkData)localData;
                // A hyperlink wrapping an image yields its URL; otherwise it yields its display
                // text.
                if (hyperlinkData.imageData != null)
                {
                    localData = hyperlinkData.Url;
                }
                else
                {
                    localData = hyperlinkData.DisplayText;
                }

                reportCell.ExecuteFormulaData = hyperlinkData;
                reportCell.Type = CellType.Hyperlink;
            }
            else if (formulaReturnType == typeof(UdfExcelFormula))
            {
                UdfExcelFormula formulaData = (UdfExcelFormula)localData;
                localData = formulaData.FormulaText;
                reportCell.ExecuteFormulaData = formulaData;
                reportCell.Type = CellType.ExcelFormula;
            }

            return localData.ToString();
        }

        /// <summary>
        /// Finds the repeating entry for this section by SectionIdx, appending a new empty one with
        /// the same column count if none exists. It then stores the row at its offset within the
        /// section. Example: section starting at row 20, row 22 goes to position 2.
        /// </summary>
        private void AddRowToRepeatingHeaders(Row row, ExecuteCellCollection cellCollection, Section section)
        {
            int idx;
            for (idx = 0; idx <= this.repeatingHeaders.Count; ++idx)
            {
                if (idx == this.repeatingHeaders.Count)
                {
                    var cellCollectionClone = new ExecuteCellCollection(this.pageInfo);
                    cellCollectionClone.SetDimensions(0, cellCollection.ColCnt);
                    this.repeatingHeaders.Add(new RepeatingCells() { Collection = cellCollectionClone, Section = section });
                    break;
                }

                if (this.repeatingHeaders[idx].Section.SectionIdx == section.SectionIdx)
                {
                    break;
                }
            }

            this.repeatingHeaders[idx].Collection.SetRow(row, row.Index - section.StartRowNum);
        }

        public class ExportColumnWidthCollection : List<ExportColumnWidth>
        {
            public int TotalWidth
            {
                get
                {
                    int totalWidth = 0;
                    foreach (var colWidth in this)
                    {
                        totalWidth += colWidth.Width;
                    }

                    return totalWidth;
                }
            }

            public int TotalAdjustedWidth
            {
                get
                {
                    int totalWidth = 0;
                    foreach (var colWidth in this)
                    {
                        totalWidth += colWidth.AdjustedWidth;
                    }

                    return totalWidth;
                }
            }

            /// <summary>
            /// Adds the adjusted widths of colSpan columns starting at colIdx to a base of 2.
            /// Example: widths 50, 60 and 70 give 182.
            /// </summary>
            public int GetColSpanAdjustedWidth(int colIdx, int colSpan)
            {
                int colWidth = 2; // fudge factor...

                for (int i = 0; i < colSpan; ++i)
                {
                    colWidth += this[colIdx + i].AdjustedWidth;
                }

                return colWidth;
            }
        }

        public class ExportColumnWidth
        {
            private int width;
            /// <summary>
            /// -1 means no adjusted width has been set; AdjustedWidth then falls back to Width, and
            /// assigning -1 restores that fallback.
            /// </summary>
            private int adjustedWidth = -1;

            public ExportColumnWidth(int width)
            {
                this.width = width;
            }

            public int Width
            {
                get
                {
                    return this.width;
                }
                set
                {
                    this.width = value;
                }
            }

            public int AdjustedWidth
            {
                get
                {
                    if (this.adjustedWidth == -1)
                    {
                        return this.width;
                    }

                    return this.adjustedWidth;
                }
                set
                {
                    this.adjustedWidth = value;
                }
            }
        }

        /// <summary>
        /// A value type whose two fields are references, so copying an entry still shares the same
        /// collection and section objects.
        /// </summary>
        public struct RepeatingCells
        {
            public ExecuteCellCollection Collection;
            public Section Section;
        }
    }
}
