/*
 * Converts map and tabular-report widgets between their runtime objects and two stored forms: a
 * client data parcel and a DataRow. Each factory overrides WidgetFactory to name its widget and
 * parcel types, the scripts it needs, and its wizard and toolbar details. The map factory's
 * Load(DataRow) parses each column from text, using a default when the cell is empty. Its Save
 * writes the same columns back using the same delimiters, so the two methods must change together
 * or saved rows will not read back. The tabular-report factory builds widgets with no stored
 * settings and writes nothing.
 */
using System;
using System.Data;
using System.Linq;
using QuaneVo.Api.Maps;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.Common;
using QuaneVo.Api.Charts;

namespace QuaneVo.Api.Widgets
{
    #region widget factories
    /// <summary>
    /// Maps a GoogleMap widget to its parcel type, its client scripts and its wizard resources, and
    /// copies every map setting between the widget, a GoogleMapDataParcel and a DataRow. The column
    /// list in Load(DataRow) and Save, and the delimiter used for each list column, have to match
    /// between the two methods.
    /// </summary>
    internal class GoogleMapWidgetFactory : WidgetFactory
    {
        #region language methods & properties
        public override Type WidgetDataParcelType => typeof(GoogleMapDataParcel);
        public override Type WidgetType => typeof(GoogleMap);
        public override string[] RemoteJavascriptUrls => new[] {
                                                               "https://maps.googleapis.com/maps/api/js?key="
                                                           };
        public override string[] InternalJavascriptFiles => new[]
                                                            {
                                                                "GoogleMap",
                                                                "GoogleMapLayerObject",
                                                            };
        public override string ToolbarIconUrl => "Images/GoogleMaps.png";
        #endregion language methods & properties
        #region net
        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null rather than throwing when the
        /// type or assembly cannot be found, so callers get null in that case.
        /// </summary>
        public override Type WizardControlType => Type.GetType("QuaneVo.UI.Controls.GoogleMapCtrl,QuaneVo");
        public override string ClientWizardCtrlClass => "wrGoogleMapCtrlClass";
        public override string WizardDialogTitle => "MapWizardTitleLbl";
        public override string ToolbarButtonTitle => "GoogleMapToolbarButtonLbl";
        /// <summary>
        /// The map button is offered only when the page's setup enables the map wizard.
        /// </summary>
        public override bool IsWidgetTypeAllowed(PageInfo pageInfo) => pageInfo.SetupData.General.IsShowGoogleMapWizard;
        /// <summary>
        /// Copies each parcel field straight onto a new map that keeps the parcel's id; nothing is
        /// parsed or defaulted here. The cast throws InvalidCastException if the parcel carries any
        /// other data type.
        /// </summary>
        public override Widget Load(WidgetParcel widgetParcel, SessionInfo sessionInfo)
        {
            GoogleMap ret = new GoogleMap(sessionInfo, widgetParcel.id);
            var data = (GoogleMapDataParcel)widgetParcel.data;
            ret.InitZoom = data.initialZoom;
            ret.StartLat = data.startLat;
            ret.StartLong = data.startLong;
            ret.BaseMapType = data.baseMapType;
            ret.LocationCellCount = data.locationCellCount;
            ret.AppearanceCtrl = data.appearanceCtrl;
            ret.AppearanceThemeSelect = data.appearanceThemeSelect;
            ret.LinearRangeStart = data.linearRangeStart;
            ret.LinearRangeEnd = data.linearRangeEnd;
            ret.ThemeColors = data.themeColors;
            ret.PiecewiseColorBy = data.piecewiseColorBy;
            ret.PiecewiseColors = data.piecewiseColors;
            ret.PiecewiseBoundaries = data.piecewiseBoundaries;
            ret.PiecewiseCellIdCount = data.piecewiseCellIdCount;
            ret.DrillDownLevels = data.drillDownLevels;
            ret.ShowDropPins = data.showDropPins;
            ret.PrimaryMetric = data.primaryMetric;
            ret.RegionTypes = data.regionTypes;
            ret.DataLabels = data.dataLabels;
            ret.AggTypes = data.aggTypes;
            ret.DecimalPlaces = data.decPlaces;
            ret.DecSymbol = data.decSymbol;
            ret.UseSep = data.useSep;
            ret.SepSymbol = data.sepSymbol;
            ret.UseCurrency = data.useCurrency;
            ret.CurrencySymbol = data.currencySymbol;
            ret.UsePercent = data.usePercent;
            ret.ConditionalFormats = data.conditionalFormats;
            ret.ShowLegend = data.showLegend;

            return ret;
        }
        /// <summary>
        /// Rebuilds a map from a stored row in which every value is held as text. Scalars fall back
        /// to fixed defaults when their cell is empty, list columns are split on their own
        /// delimiter, and the per-series format arrays are read inside try blocks so that a bad
        /// cell yields an empty array.
        /// </summary>
        public override Widget Load(DataRow dr, SessionInfo sessionInfo)
        {
            dr.Table.VerifyColumnName("initial_zoom");
            dr.Table.VerifyColumnName("start_lat");
            dr.Table.VerifyColumnName("start_long");
            dr.Table.VerifyColumnName("base_map");
            dr.Table.VerifyColumnName("location_cell_count");
            dr.Table.VerifyColumnName("appearance_ctrl");
            dr.Table.VerifyColumnName("appearance_theme_select");
            dr.Table.VerifyColumnName("linear_range_start");
            dr.Table.VerifyColumnName("linear_range_end");
            dr.Table.VerifyColumnName("theme_colors");
            dr.Table.VerifyColumnName("piecewise_color_by");
            dr.Table.VerifyColumnName("piecewise_colors");
            dr.Table.VerifyColumnName("piecewise_boundaries");
            dr.Table.VerifyColumnName("piecewise_cell_id_count");
            dr.Table.VerifyColumnName("drill_down_levels");
            dr.Table.VerifyColumnName("show_drop_pins");
            dr.Table.VerifyColumnName("primary_metric");
            dr.Table.VerifyColumnName("region_types");
            dr.Table.VerifyColumnName("dec_places");
            dr.Table.VerifyColumnName("dec_symbol");
            dr.Table.VerifyColumnName("use_sep");
            dr.Table.VerifyColumnName("sep_symbol");
            dr.Table.VerifyColumnName("use_currency");
            dr.Table.VerifyColumnName("currency_symbol");
            dr.Table.VerifyColumnName("use_percent");
            dr.Table.VerifyColumnName("conditional_formats");
            dr.Table.VerifyColumnName("show_legend");

            // Unlike the parcel overload, this constructor is given no widget id.
            GoogleMap ret = new GoogleMap(sessionInfo);
            // Cells whose ToString is empty get defaults, so a blank row becomes zoom 1, centre
            // 45/120, a roadmap base map, a Theme appearance using Default, Percentage piecewise
            // colouring, and a red-to-green linear range from FF0000 to 00FF00. Non-empty cells
            // that do not parse throw, because these reads are not wrapped in try.
            ret.InitZoom = dr["initial_zoom"].ToString() == "" ? 1 : int.Parse(dr["initial_zoom"].ToString());
            ret.StartLat = dr["start_lat"].ToString() == "" ? 45 : double.Parse(dr["start_lat"].ToString());
            ret.StartLong = dr["start_long"].ToString() == "" ? 120 : double.Parse(dr["start_long"].ToString());
            ret.BaseMapType = dr["base_map"].ToString() == "" ? "roadmap" : dr["base_map"].ToString();
            ret.LocationCellCount = (dr["location_cell_count"].ToString()) == ""
                ? 0
                : int.Parse(dr["location_cell_count"].ToString());
            ret.AppearanceCtrl = dr["appearance_ctrl"].ToString() == "" ? "Theme" : dr["appearance_ctrl"].ToString();
            ret.AppearanceThemeSelect = dr["appearance_theme_select"].ToString() == ""
                ? "Default"
                : dr["appearance_theme_select"].ToString();
            ret.PiecewiseColorBy = dr["piecewise_color_by"].ToString() == "" ? "Percentage" : dr["piecewise_color_by"].ToString();
            ret.PiecewiseCellIdCount = dr["piecewise_cell_id_count"].ToString() == ""
                ? 0
                : int.Parse(dr["piecewise_cell_id_count"].ToString());
            ret.PrimaryMetric = dr["primary_metric"].ToString() == "" ? 0 : int.Parse(dr["primary_metric"].ToString());
            ret.LinearRangeStart = dr["linear_range_start"].ToString() == "" ? "FF0000" : dr["linear_range_start"].ToString();
            ret.LinearRangeEnd = dr["linear_range_end"].ToString() == "" ? "00FF00" : dr["linear_range_end"].ToString();
            // DataCellIds is filled only when the row has a location_data_ids column, and Save
            // does not write that column. Both id lists are padded with -1 to at least two entries
            // before being joined. For example, "5" plus an empty data_value_ids gives [5,-1] and
            // [-1,-1], so the result is [5,-1,-1,-1].
            if (dr.Table.Columns.Contains("location_data_ids"))
            {
                var ids = Array.ConvertAll(dr["location_data_ids"].ToString().Split(','), e => int.Parse(e)).ToList();
                var dataValIds = dr["data_value_ids"].ToString() == ""
                    ? new System.Collections.Generic.List<int>(3)
                    : Array.ConvertAll(dr["data_value_ids"].ToString().Split(','), e => int.Parse(e)).ToList();
                while (ids.Count < 2)
                    ids.Add(-1);
                while (dataValIds.Count < 2)
                    dataValIds.Add(-1);
                ret.DataCellIds = ids.Concat(dataValIds).ToList();
            }
            // Each list uses the delimiter Save joins it with: region types use ';', decimal and
            // separator symbols use '@', and the rest use ','. An empty cell gives an empty array,
            // except for aggregation types, which default to a single "Sum".
            ret.AggTypes = dr["agg_types"].ToString() == "" ? new[]{"Sum"} : dr["agg_types"].ToString().Split(',');
            ret.RegionTypes = dr["region_types"].ToString() == "" ? new string[] { } : dr["region_types"].ToString().Split(';');
            ret.DecSymbol = dr["dec_symbol"].ToString() == "" ? new string [] {} : dr["dec_symbol"].ToString().Split('@');
            ret.SepSymbol = dr["sep_symbol"].ToString() == "" ? new string[] { } : dr["sep_symbol"].ToString().Split('@');
            ret.CurrencySymbol = dr["currency_symbol"].ToString() == "" ? new string[] { } : dr["currency_symbol"].ToString().Split(',');
            ret.PiecewiseColors = dr["piecewise_colors"].ToString() == "" ? new string[] { } : dr["piecewise_colors"].ToString().Split(',');
            ret.DrillDownLevels = dr["drill_down_levels"].ToString() == "" ? new string[] { } : dr["drill_down_levels"].ToString().Split(',');
            // The two flags default in opposite directions. An empty show_drop_pins means false,
            // and an empty show_legend means true.
            ret.ShowDropPins = !(dr["show_drop_pins"].ToString() == "") && bool.Parse(dr["show_drop_pins"].ToString());
            ret.ThemeColors = dr["theme_colors"].ToString() == "" ? new string[] { } : dr["theme_colors"].ToString().Split(',');
            ret.ShowLegend = dr["show_legend"].ToString() == "" || bool.Parse(dr["show_legend"].ToString());
            // An empty or DBNull cell gives one empty label. Text that does not start with '[' is
            // split on commas, and anything else is deserialised as a JSON string array, which is
            // the form Save writes through Json.Serialize.
            if (dr["data_labels"] == DBNull.Value || (string)dr["data_labels"] == "")
                ret.DataLabels = new string[1] { "" };
            else if (!dr["data_labels"].ToString().StartsWith("["))
                ret.DataLabels = dr["data_labels"].ToString().Split(',');
            else
            {
                ret.DataLabels = (string[])Json.Deserialize(dr["data_labels"].ToString(), typeof(string[]), false);
            }
            // An empty cell gives an empty format list instead of null, so code reading
            // ConditionalFormats can iterate over it without a null check.
            if (dr["conditional_formats"] == DBNull.Value || (string) dr["conditional_formats"] == "")
                ret.ConditionalFormats = new System.Collections.Generic.List<ConditionalFormatItem>();
            else
            {
                ret.ConditionalFormats =
                    (System.Collections.Generic.List<ConditionalFormatItem>)
                    Json.Deserialize(dr["conditional_formats"].ToString(),
                                     typeof(System.Collections.Generic.List<ConditionalFormatItem>), false);
            }

            // A single value is doubled into a two-element array, so "2" gives [2,2], while "2,3"
            // gives [2,3]. An empty cell makes int.Parse throw, and the catch turns that into an
            // empty array. The same happens when Save has written an empty array as "", so that
            // case round-trips.
            try
            {
                ret.DecimalPlaces = !dr["dec_places"].ToString().Contains(",")
                                        ? new[] { int.Parse(dr["dec_places"].ToString()), int.Parse(dr["dec_places"].ToString()) }
                                        : Array.ConvertAll(dr["dec_places"].ToString().Split(','), e => int.Parse(e));
            }
            catch
            {
                ret.DecimalPlaces = new int[0];
            }
            // Uses the same single-value-doubling rule as dec_places but with bool.Parse. That
            // accepts the "True"/"False" text that string.Join produces in Save, so "True,False"
            // reads back as [true,false].
            try
            {
                ret.UseSep = !dr["use_sep"].ToString().Contains(",")
                                 ? new[] { bool.Parse(dr["use_sep"].ToString()), bool.Parse(dr["use_sep"].ToString()) }
                                 : Array.ConvertAll(dr["use_sep"].ToString().Split(','), e => bool.Parse(e));
            }
            catch
            {
                ret.UseSep = new bool[0];
            }
            try
            {
                ret.UseCurrency = !dr["use_currency"].ToString().Contains(",")
                                      ? new[]
                                        {bool.Parse(dr["use_currency"].ToString()), bool.Parse(dr["use_currency"].ToString())}
                                      : Array.ConvertAll(dr["use_currency"].ToString().Split(','), e => bool.Parse(e));
            }
            catch
            {
                ret.UseCurrency = new bool[0];
            }
            try
            {
                ret.UsePercent = !dr["use_percent"].ToString().Contains(",")
                                     ? new[]
                                       {bool.Parse(dr["use_percent"].ToString()), bool.Parse(dr["use_percent"].ToString())}
                                     : Array.ConvertAll(dr["use_percent"].ToString().Split(','), e => bool.Parse(e));
            }
            catch
            {
                ret.UsePercent = new bool[0];
            }
            try
            {
                // Boundaries follow the same rule. "10" becomes [10,10], and any value in the list
                // that is not an integer empties the whole array through the catch.
                ret.PiecewiseBoundaries = !dr["piecewise_boundaries"].ToString().Contains(",")
                                              ? new[]
                                                {
                                                    int.Parse(dr["piecewise_boundaries"].ToString()),
                                                    int.Parse(dr["piecewise_boundaries"].ToString())
                                                }
                                              : Array.ConvertAll(dr["piecewise_boundaries"].ToString().Split(','), e => int.Parse(e));
            }
            catch
            {
                ret.PiecewiseBoundaries = new int[0];
            }

            return ret;
        }
        public override void AfterWidgetPropertiesLoad(Widget widget)
        {
        }
        /// <summary>
        /// Writes every map setting into the row as text or a scalar. Each list is joined with the
        /// delimiter that Load(DataRow) splits on, and data labels and conditional formats go
        /// through Json.Serialize. The cast throws InvalidCastException if the widget is not a
        /// GoogleMap, and the type column is verified here but not written.
        /// </summary>
        public override void Save(Widget widget, DataRow dr)
        {
            var wid = (GoogleMap)widget;
            dr.Table.VerifyColumnName("type");
            dr.Table.VerifyColumnName("initial_zoom");
            dr.Table.VerifyColumnName("start_lat");
            dr.Table.VerifyColumnName("start_long");
            dr.Table.VerifyColumnName("base_map");
            dr.Table.VerifyColumnName("data_labels");
            dr.Table.VerifyColumnName("agg_types");
            dr.Table.VerifyColumnName("location_cell_count");
            dr.Table.VerifyColumnName("appearance_ctrl");
            dr.Table.VerifyColumnName("appearance_theme_select");
            dr.Table.VerifyColumnName("linear_range_start");
            dr.Table.VerifyColumnName("linear_range_end");
            dr.Table.VerifyColumnName("theme_colors");
            dr.Table.VerifyColumnName("piecewise_color_by");
            dr.Table.VerifyColumnName("piecewise_colors");
            dr.Table.VerifyColumnName("piecewise_boundaries");
            dr.Table.VerifyColumnName("piecewise_cell_id_count");
            dr.Table.VerifyColumnName("drill_down_levels");
            dr.Table.VerifyColumnName("show_drop_pins");
            dr.Table.VerifyColumnName("primary_metric");
            dr.Table.VerifyColumnName("region_types");
            dr.Table.VerifyColumnName("dec_places");
            dr.Table.VerifyColumnName("dec_symbol");
            dr.Table.VerifyColumnName("use_sep");
            dr.Table.VerifyColumnName("sep_symbol");
            dr.Table.VerifyColumnName("use_currency");
            dr.Table.VerifyColumnName("currency_symbol");
            dr.Table.VerifyColumnName("use_percent");
            dr.Table.VerifyColumnName("conditional_formats");
            dr.Table.VerifyColumnName("show_legend");
            dr["initial_zoom"] = wid.InitZoom;
            dr["primary_metric"] = wid.PrimaryMetric;
            dr["start_lat"] = wid.StartLat;
            dr["start_long"] = wid.StartLong;
            dr["base_map"] = wid.BaseMapType;
            // Labels are always stored as JSON here, while Load(DataRow) also accepts plain
            // comma-separated text.
            dr["data_labels"] = Json.Serialize(wid.DataLabels, false, Json.Encoding.None);
            dr["agg_types"] = string.Join(",", wid.AggTypes);
            dr["location_cell_count"] = wid.LocationCellCount;
            dr["appearance_ctrl"] = wid.AppearanceCtrl;
            dr["appearance_theme_select"] = wid.AppearanceThemeSelect;
            dr["linear_range_start"] = wid.LinearRangeStart;
            dr["linear_range_end"] = wid.LinearRangeEnd;
            dr["theme_colors"] = string.Join(",", wid.ThemeColors);
            dr["piecewise_color_by"] = wid.PiecewiseColorBy;
            dr["piecewise_colors"] = string.Join(",", wid.PiecewiseColors);
            dr["piecewise_boundaries"] = string.Join(",", wid.PiecewiseBoundaries);
            dr["piecewise_cell_id_count"] = wid.PiecewiseCellIdCount;
            dr["drill_down_levels"] = string.Join(",", wid.DrillDownLevels);
            dr["show_drop_pins"] = wid.ShowDropPins;
            dr["region_types"] = string.Join(";", wid.RegionTypes);
            // An empty array is written as "", which Load(DataRow) turns back into an empty array.
            // A one-element array such as [2] is written as "2", which reads back as [2,2].
            dr["dec_places"] = string.Join(",", wid.DecimalPlaces);
            dr["dec_symbol"] = string.Join("@", wid.DecSymbol);
            dr["use_sep"] = string.Join(",", wid.UseSep);
            dr["sep_symbol"] = string.Join("@", wid.SepSymbol);
            dr["use_currency"] = string.Join(",", wid.UseCurrency);
            dr["currency_symbol"] = string.Join(",", wid.CurrencySymbol);
            dr["use_percent"] = string.Join(",", wid.UsePercent);
            dr["conditional_formats"] = Json.Serialize(wid.ConditionalFormats, false, Json.Encoding.None);
            dr["show_legend"] = wid.ShowLegend;
        }
        #endregion net

