/*
 * Maps one chart widget between three stored forms: a client parcel, a database row and the row
 * that gets saved back. Load(WidgetParcel) copies parcel fields onto a new FusionChart, filling
 * colour defaults from Theme.ColorTheme. Load(DataRow) reads rows of several layouts, converting
 * older encodings for chart type, legend position, label format, colours and benchmark lines, with
 * empty columns falling back to session setup values. AfterWidgetPropertiesLoad runs after a load;
 * it pads DataCellIds and builds legacy data references when none were read. Save writes the
 * widget back as strings, enum names and JSON that the DataRow loader parses again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Charts;

namespace QuaneVo.Api.Widgets {
	/// <summary>
	/// Widget factory for the chart widget type; its property overrides describe the widget's
	/// client resources and wizard, and its methods convert between parcels, rows and FusionChart
	/// instances.
	/// </summary>
	internal class FusionChartWidgetFactory: WidgetFactory {
		public FusionChartWidgetFactory(): base() { }

		/// <summary>
		/// The loader below casts widgetParcel.data to this type, so parcels built for any other
		/// type fail with an InvalidCastException.
		/// </summary>
		public override Type WidgetDataParcelType { get { return typeof(ChartWidgetDataParcel); } }
		/// <summary>
		/// The concrete widget class that both Load overloads create and that Save casts its
		/// argument to.
		/// </summary>
		public override Type WidgetType { get { return typeof(FusionChart); } }
		/// <summary>
		/// No remote script URLs; each script this widget needs is listed in
		/// InternalJavascriptFiles.
		/// </summary>
		public override string[] RemoteJavascriptUrls { get { return new string[] { }; } }
		/// <summary>
		/// Internal script names, returned in this fixed order.
		/// </summary>
		public override string[] InternalJavascriptFiles { get { return new string[] { "fusioncharts", "fusioncharts.charts", "fusioncharts.powercharts", "fusioncharts.widgets", "fusioncharts.zoomscatter", "fusioncharts.theme.exagodefault", "sugar-custom.min", "FusionChartWidgetDataLabelAligner", "FusionChartWidgetNonAlignedBarChartFixer", "FusionChartSampleDataProvider", "ChartDataAggregator", "FusionChartWidget" }; } }
		public override string ToolbarIconUrl { get { return "Images/Chart.png"; } }
		/// <summary>
		/// Resolved by assembly-qualified name at each call; Type.GetType returns null if that type
		/// cannot be loaded.
		/// </summary>
		public override Type WizardControlType { get { return Type.GetType("QuaneVo.UI.Controls.ChartCtrl,QuaneVo"); } }
		/// <summary>
		/// Class name of the client-side wizard control, as a plain string.
		/// </summary>
		public override string ClientWizardCtrlClass { get { return "wrChartCtrlClass"; } }
		/// <summary>
		/// These two titles are returned as the literal strings shown; nothing in this class looks
		/// them up.
		/// </summary>
		public override string WizardDialogTitle { get { return "ChartWizardTitleLbl"; } }
		public override string ToolbarButtonTitle { get { return "ChartToolbarButtonLbl"; } }

		/// <summary>
		/// The chart type is offered only when the page's general setup has IsShowChartWizard set.
		/// </summary>
		public override bool IsWidgetTypeAllowed(Common.PageInfo pageInfo) {
			return pageInfo.SetupData.General.IsShowChartWizard;
		}

		/// <summary>
		/// Builds a widget from a client parcel by copying fields one to one; enum fields arrive as
		/// names and go through Enum.Parse, which throws on a null or unknown name.
		/// </summary>
		public override Widget Load(WidgetParcel widgetParcel, SessionInfo sessionInfo) {
			FusionChart widget = new FusionChart(sessionInfo, widgetParcel.id);
			// A direct cast, so a parcel whose data is of another type throws before any property
			// is set.
			ChartWidgetDataParcel widgetDataParcel = (ChartWidgetDataParcel)widgetParcel.data;

			// The same chartType string is compared again in the data-method switch below, so both
			// steps rely on the exact, case-sensitive name.
			widget.Type = (ChartType)Enum.Parse(typeof(ChartType), widgetDataParcel.chartType);
			widget.Is3d = widgetDataParcel.is3d;
			widget.UseScroll = widgetDataParcel.scroll;
			widget.ColorType = (ChartColorType)Enum.Parse(typeof(ChartColorType), widgetDataParcel.colorType);
			widget.LegendLocation = (LegacyChartLegendLocation)Enum.Parse(typeof(LegacyChartLegendLocation), widgetDataParcel.legendLocation);
			widget.PointLabelsDisplayType = (ChartPointLabelsDisplayType)Enum.Parse(typeof(ChartPointLabelsDisplayType), widgetDataParcel.pointLabelsDisplayType);
			widget.Title = widgetDataParcel.title;
			widget.XAxisTitle = widgetDataParcel.xAxisTitle;
			widget.YAxes = widgetDataParcel.yAxes;
			widget.MinPlotDataValue = widgetDataParcel.minPlotDataValue;
			widget.MaxPlotDataValue = widgetDataParcel.maxPlotDataValue;
			widget.AxisLowerBound = widgetDataParcel.axisLowerBound;
			widget.AxisUpperBound = widgetDataParcel.axisUpperBound;
			widget.ViewRange = widgetDataParcel.viewRange;
			widget.ScrollPosition = widgetDataParcel.scrollPosition;
			widget.OthersCategoryPercent = widgetDataParcel.otherCategoryPercent;
			widget.IsAlignDataLabels = widgetDataParcel.alignDataLabels;
			widget.ThemeName = widgetDataParcel.themeName;
			// RenderColors falls back to the generic colors list when the parcel carries no
			// renderColors; it stays null if both are null.
			widget.RenderColors = widgetDataParcel.renderColors == null ? widgetDataParcel.colors : widgetDataParcel.renderColors;
			// LinearColors resolves in three steps: linearColors if present, else colors, else the
			// theme's default linear range colours.
			widget.LinearColors = widgetDataParcel.linearColors == null ? (widgetDataParcel.colors == null ? Theme.ColorTheme.DefaultLinearRangeColors : widgetDataParcel.colors) : widgetDataParcel.linearColors;
			// CustomColors is never left null here; a missing value takes the theme default.
			widget.CustomColors = widgetDataParcel.customColors == null ? Theme.ColorTheme.DefaultCustomColors : widgetDataParcel.customColors;
			widget.DataSortType = (ChartDataSortType)Enum.Parse(typeof(ChartDataSortType), widgetDataParcel.dataSortType);
			widget.DataSortDirection = (ChartDataSortDirection)Enum.Parse(typeof(ChartDataSortDirection), widgetDataParcel.dataSortDirection);
			widget.TransposeData = widgetDataParcel.isTransposeData;
			widget.ConditionalFormats = widgetDataParcel.conditionalFormats;
			widget.KPIValueFormat = widgetDataParcel.kpiValueFormat;
			widget.ErrorText = widgetDataParcel.errorText;
			// The number format is built only when the first cellFormats entry and yAxes are both
			// present, and every value is taken from axis1, not from cellFormats; otherwise
			// DataValuesCellFormat is cleared to null.
			if (widgetDataParcel.cellFormats[0] != null && widgetDataParcel.yAxes != null) {
				widget.DataValuesCellFormat = new ClientCellFormat();

				widget.DataValuesCellFormat.Format = "Number";
				widget.DataValuesCellFormat.DecimalPlaces = widgetDataParcel.yAxes.axis1.decPlace;
				widget.DataValuesCellFormat.DecimalSymbol = widgetDataParcel.yAxes.axis1.decSymbol;
				widget.DataValuesCellFormat.UseSeparator = widgetDataParcel.yAxes.axis1.thousandsSepCheck;
				widget.DataValuesCellFormat.SeparatorSymbol = widgetDataParcel.yAxes.axis1.thousandsSepInput;
				widget.DataValuesCellFormat.UseCurrency = widgetDataParcel.yAxes.axis1.currencyCheck;
				widget.DataValuesCellFormat.CurrencySymbol = widgetDataParcel.yAxes.axis1.currencySymbol;
				widget.DataValuesCellFormat.UsePercentSign = widgetDataParcel.yAxes.axis1.percentCheck;
			}
			else {
				widget.DataValuesCellFormat = null;
			}
			widget.BenchmarkLines = widgetDataParcel.benchmarkLines;
			widget.SpcBenchmarkLines = widgetDataParcel.spcBenchmarkLines;
			widget.IsSpc = widgetDataParcel.isSpc;
			widget.LabelFont = widgetDataParcel.labelFont;

			// An integer cast to an enum is not range-checked, so a number with no matching member
			// reaches the default branch and throws.
			widget.DataMethod = (ChartDataMethod)widgetDataParcel.dataMethod;
			// Only the data block that matches the method is copied; the other data properties
			// keep whatever the FusionChart constructor gave them.
			switch (widget.DataMethod) {
				default:
					throw new Exception("Unknown data method");
				case ChartDataMethod.SeriesInColumns:
					// Scatter, zoomscatter and bubble keep their series in a separate multi-series
					// structure, so for these types dataForSeriesInColumns is ignored.
					if (widgetDataParcel.chartType == "scatter" || widgetDataParcel.chartType == "zoomscatter" || widgetDataParcel.chartType == "bubble") {
						widget.DataForScatterMultiSeries = widgetDataParcel.dataForScatterMultiSeries;
					}
					else {
						widget.DataForSeriesInColumns = widgetDataParcel.dataForSeriesInColumns;
					}
					break;
				case ChartDataMethod.PointsInCells:
					widget.DataForPointsInCells = widgetDataParcel.dataForPointsInCells;
					break;
				case ChartDataMethod.Legacy:
					widget.DataForLegacy = widgetDataParcel.dataForLegacy;
					break;
			}
			// The attribute arrays are copied as given, null included; only the row loader swaps
			// an empty value for an empty array.
			widget.FusionAttributes = widgetDataParcel.fusionAttributes;
			widget.AdvancedFusionAttributes = widgetDataParcel.advancedFusionAttributes;

			return widget;
		}

		/// <summary>
		/// Builds a widget from a stored row, accepting older column layouts: a column that exists
		/// (top_title, chart_label_format, data1_id and others) picks the older reading. Empty
		/// cells fall back to defaults, while bool.Parse, int.Parse, double.Parse and Enum.Parse
		/// throw on malformed text.
		/// </summary>
		public override Widget Load(DataRow dr, SessionInfo sessionInfo) {
			FusionChart widget = new FusionChart(sessionInfo);
			// Passes many column names read later to VerifyColumnName before any cell is read;
			// some columns read below, such as type, legend_location and color_type, are not in
			// this list.
			Common.Utilities.VerifyColumnName(dr.Table, "colors");
			Common.Utilities.VerifyColumnName(dr.Table, "align_data_labels");
			Common.Utilities.VerifyColumnName(dr.Table, "theme_name");
			Common.Utilities.VerifyColumnName(dr.Table, "render_colors");
			Common.Utilities.VerifyColumnName(dr.Table, "linear_colors");
			Common.Utilities.VerifyColumnName(dr.Table, "custom_colors");
			Common.Utilities.VerifyColumnName(dr.Table, "data_sort_type");
			Common.Utilities.VerifyColumnName(dr.Table, "data_sort_direction");
			Common.Utilities.VerifyColumnName(dr.Table, "legend_label_format");
			Common.Utilities.VerifyColumnName(dr.Table, "point_labels_display_type");
			Common.Utilities.VerifyColumnName(dr.Table, "title");
			Common.Utilities.VerifyColumnName(dr.Table, "axis_count");
			Common.Utilities.VerifyColumnName(dr.Table, "x_axis_title");
			Common.Utilities.VerifyColumnName(dr.Table, "pYAxisName");
			Common.Utilities.VerifyColumnName(dr.Table, "sYAxisName");
			Common.Utilities.VerifyColumnName(dr.Table, "showSecondaryLimits");
			Common.Utilities.VerifyColumnName(dr.Table, "showDivLineSecondaryValue");
			Common.Utilities.VerifyColumnName(dr.Table, "sYAxisValueDecimals");
			Common.Utilities.VerifyColumnName(dr.Table, "sNumberPrefix");
			Common.Utilities.VerifyColumnName(dr.Table, "sNumberSuffix");
			Common.Utilities.VerifyColumnName(dr.Table, "sFormatNumber");
			Common.Utilities.VerifyColumnName(dr.Table, "y_axis_title1");
			Common.Utilities.VerifyColumnName(dr.Table, "y_axis_title2");
			Common.Utilities.VerifyColumnName(dr.Table, "y_axis_title3");
			Common.Utilities.VerifyColumnName(dr.Table, "is_3d");
			Common.Utilities.VerifyColumnName(dr.Table, "use_scroll");
			Common.Utilities.VerifyColumnName(dr.Table, "benchmark_lines");
			Common.Utilities.VerifyColumnName(dr.Table, "conditionalFormats");
			Common.Utilities.VerifyColumnName(dr.Table, "label_font");
			Common.Utilities.VerifyColumnName(dr.Table, "data_method");
			Common.Utilities.VerifyColumnName(dr.Table, "fusion_attributes");
			Common.Utilities.VerifyColumnName(dr.Table, "advanced_fusion_attributes");
			Common.Utilities.VerifyColumnName(dr.Table, "kpi_value_format");
			Common.Utilities.VerifyColumnName(dr.Table, "error_text");
			Common.Utilities.VerifyColumnName(dr.Table, "sYAxisValueDecimals");
			Common.Utilities.VerifyColumnName(dr.Table, "sNumberPrefix");
			Common.Utilities.VerifyColumnName(dr.Table, "sNumberSuffix");
			Common.Utilities.VerifyColumnName(dr.Table, "sFormatNumber");
			Common.Utilities.VerifyColumnName(dr.Table, "view_range");
			Common.Utilities.VerifyColumnName(dr.Table, "scroll_position");
			Common.Utilities.VerifyColumnName(dr.Table, "spc_benchmark_lines");
			Common.Utilities.VerifyColumnName(dr.Table, "is_spc");

			// Older rows encode 3D in the type name itself; this block splits that into a plain
			// ChartType plus the Is3d flag.
			string chartType = dr["type"].ToString();
			// "cone3d" is renamed first, so it is then parsed as "pyramid" with Is3d set to true.
			if (chartType == "cone3d") chartType = "pyramid3d";
			// Any type name containing "3d" loses that text before parsing, so the stripped name
			// must be a ChartType member or Enum.Parse throws.
			if (chartType.IndexOf("3d") != -1) {
				widget.Type = (ChartType)Enum.Parse(typeof(ChartType), chartType.Replace("3d", ""));
				widget.Is3d = true;
			}
			else {
				widget.Type = (ChartType)Enum.Parse(typeof(ChartType), chartType);
				// An empty is_3d cell means false; any other text must be a value bool.Parse
				// accepts, such as the "True"/"False" that Save writes.
				widget.Is3d = dr["is_3d"].ToString() == "" ? false : bool.Parse(dr["is_3d"].ToString());
			}
			// Line, zoomline, spline, area and splinearea are always loaded flat, whatever the
			// stored type name or is_3d cell says.
			if (widget.Type == ChartType.line || widget.Type == ChartType.zoomline || widget.Type == ChartType.spline || widget.Type == ChartType.area || widget.Type == ChartType.splinearea) {
				widget.Is3d = false;
			}
			// Empty means false here too; this check is repeated for each optional flag below.
			widget.UseScroll = dr["use_scroll"].ToString() == "" ? false : bool.Parse(dr["use_scroll"].ToString());
			widget.LegendLocation = (LegacyChartLegendLocation)Enum.Parse(typeof(LegacyChartLegendLocation), dr["legend_location"].ToString());
			// Left is stored as Right and Top as Bottom, so after loading only the other locations
			// remain.
			if (widget.LegendLocation == LegacyChartLegendLocation.Left) {
				widget.LegendLocation = LegacyChartLegendLocation.Right;
			} else if (widget.LegendLocation == LegacyChartLegendLocation.Top) {
				widget.LegendLocation = LegacyChartLegendLocation.Bottom;
			}
			// Rows that still carry the older chart_label_format template are mapped to a display
			// type by looking for placeholder tokens; newer rows read point_labels_display_type
			// instead.
			if (dr.Table.Columns.Contains("chart_label_format")) {
				string labelFormat = dr["chart_label_format"].ToString();
				// The checks run in order and the first match wins: a template such as
				// "[data_label] [percent_value]" gives Percent, while "[data_label]: [data_value]"
				// gives DataLabelsAndDataValues.
				if (labelFormat.IndexOf("[percent_value") != -1) {
					widget.PointLabelsDisplayType = ChartPointLabelsDisplayType.Percent;
				}
				else if (labelFormat.IndexOf("[data_label") != -1 && labelFormat.IndexOf("[data_value") != -1) {
					widget.PointLabelsDisplayType = ChartPointLabelsDisplayType.DataLabelsAndDataValues;
				}
				else if (labelFormat.IndexOf("[data_label") != -1) {
					widget.PointLabelsDisplayType = ChartPointLabelsDisplayType.DataLabels;
				}
				else if (labelFormat.IndexOf("[data_value") != -1) {
					widget.PointLabelsDisplayType = ChartPointLabelsDisplayType.DataValues;
				}
				else {
					widget.PointLabelsDisplayType = ChartPointLabelsDisplayType.None;
				}
			}
			else {
				widget.PointLabelsDisplayType = dr["point_labels_display_type"].ToString() == "" ? ChartPointLabelsDisplayType.None : (ChartPointLabelsDisplayType)Enum.Parse(typeof(ChartPointLabelsDisplayType), dr["point_labels_display_type"].ToString());
			}
			// The older top_title column is preferred over title whenever the table has it.
			if (dr.Table.Columns.Contains("top_title")) {
				widget.Title = dr["top_title"].ToString();
			}
			else {
				widget.Title = dr["title"].ToString();
			}
			// Bar, stackbar and stackbar100 swap their axes, so for these the older left title
			// becomes the X axis title and the bottom title becomes the Y axis title.
			bool isHeaderYAxis = (widget.Type == ChartType.bar || widget.Type == ChartType.stackbar || widget.Type == ChartType.stackbar100);
			if (dr.Table.Columns.Contains("bottom_title")) {
				// This branch reads left_title too when the chart is a bar type, so that column
				// must exist alongside bottom_title for those types.
				widget.XAxisTitle = isHeaderYAxis ? dr["left_title"].ToString() : dr["bottom_title"].ToString();
			}
			else {
				widget.XAxisTitle = dr["x_axis_title"].ToString();
			}
			if (dr.Table.Columns.Contains("left_title")) {
				// The reverse of the swap above: for bar types the Y axis title comes from
				// bottom_title.
				widget.YAxisTitle = isHeaderYAxis ? dr["bottom_title"].ToString() : dr["left_title"].ToString();
			}
			else {
				widget.YAxisTitle = dr["y_axis_title1"].ToString();
			}
			widget.ColorType = (ChartColorType)Enum.Parse(typeof(ChartColorType), dr["color_type"].ToString());
			// TransposeData is set only when the column exists; otherwise it keeps the FusionChart
			// default.
			if (dr.Table.Columns.Contains("isTransposeData")) {
				widget.TransposeData = bool.Parse(dr["isTransposeData"].ToString());
			}
			// dblValue is shared by the four parses below; each cell that is empty or not numeric
			// gives null, so "" and "abc" both clear the bound, while "12.5" sets it.
			double dblValue;
			if (!double.TryParse(dr["min_data_value"].ToString(), out dblValue)) {
				widget.MinPlotDataValue = null;
			}
			else {
				widget.MinPlotDataValue = dblValue;
			}
			if (!double.TryParse(dr["max_data_value"].ToString(), out dblValue)) {
				widget.MaxPlotDataValue = null;
			}
			else {
				widget.MaxPlotDataValue = dblValue;
			}
			if (!double.TryParse(dr["axis_lower_bound"].ToString(), out dblValue)) {
				widget.AxisLowerBound = null;
			}
			else {
				widget.AxisLowerBound = dblValue;
			}
			if (!double.TryParse(dr["axis_upper_bound"].ToString(), out dblValue)) {
				widget.AxisUpperBound = null;
			}
			else {
				widget.AxisUpperBound = dblValue;
			}
			// No empty-cell default: an empty or non-numeric others_category_percent throws.
			widget.OthersCategoryPercent = double.Parse(dr["others_category_percent"].ToString());
			// Empty cells in the next lines take fixed defaults: false, sort type None, direction
			// Ascending and KPI format "expanded".
			widget.IsAlignDataLabels = dr["align_data_labels"].ToString() == "" ? false : bool.Parse(dr["align_data_labels"].ToString());
			widget.DataSortType = dr["data_sort_type"].ToString() == "" ? ChartDataSortType.None : (ChartDataSortType)Enum.Parse(typeof(ChartDataSortType), dr["data_sort_type"].ToString());
			widget.DataSortDirection = dr["data_sort_direction"].ToString() == "" ? ChartDataSortDirection.Ascending : (ChartDataSortDirection)Enum.Parse(typeof(ChartDataSortDirection), dr["data_sort_direction"].ToString());
			widget.KPIValueFormat = dr["kpi_value_format"].ToString() == "" ? "expanded" : dr["kpi_value_format"].ToString();
			// ErrorText stays null, not empty, when nothing is stored; Save writes null back as an
			// empty string.
			widget.ErrorText = dr["error_text"].ToString() == "" ? null : dr["error_text"].ToString();
			// No stored theme: the colours are rebuilt from the colour type alone.
			if (dr["theme_name"].ToString() == "") {
				// For a linear range, the two stored begin and end colours become both the linear
				// and the rendered colours, and the theme name is set to "-1".
				if (widget.ColorType == ChartColorType.LinearRange) {
					widget.ThemeName = "-1";
					widget.LinearColors = new string[] { dr["begin_color"].ToString(), dr["end_color"].ToString() };
					widget.CustomColors = Theme.ColorTheme.DefaultCustomColors;
					widget.RenderColors = widget.LinearColors;
				}
				else {
					// Any other colour type takes theme name "-2" and the rendered palette from
					// the session's ChartColors setup.
					widget.ThemeName = "-2";
					// Split on either ',' or ';', so a setup value "#ff0000;#00ff00" gives two
					// entries; empty entries from doubled separators are kept.
					widget.RenderColors = sessionInfo.SetupData.General.ChartColors.Split(new char[] { ',', ';' });
					widget.CustomColors = Theme.ColorTheme.DefaultCustomColors;
					widget.LinearColors = Theme.ColorTheme.DefaultLinearRangeColors;
				}
			}
			else {
				// With a theme stored, each list is read from its own column and falls back to the
				// generic colors column or a theme default when empty.
				widget.ThemeName = dr["theme_name"].ToString();
				// Save joins these lists with ',' only; both ',' and ';' are accepted here so
				// older values still split.
				widget.RenderColors = dr["render_colors"].ToString() == "" ? dr["colors"].ToString().Split(new char[] { ',', ';' }) : dr["render_colors"].ToString().Split(new char[] { ',', ';' });
				// The colors column counts as linear colours only for a LinearRange chart; other
				// types take the default linear range.
				widget.LinearColors = dr["linear_colors"].ToString() == "" ? (widget.ColorType == ChartColorType.LinearRange ? dr["colors"].ToString().Split(new char[] { ',', ';' }) : Theme.ColorTheme.DefaultLinearRangeColors) : dr["linear_colors"].ToString().Split(new char[] { ',', ';' });
				widget.CustomColors = dr["custom_colors"].ToString() == "" ? Theme.ColorTheme.DefaultCustomColors : dr["custom_colors"].ToString().Split(new char[] { ',', ';' });
			}
			// A number format is built only when at least one of the seven axis-1 format columns
			// is filled; see IsCellFormattingOverridden.
			if (IsCellFormattingOverridden(dr)) {
				widget.DataValuesCellFormat = new ClientCellFormat();
				int decimalPlaces;
				// An empty or non-integer cell, for example "two", takes the session's default
				// decimal places rather than throwing.
				if (dr["datavalue_decimal_places1"].ToString() == "" || !int.TryParse(dr["datavalue_decimal_places1"].ToString(), out decimalPlaces)) {
					decimalPlaces = sessionInfo.SetupData.General.DecimalPlaces;
				}
				widget.DataValuesCellFormat.Format = "Number";
				widget.DataValuesCellFormat.DecimalPlaces = decimalPlaces;
				widget.DataValuesCellFormat.DecimalSymbol = dr["datavalue_decimal_symbol1"].ToString() == "" ? sessionInfo.SetupData.General.DecimalSymbol : dr["datavalue_decimal_symbol1"].ToString();
				widget.DataValuesCellFormat.UseSeparator = dr["datavalue_use_thousands_separator1"].ToString() == "" ? false : bool.Parse(dr["datavalue_use_thousands_separator1"].ToString());
				widget.DataValuesCellFormat.SeparatorSymbol = dr["datavalue_thousands_separator1"].ToString() == "" ? sessionInfo.SetupData.General.SeparatorSymbol : dr["datavalue_thousands_separator1"].ToString();
				widget.DataValuesCellFormat.UseCurrency = dr["datavalue_use_currency_symbol1"].ToString() == "" ? false : bool.Parse(dr["datavalue_use_currency_symbol1"].ToString());
				widget.DataValuesCellFormat.CurrencySymbol = dr["datavalue_currency_symbol1"].ToString() == "" ? sessionInfo.SetupData.General.CurrencySymbol : dr["datavalue_currency_symbol1"].ToString();
				widget.DataValuesCellFormat.UsePercentSign = dr["datavalue_append_percent_sign1"].ToString() == "" ? false : bool.Parse(dr["datavalue_append_percent_sign1"].ToString());
			}
			else {
				widget.DataValuesCellFormat = null;
			}
			// DBNull, an empty string and the literal text "null" all mean no benchmark lines and
			// give an empty array, not null.
			if (dr["benchmark_lines"] == DBNull.Value || dr["benchmark_lines"].ToString() == "" || dr["benchmark_lines"].ToString() == "null") {
				widget.BenchmarkLines = new BenchmarkLine[] { };
			}
			else {
				widget.BenchmarkLines = LoadBenchmarkLines(dr["benchmark_lines"].ToString());
			}
			// The same three empty forms give the three default SPC lines below: a solid Mean line
			// and dashed UCL and LCL lines with values "3" and "-3".
			if (dr["spc_benchmark_lines"] == DBNull.Value || dr["spc_benchmark_lines"].ToString() == "" || dr["spc_benchmark_lines"].ToString() == "null") {
				widget.SpcBenchmarkLines = new BenchmarkLine[] {
						new BenchmarkLine { label = "Mean", value = null, color = "#00ff00", lineFunction = BenchmarkLineFunction.Mean, lineStyle = BenchmarkLineStyle.Solid },
						new BenchmarkLine { label = "UCL", value = "3", color = "#ff0000", lineFunction = BenchmarkLineFunction.StdDevP, lineStyle = BenchmarkLineStyle.Dashed },
						new BenchmarkLine { label = "LCL", value = "-3", color = "#ff0000", lineFunction = BenchmarkLineFunction.StdDevS, lineStyle = BenchmarkLineStyle.Dashed },
				};
			}
			else {
				widget.SpcBenchmarkLines = LoadBenchmarkLines(dr["spc_benchmark_lines"].ToString());
			}
			// The DBNull test must run first; the string cast only happens for non-null cells, and
			// an empty string gives an empty list.
			if (dr["conditionalFormats"] == DBNull.Value || (string)dr["conditionalFormats"] == "") {
				widget.ConditionalFormats = new List<ConditionalFormatItem>();
			}
			else {
				widget.ConditionalFormats = (List<ConditionalFormatItem>)Common.Json.Deserialize(dr["conditionalFormats"].ToString(), typeof(List<ConditionalFormatItem>));
			}
			// LabelFont reads its default from sessionInfo.PageInfo's setup, while other defaults
			// in this method come from sessionInfo.SetupData.
			widget.IsSpc = dr["is_spc"].ToString() == "" ? false : bool.Parse(dr["is_spc"].ToString());
			widget.LabelFont = dr["label_font"].ToString() == "" ? sessionInfo.PageInfo.SetupData.General.DefaultChartFont : dr["label_font"].ToString();

			// Rows with data1_id use the oldest layout: three numeric cell ids that become the
			// legacy data references, with empty structures for the other data methods.
			if (dr.Table.Columns.Contains("data1_id")) {
				// The three ids are written by index, so DataCellIds must already hold at least
				// three entries; int.Parse throws on an empty cell.
				widget.DataCellIds[0] = int.Parse(dr["data1_id"].ToString());
				widget.DataCellIds[1] = int.Parse(dr["data2_id"].ToString());
				widget.DataCellIds[2] = int.Parse(dr["data3_id"].ToString());

				widget.DataMethod = ChartDataMethod.Legacy;
				widget.DataForLegacy = new ChartDataLegacy();
				widget.DataForLegacy.dataValuesCellId = widget.DataCellIds[0];
				widget.DataForLegacy.dataLabelsCellId = widget.DataCellIds[1];
				widget.DataForLegacy.seriesLabelsCellId = widget.DataCellIds[2];
				widget.DataForPointsInCells = new ChartDataPointsInCells[] { };
				widget.DataForScatterMultiSeries = new ChartDataScatterMultiSeries[] { };
				widget.DataForSeriesInColumns = new ChartDataSeriesInColumns();

			}
			else if (dr["data_method"].ToString() == "") {
				// No data method stored means legacy data; DataForLegacy is not set in this
				// branch, and AfterWidgetPropertiesLoad builds it from DataCellIds when it is
				// still null.
				widget.DataMethod = ChartDataMethod.Legacy;
				widget.DataForPointsInCells = new ChartDataPointsInCells[] { };
				widget.DataForScatterMultiSeries = new ChartDataScatterMultiSeries[] { };
				widget.DataForSeriesInColumns = new ChartDataSeriesInColumns();
			}
			else {
				// The stored name is the text Save writes with DataMethod.ToString(); a member
				// with no case below leaves every data property as the constructor gave it.
				widget.DataMethod = (ChartDataMethod)Enum.Parse(typeof(ChartDataMethod), dr["data_method"].ToString());
				switch (widget.DataMethod) {
					case ChartDataMethod.SeriesInColumns:
						// The choice between the two SeriesInColumns shapes uses the parsed
						// ChartType, matching the branch Save uses when writing chart_data.
						if (widget.Type == ChartType.scatter || widget.Type == ChartType.zoomscatter || widget.Type == ChartType.bubble) {
							widget.DataForScatterMultiSeries = (ChartDataScatterMultiSeries[])Common.Json.Deserialize(dr["chart_data"].ToString(), typeof(ChartDataScatterMultiSeries[]));
						}
						else {
							widget.DataForSeriesInColumns = (ChartDataSeriesInColumns)Common.Json.Deserialize(dr["chart_data"].ToString(), typeof(ChartDataSeriesInColumns));
							// Non-scatter charts still get an empty multi-series array so that
							// property is not left null; the scatter branch makes no matching
							// guarantee for DataForSeriesInColumns.
							if (widget.DataForScatterMultiSeries == null) {
								widget.DataForScatterMultiSeries = new ChartDataScatterMultiSeries[] { };
							}
						}
						break;
					case ChartDataMethod.PointsInCells:
						widget.DataForPointsInCells = (ChartDataPointsInCells[])Common.Json.Deserialize(dr["chart_data"].ToString(), typeof(ChartDataPointsInCells[]));
						break;
					case ChartDataMethod.Legacy:
						widget.DataForLegacy = (ChartDataLegacy)Common.Json.Deserialize(dr["chart_data"].ToString(), typeof(ChartDataLegacy));
						break;
				}
			}

			// Both attribute columns are read as text up front; empty text gives an empty array
			// instead of going to the JSON parser.
			var fusionAttributesSerialized = dr["fusion_attributes"].ToString();
			var advancedFusionAttributesSerialized = dr["advanced_fusion_attributes"].ToString();
			if (fusionAttributesSerialized == "") {
				widget.FusionAttributes = new FusionChartAttribute[] { };
			} else {
				widget.FusionAttributes = (FusionChartAttribute[])Common.Json.Deserialize(fusionAttributesSerialized, typeof(FusionChartAttribute[]));
			}
			if (advancedFusionAttributesSerialized == "") {
				widget.AdvancedFusionAttributes = new FusionChartAttribute[] { };
			}
			else {
				widget.AdvancedFusionAttributes = (FusionChartAttribute[])Common.Json.Deserialize(advancedFusionAttributesSerialized, typeof(FusionChartAttribute[]));
			}

			// The Y axis collection is always rebuilt from the row, whatever the data method.
			widget.YAxes = new ChartYAxesCollection();
			// An empty axis_count defaults to one axis.
			widget.YAxes.axisCount = dr["axis_count"].ToString() == "" ? 1 : int.Parse(dr["axis_count"].ToString());
			// Each argument falls back to setup defaults when its column is missing; the number
			// and flag columns also fall back when empty, but a symbol column that exists yet is
			// empty gives an empty string.
			widget.YAxes.axis1 = new ChartYAxis(dr["y_axis_title1"].ToString(),
				dr.Table.Columns.Contains("datavalue_decimal_places1") && dr["datavalue_decimal_places1"].ToString() != "" ? int.Parse(dr["datavalue_decimal_places1"].ToString()) : sessionInfo.SetupData.General.DecimalPlaces,
				dr.Table.Columns.Contains("datavalue_decimal_symbol1") ? dr["datavalue_decimal_symbol1"].ToString() : sessionInfo.SetupData.General.DecimalSymbol,
				dr.Table.Columns.Contains("datavalue_use_thousands_separator1") && dr["datavalue_use_thousands_separator1"].ToString() != "" ? bool.Parse(dr["datavalue_use_thousands_separator1"].ToString()) : false,
				dr.Table.Columns.Contains("datavalue_thousands_separator1") ? dr["datavalue_thousands_separator1"].ToString() : sessionInfo.SetupData.General.SeparatorSymbol,
				dr.Table.Columns.Contains("datavalue_use_currency_symbol1") && dr["datavalue_use_currency_symbol1"].ToString() != "" ? bool.Parse(dr["datavalue_use_currency_symbol1"].ToString()) : false,
				dr.Table.Columns.Contains("datavalue_currency_symbol1") ? dr["datavalue_currency_symbol1"].ToString() : sessionInfo.SetupData.General.CurrencySymbol,
				dr.Table.Columns.Contains("datavalue_append_percent_sign1") && dr["datavalue_append_percent_sign1"].ToString() != "" ? bool.Parse(dr["datavalue_append_percent_sign1"].ToString()) : false);
			// Axis 2 is filled from the same column pattern with suffix 2, whatever axis_count
			// says.
			widget.YAxes.axis2 = new ChartYAxis(dr["y_axis_title2"].ToString(),
				dr.Table.Columns.Contains("datavalue_decimal_places2") && dr["datavalue_decimal_places2"].ToString() != "" ? int.Parse(dr["datavalue_decimal_places2"].ToString()) : sessionInfo.SetupData.General.DecimalPlaces,
				dr.Table.Columns.Contains("datavalue_decimal_symbol2") ? dr["datavalue_decimal_symbol2"].ToString() : sessionInfo.SetupData.General.DecimalSymbol,
				dr.Table.Columns.Contains("datavalue_use_thousands_separator2") && dr["datavalue_use_thousands_separator2"].ToString() != "" ? bool.Parse(dr["datavalue_use_thousands_separator2"].ToString()) : false,
				dr.Table.Columns.Contains("datavalue_thousands_separator2") ? dr["datavalue_thousands_separator2"].ToString() : sessionInfo.SetupData.General.SeparatorSymbol,
				dr.Table.Columns.Contains("datavalue_use_currency_symbol2") && dr["datavalue_use_currency_symbol2"].ToString() != "" ? bool.Parse(dr["datavalue_use_currency_symbol2"].ToString()) : false,
				dr.Table.Columns.Contains("datavalue_currency_symbol2") ? dr["datavalue_currency_symbol2"].ToString() : sessionInfo.SetupData.General.CurrencySymbol,
				dr.Table.Columns.Contains("datavalue_append_percent_sign2") && dr["datavalue_append_percent_sign2"].ToString() != "" ? bool.Parse(dr["datavalue_append_percent_sign2"].ToString()) : false);
			// Axis 3 likewise uses suffix 3 and is built even when the chart uses fewer axes.
			widget.YAxes.axis3 = new ChartYAxis(dr["y_axis_title3"].ToString(),
				dr.Table.Columns.Contains("datavalue_decimal_places3") && dr["datavalue_decimal_places3"].ToString() != "" ? int.Parse(dr["datavalue_decimal_places3"].ToString()) : sessionInfo.SetupData.General.DecimalPlaces,
				dr.Table.Columns.Contains("datavalue_decimal_symbol3") ? dr["datavalue_decimal_symbol3"].ToString() : sessionInfo.SetupData.General.DecimalSymbol,
				dr.Table.Columns.Contains("datavalue_use_thousands_separator3") && dr["datavalue_use_thousands_separator3"].ToString() != "" ? bool.Parse(dr["datavalue_use_thousands_separator3"].ToString()) : false,
				dr.Table.Columns.Contains("datavalue_thousands_separator3") ? dr["datavalue_thousands_separator3"].ToString() : sessionInfo.SetupData.General.SeparatorSymbol,
				dr.Table.Columns.Contains("datavalue_use_currency_symbol3") && dr["datavalue_use_currency_symbol3"].ToString() != "" ? bool.Parse(dr["datavalue_use_currency_symbol3"].ToString()) : false,
				dr.Table.Columns.Contains("datavalue_currency_symbol3") ? dr["datavalue_currency_symbol3"].ToString() : sessionInfo.SetupData.General.CurrencySymbol,
				dr.Table.Columns.Contains("datavalue_append_percent_sign3") && dr["datavalue_append_percent_sign3"].ToString() != "" ? bool.Parse(dr["datavalue_append_percent_sign3"].ToString()) : false);

			// View range and scroll position are read only when Utilities.IsWebApp is true;
			// otherwise they keep the constructor values.
			if (Utilities.IsWebApp) {
				widget.ViewRange = dr["view_range"].ToString() == "" ? (double?)null : double.Parse(dr["view_range"].ToString());
				widget.ScrollPosition = dr["scroll_position"].ToString() == "" ? (double?)null : double.Parse(dr["scroll_position"].ToString());
			}

			return widget;
		}

		/// <summary>
		/// Parses benchmark lines from JSON or from either of two older delimited text forms; the
		/// form is chosen by which separators the text contains.
		/// </summary>
		private BenchmarkLine[] LoadBenchmarkLines(string serializedLines) {
			string[] lines = null;
			// Text with neither "|*{*}*|" nor "|~|" is treated as JSON.
			if (!serializedLines.Contains("|*{*}*|") && !serializedLines.Contains("|~|")) {
				// serializedLines is JSON format
				return (BenchmarkLine[])Common.Json.Deserialize(serializedLines, typeof(BenchmarkLine[]), false);
			}
			else if (serializedLines.Contains("|*{*}*|")) {
				// Must parse serializedLines using the old format, with a '|*{*}*|' separator
				lines = serializedLines.Split(new string[] { "|*{*}*|" }, StringSplitOptions.None);
			} 
			else {
				// Must parse serializedLines using the old format, with a '|*|' separator
				lines = serializedLines.Split(new string[] { "|*|" }, StringSplitOptions.None);
			}

			// Each record holds four "|~|"-separated fields in order label, value, color and line
			// style; "Goal|~|100|~|#ff0000|~|Dashed" gives label "Goal", value "100", colour
			// "#ff0000" and style Dashed.
			return lines.Select(bl => {
				BenchmarkLine line = new BenchmarkLine();
				// Fields are taken by position, so a record with fewer than four fields throws
				// IndexOutOfRangeException; lineFunction is never set in this format.
				line.label = bl.Split(new string[] { "|~|" }, StringSplitOptions.None)[0];
				line.value = bl.Split(new string[] { "|~|" }, StringSplitOptions.None)[1];
				line.color = bl.Split(new string[] { "|~|" }, StringSplitOptions.None)[2];
				// The style must be an exact BenchmarkLineStyle name or Enum.Parse throws.
				line.lineStyle = (BenchmarkLineStyle)Enum.Parse(typeof(BenchmarkLineStyle), bl.Split(new string[] { "|~|" }, StringSplitOptions.None)[3]);
				return line;
			}).ToArray();
		}

		/// <summary>
		/// Runs after a widget's properties are loaded; it makes five cell id slots available and
		/// fills missing legacy data references from them.
		/// </summary>
		public override void AfterWidgetPropertiesLoad(Widget widget) {
			// Pads with -1 until there are five ids, so indexes 0 to 4 below are always valid; a
			// list with three ids gains two -1 entries.
			while (widget.DataCellIds.Count < 5) {
				widget.DataCellIds.Add(-1);
			}

			// Throws InvalidCastException for any widget that is not a Chart.
			var chart = (Chart)widget;
			// Only legacy charts still lacking data references are filled; references read from
			// the row are kept.
			if (chart.DataMethod == ChartDataMethod.Legacy && chart.DataForLegacy == null) {
				chart.DataForLegacy = new ChartDataLegacy();
				chart.DataForLegacy.dataValuesCellId = chart.DataCellIds[0];
				chart.DataForLegacy.dataLabelsCellId = chart.DataCellIds[1];
				chart.DataForLegacy.seriesLabelsCellId = chart.DataCellIds[2];
				chart.DataForLegacy.bubbleSizesCellId = chart.DataCellIds[3];
				chart.DataForLegacy.bubbleLabelsCellId = chart.DataCellIds[4];
			}
		}

		/// <summary>
		/// True when any of the seven axis-1 data value format columns holds text; each cell is
		/// compared as a string, so DBNull counts as empty.
		/// </summary>
		private static bool IsCellFormattingOverridden(DataRow dr) {
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_places1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_symbol1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_thousands_separator1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_thousands_separator1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_currency_symbol1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_currency_symbol1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_append_percent_sign1");

			// A single non-empty cell is enough; a row that sets only datavalue_currency_symbol1
			// still builds a number format, with the other six fields taken from defaults.
			return dr["datavalue_decimal_places1"].ToString() != "" ||
					dr["datavalue_decimal_symbol1"].ToString() != "" ||
					dr["datavalue_use_thousands_separator1"].ToString() != "" ||
					dr["datavalue_thousands_separator1"].ToString() != "" ||
					dr["datavalue_use_currency_symbol1"].ToString() != "" ||
					dr["datavalue_currency_symbol1"].ToString() != "" ||
					dr["datavalue_append_percent_sign1"].ToString() != "";
		}

		/// <summary>
		/// Writes every chart setting into the row as text, numbers or JSON, in the forms the
		/// DataRow loader parses back; the widget must be a FusionChart or the first cast throws.
		/// </summary>
		public override void Save(Widget widget, DataRow dr) {
			FusionChart widgetAsChart = (FusionChart)widget;
			// Every column written below is passed to VerifyColumnName first.
			Common.Utilities.VerifyColumnName(dr.Table, "type");
			Common.Utilities.VerifyColumnName(dr.Table, "is_3d");
			Common.Utilities.VerifyColumnName(dr.Table, "use_scroll");
			Common.Utilities.VerifyColumnName(dr.Table, "legend_location");
			Common.Utilities.VerifyColumnName(dr.Table, "point_labels_display_type");
			Common.Utilities.VerifyColumnName(dr.Table, "title");
			Common.Utilities.VerifyColumnName(dr.Table, "axis_count");
			Common.Utilities.VerifyColumnName(dr.Table, "showSecondaryLimits");
			Common.Utilities.VerifyColumnName(dr.Table, "showDivLineSecondaryValue");
			Common.Utilities.VerifyColumnName(dr.Table, "y_axis_title1");
			Common.Utilities.VerifyColumnName(dr.Table, "y_axis_title2");
			Common.Utilities.VerifyColumnName(dr.Table, "y_axis_title3");
			Common.Utilities.VerifyColumnName(dr.Table, "x_axis_title");
			Common.Utilities.VerifyColumnName(dr.Table, "color_type");
			Common.Utilities.VerifyColumnName(dr.Table, "min_data_value");
			Common.Utilities.VerifyColumnName(dr.Table, "max_data_value");
			Common.Utilities.VerifyColumnName(dr.Table, "axis_lower_bound");
			Common.Utilities.VerifyColumnName(dr.Table, "axis_upper_bound");
			Common.Utilities.VerifyColumnName(dr.Table, "others_category_percent");
			Common.Utilities.VerifyColumnName(dr.Table, "align_data_labels");
			Common.Utilities.VerifyColumnName(dr.Table, "theme_name");
			Common.Utilities.VerifyColumnName(dr.Table, "render_colors");
			Common.Utilities.VerifyColumnName(dr.Table, "linear_colors");
			Common.Utilities.VerifyColumnName(dr.Table, "custom_colors");
			Common.Utilities.VerifyColumnName(dr.Table, "data_sort_type");
			Common.Utilities.VerifyColumnName(dr.Table, "data_sort_direction");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_places1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_symbol1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_thousands_separator1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_thousands_separator1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_currency_symbol1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_currency_symbol1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_append_percent_sign1");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_places2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_symbol2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_thousands_separator2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_thousands_separator2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_currency_symbol2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_currency_symbol2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_append_percent_sign2");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_places3");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_decimal_symbol3");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_thousands_separator3");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_thousands_separator3");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_use_currency_symbol3");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_currency_symbol3");
			Common.Utilities.VerifyColumnName(dr.Table, "datavalue_append_percent_sign3");
			Common.Utilities.VerifyColumnName(dr.Table, "benchmark_lines");
			Common.Utilities.VerifyColumnName(dr.Table, "label_font");
			Common.Utilities.VerifyColumnName(dr.Table, "data_method");
			Common.Utilities.VerifyColumnName(dr.Table, "chart_data");
			Common.Utilities.VerifyColumnName(dr.Table, "fusion_attributes");
			Common.Utilities.VerifyColumnName(dr.Table, "advanced_fusion_attributes");
			Common.Utilities.VerifyColumnName(dr.Table, "conditionalFormats");
			Common.Utilities.VerifyColumnName(dr.Table, "kpi_value_format");
			Common.Utilities.VerifyColumnName(dr.Table, "error_text");
			Common.Utilities.VerifyColumnName(dr.Table, "view_range");
			Common.Utilities.VerifyColumnName(dr.Table, "scroll_position");
			Common.Utilities.VerifyColumnName(dr.Table, "spc_benchmark_lines");
			Common.Utilities.VerifyColumnName(dr.Table, "is_spc");
			Common.Utilities.VerifyColumnName(dr.Table, "isTransposeData");

			// Enum names and bool.ToString output ("True"/"False") round-trip through Enum.Parse
			// and bool.Parse in the loader.
			dr["type"] = Enum.GetName(typeof(ChartType), widgetAsChart.Type);
			// Only the plain type name is written; the loader still reads older "3d" names, but
			// this method never writes them.
			dr["is_3d"] = widgetAsChart.Is3d.ToString();
			dr["use_scroll"] = widgetAsChart.UseScroll.ToString();
			dr["legend_location"] = Enum.GetName(typeof(LegacyChartLegendLocation), widgetAsChart.LegendLocation);
			dr["point_labels_display_type"] = Enum.GetName(typeof(ChartPointLabelsDisplayType), widgetAsChart.PointLabelsDisplayType);
			dr["title"] = widgetAsChart.Title;
			dr["x_axis_title"] = widgetAsChart.XAxisTitle;
			// With no Y axes the row gets one axis and empty titles; axis1 is read without a null
			// check whenever YAxes is set.
			dr["axis_count"] = widgetAsChart.YAxes == null ? 1 : widgetAsChart.YAxes.axisCount;
			dr["y_axis_title1"] = widgetAsChart.YAxes == null ? "" : widgetAsChart.YAxes.axis1.yAxisTitle;
			dr["y_axis_title2"] = widgetAsChart.YAxes == null || widgetAsChart.YAxes.axis2 == null ? "" : widgetAsChart.YAxes.axis2.yAxisTitle;
			dr["y_axis_title3"] = widgetAsChart.YAxes == null || widgetAsChart.YAxes.axis3 == null ? "" : widgetAsChart.YAxes.axis3.yAxisTitle;
			// The stored colour type comes from the theme name: "-2" writes Default and any other
			// theme writes LinearRange.
			dr["color_type"] = widgetAsChart.ThemeName == "-2" ? Enum.GetName(typeof(ChartColorType), ChartColorType.Default) : Enum.GetName(typeof(ChartColorType), ChartColorType.LinearRange);
			// A Custom colour type overrides the theme-based choice made just above.
			if (widgetAsChart.ColorType == ChartColorType.Custom) {
				dr["color_type"] = Enum.GetName(typeof(ChartColorType), ChartColorType.Custom);
			}
			// Null bounds are stored as empty strings, which the loader's TryParse turns back into
			// null.
			dr["min_data_value"] = widgetAsChart.MinPlotDataValue == null ? "" : (object)widgetAsChart.MinPlotDataValue;
			dr["max_data_value"] = widgetAsChart.MaxPlotDataValue == null ? "" : (object)widgetAsChart.MaxPlotDataValue;
			dr["axis_lower_bound"] = widgetAsChart.AxisLowerBound == null ? "" : (object)widgetAsChart.AxisLowerBound;
			dr["axis_upper_bound"] = widgetAsChart.AxisUpperBound == null ? "" : (object)widgetAsChart.AxisUpperBound;
			dr["others_category_percent"] = widgetAsChart.OthersCategoryPercent;
			dr["align_data_labels"] = widgetAsChart.IsAlignDataLabels;
			dr["theme_name"] = widgetAsChart.ThemeName;
			// Colour lists are joined with ',', so ["#f00","#0f0"] is stored as "#f00,#0f0"; a
			// null list writes null.
			dr["render_colors"] = widgetAsChart.RenderColors == null ? null : string.Join(",", widgetAsChart.RenderColors);
			dr["linear_colors"] = widgetAsChart.LinearColors == null ? null : string.Join(",", widgetAsChart.LinearColors);
			dr["custom_colors"] = widgetAsChart.CustomColors == null ? null : string.Join(",", widgetAsChart.CustomColors);
			dr["data_sort_type"] = widgetAsChart.DataSortType;
			dr["data_sort_direction"] = widgetAsChart.DataSortDirection;
			dr["kpi_value_format"] = widgetAsChart.KPIValueFormat;
			dr["error_text"] = widgetAsChart.ErrorText == null ? "" : widgetAsChart.ErrorText;
			dr["view_range"] = widgetAsChart.ViewRange == null ? "" : (object)widgetAsChart.ViewRange;
			dr["scroll_position"] = widgetAsChart.ScrollPosition == null ? "" : (object)widgetAsChart.ScrollPosition;
			// The explicit cell format writes the axis-1 format columns first; if YAxes is set,
			// the block below overwrites the same seven columns with axis1 values.
			if (widgetAsChart.DataValuesCellFormat != null) {
				dr["datavalue_decimal_places1"] = widgetAsChart.DataValuesCellFormat.DecimalPlaces;
				dr["datavalue_decimal_symbol1"] = widgetAsChart.DataValuesCellFormat.DecimalSymbol;
				dr["datavalue_use_thousands_separator1"] = widgetAsChart.DataValuesCellFormat.UseSeparator;
				dr["datavalue_thousands_separator1"] = widgetAsChart.DataValuesCellFormat.SeparatorSymbol;
				dr["datavalue_use_currency_symbol1"] = widgetAsChart.DataValuesCellFormat.UseCurrency;
				dr["datavalue_currency_symbol1"] = widgetAsChart.DataValuesCellFormat.CurrencySymbol;
				dr["datavalue_append_percent_sign1"] = widgetAsChart.DataValuesCellFormat.UsePercentSign;
			}
			// Axis 1 is always written when YAxes exists; null symbols become empty strings so the
			// loader's empty checks apply.
			if (widgetAsChart.YAxes != null) {
				dr["datavalue_decimal_places1"] = widgetAsChart.YAxes.axis1.decPlace;
				dr["datavalue_decimal_symbol1"] = widgetAsChart.YAxes.axis1.decSymbol == null ? "" : widgetAsChart.YAxes.axis1.decSymbol;
				dr["datavalue_use_thousands_separator1"] = widgetAsChart.YAxes.axis1.thousandsSepCheck;
				dr["datavalue_thousands_separator1"] = widgetAsChart.YAxes.axis1.thousandsSepInput == null ? "" : widgetAsChart.YAxes.axis1.thousandsSepInput;
				dr["datavalue_use_currency_symbol1"] = widgetAsChart.YAxes.axis1.currencyCheck;
				dr["datavalue_currency_symbol1"] = widgetAsChart.YAxes.axis1.currencySymbol == null ? "" : widgetAsChart.YAxes.axis1.currencySymbol;
				dr["datavalue_append_percent_sign1"] = widgetAsChart.YAxes.axis1.percentCheck;
				if (widgetAsChart.YAxes.axis2 != null) {
					dr["datavalue_decimal_places2"] = widgetAsChart.YAxes.axis2.decPlace;
					dr["datavalue_decimal_symbol2"] = widgetAsChart.YAxes.axis2.decSymbol == null ? "" : widgetAsChart.YAxes.axis2.decSymbol;
					dr["datavalue_use_thousands_separator2"] = widgetAsChart.YAxes.axis2.thousandsSepCheck;
					dr["datavalue_thousands_separator2"] = widgetAsChart.YAxes.axis2.thousandsSepInput == null ? "" : widgetAsChart.YAxes.axis2.thousandsSepInput;
					dr["datavalue_use_currency_symbol2"] = widgetAsChart.YAxes.axis2.currencyCheck;
					dr["datavalue_currency_symbol2"] = widgetAsChart.YAxes.axis2.currencySymbol == null ? "" : widgetAsChart.YAxes.axis2.currencySymbol;
					dr["datavalue_append_percent_sign2"] = widgetAsChart.YAxes.axis2.percentCheck;
					// Having a second axis turns both secondary display flags on.
					dr["showSecondaryLimits"] = 1;
					dr["showDivLineSecondaryValue"] = 1;
				}
				// Combination charts never store a third axis, even when axis3 is set.
				if (widgetAsChart.Type != ChartType.combination && widgetAsChart.YAxes.axis3 != null) {
					dr["datavalue_decimal_places3"] = widgetAsChart.YAxes.axis3.decPlace;
					dr["datavalue_decimal_symbol3"] = widgetAsChart.YAxes.axis3.decSymbol == null ? "" : widgetAsChart.YAxes.axis3.decSymbol;
					dr["datavalue_use_thousands_separator3"] = widgetAsChart.YAxes.axis3.thousandsSepCheck;
					dr["datavalue_thousands_separator3"] = widgetAsChart.YAxes.axis3.thousandsSepInput == null ? "" : widgetAsChart.YAxes.axis3.thousandsSepInput;
					dr["datavalue_use_currency_symbol3"] = widgetAsChart.YAxes.axis3.currencyCheck;
					dr["datavalue_currency_symbol3"] = widgetAsChart.YAxes.axis3.currencySymbol == null ? "" : widgetAsChart.YAxes.axis3.currencySymbol;
					dr["datavalue_append_percent_sign3"] = widgetAsChart.YAxes.axis3.percentCheck;
				}
			} 
			else if (widgetAsChart.Type == ChartType.combination) {
				// A combination chart with no Y axes turns both secondary flags off; other charts
				// leave them unchanged.
				dr["showSecondaryLimits"] = 0;
				dr["showDivLineSecondaryValue"] = 0;
			}
			// Benchmark lines are always saved as JSON, so on the next load they take the JSON
			// branch of LoadBenchmarkLines.
			dr["benchmark_lines"] = Common.Json.Serialize(widgetAsChart.BenchmarkLines, false);
			dr["spc_benchmark_lines"] = Common.Json.Serialize(widgetAsChart.SpcBenchmarkLines, false);
			dr["is_spc"] = widgetAsChart.IsSpc.ToString();
			// Written even though the loader reads isTransposeData only when the table has that
			// column.
			dr["isTransposeData"] = widgetAsChart.TransposeData.ToString();
			dr["conditionalFormats"] = Common.Json.Serialize(widgetAsChart.ConditionalFormats, false);
			dr["label_font"] = widgetAsChart.LabelFont;

			// The method name goes out as text so the loader can read it back with Enum.Parse.
			dr["data_method"] = widgetAsChart.DataMethod.ToString();
			// Only the block for the current method is serialized into chart_data; scatter-like
			// types store the multi-series array, matching the loader's branches.
			switch (widgetAsChart.DataMethod) {
				case ChartDataMethod.SeriesInColumns:
					if (widgetAsChart.Type == ChartType.scatter || widgetAsChart.Type == ChartType.zoomscatter || widgetAsChart.Type == ChartType.bubble) {
						dr["chart_data"] = Common.Json.Serialize(widgetAsChart.DataForScatterMultiSeries, false);
					}
					else {
						dr["chart_data"] = Common.Json.Serialize(widgetAsChart.DataForSeriesInColumns, false);
					}
					break;
				case ChartDataMethod.PointsInCells:
					dr["chart_data"] = Common.Json.Serialize(widgetAsChart.DataForPointsInCells, false);
					break;
				case ChartDataMethod.Legacy:
					dr["chart_data"] = Common.Json.Serialize(widgetAsChart.DataForLegacy, false);
					break;
			}

			// Attribute arrays are always written as JSON; the loader treats only an empty cell as
			// an empty array.
			dr["fusion_attributes"] = Common.Json.Serialize(widgetAsChart.FusionAttributes, false);
			dr["advanced_fusion_attributes"] = Common.Json.Serialize(widgetAsChart.AdvancedFusionAttributes, false);
		}
	}
}
