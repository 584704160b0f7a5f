using System;
using System.Data;
using QuaneVo.Api.Common;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.Reports
{

    /// <summary>
    /// A cell variable data provider that supports sorting rows in a datatable
    /// </summary>
    public class SortValueProvider : ICellVariableValueProvider  
    {
        /// DataColumnCollection for data the data provider is reading from
        private DataColumnCollection columns;

        /// The row the data provider is currently getting values from
        private object[] sortRow;

        PageInfo pageInfo;

        /// <summary>
        /// Indicates whether filters are written out using entity names, or
        /// column names
        /// </summary>
        bool useEntityNames;

        /// <summary>
        /// Creates a new sort value provider that will read from the given columns
        /// </summary>
        public SortValueProvider(PageInfo pageInfo, DataColumnCollection columns, bool useEntityNames)
        {
            this.columns = columns;
            this.pageInfo = pageInfo;
            this.useEntityNames = useEntityNames;
        }

        /// <summary>
        /// Returns the value of the current sort row for the given cell variable.<br/>
        /// <br />Using this value provider, you may request data field cell variables for the current row.
        /// </summary>
        public string GetValue(CellVariable variable, bool convertNullToBlank = true)
        {
            if (!(variable is CellDataField))
                throw new Exception("SortValueProvider can only provide values for data fields");

            if (sortRow == null)
                throw new Exception("Current sort row must be set using SetCurrentSortRow before GetValue is called");

            CellDataField dataField = (CellDataField)variable;

            DataColumn column = columns[GetDataColumnName(dataField.Name.Replace("{", "").Replace("}", ""))];
            
            if (sortRow[column.Ordinal] == DBNull.Value)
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
                return ((DateTime)sortRow[column.Ordinal]).ToString("yyyy-MM-dd HH:mm:ss.fff", this.pageInfo.InvariantCulture);

            return sortRow[column.Ordinal].ToString();
        }

        /// <summary>
        /// Sets the current sort row, to be used for calls to the GetValue method.
        /// </summary>
        public void SetCurrentSortRow(object[] row)
        {
            this.sortRow = row;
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
                return Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(fullFieldName));
            }
        }
    }
}
