/*
 * Lays out a cross-tabulation as a grid of cells. Column header labels run across the top, nested
 * row header labels run down the left, and each row node gets one row per kept tabulation, with
 * data looked up by row node and column node. The column header pass runs first and records which
 * column node owns each grid column. The row pass then reads that map when it fills data cells, so
 * the header must be filled with data calculation turned on before the data is filled.
 * PresentCrossTab builds the whole crosstab in one table. ExportCrossTab instead fills a small
 * buffer one top-level row group at a time, copies it into a caller's table from a start row and
 * column until that table is full, then sends later buffers straight to the exporter, clearing the
 * buffer after each hand-off.
 */
using System;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    /// <summary>
    /// Holds layout state that the fill methods share: start columns, column ownership, merge
    /// position and the first-break flag.
    /// </summary>
    class CrossTabPresentation
    {
        private ReportCrossTab crossTab;
        private CrossTabData crossTabData;
        /// <summary>
        /// Every suppression, label, style, page-break and row-height decision goes to this object,
        /// and several of its setters return a bool that changes the layout.
        /// </summary>
        private ICrossTabPresentationStyle style;
        /// <summary>
        /// Row capacity of the export buffer, set by ExportCrossTab; Export restores the buffer to
        /// this many blank rows after each hand-off.
        /// </summary>
        private int minRows;

        /// <summary>
        /// Left edge of the crosstab in the target table; indent fill cells for nested row groups
        /// span from here to the current header column.
        /// </summary>
        private int startCol;
        /// <summary>
        /// First data column: startCol plus one column per row header, minus one, plus
        /// ColSpanLastRowHeader. Example: startCol 0 with two row headers and some column headers
        /// gives 0 + 1 + 2 = 3. The column just before it receives tabulation labels.
        /// </summary>
        private int dataStartCol;

        /// <summary>
        /// Maps each grid column to the column node whose data belongs there: a leaf node for a
        /// detail column, the branch node for a total column. Entries left of the data stay null
        /// and are skipped. The map is rebuilt only when the header is filled with calculateForData
        /// true.
        /// </summary>
        private CrossTabDataHeaderNode[] colOwners;

        /// <summary>
        /// Caller's table that buffered rows are copied into during export; it is set to null once
        /// handed to the exporter, after which buffers are exported directly.
        /// </summary>
        private ExecuteCellCollection mergeTable = null;
        /// <summary>
        /// Next row of mergeTable to write; it starts at the caller's start row.
        /// </summary>
        private int mergeTableCurrentRow = 0;

        /// <summary>
        /// Count of column headers the style does not suppress; each shown header takes one row at
        /// the top, and data begins below them.
        /// </summary>
        private int numRowsInHeader;
        /// <summary>
        /// True when any tabulation has a non-blank label; the column before the data then holds
        /// labels, so the last row header label keeps one column instead of widening.
        /// </summary>
        private bool hasTabulationLabels = false;

        /// <summary>
        /// The first page-break request is dropped and only later ones are marked; the flag is
        /// never set back, so this happens once per instance, not once per layout call.
        /// </summary>
        private bool skipFirstBreak = true;

        /// <summary>
        /// Width of the grid: data columns plus row header columns. Example: a root column with a
        /// total and three leaf children gives NumberItems 1 + 3 = 4; two row headers with column
        /// headers present add 1 + 2, so 7 columns.
        /// </summary>
        public static int TotalNumberColumnsRequired(CrossTabData crossTabData)
        {
            return NumberItems(crossTabData.RootColumn, 0, 1)
                 + (crossTabData.CrossTab.RowHeaders.Count - 1)
                 + ColSpanLastRowHeader(crossTabData.CrossTab);
        }

        /// <summary>
        /// Returns 2 only when both row and column headers exist. The extra column sits just left
        /// of the data; it holds column header labels in the header rows, and below them it holds
        /// tabulation labels or the widened last row header label.
        /// </summary>
        private static int ColSpanLastRowHeader(ReportCrossTab crossTab)
        {
            //changes flow so first header and last header section is 2 instead of 1
            return (crossTab.RowHeaders.Count > 0 && crossTab.ColumnHeaders.Count > 0) ? 2 : 1;
        }

        /// <summary>
        /// Counts the cells a header subtree needs. A node without a child header definition is a
        /// leaf and counts numCellsPerLeaf. A branch counts numCellsPerBranch for itself,
        /// numCellsPerLeaf more if it has a total, plus its children. Example with 2 per leaf and 1
        /// per branch: a branch with a total and two leaves gives 1 + 2 + 2 + 2 = 7.
        /// </summary>
        private static int NumberItems(CrossTabDataHeaderNode node, int numCellsPerBranch, int numCellsPerLeaf)
        {
            if (node.ChildrenHeaderDef == null) return numCellsPerLeaf;
            int childTotal = node.HasTotal ? numCellsPerLeaf : 0;
            foreach (var item in node.Children)
            {
                childTotal += NumberItems(item, numCellsPerBranch, numCellsPerLeaf);
            }
            return numCellsPerBranch + childTotal;
        }

        /// <summary>
        /// Counts the shown column header rows and detects tabulation labels up front, since both
        /// fix the grid geometry that every later fill uses.
        /// </summary>
        public CrossTabPresentation(CrossTabData crossTabData, ICrossTabPresentationStyle style)
        {
            this.crossTabData = crossTabData;
            this.crossTab = crossTabData.CrossTab;
            this.style = style;

            this.numRowsInHeader = 0;
            foreach (var item in crossTab.ColumnHeaders)
            {
                if (!style.IsSuppressed(item)) { numRowsInHeader++; }
            }

            foreach (var item in crossTab.Tabulations)
            {
                if (item.LabelCell != null && !string.IsNullOrWhiteSpace(item.LabelCell.Text))
                {
                    this.hasTabulationLabels = true;
                }
            }
        }

        /// <summary>
        /// Builds the whole crosstab into one new table without exporting. Export receives a null
        /// exporter, so it returns false and clears nothing, and row indices keep growing through
        /// the single table.
        /// </summary>
        public ExecuteCellCollection PresentCrossTab(PageInfo pageInfo)
        {
            // In hierarchical placement each group has its own heading row, so each branch counts
            // one row; otherwise child headers share rows with their parent and branches count
            // none.
            int numRows = crossTabData.CrossTab.RowPlacement == ReportCrossTab.RowHeaderPlacement.Hierarchical ? 1 : 0;

            // Row count is the tree's rows, minus the root's heading row (which is never drawn),
            // plus one row per column header. Example: hierarchical, two tabulations, a root with
            // a total and two leaf children: 1 + 2 + 2 + 2 = 7, minus 1, plus two column headers
            // gives 8.
            int numItems = NumberItems(crossTabData.RootRow, numRows, crossTabData.CrossTab.Tabulations.Count) - numRows + crossTabData.CrossTab.ColumnHeaders.Count;

            this.startCol = 0;
            this.dataStartCol = crossTab.RowHeaders.Count - 1 + ColSpanLastRowHeader(crossTab);
            var cells = CreateCells(pageInfo, numItems, TotalNumberColumnsRequired(crossTabData));
            // Drops any merge table left over from an earlier export on this instance.
            mergeTable = null;

            // Must run before the data pass with calculateForData true, because it fills
            // colOwners, which FillCrossTabTabulationData reads for every data column.
            FillCrossTabHeader(cells, 0, 0, true);

            // Data starts below the shown column header rows.
            FillCrossTabData(null, cells, this.NumberRowsInHeader, 0);

            return cells;
        }

        /// <summary>
        /// Streams the crosstab to an exporter. Header and rows are laid out in a buffer at
        /// startCol, copied into table from startRow until it is full, and later buffers go to the
        /// exporter directly.
        /// </summary>
        public void ExportCrossTab(PageInfo pageInfo, IExporter exporter, ExecuteCellCollection table, int startRow, int startCol)
        {
            this.startCol = startCol;
            this.dataStartCol = startCol + (crossTab.RowHeaders.Count - 1) + ColSpanLastRowHeader(crossTab);
            mergeTable = table;
            mergeTableCurrentRow = startRow;

            int numRows = crossTabData.CrossTab.RowPlacement == ReportCrossTab.RowHeaderPlacement.Hierarchical ? 1 : 0;

            // Local variable that shadows the field. The buffer must hold the largest single
            // top-level row group, because it is flushed and reset after each one, and it must
            // also hold at least the header rows.
            int minRows = 0;

            foreach (var item in crossTabData.RootRow.Children)
            {
                minRows = Math.Max(minRows, NumberItems(item, numRows, crossTabData.CrossTab.Tabulations.Count));
            }

            this.minRows = Math.Max(crossTabData.CrossTab.ColumnHeaders.Count, minRows);

            var cells = CreateCells(pageInfo, this.minRows, table.ColCnt);
            // The header is drawn at startCol in the buffer, and its shown rows are exported
            // first, which copies them into table at startRow.
            FillCrossTabHeader(cells, 0, startCol, true);

            Export(exporter, cells, NumberRowsInHeader);

            // Data starts again at buffer row 0 because Export has just cleared the buffer.
            FillCrossTabData(exporter, cells, 0, this.startCol);
        }

        /// <summary>
        /// Redraws the header labels into another table without rebuilding colOwners; column header
        /// cells are still placed from the dataStartCol of the last layout, not from the startCol
        /// passed here.
        /// </summary>
        public void FillCrossTabHeader(ExecuteCellCollection table, int startRow, int startCol)
        {
            FillCrossTabHeader(table, startRow, startCol, false);
        }

        public int NumberRowsInHeader
        {
            get
            {
                return this.numRowsInHeader;
            }
        }

        public int StartColumn { get { return this.startCol; } }

        public bool WriteHeaderPerPage { get { return crossTab.HeaderPerPage; } }

        private void FillCrossTabHeader(ExecuteCellCollection table, int startRow, int startCol, bool calculateForData)
        {
            // With two or more header rows, the top-left corner cell spans every header row but
            // the last and every row header column; the last header row carries the row header
            // labels.
            if (NumberRowsInHeader > 1)
            {
                var cell = table.GetCell(startRow, startCol);
                cell.RowSpan = this.NumberRowsInHeader - 1;
                cell.ColSpan = crossTab.RowHeaders.Count;
            }

            // Column header labels stack down one column right of the row headers, one per shown
            // header; row header labels sit side by side on the last header row.
            if (crossTab.RowHeaders.Count > 0 && NumberRowsInHeader > 0)
            {
                int j = 0;
                for (int i = 0; i < crossTab.ColumnHeaders.Count; i++)
                {
                    if (!this.style.IsSuppressed(crossTab.ColumnHeaders[i]))
                    {
                        var cell = table.GetCell(startRow + j, startCol + crossTab.RowHeaders.Count);
                        style.SetLabelCell(cell, crossTab.ColumnHeaders[i]);
                        j++;
                    }
                }
                for (int i = 0; i < crossTab.RowHeaders.Count; i++)
                {
                    var cell = table.GetCell(startRow + (this.NumberRowsInHeader - 1), startCol + i);
                    style.SetLabelCell(cell, crossTab.RowHeaders[i]);
                }
            }
            if (calculateForData)
            {
                // One slot per table column; slots below dataStartCol stay null.
                this.colOwners = new CrossTabDataHeaderNode[table.ColCnt];
            }
            // The column pass always begins at dataStartCol with headerNum 0 for the root node.
            FillCrossTabColumnHeader(table, 0, crossTabData.RootColumn, startRow, dataStartCol, calculateForData);
        }

        /// <summary>
        /// After the row pass, a forced Export of zero rows hands over a merge table that never
        /// filled. If that table was already handed over, the buffer goes to the exporter with no
        /// rows; with a null exporter nothing happens.
        /// </summary>
        private void FillCrossTabData(IExporter exporter, ExecuteCellCollection table, int startRow, int startCol)
        {
            FillCrossTabRowHeader(exporter, table, 0, crossTabData.RootRow, startRow, startCol);
            Export(exporter, table, 0, true);
        }

        //this populates the column header
        //it begins at the highest level header
        //it then iterates through the nodes in this header to build out the lowest level header
        //**It is a recursive function**
        private int FillCrossTabColumnHeader(ExecuteCellCollection table, int headerNum, CrossTabDataHeaderNode node, int rowIndex, int colIndex, bool calculateForData)
        {
            // Returns how many columns the node's subtree occupies, which the caller uses as that
            // node's label ColSpan. Total placement at each level is read from the parent header
            // (headerNum - 1), and for the root from the last column header. Example: a node with
            // two leaf children and a Right total returns 3.
            int thisHeaderIndex = headerNum == 0 ? crossTab.ColumnHeaders.Count - 1 : headerNum - 1;
            var retVal = 0;
            // A suppressed header draws no labels and takes no row, so its children draw on the
            // same row; its columns and colOwners entries are still laid out.
            var suppressLabel = crossTab.ColumnHeaders.Count > 0 && this.style.IsSuppressed(crossTab.ColumnHeaders[headerNum]);
            if (crossTab.ColumnHeaders.Count > 0 && crossTab.ColumnHeaders[thisHeaderIndex].TotalPlacement == ReportCrossTab.TotalPlacement.Left)
            { //note that this will always be the first node the first iteration of this function
                if (!suppressLabel)
                {
                    var cell = table.GetCell(rowIndex, colIndex);
                    style.SetTotalCell(cell, crossTab.ColumnHeaders[thisHeaderIndex], node.Value);

                    // The total label runs from this row down to the last header row; with three
                    // shown header rows, a total at headerNum 1 spans 2 rows.
                    cell.RowSpan = this.NumberRowsInHeader - headerNum;
                    cell.ColSpan = 1;
                }
                if (calculateForData)
                {
                    // A total column is owned by the branch node itself, so its data is looked up
                    // with the branch rather than with a leaf.
                    this.colOwners[colIndex] = node;
                }
                retVal++;
                colIndex++;
            }

            //we initially set children to the children of the current node.  The if statement following that sorts them
            //based off of whether or not this node specifies a sort method and direction.
            //***Effectively we are re-ordering the entries on the fly as we pass through them***
            var children = node.Children;
            if (node.ChildrenHeaderDef.Header != null)
            { //can only sort header columns specified in the UI, total headers (not specified but required for each specified) cannot be sorted
                // false selects column sorting; the row pass passes true.
                var sorter = CrossTabSorter.GetSorter(node.ChildrenHeaderDef.Header.SortMethod,
                    node.ChildrenHeaderDef.Header.SortDirection, false, crossTabData);
                if (sorter != null)
                {
                    children.Sort(sorter);
                }
            }

            //populate each cell in the lowest level header
            //for the most part most of the data will come from the Node object
            //headerNum variable handles the depth-level of the node being referenced at any given time
            for (int j = 0; j < children.Count; j++)
            {
                // Despite its name, this holds the number of columns the child spans.
                int rowSpan;
                if (headerNum < crossTab.ColumnHeaders.Count - 1)
                { //this is a recursive call
                    // Each shown level moves one row down for the next header; a leaf takes one
                    // column and owns it.
                    rowSpan = FillCrossTabColumnHeader(table, headerNum + 1, children[j], rowIndex + (suppressLabel ? 0 : 1), colIndex, calculateForData);
                }
                else
                {
                    rowSpan = 1;
                    if (calculateForData)
                    {
                        this.colOwners[colIndex] = children[j];
                    }
                }

                if (crossTab.ColumnHeaders.Count > 0 && !suppressLabel)
                {
                    var cell = table.GetCell(rowIndex, colIndex);
                    cell.Text = children[j].Value;
                    // The node's formula tokens are given to the style before styling, so
                    // conditional formatting is evaluated against this node.
                    style.UpdateVariableProvider(children[j].ConditionalFormulaTokens.Select(y => y.Item1).ToArray(),
                        children[j].ConditionalFormulaTokens.Select(y => y.Item2).ToArray());
                    style.SetHeaderStyle(cell, crossTab.ColumnHeaders[headerNum]);

                    cell.ColSpan = rowSpan;
                    cell.RowSpan = 1;
                }

                colIndex += rowSpan;
                retVal += rowSpan;
            }

            if (crossTab.ColumnHeaders.Count > 0 && crossTab.ColumnHeaders[thisHeaderIndex].TotalPlacement == ReportCrossTab.TotalPlacement.Right)
            { //note that this will always be the last node the first iteration of this function
                if (!suppressLabel)
                {
                    var cell = table.GetCell(rowIndex, colIndex);
                    style.SetTotalCell(cell, crossTab.ColumnHeaders[thisHeaderIndex], node.Value);

                    cell.RowSpan = this.NumberRowsInHeader - headerNum;
                    cell.ColSpan = 1;
                }
                if (calculateForData)
                {
                    this.colOwners[colIndex] = node;
                }
                retVal++;
                colIndex++;
            }
            return retVal;
        }

        /// <summary>
        /// Marks a page break by setting PageBreakFlag on the row's column 0 cell; the first
        /// request on this instance is ignored.
        /// </summary>
        private void SetPageBreak(ExecuteCellCollection table, int rowIndex)
        {
            if (skipFirstBreak)
            {
                this.skipFirstBreak = false;
                return;
            }
            table.GetCell(rowIndex, 0).PageBreakFlag = true;
        }

        //This fills out the left-side headers in the crosstab
        //just like the column-side headers, they begin with the highest level of header first
        //and then as the process iterates through them; the ability to use the Nodes children structure
        //creates the row(s) in the lowest level header
        //**it is a recursive function**
        private int FillCrossTabRowHeader(IExporter exporter, ExecuteCellCollection table, int headerNum, CrossTabDataHeaderNode node, int rowIndex, int colIndex)
        {
            // Returns the number of rows written for this node's subtree, counting only rows the
            // caller must step over. Totals use the parent header's placement, or the last row
            // header's for the root. At headerNum 0 the buffer is exported after each unit, and
            // when an exporter takes it, rowIndex drops to 0 so the next group reuses the cleared
            // buffer.
            int thisHeaderIndex = headerNum == 0 ? crossTab.RowHeaders.Count - 1 : headerNum - 1;
            var retVal = 0;
            if (crossTab.RowHeaders.Count > 0 && crossTab.RowHeaders[thisHeaderIndex].TotalPlacement == ReportCrossTab.TotalPlacement.Top)
            {
                // A Top total writes the node's tabulation rows first, using the branch node so
                // its data comes from the total.
                var count = FillCrossTabTabulationData(table, node, rowIndex);
                if (count > 0)
                {
                    var cell = table.GetCell(rowIndex, colIndex);
                    // When SetTotalCell returns true, the spans are not set and the rows are not
                    // counted, so rowIndex stays put and the next content is written over those
                    // rows.
                    if (!style.SetTotalCell(cell, crossTab.RowHeaders[thisHeaderIndex], node.Value))
                    {
                        // The label spans the remaining row header columns up to the data, minus
                        // the label column when tabulation labels exist. Example: two row headers,
                        // column headers present, headerNum 1, no labels: 2 + 1 - 1 - 0 = 2
                        // columns.
                        cell.ColSpan = crossTab.RowHeaders.Count + (ColSpanLastRowHeader(crossTab) - 1) - headerNum - (hasTabulationLabels ? 1 : 0);
                        cell.RowSpan = count;

                        if (crossTab.RowPlacement == ReportCrossTab.RowHeaderPlacement.Hierarchical)
                        {
                            if (style.IsTotalPageBreak(crossTab.RowHeaders[thisHeaderIndex]))
                            {
                                SetPageBreak(table, rowIndex);
                            }

                            if (headerNum > 0)
                            { // Is there anything to fix?
                                // In hierarchical layout the indent columns left of colIndex are
                                // otherwise empty, so one cell from startCol covers them for all
                                // the total rows.
                                cell = table.GetCell(rowIndex, this.startCol); // Yes!
                                style.SetTotalHeaderRowAdjustmentStyle(cell, crossTab.RowHeaders[thisHeaderIndex]);
                                cell.RowSpan = count; // ...and first cell must span all of them.
                                cell.ColSpan = colIndex - this.startCol;
                            }
                        }
                        retVal += count;
                        rowIndex += count;
                    }
                }
                if (headerNum == 0 && Export(exporter, table, rowIndex))
                {
                    rowIndex = 0;
                }
            }

            // Order matters here, similar to column header
            var children = node.Children;
            // true selects row sorting; the order set here is the order in which rows are written.
            if (node.ChildrenHeaderDef.Header != null)
            {
                var sorter = CrossTabSorter.GetSorter(node.ChildrenHeaderDef.Header.SortMethod,
                    node.ChildrenHeaderDef.Header.SortDirection, true, crossTabData);
                if (sorter != null)
                {
                    children.Sort(sorter);
                }
            }

            for (int j = 0; j < children.Count; j++)
            {
                int rowSpan;
                if (crossTab.RowPlacement == ReportCrossTab.RowHeaderPlacement.Hierarchical)
                {
                    if (headerNum < crossTab.RowHeaders.Count - 1)
                    {
                        // A label is suppressed by the header setting or when SetHeaderStyle
                        // returns true; a suppressed heading is cleared and its children start on
                        // the same row.
                        var suppressLabel = this.style.IsSuppressed(crossTab.RowHeaders[headerNum]);
                        var cell = table.GetCell(rowIndex, colIndex);
                        cell.Text = children[j].Value;
                        style.UpdateVariableProvider(children[j].ConditionalFormulaTokens.Select(y => y.Item1).ToArray(),
                            children[j].ConditionalFormulaTokens.Select(y => y.Item2).ToArray());

                        suppressLabel |= style.SetHeaderStyle(cell, crossTab.RowHeaders[headerNum]);

                        cell.RowSpan = 1;
                        // A group heading row stretches from its indent column to the right edge
                        // of the table.
                        cell.ColSpan = table.ColCnt - colIndex;
                        if (suppressLabel) cell.ExecuteClear();

                        // Children are indented one column and start on the next row unless this
                        // heading is hidden.
                        rowSpan = FillCrossTabRowHeader(exporter, table, headerNum + 1, children[j],
                            rowIndex + (suppressLabel ? 0 : 1), colIndex + 1);

                        // Fix the elements under us when we're dealing with 2nd level headers and up
                        if (rowSpan > 0 && !suppressLabel)
                        {
                            if (headerNum > 0)
                            { // Is there anything to fix?
                                cell = table.GetCell(rowIndex, this.startCol); // Yes!
                                style.SetHeaderRowAdjustmentStyle(cell, crossTab.RowHeaders[headerNum]);
                                cell.RowSpan = 1;
                                cell.ColSpan = colIndex - startCol; // ...and first cell must span all of them.
                            }
                            if (style.IsHeaderPageBreak(crossTab.RowHeaders[headerNum]))
                            {
                                SetPageBreak(table, rowIndex);
                            }
                            // The heading row is counted here, and the children's rows are added
                            // below through rowSpan. If the group produced no rows, the heading is
                            // not counted and the next sibling writes over it.
                            rowIndex++;
                            retVal++;
                        }
                    }
                    else
                    {
                        Cell cell;
                        // At the last header level the leaf's tabulation rows come first, and a
                        // label is drawn only if any row survived.
                        rowSpan = FillCrossTabTabulationData(table, children[j], rowIndex);
                        if (rowSpan > 0)
                        {
                            if (headerNum > 0)
                            {// Is there anything to fix?
                                cell = table.GetCell(rowIndex, this.startCol); // Yes!
                                style.SetHeaderRowAdjustmentStyle(cell, crossTab.RowHeaders[headerNum]);
                                cell.RowSpan = rowSpan;
                                cell.ColSpan = colIndex - this.startCol; // ...and first cell must span all of them.
                            }

                            cell = table.GetCell(rowIndex, colIndex);
                            cell.Text = children[j].Value;
                            style.UpdateVariableProvider(children[j].ConditionalFormulaTokens.Select(y => y.Item1).ToArray(),
                                children[j].ConditionalFormulaTokens.Select(y => y.Item2).ToArray());
                            style.SetHeaderStyle(cell, crossTab.RowHeaders[headerNum]);
                            // Without tabulation labels the last header label widens over the
                            // label column; with them it keeps one column.
                            cell.ColSpan = !this.hasTabulationLabels ? ColSpanLastRowHeader(crossTab) : 1;
                            cell.RowSpan = rowSpan;

                            if (style.IsHeaderPageBreak(crossTab.RowHeaders[headerNum]))
                            {
                                SetPageBreak(table, rowIndex);
                            }
                        }
                    }
                    rowIndex += rowSpan;
                    retVal += rowSpan;
                }
                else
                {
                    // In non-hierarchical layout child headers sit in the same rows to the right,
                    // at colIndex + 1, with no heading row, so this label is written after the
                    // recursion, once its height is known.
                    if (headerNum < crossTab.RowHeaders.Count - 1)
                    {
                        style.UpdateVariableProvider(children[j].ConditionalFormulaTokens.Select(y => y.Item1).ToArray(),
                            children[j].ConditionalFormulaTokens.Select(y => y.Item2).ToArray());

                        rowSpan = FillCrossTabRowHeader(exporter, table, headerNum + 1, children[j], rowIndex, colIndex + 1);
                    }
                    else
                    {
                        rowSpan = FillCrossTabTabulationData(table, children[j], rowIndex);
                    }

                    if (rowSpan > 0)
                    {
                        if (crossTab.RowHeaders.Count > 0)
                        {
                            var cell = table.GetCell(rowIndex, colIndex);
                            cell.Text = children[j].Value;
                            // Tokens are set again here because the recursive call above gave the
                            // style its descendants' tokens.
                            style.UpdateVariableProvider(children[j].ConditionalFormulaTokens.Select(y => y.Item1).ToArray(),
                                children[j].ConditionalFormulaTokens.Select(y => y.Item2).ToArray());
                            style.SetHeaderStyle(cell, crossTab.RowHeaders[headerNum]);
                            cell.RowSpan = rowSpan;
                            // Only the last row header widens over the label column, and only when
                            // there are no tabulation labels.
                            cell.ColSpan = !hasTabulationLabels && headerNum == crossTab.RowHeaders.Count - 1 ? ColSpanLastRowHeader(crossTab) : 1;
                            if (colIndex > 0)
                            {
                                // Nested levels also apply their header's row height through the
                                // row's column 0 cell.
                                style.SetRowHeight(table.GetCell(rowIndex, 0), crossTab.RowHeaders[headerNum]);
                            }
                        }
                        rowIndex += rowSpan;
                        retVal += rowSpan;
                    }
                }
                if (headerNum == 0 && Export(exporter, table, rowIndex))
                {
                    rowIndex = 0;
                }
            }

            // A Bottom total mirrors the Top case, after the children.
            if (crossTab.RowHeaders.Count > 0 && crossTab.RowHeaders[thisHeaderIndex].TotalPlacement == ReportCrossTab.TotalPlacement.Bottom)
            {
                var count = FillCrossTabTabulationData(table, node, rowIndex);
                if (count > 0)
                {
                    var cell = table.GetCell(rowIndex, colIndex);
                    if (!style.SetTotalCell(cell, crossTab.RowHeaders[thisHeaderIndex], node.Value))
                    {
                        cell.ColSpan = crossTab.RowHeaders.Count + (ColSpanLastRowHeader(crossTab) - 1) - headerNum - (hasTabulationLabels ? 1 : 0);
                        cell.RowSpan = count;

                        if (crossTab.RowPlacement == ReportCrossTab.RowHeaderPlacement.Hierarchical)
                        {
                            if (style.IsTotalPageBreak(crossTab.RowHeaders[thisHeaderIndex]))
                            {
                                SetPageBreak(table, rowIndex);
                            }

                            if (headerNum > 0)
                            { // Is there anything to fix?
                                cell = table.GetCell(rowIndex, this.startCol); // Yes!
                                style.SetTotalHeaderRowAdjustmentStyle(cell, crossTab.RowHeaders[thisHeaderIndex]);
                                cell.RowSpan = count; // ...and first cell must span all of them.
                                cell.ColSpan = colIndex - this.startCol;
                            }
                        }

                        retVal += count;
                        rowIndex += count;
                    }
                }
                if (headerNum == 0 && Export(exporter, table, rowIndex))
                {
                    rowIndex = 0;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes one row per tabulation for rowNode at rowIndex across all data columns and
        /// returns how many rows were kept. It needs colOwners from a header pass run with
        /// calculateForData. A row the style rejects is not counted, so the next tabulation is
        /// written over it. node.Values is read at the tabulation's index i.
        /// </summary>
        private int FillCrossTabTabulationData(ExecuteCellCollection table, CrossTabDataHeaderNode rowNode, int rowIndex)
        {
            int rowCount = 0;
            // Every table column from dataStartCol to the end is a data column.
            var numDataCols = this.colOwners.Length - this.dataStartCol;

            // The row node's child header goes to the style so labels and cells can be styled by
            // it; it stays null for leaf rows.
            ReportCrossTabHeader childHeader = null;
            if (rowNode != null && rowNode.ChildrenHeaderDef != null)
            {
                childHeader = rowNode.ChildrenHeaderDef.Header;
            }

            for (int i = 0; i < crossTab.Tabulations.Count; i++)
            {
                // tabulation label for this row (if any)
                var cell = table.GetCell(rowIndex + rowCount, this.dataStartCol - 1);
                this.style.SetLabelCell(cell, crossTab.Tabulations[i], childHeader);

                bool ignoreRow = false;
                for (int totalCol = 0; totalCol < numDataCols; totalCol++)
                {
                    CrossTabDataHeaderNode colNode = this.colOwners[this.dataStartCol + totalCol];

                    // Columns without an owner are left as they are.
                    if (rowNode != null && colNode != null)
                    {
                        var colChildDef = colNode.ChildrenHeaderDef;
                        var colChildHead = colChildDef != null ? colChildDef.Header : null;

                        var node = this.crossTabData.GetDataNode(rowNode, colNode);
                        cell = table.GetCell(rowIndex + rowCount, this.dataStartCol + totalCol);
                        if (node == null)
                        {
                            // A missing data node gives an empty cell, and SetTabStyle is told so
                            // through its last argument.
                            cell.Text = "";
                        }
                        else
                        {
                            var values = node.Values;
                            switch (crossTab.Tabulations[i].Value)
                            {
                                case ReportCrossTabTabulation.TabulationValue.Aggregate:
                                    cell.Text = values[i];
                                    break;
                                case ReportCrossTabTabulation.TabulationValue.PercentageOfRow:
                                    // Row percentage divides by the value at the root column,
                                    // which is the row's total. Example: value 25 with a row total
                                    // of 200 gives 12.5. Text that does not parse as a double is
                                    // shown as is, and a total of 0 yields Infinity or NaN from
                                    // double division rather than an exception.
                                    var rowTotal = this.crossTabData.GetDataNode(rowNode, this.crossTabData.RootColumn);
                                    if (rowTotal == null)
                                        throw new Exception("Has single but no total column crosstab data");
                                    double tmp;
                                    double tmpTotal;
                                    if (double.TryParse(values[i], out tmp) && double.TryParse(rowTotal.Values[i], out tmpTotal))
                                    {
                                        cell.Text = ((tmp / tmpTotal) * 100.0).ToString();
                                    }
                                    else
                                    {
                                        cell.Text = values[i];
                                    }
                                    break;
                                case ReportCrossTabTabulation.TabulationValue.PercentageOfColumn:
                                    // Column percentage divides by the root row's value at the
                                    // same column node, which is the column's total.
                                    var colTotal = this.crossTabData.GetDataNode(this.crossTabData.RootRow, colNode);
                                    if (colTotal == null)
                                        throw new Exception("Has single but no total row crosstab data");
                                    double tmp2;
                                    double tmpTotal2;
                                    if (double.TryParse(values[i], out tmp2) && double.TryParse(colTotal.Values[i], out tmpTotal2))
                                    {
                                        cell.Text = ((tmp2 / tmpTotal2) * 100.0).ToString();
                                    }
                                    else
                                    {
                                        cell.Text = values[i];
                                    }
                                    break;
                            }

                            this.style.UpdateVariableProvider(node.ConditionalFormulaTokens.Select(y => y.Item1).ToArray(),
                                node.ConditionalFormulaTokens.Select(y => y.Item2).ToArray());
                        }
                        // A true result rejects the row: the current cell is cleared, the
                        // remaining columns are not visited, and the row is not counted.
                        if (this.style.SetTabStyle(cell, crossTab.Tabulations[i], childHeader, colChildHead, node == null))
                        {
                            cell.ExecuteClear();
                            ignoreRow = true;
                            break;
                        }
                    }
                }

                if (!ignoreRow) rowCount++;
            }
            return rowCount;
        }

        /// <summary>
        /// Allocates a maxRows by numCellCols table and stamps each cell with its own row and
        /// column, the same stamping Export repeats after every reset.
        /// </summary>
        private ExecuteCellCollection CreateCells(PageInfo pageInfo, int maxRows, int numCellCols)
        {
            var ecc = new ExecuteCellCollection(pageInfo);
            ecc.SetDimensions(maxRows, numCellCols);
            ecc.RowCnt = maxRows;
            ecc.ClearCells();

            //configure each value

            for (int rowIndex = 0; rowIndex < ecc.RowCnt; rowIndex++)
            {
                for (int colIndex = 0; colIndex < ecc.ColCnt; colIndex++)
                {
                    var cell = ecc.GetCell(rowIndex, colIndex);
                    cell.Row = rowIndex;
                    cell.Col = colIndex;
                }
            }

            return ecc;
        }

        /// <summary>
        /// Without an exporter this returns false and changes nothing. Otherwise it hands over the
        /// first numRowsToExport buffer rows, resets the buffer to minRows blank rows, and returns
        /// true so the caller restarts at row 0.
        /// </summary>
        private bool Export(IExporter exporter, ExecuteCellCollection cells, int numRowsToExport, bool forceExport = false)
        {
            if (exporter != null)
            {

                if (this.mergeTable != null)
                {
                    for (int j = 0; j < numRowsToExport; j++)
                    {
                        // When the row lies beyond the merge table's row count, each cell of that
                        // row is fetched and stamped with its coordinates before the copy.
                        if (mergeTableCurrentRow >= mergeTable.RowCnt)
                        {
                            // The current row was just outside the mergeTable, try adding more rows and try again
                            for (int i = 0; i < this.mergeTable.ColCnt; i++)
                            {
                                var mergeCell = this.mergeTable.GetCell(mergeTableCurrentRow, i);
                                mergeCell.Row = mergeTableCurrentRow;
                                mergeCell.Col = i;
                            }
                        }

                        // Only columns from startCol on are overwritten; the caller's cells to the
                        // left stay as they were.
                        for (var columnIndex = this.startCol; columnIndex < this.mergeTable.ColCnt; columnIndex++)
                        {
                            var mergeCell = this.mergeTable.GetCell(mergeTableCurrentRow, columnIndex);
                            var newCell = cells.GetCell(j, columnIndex);

                            mergeCell.Text = newCell.Text;
                            mergeCell.Value = newCell.Value;
                            mergeCell.CloneCell(newCell, true, false);
                            mergeCell.ExecuteReportCell = newCell.ExecuteReportCell;
                            mergeCell.Id = newCell.Id;
                        }
                        mergeTableCurrentRow++;
                    }

                    // Once the merge table is full, or on the forced final call, it is trimmed to
                    // the rows used, processed once, and dropped; later calls export the buffer
                    // itself.
                    if (mergeTableCurrentRow >= mergeTable.RowCnt || forceExport)
                    {
                        this.mergeTable.RowCnt = mergeTableCurrentRow;
                        exporter.Process(mergeTable);
                        this.mergeTable = null;
                    }
                }
                else
                {
                    // Trims the buffer to the rows filled since the last reset before processing
                    // it.
                    cells.RowCnt = numRowsToExport;
                    exporter.Process(cells);
                }
                // The buffer is reset to minRows blank rows on both paths.
                cells.RowCnt = this.minRows;
                cells.ClearCells();
                for (int rowIndex = 0; rowIndex < cells.RowCnt; rowIndex++)
                {
                    for (int colIndex = 0; colIndex < cells.ColCnt; colIndex++)
                    {
                        var cell = cells.GetCell(rowIndex, colIndex);
                        cell.Row = rowIndex;
                        cell.Col = colIndex;
                    }
                }

                return true;
            }

            return false;
        }

    }
}
