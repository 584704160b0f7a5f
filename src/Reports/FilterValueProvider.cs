using System;
using System.Data;
using QuaneVo.Api.Common;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A cell variable data provider that supports filtering rows in a datatable
    /// </summary>
    public class FilterValueProvider : ICellVariableValueProvider
    {
        /// DataColumnCollection for data the data provider is reading from
        private DataColumnCollection columns;

        /// The row the data provider is currently getting values from
        private DataRow filterRow;

        /// <summary>
        /// Supplies the invariant culture used to format dates, and resolves mnemonics to database
        /// names.
        /// </summary>
        PageInfo pageInfo;

        /// <summary>
        /// Indicates whether filters are written out using entity names, or
        /// column names
        /// </summary>
        bool useEntityNames;

        /// <summary>
        /// Creates a new filter value provider that will read from the given columns
        /// </summary>
        public FilterValueProvider(PageInfo pageInfo, DataColumnCollection columns, bool useEntityNames)
        {
            this.columns = columns;
            this.pageInfo = pageInfo;
            this.useEntityNames = useEntityNames;
        }

        /// <summary>
        /// Returns the value of the current filter row for the given cell variable.<br/>
        /// <br />Using this value provider, you may request data field cell variables for the current row.
        /// </summary>
        public string GetValue(CellVariable variable, bool convertNullToBlank = true)
        {
            // The exception messages name the sort provider and SetCurrentSortRow; on this class
            // the row is set with SetCurrentFilterRow.
            if (!(variable is CellDataField))
                throw new Exception("SortValueProvider can only provide values for data fields");

            if (filterRow == null)
                throw new Exception("Current sort row must be set using SetCurrentSortRow before GetValue is called");

            CellDataField dataField = (CellDataField)variable;

            // Braces are stripped first, so "{Orders.Date}" is looked up as "Orders.Date".
            DataColumn column = columns[GetDataColumnName(dataField.Name.Replace("{", "").Replace("}", ""))];
            
            // Null dates become DateTime.MinValue in a fixed format, so date comparisons still see
            // a valid, lowest-sorting value.
            if (filterRow[column.Ordinal] == DBNull.Value)
            {
                // Must convert datetimes differently, otherwise filter won't be applied correctly
                if (column.DataType == typeof(DateTime))
                    return DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss.fff", this.pageInfo.InvariantCulture);
                else if (!convertNullToBlank)
                {
                    return null;
                }
                else
                {
                    return "";
                }
            }

            // Must convert datetimes differently, otherwise filter won't be applied correctly
            if (column.DataType == typeof(DateTime))
                return ((DateTime)filterRow[column.Ordinal]).ToString("yyyy-MM-dd HH:mm:ss.fff", this.pageInfo.InvariantCulture);

            // Values other than dates use their default ToString.
            return filterRow[column.Ordinal].ToString();
        }

        /// <summary>
        /// Sets the current filter row, to be used for calls to the GetValue method.
        /// </summary>
        public void SetCurrentFilterRow(DataRow row)
        {
            this.filterRow = row;
        }

        /// <summary>
        /// In row files, the source data is the raw DB data, which means the data column
        /// name is not the entity name.column name mnemonic. In the data files, we wrote
        /// it out with the entity name included, so when using data files, the incoming column
        /// name is entityname.columnname, but when running a report, the column name is 
        /// dbname.tablename.columnname.  This checks to see whether it needs to convert the 
        /// mnemonic to the database column name.
        /// </summary>
        private string GetDataColumnName(string fullFieldName)
        {
            if (this.useEntityNames)
            {
                return fullFieldName;
            }
            else
            {
                // An unknown mnemonic comes back unchanged, so its own column part is used.
                return Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(fullFieldName));
            }
        }
    }
}
