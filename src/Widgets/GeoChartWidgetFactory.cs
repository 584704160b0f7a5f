/*
 * Converts map widgets between the client parcel, a stored DataRow and a GeoChart object. The
 * parcel Load copies each field straight across. The row Load rebuilds arrays from comma-joined
 * columns, pads the cell id lists, and falls back to an older column layout where a newer one is
 * missing or cannot be parsed. Save writes the same columns back as comma-joined strings and trims
 * trailing empty slots from the data value ids. The script properties tell the framework which
 * scripts the map needs on the client.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Widgets
{
    class GeoChartWidgetFactory : WidgetFactory
    {
        public override Type WidgetDataParcelType
        {
            get { return typeof(Maps.MapWidgetDataParcel); }
        }

        public override Type WidgetType
        {
            get { return typeof(Maps.GeoChart); }
        }

        public override string[] RemoteJavascriptUrls
        {
            get
            {
                // The chart library loader is fetched from Google's public servers; only the map's
                // own client scripts come from the internal list.
                return new string[]
                {
                    "https://www.gstatic.com/charts/loader.js"
                };
            }
        }

        public override string[] InternalJavascriptFiles
        {
                get
                {
                    return new string[]
                    {
                        "GeoChart",
                        "GeoChartKeys"
                    };
                }
        }

        public override string ToolbarIconUrl
        {
            get { return "Images/Map.png"; }
        }

        public override Type WizardControlType
        {
            get { return Type.GetType("QuaneVo.UI.Controls.MapCtrl,QuaneVo"); }
        }

        public override string ClientWizardCtrlClass
        {
            get { return "wrMapCtrlClass"; }
        }

        public override string WizardDialogTitle
        {
            get
            {
                return "MapWizardTitleLbl";
            }
        }

        public override string ToolbarButtonTitle
        {
            get { return "MapToolbarButtonLbl"; }
        }

        public override bool IsWidgetTypeAllowed(PageInfo pageInfo)
        {
            // The map is offered only when the general setup enables the map wizard.
            return pageInfo.SetupData.General.IsShowMapWizard;
        }

        public override Widget Load(WidgetParcel widgetParcel, SessionInfo sessionInfo)
        {
            // Fields are copied as sent, with no parsing or padding, unlike the row Load.
            Maps.GeoChart m = new Maps.GeoChart(sessionInfo, widgetParcel.id);
            Maps.MapWidgetDataParcel d = (Maps.MapWidgetDataParcel)widgetParcel.data;
            m.InitialView = d.initialView;
            m.ThemeName = d.themeName;
            m.ShowLegend = d.showLegend;
            m.DataLabels = d.dataLabels;
            m.AggTypes = d.aggTypes;
            m.DecimalPlaces = d.decimalPlaces;
            m.DisplayFormats = d.displayFormats;
            m.LastTierFormat = d.lastTierFormat;
            m.Colors = d.colors;
            return m;
        }

        public override Widget Load(DataRow dr, SessionInfo sessionInfo)
        {
            Common.Utilities.VerifyColumnName(dr.Table, "last_tier_format");
            Common.Utilities.VerifyColumnName(dr.Table, "decimal_places");

            Maps.Map m = new Maps.GeoChart(sessionInfo);
            m.InitialView = dr["initial_view"].ToString();
            m.ThemeName = dr["theme_name"].ToString();
            // An empty column must become an empty array, because splitting '' on ',' would give
            // one empty string instead.
            m.Colors = dr["colors"].ToString() == "" ? new string[] { } : dr["colors"].ToString().Split(',');
            // Save stores show_legend as a bool, whose text 'True' or 'False' bool.Parse accepts.
            m.ShowLegend = bool.Parse(dr["show_legend"].ToString());

            // Cell ids are rebuilt only when the row has this column; otherwise DataCellIds is
            // left untouched.
            if (dr.Table.Columns.Contains("location_data_ids"))
            {
                List<int> LocationDataIds = Array.ConvertAll(dr["location_data_ids"].ToString().Split(','), e => int.Parse(e)).ToList();
                // new List<int>(3) only reserves capacity, so the list starts empty. Each list is
                // padded with -1 to at least two entries, so the result has four or more ids, with
                // the location ids first. For example, location '5' and data values '' give [5,
                // -1, -1, -1].
                List<int> DataValueIds = dr["data_value_ids"].ToString() == "" ? new List<int>(3) : Array.ConvertAll(dr["data_value_ids"].ToString().Split(','), e => int.Parse(e)).ToList();

                while (LocationDataIds.Count < 2)
                    LocationDataIds.Add(-1);
                while (DataValueIds.Count < 2)
                    DataValueIds.Add(-1);

                m.DataCellIds = LocationDataIds.Concat(DataValueIds).ToList();
            }

            m.DataLabels = dr["data_labels"].ToString() == "" ? new string[] { } : dr["data_labels"].ToString().Split(',');
            m.AggTypes = dr["agg_types"].ToString().Split(',');
            m.LastTierFormat = dr["last_tier_format"].ToString();
            try
            {
                // Reading a column the table lacks throws, which is how older rows holding a
                // single display_format are detected. That one format is then used for both slots.
                m.DisplayFormats = dr["display_formats"].ToString().Split(',');
            }
            catch  // old widgets
            {
                m.DisplayFormats = new string[] { dr["display_format"].ToString(), dr["display_format"].ToString() };
            }
            try
            {
                // A single number without a comma fills both slots, so '2' gives [2, 2], while
                // '1,3' gives [1, 3]. Any parse failure, such as an empty value, leaves two zeros.
                m.DecimalPlaces = !dr["decimal_places"].ToString().Contains(",") ? new int[] { int.Parse(dr["decimal_places"].ToString()), int.Parse(dr["decimal_places"].ToString()) } : Array.ConvertAll(dr["decimal_places"].ToString().Split(','), e => int.Parse(e));
            }
            catch
            {
                m.DecimalPlaces = new int[2];
            }
            return m;
        }

        public override void AfterWidgetPropertiesLoad(Widget widget)
        {
        }

        public override void Save(Widget widget, DataRow dr)
        {
            Maps.GeoChart m = (Maps.GeoChart)widget;
            Common.Utilities.VerifyColumnName(dr.Table, "type");
            Common.Utilities.VerifyColumnName(dr.Table, "initial_view");
            Common.Utilities.VerifyColumnName(dr.Table, "theme_name");
            Common.Utilities.VerifyColumnName(dr.Table, "colors");
            Common.Utilities.VerifyColumnName(dr.Table, "show_legend");
            Common.Utilities.VerifyColumnName(dr.Table, "data_labels");
            Common.Utilities.VerifyColumnName(dr.Table, "agg_types");
            Common.Utilities.VerifyColumnName(dr.Table, "last_tier_format");
            Common.Utilities.VerifyColumnName(dr.Table, "display_formats");
            Common.Utilities.VerifyColumnName(dr.Table, "decimal_places");
            Common.Utilities.VerifyColumnName(dr.Table, "location_data_ids");
            Common.Utilities.VerifyColumnName(dr.Table, "data_value_ids");

            // LocationDataIds and DataValueIds go to separate columns, and the row Load pads each
            // one and concatenates them back into DataCellIds.
            dr["location_data_ids"] = string.Join(",", m.LocationDataIds);
            // -1 marks an empty slot; trailing ones are dropped so Load pads the list again, while
            // inner ones are kept to hold each value in its slot.
            dr["data_value_ids"] = string.Join(",", m.DataValueIds.AsEnumerable().Reverse().SkipWhile(x => x == -1).Reverse());
            dr["initial_view"] = m.InitialView;
            dr["theme_name"] = m.ThemeName;
            dr["colors"] = string.Join(",", m.Colors);
            dr["show_legend"] = m.ShowLegend;
            dr["data_labels"] = string.Join(",", m.DataLabels);
            dr["agg_types"] = string.Join(",", m.AggTypes);
            dr["last_tier_format"] = m.LastTierFormat;
            dr["display_formats"] = string.Join(",", m.DisplayFormats);
            // Values are always joined with commas, so on reload two or more stored values take
            // the Split branch of the row Load.
            dr["decimal_places"] = string.Join(",", m.DecimalPlaces);
        }
    }
}
