/*
 * One report row: an ordered list of cells, empty when created.
 */
using System.Collections.Generic;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportRow
    {
        public List<ExecutedReportCell> Cells = new List<ExecutedReportCell>();
    }
}
