/*
 * Enumerates chart legend placements; None, listed first, is the default value.
 */
namespace QuaneVo.Api.ExpressView
{
	public enum ExpressViewChartLegendDisplay 
	{
		None,
		Right,
		Bottom
	}
}
