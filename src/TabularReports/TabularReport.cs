/*
 * A widget that shows a Report object instead of taking cells: AddData always throws, and data
 * comes from the Report field. GetWidgetDataParcel returns a parcel with null ReportData in sample
 * mode. Otherwise it returns the report's client-side data and throws if Report was never set.
 * Only the parcel's ReportData is serialized.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.TabularReports
{
    public class TabularReport : Widget
    {
        /// <summary>
        /// Must be set before GetWidgetDataParcel is called outside sample mode.
        /// </summary>
        public Report Report;

        public TabularReport(SessionInfo sessionInfo)
            : base(sessionInfo, Utilities.GetGuidInt())
        {
            Initialize();
        }

        public TabularReport(SessionInfo sessionInfo, int id)
            : base(sessionInfo, id)
        {
            Initialize();
        }

        private void Initialize()
        {
        }

        #region Abstract Members

        public override void ClearData()
        {
        }

        public override Bitmap GetImage(Cell cell, bool isStaticExecution = false, double zoomFactor = 1.0)
        {
            // The cell is ignored; rendering depends only on the execution flag and zoom.
            return GetImage(isStaticExecution, zoomFactor);
        }

        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            throw new Exception("Add data to a TabularReport widget by setting TabularReport.Report");
        }

        public override void GetParameters(ReportParameterCollection parameters)
        {

        }

        public override string JavascriptClassName
        {
            get { return "wrTabularReportWidgetClass"; }
        }

        public override string Name
        {
            get { return "TabularReport"; }
        }

        public override string WidgetRenderErrorText
        {
            get { return "Tabular Report Widget Error:"; }
        }

        public override object GetWidgetDataParcel(bool isSampleMode, Report report, bool isStaticExecution = false)
        {
            // Both sample branches return an empty parcel; this one leaves Report at its default
            // null, the next sets it explicitly.
            if (isSampleMode && report != null)
            {
                return new TabularReportWidgetDataParcel()
                {
                    ReportData = null
                };
            }

            if (isSampleMode)
            {
                // Compatility mode for old read_update_data_xml quanevo api
                return new TabularReportWidgetDataParcel()
                {
                    ReportData = null,
                    Report = null
                };
            }

            if (Report == null)
                throw new Exception("TabularReport.Report not set");

            return new TabularReportWidgetDataParcel()
            {
                ReportData = Report.GetClientSideData(true),
                Report = null
            };
        }
        #endregion
    }

    /// <summary>
    /// Names the serialized element TabularReport; fields marked XmlIgnore are not written, so
    /// ReportData alone reaches the XML.
    /// </summary>
    [XmlType(TypeName = "TabularReport")]
    public class TabularReportWidgetDataParcel
    {
        public string ReportData;

        [XmlIgnore]
        public string ExecuteParams;

        [XmlIgnore]
        public object Report;

        [XmlIgnore]
        public int NumPages;
    }
}
