/*
 * Defines the data model of a dashboard. A DashboardLayout holds one list per tile kind, and each
 * tile derives from DashboardItem for its id, format and bounds; beside these sit dashboard-level
 * parameters, canvas defaults and chart settings. A tile format can take its starting look from a
 * DashboardCanvasFormat through the DashboardTileFormat constructor. The static CloneFromObject
 * methods build new objects, and nested border objects and tile id lists are copied into new
 * instances rather than shared. Report tiles keep filter and parameter values that SetFilterValue
 * and SetParameterValue update in place or append to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using System.Web.Script.Serialization;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Xml.Serialization;
using NodaTime;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.Charts;
using Syncfusion.XlsIO;

namespace QuaneVo.Api.Composite.Dashboard
{
    public class DashboardApiData
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Bundles what a visualization conversion reads: the page context, the tile being converted,
    /// an optional height and width that stay null when not given, an InvertData switch that starts
    /// false, and a list of entity names that starts empty.
    /// </summary>
    public class DashboardVisualizationConverterOptions
    {
        public PageInfo PageInfo;

        public DashboardVisualizationItem VisualizationItem;

        public int? Height;
        public int? Width;
        public bool InvertData = false;
        public List<String> JoinableEntities = new List<String>();
    }

    #region Dashboard 2.0 Objects
    public class DashboardParameterModel
    {
        /// <summary>
        /// Each new instance draws its Id from Utilities.GetGuidInt, but CloneFromObject overwrites
        /// it with the source's Id, so a clone and its source carry the same Id.
        /// </summary>
        public int Id = Utilities.GetGuidInt();
        public string Name;
        public string ParameterLevel;
        public string Description;
        public bool Interactive;
        public bool Prompting;
        /// <summary>
        /// Starts true; when CloneFromObject finds it false, the clone's value and data types are
        /// read from the page's setup parameters instead of from this object.
        /// </summary>
        public bool HasDefaultValue = true;
        public List<int> ReportTiles = new List<int>();
        public string ParameterTitle;
        public bool ShowDropdown;
        public string DisplayValue = "";
        public string Value = "";
        public int DisplayDataType;
        public int DataType;
        public bool IsReportLevelParameter;
        /// <summary>
        /// Copies a parameter into a new object. Names and flags are copied as they are, and
        /// ReportTiles is rebuilt as a new list so adding to one list leaves the other alone.
        /// Value, DisplayValue and both data types come from the source when HasDefaultValue is
        /// true; otherwise they are looked up by Name in pageInfo.SetupData.Parameters, so pageInfo
        /// is only read in that case.
        /// </summary>
        public static DashboardParameterModel CloneFromObject(PageInfo pageInfo, DashboardParameterModel parameter)
        {
            var clone = new DashboardParameterModel();

            // copy all properties and assign to clone
            clone.Id = parameter.Id;
            clone.Name = parameter.Name;
            clone.ParameterLevel = parameter.ParameterLevel;
            clone.Description = parameter.Description;
            clone.Interactive = parameter.Interactive;
            clone.Prompting = parameter.Prompting;
            clone.ReportTiles = new List<int>();
            foreach (var id in parameter.ReportTiles)
            {
                clone.ReportTiles.Add(id);
            }
            clone.ParameterTitle = parameter.ParameterTitle;
            clone.ShowDropdown = parameter.ShowDropdown;
            clone.HasDefaultValue = parameter.HasDefaultValue;
            clone.IsReportLevelParameter = parameter.IsReportLevelParameter;
            // Example: a source with HasDefaultValue false and Value "10" gives a clone holding
            // whatever value the setup parameter of the same name has at this moment, not "10".
            if (!clone.HasDefaultValue)
            {
                var originalParm = pageInfo.SetupData.Parameters.GetParameter(clone.Name, true);
                clone.Value = originalParm.Value;
                clone.DisplayValue = originalParm.DisplayValue;
                clone.DataType = originalParm.DataType;
                clone.DisplayDataType = originalParm.DisplayDataType;
            }
            else
            {
                clone.Value = parameter.Value;
                clone.DisplayValue = parameter.DisplayValue;
                clone.DataType = parameter.DataType;
                clone.DisplayDataType = parameter.DisplayDataType;
            }
            
            return clone;
        }
    }

    /// <summary>
    /// Holds every tile of a dashboard in one list per tile type, so a tile's type decides which
    /// list it must be added to.
    /// </summary>
    public class DashboardLayout
    {
        public List<DashboardEmptyItem> EmptyItems = new List<DashboardEmptyItem>();
        public List<DashboardTextItem> TextItems = new List<DashboardTextItem>();
        public List<DashboardAdvancedReportItem> AdvancedReportItems = new List<DashboardAdvancedReportItem>();
        public List<DashboardExpressViewItem> ExpressViewItems = new List<DashboardExpressViewItem>();
        public List<DashboardImageItem> ImageItems = new List<DashboardImageItem>();
        public List<DashboardUrlItem> UrlItems = new List<DashboardUrlItem>();
        public List<DashboardFilterItem> FilterItems = new List<DashboardFilterItem>();
        public List<DashboardVisualizationItem> VisualizationItems = new List<DashboardVisualizationItem>();

        /// <summary>
        /// Read-only view over all eight lists that is left out of XML serialization. It is rebuilt
        /// on each read and enumerated on demand, so it shows the lists' current contents in the
        /// order advanced report, empty, express view, filter, image, text, URL and visualization
        /// tiles, which differs from the field order. If any list is replaced with null, reading
        /// this property throws.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<DashboardItem> AllItems => AdvancedReportItems.Concat<DashboardItem>(EmptyItems).Concat(ExpressViewItems).Concat(FilterItems)
            .Concat(ImageItems).Concat(TextItems).Concat(UrlItems).Concat(VisualizationItems);

    }

    /// <summary>
    /// Base of every tile. Format starts as a new default DashboardTileFormat, while Bounds starts
    /// null and must be set before it is passed to DashboardTileDimensions.CloneFromObject, which
    /// reads its fields.
    /// </summary>
    public abstract class DashboardItem
    {
        public int Id = Utilities.GetGuidInt();
        public DashboardTileFormat Format = new DashboardTileFormat();
        public DashboardTileDimensions Bounds;

        public bool AllowAlign;

        public bool IsAnchor;
        public bool IsAnchorable;
        public bool AllowElementInteraction;
    }

    /// <summary>
    /// Tile with no content of its own beyond the shared DashboardItem fields.
    /// </summary>
    public class DashboardEmptyItem : DashboardItem
    {
        public DashboardEmptyItem()
        {
        }
    }

    public class DashboardTextItem : DashboardItem
    {
        public string Text;
        public DashboardTileTextFormatting TextSettings = new DashboardTileTextFormatting();
    }

    /// <summary>
    /// Tile that refers to a report through the Report string. FilterValues, ParameterValues,
    /// FilterPrompts and ParameterPrompts have no initializer and stay null until assigned.
    /// </summary>
    public class DashboardAdvancedReportItem : DashboardItem
    {
        public string Report;

        public string TitleText;

        public bool AllowSearching;
        public bool AllowScrolling;
        public bool DesignSuppressExecution;
        public bool AutoSizeExecution;
        public int ReloadInterval;
        public string UdfData;
        public string ParentId;
        public List<FilterValue> FilterValues;
        public List<ParameterValue> ParameterValues;
        public List<FilterPrompt> FilterPrompts;
        public List<ParameterPrompt> ParameterPrompts;

        /// <summary>
        /// Replaces the operator and values of the first filter whose Name matches the name or its
        /// id, otherwise appends a new one. FilterValues has no initializer, so it must be set
        /// before calling.
        /// </summary>
        public void SetFilterValue(string filterName, wrFilterOperator filterOperator, List<string> filterValues, PageInfo pageInfo)
        {
            // see if this filter value already exists
            foreach (var filterValue in this.FilterValues)
            {
                // String equality here is exact and case-sensitive, and only the first match is
                // changed; a later entry with the same Name keeps its old operator and values.
                if (filterValue.Name == filterName)
                {
                    // update the operator and values, and return
                    filterValue.Operator = filterOperator;
                    // The caller's strings are wrapped in new FilterValueItem objects, so the
                    // filter does not hold on to the list that was passed in.
                    filterValue.Values = ConvertStringToValue(filterValues);
                    return;
                }
            }

            // if the value doesn't exist, then create a new one and add it to the list
            var newValue = new FilterValue(pageInfo)
            {
                DisplayName = filterName,
                Operator = filterOperator,
                Values = ConvertStringToValue(filterValues)
            };
            // This second pass compares against the Name of the newly built value rather than
            // against filterName. That Name is produced by FilterValue's own code, not here, so an
            // entry the first pass missed can still be found here and updated instead of being
            // added twice.
            foreach (var filterValue in this.FilterValues)
            {
                if (filterValue.Name == newValue.Name)
                {
                    filterValue.Operator = filterOperator;
                    filterValue.Values = newValue.Values;
                    return;
                }
            }
            // Reached only when neither pass found a match; the new value is added with
            // DisplayName set to filterName.
            this.FilterValues.Add(newValue);
        }

        /// <summary>
        /// Sets Value on the first entry whose Name equals parameterName (case-sensitive), or
        /// appends a new ParameterValue when none matches. ParameterValues has no initializer, so
        /// it must be non-null before this is called; the value is stored exactly as given.
        /// </summary>
        public void SetParameterValue(string parameterName, string parameterValue)
        {
            // see if this particular parameter already exists
            foreach (var parm in this.ParameterValues)
            {
                if (parm.Name == parameterName)
                {
                    // update the value and return
                    parm.Value = parameterValue;
                    return;
                }
            }

            // if we didn't find the parameter, then create a new one and add it to the list
            this.ParameterValues.Add(new ParameterValue {
                Name = parameterName,
                Value = parameterValue
            });
        }

        /// <summary>
        /// Wraps each string in its own FilterValueItem, keeping the order. An empty list gives an
        /// empty result, and a null list throws when the loop starts.
        /// </summary>
        private List<FilterValueItem> ConvertStringToValue(List<string> values)
        {
            var newValues = new List<FilterValueItem>();
            foreach (var val in values)
            {
                newValues.Add(new FilterValueItem
                {
                    Value = val
                });
            }
            return newValues;
        }
    }

    public class DashboardTileTextFormatting
    {
        public string FontFamily;
        public int FontSize;
        public string FontColor;
        public DashboardTileFormatFontWeight FontWeight;
        public DashboardTileFormatHorizontalAlign HorizontalAlign;
        public DashboardTileFormatVerticalAlign VerticalAlign;
        public DashboardTileFormatUnderline Underline;
        public bool WrapText;
        /// <summary>
        /// Copies each of the eight fields into a new object, so later edits to the copy leave the
        /// source unchanged; a null argument throws on the first field read.
        /// </summary>
        public static DashboardTileTextFormatting CloneFromObject(DashboardTileTextFormatting textSettings)
        {
            return new DashboardTileTextFormatting
            {
                FontFamily = textSettings.FontFamily,
                FontSize = textSettings.FontSize,
                FontColor = textSettings.FontColor,
                FontWeight = textSettings.FontWeight,
                HorizontalAlign = textSettings.HorizontalAlign,
                VerticalAlign = textSettings.VerticalAlign,
                Underline = textSettings.Underline,
                WrapText = textSettings.WrapText
            };
        }
    }

    /// <summary>
    /// Tile carrying a ReportName string and an ExpressView object, both null until set, plus a
    /// TileState and lock and read-only flags.
    /// </summary>
    public class DashboardExpressViewItem : DashboardItem
    {
        public string ReportName;
        public string UdfData;
        public bool IsReadOnly;
        public bool AllowSearching;
        public bool IsLocked;
        public int ReloadInterval;
        public DashboardExpressViewTileState TileState;
        public ExpressView.ExpressView ExpressView;
    }

    public class DashboardVisualizationItem : DashboardItem
    {
        /// <summary>
        /// Sort order used by DashboardVisualizationDataObject.Sort. None is 0, so a newly created
        /// data object starts unsorted.
        /// </summary>
        public enum DashboardVizDatObjectSort
        {
            None = 0,
            Asc = 1,
            Desc = 2
        }

        public string UdfData;
        public int ReloadInterval;
        public bool AllowSearching;
        public string ChartType;
        public bool SuppressDetail = false;
        /// <summary>
        /// SeriesLabel starts null, while DataLabels and DataValues start as empty lists, and the
        /// style and advanced settings start as new default objects.
        /// </summary>
        public DashboardVisualizationDataObject SeriesLabel;
        public List<DashboardVisualizationDataObject> DataLabels = new List<DashboardVisualizationDataObject>();
        public List<DashboardVisualizationDataObject> DataValues = new List<DashboardVisualizationDataObject>();
        public DashboardVisualizationStyle VizStyle = new DashboardVisualizationStyle();
        public DashboardVisualizationAdvanced VizAdvanced = new DashboardVisualizationAdvanced();
        public List<SerializableFilter> AdvancedVisualizationFilters = new List<SerializableFilter>();
    }

    /// <summary>
    /// One field placed on a chart, with its aggregation, series name and sort; each new instance
    /// gets a string Id from Utilities.GetGuid.
    /// </summary>
    public class DashboardVisualizationDataObject
    {
        public string Id = Utilities.GetGuid();
        public string FieldText;
        public int DataType;
        public CellAggFunction.AggMethod AggType;
        /// <summary>
        /// Returns the Html text of the language dictionary entry for AggType. The dictionary is
        /// loaded only when pageInfo has none, and it then stays loaded on pageInfo for later
        /// callers. An AggType outside the seven listed cases throws. Example: AggType Sum reads
        /// the entry keyed "AggTypeSum".
        /// </summary>
        public string GetAggTypeDisplayText(PageInfo pageInfo)
        {
            if (pageInfo.LanguageDict == null)
            {
                pageInfo.LoadLanguageDict();
            }
            switch (this.AggType)
            {
                case CellAggFunction.AggMethod.Average:
                    return pageInfo.LanguageDict.GetInfo("AggTypeAvg", false).Html;
                case CellAggFunction.AggMethod.Min:
                    return pageInfo.LanguageDict.GetInfo("AggTypeMin", false).Html;
                case CellAggFunction.AggMethod.Max:
                    return pageInfo.LanguageDict.GetInfo("AggTypeMax", false).Html;
                case CellAggFunction.AggMethod.Count:
                    return pageInfo.LanguageDict.GetInfo("AggTypeCount", false).Html;
                case CellAggFunction.AggMethod.DistinctCount:
                    return pageInfo.LanguageDict.GetInfo("AggTypeDistinctCount", false).Html;
                case CellAggFunction.AggMethod.Sum:
                    return pageInfo.LanguageDict.GetInfo("AggTypeSum", false).Html;
                case CellAggFunction.AggMethod.None:
                    return pageInfo.LanguageDict.GetInfo("AggTypeNone", false).Html;
                default:
                    throw new Exception("Unhandled aggType");
            }
        }
        public string SeriesName;
        public DashboardVisualizationItem.DashboardVizDatObjectSort Sort;
        public bool IsAggFormula;
    }

    /// <summary>
    /// Chart text and legend settings with starting values: title size 18 and subtitle size 12 in
    /// Roboto, axis labels size 11 in a lighter grey, legend on the right, axis label display
    /// "auto" and point labels content "None".
    /// </summary>
    public class DashboardVisualizationStyle
    {
        public bool ShowChartTitle;
        public string ChartTitle = "";
        public string ChartTitleFontFamily = "Roboto";
        public string ChartTitleFontColor = "#5a5a5a";
        public int ChartTitleFontSize = 18;
        public ChartTitlePosition ChartTitlePosition;
        public bool ShowSubtitle;
        public string Subtitle = "";
        public string SubtitleFontFamily = "Roboto";
        public string SubtitleFontColor = "#5a5a5a";
        public int SubtitleFontSize = 12;
        public bool ShowAxesLabels;
        public string XAxisTitle = "";
        public string YAxisTitle = "";
        public string AxisLabelFontFamily = "Roboto";
        public string AxisLabelFontColor = "#888888";
        public int AxisLabelFontSize = 11;
        public string AxisLabelDisplay = "auto";
        public string PointLabelsContent = "None";
        public ChartLegendDisplay LegendDisplay = ChartLegendDisplay.Right;
        public bool Is3D;
        public DashboardVizDataColorInfo DataColorInfo = new DashboardVizDataColorInfo();
        public DashboardVizNumberFormat NumberFormat = new DashboardVizNumberFormat();
    }

    /// <summary>
    /// Value-axis limits, value exclusion and data sorting for a chart. All bounds start at 0, and
    /// the LimitValues, ExcludeValues and UseScroll switches start false.
    /// </summary>
    public class DashboardVisualizationAdvanced
    {
        public bool LimitValues;
        public double ValueAxisMin;
        public double ValueAxisMax;
        public bool ExcludeValues;
        public double ExcludeLessThan;
        public double ExcludeGreaterThan;
        public ChartDataSortType SortDataBy;
        public ChartDataSortDirection SortDataByDirection;
        public bool UseScroll;
    }

    /// <summary>
    /// KPIValueFormat starts as "expanded"; the other fields start at their type defaults, so the
    /// decimal, separator and currency symbols are null until set.
    /// </summary>
    public class DashboardVizNumberFormat
    {
        public string KPIValueFormat = "expanded";
        public bool UseDecimal;
        public string DecimalSymbol;
        public int DecimalPlaces;
        public bool UseSeparator;
        public string SeparatorSymbol;
        public bool UseCurrency;
        public string CurrencySymbol;
        public bool UsePercentSign;
        /// <summary>
        /// Builds a new CellFormat of type "Number" from the decimal, separator, currency and
        /// percent settings; KPIValueFormat and UseDecimal are not carried into it.
        /// </summary>
        public CellFormat GetNumericCellFormat()
        {
            return new CellFormat
            {
                Type = "Number",
                DecimalSymbol = DecimalSymbol,
                DecimalPlaces = DecimalPlaces,
                UseSeparator = UseSeparator,
                SeparatorSymbol = SeparatorSymbol,
                UseCurrency = UseCurrency,
                CurrencySymbol = CurrencySymbol,
                UsePercentSign = UsePercentSign
            };
        }
    }

    /// <summary>
    /// ThemeName starts as "-2", while LinearRangeColors and CustomColors have no initializer and
    /// stay null until set.
    /// </summary>
    public class DashboardVizDataColorInfo
    {
        public ChartDataColorType Type;
        public string ThemeName = "-2";
        public string[] LinearRangeColors;
        public List<string> CustomColors;
    }

    public class DashboardImageItem : DashboardItem
    {
        public string Image;
        public string ImageName;

    }
    public class DashboardUrlItem : DashboardItem
    {
        public string Url;
    }

    /// <summary>
    /// Filter tile. Values and ReportTiles start as empty lists, DataType starts at -1, and
    /// ContentFormatting and DataFormat start as new default objects; the other references stay
    /// null until set.
    /// </summary>
    public class DashboardFilterItem : DashboardItem
    {
        public string FieldName;
        public List<string> Values = new List<string>();
        public int DataType = -1;
        public string Break;
        public bool PullReportSettings;
        public int Operator;
        public string FilterLevel;
        public bool Prompting;
        public bool Interactive;
        public bool WithOperator;
        public DashboardFilterInteractiveBasicStyle InteractiveBasicStyle;
        public bool IsFromReport;
        public int ReportFilterIndex;
        public string Orientation;
        public string SortDirection;
        public bool PullFromDatabase;
        public string FilterTitle;
        public string SelectorColor;
        public List<int> ReportTiles = new List<int>();
        public DashboardTileTextFormatting ContentFormatting = new DashboardTileTextFormatting();
        public CellFormat DataFormat = new CellFormat();
        public bool HasReportLevelParameter;
    }

    /// <summary>
    /// Dashboard-wide canvas settings plus the tile defaults that the
    /// DashboardTileFormat(canvasDefaults, title) constructor copies into a new tile format.
    /// Because values are copied, changing these later leaves formats that were already built
    /// unchanged.
    /// </summary>
    public class DashboardCanvasFormat
    {
        public DashboardLayoutFit CanvasFit;
        public int CanvasHeight;
        public int CanvasWidth;
        public string CanvasBackgroundColor;
        public int CanvasBackgroundOpacity = 100;
        // tile defaults
        public bool DefaultTileHasBackground = true;
        public string DefaultTileBackgroundColor = "#ffffff";
        public int DefaultTileBackgroundOpacity = 100;
        public string DefaultTileTitleBackgroundColor = "#ffffff";
        public int DefaultTileTitleBackgroundOpacity = 100;
        public bool DefaultTileHasShadows;
        public TileBorderFormat DefaultTileBorders = new TileBorderFormat();
        public bool IsGridSnappingEnabled;
        public bool IsDashboardReflowEnabled;
    }

    public class DashboardTileFormat
    {
        public DashboardTileFormat()
        {
        }

        /// <summary>
        /// Field initializers run before this body, so Borders already exists and its fields can be
        /// overwritten one by one. With a null canvasDefaults only Title is set.
        /// HasTileTitleBackground and the title font settings are never taken from the canvas.
        /// Example: a canvas with DefaultTileBackgroundOpacity 80 gives a format whose
        /// TileBackgroundOpacity is 80.
        /// </summary>
        public DashboardTileFormat(DashboardCanvasFormat canvasDefaults, string title = "")
        {
            this.Title = title;
            if (canvasDefaults != null)
            {
                // set from the dashboard top level canvas defaults
                this.HasTileBackground = canvasDefaults.DefaultTileHasBackground;
                this.TileBackgroundColor = canvasDefaults.DefaultTileBackgroundColor;
                this.TileBackgroundOpacity = canvasDefaults.DefaultTileBackgroundOpacity;
                this.TileTitleBackgroundColor = canvasDefaults.DefaultTileTitleBackgroundColor;
                this.TileTitleBackgroundOpacity = canvasDefaults.DefaultTileTitleBackgroundOpacity;
                // Borders are copied field by field into this format's own TileBorderFormat, so
                // the tile and the canvas do not share one border object.
                this.Borders.ShowBorders = canvasDefaults.DefaultTileBorders.ShowBorders;
                this.Borders.UniformBorders = canvasDefaults.DefaultTileBorders.UniformBorders;
                this.Borders.UniformBorderColor = canvasDefaults.DefaultTileBorders.UniformBorderColor;
                this.Borders.UniformBorderWeight = canvasDefaults.DefaultTileBorders.UniformBorderWeight;
                this.Borders.TopBorderColor = canvasDefaults.DefaultTileBorders.TopBorderColor;
                this.Borders.TopBorderWeight = canvasDefaults.DefaultTileBorders.TopBorderWeight;
                this.Borders.BottomBorderColor = canvasDefaults.DefaultTileBorders.BottomBorderColor;
                this.Borders.BottomBorderWeight = canvasDefaults.DefaultTileBorders.BottomBorderWeight;
                this.Borders.LeftBorderColor = canvasDefaults.DefaultTileBorders.LeftBorderColor;
                this.Borders.LeftBorderWeight = canvasDefaults.DefaultTileBorders.LeftBorderWeight;
                this.Borders.RightBorderColor = canvasDefaults.DefaultTileBorders.RightBorderColor;
                this.Borders.RightBorderWeight = canvasDefaults.DefaultTileBorders.RightBorderWeight;
                this.Borders.BorderRadius = canvasDefaults.DefaultTileBorders.BorderRadius;
                this.HasTileShadow = canvasDefaults.DefaultTileHasShadows;
            };
        }

        /// <summary>
        /// Copies every field into a new format. Borders goes through
        /// TileBorderFormat.CloneFromObject, so the clone gets its own border object and editing it
        /// leaves the source untouched. A null format, or one whose Borders was set to null,
        /// throws.
        /// </summary>
        public static DashboardTileFormat CloneFromObject(DashboardTileFormat format)
        {
            return new DashboardTileFormat
            {
                Title = format.Title,
                ShowTitleOnOutput = format.ShowTitleOnOutput,
                TileFit = format.TileFit,
                TitleFont = format.TitleFont,
                TitleFontSize = format.TitleFontSize,
                TitleFontColor = format.TitleFontColor,
                TitleFontWeight = format.TitleFontWeight,
                TitleHorizontalAlign = format.TitleHorizontalAlign,
                TitleUnderline = format.TitleUnderline,
                HasTileBackground = format.HasTileBackground,
                TileBackgroundColor = format.TileBackgroundColor,
                TileBackgroundOpacity = format.TileBackgroundOpacity,
                HasTileTitleBackground = format.HasTileTitleBackground,
                TileTitleBackgroundColor = format.TileTitleBackgroundColor,
                TileTitleBackgroundOpacity = format.TileTitleBackgroundOpacity,
                Borders = TileBorderFormat.CloneFromObject(format.Borders),
                HasTileShadow = format.HasTileShadow
            };
        }

        public string Title = "";
        public bool ShowTitleOnOutput;
        public DashboardLayoutFit TileFit;
        public string TitleFont;
        public int TitleFontSize;
        public string TitleFontColor;
        public DashboardTileFormatFontWeight TitleFontWeight;
        public DashboardTileFormatHorizontalAlign TitleHorizontalAlign;
        public DashboardTileFormatUnderline TitleUnderline;
        public bool HasTileBackground;
        public string TileBackgroundColor;
        public int TileBackgroundOpacity;
        public bool HasTileTitleBackground;
        public string TileTitleBackgroundColor;
        public int TileTitleBackgroundOpacity;
        public TileBorderFormat Borders = new TileBorderFormat();
        public bool HasTileShadow;
    }

    /// <summary>
    /// Keeps both one uniform color and weight and separate values for each side; all colors start
    /// at "#dddddd" with weight 2, and the corner radius starts at 3.
    /// </summary>
    public class TileBorderFormat
    {
        /// <summary>
        /// Copies all thirteen fields into a new object; a null argument throws.
        /// </summary>
        public static TileBorderFormat CloneFromObject(TileBorderFormat borders)
        {
            return new TileBorderFormat()
            {
                ShowBorders = borders.ShowBorders,
                UniformBorders = borders.UniformBorders,
                UniformBorderColor = borders.UniformBorderColor,
                UniformBorderWeight = borders.UniformBorderWeight,
                TopBorderColor = borders.TopBorderColor,
                TopBorderWeight = borders.TopBorderWeight,
                BottomBorderColor = borders.BottomBorderColor,
                BottomBorderWeight = borders.BottomBorderWeight,
                LeftBorderColor = borders.LeftBorderColor,
                LeftBorderWeight = borders.LeftBorderWeight,
                RightBorderColor = borders.RightBorderColor,
                RightBorderWeight = borders.RightBorderWeight,
                BorderRadius = borders.BorderRadius
            };
        }

        public bool ShowBorders = true;
        public bool UniformBorders = true;
        public string UniformBorderColor = "#dddddd";
        public int UniformBorderWeight = 2;
        public string TopBorderColor = "#dddddd";
        public int TopBorderWeight = 2;
        public string BottomBorderColor = "#dddddd";
        public int BottomBorderWeight = 2;
        public string LeftBorderColor = "#dddddd";
        public int LeftBorderWeight = 2;
        public string RightBorderColor = "#dddddd";
        public int RightBorderWeight = 2;
        public int BorderRadius = 3;
    }

    /// <summary>
    /// Size and position of a tile as doubles; CloneFromObject copies all four values into a new
    /// object and throws on null.
    /// </summary>
    public class DashboardTileDimensions
    {
        public double height;
        public double width;
        public double top;
        public double left;

        public static DashboardTileDimensions CloneFromObject(DashboardTileDimensions bounds)
        {
            return new DashboardTileDimensions {height = bounds.height, width = bounds.width, top = bounds.top, left = bounds.left };
        }
    }

    /// <summary>
    /// Describes one data field by name, data type and the name and id of its entity, with a flag
    /// for custom columns.
    /// </summary>
    public class DashboardDataField
    {
        public string FieldName;
        public int DataType;
        public string EntityName;
        public string EntityId;
        public bool IsCustomColumn;
    }
    #endregion
}
