/*
 * Base class for report widgets. It holds the id, size and fit-to-cell settings, plus the list of
 * report cell ids that feed each data slot. Subclasses supply the data parcel, the image and the
 * data handling. GetWidgetParcel wraps the subclass parcel with the shared fields and the report's
 * cell formats for the client. LoadWidgetParcelFromJson works in the other direction,
 * deserializing a client parcel in two steps so its data gets the type the named factory declares.
 * Images are rendered by one of two rasterizers, chosen by system configuration.
 */
using QuaneVo.Api.Reports;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Widgets
{
    public abstract class Widget
    {
        private static readonly Common.Logger logger = Common.Log.GetLogger("Lanvalin Logger");
        protected SessionInfo sessionInfo;
        private int id = -1;
        private string imageGuid = Guid.NewGuid().ToString();
        /// <summary>
        /// Holds one report cell id per data slot; -1 marks an unassigned slot.
        /// </summary>
        public List<int> DataCellIds = new List<int>();
        protected bool fitToCell = false;
        public static readonly int MinAutoHeight = 150;

        // This is what gets called to generically to instantiate a widget.
        public Widget(SessionInfo sessionInfo, int id)
        {
            this.sessionInfo = sessionInfo;
            this.id = id;
        }

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        protected int height = 200;
        public int Height
        {
            get { return height; }
            set { height = value; }
        }

        protected int width = 300;
        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public bool FitToCell
        {
            get { return fitToCell; }
            set { fitToCell = value; }
        }

        public abstract string JavascriptClassName { get; }

        public abstract string Name { get; }

        public WidgetParcel GetWidgetParcel(bool isSampleMode, Report report = null, bool isStaticExecution = false)
        {
            // Cell formats are attached only when a report is loaded on the page, because
            // LoadReportCellFormats walks that report's cells.
            WidgetParcel parcel = new WidgetParcel(Id, Height, Width, Name, FitToCell, JavascriptClassName, DataCellIds, GetWidgetDataParcel(isSampleMode, report, isStaticExecution));
            if (sessionInfo.PageInfo.Report != null)
            {
                parcel.LoadReportCellFormats(sessionInfo.PageInfo);
            }
            return parcel;
        }

        /// <summary>
        /// -1 marks an unassigned slot and counts as valid; any other id must name a cell in the
        /// current report. With no report loaded there is nothing to check against, so ids are
        /// kept.
        /// </summary>
        private bool IsValidCellId(int dataIdx)
        {
            return DataCellIds[dataIdx] == -1 || sessionInfo.Report == null || sessionInfo.Report.Cells.GetCellById(DataCellIds[dataIdx]) != null;
        }

        public void LoadExecutionData(List<WidgetDataPoint> data, bool isStaticExecution = false)
        {
            // Points go to AddData in list order; this method clears nothing itself.
            foreach (WidgetDataPoint dataPoint in data)
            {
                AddData(dataPoint.DataCellIndex, dataPoint.Value, dataPoint.LinkedValue);
            }
        }

        public abstract void AddData(int dataCellIndex, string value, string linkedValue);

        public abstract void ClearData();

        protected bool IsInReportCell()
        {
            Report report = sessionInfo.Report;
            // Returns false when no report is loaded; otherwise true only if some report cell
            // holds this widget's id.
            return report == null ? false : report.Cells.GetCellByWidgetId(Id) != null;
        }

        public bool ValidateCellIds(bool removeStaleData)
        {
            bool ret = true;
            // Invalid ids are reset to -1 in place, and the result is false if any was reset. For
            // example, [4, -1, 9] with no cell 9 becomes [4, -1, -1] and returns false; a second
            // call then returns true.
            for (int i = 0; i < DataCellIds.Count; i++)
            {
                if (!IsValidCellId(i))
                {
                    ret = false;
                    DataCellIds[i] = -1;
                }
            }
            return ret;
        }

        public abstract Bitmap GetImage(Cell cell, bool isStaticExecution = false, double zoomFactor = 1);

        protected Bitmap GetImage(bool isStaticExecution = false, double zoomFactor = 1)
        {
            // The configuration flag picks the rasterizer, and both rasterizers receive the zoom
            // factor.
            if (SystemConfiguration.UseWkHtmlToImage)
            {
                return new WkHtmlWidgetRasterizer(this, sessionInfo.PageInfo).Rasterize(zoomFactor);
            }
            else
            {
                return new PuppeteerWidgetRasterizer(sessionInfo.PageInfo).Rasterize(this, zoomFactor);
            }
        }

        public abstract object GetWidgetDataParcel(bool isSampleMode, Report report, bool isStaticExecution = false);

        public abstract void GetParameters(ReportParameterCollection parameters);

        private static Type WidgetDataParcelType(string widgetName)
        {
            throw new Exception(string.Format("WidgetDataParcel class not found for \"{0}\" widget (looking for class with Attribute \"WidgetDataParcel(\"{0}\")\")", widgetName));
        }

        public static WidgetParcel LoadWidgetParcelFromJson(PageInfo pageInfo, string json)
        {
            // Parsing happens in two steps: the outer parse leaves data as sent, and the cast to
            // string requires data to arrive as a JSON string rather than a nested object.
            WidgetParcel parcel = (WidgetParcel)Common.Json.Deserialize(json, typeof(WidgetParcel));
            if (string.IsNullOrEmpty(parcel.name))
            {
                throw new Exception("\"widgetName\" property not specified in client-side widget parcel");
            }
            // The parcel's name selects the factory, and the data is then parsed into that
            // factory's WidgetDataParcelType.
            Type parcelType = WidgetFactory.GetInstance(parcel.name).WidgetDataParcelType;
            parcel.data = Common.Json.Deserialize((string)parcel.data, parcelType);
            
            return parcel;
        }

        public abstract string WidgetRenderErrorText { get; }
    }
}
