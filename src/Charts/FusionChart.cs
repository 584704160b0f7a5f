/*
 * Concrete chart widget that turns the series collected by the base Chart into a
 * ChartWidgetDataParcel for the client class wrFusionChartWidgetClass. GetWidgetDataParcel can
 * first fill sample data and then checks that the configured data cells exist. It walks each
 * series and point, colors points through conditional formats, attaches click links, and stops
 * once ErrorText is set. It then resolves the theme, substitutes parameter values into benchmark
 * lines in Execute mode, and copies the settings into the parcel. Conditional formats are
 * evaluated by writing the point's values into shared parameters under a lock and running cached
 * formulas against the data cell's section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Common;
using QuaneVo.Api.Theme;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Charts
{
    public class FusionChart : Chart
    {

        public FusionChart(SessionInfo sessionInfo) : base(sessionInfo) { Initialize(); }
        public FusionChart(SessionInfo sessionInfo, int id) : base(sessionInfo, id) { Initialize(); }

        /// <summary>
        /// Used only to produce sample values.
        /// </summary>
        private Random random = new Random();
        /// <summary>
        /// Compiled formulas keyed by the format item instance, so each formula is parsed once for
        /// the lifetime of this widget.
        /// </summary>
        private Dictionary<ConditionalFormatItem, CellFormula> conditionalFormulaCache = new Dictionary<ConditionalFormatItem, CellFormula>();

        void Initialize()
        {
            
        }

        public override string JavascriptClassName { get { return "wrFusionChartWidgetClass"; } }

        /// <summary>
        /// Pie, doughnut, pyramid and funnel charts take one series; every other type allows
        /// several.
        /// </summary>
        public static bool CanTypeBeMultiSeries(ChartType type)
        {
            switch(type)
            {
                case ChartType.pie:
                case ChartType.doughnut:
                case ChartType.pyramid:
                case ChartType.funnel:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Fills placeholder data for design mode. It returns without adding anything when the
        /// data-labels cell, or a configured series-labels cell, is missing, and it throws when the
        /// labels cell is not a data cell. The text after the last dot of each cell's text becomes
        /// a label stem; for example, a labels cell reading Orders.Region gives Region 1 to Region
        /// 4.
        /// </summary>
        private void ExecuteWithSampleData(Report report)
        {
            Cell dataLabelCell = report.Cells.GetCellById(DataCellIds[1]);
            if (dataLabelCell == null || (DataCellIds[2] != -1 && report.Cells.GetCellById(DataCellIds[2]) == null))
            {
                return;
            }
            if (!dataLabelCell.IsData)
            {
                throw new Exception("Expected data labels cell to be a data cell");
            }

            string[] pieces = dataLabelCell.Text.Split('.');
            string dataLabelText = pieces[pieces.Length - 1];
            if (DataCellIds[2] != -1)
            {
                pieces = report.Cells.GetCellById(DataCellIds[2]).Text.Split('.');
                string seriesLabelText = pieces[pieces.Length - 1];
                // With a series cell, this adds 3 series of 4 points each; without one, 4 points.
                // random.Next(2, 10) gives values from 2 to 9.
                for (int j = 1; j <= 3; j++)
                {
                    for (int i = 1; i <= 4; i++)
                    {
                        // Each point is sent in the order value, data label, then series label, to
                        // whichever adder is active.
                        AddData(0, random.Next(2, 10).ToString(), "");
                        AddData(1, string.Format("{0} {1}", dataLabelText, i), "");
                        AddData(2, string.Format("{0} {1}", seriesLabelText, j), "");
                    }
                }
            }
            else
            {
                for (int j = 1; j <= 4; j++)
                {
                    AddData(0, random.Next(2, 10).ToString(), "");
                    AddData(1, string.Format("{0} {1}", dataLabelText, j), "");
                }
            }
        }

        /// <summary>
        /// Returns the color of the first conditional format whose formula evaluates to true. It
        /// returns an empty string when no formula matches, and null when a formula's result is not
        /// a boolean; the caller turns null into ConditionalFormatFormulaError. The formulas read
        /// the point's data as the parameters series_label, data_value, data_label, bubble_size and
        /// bubble_label.
        /// </summary>
        string EvaluateConditionalChartFormat(ChartDataPoint point, string seriesName)
        {
            string defaultColor = "";
            var paramsValues = new[]
            {
                new
                {
                    name = "series_label",
                    value = seriesName
                },
                new
                {
                    name = "data_value",
                    value = point.Value.Value.ToString()
                },
                new
                {
                    name = "data_label",
                    value = point.Label
                },
                new
                {
                    name = "bubble_size",
                    value = point.BubbleSize.ToString()
                },
                new
                {
                    name = "bubble_label",
                    value = point.BubbleLabel
                }
            };

            // The lock covers both writing the five parameters and evaluating the formulas, so no
            // other holder of the same lock can overwrite the parameters between those two steps.
            lock (sessionInfo.PageInfo.SetupData.Parameters.FusionChartModifyLock)
            {
                foreach (var kvp in paramsValues)
                {
                    Parameter parameter = new Parameter(kvp.name, kvp.value, false, false, null);
                    WidgetParcel.UpdateParameter(sessionInfo.PageInfo, parameter);
                }

                for (int i = 0; i < ConditionalFormats.Count; i++)
                {
                    var cf = ConditionalFormats.ElementAt(i);
                    // Formulas run against the variable provider of the section that contains the
                    // DataCellIds[0] cell.
                    Cell dataCell = sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[0]);
                    SectionVariableValueProvider variableValueProvider = sessionInfo.PageInfo.Report.Sections.GetSection(dataCell.Row).SectionVariableValueProvider;
                    CellFormula formula;
                    if (conditionalFormulaCache.ContainsKey(cf))
                    {
                        formula = conditionalFormulaCache[cf];
                    }
                    else
                    {
                        formula = CellFormula.CreateFormula(sessionInfo.PageInfo, cf.formula, CellVariableCollectionFilter.Parameter);
                        conditionalFormulaCache.Add(cf, formula);
                    }
                    bool value;

                    // The result is converted to text and parsed, so only True or False in any
                    // letter case counts. False moves on to the next format.
                    if (Boolean.TryParse(formula.Evaluate(variableValueProvider, true, false).ToString(), out value))
                    {
                        if (value)
                        {
                            return cf.color;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return defaultColor;
        }
        /// <summary>
        /// In sample mode with a report, sample data is added first. In sample mode without a
        /// report, data is set to null. If a required cell (slot 0 or 1) or any configured optional
        /// cell is missing, ErrorText is set to the missing-cell message unless an error is already
        /// recorded.
        /// </summary>
        public override object GetWidgetDataParcel(bool isSampleMode, Report report, bool isStaticExecution = false)
        {
            List<ClientChartDataSeries> clientData = new List<ClientChartDataSeries>(data.Count);
            if (isSampleMode && report != null)
            {
                ExecuteWithSampleData(report);
            }

            if (!isSampleMode || report != null)
            {
                string missingCellErrorText = string.Format("{0} {1}", sessionInfo.PageInfo.LanguageDict.GetInfo("ChartError").Html, sessionInfo.PageInfo.LanguageDict.GetInfo("ChartErrorMissingCell").Html);
                if (DataCellIds[0] == -1 ||
                    sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[0]) == null ||
                    DataCellIds[1] == -1 ||
                    sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[1]) == null ||
                    (DataCellIds[2] != -1 && sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[2]) == null) ||
                    (DataCellIds[3] != -1 && sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[3]) == null) ||
                    (DataCellIds[4] != -1 && sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[4]) == null))
                {
                    ErrorText = String.IsNullOrEmpty(ErrorText) ? missingCellErrorText : ErrorText;
                }

                // ErrorText is checked once per series. The series in progress when a
                // conditional-format error occurs is still added with the points built so far, and
                // later series are skipped.
                for (int j = 0; j < data.Count; j++)
                {
                    if (ErrorText != null)
                    {
                        break;
                    }
                    ChartDataSeries series = data[j];
                    List<ClientChartDataPoint> clientPoints = new List<ClientChartDataPoint>(series.Points.Count);
                    for (int i = 0; i < series.Points.Count; i++)
                    {
                        string pointId = Utilities.GetGuid();
                        string hexColor = "";
                        if (ConditionalFormats.Count != 0)
                        {
                            hexColor = EvaluateConditionalChartFormat(series.Points[i], series.Name);
                            if (hexColor == null)
                            {
                                ErrorText = sessionInfo.PageInfo.LanguageDict.GetInfo("ConditionalFormatFormulaError").Html;
                                break;
                            }
                        }

                        clientPoints.Add(new ClientChartDataPoint
                        {
                            id = pointId,
                            label = HttpUtility.HtmlDecode(series.Points[i].Label).Replace("!nl!", "<br>"),
                            value = series.Points[i].Value.Value,
                            bubbleSize = series.Points[i].BubbleSize,
                            bubbleLabel = series.Points[i].BubbleLabel,
                            hexColor = hexColor,
                            linkText = GetLinkText(series.Points[i], pointId)
                        });
                    }
                    clientData.Add(new ClientChartDataSeries { name = series.Name, points = clientPoints, labels = orderedLabels });
                }
            }
            else
            {
                clientData = null;
            }

            string themeMissingWarningText = null;
            // A missing theme produces a design warning and is replaced by theme -2 and its
            // colors. This permanently changes the widget's ThemeName and RenderColors.
            if (!CurrentThemeExists())
            {
                themeMissingWarningText = string.Format(sessionInfo.PageInfo.LanguageDict.GetInfo("DesignWidgetMissingThemeWarning").Html, ThemeName);
                ThemeName = "-2";
                RenderColors = ColorTheme.GetColors(sessionInfo.PageInfo, "-2", ReportTheme.ReportThemeType.Chart);
            }

            // Overwrites BenchmarkLines, and only in Execute mode.
            if (sessionInfo.PageInfo.FunctionMode == FunctionMode.Execute)
            {
                ReplaceBenchmarkLineParameterValues();
            }

            ChartWidgetDataParcel parcel = new ChartWidgetDataParcel();
            parcel.chartType = type.ToString();
            parcel.is3d = Is3d;
            parcel.scroll = UseScroll;
            parcel.colorType = ColorType.ToString();
            parcel.legendLocation = LegendLocation.ToString();
            parcel.pointLabelsDisplayType = PointLabelsDisplayType.ToString();
            parcel.title = Title;
            parcel.xAxisTitle = XAxisTitle;
            parcel.minPlotDataValue = MinPlotDataValue;
            parcel.maxPlotDataValue = MaxPlotDataValue;
            parcel.axisLowerBound = AxisLowerBound;
            parcel.axisUpperBound = AxisUpperBound;
            parcel.otherCategoryPercent = OthersCategoryPercent;
            parcel.alignDataLabels = IsAlignDataLabels;
            parcel.themeName = ThemeName;
            parcel.renderColors = GetWidgetParcelColors();
            parcel.linearColors = LinearColors;
            parcel.customColors = CustomColors;
            parcel.dataSortType = DataSortType.ToString();
            parcel.dataSortDirection = DataSortDirection.ToString();
            parcel.data = clientData;
            parcel.cellFormats = new ClientCellFormat[] { DataValuesCellFormat, null, null, null, null };
            parcel.isTransposeData = TransposeData;
            parcel.designCellWarningText = themeMissingWarningText;
            parcel.benchmarkLines = BenchmarkLines;
            parcel.spcBenchmarkLines = SpcBenchmarkLines;
            parcel.isSpc = IsSpc;
            // Load actions are attached only when the widget sits in a report cell.
            var initialJSActions = !IsInReportCell() ? null : sessionInfo.Report.Cells.GetCellByWidgetId(Id).ActionItems.GetInitialJavascriptDataByUserAction(UserActionType.Load);
            parcel.OnLoadJavascriptActionData = initialJSActions;
            parcel.labelFont = LabelFont;
            parcel.dataMethod = (int)DataMethod;
            parcel.dataForSeriesInColumns = DataForSeriesInColumns;
            parcel.dataForPointsInCells = DataForPointsInCells;
            parcel.dataForLegacy = DataForLegacy;
            parcel.dataForScatterMultiSeries = DataForScatterMultiSeries;
            parcel.yAxes = YAxes;
            parcel.fusionAttributes = FusionAttributes;
            parcel.advancedFusionAttributes = AdvancedFusionAttributes;
            parcel.conditionalFormats = ConditionalFormats;
            parcel.kpiValueFormat = KPIValueFormat;
            parcel.errorText = ErrorText;
            parcel.viewRange = ViewRange;
            parcel.scrollPosition = ScrollPosition;
            return parcel;
        }

        /// <summary>
        /// With a linked report index, this returns a URL such as javascript:wrLnk(2,'k1',true);
        /// built from the index, the JavaScript-escaped entity keys and the condition flag. With a
        /// click action, the serialized actions and the point id are each URI-escaped, UTF-8
        /// encoded and Base64 encoded into a wrACExe call.
        /// </summary>
        string GetLinkText(ChartDataPoint chartDataPoint, string pointId)
        {
            //We can execute standard cell link actions or new fusioncharts link actions
            //For regular cell actions, we check the LinkedReportVariable to determine the report and condition
            //For fusionchart actions, we just need to serialize the actions and pass them to the clientside
            if (DataMethod == ChartDataMethod.PointsInCells)
            {
                return null;
            }
            if (LinkedReportExecuteIdx >= 0)
            {
                // Requires ReportCell and its LinkedReportVariable to be present whenever
                // LinkedReportExecuteIdx is set.
                return string.Format("javascript:wrLnk({0},'{1}',{2});", LinkedReportExecuteIdx, HttpUtility.JavaScriptStringEncode(chartDataPoint.Value.EntityKeys), (ReportCell.LinkedReportVariable.HasCondition).ToString().ToLower());
            }
            else if (ReportCell.ActionItems.HasClickAction)
            {
                var initialJavascriptData = ReportCell.ActionItems.GetInitialJavascriptDataByUserAction(UserActionType.Click);
                if (initialJavascriptData != null)
                {
                    string fusionLinkJsonString = Json.Serialize(initialJavascriptData);
                    string linkDataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.EscapeDataString(fusionLinkJsonString)));
                    string pointIdBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.EscapeDataString(pointId)));
                    // Base64 output contains no quote characters, so both values can sit inside
                    // the single-quoted arguments.
                    return string.Format("javascript:wrACExe('{0}','{1}')", linkDataBase64, pointIdBase64);
                }
                
            }
            return null;
        }

        void ReplaceBenchmarkLineParameterValues()
        {
            List<BenchmarkLine> nonEmptyPromptValues = new List<BenchmarkLine>(BenchmarkLines);
            foreach (var line in BenchmarkLines)
            {
                if (line.value[0] == '@' && line.value[line.value.Length - 1] == '@')
                {
                    string parameterId = line.value.Substring(1, line.value.Length - 2);
                    Parameter parameter = sessionInfo.GetParameter(parameterId);
                    if (parameter == null || parameter.IsHidden)
                    {
                        throw new WrUserMessage("ExecuteInvalidChartBenchmarkValueMsg", WrUserMessageType.Id, sessionInfo.PageInfo);
                    }
                    else
                    {
                        line.value = parameter.Value;
                        if (parameter.Prompt && parameter.Value == "")
                        {
                            nonEmptyPromptValues.Remove(line);
                        }
                        else
                        {
                            double value;
                            bool success = double.TryParse(line.value, out value);
                            if (!success)
                            {
                                throw new Exception("Parameter provided for chart benchmark line value must have a number value");
                            }
                        }
                    }
                }
            }
            BenchmarkLines = nonEmptyPromptValues.ToArray();
        }

        /// <summary>
        /// Themes "-1" and "-3", and any call from the scheduler service, count as present without
        /// a lookup. Otherwise the theme exists when ColorTheme returns colors for it.
        /// </summary>
        bool CurrentThemeExists()
        {
            return ThemeName == "-1" || ThemeName == "-3" || Common.PageInfo.IsSchedulerService || ColorTheme.GetColors(sessionInfo.PageInfo, ThemeName, ReportTheme.ReportThemeType.Chart) != null;
        }

        /// <summary>
        /// Uses the widget's own RenderColors for themes "-1" and "-3", for the Custom color type,
        /// or under the scheduler service. Otherwise it fetches the theme's colors.
        /// </summary>
        string[] GetWidgetParcelColors()
        {
            return ThemeName == "-1" || ThemeName == "-3" || ColorType == ChartColorType.Custom || Common.PageInfo.IsSchedulerService ? RenderColors : ColorTheme.GetColors(sessionInfo.PageInfo, ThemeName, ReportTheme.ReportThemeType.Chart);
        }
    }
}
