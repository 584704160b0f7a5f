/*
 * Builds a linked report execution from a link clicked in a parent report. The constructor picks
 * Html when the report allows it and then adds filters in batches: first the link's field names
 * and values, then the parent's dynamic filters, and finally the calling execution's own filters
 * and parameters when it carries report custom data. A filter whose fields the report lacks is
 * either retried after joining one more entity or skipped. The firstFilter and lastFilter fields
 * track each batch so that a batch can be bracketed as a single group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Execute
{
    public class ExecuteReportAsLinked : ExecuteReport
    {
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Both fields track the current batch of added filters; they are null between batches.
        /// </summary>
        Filter firstFilter = null;
        Filter lastFilter = null;

        public ExecuteReportAsLinked(PageInfo pageInfo, Report parentReport, Report report, String linkedFieldNameStr, String linkedValueStr, bool hasCondition, IExecution execute)
            : base(pageInfo, report, report.IsExportTypeAllowed(wrExportType.Html) ? wrExportType.Html : report.ExecExportType, true)
        {
            // Customer Request: Linked reports ignore the Display Configuration, and rather follow the Simulate Report Setting from 
            //                   the parent report. We wouldn't want a parent to be displayed as html if the config says load a new tab.  
            Report.SimulatePdf = pageInfo.SetupData.General.LinkedReportDisplay == wrLinkedReportDisplay.NewTab ? pageInfo.Report.SimulatePdf : false;

            Report.IncludeSetupInfo = "No";

            // The order matters: each call forms its own bracketed group, so the link, parent and
            // base filters end up in separate groups.
            AddStandardFilters(linkedFieldNameStr, linkedValueStr, hasCondition);
            AddParentReportFilters(parentReport);
            // Base filters and parameters are added only when the calling execution's custom data
            // is ReportCustomData.
            if (execute.Custom is ReportCustomData)
            {
                ReportCustomData reportCustom = (ReportCustomData)execute.Custom;
                AddBaseReportFilters(reportCustom.ExecFilters);
                AddBaseReportParameters(reportCustom.ExecParameters);
            }
        }

        private void AddStandardFilters(String linkedFieldNameStr, String linkedValueStr, bool hasCondition)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(String.Format("linkedFieldNameStr:{0} linkedValueStr:{1} hasCondition:{2}", linkedFieldNameStr, linkedValueStr, hasCondition));
            }

            String[] linkedFieldNames = Utilities.SplitString(linkedFieldNameStr, "[wrFieldSeparator]");
            // With no field names there is nothing to filter on, so no standard filters are added.
            if (linkedFieldNames.Length == 0)
            {
                return;
            }

            ReportFilterCollection stdFilters = new ReportFilterCollection(pageInfo);

            // Without a condition, values pair with names by position: names A[wrFieldSeparator]B
            // with values 1[wrFieldSeparator]2 give A=1 and B=2. With a condition, the string
            // holds rows split on |^|, and each row is split again on [wrFieldSeparator].
            String[] linkedFieldValues = Utilities.SplitString(linkedValueStr, hasCondition ? "|^|" : "[wrFieldSeparator]");
            // The count check applies only to the unconditioned form; in the conditioned form each
            // non-empty row is indexed by field position, so it must hold a value for every field.
            if (!hasCondition && linkedFieldNames.Length != linkedFieldValues.Length)
            {
                String error = String.Format("Found {0} fields but only {1} values.", linkedFieldNames.Length, linkedFieldValues.Length);
                logger.Error(error);
                throw new Exception(error);
            }

            for (int i = 0; i < linkedFieldNames.Length; i++)
            {
                linkedFieldNames[i] = Entity.ReplaceLanvalinFormulaFields(pageInfo, linkedFieldNames[i]);
                Filter stdFilter = new Filter(pageInfo);
                stdFilter.FilterText = linkedFieldNames[i];

                if (hasCondition == false)
                {
                    stdFilter.Value = linkedFieldValues[i];
                }
                else
                {
                    // Each field becomes one OneOf filter that collects that field's value from
                    // every row. For example, rows 1[wrFieldSeparator]x|^|2[wrFieldSeparator]y
                    // give field 0 the values 1 and 2, and field 1 the values x and y.
                    stdFilter.Operator = wrFilterOperator.OneOf;
                    foreach (String linkedFieldValue in linkedFieldValues)
                    {
                        // Empty rows are skipped so they add no blank value.
                        if (linkedFieldValue == "")
                        {
                            continue;
                        }

                        String[] linkedFieldValuesForCondition = Utilities.SplitString(linkedFieldValue, "[wrFieldSeparator]");
                        stdFilter.AddValue(linkedFieldValuesForCondition[i]);
                    }
                }

                stdFilters.Add(stdFilter);
            }

            // Standard filters go through the same join-aware path as the parent filters.
            AddLinkedReportFilters(stdFilters);
        }

        /// <summary>
        /// Adds the dynamic filters of the parent report to this linked report.
        /// </summary>
        /// <param name="parentReport"></param>
        private void AddParentReportFilters(Report parentReport)
        {
            if (parentReport != null)
            {
                AddLinkedReportFilters(parentReport.DynamicFilters.GetReportFilterCollection(pageInfo));
            }
        }

        /// <summary>Applies the filters to the report.</summary>
        private void AddLinkedReportFilters(ReportFilterCollection inFilters)
        {
            // A true result means at least one filter was added. Any filters skipped in that pass
            // for missing fields get no join attempt.
            if (AddLinkedReportFiltersAttempt(Report, inFilters))
            {
                return;
            }

            // else join to the common entity 
            IDictionary<String, Object> entities = new Dictionary<String, Object>();
            // Collects each distinct entity that the filters reference. Formula filters can
            // reference several fields, found with DataFieldRegex, while plain filters name one.
            // The dictionary values are unused; only the keys matter.
            foreach (Filter inFilter in inFilters)
            {
                if (inFilter.IsFormula)
                {
                    foreach (System.Text.RegularExpressions.Match m in EntityColumnsCollection.DataFieldRegex.Matches(inFilter.FilterText))
                    {
                        string entityName = Utilities.GetEntityName(m.Value);
                        if (!entities.ContainsKey(entityName))
                        {
                            entities.Add(entityName, null);
                        }
                    }
                }
                else
                {
                    String entityName = Utilities.GetEntityName(inFilter.FilterText);
                    if (!entities.ContainsKey(entityName))
                    {
                        entities.Add(entityName, null);
                    }
                }
            }

            // Only the first entity the report can join is added. After the joins are rebuilt the
            // filters are tried once more and the loop stops, so filters that still don't resolve
            // are dropped.
            foreach (KeyValuePair<String, Object> entity in entities)
            {
                String entityName = entity.Key;
                if (Report.Entities.DoesJoin(entityName))
                {
                    Entity addEntity = pageInfo.SetupData.Entities.GetEntity(entityName, false, true);
                    Report.Entities.Add(addEntity);
                    Report.CreateJoins();

                    AddLinkedReportFiltersAttempt(Report, inFilters);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds each input filter whose fields all resolve in the report's entities and returns
        /// whether any was added; filters that don't resolve are skipped.
        /// </summary>
        private bool AddLinkedReportFiltersAttempt(Report report, ReportFilterCollection inFilters)
        {
            bool addedFilters = false;
            foreach (Filter inFilter in inFilters)
            {
                bool missedFields = false;
                if (inFilter.IsFormula)
                {
                    foreach (System.Text.RegularExpressions.Match m in EntityColumnsCollection.DataFieldRegex.Matches(inFilter.FilterText))
                    {
                        // For a formula, one unresolved field is enough to skip the whole filter.
                        if (report.Entities.GetEntity(m.Value, false, true) == null)
                        {
                            missedFields = true;
                            break;
                        }
                    }
                }
                else
                {
                    if (report.Entities.GetEntity(inFilter.FilterText, false, true) == null)
                    {
                        missedFields = true;
                    }
                }

                if (missedFields == false)
                {
                    // When the filter text names a known column, the new filter takes that
                    // column's full name and format type; otherwise it keeps the raw text with
                    // DataType.None.
                    EntityColumn entityColumn = report.Entities.EntityColumns.GetColumn(inFilter.FilterText, null);
                    Filter stdFilter = new Filter(pageInfo, entityColumn != null ? entityColumn.FormatDataType : Constants.DataType.None);
                    stdFilter.FilterText = entityColumn != null ? entityColumn.FullName : inFilter.FilterText;
                    stdFilter.Operator = inFilter.Operator;
                    stdFilter.DataValues = inFilter.DataValues;
                    stdFilter.AndFlag = true;
                    report.ExecFilters.Add(stdFilter);
                    // Records this filter as part of the current batch so WrapFilterGroup can
                    // bracket it.
                    CheckFilterGroup(stdFilter);
                    addedFilters = true;
                }
            }

            if (addedFilters)
            {
                // The batch is wrapped only when this pass added filters; wrapping also resets the
                // tracking for the next batch.
                WrapFilterGroup();
            }

            return addedFilters;
        }

        private void AddBaseReportFilters(String filterStr)
        {
            ReportFilterCollection filters = new ReportFilterCollection(pageInfo);
            filters.DelimitedString = filterStr;
            foreach (Filter filter in filters)
            {
                // A filter is kept only if every entity name it references resolves in the report.
                // No join is tried here, so a filter naming an unknown entity is dropped.
                bool delimitersFound = true;
                // to account for formula fields, we will look for all delimited field names
                foreach (String delimitedField in filter.EntityNames)
                {
                    if (Report.Entities.GetEntity(delimitedField, false, true) == null)
                    {
                        delimitersFound = false;
                    }
                }

                if (delimitersFound == true)
                {
                    Report.ExecFilters.Add(filter);
                    CheckFilterGroup(filter);
                }
            }

            // Unlike the attempt method, this wraps even when nothing was added; with zero filters
            // or one filter it only resets the tracking.
            WrapFilterGroup();
        }

        private void AddBaseReportParameters(String parameterStr)
        {
            ReportParameterCollection parameters = new ReportParameterCollection(pageInfo);
            // The delimited string is parsed into parameters, which are appended to the report's
            // exec parameters.
            parameters.ExecDelimitedString = parameterStr;
            Report.ExecParameters.AddRange(parameters);
        }

        private void CheckFilterGroup(Filter filter)
        {
            // firstFilter is set once per batch, while lastFilter moves with every call.
            if (firstFilter == null)
            {
                firstFilter = filter;
            }
            lastFilter = filter;
        }

        private void WrapFilterGroup()
        {
            if (firstFilter != null && lastFilter != null)
            {
                // A batch of two or more filters gets one more group start on its first filter and
                // one more group end on its last, which brackets the batch. For example, F1, F2,
                // F3 become (F1 F2 F3). A single filter gets no brackets.
                if (firstFilter != lastFilter)
                {
                    firstFilter.GroupStartCnt++;
                    lastFilter.GroupEndCnt++;
                }
            }

            // Resets the tracking so the next batch starts its own group.
            firstFilter = null;
            lastFilter = null;
        }

    }
}
