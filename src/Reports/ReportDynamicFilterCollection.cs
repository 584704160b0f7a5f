/*
 * Holds a report's dynamic filters, validates them, converts those with values into report
 * filters, and saves or loads them as child rows under one parent row of the dynamicfilters table.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Data;
using QuaneVo.Api.Common;

using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Reports
{
    [Serializable()]
	public class ReportDynamicFilterCollection : List<ReportDynamicFilter>
	{
        #region Private Variables...
        private const string C_FILTER = "dynamicfilter";
        #endregion

		/// <summary>
		/// Linear search that returns the first filter whose Id equals id, or null.
		/// </summary>
		public ReportDynamicFilter GetById(string id)
		{
			foreach(ReportDynamicFilter filter in this)
			{
				if(filter.Id.Equals(id))
					return filter;	
			}
			return null;
		}
		public void Validate(PageInfo pageInfo, List<ReportValidationError> validationErrors)
		{
			// Invalid filters are reported and removed in place, and i is stepped back so the
			// element shifted into slot i is still checked. Example: with A, B, C and B invalid, B
			// is removed at i = 1 and C is then checked at i = 1.
			for(int i = 0; i < this.Count; i++)
			{
				ReportValidationErrorType errType = this[i].Validate(pageInfo);
				if(errType != ReportValidationErrorType.None)
				{
					validationErrors.Add(new ReportValidationError(errType));
					this.RemoveAt(i);
					i--;
				}
			}
		}
		public ReportFilterCollection GetReportFilterCollection(PageInfo pageInfo)
		{
			ReportFilterCollection reportFilters = new ReportFilterCollection(pageInfo);
			foreach(ReportDynamicFilter filter in this)
			{
				// Filters with no values add no report filter.
				if(filter.Values.Count > 0)
				{
					Filter reportFilter = new Filter(pageInfo);
					reportFilter.FilterText = filter.Text;
					reportFilter.Operator = filter.FilterOperator;
					foreach(string val in filter.Values)
						reportFilter.AddValue(val);
					reportFilters.Add(reportFilter);
				}
			}
			return reportFilters;

		}
		public void Save(PageInfo pageInfo, DataSet ds)
		{
			//add a child row for all the filters
			DataTable dtFilters = ds.Tables["dynamicfilters"];
			DataRow drFilters = dtFilters.NewRow();
			dtFilters.Rows.Add(drFilters);

			foreach(ReportDynamicFilter filter in this)
				filter.Save(pageInfo, ds, C_FILTER, drFilters);
        }
		public static ReportDynamicFilterCollection Load(PageInfo pageInfo, DataSet ds)
		{
			//create a collection to hold all the filters
			ReportDynamicFilterCollection filters = new ReportDynamicFilterCollection();
			if(ds != null)
			{
				//load the data into an empty collection
				DataTable dtFilters = ds.Tables["dynamicfilters"];
				if(dtFilters != null && dtFilters.Rows.Count > 0)
				{
					// Only the first dynamicfilters row is read, and its filters are found through
					// the dynamicfilters_dynamicfilter relation, matching how Save writes them.
					foreach(DataRow dr in dtFilters.Rows[0].GetChildRows("dynamicfilters_dynamicfilter"))
						filters.Add(ReportDynamicFilter.Load(pageInfo, dr));
				}
			}
			return filters;
		}
    }
}
