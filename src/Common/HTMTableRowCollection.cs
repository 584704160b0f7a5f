namespace QuaneVo.Api.Common
{
    using System;
    using System.Collections;    
    using System.Text.RegularExpressions;
    using System.Web.UI.WebControls;    

    /// <summary>
    /// List of script strings for a table.
    /// </summary>
    public class HtmTableScriptCollection : System.Collections.Generic.List<string>
    {
        public HtmTableScriptCollection() { }
    }


    /// <summary>
    /// Rows of an HtmTable, which can include header rows.
    /// </summary>
    public class HtmTableRowCollection : System.Collections.Generic.List<HtmTableRow>
    {
        public HtmTable Table;

        public HtmTableRowCollection(HtmTable table)
        {
            Table = table;
        }

        public HtmTableRow AddNewRow()
        {
            return AddNewRow(Table.DefaultRowHeight);
        }

        /// <summary>
        /// A negative height leaves Height unset. Each new row gets one cell per column that exists
        /// at this moment.
        /// </summary>
        public HtmTableRow AddNewRow(int height)
        {
            HtmTableRow row = new HtmTableRow(this);
            if (height >= 0) row.Height = new Unit(height, UnitType.Pixel);
            foreach (HtmTableColumn col in Table.Columns)
            {
                row.Cells.Add(new HtmTableCell(row, col));
            }
            Add(row);
            return row;
        }

        public HtmTableRow AddNewHeaderRow()
        {
            // The header uses no height. Its first cell spans every column, but the other cells
            // stay in Cells.
            HtmTableRow row = AddNewRow(-1);
            row.AddAttribute("data-header", 1);
            row.Cells[0].ColSpan = Table.Columns.Count;
            return row;
        }

        public HtmTableRow GetRow(int idx)
        {
            return this[GetIndex(idx)];
        }

        /// <summary>
        /// Converts an index from TELERIK's column control to 
        /// our column controll index
        /// </summary>
        /// <param name="idx">Index to convert</param>
        /// <returns>Converted index</returns>
        public int GetIndex(int idx)
        {
            // Set non header index to -1 to include the new header row
            // so it doesn't get lost & removes one for the index conversion
            int telerikIdx = -1;
            // Counts only non-header rows until reaching idx. For example, with rows [header, a,
            // b], idx 1 returns 2. An idx past the last non-header row throws
            // ArgumentOutOfRangeException.
            int arrayIdx = 0;
            while (telerikIdx != idx)
            {
                // IndexOf doesn't work with null tags
                // Only iterate if item is not header tag
                if (!this[arrayIdx].IsHeader) telerikIdx++;
                arrayIdx++;
            }

            // Remove the one for index conversion, return converted index
            return arrayIdx - 1; 
        }

        /// <summary>
        /// Parses a table part of a given <i>htm</i> formatted string.
        /// </summary>
        /// <param name="html">Formatted <i>htm</i> string passed to the method.</param>
        public void Parse(string html)
        {
            // Get all <tr> - </tr> tags from the <colgroup> formatted string.
            string rowsPattern = @"(?<=<tr\s?)[^>]*>.*?(?=</tr>)";
            // Each match holds the row's attributes and inner HTML, from just after "<tr" up to
            // "</tr>".
            MatchCollection mc = Regex.Matches(html, rowsPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match m in mc)
            {
                HtmTableRow row = new HtmTableRow(this, m.Value);
                // Hidden rows are dropped. When the table has a header, the first visible row
                // becomes the header row instead of being added.
                if (!row.Hidden)
                {
                    if (Table.HasHeader && Table.HeaderRow == null)
                        Table.SetHeaderRow(row);
                    else Add(row);
                }
            }
        }

        /// <summary>
        /// Sort the rows in the HtmTable, alterts both
        /// the parent list and each row.
        /// </summary>
        /// <param name="pageInfo">The PageInfo object.</param>
        /// <param name="colKey">A column key from which the row values will be extracted for comparison.</param>
        /// <param name="dataType">Defines the data type for the given column key values.</param>
        /// <param name="descending">Is comparison order levals currently at ascending or descending.</param>
        public void Sort(PageInfo pageInfo, string colKey, int dataType, bool descending)
        {
            // List.Sort is not stable, so rows with equal values may change order.
            // Only data rows are sorted; header rows keep their positions on the list.
            System.Collections.Generic.List<HtmTableRow> dataRows = FindAll(r => !r.IsHeader);
            dataRows.Sort(new HtmTableRowComparer(pageInfo, colKey, dataType, descending));
            int next = 0;
            for (int i = 0; i < Count; i++)
            {
                if (!this[i].IsHeader) this[i] = dataRows[next++];
            }
        }
    }

    /// <summary>
    /// A class used to compare properties of the HtmTableRow class.
    /// </summary>
    class HtmTableRowComparer : System.Collections.Generic.IComparer<HtmTableRow>
    {
        private PageInfo pageInfo;

        /// <summary>
        /// The key value identifier for the column to sort data by.
        /// </summary>
        private string colKey;

        /// <summary>
        /// The data type identifier of the values of the given column.
        /// </summary>
        private int dataType;

        /// <summary>
        /// Current order flag of the values of the given column.
        /// </summary>
        private bool descending;

        public HtmTableRowComparer(PageInfo pageInfo, string colKey, int dataType, bool descending)
        {
            this.pageInfo = pageInfo;
            this.colKey = colKey;
            this.dataType = dataType;
            this.descending = descending;
        }

        /// <summary>
        /// Compares two instances of the HtmTableRow class and reports current sorting order.
        /// </summary>
        /// <param name="rowX">First instance of the HtmTableRow to compare.</param>
        /// <param name="rowY">Second instance of the HtmTableRow to compare.</param>
        /// <returns>An integer value that indicates wether the data values of the 
        /// two given rows are equal or which one buts before or after on the rows list.</returns>
        public int Compare(HtmTableRow rowX, HtmTableRow rowY)
        {
            // Return zero to signify the header keeps its position on the list.
            if (rowX.IsHeader || rowY.IsHeader)
                return 0;

            // Grab the cell values from each of the compared rows rows.
            string x = rowX.Cells.GetCell(colKey).Text;
            // GetCell returns null for an unknown key, so colKey must match a column in both rows.
            string y = rowY.Cells.GetCell(colKey).Text;

            // The sort direction is left to DataValue.Compare.
            return DataValue.Compare(pageInfo, dataType, x, y, descending);
        }
    }
}
