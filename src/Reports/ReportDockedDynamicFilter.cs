using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A docked dynamic filter
	/// </summary>
	public partial class ReportDockedDynamicFilter : ReportDynamicFilter
	{
		/// <summary>The id of the companion filter, if any</summary>
		public string CompanionId { get; set; }

		public override wrFilterType FilterType
		{
			get { return wrFilterType.Docked; }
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

		/// <summary>
		/// Writes the companion id read back by LoadSpecific.
		/// </summary>
		protected override void SaveSpecific(DataRow headerDr)
		{
			if (!string.IsNullOrWhiteSpace(CompanionId))
				headerDr["companionid"] = CompanionId;
		}
	}
}
