/*
 * Runs a report as one link in a chain of composite executions that write into a shared export
 * package. Both constructors hand off to Init, which marks the report as chained, keeps an
 * optional earlier local execution, and either reuses the package it was given or creates a new
 * one. When that local execution is set, rows are read from its data and index files through
 * filters and sorts built here rather than by the base class. GetUniqueColumnData then reads
 * through whichever filters and sorts were built last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Export;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Execute
{
    public class ExecuteReportAsChained : ExecuteReportAsComposite
    {
        private LocalExecution localExec;

        public ExecuteReportAsChained()
            :base(null, null, wrExportType.Default)
        {
        }
        public ExecuteReportAsChained(PageInfo pageInfo, Report report, wrExportType exportType, BaseExportPackage package, String downloadFn, bool isLast, LocalExecution execution = null)
            : base(pageInfo, report, exportType)
        {
            Init(package, exportType, downloadFn, isLast, execution);
        }
        public ExecuteReportAsChained(PageInfo pageInfo, Report report, wrExportType exportType, BaseExportPackage package, String downloadFn, bool isLast, Guid Id, LocalExecution execution = null)
            : base(pageInfo, report, exportType, Id)
        {
            Init(package, exportType, downloadFn, isLast, execution);
        }

        /// <summary>
        /// Shared setup for both constructors; the report is flagged as chained before anything
        /// else happens.
        /// </summary>
        private void Init(BaseExportPackage package, wrExportType exportType, String downloadFn, bool isLast, LocalExecution execution)
        {
            Report.ParentReportType = wrParentReportType.Chained;

            localExec = execution;
            if (package != null)
            {
                ExportPackage = package;
            }
            else
            {
                ExportPackage = CreateExportPackage(exportType, downloadFn);
            }
            // Only the link built with isLast true closes the package, so earlier links leave it
            // open for the next link to keep writing.
            ExportPackage.ShouldClose = isLast;
        }

        public override ExecuteDataTable GetExecuteDataTable(List<int> dataRowIndexList = null, ExecuteDataTable.ExecuteDataMode readMode = ExecuteDataTable.ExecuteDataMode.Standard)
        {
            // With no local execution the base class supplies the table; otherwise the rows come
            // from that execution's files.
            if (localExec == null)
            {
                return base.GetExecuteDataTable(dataRowIndexList, readMode);
            }
            else
            {
                // The tagger is taken from the local execution first, because the filters built
                // next are created with it.
                SetDataTagger(localExec.DataTagger);
                executeFilters = new ExecuteFilters(pageInfo, Report.DynamicFilters, DataTagger);
                bool? aggregatesAtEnd;
                int? groupingLvl;
                List<String> columns = GetColumnInformation(out groupingLvl, out aggregatesAtEnd);
                // Sorts use the local execution's index file together with the column layout,
                // grouping level and aggregate placement read just above.
                executeSorts = new ExecuteSorts(pageInfo, Report.ExecSorts, localExec.DataIndexFn, columns, groupingLvl, aggregatesAtEnd);
                return new ExecuteDataTable(pageInfo, localExec.DataFn, executeFilters, executeSorts, false);
            }
        }

        public void Save(PageInfo pageInfo)
        {
            // Persists this execution by wrapping it in a LocalExecution and saving that wrapper.
            var execution = new LocalExecution((ActiveLocalExecution)this);
            execution.Save(pageInfo);
        }

        /// <summary>
        /// Gets an array of all unique records in a column that are in the resultset after sorting and filtering, wtihout considering paging.
        /// </summary>
        public string[] GetUniqueColumnData(string column)
        {
            // The dictionary is used as a set: a repeated value overwrites the same key, so values
            // A, B, A give the keys A and B. If the column is missing, the result is an empty
            // array.
            Dictionary<string, int> toRet = new Dictionary<string, int>();
            // Reads DataFn through the current executeFilters and executeSorts, so the result
            // follows whatever filtering and sorting were set up last.
            ExecuteDataTable executeDataTable = new ExecuteDataTable(pageInfo, DataFn, executeFilters, executeSorts, false);
            if (executeDataTable.ContainsColumn(column))
            {
                while (executeDataTable.ReadNext())
                {
                    toRet[executeDataTable.GetCurrentValue(column, true)] = 1;
                }
            }
            return toRet.Keys.ToArray();
        }
    }
}
