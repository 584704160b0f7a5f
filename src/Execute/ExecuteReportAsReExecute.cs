using System.Collections.Generic;

using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Execute
{
    /// <summary>
    /// Runs a report again from a finished execution's saved data, restoring its filters,
    /// parameters, sort directions and row overflow flag.
    /// </summary>
    public class ExecuteReportAsReExecute : ExecuteReport
    {
        public IExecution BaseExecute { get; private set; }
        private Filter firstFilter; // First filter of a section being copied, that is wrapped in ()
        private Filter lastFilter; // Last filter of a section being copied, that is wrapped in ()
        private List<bool> originalAscending = new List<bool>();

        public ExecuteReportAsReExecute(PageInfo pageInfo, System.Guid id, Report report, wrExportType exportType, IExecution execute, bool sortChanged = false)
            : base(pageInfo, id, report, exportType, true, sortChanged)
        {
            // These two are saved before ApplyState overwrites them from the original run, then
            // put back. The constructor therefore keeps the caller's values.
            bool simulatePdf = report.SimulatePdf;
            string includeSetupInfo = report.IncludeSetupInfo;

            this.BaseExecute = execute;
            ApplyState();

            report.SimulatePdf = simulatePdf;
            report.IncludeSetupInfo = includeSetupInfo;
        }

        public ExecuteReportAsReExecute(PageInfo pageInfo, Report report, wrExportType exportType, IExecution execute)
            : base(pageInfo, report, exportType, true)
        {
            this.BaseExecute = execute;
            ApplyState();
        }

        private void ApplyState()
        {
            // Parent report may pass down original sorts.
            ExecuteReport.ReportCustomData executeCustomData = BaseExecute.Custom as ExecuteReport.ReportCustomData;
            if (BaseExecute is LocalExecution)
            {
                // Copying the overflow flag means a run that hit its row limit before is executed
                // again rather than served from truncated data.
                this.RowOverflow = ((LocalExecution)BaseExecute).RowOverflow; // Force a re-execute in the event the original execute overflowed
            }
            if (executeCustomData != null)
            {
                Report.SimulatePdf = executeCustomData.SimulatePdf; // Override so original values are used, because this is a clone so may get set differently
                Report.IncludeSetupInfo = executeCustomData.IncludeSetupInfo; // Override so original values are used, because this is a clone so may get set differently

                if (executeCustomData.ClearDynamicFiltersOnReExecute)
                    Report.DynamicFilters.Clear();

                // Exec filters are replaced, not merged, so only the original run's filters apply.
                Report.ExecFilters.Clear();
                AddBaseReportFilters(executeCustomData.ExecFilters);
                AddBaseReportParameters(executeCustomData.ExecParameters);
                originalAscending = executeCustomData.OriginalSortAscending;
            }
        }

        /// <summary>
        /// Restores saved filters whose entity is still on the report. Each filter is added at most
        /// once, however many of its entity names match.
        /// </summary>
        private void AddBaseReportFilters(string filterStr)
        {
            ReportFilterCollection reportFilters = new ReportFilterCollection(pageInfo);
            reportFilters.DelimitedString = filterStr;
            foreach (Filter filter in reportFilters)
            {
                foreach (string entityName in filter.EntityNames)
                {
                    // Filters that name an entity the report no longer has are dropped.
                    if (Report.Entities.GetEntity(entityName) != null) // If the entity list doesn't contain the filter's entity name, don't add it
                    {
                        // These aren't static filters, these are advanced filters that the user set with the Advanced
                        // Filter dialog box.
                        Report.ExecFilters.Add(filter);
                        // Wrap the filter group in ()
                        CheckFilterGroup(filter);
                        break;
                    }
                }
            }
            // Wrap the last one
            WrapFilterGroup();
        }

        private void AddBaseReportParameters(string parameterStr)
        {
            ReportParameterCollection reportParameters = new ReportParameterCollection(pageInfo);
            reportParameters.ExecDelimitedString = parameterStr;
            Report.ExecParameters.AddRange(reportParameters);
        }

        private void CheckFilterGroup(Filter filter)
        {
            if (firstFilter == null)
            {
                firstFilter = filter;
            }
            lastFilter = filter;
        }

        /// <summary>
        /// Wraps the filters added from first to last in one pair of parentheses, so they apply as
        /// a unit next to other filters. A single filter gets no wrap.
        /// </summary>
        private void WrapFilterGroup()
        {
            if (firstFilter != null && lastFilter != null && firstFilter != lastFilter)
            {
                firstFilter.GroupStartCnt++;
                lastFilter.GroupEndCnt++;
            }
            firstFilter = null;
            lastFilter = null;
        }

        /// <summary>
        /// Rebuilds the table from the original execution's stored data and index files. That is
        /// why the base must be a LocalExecution.
        /// </summary>
        public override ExecuteDataTable GetExecuteDataTable(List<int> dataRowIndexList = null, ExecuteDataTable.ExecuteDataMode EDMode = ExecuteDataTable.ExecuteDataMode.Standard)
        {
            LocalExecution localExecution = BaseExecute as LocalExecution;
            if (localExecution == null)
                throw new System.Exception("Re-execution must be done on the same application as the original, and must be after data processing has occurred");

            int? aggregatesIndex;
            bool? columnSummarized;
            List<string> orderedColumnInformation = GetColumnInformation(out aggregatesIndex, out columnSummarized);

            SetDataTagger(localExecution.DataTagger);
            executeFilters = new ExecuteFilters(pageInfo, Report.DynamicFilters, DataTagger);
            // Passing the original sort directions lets sorting reuse the saved data index.
            executeSorts = new ExecuteSorts(pageInfo, Report.ExecSorts, originalAscending, localExecution.DataIndexFn, orderedColumnInformation, aggregatesIndex, columnSummarized);

            // Only the first TopN item is checked.
            bool hasTopN = Report.TopNItems.Count > 0 && Report.TopNItems[0].UseTopNItem;

            return new ExecuteDataTable(pageInfo, localExecution.DataFn, executeFilters, executeSorts,  hasTopN);
        }

        /// <summary>
        /// False whenever database aggregation is switched off in setup. Otherwise the report's
        /// data builder decides.
        /// </summary>
        public bool CanAggregateInDatabase()
        {
            if (!pageInfo.SetupData.General.IsAggregateAndGroupInDatabase)
                return false;

            ExecuteDataBuilder executeData = new ExecuteDataBuilder(pageInfo, Report, null);

            return executeData.CanAggregateInDatabase();
        }
    }
}
