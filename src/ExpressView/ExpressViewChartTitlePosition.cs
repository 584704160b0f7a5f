/*
 * Enumerates six chart title positions; TopCenter, listed first, is the default.
 */
namespace QuaneVo.Api.ExpressView
{
	public enum ExpressViewChartTitlePosition
	{
		TopCenter,
		TopLeft,
		TopRight,
		BottomCenter,
		BottomLeft,
		BottomRight,
	}
}
