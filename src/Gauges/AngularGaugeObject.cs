using QuaneVo.Api.Common;

namespace QuaneVo.Api.Gauges
{
	/// <summary>
	/// Determines the gauge type.
	/// </summary>
	public enum GaugeType { Angular, Linear, Bulb, Thermometer }

	/// <summary>
	/// Determines the type of data range.
	/// </summary>
	public enum DataRangeType { StaticValue, CellValue }

	/// <summary>
	/// Determines the type of color by.
	/// </summary>
	public enum ColorByType { Percentage, StaticValue, CellValue }
}
