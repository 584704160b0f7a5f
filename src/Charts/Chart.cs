/*
 * Holds the chart model shared by chart widgets: the point and series types used on the server,
 * the client-facing point and series types, the serializable parcel sent to the browser, and an
 * abstract Chart widget that stores display settings and the series it collects. Raw cell values
 * reach the chart through AddData, which strips formatting and passes them to the current
 * ChartDataAdder. That adder writes into the same data and orderedLabels lists the chart owns, so
 * those lists must be replaced together with the adder, as ClearData does. Subclasses read the
 * filled series and these settings to build a ChartWidgetDataParcel. DataCellIds holds five slots,
 * and -1 means a slot is unset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Theme;
using QuaneVo.Api.Export;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Charts
{
    /// <summary>
    /// Pairs a point's numeric value with the linked-entity key string that was captured when the
    /// point was added. DataAdderSeriesInColumns stores an empty string here when no linked value
    /// arrived.
    /// </summary>
    public class EntityPoint
    {
        public string EntityKeys;
        public double Value;

        public EntityPoint(string entityKeys, double value)
        {
            EntityKeys = entityKeys;
            Value = value;
        }

    }
    /// <summary>
    /// A point on the server side. The four-argument constructor builds a real point. The
    /// parameterless constructor builds a placeholder flagged IsEmpty whose Value is null and whose
    /// label is empty.
    /// </summary>
    public class ChartDataPoint
    {
        public String Label;
        public EntityPoint Value;
        public double BubbleSize;
        public String BubbleLabel;
        public bool IsEmpty;

        public System.Drawing.Color Color;

        public ChartDataPoint(string label, EntityPoint value, double? bubbleSize, string bubbleLabel)
        {
            this.Label = label;
            this.Value = value;
            // A missing bubble size becomes 1 and a null bubble label becomes a single space. For
            // example, passing null and null gives BubbleSize 1 and BubbleLabel " ".
            this.BubbleSize = bubbleSize ?? 1;
            this.BubbleLabel = bubbleLabel == null ? " " : bubbleLabel;
            this.IsEmpty = false;
        }

        public ChartDataPoint()
        {
            this.Label = "";
            this.Value = null;
            this.BubbleSize = 1;
            this.BubbleLabel = null;
            this.IsEmpty = true;
        }
    }

    /// <summary>
    /// Name defaults to null. Points starts empty and is filled by a ChartDataAdder.
    /// </summary>
    public class ChartDataSeries
    {
        public string Name;
        public List<ChartDataPoint> Points;

        public ChartDataSeries(String seriesName = null)
        {
            this.Name = seriesName;
            this.Points = new List<ChartDataPoint>();
        }
    }

    /// <summary>
    /// The serializable form of a series sent to the client. XmlArrayItem makes each point
    /// serialize as an element named point. FusionChart sets labels to the chart's single
    /// orderedLabels list for every series.
    /// </summary>
    public class ClientChartDataSeries
    {
        public string name;
        [XmlArrayItem("point")]
        public List<ClientChartDataPoint> points;
        public List<string> labels;
    }

    /// <summary>
    /// The client form of one point. FusionChart gives each point a fresh GUID id. hexColor stays
    /// empty unless a conditional format matched, and linkText is either a javascript: URL or null.
    /// </summary>
    public class ClientChartDataPoint
    {
        public string id;
        public string label;
        public double value;
        public double? bubbleSize;
        public string bubbleLabel;
        public string hexColor;
        public string linkText;
    }

    /// <summary>
    /// Carries everything the client needs to render a chart, filled field by field in
    /// FusionChart.GetWidgetDataParcel. XmlType renames the serialized type to Chart, and the
    /// lower-case field names are the serialized names, so renaming a field changes the serialized
    /// output.
    /// </summary>
    [XmlType(TypeName = "Chart")]
    public class ChartWidgetDataParcel
    {
        public string chartType;
        public bool is3d;
        public bool scroll;
        public string colorType;
        public string beginColor;
        public string endColor;
        public string legendLocation;
        public string pointLabelsDisplayType;
        public string title;
        public string xAxisTitle;
        public string yAxisTitle;
        public int dataValuesId;
        public int dataLabelsId;
        public int seriesLabelsId;
        public int bubbleSizesId;
        public int bubbleLabelsId;
        public double? minPlotDataValue;
        public double? maxPlotDataValue;
        public double? axisLowerBound;
        public double? axisUpperBound;
        public double? viewRange;
        public double? scrollPosition;
        public double otherCategoryPercent;
        public bool alignDataLabels;
        public string themeName;
        public string[] colors;
        public string[] linearColors;
        public string[] customColors;
        public string[] renderColors;
        public string dataSortType;
        public string dataSortDirection;
        public string kpiValueFormat;
        public string errorText;
        [XmlArrayItem("series")]
        public List<ClientChartDataSeries> data;
        public ClientCellFormat[] cellFormats;
        public bool isTransposeData;
        public string designCellWarningText;
        public BenchmarkLine[] benchmarkLines;
        public BenchmarkLine[] spcBenchmarkLines;
        public bool isSpc;
        public JavascriptActionData OnLoadJavascriptActionData;
        public string labelFont;
        public int dataMethod;
        public ChartDataSeriesInColumns dataForSeriesInColumns;
        public ChartDataPointsInCells[] dataForPointsInCells;
        public ChartDataLegacy dataForLegacy;
        public ChartDataScatterMultiSeries[] dataForScatterMultiSeries;
        /// <summary>
        /// Starts as an empty array, so a parcel that is never assigned attributes carries an empty
        /// list rather than null.
        /// </summary>
        public FusionChartAttribute[] fusionAttributes = new FusionChartAttribute[0];
        public FusionChartAttribute[] advancedFusionAttributes = new FusionChartAttribute[0];
        public List<ConditionalFormatItem> conditionalFormats;
        public ChartYAxesCollection yAxes;
    }

    /// <summary>
    /// Most members are plain storage. IsAlignDataLabels and ReportCell compute their values.
    /// </summary>
    public abstract class Chart : Widget
    {
        protected ChartType type;
        public ChartType Type
        {
            set
            {
                type = value;
            }
            get
            {
                return type;
            }
        }
        public string ThemeName { get; set; }
        public string[] RenderColors { get; set; }
        public string[] LinearColors { get; set; }
        public string[] CustomColors { get; set; }

        protected bool is3d;
        public bool Is3d
        {
            get
            {
                return this.is3d;
            }
            set
            {
                this.is3d = value;
            }
        }
        protected bool useScroll;
        public bool UseScroll
        {
            get
            {
                return this.useScroll;
            }
            set
            {
                this.useScroll = value;
            }
        }
        /// <summary>
        /// Defaults to true, but the getter can override it by chart type.
        /// </summary>
        private bool isAlignDataLabels = true;
        public bool IsAlignDataLabels
        {
            get
            {
                // Scatter, zoom scatter and bubble charts always report false, whatever flag is
                // stored. For example, Type = bubble with isAlignDataLabels = true still returns
                // false.
                return this.Type == ChartType.scatter || this.Type == ChartType.zoomscatter || this.Type == ChartType.bubble ? false : this.isAlignDataLabels;
            }
            set
            {
                this.isAlignDataLabels = value;
            }
        }
        private ChartDataSortType dataSortType;
        public ChartDataSortType DataSortType
        {
            get
            {
                return this.dataSortType;
            }
            set
            {
                this.dataSortType = value;
            }
        }
        private ChartDataSortDirection dataSortDirection;
        public ChartDataSortDirection DataSortDirection
        {
            get
            {
                return this.dataSortDirection;
            }
            set
            {
                this.dataSortDirection = value;
            }
        }
        protected double? viewRange;
        public double? ViewRange
        {
            get
            {
                return this.viewRange;
            }
            set
            {
                this.viewRange = value;
            }
        }
        protected double? scrollPosition;
        public double? ScrollPosition
        {
            get
            {
                return this.scrollPosition;
            }
            set
            {
                this.scrollPosition = value;
            }
        }

        /// <summary>
        /// The series and the label order filled by dataAdder. The adder keeps references to these
        /// exact list objects, so reassigning a list without rebuilding the adder leaves the adder
        /// writing to the old list.
        /// </summary>
        protected List<ChartDataSeries> data = new List<ChartDataSeries>();
        protected List<String> orderedLabels = new List<String>();

        protected LegacyChartLegendLocation legendLocation = LegacyChartLegendLocation.Right;
        public LegacyChartLegendLocation LegendLocation
        {
            set
            {
                legendLocation = value;
            }
            get
            {
                return legendLocation;
            }
        }

        protected ChartPointLabelsDisplayType pointLabelsDisplayType;
        public ChartPointLabelsDisplayType PointLabelsDisplayType
        {
            set
            {
                pointLabelsDisplayType = value;
            }
            get
            {
                return pointLabelsDisplayType;
            }
        }
        /// <summary>
        /// Defaults to "expanded" and is copied unchanged into the parcel's kpiValueFormat.
        /// </summary>
        protected string kpiValueFormat = "expanded";
        public string KPIValueFormat
        {
            get
            {
                return kpiValueFormat;
            }
            set
            {
                this.kpiValueFormat = value;
            }
        }

        /*Chart Title properties*/
        protected string title = "";
        public string Title
        {
            set
            {
                title = value;
            }
            get
            {
                return title;
            }
        }

        /*xAxisTitle*/
        protected string xAxisTitle = "";
        public string XAxisTitle
        {
            set
            {
                xAxisTitle = value;
            }
            get
            {
                return xAxisTitle;
            }
        }

        /*yAxisTitle*/
        protected string yAxisTitle = "";
        public string YAxisTitle
        {
            set
            {
                yAxisTitle = value;
            }
            get
            {
                return yAxisTitle;
            }
        }

        /// <summary>
        /// Null means no error. Once it is set, ConvertValueToNumeric reports every value as parsed
        /// with 0, and FusionChart stops building series.
        /// </summary>
        public string ErrorText;

        private ChartColorType colorType;
        public ChartColorType ColorType
        {
            get
            {
                return colorType;
            }
            set
            {
                colorType = value;
            }
        }

        /// <summary>
        /// Only the data-values format is sent; the parcel fills the other four format slots with
        /// null.
        /// </summary>
        public ClientCellFormat DataValuesCellFormat;
        public bool TransposeData;

        /// <summary>
        /// -1 means there is no linked report. A value of 0 or more makes FusionChart's GetLinkText
        /// emit a wrLnk link carrying this index.
        /// </summary>
        public int LinkedReportExecuteIdx = -1;

        double? minPlotDataValue;
        public double? MinPlotDataValue
        {
            get { return minPlotDataValue; }
            set { minPlotDataValue = value; }
        }
        double? maxPlotDataValue;
        public double? MaxPlotDataValue
        {
            get { return maxPlotDataValue; }
            set { maxPlotDataValue = value; }
        }
        protected double? axisLowerBound;
        public double? AxisLowerBound
        {
            get { return axisLowerBound; }
            set { axisLowerBound = value; }
        }
        protected double? axisUpperBound;
        public double? AxisUpperBound
        {
            get { return axisUpperBound; }
            set { axisUpperBound = value; }
        }
        double othersCategoryPercent;
        public double OthersCategoryPercent
        {
            get
            {
                return othersCategoryPercent;
            }
            set
            {
                othersCategoryPercent = value;
            }
        }

        protected Reports.Cell reportCell;
        /// <summary>
        /// Looked up by this widget's Id on first access and cached. A null result is not cached,
        /// so the lookup runs again on the next access. It needs sessionInfo.PageInfo.Report to be
        /// available.
        /// </summary>
        protected Reports.Cell ReportCell
        {
            get
            {
                if (reportCell == null)
                {
                    reportCell = sessionInfo.PageInfo.Report.Cells.GetCellByWidgetId(Id);
                }
                return reportCell;
            }
        }
        protected System.Drawing.Color[] colorPalette;
        public BenchmarkLine[] BenchmarkLines = new BenchmarkLine[0];
        public BenchmarkLine[] SpcBenchmarkLines = new BenchmarkLine[0];
        public bool IsSpc;
        public FusionChartAttribute[] FusionAttributes = new FusionChartAttribute[0];
        public FusionChartAttribute[] AdvancedFusionAttributes = new FusionChartAttribute[0];
        /// <summary>
        /// InitializeObject fills all three axes.
        /// </summary>
        public ChartYAxesCollection YAxes = new ChartYAxesCollection();
        public List<ConditionalFormatItem> ConditionalFormats = new List<ConditionalFormatItem>();
        public string LabelFont;
        public ChartDataMethod DataMethod;
        public ChartDataSeriesInColumns DataForSeriesInColumns;
        public ChartDataPointsInCells[] DataForPointsInCells;
        public ChartDataLegacy DataForLegacy;
        public ChartDataScatterMultiSeries[] DataForScatterMultiSeries;
        /// <summary>
        /// Routes each incoming cell value into data. It starts as a DataAdderLegacy and is rebuilt
        /// for the current DataMethod in ClearData.
        /// </summary>
        public ChartDataAdder dataAdder;
        
        /// <summary>
        /// An id of -1 requests a new id from Utilities.GetGuidInt(); any other id is kept as
        /// given.
        /// </summary>
        public Chart(SessionInfo sessionInfo, int id = -1) : base(sessionInfo, id == -1 ? Utilities.GetGuidInt() : id)
        {
            InitializeObject();
        }

        /// <summary>
        /// Sets defaults before any data arrives. In DataCellIds, FusionChart requires slots 0 and
        /// 1 and treats slots 2 to 4 as optional. Slot 0 locates the data-values section, slot 1
        /// holds the data-labels cell and slot 2 holds the series-labels cell.
        /// </summary>
        void InitializeObject()
        {
            // "-2" is also the theme name that FusionChart falls back to when the chosen theme is
            // missing.
            ThemeName = "-2";
            RenderColors = ColorTheme.DefaultLinearRangeColors;
            LinearColors = ColorTheme.DefaultLinearRangeColors;
            CustomColors = ColorTheme.DefaultCustomColors;
            DataCellIds = new List<int>{-1, -1 , -1, -1, -1 };
            // The adder must receive the same data and orderedLabels instances that the chart
            // keeps.
            dataAdder = new DataAdderLegacy(sessionInfo.PageInfo, data, this, orderedLabels);
            YAxes.axis1 = new ChartYAxis();
            YAxes.axis2 = new ChartYAxis();
            YAxes.axis3 = new ChartYAxis();
        }

        /// <summary>
        /// Starts a fresh data pass. When the widget's report cell has a linked report variable,
        /// that variable is first registered with the variable provider of the section holding the
        /// DataCellIds[0] cell. The series and label lists are then replaced, and a new adder is
        /// built for the current DataMethod so it writes into the new lists. GetInstance throws for
        /// an unknown method.
        /// </summary>
        public override void ClearData()
        {
            if (ReportCell != null && ReportCell.LinkedReportVariable != null)
            {
                // Precondition: DataCellIds[0] must name an existing cell, because its Row is used
                // to locate the section.
                var dataCell = sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[0]);
                var variableValueProvider = sessionInfo.PageInfo.Report.Sections.GetSection(dataCell.Row).SectionVariableValueProvider;
                variableValueProvider.AddLinkedReportVariable(ReportCell.LinkedReportVariable);
            }
            data = new List<ChartDataSeries>();
            orderedLabels = new List<String>();
            dataAdder = ChartDataAdder.GetInstance(sessionInfo.PageInfo, data, this, orderedLabels);
        }

        public override string WidgetRenderErrorText
        {
            get
            {
                // Returns the localized text stored under the ChartRenderError key.
                return sessionInfo.PageInfo.LanguageDict.GetInfo("ChartRenderError").Html;
            }
        }

        /// <summary>
        /// A single comma-separated string of hex color codes.
        /// </summary>
        public static string DefaultColors = "#947584,#A0CDCA,#D2555B,#FCB17A,#E8C7D8,#BCDB6D,#8FB5B1,#FBB9FF,#AEB27F,#7FC971";

        Random random = new Random();

        /// <summary>
        /// Marks the cell as failed, resets the chart data through ClearData, and returns the
        /// localized ChartError prefix followed by the detail text. When isId is true, the detail
        /// is looked up by textOrId; when it is false, textOrId is used as given.
        /// </summary>
        string GetErrorTextAndInitialize(Cell cell, string textOrId, bool isId = true)
        {
            cell.IsExecuteError = true;
            ClearData();
            return string.Format("{0} {1}", sessionInfo.PageInfo.LanguageDict.GetInfo("ChartError").Html, isId ? sessionInfo.PageInfo.LanguageDict.GetInfo(textOrId).Html : textOrId);
        }

        /// <summary>
        /// Flags the cell as failed but keeps the collected data, and returns only the localized
        /// text for languageId.
        /// </summary>
        string GetChartText(Cell cell, String languageId)
        {
            cell.IsExecuteError = true;
            return sessionInfo.PageInfo.LanguageDict.GetInfo(languageId).Html;
        }

        /// <summary>
        /// dataCellIndex selects the role of the value for the active adder. When GetStyledPhrase
        /// detects formatting in the value, the tags are removed first, so adders only ever parse
        /// plain text.
        /// </summary>
        public override void AddData(int dataCellIndex, string value, String linkedValue)
        {
            if (Export.BaseExporter.GetStyledPhrase(value) != null)
            {
                value = Utilities.RemoveFormattingTags(value);
            }
            dataAdder.AddData(dataCellIndex, value, linkedValue);
        }

        /// <summary>
        /// Adds the ids of parameters embedded in benchmark line values and in conditional-format
        /// formulas. An id is added once for each place it appears.
        /// </summary>
        public override void GetParameters(ReportParameterCollection parameters)
        {
            foreach (BenchmarkLine line in BenchmarkLines)
            {
                foreach (var id in sessionInfo.PageInfo.SetupData.Parameters.GetEmbeddedParameterIds(line.value))
                {
                    parameters.Add(id);
                }
            }
            foreach (var conditionalFormatItem in ConditionalFormats)
            {
                foreach (var id in sessionInfo.PageInfo.SetupData.Parameters.GetEmbeddedParameterIds(conditionalFormatItem.formula))
                {
                    parameters.Add(id);
                }
            }
        }

        public override string Name
        {
            get { return "Chart"; }
        }

        /// <summary>
        /// Ignores cell and isStaticExecution, and delegates to the two-argument overload with
        /// false and the given zoom factor.
        /// </summary>
        public override Bitmap GetImage(Cell cell, bool isStaticExecution = false, double zoomFactor = 1)
        {
            return GetImage(false, zoomFactor);
        }
    }
}
