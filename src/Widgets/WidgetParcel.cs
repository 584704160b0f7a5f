/*
 * Defines the payload exchanged with the client for a widget, along with the number and date
 * formatting sent with it. WidgetParcel carries the widget's id, size, client class and data cell
 * ids, plus a data object whose type depends on the widget's factory. Clone relies on that factory
 * type to deep-copy the data. LoadReportCellFormats fills one ClientCellFormat per report cell.
 * ClientCellFormat.Load builds either a format copied from a cell or a general format from setup
 * data alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using Newtonsoft.Json;

namespace QuaneVo.Api.Widgets
{
    public class WidgetParcel
    {
        public int id;
        public int height; // outer height
        public int width; // outer width
        public bool fitToCell;
        public string name;
        public string clientWidgetClassName;
        /// <summary>
        /// Holds an instance of the factory's WidgetDataParcelType; Clone looks that type up by
        /// name to copy it.
        /// </summary>
        public object data;
        public string errorStr;
        public int[] dataCellIds;
        /// <summary>
        /// Keyed by cell id as text, and null until LoadReportCellFormats runs.
        /// </summary>
        public Dictionary<string, ClientCellFormat> cellFormats;

        public WidgetParcel(int id, int height, int width, string name, bool fitToCell, string clientWidgetClassName, List<int> dataCellIds, object data)
        {
            this.id = id;
            this.height = height;
            this.width = width;
            this.name = name;
            this.fitToCell = fitToCell;
            this.clientWidgetClassName = clientWidgetClassName;
            // ToArray makes a copy, so later changes to the widget's list do not reach the parcel.
            this.dataCellIds = dataCellIds.ToArray();
            this.data = data;
        }

        public WidgetParcel() { }

        public void LoadReportCellFormats(PageInfo pageInfo)
        {
            cellFormats = new Dictionary<string, ClientCellFormat>();
            foreach (Reports.Cell cell in pageInfo.Report.Cells)
            {
                // Each cell starts from its own format, and a later cell with the same id text
                // replaces an earlier entry.
                cellFormats[cell.Id.ToString()] = ClientCellFormat.Load(pageInfo, cell);
                // Cells not formatted as Number get the general setup values instead. Separator,
                // currency and percent are turned off, and decimal places become -1 unless the
                // setup applies general decimal places.
                if (cellFormats[cell.Id.ToString()].Format != "Number")
                {
                    cellFormats[cell.Id.ToString()].DecimalPlaces = pageInfo.SetupData.General.ApplyGeneralFormatDecimalPlaces ? pageInfo.SetupData.General.DecimalPlaces : -1;
                    cellFormats[cell.Id.ToString()].DecimalSymbol = pageInfo.SetupData.General.DecimalSymbol;
                    cellFormats[cell.Id.ToString()].UseSeparator = false;
                    cellFormats[cell.Id.ToString()].SeparatorSymbol = pageInfo.SetupData.General.SeparatorSymbol;
                    cellFormats[cell.Id.ToString()].UseCurrency = false;
                    cellFormats[cell.Id.ToString()].CurrencySymbol = pageInfo.SetupData.General.CurrencySymbol;
                    cellFormats[cell.Id.ToString()].UsePercentSign = false;
                }
            }
        }

        public WidgetParcel Clone()
        {
            Type dataParcelType = WidgetFactory.GetInstance(this.name).WidgetDataParcelType;
            // The JSON round trip makes a deep copy. Data is copied separately and parsed into the
            // factory's parcel type, so the clone's data has that type rather than whatever the
            // outer parse makes of an object field.
            WidgetParcel clone = (WidgetParcel)Json.Deserialize(Json.Serialize(this, false, Json.Encoding.None), typeof(WidgetParcel));
            clone.data = Json.Deserialize(Json.Serialize(this.data, false, Json.Encoding.None), dataParcelType);
            return clone;
        }

        public static void UpdateParameter(PageInfo pageInfo, Parameter param)
        {
            pageInfo.SetupData.Parameters.AddOrUpdateDisplay(param);
        }
    }

    public class ClientCellFormat
    {
        // keep names synced with nested class in ReportFormat.js
        public string Format = "General";
        public int DecimalPlaces;
        public string DecimalSymbol = "";
        public bool UseSeparator;
        public string SeparatorSymbol = "";
        public bool UseCurrency;
        public string CurrencySymbol = "";
        public bool BlankWhenZero;
        public bool UsePercentSign;
        public bool UseNegativeSymbol = true;
        public bool UseNegativeParens;
        public string NegativeColor = "";
        public string DateTimeFormat = "";

        public static ClientCellFormat Load(PageInfo pageInfo)
        {
            ClientCellFormat ret = new ClientCellFormat();
            ret.Format = "General";
            // With no cell, decimal places are -1 unless the setup applies general decimal places.
            // Date-times use the page culture's full date-time pattern or its short date pattern,
            // depending on how setup treats date-time values.
            ret.DecimalPlaces = pageInfo.SetupData.General.ApplyGeneralFormatDecimalPlaces ? pageInfo.SetupData.General.DecimalPlaces : -1;
            ret.DecimalSymbol = pageInfo.SetupData.General.DecimalSymbol;
            ret.UseSeparator = false;
            ret.SeparatorSymbol = pageInfo.SetupData.General.SeparatorSymbol;
            ret.UseCurrency = false;
            ret.CurrencySymbol = pageInfo.SetupData.General.CurrencySymbol;
            ret.UsePercentSign = false;
            ret.BlankWhenZero = false;
            ret.UseNegativeSymbol = true;
            ret.UseNegativeParens = false;
            ret.NegativeColor = "";
            ret.DateTimeFormat = pageInfo.SetupData.General.DateTimeTreatedAs == wrDateTimeTreatedAs.DateTime ? pageInfo.CultureInfo.DateTimeFormat.FullDateTimePattern : pageInfo.CultureInfo.DateTimeFormat.ShortDatePattern;

            return ret;
        }

        public static ClientCellFormat Load(PageInfo pageInfo, Reports.Cell cell)
        {
            ClientCellFormat ret = new ClientCellFormat();
            ret.Format = cell.Format.Type;
            ret.DecimalPlaces = cell.Format.DecimalPlaces;
            ret.DecimalSymbol = cell.Format.DecimalSymbol;
            ret.UseSeparator = cell.Format.UseSeparator;
            ret.SeparatorSymbol = cell.Format.SeparatorSymbol;
            ret.UseCurrency = cell.Format.UseCurrency;
            ret.CurrencySymbol = cell.Format.CurrencySymbol;
            ret.UsePercentSign = cell.Format.UsePercentSign;
            ret.BlankWhenZero = cell.Format.BlankWhenZero;
            ret.UseNegativeSymbol = cell.Format.UseNegativeSymbol;
            ret.UseNegativeParens = cell.Format.UseNegativeParens;
            ret.NegativeColor = cell.Format.NegativeColor;
            // An empty cell date format falls back to the setup's DateTimeFormat or DateFormat.
            // The choice is made the same way as in the general Load, but from setup strings
            // rather than culture patterns.
            if (cell.Format.DateTimeFormat != "")
            {
                ret.DateTimeFormat = cell.Format.DateTimeFormat;
            }
            else
            {
                ret.DateTimeFormat = pageInfo.SetupData.General.DateTimeTreatedAs == wrDateTimeTreatedAs.DateTime ? pageInfo.SetupData.General.DateTimeFormat : pageInfo.SetupData.General.DateFormat;
            }

            return ret;
        }
    }
}
