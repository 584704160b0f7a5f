/*
 * Runs a dashboard report through the composite execution pipeline, except that Process always
 * throws, so no export is produced here.
 */
using System;
using System.Runtime.CompilerServices;
using QuaneVo.Api.Composite;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.Common;
using QuaneVo.Api.Export;



namespace QuaneVo.Api.Execute
{
    public class ExecuteDashboard: ExecuteComposite
    {
        /// <summary>
        /// The as cast yields null when ReportObject is not a DashboardReport.
        /// </summary>
        DashboardReport DashboardReport => ReportObject as DashboardReport;

        public ExecuteDashboard(PageInfo pageInfo, DashboardReport report, wrExportType exportType ) 
            : base( pageInfo, report, exportType )
        {
        }

        protected override wrExecuteReturnValue Process()
        {
            throw new NotImplementedException("Dashboards are only available via html execution");
        }

    }
}
