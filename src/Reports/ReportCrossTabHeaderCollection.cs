using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The row or the column headers of a cross-tab, outermost first.
    /// </summary>
    public class ReportCrossTabHeaderCollection : List<ReportCrossTabHeader>
    {
        /// <summary>
        /// Copies every header, in order, into the given cross-tab.
        /// </summary>
        public ReportCrossTabHeaderCollection Clone(ReportCrossTab crossTab)
        {
            ReportCrossTabHeaderCollection headers = new ReportCrossTabHeaderCollection();
            foreach (ReportCrossTabHeader header in this)
            {
                headers.Add(header.Clone(crossTab));
            }
            return headers;
        }

        /// <summary>
        /// Adds one row per header to the named table, each linked to the cross-tab row.
        /// </summary>
        public void Save(DataSet ds, string table, DataRow dr)
        {
            foreach (ReportCrossTabHeader header in this)
            {
                header.Save(ds, table, dr);
            }
        }

        /// <summary>
        /// Reads the headers from the cross-tab's child rows, in row order.
        /// </summary>
        public static ReportCrossTabHeaderCollection Load(ReportCrossTab crossTab, DataRow[] rows)
        {
            ReportCrossTabHeaderCollection headers = new ReportCrossTabHeaderCollection();
            foreach (DataRow row in rows)
            {
                headers.Add(ReportCrossTabHeader.Load(crossTab, row));
            }
            return headers;
        }
    }
}
