/*
 * Defines a gauge widget that gathers numeric values through AddData and packs its settings and
 * those values into serializable parcels for rendering on an HTML canvas. AddData routes each
 * incoming value by data-cell index: first the gauge value, then the range minimum and maximum,
 * then one value for each color boundary. GetWidgetDataParcel reorders the boundaries, then copies
 * the configuration and, outside sample mode, the gathered values into GaugeWidgetDataParcel and
 * GaugeWidgetExecutionData. Both parcels refer to the widget's own boundary list, not to copies of
 * it.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Gauges
{
    /// <summary>
    /// One color band; AddData can overwrite Boundary with a value from the data.
    /// </summary>
    public class GaugeColorBoundary
    {
        public string HexColor;
        public double Boundary;
    }

    public class Gauge : Widget
    {
        /// <summary>
        /// Comma-separated hex colors in a single string.
        /// </summary>
        public static string DefaultColors = "#e85d61, #e5d08f, #00d995";

        /// <summary>
        /// Values filled by AddData. They are separate from the public nullable DataRangeMin and
        /// DataRangeMax, which hold configured static limits.
        /// </summary>
        private double value;
        private double dataRangeMin;
        private double dataRangeMax;

        /// <summary>
        /// Stays null unless AddData receives non-numeric text; it then holds a localized message
        /// for the most recent bad value.
        /// </summary>
        private string errorText = null;

        public GaugeType Type;
        public double? DataRangeMin;
        public double? DataRangeMax;
        public List<GaugeColorBoundary> ColorBoundaries;
        public string Color;
        public ColorByType? ColorBy;
        public DataRangeType DataRangeType;

        public Gauge(SessionInfo sessionInfo)
            : base(sessionInfo, Utilities.GetGuidInt())
        {
            Initialize();
        }
        public Gauge(SessionInfo sessionInfo, int id)
            : base(sessionInfo, id)
        {
            Initialize();
        }
        private void Initialize()
        {

        }

        #region Overrides from Base Widget
        public override void ClearData()
        {

        }

        /// <param name="isStaticExecution">No static gauge image required,
        /// as we are using HTML canvas to render the gauge</param>
        public override object GetWidgetDataParcel(bool isSampleMode, Reports.Report report, bool isStaticExecution = false)
        {
            // force this boundary to be at the end of the boundary list
            if (this.ColorBoundaries != null && this.ColorBoundaries.Count > 0)
            {
                // The boundary that was last before sorting stays last afterwards. For example,
                // boundaries 10, 50, 30 sort to 10, 30, 50; removing the original last one (30)
                // and appending it again gives 10, 50, 30.
                GaugeColorBoundary maxBoundary = this.ColorBoundaries[this.ColorBoundaries.Count - 1];
                this.ColorBoundaries.Sort((a, b) => a.Boundary.CompareTo(b.Boundary));
                this.ColorBoundaries.Remove(maxBoundary);
                this.ColorBoundaries.Add(maxBoundary);
            }

            // For a StaticValue range the execution limits come from the configured nullable
            // limits, with 0 used when one is unset. For any other range type they come from data
            // cells 1 and 2. The on-load action data is looked up only when the widget sits in a
            // report cell.
            GaugeWidgetDataParcel retVal = new GaugeWidgetDataParcel()
            {
                Type = this.Type.ToString(),
                DataRangeType = this.DataRangeType.ToString(),
                DataRangeMin = this.DataRangeMin,
                DataRangeMax = this.DataRangeMax,
                ColorBoundaries = this.ColorBoundaries,
                ColorBy = this.ColorBy.ToString(),
                Color = this.Color,
                ErrorText = this.errorText,
                ExecutionData = isSampleMode ? null : new GaugeWidgetExecutionData()
                    {
                        Value = this.value,
                        DataRangeMin = this.DataRangeType == DataRangeType.StaticValue
                            ? this.DataRangeMin ?? 0
                            : this.dataRangeMin,
                        DataRangeMax = this.DataRangeType == DataRangeType.StaticValue
                            ? this.DataRangeMax ?? 0
                            : this.dataRangeMax,
                        ColorBoundaries = this.ColorBoundaries
                    },
                OnLoadJavascriptActionData = !this.IsInReportCell() ? null : this.sessionInfo.Report.Cells.GetCellByWidgetId(this.Id).ActionItems.GetInitialJavascriptDataByUserAction(UserActionType.Load)
            };

            return retVal;
        }

        public override System.Drawing.Bitmap GetImage(Cell cell, bool isStaticExecution = false, double zoomFactor = 1)
        {
            // The cell argument is not used; the call goes to the overload that takes only the
            // execution flag and zoom.
            return this.GetImage(isStaticExecution, zoomFactor);
        }

        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            double tmpVal;
            // When parsing fails, TryParse leaves tmpVal at 0, so 0 is still stored below
            // alongside the error text.
            if (!double.TryParse(value, out tmpVal))
            {
                errorText = string.Format(this.sessionInfo.PageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, value);
            }

            // Index 0 is the gauge value, 1 the range minimum and 2 the range maximum.
            switch (dataCellIndex)
            {
                case 0:
                    this.value = tmpVal;
                    break;
                case 1:
                    this.dataRangeMin = tmpVal;
                    break;
                case 2:
                    this.dataRangeMax = tmpVal;
                    break;
                // Index 3 and above address boundaries by position; for example, index 4 sets
                // ColorBoundaries[1].
                default:
                    //We rely on the order of data being in cells the same way
                    //it is in the ColorBoundaries,
                    //the sort order should be considered one time at the end of data gathering.
                    this.ColorBoundaries[dataCellIndex - 3].Boundary = tmpVal;
                    break;
            }
        }

        public override void GetParameters(ReportParameterCollection parameters) { }
        #endregion

        #region illdefined Properties
        public override string JavascriptClassName { get { return "wrGaugeWidgetClass"; } }
        public override string Name { get { return "Gauge"; } }
        public override string WidgetRenderErrorText { get { return "Gauge Error:"; } }
        #endregion
    }

    /// <summary>
    /// Serializes under the type name Gauge.
    /// </summary>
    [XmlType(TypeName = "Gauge")]
    public class GaugeWidgetDataParcel
    {
        public string Type;
        public string DataRangeType;
        public double? DataRangeMin;
        public double? DataRangeMax;
        //Boundaries will include high and low end boundaries, even though
        //there are no associated colors with them, to identify where the
        //item is on the bar.
        public List<GaugeColorBoundary> ColorBoundaries;
        public string Color;
        public string ColorBy;
        public GaugeWidgetExecutionData ExecutionData;
        public string ErrorText;
        public JavascriptActionData OnLoadJavascriptActionData;
    }

    /// <summary>
    /// Values gathered at run time, omitted from the parcel in sample mode.
    /// </summary>
    public class GaugeWidgetExecutionData
    {
        public double? Value;
        public double DataRangeMin;
        public double DataRangeMax;
        public List<GaugeColorBoundary> ColorBoundaries;
    }
}
