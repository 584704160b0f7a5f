/*
 * Base class for composite executions: it passes a new or supplied id to ActiveLocalExecution, and
 * Prepare copies a report item's parameter and filter values onto a child execution before that
 * child runs.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Composite;

namespace QuaneVo.Api.Execute
{
    public abstract class ExecuteComposite : ActiveLocalExecution
    {
        public ExecuteComposite(PageInfo pageInfo, CompositeReport report, wrExportType exportType)
            : base(pageInfo, System.Guid.NewGuid(), report, exportType)
        {
        }

        public ExecuteComposite(PageInfo pageInfo, CompositeReport report, wrExportType exportType, System.Guid guid)
            : base(pageInfo, guid, report, exportType)
        {
        }

        /// <summary>
        /// Parameters are created before filters; callers call Prepare after building the child and
        /// before ExecuteSync.
        /// </summary>
        protected void Prepare(ExecuteReportAsComposite execute, CompositeReportItem reportItem)
        {
            execute.CreateExecParameters(reportItem.ParameterValues);
            execute.CreateExecFilters(reportItem.FilterValues);
        }
    }
}
