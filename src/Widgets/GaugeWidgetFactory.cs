/*
 * Converts gauge widgets between three forms: the client parcel sent from the wizard, a stored
 * DataRow, and a Gauge object. The two Load overloads build a Gauge from either source and parse
 * enum names with Enum.Parse. Save writes a Gauge back to a row, using the enum names that the row
 * Load parses again. The range bounds apply only to the StaticValue range type. Color comes either
 * as one Color value or as ColorBy together with a list of boundaries. The remaining properties
 * give the framework the script files, icon, wizard control and setup flag for this widget type.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Widgets
{
    class GaugeWidgetFactory : WidgetFactory
    {
        public GaugeWidgetFactory() { }

        public override Type WidgetDataParcelType
        {
            get { return typeof(QuaneVo.Api.Gauges.GaugeWidgetDataParcel); }
        }

        public override Type WidgetType
        {
            get { return typeof(QuaneVo.Api.Gauges.Gauge); }
        }

        public override string[] RemoteJavascriptUrls
        {
            // No remote scripts are needed; the chart library and the gauge client class are all
            // loaded from the internal script list below.
            get { return new string[] { }; }
        }

        public override string[] InternalJavascriptFiles
        {
            get
            {
                return new string[]
                {
                    "fusioncharts",
                    "fusioncharts.charts",
                    "fusioncharts.widgets",
                    "fusioncharts.theme.exagodefault",
                    "GaugeWidget"
                };
            }
        }

        public override string ToolbarIconUrl
        {
            get { return "Images/Gauge.png";  }
        }

        public override Type WizardControlType
        {
            // The type is resolved by assembly-qualified name at run time, and Type.GetType
            // returns null if that assembly or class cannot be found.
            get { return Type.GetType("QuaneVo.UI.Controls.GaugeCtrl,QuaneVo"); }
        }

        public override string ClientWizardCtrlClass
        {
            get { return "wrGaugeCtrlClass"; }
        }

        public override string WizardDialogTitle
        {
            get { return "GaugeWizardTitleLbl"; }
        }

        public override string ToolbarButtonTitle
        {
            get { return "GaugeToolbarButtonLbl"; }
        }

        public override bool IsWidgetTypeAllowed(PageInfo pageInfo)
        {
            // The gauge is offered only when the general setup enables the gauge wizard.
            return pageInfo.SetupData.General.IsShowGaugeWizard;
        }

        public override Widget Load(WidgetParcel widgetParcel, SessionInfo sessionInfo)
        {
            // Enum.Parse is case-sensitive here and throws on a null or unknown name, so a client
            // value outside GaugeType stops the load.
            QuaneVo.Api.Gauges.Gauge g = new QuaneVo.Api.Gauges.Gauge(sessionInfo, widgetParcel.id);
            QuaneVo.Api.Gauges.GaugeWidgetDataParcel d = (QuaneVo.Api.Gauges.GaugeWidgetDataParcel)widgetParcel.data;
            g.Type = (QuaneVo.Api.Gauges.GaugeType)Enum.Parse(typeof(QuaneVo.Api.Gauges.GaugeType), d.Type);
            g.DataRangeType = (QuaneVo.Api.Gauges.DataRangeType)Enum.Parse(typeof(QuaneVo.Api.Gauges.DataRangeType), d.DataRangeType);
            // Bounds only mean something for a static range; any other range type gets null min
            // and max, whatever the parcel carried.
            if (g.DataRangeType == Gauges.DataRangeType.StaticValue)
            {
                g.DataRangeMin = d.DataRangeMin;
                g.DataRangeMax = d.DataRangeMax;
            }
            else
            {
                g.DataRangeMin = null;
                g.DataRangeMax = null;
            }

            // A thermometer takes one fill color, while every other gauge type is colored by
            // ColorBy and the boundary list. The unused side is set to null, so only one scheme is
            // kept.
            if (g.Type == Gauges.GaugeType.Thermometer)
            {
                g.Color = d.Color;
                g.ColorBoundaries = null;
                g.ColorBy = null;
            }
            else
            {
                g.ColorBy = (Gauges.ColorByType)Enum.Parse(typeof(Gauges.ColorByType), d.ColorBy);
                g.ColorBoundaries = d.ColorBoundaries;
                g.Color = null;
            }
            return g;
        }

        public override Widget Load(DataRow dr, SessionInfo sessionInfo)
        {
            QuaneVo.Api.Gauges.Gauge g = new QuaneVo.Api.Gauges.Gauge(sessionInfo);
            g.Type = (QuaneVo.Api.Gauges.GaugeType)Enum.Parse(typeof(QuaneVo.Api.Gauges.GaugeType), dr["type"].ToString());
            g.DataRangeType = (QuaneVo.Api.Gauges.DataRangeType)Enum.Parse(typeof(QuaneVo.Api.Gauges.DataRangeType), dr["data_range_type"].ToString());
            if (g.DataRangeType == Gauges.DataRangeType.StaticValue)
            {
                // Bounds are read only for a static range, matching Save, which writes them only
                // in that case.
                g.DataRangeMin = double.Parse(dr["data_range_min"].ToString());
                g.DataRangeMax = double.Parse(dr["data_range_max"].ToString());
            }
            else
            {
                g.DataRangeMin = null;
                g.DataRangeMax = null;
            }

            // color_boundaries holds entries joined by ';', each in the form 'hex,boundary'. For
            // example, '#FF0000,10;#00FF00,50.5' gives two boundaries: #FF0000 at 10 and #00FF00
            // at 50.5. An entry without a comma makes the [1] index throw.
            if (dr.Table.Columns.Contains("color_boundaries") && dr["color_boundaries"] != DBNull.Value)
            {
                string[] colorBoundaries = ((string)dr["color_boundaries"]).Split(';');
                g.ColorBoundaries = colorBoundaries.Select(cb =>
                {
                    QuaneVo.Api.Gauges.GaugeColorBoundary ri = new QuaneVo.Api.Gauges.GaugeColorBoundary();
                    ri.HexColor = cb.Split(',')[0];
                    ri.Boundary = double.Parse(cb.Split(',')[1], CultureInfo.InvariantCulture);
                    return ri;
                }).ToList();
                // color_by is read only when boundaries exist. The row is not checked against the
                // gauge type, so Color below can be set as well.
                g.ColorBy = (Gauges.ColorByType)Enum.Parse(typeof(Gauges.ColorByType), dr["color_by"].ToString());
            }
            else
            {
                g.ColorBoundaries = null;
                g.ColorBy = null;
            }
            // The Contains check lets rows from tables without a color column load with a null
            // color.
            if (dr.Table.Columns.Contains("color") && dr["color"] != DBNull.Value)
            {
                g.Color = dr["color"].ToString();
            }
            else
            {
                g.Color = null;
            }

            return g;
        }
        public override void AfterWidgetPropertiesLoad(Widget widget)
        {
        }

        public override void Save(Widget widget, DataRow dr)
        {
            Common.Utilities.VerifyColumnName(dr.Table, "type");
            Common.Utilities.VerifyColumnName(dr.Table, "data_range_type");
            Common.Utilities.VerifyColumnName(dr.Table, "data_range_min");
            Common.Utilities.VerifyColumnName(dr.Table, "data_range_max");
            Common.Utilities.VerifyColumnName(dr.Table, "color_boundaries");
            Common.Utilities.VerifyColumnName(dr.Table, "color_by");
            Common.Utilities.VerifyColumnName(dr.Table, "color");

            Gauges.Gauge g = (Gauges.Gauge)widget;
            // Enum names are stored so the row Load can parse them back with Enum.Parse.
            dr["type"] = g.Type.ToString();
            dr["data_range_type"] = g.DataRangeType.ToString();
            if (g.DataRangeType == Gauges.DataRangeType.StaticValue)
            {
                dr["data_range_min"] = g.DataRangeMin;
                dr["data_range_max"] = g.DataRangeMax;
            }
            // Null settings are skipped rather than written, so those columns keep whatever the
            // row already held.
            if (g.ColorBoundaries != null)
            {
                // Boundary is joined with the invariant culture, which Load's double.Parse relies on
                // to read it back.
                dr["color_boundaries"] = string.Join(";", g.ColorBoundaries.Select(cb => cb.HexColor + "," + cb.Boundary.ToString(CultureInfo.InvariantCulture)).ToList());
            }
            if (g.ColorBy != null)
            {
                dr["color_by"] = g.ColorBy.ToString();
            }
            if (g.Color != null)
            {
                dr["color"] = g.Color;
            }
        }
    }
}
