/*
 * Holds a selected chart point's data label and series label as public strings.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.ExpressView
{
	public class ExpressViewChartSelectedPoint
	{
		public string DataLabel;
		public string SeriesLabel;
	}
}
