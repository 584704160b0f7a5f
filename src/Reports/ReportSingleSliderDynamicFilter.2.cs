/*
 * A single-slider dynamic filter with a fixed equal-to operator; LoadSpecific returns a new
 * instance without reading the row.
 */
using System;
using System.Data;
using System.Xml.Serialization;

namespace QuaneVo.Api.Reports
{
    [Serializable()]
	public class ReportSingleSliderDynamicFilter : ReportDynamicFilter
	{
		internal static ReportSingleSliderDynamicFilter LoadSpecific(DataRow dr)
		{
			return new ReportSingleSliderDynamicFilter();
		}
			
		public override wrFilterType FilterType
		{
			get
			{
				return wrFilterType.SingleSlider;
			}
		}

        public override wrFilterOperator FilterOperator
        {
            get
            {
                return wrFilterOperator.EqualTo;
            }
        }
    }
}