        #region ctor
        public GoogleMapWidgetFactory()
        {
        }
        #endregion ctor
    }

    /// <summary>
    /// Registers the tabular report's parcel type, widget type and client scripts. Its loads return
    /// a report with no settings copied from the parcel or row, and its Save writes no columns.
    /// </summary>
    internal class TabularReportWidgetFactory : WidgetFactory
    {
        public TabularReportWidgetFactory()
        {
        }

        public override Type WidgetDataParcelType => typeof (TabularReportWidgetDataParcel);

        public override Type WidgetType => typeof (TabularReport);

        public override string[] RemoteJavascriptUrls => new string[] {};

        public override string[] InternalJavascriptFiles => new[]
        {
            "TabularReportWidget",
            "SimpleLayoutAdvancedPreviewCtrl",
            "GridCtrl",
            "ReportCategoriesCtrl",
            "ReportSortsCtrl",
            "ReportFiltersStandardTabCtrl",
            "ReportFiltersGroupTabCtrl",
            "ReportFiltersTopNTabCtrl",
            "SectionShadingCtrl",
            "ExecutedReport",
            "SampleExecutionEngine"
        };

        public override string ToolbarIconUrl => throw new Exception("Tabular Report wizard not implemented");

        public override Type WizardControlType => throw new Exception("Tabular Report wizard not implemented");

