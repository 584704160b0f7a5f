/*
 * Keeps a grid of cells for report execution in a two-dimensional array whose allocated row count
 * can exceed the number of rows in use. GetCell, SetRow and the RowCnt setter grow the array on
 * demand, while RemoveRowAt and DecrementRowSpan keep row spans consistent when rows go away.
 * Cells are created lazily or cloned in from rows and other collections, and each is bound to this
 * collection's page. The column count comes from SetDimensions or CloneExecuteCellCollection, and
 * every later expansion keeps it.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class ExecuteCellCollection
    {
        private Cell[,] cellArray;
        /// <summary>
        /// Allocated rows, which can exceed rowCnt, the number of rows in use.
        /// </summary>
        private int arrayRowCnt;
        private int arrayColCnt;
        private int rowCnt;
        /// <summary>
        /// Set to true the first time RowCnt is set to a positive value, and no method here clears
        /// it.
        /// </summary>
        private bool containsData;
        private string groupBreakValue;
        private PageInfo pageInfo;

        public ExecuteCellCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Clones the given cell collection into this cell collection.
        /// </summary>
        public void CloneExecuteCellCollection(ExecuteCellCollection cellCollection)
        {
            // Sized to the source's allocated rows, but only its first RowCnt rows are cloned, and
            // the remaining slots stay null.
            Cell[,] cellArrayTemp = new Cell[cellCollection.ArrayRowCnt, cellCollection.ColCnt];

            for (int row = 0; row < cellCollection.RowCnt; row++)
            {
                for (int col = 0; col < cellCollection.ColCnt; col++)
                {
                    Cell cell = cellCollection.CellArray[row, col];
                    if (cell != null)
                    {
                        Cell newCell = new Cell(pageInfo);
                        newCell.CloneCell(cell, true, true);
                        cellArrayTemp[row, col] = newCell;
                    }
                }
            }

            //Now assign object member variables

            this.cellArray = cellArrayTemp;
            // containsData is not copied, so a clone starts out as not suppressed.
            this.arrayRowCnt = cellCollection.arrayRowCnt;
            this.arrayColCnt = cellCollection.arrayColCnt;
            this.rowCnt = cellCollection.rowCnt;
            this.groupBreakValue = cellCollection.groupBreakValue;           
        }

        /// <summary>
        /// Determines if specified row has mapped cells.
        /// This is used only when we are suppressing entity/cartesian join fields.
        /// Rows with mapped cells cannot be suppressed unless we are only
        /// grouping by unmapped expression.
        /// </summary>
        /// <param name="row">Row to check</param>
        /// <returns>true is this row does not have any mapped cells</returns>
        public bool IsRowEmpty(int row)
        {
            for (int col = 0; col < cellArray.GetLength(1); col++)
            {
                // A cell that exists but has empty text does not stop the row from counting as
                // empty.
                if (cellArray[row, col] != null && cellArray[row, col].Text != "")
                {
                    return false;
                }
            }
            return true;
        }

        public Cell GetCellById(int id)
        {
            Cell[,] arr = cellArray;

            // Scans the whole allocated array, including rows beyond RowCnt, and returns the first
            // cell with the given id.
            int rowUpper = arr.GetUpperBound(0);
            int colUpper = arr.GetUpperBound(1);
            for (int rowIdx = arr.GetLowerBound(0); rowIdx <= rowUpper; rowIdx++)
            {
                for (int colIdx = arr.GetLowerBound(1); colIdx <= colUpper; colIdx++)
                {
                    Cell cell = arr[rowIdx, colIdx];
                    if (cell != null && cell.Id == id)
                    {
                        return cell;
                    }
                }
            }
            return null;
        }

        public void SetDimensions(int arrayRowCnt, int arrayColCnt)
        {
            this.arrayRowCnt = arrayRowCnt;
            this.arrayColCnt = arrayColCnt;
            // Replaces the array and discards any existing cells; rowCnt is left unchanged.
            cellArray = new Cell[arrayRowCnt, arrayColCnt];
        }

        public Cell GetCell(int row, int col)
        {
            // Rows past the allocated count trigger growth, but the column index must already be
            // within ColCnt.
            if (row >= arrayRowCnt)
            {
                ExpandArray(row);
            }
            // Slots are filled lazily, so every call returns a cell, creating an empty one the
            // first time a slot is read.
            Cell cell = cellArray[row, col];
            if (cell == null)
            {
                cell = new Cell(pageInfo);
                cellArray[row, col] = cell;                
            }
            return cell;
        }
        public void RemoveRowAt(int row)
        {
            // Decrease the rowspan for the row above it
            for (int rowIdx = 0; rowIdx <= row; rowIdx++)
            {                
                for (int consIdx = 0; consIdx < arrayColCnt; consIdx++)
                {
                    Cell cell = cellArray[rowIdx, consIdx];
                    // Shrinks every span that covers the removed row, including a spanning cell on
                    // that row itself; a cell at row 2 with span 3 covers rows 2 to 4, so removing
                    // row 3 leaves it with span 2.
                    if (cell != null && cell.RowSpan > 1 && cell.Row <= row && cell.Row + cell.RowSpan > row)
                    {
                        cell.RowSpan--;
                    }
                }
            }

            // Shift the following rows up by one.
            for (int rowIdx = row + 1; rowIdx < rowCnt; rowIdx++)
            {
                for (int colIdx = 0; colIdx < arrayColCnt; colIdx++)
                {                    
                    // Moves each later row up one slot and nulls the old slot, which leaves the
                    // last used row empty.
                    cellArray[rowIdx - 1, colIdx] = cellArray[rowIdx, colIdx];
                    cellArray[rowIdx, colIdx] = null;
                }
            }
            // Writes the field directly, so containsData is not touched.
            rowCnt--;
        }
        /// <summary>
        /// Adjusts the spans covering a row without moving any rows or changing RowCnt.
        /// </summary>
        public void DecrementRowSpan(int row)
        {
            for (int rowIdx = 0; rowIdx < row; rowIdx++)
            {
                for (int col = 0; col < arrayColCnt; col++)
                {
                    Cell cell = cellArray[rowIdx, col];
                    // Unlike RemoveRowAt, only rows strictly above are scanned.
                    if (cell != null && cell.RowSpan > 1 && cell.Row <= row && cell.Row + cell.RowSpan > row)
                    {
                        cell.RowSpan--;
                    }
                }
            }
        }
        public void ClearCells()
        {
            for (int row = 0; row < arrayRowCnt; row++)
            {
                for (int col = 0; col < arrayColCnt; col++)
                {
                    if (cellArray[row, col] != null)
                    {
                        // Clears each cell in place; the cells themselves, RowCnt and the array
                        // size all stay as they are.
                        cellArray[row, col].ExecuteClear();
                    }
                }
            }
        }

        public int ArrayRowCnt
        {
            get
            {
                return arrayRowCnt;
            }
        }

        public int RowCnt
        {
            get
            {
                return rowCnt;
            }
            set
            {
                rowCnt = value;
                // Raising RowCnt past the allocated rows grows the array to fit, while lowering it
                // leaves the array size unchanged.
                if (value > 0)
                {
                    containsData = true;
                }
                if (rowCnt > arrayRowCnt)
                {
                    ExpandArray(rowCnt);
                }
            }
        }
        public bool IsCollectionSuppressed
        {
            get
            {
                // True only once the collection has held rows set through RowCnt and now has none;
                // a new collection with zero rows is not suppressed.
                return containsData && RowCnt == 0;
            }
        }
        public int ColCnt
        {
            get
            {
                return arrayColCnt;
            }
        }

        public string GroupBreakValue
        {
            get
            {
                return groupBreakValue;
            }
            set
            {
                groupBreakValue = value;
            }
        }
        public Cell[,] CellArray
        {
            get
            {
                return cellArray;
            }
        }
        /// <summary>
        /// Clone the row, and provide an array index
        /// </summary>
        /// <param name="row"></param>
        /// <param name="index"></param>
        public void SetRow(Row row, int index)
        {
            // Grows to exactly index + 1 rows when needed, and raises RowCnt to cover the index
            // without ever lowering it.
            if (index + 1 > arrayRowCnt)
            {
                ExpandArray(index);
            }

            if (index + 1 > rowCnt)
            {
                rowCnt = index + 1;
            }

            // Each source cell is cloned into the same column, so the row must have no more cells
            // than ColCnt.
            for (int col = 0; col < row.Cells.Count; col++)
            {
                Cell cell = row.Cells[col];
                Cell lclCxCell = new Cell(pageInfo);
                lclCxCell.CloneCell(cell, true, true);
                cellArray[index, col] = lclCxCell;
            }
        }

        public PageInfo PageInfo
        {
            get
            {
                return pageInfo;
            }
        }
        private void ExpandArray(int row)
        {
            // Allocates exactly row + 1 rows with the same column count and copies over the
            // existing rows; any new rows stay null.
            Cell[,] newCellArray = new Cell[row + 1, arrayColCnt];

            for (int rowIdx = 0; rowIdx < arrayRowCnt; rowIdx++)
            {
                for (int colIdx = 0; colIdx < arrayColCnt; colIdx++)
                {
                    newCellArray[rowIdx, colIdx] = cellArray[rowIdx, colIdx];
                }
            }
            cellArray = newCellArray;
            arrayRowCnt = row+1;            
        }
    }


}
