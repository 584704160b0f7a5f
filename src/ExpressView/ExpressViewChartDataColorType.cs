/*
 * Enumerates ways to color chart data; Theme, listed first, is the default value.
 */
namespace QuaneVo.Api.ExpressView
{
	public enum ExpressViewChartDataColorType
	{
		Theme,
		LinearRange,
		CustomColors
	}
}
