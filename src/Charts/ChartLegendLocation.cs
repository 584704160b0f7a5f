/*
 * Enumerates chart legend placements; No is first, so it is the default value.
 */
using System.Security;
using System.Web.UI;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Charts
{
	public enum ChartLegendLocation
	{
		No,
		Left,
		Right,
		Top,
		Bottom
	}
}
