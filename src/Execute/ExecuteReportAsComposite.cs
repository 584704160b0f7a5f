using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Composite;

namespace QuaneVo.Api.Execute
{
    /// <summary>
    /// Provides all functionality to execute a <see cref="Report"/> and export the output. 
    /// The Report maintans execution properties which are reset when creating a new object.
    /// The page properties are set when add the execution objects.
    /// </summary>
    public abstract class ExecuteReportAsComposite : QuaneVo.Api.Execute.ExecuteReport
    {
        public ExecuteReportAsComposite(PageInfo pageInfo, Report report, wrExportType exportType) :
            base(pageInfo, report, exportType, true)
        { }

        public ExecuteReportAsComposite(PageInfo pageInfo, Report report, 
            wrExportType exportType, Guid Id) :
            base(pageInfo, Id, report, exportType, true, false)
        { }

        #region "Create Executions"

        /// <summary>
        /// Creatws the execution filter values for the report.
        /// </summary>
        /// <param name="filterValues"></param>
        public void CreateExecFilters(List<FilterValue> filterValues)
        {
            // always defaults the report filters
            this.Report.CreateExecFilters(true);

            // Each supplied value overrides the defaulted filter at its ReportFilterIndex. An
            // empty list keeps the defaults, which are still validated below. A null list throws.
            foreach (FilterValue value in filterValues)
            {
                // This Filter only gathers the text, operator and data values in the form
                // SetFilter takes. It is not kept afterwards.
                Filter filter = new Filter(this.pageInfo);
                filter.FilterText = value.DisplayName;
                filter.Operator = value.Operator;                
                foreach (FilterValueItem item in value.Values)
                    filter.AddValue(item.Value);
                this.Report.ExecFilters.SetFilter(value.ReportFilterIndex, filter.FilterText, filter.Operator, filter.DataValues, value.AddFilterWhenMissing, true);
            }
            // validate the valules set
            this.Report.ExecFilters.ExecuteValidate();
        } // end create filters

        /// <summary>
        /// Creates the execution parameters for the report.
        /// </summary>
        /// <param name="parameterValues"></param>
        public void CreateExecParameters(List<ParameterValue> parameterValues)
        {
            // The collection is always built new from the supplied values, so an empty list gives
            // an empty collection rather than null.
            ReportParameterCollection collection = GetParameterValues(parameterValues);

            // Every parameter is added first, and then the whole collection is applied in a single
            // call.
            foreach(Parameter parameter in collection)
                this.Report.ExecParameters.Add(parameter.Id, parameter.SaveValue, parameter.SaveDisplayValue);

            if (collection != null)
                this.Report.ExecParameters.SetFromCollection(collection, true);

        } // end exec parameters

        /// <summary>
        /// The name, value and display value are passed across as given, with no lookup or check
        /// here.
        /// </summary>
        private ReportParameterCollection GetParameterValues(List<ParameterValue> parameterValues)
        {
            ReportParameterCollection collection = new ReportParameterCollection(this.pageInfo);
            foreach (ParameterValue parameter in parameterValues)
            {
                collection.Add(parameter.Name, parameter.Value, parameter.DisplayValue);
            }
            return collection;
        } // end get parameters
        #endregion // end create executions
    }
}
