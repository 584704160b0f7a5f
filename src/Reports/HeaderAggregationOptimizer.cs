using System;
using System.Linq;
using QuaneVo.Api.Common;
using System.Collections.Generic;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The following code finds aggregate functions in headers, and replaces them 
    /// with a reference to a cell in the group footer, sets the footer suppression to true,
    /// and adjusts all raw cell references that are numerically higher to account for the new
    /// row.
    /// <example> 
    /// Scenario: The following report would have the cell in Income refactored
    /// I.E. Suppose we have the following cells in a report:
    ///
    /// 		A			B			C							
    /// 1	Name		Department		Income								
    /// 2	Last Name	group header1
    /// 3							group header2
    /// 4	First		[Last Name]
    /// 						
    /// 5							[Income(group header2)]
    /// 6							group footer2
    /// 7	group footer1
    ///
    ///
    /// So we would re-locate the cell to the group footer, which would put the cell in e.g. A9
    /// However, the cells row reference is 5 and not 9, in the above the engine would use the 
    /// B reference as to refer to the row of the cell that needed calculating, thus there is 3
    /// row shifts above it (1 for the new row, and 2 for the group headers, thus the number is 8)
    /// 
    /// The following code will run through and safely refer the above cell to the correct place 
    /// and shift all the cells below by 1.
    /// </example>
    /// </summary>
    public static class HeaderAggregationOptimizer
    {
        /// <summary>
        /// Looks for aggregate functions in the header of the given report.
        /// If any are found, they will be moved to the nearest group footer.
        /// Additionally, the group footers suppression instruction will be set to false,
        /// and all formulas referring to cells effected by this will have their cell references
        /// updated.
        /// </summary>
        public static void FindAndReplaceHeaderAggregations(PageInfo pageInfo, Report report)
        {
            //  (1) loop over each group section
            //  (2) using pageInfo, look for any cells matching ReportConstants.WR_REPORTSERIESSTART_FUNC
            //  (3) For each cell we find
            //  (3a) Determine the position of the closest footer this iteration
            //  (3b) Check if the row has enough cells in it, if not goto (3c), otherwise continue to (3d)
            //  (3c) Update all cell references on this and higher numbered rows
            //  (3d) Add a cell in the closest group footer, and copy the text from the header
            //  (3e) Replace the text in the cell with an entity reference to that cell.
			//  (3f) Update widgets referring to the cell found in the header to the new footer cell

            foreach (Section section in report.Sections.Where(s => s.Type == Section.SectionType.GroupHeader ||
                                                                   s.Type == Section.SectionType.ReportHeader).ToList())
            {
                // Shared across all rows of one section: once a footer row has been created, later
                // aggregates from the same section are added to that row.
                Row footerRow = null;
                // loop over rows in group section
                for (int rowNum = section.StartRowNum; rowNum <= section.EndRowNum; rowNum++)
                {
                    // loop over columns in row
                    for (int colNum = 0; colNum < report.Columns.Count; colNum++)
                    {
                        // (1) Locate cell and ensure its a formula
                        Cell currentCell = report.Cells.GetCell(rowNum, colNum);

                        // locate cells unredered in header
                        if (currentCell?.Type == CellType.Formula && AggFunctionParser.IsMatch(pageInfo, currentCell.ExecuteText))
                        {
                            // Report headers have no break name; null sends the cell to the report
                            // footer.
                            string breakName = section.Type == Section.SectionType.GroupHeader ? section.GroupBreakName : null;
                            // replace it
                            footerRow = ReplaceCellWithFooterReference(pageInfo, currentCell, breakName, footerRow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a suppressed footer row at index. sectionType must be "Footer" (which needs
        /// groupBreakName) or "Report Footer"; anything else throws.
        /// </summary>
        private static Row AddNewRow(PageInfo pageInfo, Report report, int index, string sectionType, string groupBreakName = null)
        {
            if (sectionType != "Report Footer" && sectionType != "Footer")
                throw new ArgumentException("sectionType must be Row.RowSectionType.GroupFooter or Row.RowSectionType.ReportFooter");
            
            Row newRow = new Row(pageInfo);
            report.Rows.Insert(index, newRow);
            newRow.SuppressFlag = true;
            if (sectionType == "Footer")
            {
                if (groupBreakName == null)
                    throw new ArgumentException("groupBreakName must not be null if sectionType == Row.RowSectionType.GroupFooter");

                newRow.SectionType = "Footer";
                newRow.GroupBreakName = groupBreakName;
            }
            else
            {
                newRow.SectionType = "Report Footer";
            }
            
            return newRow;
        }

        /// <summary>
        /// Moves one header aggregate into a footer row and replaces the header text with a
        /// reference to it. Returns the row it used so the caller can reuse it.
        /// </summary>
        private static Row ReplaceCellWithFooterReference(PageInfo pageInfo, Cell sourceCell, string sourceBreakName, Row destRow)
        {
            // variables
            Report report = pageInfo.Report;
            string destSectionType = sourceBreakName == null ? "Report Footer" : "Footer";

            // if destrow is null, we determine the closest row index
            int newRowIndex;
            if (destRow == null)
            {
                Row closestParentFooter;
                if (destSectionType == "Report Footer")
                    closestParentFooter = report.Rows.FindLast(e => e.SectionType == "Report Footer");
                else
                    closestParentFooter = report.Rows.FindLast(e => e.SectionType == "Footer" && e.GroupBreakName == sourceBreakName);

                // The new row goes just after the last matching footer, or at the end when there
                // is none.
                newRowIndex = (closestParentFooter != null) ? closestParentFooter.Index + 1 : report.Rows.Count();
            }
            else
            {
                newRowIndex = destRow.Index;
            }

            // (3c) Check if cells internal to this cell must have their references updated. 
            if (destRow == null || destRow.Cells.Count() == report.Columns.Count())
            {
                // References are shifted before the row is inserted, so existing refs at or below
                // newRowIndex move down by one, e.g. [C6] becomes [C7] when a row is inserted at
                // index 5.
                IncrementCellRefs(pageInfo, report.Cells, newRowIndex);
                destRow = AddNewRow(pageInfo, report, newRowIndex, destSectionType, sourceBreakName);
            }

            // (3d) Copy cell, and change the row information.
            int colIndex = destRow.Cells.Count();
            Cell destCell = new Cell(pageInfo);
            report.Cells.Add(destCell);
            destCell.Text = sourceCell.Text;
            destCell.ExecuteText = sourceCell.ExecuteText;
            destCell.Row = destRow.Index;
            destCell.Col = colIndex;
            destCell.Type = CellType.Formula;

            // (3e) Create a reference to the new cell in the group header.
            sourceCell.Text = '=' + destCell.RefString;
            sourceCell.ExecuteText = '=' + destCell.RefString;

            // Rebuilt after the row and cell changes so section row ranges match the new layout.
            report.RecreateSections();

            // (3f) 
            UpdateWidgetCellReferences(pageInfo, sourceCell, destCell);
            return destRow;
        }

        /// <summary>
        /// When a cell is moved, its ID will change.  This function updates all the widgets
        /// in the widget collection to the new cell id whenever a cell changes its row/column
        /// </summary>
        public static void UpdateWidgetCellReferences(PageInfo pageInfo, Cell sourceCell, Cell destCell)
        {
            // Only exact matches on the source cell's id are replaced.
            foreach (Widget widget in pageInfo.Report.Widgets)
            {
                for (int i = 0; i < widget.DataCellIds.Count; i++)
                {
                    if(widget.DataCellIds[i] == sourceCell.Id)
                        widget.DataCellIds[i] = destCell.Id;
                }
            }
        }

        /// <summary>
        /// Sorts cell refs by row desc.
        /// </summary>
        private class CellRefRowReverseComparer : IComparer<ValueTuple<int,int>>
        {
            /// <summary>
            /// Sorts in descending order of row (Item1) only; column order is ignored.
            /// </summary>
            public int Compare(ValueTuple<int,int> cellRef1, ValueTuple<int,int> cellRef2)
            {
                if (cellRef1.Item1 < cellRef2.Item1)
                    return 1;
                else if (cellRef1.Item1 > cellRef2.Item1)
                    return -1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Finds all cell references above and including the fromRowIndex and adjusts them by 1.
        /// </summary>
        public static void IncrementCellRefs(PageInfo pageInfo, ReportCellCollection cells, int fromRowIndex)
        {
            // Loop over every cell in the worksheet that it could be refering to.
            foreach (Cell cell in cells)
            {
                // Refs are rewritten from the highest row down. Otherwise, shifting [A5]→[A6] and
                // then [A6]→[A7] would move the same reference twice.
                if (cell.IsFormula)
                {
                    // gets cell refs in non-column/row relative format, I.E. [A1] not $A$1
                    List<ValueTuple<int, int>> cellRefs = Utilities.GetCellRefs(pageInfo, cell);

                    // Must process destponing rows first.
                    cellRefs.Sort(new CellRefRowReverseComparer());

                    foreach (ValueTuple<int, int> cellRef in cellRefs)
                    {
                        if (cellRef.Item1 >= fromRowIndex)
                        {
                            // must shift all cells below where the header cell is now created.
                            string column = Utilities.IndexToLetter(cellRef.Item2);
                            // Example: API row 4 is written [A5], and is replaced with [A6].
                            int rowIndex = cellRef.Item1 + 1; // API Row is 0 based the number is 1 based
                            cell.ExecuteText = cell.ExecuteText.Replace(string.Format("[{0}{1}]", column, rowIndex),
                                string.Format("[{0}{1}]", column, rowIndex + 1));
                            // Text is overwritten with ExecuteText whenever any reference shifts.
                            cell.Text = cell.ExecuteText;
                        }
                    }
                }

                // And in cell conditionals
                foreach (CellConditional condition in cell.Conditionals)
                {
                    // ReSharper disable once PossibleNullReferenceException
                    // gets cell refs in non-column/row relative format, I.E. [A1] not $A$1
                    List<ValueTuple<int, int>> cellRefs = Utilities.MatchCellRefs(pageInfo, condition.Formula);

                    // Must process destponing rows first.
                    cellRefs.Sort(new CellRefRowReverseComparer());

                    foreach (ValueTuple<int, int> cellRef in cellRefs)
                    {
                        if (cellRef.Item1 >= fromRowIndex)
                        {
                            // must shift all cells below where the header cell is now created.
                            string column = Utilities.IndexToLetter(cellRef.Item2);
                            int rowIndex = cellRef.Item1 + 1; // API Row is 0 based the number is 1 based
                            // Same bottom-up shift as for formulas, applied to conditional
                            // formulas.
                            condition.Formula = condition.Formula.Replace(string.Format("[{0}{1}]", column, rowIndex),
                                string.Format("[{0}{1}]", column, rowIndex + 1));
                        }
                    }
                }
            }
        }
    }
}
