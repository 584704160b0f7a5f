using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using System.Xml;
using QuaneVo.Api.Common;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Export;
using QuaneVo.Api.Gauges;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.SqlUtils;

namespace QuaneVo.Api.Visualization
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class VisualizationReport : ReportObject
    {

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override string Id { get { return Main.Id; } set { Main.Id = value; } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override Guid ReportId { get { return Main.ReportId; } set { Main.ReportId = value; } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override string Name { get; set; }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override string Description { get { return Main.Description; } set { Main.Description = Utilities.RemoveScriptAttacks(value); } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override string FilterDescription { get { return Main.FilterDescription; } set { Main.FilterDescription = Utilities.RemoveScriptAttacks(value); } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override wrReportType ReportType { get { return wrReportType.Visualization; } set {} }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override wrExportType ExportType { get { return wrExportType.Html; } set {} }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override Report.TreeShortcut ReportTreeShortcut { get { return Report.TreeShortcut.Run; } set { } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override bool AllowOutputHtml { get { return true; } set { } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override bool AllowOutputPdf { get { return true; } set { } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override bool AllowOutputCsv { get { return true; } set { } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override bool AllowOutputExcel { get { return true; } set { } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override bool AllowOutputRtf { get { return true; } set { } }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public override ReportEntityCollection Entities { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        private VisaulizationMain mainField;

        private Visualization visualizationField;

        public VisualizationReport()
        {
            Name = "";
            Main.ExportType = wrExportType.Html;
            Main.ReportType = wrReportType.Visualization;
        }

        public VisualizationReport(PageInfo pageInfo)
            : this()
        {
            PageInfo = pageInfo;
            ReportId = Utilities.NewGuid();
        }

        protected override bool CanEdit() { return true; }

        protected override bool CanExecute() { return true; }

        public override string GetXml() { return GetOuterXml(); }

        public override string GetOuterXml() { return SerializeData(false); }

        public override HashSet<Type> ContainsWidgetTypes() { return new HashSet<Type> { typeof(FusionChart), typeof(TabularReport) }; }

        public override string SerializeData(Boolean serializeForApi, Boolean embedExternals = false) { return Serialize(); }

        protected override void ValidateData(bool removeAllStaleData) { }

        internal static VisualizationReport Load(PageInfo pageInfo, String name, Boolean isApi, string data)
        {
            VisualizationReport r = Deserialize(data);
            r.PageInfo = pageInfo;

            if (!isApi)
                r.Name = name;

            return r;
        }

        private static XmlSerializer serializer;

        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                    serializer = new XmlSerializer(typeof(VisualizationReport), new Type[] { typeof(ChartWidgetDataParcel), typeof(TabularReportWidgetDataParcel), typeof(GaugeWidgetDataParcel) });
                return serializer;
            }
        }

        private string Serialize()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(ms)) return sr.ReadToEnd();
            }
        }

        private static VisualizationReport Deserialize(string xml)
        {
            using (StringReader sr = new StringReader(xml)) return (VisualizationReport)Serializer.Deserialize(XmlReader.Create(sr));
        }

        private static VisualizationReport LoadFromFile(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (StreamReader sr = new StreamReader(fs))
                return Deserialize(sr.ReadToEnd());
        }

        /// <remarks/>
        public VisaulizationMain Main
        {
            get
            {
                if (this.mainField == null)
                    this.mainField = new VisaulizationMain();
                return this.mainField;
            }
            set
            {
                this.mainField = value;
            }
        }

        /// <remarks/>
        public Visualization Visualization
        {
            get
            {
                if (this.visualizationField == null)
                    this.visualizationField = new Visualization();
                return this.visualizationField;
            }
            set
            {
                this.visualizationField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class VisualizationColumn
    {

        private string categoryNameField;

        private string dataObjectNameField;

        private string fieldNameField;

        private string aggregateTypeField;

        private bool groupByField;

        private bool orderByField;

        private bool ascendingOrderField;

        /// <remarks/>
        public string CategoryName
        {
            get
            {
                return this.categoryNameField;
            }
            set
            {
                this.categoryNameField = value;
            }
        }

        /// <remarks/>
        public string DataObjectName
        {
            get
            {
                return this.dataObjectNameField;
            }
            set
            {
                this.dataObjectNameField = value;
            }
        }

        /// <remarks/>
        public string FieldName
        {
            get
            {
                return this.fieldNameField;
            }
            set
            {
                this.fieldNameField = value;
            }
        }

        /// <remarks/>
        public string AggregateType
        {
            get
            {
                return this.aggregateTypeField;
            }
            set
            {
                this.aggregateTypeField = value;
            }
        }

        /// <remarks/>
        public bool GroupBy
        {
            get
            {
                return this.groupByField;
            }
            set
            {
                this.groupByField = value;
            }
        }

        /// <remarks/>
        public bool OrderBy
        {
            get
            {
                return this.orderByField;
            }
            set
            {
                this.orderByField = value;
            }
        }

        /// <remarks/>
        public bool AscendingOrder
        {
            get
            {
                return this.ascendingOrderField;
            }
            set
            {
                this.ascendingOrderField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class VisaulizationMain : ReportMain
    {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class Visualization
    {

        private object widgetDataField;

        private string widgetTypeField;

        private List<VisualizationColumn> columnsField;

        private List<SerializableFilter> filtersField;

        /// <summary>
        /// Data parcel of the visualization's widget (a chart, tabular report or gauge parcel)
        /// </summary>
        public object WidgetData
        {
            get
            {
                return this.widgetDataField;
            }
            set
            {
                this.widgetDataField = value;
            }
        }

        /// <remarks/>
        public string WidgetType
        {
            get
            {
                return this.widgetTypeField;
            }
            set
            {
                this.widgetTypeField = value;
            }
        }

        /// <remarks/>
        public List<VisualizationColumn> Columns
        {
            get
            {
                if (this.columnsField == null)
                    this.columnsField = new List<VisualizationColumn>();

                return this.columnsField;
            }
            set
            {
                this.columnsField = value;
            }
        }

        /// <summary>
        /// Filters the visualization applies
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Filter")]
        public List<SerializableFilter> Filters
        {
            get
            {
                if (this.filtersField == null)
                    this.filtersField = new List<SerializableFilter>();

                return this.filtersField;
            }
            set
            {
                this.filtersField = value;
            }
        }
    }
}
