/*
 * Looks up columns in a list by their exact name.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class ReportDataColumnCollection : List<DataColumn>
    {
        public DataColumn GetDataColumn(string columnName)
        {
            // Returns the first column whose name matches exactly and throws when none does,
            // unlike Contains, which only reports whether one exists.
            DataColumn dataColumn = Find(delegate(DataColumn dc) { return dc.ColumnName == columnName; });
            if (dataColumn == null)
            {               
                throw new Exception("ReportDataColumnCollection.GetDataColumn: DataColumn not found: " + columnName);
            }
            return dataColumn;
        }

        public bool Contains(string columnName)
        {
            return Exists(delegate(DataColumn dc) { return dc.ColumnName == columnName; });
        }
    }
}
