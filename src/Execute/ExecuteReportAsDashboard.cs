/*
 * Runs a report as a dashboard part: Html output, no simulated PDF or setup info, dynamic filters
 * emptied and flagged to be cleared on re-execution.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Execute
{
    public class ExecuteReportAsDashboard : ExecuteReportAsComposite
    {
        public ExecuteReportAsDashboard(PageInfo pageInfo, Report report) 
            : base(pageInfo, report, wrExportType.Html)
        {
            Report.ParentReportType = wrParentReportType.Dashboard;
            Report.SimulatePdf = false;
            Report.IncludeSetupInfo = "No";
            Report.DynamicFilters.Clear();
            ClearDynamicFiltersOnReExecute = true;
        }
    }
}
