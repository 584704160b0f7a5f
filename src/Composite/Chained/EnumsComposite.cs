using System;

namespace QuaneVo.Api.Composite.Chained
{
	/// <summary>
	/// The action to be taken when a report (or element) in the Chained Report Set does
	/// not have any data
	/// </summary>
	public enum ReportNoDataRenderAction
	{
		/// <summary>
		/// No chart will be shown, or datagrid header, or datagrid footer, or anything
		/// at all -- it's as if the element doesn't exist.
		/// </summary>
		Skip,
		/// <summary>
		/// The element will be shown for informational purposes (the user can see and
		/// sort data in it, if its a datagrid)
		/// </summary>
		Show
	}
}

namespace QuaneVo.Api.Composite.Dashboard
{
	public enum DashboardLayoutFit
	{
		All,
		Width,
		None,
		/// <summary>
		/// No fit chosen; text tiles load with it as None.
		/// </summary>
		Unknown
	}

	public enum DashboardExpressViewTileState
	{
		Chart,
		Tabular,
		Expanded
	}

	public enum FilterStyle
	{
		Horizontal,
		Vertical
	}

	public enum DashboardFilterInteractiveBasicStyle
	{
		SingleSelect,
		SingleSlider,
		RangeSlider,
		MultiSelect
	}

	public enum DashboardTileFormatHorizontalAlign
	{
		Left,
		Center,
		Right,
		Justify
	}

	public enum DashboardTileFormatVerticalAlign
	{
		Top,
		Middle,
		Bottom,
		/// <summary>
		/// Space is an extra member that the other vertical alignment enums do not have.
		/// </summary>
		Space
	}

	public enum DashboardTileFormatFontWeight
	{
		Normal,
		Bold,
		Italic,
		BoldItalic
	}

	public enum DashboardTileFormatUnderline
	{
		None,
		/// <summary>
		/// Member order matches ExpressViewFormattingUnderline.
		/// </summary>
		Single,
		Double
	}
}
