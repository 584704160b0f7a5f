namespace QuaneVo.Api.Common
{
    using System;
    using System.Text.RegularExpressions;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Columns of an HtmTable, which can include header columns.
    /// </summary>
    public class HtmTableColumnCollection : System.Collections.Generic.List<HtmTableColumn>
    {
        public HtmTable Table;
        public HtmTableColumnCollection(HtmTable table)
        {
            Table = table;
        }

        public HtmTableColumn AddNewColumn()
        {
            return AddNewColumn(Unit.Empty);
        }

        public HtmTableColumn AddNewColumn(int width)
        {
            return AddNewColumn(new Unit(width, UnitType.Pixel));
        }

        public HtmTableColumn AddNewColumn(Unit width)
        {
            // The column is appended at the end; cells of existing rows are not added here.
            HtmTableColumn col = new HtmTableColumn(this, width);
            Add(col);
            return col;
        }

        public HtmTableColumn GetColumn(int idx)
        {
            return this[GetIndex(idx)];
        }

        /// <summary>
        /// Returns the first column with this key, or null if there is none.
        /// </summary>
        public HtmTableColumn GetColumn(string key)
        {
            foreach (HtmTableColumn col in this)
            {
                if (col.Key == key)
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Converts an index from TELERIK's column control to 
        /// our column controll index
        /// </summary>
        /// <param name="idx">Index to convert</param>
        /// <returns>Converted index</returns>
        public int GetIndex(int idx)
        {
            // Set non header index to -1 to include the new header column
            // so it doesn't get lost & removes one for the index conversion
            int telerikIdx = -1;
            // Same mapping as the row version: header columns are skipped. For example, with
            // columns [header, a], idx 0 returns 1.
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
        /// Parses a column part of a given htm formatted string.
        /// </summary>
        /// <param name="html">Formatted <i>htm</i> string passed to the method.</param>
        public void Parse(string html)
        {
            // Get all <col\s?> - ?/></col> tags from the <colgroup> formatted string.
            string columnsPattern = @"(?<=<col\s).*?(?=/?>)";
            // Each match is the attribute text of a col tag, taken without the closing ">" or
            // "/>".
            MatchCollection mc = Regex.Matches(html, columnsPattern, RegexOptions.IgnoreCase);

            foreach (Match m in mc)
            {
                HtmTableColumn column = new HtmTableColumn(this, m.Value);
                Add(column);
            }
        }

        public HtmTableColumn GetColumnById(int colId)
        {
            foreach (HtmTableColumn col in this)
            {
                if (col.ColId == colId)
                    return col;
            }
            // Unlike GetColumn(key), a missing ColId throws instead of returning null.
            throw new Exception("HtmTableColumnCollection.GetColumnById; Unable to find ColId: " + colId.ToString());
        }
    }
}
