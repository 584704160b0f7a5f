using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The tabulated values of a cross-tab, in display order.
    /// </summary>
    public class ReportCrossTabTabulationCollection : List<ReportCrossTabTabulation>
    {
        /// <summary>
        /// Copies every tabulation, in order, into the given cross-tab; its headers must be
        /// cloned first.
        /// </summary>
        public ReportCrossTabTabulationCollection Clone(ReportCrossTab crossTab)
        {
            ReportCrossTabTabulationCollection tabulations = new ReportCrossTabTabulationCollection();
            foreach (ReportCrossTabTabulation tabulation in this)
            {
                tabulations.Add(tabulation.Clone(crossTab));
            }
            return tabulations;
        }

        /// <summary>
        /// Adds one row per tabulation to the named table, each linked to the cross-tab row.
        /// </summary>
        public void Save(DataSet ds, string table, DataRow dr)
        {
            foreach (ReportCrossTabTabulation tabulation in this)
            {
                tabulation.Save(ds, table, dr);
            }
        }

        /// <summary>
        /// Reads the tabulations from the cross-tab's child rows of the named table.
        /// </summary>
        public static ReportCrossTabTabulationCollection Load(ReportCrossTab crossTab, string table, DataRow[] rows)
        {
            ReportCrossTabTabulationCollection tabulations = new ReportCrossTabTabulationCollection();
            foreach (DataRow row in rows)
            {
                tabulations.Add(ReportCrossTabTabulation.Load(crossTab, table, row));
            }
            return tabulations;
        }
    }
}