        public override string ClientWizardCtrlClass => throw new Exception("Tabular Report wizard not implemented");

        public override string WizardDialogTitle => throw new Exception("Tabular Report wizard not implemented");

        public override string ToolbarButtonTitle => throw new Exception("Tabular Report wizard not implemented");

        /// <summary>
        /// Allowed on every page, whatever the page setup says.
        /// </summary>
        public override bool IsWidgetTypeAllowed(PageInfo pageInfo) => true;

        /// <summary>
        /// Returns a report that carries only the parcel's id. The cast to
        /// TabularReportWidgetDataParcel still throws if the parcel holds a different data type.
        /// </summary>
        public override Widget Load(WidgetParcel widgetParcel, SessionInfo sessionInfo)
        {
            var widget = new TabularReport(sessionInfo, widgetParcel.id);
            var data = (TabularReportWidgetDataParcel)widgetParcel.data;
            return widget;
        }

        /// <summary>
        /// The row's contents are not read, and the report is built from the session alone.
        /// </summary>
        public override Widget Load(DataRow dr, SessionInfo sessionInfo)
        {
            return new TabularReport(sessionInfo);
        }

        public override void AfterWidgetPropertiesLoad(Widget widget)
        {
        }

        /// <summary>
        /// Nothing is written to the row. The cast still throws InvalidCastException when a widget
        /// of another type is passed.
        /// </summary>
        public override void Save(Widget widget, DataRow dr)
        {
            var wid = (TabularReport)widget;
        }
    }
    #endregion
}
