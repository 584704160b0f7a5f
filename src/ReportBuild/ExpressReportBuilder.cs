/*
 * Builds and edits a simple tabular report layout by adding rows, columns and cells directly to
 * the report's row, column and cell collections. Rows are classified by section type, and
 * RecalculateRowIndexes caches where each section lies; every row insertion here goes through
 * AddRow or InsertRowAt, which recompute those indexes so later cell placement uses current
 * positions. The aggMethods list holds one aggregate method for each data column, in column order,
 * and decides what goes into group and report total cells. Group headers are inserted just above
 * the Detail row and group footers just below it, so each newly added group nests inside the
 * earlier ones.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVo.Api.ReportBuild
{
    public class ExpressReportBuilder : ReportBuilder
    {
        /// <summary>
        /// The builder edits these collections in place.
        /// </summary>
        private ReportCellCollection cells;
        private ReportRowCollection rows;
        private ReportColumnCollection columns;


        //
        // Cell infos
        //
        private int reportGroupHeaderStartIndex = -1;
        /// <summary>
        /// Row indexes cached by RecalculateRowIndexes, where -1 means the section is absent. For
        /// Header, Footer and Page Footer the index is the first such row. Individual group rows
        /// are then addressed as this start plus their position among rows of the same type, which
        /// assumes those rows sit together.
        /// </summary>
        private int reportGroupTotalStartIndex = -1;

        /// <summary>
        /// The Report Footer row; if there are several, the last one found is kept.
        /// </summary>
        private int reportGrandTotalIndex = -1;
        private int reportPageFooterStartIndex = -1;

        /// <summary>
        /// The column-header row, which is the last Page Header or Report Header row. After
        /// AddPageHeader it is the row below the two title rows.
        /// </summary>
        private int reportDataHeaderIndex = -1;
        /// <summary>
        /// The Detail row; data cells and the aggregate arguments are read from here.
        /// </summary>
        private int reportDataBodyIndex = -1;

        /// <summary>
        /// One entry per data column, indexed like columns. Initialize fills it for existing
        /// layouts and AddDataColumn appends to it. None means that column's total cells hold blank
        /// text instead of a formula.
        /// </summary>
        private List<CellAggFunction.AggMethod> aggMethods = new List<CellAggFunction.AggMethod>();
        /// <summary>
        /// Group break names without duplicates; GroupNames hands out a copy in no set order.
        /// </summary>
        private HashSet<string> groupNames = new HashSet<string>();

        public ExpressReportBuilder(PageInfo pageInfo)
            : base(pageInfo)
        {
            // Works on the report's own row, column and cell collections.
            Initialize(pageInfo.Report.Cells, pageInfo.Report.Rows, pageInfo.Report.Columns);
        }
        public ExpressReportBuilder(PageInfo pageInfo, ReportCellCollection cells, ReportRowCollection rows, ReportColumnCollection columns)
            : base(pageInfo)
        {
            Initialize(cells, rows, columns);
        }
        private void Initialize(ReportCellCollection cells, ReportRowCollection rows, ReportColumnCollection columns)
        {
            this.cells = cells;
            this.rows = rows;
            this.columns = columns;

            // A layout with no rows gets a minimal shape: a column-header row and a Detail row. In
            // ETL designer mode the first row is labelled Report Header instead of Page Header;
            // both are treated as the column-header row.
            if (rows.Count == 0)
            {
                if (PageInfo.SetupData.ReportDesignerMode == wrReportDesignerMode.Etl)
                {
                    AddRow("Report Header");
                }
                else
                {
                    AddRow("Page Header");
                }
                AddRow("Detail");
            }
            else
            {
                // Indexes must be known before group rows and total cells can be located below.
                this.RecalculateRowIndexes();

                // Names come from both header and footer rows, so a group that has only a total
                // row is still recorded.
                if (this.HasAnyGroupHeader || this.HasAnyGroupTotal)
                {
                    foreach (Row groupHeaderRow in this.GroupHeaderRows)
                    {
                        if (!this.groupNames.Contains(groupHeaderRow.GroupBreakName))
                        {
                            this.groupNames.Add(groupHeaderRow.GroupBreakName);
                        }
                    }

                    foreach (Row groupTotalRow in this.GroupTotalRows)
                    {
                        if (!this.groupNames.Contains(groupTotalRow.GroupBreakName))
                        {
                            this.groupNames.Add(groupTotalRow.GroupBreakName);
                        }
                    }
                }

                // Initialize aggMethods
                if (this.HasAnyGroupTotal || this.HasReportTotal)
                {
                    // Each column's method is read from one total row: the report total if there
                    // is one, otherwise the first group footer row. Other total rows are not
                    // consulted.
                    int totalRow = this.HasReportTotal ? this.reportGrandTotalIndex : this.reportGroupTotalStartIndex;

                    for (int col = 0; col < this.NumDataColumns; col++)
                    {
                        Cell dataCell = this.cells.GetCell(this.reportDataBodyIndex, col);
                        Cell totalCell = this.cells.GetCell(totalRow, col);

                        // A missing data or total cell yields None, which keeps aggMethods at
                        // exactly one entry per column.
                        if (dataCell == null || totalCell == null)
                        {
                            this.aggMethods.Add(CellAggFunction.AggMethod.None);
                        }
                        else
                        {
                            // Converts the data cell text into the same argument form that
                            // AddAggregateCell writes into a total formula: "Amount" becomes
                            // "{Amount}" and "=Price*Qty" becomes "Price*Qty". That form and the
                            // total cell's text are then used to derive the method.
                            string formulaOnlyDataVar = dataCell.Text;
                            if (formulaOnlyDataVar.StartsWith("="))
                            {
                                formulaOnlyDataVar = formulaOnlyDataVar.Substring(1);
                            }
                            else
                            {
                                formulaOnlyDataVar = "{" + formulaOnlyDataVar + "}";
                            }
                            this.aggMethods.Add(
                                CellAggFunctionCollectionBuilder.GetMethodFromTextAndVerifyAgg(
                                    totalCell.Text, 
                                    formulaOnlyDataVar,
                                    PageInfo));
                        }
                    }
                }
                else
                {
                    // With no total rows at all, every column is None.
                    for (int col = 0; col < this.NumDataColumns; col++)
                    {
                        this.aggMethods.Add(CellAggFunction.AggMethod.None);
                    }
                }
            }
        }
        /// <summary>
        /// Rescans all rows from scratch. The column-header, Detail and Report Footer indexes keep
        /// the last matching row. Header, Footer and Page Footer keep the first. For example, rows
        /// Page Header, Page Header, Page Header, Header, Detail, Footer, Page Footer give column
        /// header 2, group header start 3, Detail 4, group total start 5, grand total -1 and page
        /// footer 6.
        /// </summary>
        private void RecalculateRowIndexes()
        {
            // Reset first so a section that no longer exists reads as -1.
            this.reportDataHeaderIndex = -1;
            this.reportDataBodyIndex = -1;

            this.reportGroupHeaderStartIndex = -1;
            this.reportGroupTotalStartIndex = -1;

            this.reportGrandTotalIndex = -1;
            this.reportPageFooterStartIndex = -1;

            for (int rowIdx = 0; rowIdx < this.rows.Count; rowIdx++)
            {
                // Alias for symmetry.
                const string reportHeaderSectionType = "Page Header";

                string sectionType = this.rows[rowIdx].SectionType;
                // Section types not listed below leave every index unchanged.
                switch (sectionType)
                {
                    case reportHeaderSectionType: // Page Header and Report Header are the same thing
                    case "Report Header":
                        this.reportDataHeaderIndex = rowIdx;
                        break;

                    case "Header":
                        if (this.reportGroupHeaderStartIndex == -1)
                        {
                            this.reportGroupHeaderStartIndex = rowIdx;
                        }
                        break;

                    case "Detail":
                        this.reportDataBodyIndex = rowIdx;
                        break;

                    case "Footer":
                        if (this.reportGroupTotalStartIndex == -1)
                        {
                            this.reportGroupTotalStartIndex = rowIdx;
                        }
                        break;

                    case "Report Footer":
                        this.reportGrandTotalIndex = rowIdx;
                        break;

                    case "Page Footer":
                        if (this.reportPageFooterStartIndex == -1)
                        {
                            this.reportPageFooterStartIndex = rowIdx;
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        protected override bool IsValidReport
        {
            get { return true; }
        }

        /// <summary>
        /// Runs the report's own validation when a report is attached, then rescans the rows so the
        /// cached indexes match the rows as they stand afterwards.
        /// </summary>
        public void Validate(bool removeAllStaleData)
        {
            if (this.PageInfo.Report != null)
            {
                this.PageInfo.Report.Validate(removeAllStaleData);
            }
            this.RecalculateRowIndexes();
        }

        public int NumDataColumns
        {
            get { return this.columns.Count; }
        }
        public bool HasPageHeader
        {
            get { return this.PageHeaderRow != null; }
        }
        public bool HasPageFooter
        {
            get { return this.PageFooterRow != null; }
        }
        /// <summary>
        /// True when a Report Footer row was found by the last rescan.
        /// </summary>
        public bool HasReportTotal
        {
            get { return this.ReportTotalRow != null; }
        }
        private bool HasAnyGroupHeader
        {
            get { return this.GroupHeaderRows.Count > 0; }
        }
        private bool HasAnyGroupTotal
        {
            get { return this.GroupTotalRows.Count > 0; }
        }
        /// <summary>
        /// Returns a new list, so changes to it do not affect the builder.
        /// </summary>
        public List<string> GroupNames
        {
            get { return this.groupNames.ToList(); }
        }
        /// <summary>
        /// The title counts as left when its cell starts in column 0.
        /// </summary>
        public bool IsPageHeaderTitleLeft
        {
            get
            {
                Cell titleCell = this.PageHeaderTitleCell;
                if (titleCell != null && titleCell.Col == 0)
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsPageHeaderImageLeft
        {
            get
            {
                Cell imageCell = this.PageHeaderImageCell;
                if (imageCell != null && imageCell.Col == 0)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Scans row 0 from left to right and returns the first cell that is neither an embedded
        /// nor a temporary image; columns without a cell are skipped. Returns null when there is no
        /// page header.
        /// </summary>
        public Cell PageHeaderTitleCell
        {
            get
            {
                if (!this.HasPageHeader)
                {
                    return null;
                }
                for (int colIdx = 0; colIdx < this.columns.Count; colIdx++)
                {
                    Cell titleCell = this.cells.GetCell(0, colIdx);
                    if (titleCell != null && titleCell.Type != CellType.EmbeddedImage && titleCell.Type != CellType.TempImage)
                    {
                        return titleCell;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Same scan of row 0 as the title lookup, but returns the first image cell instead.
        /// </summary>
        public Cell PageHeaderImageCell
        {
            get
            {
                if (!this.HasPageHeader)
                {
                    return null;
                }
                for (int colIdx = 0; colIdx < this.columns.Count; colIdx++)
                {
                    Cell imageCell = this.cells.GetCell(0, colIdx);
                    if (imageCell != null && (imageCell.Type == CellType.EmbeddedImage || imageCell.Type == CellType.TempImage))
                    {
                        return imageCell;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// The separator is the single cell at row 1, column 0 that AddPageHeader stretches across
        /// all columns.
        /// </summary>
        public Cell PageHeaderSeparatorCell
        {
            get
            {
                if (!this.HasPageHeader)
                {
                    return null;
                }
                return this.cells.GetCell(1, 0);
            }
        }
        public bool IsPageFooterNumberLeft
        {
            get
            {
                Cell numberCell = this.PageFooterNumberCell;
                if (numberCell != null && numberCell.Col == 0)
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsPageFooterImageLeft
        {
            get
            {
                Cell imageCell = this.PageFooterImageCell;
                if (imageCell != null && imageCell.Col == 0)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Scans the page footer row for the first non-image cell, which is where AddPageFooter
        /// puts the page-number formula.
        /// </summary>
        public Cell PageFooterNumberCell
        {
            get
            {
                if (!this.HasPageFooter)
                {
                    return null;
                }
                for (int colIdx = 0; colIdx < this.columns.Count; colIdx++)
                {
                    Cell numberCell = this.cells.GetCell(this.reportPageFooterStartIndex, colIdx);
                    if (numberCell != null && numberCell.Type != CellType.EmbeddedImage && numberCell.Type != CellType.TempImage)
                    {
                        return numberCell;
                    }
                }
                return null;
            }
        }
        public Cell PageFooterImageCell
        {
            get
            {
                if (!this.HasPageFooter)
                {
                    return null;
                }
                for (int colIdx = 0; colIdx < this.columns.Count; colIdx++)
                {
                    Cell imageCell = this.cells.GetCell(this.reportPageFooterStartIndex, colIdx);
                    if (imageCell != null && (imageCell.Type == CellType.EmbeddedImage || imageCell.Type == CellType.TempImage))
                    {
                        return imageCell;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// The getter returns the Detail row's live list, so edits to it change the row; with no
        /// Detail row it returns a new empty list. The setter appends each color to the existing
        /// list instead of replacing it, and it needs a Detail row.
        /// </summary>
        public List<string> ShadingPattern
        {
            get
            {
                if (this.DataRow != null)
                {
                    return this.DataRow.ShadingColors;
                }
                return new List<string>();
            }
            set
            {
                foreach (string color in value)
                {
                    this.DataRow.ShadingColors.Add(color);
                }
            }
        }
        /// <summary>
        /// Reads as false when there is no Detail row; the setter needs one to exist.
        /// </summary>
        public bool SuppressDetailRow
        {
            get { return this.DataRow != null && this.DataRow.SuppressFlag; }
            set { this.DataRow.SuppressFlag = value; }
        }
        public int GetColumnWidth(int dataIndex)
        {
            return this.columns[dataIndex].Width;
        }
        public Cell GetDataHeaderCell(int dataIndex)
        {
            return this.cells.GetCell(this.reportDataHeaderIndex, dataIndex);
        }
        public void SetColumnInfo(int index, string label, string sortBy)
        {
            this.columns[index].Label = label;
            this.columns[index].SortBy = sortBy;
        }
        public Cell GetDataCell(int dataIndex)
        {
            return this.cells.GetCell(this.reportDataBodyIndex, dataIndex);
        }
        /// <summary>
        /// dataIndex follows column order, matching the entries in aggMethods.
        /// </summary>
        public CellAggFunction.AggMethod GetAggregateMethod(int dataIndex)
        {
            return this.aggMethods[dataIndex];
        }
        /// <summary>
        /// Finds the column-0 cell of one of this group's header rows whose text is blank, which is
        /// the spacer row AddGroup creates above the header. A matching row with text is passed
        /// over. A matching row with no cell gets a new blank cell spanning all columns, which is
        /// added and returned. Because of this, HasGroupSpace can add a cell as a side effect.
        /// </summary>
        public Cell GetGroupSpaceCell(string groupName)
        {
            List<Row> groupHeaderRows = this.GroupHeaderRows;
            for (int idx = 0; idx < groupHeaderRows.Count; idx++)
            {
                if (groupHeaderRows[idx].GroupBreakName == groupName)
                {
                    Cell grpCell = this.cells.GetCell(this.reportGroupHeaderStartIndex + idx, 0);
                    if (grpCell != null && string.IsNullOrWhiteSpace(grpCell.Text))
                    {
                        return grpCell;
                    }
                    else if (grpCell == null)
                    {
                        grpCell = 
                            new Cell(this.PageInfo)
                            {
                                Row = this.reportGroupHeaderStartIndex + idx,
                                Col = 0,
                                ColSpan = this.NumDataColumns,
                                Text = "",
                            };
                        grpCell.SetType();
                        this.cells.Add(grpCell);
                        return grpCell;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first of this group's header rows whose column-0 cell has text, so the blank
        /// spacer row never qualifies.
        /// </summary>
        public Cell GetGroupHeaderCell(string groupName)
        {
            List<Row> groupHeaderRows = this.GroupHeaderRows;
            for (int idx = 0; idx < groupHeaderRows.Count; idx++)
            {
                if (groupHeaderRows[idx].GroupBreakName == groupName)
                {
                    Cell grpCell = this.cells.GetCell(this.reportGroupHeaderStartIndex + idx, 0);
                    if (grpCell != null && !string.IsNullOrWhiteSpace(grpCell.Text))
                    {
                        return grpCell;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Uses the first footer row with this group name, addressed as the first Footer index plus
        /// its position among footer rows.
        /// </summary>
        public Cell GetGroupTotalCell(string groupName, int dataIndex)
        {
            List<Row> groupTotalRows = this.GroupTotalRows;
            for (int idx = 0; idx < groupTotalRows.Count; idx++)
            {
                if (groupTotalRows[idx].GroupBreakName == groupName)
                {
                    return this.cells.GetCell(this.reportGroupTotalStartIndex + idx, dataIndex);
                }
            }
            return null;
        }
        /// <summary>
        /// Null when there is no Report Footer row.
        /// </summary>
        public Cell GetReportTotalCell(int dataIndex)
        {
            if (this.HasReportTotal)
            {
                return this.cells.GetCell(this.reportGrandTotalIndex, dataIndex);
            }
            return null;
        }
        public bool HasGroupSpace(string groupName)
        {
            return this.GetGroupSpaceCell(groupName) != null;
        }
        public bool HasGroupHeader(string groupName)
        {
            return this.GetGroupHeaderCell(groupName) != null;
        }
        /// <summary>
        /// Checks only that a footer row carries this name; its cells are not examined.
        /// </summary>
        public bool HasGroupTotal(string groupName)
        {
            List<Row> groupTotalRows = this.GroupTotalRows;
            for (int idx = 0; idx < groupTotalRows.Count; idx++)
            {
                if (groupTotalRows[idx].GroupBreakName == groupName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts two rows at the top. Row 0 holds the title and image, row 1 the separator, and the
        /// old first row shifts to index 2, where it stays the column-header row. Title and image
        /// sit on opposite sides. With 6 columns, a left-side title with titleColSpan 4 starts at
        /// column 0, and an image with imageColSpan 2 starts at 6 - 2 = 4. A second call returns
        /// early.
        /// </summary>
        public void AddPageHeader(bool hasTitle, bool hasImage, bool isTitleLeft, int titleColSpan, int imageColSpan, string imageText)
        {
            if (this.HasPageHeader)
            {
                return;
            }
            this.InsertRowAt(0, "Page Header");
            this.InsertRowAt(0, "Page Header");
            if (hasTitle)
            {
                Cell titleCell = 
                    new Cell(this.PageInfo)
                    {
                        Row = 0,
                        Col = isTitleLeft ? 0 : this.columns.Count - titleColSpan,
                        ColSpan = titleColSpan,
                        Type = CellType.Text,
                    };
                this.cells.Add(titleCell);
            }
            if (hasImage)
            {
                Cell imageCell = 
                    new Cell(this.PageInfo)
                    {
                        Text = imageText,
                        Row = 0,
                        Col = !isTitleLeft ? 0 : this.columns.Count - imageColSpan,
                        ColSpan = imageColSpan
                    };
                imageCell.SetType();
                this.cells.Add(imageCell);
            }
            // The separator row gets a cell only when a title or image was placed.
            if ((hasTitle || hasImage))
            {
                Cell separatorCell = 
                    new Cell(this.PageInfo)
                    {
                        Row = 1,
                        Col = 0,
                        ColSpan = this.columns.Count
                    };
                separatorCell.SetType();
                this.cells.Add(separatorCell);
            }
        }
        public void AddPageFooter(bool hasNumber, bool hasImage, bool isNumberLeft, int numberColSpan, int imageColSpan, string imageText)
        {
            if (this.HasPageFooter)
            {
                return;
            }
            this.AddRow("Page Footer");
            if (hasNumber)
            {
                Cell numberCell = 
                    new Cell(this.PageInfo)
                    {
                        Row = this.reportPageFooterStartIndex,
                        Col = isNumberLeft ? 0 : this.columns.Count - numberColSpan,
                        ColSpan = numberColSpan,
                        Text = "=@pageNumber@",
                        Type = CellType.Text,
                    };
                this.cells.Add(numberCell);
            }
            if (hasImage)
            {
                Cell imageCell = 
                    new Cell(this.PageInfo)
                    {
                        Text = imageText,
                        Row = this.reportPageFooterStartIndex,
                        Col = !isNumberLeft ? 0 : this.columns.Count - imageColSpan,
                        ColSpan = imageColSpan
                    };
                imageCell.SetType();
                this.cells.Add(imageCell);
            }
        }
        /// <summary>
        /// Inserts a Report Footer above the page footer when there is one, otherwise at the end.
        /// It then fills one total cell for each data column according to aggMethods. Every
        /// aggregated column needs a cell in the Detail row, because that cell's text becomes the
        /// aggregate argument.
        /// </summary>
        public void AddReportTotal()
        {
            if (this.HasPageFooter)
            {
                this.InsertRowAt(this.reportPageFooterStartIndex, "Report Footer");
            }
            else
            {
                this.AddRow("Report Footer");
            }

            // reportGrandTotalIndex is read here after the insert, which has already refreshed it.
            for (int col = 0; col < this.NumDataColumns; col++)
            {
                if (this.aggMethods[col] != CellAggFunction.AggMethod.None)
                {
                    // Prepopulate with the data variable being aggregated.
                    this.AddAggregateCell(
                        this.reportGrandTotalIndex, col, this.cells.GetCell(this.reportDataBodyIndex, col).Text, this.aggMethods[col]);
                }
                else
                {
                    // Prepopulate with an empty string
                    this.AddCustomTotalCell(this.reportGrandTotalIndex, col);
                }
            }
        }
        /// <summary>
        /// Appends a column and returns its index. It keeps aggMethods, the column-header row, the
        /// Detail row, each group footer and the report total in step, so every one of those rows
        /// gets a cell for the new column. Cell columns are computed as column count minus one,
        /// read after the column is added.
        /// </summary>
        public int AddDataColumn(int width, string header, string datafield, CellAggFunction.AggMethod aggMethod)
        {
            // Columns, Metadata
            Column column = new Column(this.PageInfo)
            {
                Width = width
            };
            this.columns.Add(column);
            this.aggMethods.Add(aggMethod);
            // ETL metadata is attached only when a non-empty suggested type comes back for the
            // data field.
            if (PageInfo.SetupData.ReportDesignerMode == wrReportDesignerMode.Etl)
            {
                string suggestedDataType = ReportObject.GetSuggestedETLDataType(this.PageInfo, datafield);
                if (!string.IsNullOrEmpty(suggestedDataType))
                {
                    column.EtlMetadata = new ColumnEtlMetadata(suggestedDataType);
                }
            }

            // Header
            Cell headerCell = 
                new Cell(this.PageInfo)
                {
                    Row = this.reportDataHeaderIndex,
                    Col = this.columns.Count - 1,
                    Text = header,
                    Type = CellType.Text,
                };
            this.cells.Add(headerCell);

            // Data
            Cell dataCell = 
                new Cell(this.PageInfo)
                {
                    Row = this.reportDataBodyIndex,
                    Col = this.columns.Count - 1,
                    Text = datafield
                };
            dataCell.SetType();
            this.cells.Add(dataCell);

            // Group And Grand Total
            if (aggMethod != CellAggFunction.AggMethod.None)
            {
                // Group Total
                List<Row> grpTotalRows = this.GroupTotalRows;
                // Group footer rows are addressed as the first Footer index plus their position
                // among footer rows.
                for (int idx = 0; idx < grpTotalRows.Count; idx++)
                {
                    this.AddAggregateCell(
                        this.reportGroupTotalStartIndex + idx,
                        this.columns.Count - 1,
                        datafield,
                        aggMethod);

                }
                // Grand Total
                if (this.HasReportTotal)
                {
                    this.AddAggregateCell(
                        this.reportGrandTotalIndex,
                        this.columns.Count - 1,
                        datafield, 
                        aggMethod);
                }
            }
            else
            {
                // Group Total
                List<Row> grpTotalRows = this.GroupTotalRows;
                for (int idx = 0; idx < grpTotalRows.Count; idx++)
                {
                    this.AddCustomTotalCell(this.reportGroupTotalStartIndex + idx, this.columns.Count - 1);
                }
                // Grand Total
                if (this.HasReportTotal)
                {
                    this.AddCustomTotalCell(this.reportGrandTotalIndex, this.columns.Count - 1);
                }
            }

            // Space Out any taller headers
            List<Row> grpHdrRows = this.GroupHeaderRows;
            // Each group header row's column-0 cell spans all columns, so its span grows by one.
            // This expects every group header row to have a cell in column 0, as AddGroup and
            // GetGroupSpaceCell create.
            for (int idx = 0; idx < grpHdrRows.Count; idx++)
            {
                this.cells.GetCell(this.reportGroupHeaderStartIndex + idx, 0).ColSpan++;
            }

            return this.columns.Count - 1;
        }
        /// <summary>
        /// Adds a group as up to three rows around Detail. The spacer and header rows are each
        /// inserted at the Detail index, which pushes Detail down, so the spacer ends up above the
        /// header; the total row goes directly below Detail. Starting from Page Header, Detail,
        /// setting hasSpace and hasHeader gives Page Header, Header (spacer), Header (data),
        /// Detail, and hasTotal adds a Footer at index 4. A later group's rows land nearer to
        /// Detail.
        /// </summary>
        public void AddGroup(string groupName, bool hasHeader, bool hasSpace, string headerData, bool hasTotal)
        {
            // A repeated name is not stored twice, but its rows are still added.
            this.groupNames.Add(groupName);

            // Space before header
            if (hasSpace)
            {
                int rowIndex = this.reportDataBodyIndex;
                // GroupBreakName links the row to the group for the name-based lookups.
                this.InsertRowAt(rowIndex, "Header").GroupBreakName = groupName;
                Cell grpCell = 
                    new Cell(this.PageInfo)
                    {
                        Row = rowIndex,
                        Col = 0,
                        ColSpan = this.NumDataColumns,
                        Text = ""
                    };
                grpCell.SetType();
                this.cells.Add(grpCell);
            }

            // Header Data
            if (hasHeader)
            {
                int rowIndex = this.reportDataBodyIndex;
                this.InsertRowAt(rowIndex, "Header").GroupBreakName = groupName;
                Cell grpCell = 
                    new Cell(this.PageInfo)
                    {
                        Row = rowIndex,
                        Col = 0,
                        ColSpan = this.NumDataColumns,
                        Text = headerData,
                    };
                grpCell.SetType();
                this.cells.Add(grpCell);
            }

            // Total
            if (hasTotal)
            {
                // Computed before the insert, so the footer lands directly below Detail.
                int rowIndex = this.reportDataBodyIndex + 1;
                this.InsertRowAt(rowIndex, "Footer").GroupBreakName = groupName;

                // Each column gets a total cell, either an aggregate formula or blank text,
                // according to aggMethods.
                for (int col = 0; col < this.NumDataColumns; col++)
                {
                    if (this.aggMethods[col] != CellAggFunction.AggMethod.None)
                    {
                        // Prepopulate with the data variable being aggregated.
                        this.AddAggregateCell(rowIndex,
                            col, this.cells.GetCell(this.reportDataBodyIndex, col).Text, this.aggMethods[col]);
                    }
                    else
                    {
                        // Prepopulate with an empty string
                        this.AddCustomTotalCell(rowIndex, col);
                    }
                }
            }
        }

        /// <summary>
        /// Null when there is no Detail row.
        /// </summary>
        private Row DataRow
        {
            get
            {
                if (this.reportDataBodyIndex != -1)
                {
                    return this.rows[this.reportDataBodyIndex];
                }
                return null;
            }
        }
        /// <summary>
        /// A page header exists when the second row is a Page Header; the first row is then
        /// returned as the title row. Without a page header the second row is Detail or another
        /// section. This needs at least two rows to exist.
        /// </summary>
        private Row PageHeaderRow
        {
            get
            {
                if (this.rows[1].SectionType == "Page Header")
                {
                    return this.rows[0];
                }
                return null;
            }
        }
        /// <summary>
        /// Null when there is no Page Footer row.
        /// </summary>
        private Row PageFooterRow
        {
            get
            {
                if (this.reportPageFooterStartIndex != -1)
                {
                    return this.rows[this.reportPageFooterStartIndex];
                }
                return null;
            }
        }
        /// <summary>
        /// Null when there is no Report Footer row.
        /// </summary>
        private Row ReportTotalRow
        {
            get
            {
                if (this.reportGrandTotalIndex != -1)
                {
                    return this.rows[this.reportGrandTotalIndex];
                }
                return null;
            }
        }
        /// <summary>
        /// Built fresh on each call, in row order. A row's position in this list is turned into a
        /// row index by adding the section's start index.
        /// </summary>
        private List<Row> GroupHeaderRows
        {
            get
            {
                List<Row> groupHeaderRows = new List<Row>();
                foreach (Row row in this.rows)
                {
                    if (row.SectionType == "Header")
                    {
                        groupHeaderRows.Add(row);
                    }
                }
                return groupHeaderRows;
            }
        }
        private List<Row> GroupTotalRows
        {
            get
            {
                List<Row> groupTotalRows = new List<Row>();
                foreach (Row r in this.rows)
                {
                    if (r.SectionType == "Footer")
                    {
                        groupTotalRows.Add(r);
                    }
                }
                return groupTotalRows;
            }
        }

        //
        // Relay Builders
        //
        private Row AddRow(string sectionType)
        {
            // Each row addition refreshes the cached indexes, so callers can use them right after
            // the call.
            Row row = new Row(this.PageInfo) { SectionType = sectionType };
            this.rows.Add(row);
            this.RecalculateRowIndexes();
            return row;
        }
        private Row InsertRowAt(int position, string sectionType)
        {
            // Rows at and after position shift down one, and the indexes are recomputed to match.
            Row row = new Row(this.PageInfo) { SectionType = sectionType };
            this.rows.Insert(position, row);
            this.RecalculateRowIndexes();
            return row;
        }
        /// <summary>
        /// Blank text cell used for columns whose method is None.
        /// </summary>
        private void AddCustomTotalCell(int rowIdx, int colIdx)
        {
            Cell totaltCell =
                new Cell(this.PageInfo)
                {
                    Row = rowIdx,
                    Col = colIdx,
                    Text = "",
                    Type = CellType.Text // Default for unparseable text.
                };
            this.cells.Add(totaltCell);
        }
        /// <summary>
        /// Writes a total formula. The data text loses a leading = or is wrapped in braces, and the
        /// result is passed to the function for the method. Sum on Amount gives =aggsum({Amount}),
        /// and Average on =Price*Qty gives =aggavg(Price*Qty). None, or any method not listed,
        /// throws, so callers check for None first.
        /// </summary>
        private void AddAggregateCell(int rowIdx, int colIdx, string dataToAgg, CellAggFunction.AggMethod aggMethod)
        {
            Cell totalCell =
                new Cell(this.PageInfo)
                {
                    Row = rowIdx,
                    Col = colIdx
                };
            string aggFunctionName = null;
            if (dataToAgg.StartsWith("="))
            {
                dataToAgg = dataToAgg.Substring(1);
            }
            else
            {
                dataToAgg = "{" + dataToAgg + "}";
            }
            switch (aggMethod)
            {
                case CellAggFunction.AggMethod.Sum:
                    aggFunctionName = "aggsum";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;   //With procedural execution, we can just set the type directly!
                    break;

                case CellAggFunction.AggMethod.Count:
                    aggFunctionName = "aggcount";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;   //With procedural execution, we can just set the type directly!
                    break;

                case CellAggFunction.AggMethod.Average:
                    aggFunctionName = "aggavg";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;

                case CellAggFunction.AggMethod.Min:
                    aggFunctionName = "aggmin";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;

                case CellAggFunction.AggMethod.Max:
                    aggFunctionName = "aggmax";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;

                case CellAggFunction.AggMethod.Variance:
                    aggFunctionName = "aggvariance";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;

                case CellAggFunction.AggMethod.StandardDeviation:
                    aggFunctionName = "aggstandarddeviation";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;
                case CellAggFunction.AggMethod.Median:
                    aggFunctionName = "aggmedian";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;
                case CellAggFunction.AggMethod.Mode:
                    aggFunctionName = "aggmode";
                    totalCell.Text = string.Format("={0}({1})", aggFunctionName, dataToAgg);
                    totalCell.Type = CellType.Formula;
                    break;
                default:
                    throw new Exception(string.Format("SimpleDesignCtrl.LoadCells; invalid function value: {0}", aggMethod));
            }

            this.cells.Add(totalCell);
        }
    }
}
