/*
 * A single-value slider filter that reports the SingleSlider type and EqualTo operator; its loader
 * returns an empty instance that the base Load fills from the row.
 */
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A SingleSlider dynamic filter
	/// </summary>
	public class ReportSingleSliderDynamicFilter : ReportDynamicFilter
	{
		public override wrFilterType FilterType
		{
			get { return wrFilterType.SingleSlider; }
		}

		public override wrFilterOperator FilterOperator
		{
			get { return wrFilterOperator.EqualTo; }
		}

		internal static ReportSingleSliderDynamicFilter LoadSpecific(DataRow dr)
		{
			return new ReportSingleSliderDynamicFilter();
		}
	}
}
