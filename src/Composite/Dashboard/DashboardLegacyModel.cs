/*
 * Reads a dashboard stored as XML whose root element is DashboardReport into a LegacyDashboard.
 * Deserialize wraps the string in a StringReader and an XmlReader and passes it to an
 * XmlSerializer that is built on first use and then reused for every later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.Gauges;
using QuaneVo.Api.Reports;
using QuaneVo.Api.TabularReports;

namespace QuaneVo.Api.Composite.Dashboard
{
    [Serializable]
    [XmlRoot("DashboardReport")]
    public class LegacyDashboard
    {
        public LegacyMain Main;
        public LegacyLayout Layout;
        /// <summary>
        /// Each list is written as a wrapper element named after the field, holding one child
        /// element per entry with the name given here, such as ParameterPrompt; the list fields
        /// have no initializer.
        /// </summary>
        [XmlArrayItemAttribute("ParameterPrompt")]
        public List<LegacyParameterPrompt> ParameterPrompts;
        [XmlArrayItemAttribute("FilterPrompt")]
        public List<LegacyFilterPrompt> FilterPrompts;
        [XmlArrayItemAttribute("TextItem")]
        public List<LegacyTextItem> TextItems;
        [XmlArrayItemAttribute("ReportItem")]
        public List<LegacyReportItem> ReportItems;
        [XmlArrayItemAttribute("ImageItem")]
        public List<LegacyImageItem> ImageItems;
        [XmlArrayItemAttribute("UrlItem")]
        public List<LegacyUrlItem> UrlItems;
        [XmlArrayItemAttribute("FilterItem")]
        public List<LegacyFilterItem> FilterItems;
        [XmlArrayItemAttribute("EmbeddedVisualizationItem")]
        public List<LegacyEmbeddedVizItem> EmbeddedVisualizationItems;
        

        private static XmlSerializer serializer;

        /// <summary>
        /// Built once and cached in the static field. The three extra types let the serializer read
        /// chart, tabular report and gauge widget data parcels, and each unknown element is
        /// reported to ExpressView.ExpressView.HandleUnknownElement.
        /// </summary>
        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer =
                        new XmlSerializer(typeof(LegacyDashboard), new Type[] {
                            typeof(ChartWidgetDataParcel), 
                            typeof(TabularReportWidgetDataParcel), 
                            typeof(GaugeWidgetDataParcel) }
                        );

                    serializer.UnknownElement += new XmlElementEventHandler(ExpressView.ExpressView.HandleUnknownElement);
                }

                return serializer;
            }
        }

        public static LegacyDashboard Deserialize(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (LegacyDashboard)Serializer.Deserialize(XmlReader.Create(reader));
            }
        }
    }


    public class LegacyParameterPrompt
    {
        public string Name;
        public string PromptText;
    }
    /// <summary>
    /// DisplayValue and Value start as empty strings rather than null.
    /// </summary>
    public class LegacyParameterValue
    {
        public string Name;
        public string DisplayValue = "";
        public string Value = "";
    }
    public class LegacyFilterPrompt
    {
        public string Name;
        public string PromptText;
    }
}
