using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Definitions;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A docked dynamic filter
	/// </summary>
	public class ReportDockedDynamicFilter : ReportDynamicFilter
	{
		/// <summary>The id of the companion filter, if any</summary>
		public string CompanionId { get; set; }

		public override wrFilterType FilterType
		{
			get { return wrFilterType.Docked; }
		}

		public override wrFilterOperator FilterOperator
		{
			get { return wrFilterOperator.EqualTo; }
		}

		internal static ReportDockedDynamicFilter LoadSpecific(DataRow dr)
		{
			// The companionid column is optional; when it is missing or blank, CompanionId stays
			// null.
			ReportDockedDynamicFilter dynamicFilter = new ReportDockedDynamicFilter();

			if (dr.Table.Columns.Contains("companionid") && !string.IsNullOrWhiteSpace(dr["companionid"].ToString()))
			{
				dynamicFilter.CompanionId = dr["companionid"].ToString();
			}

			return dynamicFilter;
		}
	}
}
