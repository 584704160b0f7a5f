/*
 * Holds the plain data that describes an express view: columns, group-by fields, filters, sorts,
 * section and report formatting, chart setup and export settings. Columns, group fields and
 * filters all treat text that starts with "=" as a formula. Chart field objects point back at a
 * column or group field by index, and GetFieldName resolves that index against an ExpressView
 * passed in. Section formatting uses empty strings, -1 and NotSet as "not set" markers so a theme
 * can fill them in, and ConvertToLegacyDefaults replaces those markers with fixed values.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Theme;
using System;
using System.Collections.Generic;

namespace QuaneVo.Api.ExpressView
{
	public class ExpressViewApiData
	{
		public string Name { get; set; }
	}

	public class ExpressViewColumn
	{
		[Obsolete("ExpressViewColumn.Entity and ExpressViewColumn.FieldName are now combined and represented as ExpressViewColumn.ColumnText", true)]
		public string Entity;

		[Obsolete("ExpressViewColumn.Entity and ExpressViewColumn.FieldName are now combined and represented as ExpressViewColumn.ColumnText", true)]
		public string FieldName;

		/// <summary>
		/// Null or empty marks the column as blank (see IsBlank); a leading "=" marks a formula
		/// column.
		/// </summary>
		public string ColumnText;
		public int Width;
		public CellAggFunction.AggMethod AggType;
		public string FormulaTitle; // for formula columns - no XML required

		public bool IsFormula
		{
			get
			{
				// Calling this on a column whose ColumnText is null throws NullReferenceException,
				// so check IsBlank first when a column may be empty. Example: "=A+B" gives true,
				// "Amount" gives false.
				return ColumnText.StartsWith("=");
			}
		}

		public bool IsBlank
		{
			get
			{
				// Treats both null and "" as blank, so it is safe to call before IsFormula.
				return string.IsNullOrEmpty(this.ColumnText);
			}
		}
	}

	public class ExpressViewGroupByField
	{
		/// <summary>
		/// A leading "=" makes this group field a formula, with FormulaTitle as its title.
		/// </summary>
		public string BreakText;
		public bool IsSortedAscending;
		public string FormulaTitle;

		public bool IsFormula
		{
			get
			{
				// Same rule as ExpressViewColumn.IsFormula: BreakText must be non-null or this
				// throws NullReferenceException.
				return BreakText.StartsWith("=");
			}
		}
	}

	public class ExpressViewFilter
	{
		public string FilterText;
		public string Operator;
		public string[] Values; // multiple values for certain operators
		public string Title; // This is the formula title if it's a formula

		public bool IsFormula()
		{
			// A method rather than a property, unlike the column and group field versions;
			// FilterText must be non-null.
			return FilterText.StartsWith("=");
		}
	}

	public class ExpressViewTopNFilter
	{
		/// <summary>
		/// Unless changed, the filter keeps the top 10 by the "Values" aggregate.
		/// </summary>
		public ExpressViewTopNFilterDirection Direction;
		public int N = 10;
		public string AggType = "Values";

		/// <summary>
		/// Column/Formula Index or "Values"
		/// </summary>
		public string FilterField;

		/// <summary>
		/// Physical group columns to feed into topN filter
		/// </summary>
		public List<string> ForEachGroups = new List<string>();
	}

	public class ExpressViewSort
	{
		public string SortText;
		public string DisplayText;
		public bool IsAscending;
	}

	public class ExpressViewDataFormatting
	{
		public List<CellFormat> GroupHeaderFormats = new List<CellFormat>();
		/// <summary>
		/// Each inner list holds the cell formats for one group footer.
		/// </summary>
		public List<List<CellFormat>> GroupFooterFormats = new List<List<CellFormat>>(); // supports multiple groupfooters
		public List<CellFormat> DetailFormats = new List<CellFormat>();
		public List<CellFormat> ReportFooterFormats = new List<CellFormat>();
	}

	public class ExpressViewReportFormatting
	{
		public string FormatTheme;

		/// <summary>
		/// Each entry uses the "not set" markers of ExpressViewSectionFormatting, so unset parts
		/// fall back to FormatTheme.
		/// </summary>
		public List<ExpressViewSectionFormatting> GroupHeaderFormats = new List<ExpressViewSectionFormatting>();
		public List<List<ExpressViewSectionFormatting>> GroupFooterFormats = new List<List<ExpressViewSectionFormatting>>(); // supports multiple groupfooters
		public List<ExpressViewSectionFormatting> ColumnHeaderFormats = new List<ExpressViewSectionFormatting>();
		public List<ExpressViewSectionFormatting> DetailFormats = new List<ExpressViewSectionFormatting>();
		public List<ExpressViewSectionFormatting> ReportFooterFormats = new List<ExpressViewSectionFormatting>();
		public List<string> RowShading = new List<string>();
		public List<string> GroupColors = new List<string>();
	}

	public class ExpressViewSectionFormatting
	{
		// We do not want to have defaults, otherwise it messes up the theme.
		public string FontFamily = "";
		/// <summary>
		/// -1 means no font size was chosen, just as the empty strings and NotSet values mean no
		/// choice for the other fields.
		/// </summary>
		public int FontSize = -1;
		public string FontColor = "";
		public string BackgroundColor = "";
		public ExpressViewFormattingFontWeight Weight = ExpressViewFormattingFontWeight.NotSet;
		public ExpressViewFormattingUnderline Underline = ExpressViewFormattingUnderline.NotSet;
		public ExpressViewFormattingHorizontalAlign HorizontalAlign = ExpressViewFormattingHorizontalAlign.NotSet;
		public ExpressViewFormattingVerticalAlign VerticalAlign = ExpressViewFormattingVerticalAlign.NotSet;
		/// <summary>
		/// Unlike the other fields, WrapText and UniformBorder start true and have no "not set"
		/// state; ConvertToLegacyDefaults leaves them unchanged.
		/// </summary>
		public bool WrapText = true;

		public bool UniformBorder = true;

		public ExpressViewSectionBorderFormatting BorderFormatting = new ExpressViewSectionBorderFormatting();

		/// <summary>
		/// Overwrites every "not set" marker with fixed values: the page's default font from
		/// pageInfo.SetupData.General, dark grey text on white, left and middle alignment, and
		/// zero-weight light borders on all four sides. The switch then sets size and weight by
		/// section; any section not listed keeps FontSize -1 and Weight NotSet.
		/// </summary>
		public void ConvertToLegacyDefaults(PageInfo pageInfo, ExpressViewDataDragType section)
		{
			// To be able to set defaults to all expressview parts but also be able to flag them as legacy.
			this.FontFamily = pageInfo.SetupData.General.DefaultFont;
			this.FontColor = "#545454";
			this.BackgroundColor = "#ffffff";
			this.Underline = ExpressViewFormattingUnderline.None;
			this.HorizontalAlign = ExpressViewFormattingHorizontalAlign.Left;
			this.VerticalAlign = ExpressViewFormattingVerticalAlign.Middle;
			this.BorderFormatting.TopColor = "#ededed";
			// A weight of 0 is an explicit value, distinct from the -1 "not set" default in
			// ExpressViewSectionBorderFormatting.
			this.BorderFormatting.TopWeight = 0;
			this.BorderFormatting.BottomColor = "#ededed";
			this.BorderFormatting.BottomWeight = 0;
			this.BorderFormatting.LeftColor = "#ededed";
			this.BorderFormatting.LeftWeight = 0;
			this.BorderFormatting.RightColor = "#ededed";
			this.BorderFormatting.RightWeight = 0;

			// Example: DetailColumn ends at size 10 Normal, while DetailHeader and
			// GroupHeaderGroupField end at size 9 Bold.
			switch (section)
			{
				case ExpressViewDataDragType.GroupHeaderGroupField:
					this.FontSize = 9;
					this.Weight = ExpressViewFormattingFontWeight.Bold;
					break;
				case ExpressViewDataDragType.GroupFooterGroupField:
					this.FontSize = 9;
					this.Weight = ExpressViewFormattingFontWeight.Normal;
					break;
				case ExpressViewDataDragType.DetailHeader:
					this.FontSize = 9;
					this.Weight = ExpressViewFormattingFontWeight.Bold;
					break;
				case ExpressViewDataDragType.DetailColumn:
					this.FontSize = 10;
					this.Weight = ExpressViewFormattingFontWeight.Normal;
					break;
				case ExpressViewDataDragType.ReportFooterGroupField:
					this.FontSize = 9;
					this.Weight = ExpressViewFormattingFontWeight.Normal;
					break;
			}
		}
	}

	public class ExpressViewSectionBorderFormatting
	{
		public string TopColor = "";
		/// <summary>
		/// Each side's weight starts at -1 and its colour at "", both meaning "not set".
		/// </summary>
		public int TopWeight = -1;
		public string LeftColor = "";
		public int LeftWeight = -1;
		public string BottomColor = "";
		public int BottomWeight = -1;
		public string RightColor = "";
		public int RightWeight = -1;
	}

	public class ExpressViewChart
	{
		public string ChartType;
		/// <summary>
		/// Both field lists start null, unlike the lists in the formatting classes, so they must be
		/// assigned before use.
		/// </summary>
		public List<ExpressViewChartFieldObject> ValuesFields;
		public List<ExpressViewChartFieldObject> LabelsFields;
		public ChartDataMethod DataMethod;
		public int Height;
		public int Width;
		public ExpressViewChartDesignPaneLocation ChartLocation;
		public bool ShowChart;
		public string ErrorMessage;
		public ExpressViewChartAppearance Appearance;
	}

	public class ExpressViewExportSettings
	{
		public string PageSize = "Letter";
		public string PageOrientation = "Portrait";
		public string IncludeSetupInfo = "No"; // No, First Page, All Pages
		public bool UseGroupColors = true;
		public bool FlattenGroupsInExcelAndCsv = true;
		public bool FitToPageWidth;
		public bool StyleCellsInExcel = true;

		public Report.ReportNoDataRenderType NoDataQualifiedMode;
	}

	public class ExpressViewChartFieldObject
	{
		public string UseValueOfGroup;

		public CellAggFunction.AggMethod AggType;

		public string SeriesName;

		public bool IsFromDetail;

		/// <summary>
		/// Either ExpressViewColumn Index or GroupByField Index
		/// Depends on IsFromDetail
		/// </summary>
		public int FieldIndex;

		/// <summary>
		/// Need to pass parent to get child object (Controller is less defined) 
		/// </summary>
		/// <param name="expressView"></param>
		/// <returns></returns>
		public string GetFieldName(ExpressView expressView)
		{
			// FieldIndex must be valid for whichever list IsFromDetail picks. Example:
			// IsFromDetail true with FieldIndex 2 returns the third column's ColumnText; false
			// returns the third group field's BreakText.
			if (this.IsFromDetail)
			{
				return expressView.Columns[this.FieldIndex].ColumnText;
			}
			else
			{
				return expressView.GroupByFields[this.FieldIndex].BreakText;
			}
		}

		/// <summary>
		/// Clone all the properties
		/// </summary>
		/// <returns></returns>
		public ExpressViewChartFieldObject Clone()
		{
			// Every field is a string, enum, bool or int, so the clone shares no mutable state
			// with this object.
			return new ExpressViewChartFieldObject
			{
				UseValueOfGroup = this.UseValueOfGroup,
				AggType = this.AggType,
				SeriesName = this.SeriesName,
				IsFromDetail = this.IsFromDetail,
				FieldIndex = this.FieldIndex
			};
		}
	}

	public class ExpressViewChartAppearance
	{
		public string Title = "";
		public string Subtitle = "";
		public string XAxisTitle = "";
		public string YAxisTitle = "";
		public string PointLabelsContent = "None";

		/// <summary>
		/// How to convert the input (which is the 'value') to a text to be displayed on the label.
		///  e.g. show value, group value, percentage.
		/// </summary>
		public string LabelDisplay = "auto";

		/// <summary>
		/// Display the KPI Display value with unabbreviated or abbreviated number format.
		/// </summary>
		public string KPIValueFormat = "expanded";

		/// <summary>
		/// Null leaves the axis bound unset.
		/// </summary>
		public double? ValueAxisMin = null;
		public double? ValueAxisMax = null;

		/// <summary>
		/// Null leaves that limit unset.
		/// </summary>
		public double? ExcludeLessThan = null;
		public double? ExcludeGreaterThan = null;

		public ChartLegendDisplay LegendDisplay;
		public bool Is3D;
		public bool UseScroll;

		public ExpressViewChartNumberFormat NumberFormat = new ExpressViewChartNumberFormat();
		public ExpressViewChartDataColorInfo DataColorInfo = new ExpressViewChartDataColorInfo();

		public ExpressViewChartStyle Style = new ExpressViewChartStyle();

		public string SortDataBy = "None"; // (none|seriesvalue|seriesname|foreachvalue)
		public string SortDataByDirection = "Ascending"; // (Ascending|Descending)
	}

	public class ExpressViewChartDataColorInfo
	{
		public ChartDataColorType Type;
		public string ThemeName = "-2";
		public string[] LinearRangeColors = ColorTheme.DefaultLinearRangeColors;
		public List<string> CustomColors = new List<string>();
		public List<string> ThemeColors = new List<string>();
	}

	public class ExpressViewChartStyle
	{
		public ChartTitlePosition TitlePosition;
		public string TitleFontFamily;
		public int TitleFontSize = 18;
		public string TitleFontColor = "#5a5a5a";

		public string SubtitleFontFamily;
		public int SubtitleFontSize = 12;
		public string SubtitleFontColor = "#5a5a5a";

		public string LabelsFontFamily;
		public int LabelsFontSize = 11;
		public string LabelsFontColor = "#888888";
	}

	public class ExpressViewChartNumberFormat
	{
		public bool UseSeparator;
		public bool UseCurrency;
		public bool UsePercentSign;
		public int DecimalPlaces;
		public string SeparatorSymbol;
		public string CurrencySymbol;
		public string DecimalSymbol;
	}

	public class ExpressViewAdjustments
	{
		public double? ChartViewRange = null;
		public double? ChartScrollPosition = null;
	}
}
