namespace QuaneVo.Api.Charts
{
	/*----------------------------------------------------------
		Input Options
	----------------------------------------------------------*/
	public enum ChartType
	{
		// General Appearance Types
		pie,
		pie3d,
		doughnut,
		doughnut3d,
		funnel,
		funnel3d,
		cone3d,
		pyramid,
		pyramid3d,
		bar,
		bar3d,
		stackbar,
		stackbar100,
		stackbar3d,
		stackbar3d100,
		column,
		column3d,
		stackcolumn,
		stackcolumn100,
		stackcolumn3d,
		stackcolumn3d100,
		line,		// basic line type
		spline,     // curved line
		spline3d,   // curved line 3d
		area,
		splinearea,
		splinearea3d,
		pareto,
		scatter,	//scatter
		zoomscatter,   //zoomscatter
		bubble,
		sparkline,
		sparkcolumn,
		combination,	// currently line/column combo
		kpi,			// Horizontal gauge
		zoomline,   //zoomline
	}

	public enum ChartDataMethod
	{
		SeriesInColumns,
		PointsInCells,
		Legacy
	}

	public enum ChartDataSortType
	{
		None,
		SortByDataLabels,	// Item Name sort
		SortByDataValues,	// Item Value sort
	}

	public enum ChartDataSortDirection
	{
		Ascending,
		Descending,
	}

	public enum ChartLegendDisplay
	{
		None,
		Right,
		Bottom,
	}

	public enum ChartTitlePosition
	{
		TopCenter,
		TopLeft,
		TopRight,
		BottomCenter,
		BottomLeft,
		BottomRight
	}

	public enum ChartPointLabelsDisplayType
	{
		None,
		DataValues,
		DataLabels,
		Percent,
		DataLabelsAndDataValues
	}

	/*----------------------------------------------------------
		Internal Options
	----------------------------------------------------------*/
	public enum ChartCategoryType
	{
		None,
		/// <summary>
		/// Used internally to group the ChartType values by how they are drawn.
		/// </summary>
		PieType,			// render as pie
		BarType,			// render as bar
		ColumnType,			// render as column
		LineType,			// render as line
	}

	public enum BenchmarkLineFunction
	{
		Static,
		Min,
		Max,
		Mean,
		Median,
		StdDevP, // Standard deviation - population
		StdDevS, // Standard deviation - sample
	}

	public enum BenchmarkLineStyle
	{
		Solid,
		Dashed
	}

	public enum ChartColorType
	{
		Default,
		LinearRange,
		Custom,
	}

	public enum RenderType
	{
		/// <summary>
		/// Values start at 1, so 0 matches no member.
		/// </summary>
		column = 1,
		stackedcolumn = 2,
		line = 3,
		area = 4
	};

	public enum LegacyChartLegendLocation
	{
		No,
		Left,
		Right,
		Top,
		Bottom
	}

	public enum ChartDataColorType { Theme, LinearRange, CustomColors };

	public enum ExpressViewChartDesignPaneLocation
	{
		None,
		Top,
		Bottom,
		Full
	}
}
