using System.Collections.Generic;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// One executed section of a JSON export: its rows, tagged with the section kind by Type.
    /// </summary>
    public abstract class ExecutedReportSection
    {
        public List<ExecutedReportRow> Rows = new List<ExecutedReportRow>();

        /// <summary>
        /// The section kind written to the JSON, such as "Detail" or "GroupHeader".
        /// </summary>
        public abstract string Type { get; }
    }
}
