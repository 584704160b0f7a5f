using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// Widgets in the cells of the sample report "Orders by Customer" (orders over 40 grouped by
    /// customer). Each widget is made from its client parcel (WidgetFactory.LoadFromWidgetParcel), put
    /// in a cell, saved with the report and loaded back (SaveToDataRow, LoadFromDataRow), then fed
    /// by the execution from the report's cells.
    /// </summary>
    public class WidgetTests
    {
        private const int NameCell = 1334835065;    // group header: customers.name
        private const int GroupSumCell = 1088924854; // group footer: aggsum(orders.amount)
        private const int TotalCountCell = 1108958357; // report footer: aggcount(orders.order_id)
        private const int TotalSumCell = 637063172;  // report footer: aggsum(orders.amount)
        private const int TotalTaxCell = 2130402914; // report footer: aggsum(orders.amount * 1.2)
        private const int DetailNameCell = 1328320559; // detail: customers.name
        private const int DetailAmountCell = 1680707525; // detail: orders.amount

        /// <summary>A widget made from its client parcel (the data as a JSON string, as the browser sends it).</summary>
        private static Widget NewWidget(PageInfo pageInfo, int id, string name, int[] cellIds, object data)
        {
            string json = JsonConvert.SerializeObject(new { id, height = 200, width = 300, fitToCell = false, name, dataCellIds = cellIds, data = JsonConvert.SerializeObject(data) });
            WidgetParcel parcel = Widget.LoadWidgetParcelFromJson(pageInfo, json);
            return WidgetFactory.LoadFromWidgetParcel(new SessionInfo(pageInfo), name, parcel);
        }

        /// <summary>
        /// The report with the widgets in its empty report-footer cells (columns 0 and 2), saved under a
        /// new name and loaded back.
        /// </summary>
        private static Report WithWidgets(PageInfo pageInfo, Report report, params Widget[] widgets)
        {
            for (int i = 0; i < widgets.Length; i++)
            {
                report.Widgets.Add(widgets[i]);
                report.Cells.Add(new Cell(pageInfo, 4, 2 * i) { WidgetId = widgets[i].Id, Type = CellType.Widget });
            }
            report.Name = "With " + widgets[0].Name;
            pageInfo.ReportObjectFactory.SaveToRepository(report);
            return (Report)pageInfo.ReportObjectFactory.LoadFromRepository(report.Name, null);
        }

        private static Report Sample(PageInfo pageInfo) => (Report)pageInfo.ReportObjectFactory.LoadFromRepository("Orders by Customer", null);

        private static ExecuteReport Run(PageInfo pageInfo, Report report, wrExportType exportType)
        {
            var execution = new ExecuteReport(pageInfo, report, exportType);
            wrExecuteReturnValue result = ExecutionManager.ExecuteSync(pageInfo, execution, false);
            Assert.True(result == wrExecuteReturnValue.Success, result + ": " + execution.Exception);
            return execution;
        }

        /// <summary>The parcels the HTML export puts in the widgets' cells, in cell order.</summary>
        private static JObject[] HtmlParcels(PageInfo pageInfo, ExecuteReport execution)
        {
            string html = Export.HtmlExporter.GetHtml(pageInfo, execution, null, 1);
            return Regex.Matches(html, "data-widgetdata=\"([^\"]*)\"").Cast<Match>()
                .Select(m => JObject.Parse(HttpUtility.HtmlDecode(m.Groups[1].Value))).ToArray();
        }

        private static object Chart(object dataForSeriesInColumns) => new
        {
            chartType = "column", colorType = "Default", legendLocation = "No", pointLabelsDisplayType = "None", themeName = "-2",
            dataSortType = "None", dataSortDirection = "Ascending", cellFormats = new object[5], dataMethod = 0,
            conditionalFormats = new object[0], benchmarkLines = new object[0], spcBenchmarkLines = new object[0], dataForSeriesInColumns,
        };

        [Fact]
        public void ChartParcelHoldsTheGroupedSumsAndNonUniformDataItsMessage()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = WithWidgets(pageInfo, Sample(pageInfo),
                NewWidget(pageInfo, 7001, "Chart", new[] { NameCell, GroupSumCell, -1, -1, -1 },
                    Chart(new { dataLabelsCellId = NameCell, seriesInfos = new[] { new { dataValuesCellId = GroupSumCell, seriesName = "Amount" } } })),
                // A name per customer against an amount per order: not uniform.
                NewWidget(pageInfo, 7002, "Chart", new[] { NameCell, DetailAmountCell, -1, -1, -1 },
                    Chart(new { dataLabelsCellId = NameCell, seriesInfos = new[] { new { dataValuesCellId = DetailAmountCell, seriesName = "Amount" } } })));

            ExecuteReport execution = Run(pageInfo, report, wrExportType.Html);

            JObject parcel = HtmlParcels(pageInfo, execution).Single();
            Assert.Equal("Chart", (string)parcel["name"]);
            var series = parcel["data"]["data"].Single();
            Assert.Equal("Amount", (string)series["name"]);
            Assert.Equal(new[] { "Alder Foods", "Birch Tools", "Cedar Books" }, series["points"].Select(p => (string)p["label"]));
            Assert.Equal(new[] { 325.5, 1510.25, 141.99 }, series["points"].Select(p => (double)p["value"]));
            Assert.Contains(">Chart error: its data cells do not give the same number of values.<", Export.HtmlExporter.GetHtml(pageInfo, execution, null, 1));
        }

        [Fact]
        public void GaugeRangeIsStaticOrTakenFromCells()
        {
            PageInfo pageInfo = TestConfig.Load();
            object Gauge(string rangeType) => new
            {
                Type = "Angular", DataRangeType = rangeType, DataRangeMin = 0, DataRangeMax = 5000, ColorBy = "StaticValue",
                ColorBoundaries = new[] { new { HexColor = "#e5d08f", Boundary = 2000 }, new { HexColor = "#e85d61", Boundary = 1000 }, new { HexColor = "#00d995", Boundary = 5000 } },
            };
            Report report = WithWidgets(pageInfo, Sample(pageInfo),
                NewWidget(pageInfo, 7001, "Gauge", new[] { TotalSumCell, -1, -1 }, Gauge("StaticValue")),
                NewWidget(pageInfo, 7002, "Gauge", new[] { TotalSumCell, TotalCountCell, TotalTaxCell }, Gauge("CellValue")));

            JObject[] parcels = HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html));

            var staticRange = parcels[0]["data"]["ExecutionData"];
            Assert.Equal(new[] { 1977.74, 0, 5000 }, new[] { (double)staticRange["Value"], (double)staticRange["DataRangeMin"], (double)staticRange["DataRangeMax"] });
            var cellRange = parcels[1]["data"]["ExecutionData"];
            Assert.Equal(new[] { 1977.74, 6, 2373.29 }, new[] { (double)cellRange["Value"], (double)cellRange["DataRangeMin"], Math.Round((double)cellRange["DataRangeMax"], 2) });
            // The boundaries come sorted, the last one (the top of the range) kept last.
            Assert.Equal(new[] { 1000.0, 2000, 5000 }, cellRange["ColorBoundaries"].Select(b => (double)b["Boundary"]));
        }

        [Fact]
        public void GaugeBoundariesSavedUnderACommaDecimalCultureKeepTheirFractions()
        {
            PageInfo pageInfo = TestConfig.Load();
            CultureInfo culture = CultureInfo.CurrentCulture;
            Report report;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                report = WithWidgets(pageInfo, Sample(pageInfo), NewWidget(pageInfo, 7001, "Gauge", new[] { TotalSumCell, -1, -1 }, new
                {
                    Type = "Angular", DataRangeType = "StaticValue", DataRangeMin = 0, DataRangeMax = 5000, ColorBy = "StaticValue",
                    ColorBoundaries = new[] { new { HexColor = "#e85d61", Boundary = 1000.5 }, new { HexColor = "#00d995", Boundary = 5000.0 } },
                }));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var range = HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html)).Single()["data"]["ExecutionData"];
            Assert.Equal(new[] { 1000.5, 5000 }, range["ColorBoundaries"].Select(b => (double)b["Boundary"]));
        }

        [Fact]
        public void MapWithOnlyItsSecondValueCellTakesThatValue()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = WithWidgets(pageInfo, Sample(pageInfo), NewWidget(pageInfo, 7001, "Map", new[] { -1, -1, DetailNameCell, -1, DetailAmountCell }, new
            {
                initialView = "world", themeName = "-2", showLegend = true, dataLabels = new[] { "", "Amount" }, aggTypes = new[] { "Sum", "Sum" },
                decimalPlaces = new[] { 2, 2 }, displayFormats = new[] { "", "" }, lastTierFormat = "Markers", colors = new[] { "#ffffff", "#000000" },
            }));

            // Each order's amount is the single value of its point.
            var points = HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html)).Single()["data"]["data"];
            Assert.Equal(new[] { "75.50", "250.00", "310.25", "1200.00", "99.99", "42.00" }, points.Select(p => (string)p["dataValues"].Single()));

            // So does a GoogleMap whose first metric cell is unset.
            report = WithWidgets(pageInfo, Sample(pageInfo), NewWidget(pageInfo, 7002, "GoogleMap", new[] { DetailNameCell, -1, DetailAmountCell }, new
            {
                locationCellCount = 1, regionTypes = new[] { "city" }, dataLabels = new[] { "", "Amount" }, aggTypes = new[] { "Sum", "Sum" },
                appearanceCtrl = "theme", drillDownLevels = new[] { "Marker" }, themeColors = new[] { "#ffffff", "#000000" },
                piecewiseColors = new string[0], piecewiseBoundaries = new int[0], decPlaces = new[] { 2, 2 }, decSymbol = new[] { ".", "." }, useSep = new[] { false, false },
                sepSymbol = new[] { ",", "," }, useCurrency = new[] { false, false }, currencySymbol = new[] { "$", "$" }, usePercent = new[] { false, false },
            }));
            points = HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html)).Single()["data"]["data"];
            Assert.Equal(new[] { "75.50", "250.00", "310.25", "1200.00", "99.99", "42.00" }, points.Select(p => (string)p["Values"].Single()));
        }

        [Fact]
        public void MapColoursLocationsByTheirAggregateAndGeocodesThroughTheReplacement()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            Report report = Sample(pageInfo);
            // The customer's city beside each order.
            Cell name = report.Cells.GetCellById(DetailNameCell);
            report.Columns.Add(new Column(pageInfo));
            var city = new Cell(pageInfo, 2, 5) { Text = name.Text.Substring(0, name.Text.LastIndexOf('.') + 1) + "City", DataFlag = true };
            report.Cells.Add(city);
            report = WithWidgets(pageInfo, report, NewWidget(pageInfo, 7001, "GoogleMap", new[] { city.Id, DetailAmountCell }, new
            {
                locationCellCount = 1, regionTypes = new[] { "city" }, dataLabels = new[] { "Amount" }, aggTypes = new[] { "Sum" },
                showDropPins = true, conditionalFormats = new[] { new { formula = "=@metric_value_1@ > 300", color = "#ff0000" } },
                appearanceCtrl = "theme", drillDownLevels = new[] { "Marker" }, themeColors = new[] { "#ffffff", "#000000" },
                piecewiseColors = new string[0], piecewiseBoundaries = new int[0],
                decPlaces = new[] { 2 }, decSymbol = new[] { "." }, useSep = new[] { false }, sepSymbol = new[] { "," },
                useCurrency = new[] { false }, currencySymbol = new[] { "$" }, usePercent = new[] { false },
            }));

            // In the browser's parcel each order stands at its customer's city, coloured by the
            // city's sum: Lyon 325.50 and Leeds 1,510.25 pass 300, Graz 141.99 does not.
            var points = HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html)).Single()["data"]["data"];
            Assert.Equal(new[] { "Lyon:#ff0000", "Lyon:#ff0000", "Leeds:#ff0000", "Leeds:#ff0000", "Graz:", "Graz:" },
                points.Select(p => (string)p["LocationName"] + ":" + (string)p["ConditionalColor"]));

            // Drawn on the server (PDF, here by the renderer stand-in), the cities are first geocoded
            // through the replacement of Google's service, and the answers kept in the map cache.
            using (StartGeocoder())
            {
                WithRasterizer(false, () => Run(pageInfo, report, wrExportType.Pdf));
            }
            using (var db = new SQLiteConnection("Data Source=" + Path.Combine(app, "MapCache", "MapLocationDataBase.sqlite")))
            using (var cmd = new SQLiteCommand("select name, lat, lng, country from mapLocations order by name", db))
            {
                db.Open();
                var cached = new List<string>();
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        cached.Add(string.Join("|", r[0], r[1], r[2], r[3]));
                    }
                }
                Assert.Equal(new[] { "Graz|47.0707|15.4395|Austria", "Leeds|53.8008|-1.5491|United Kingdom", "Lyon|45.7640|4.8357|France" }, cached);
            }
        }

        /// <summary>
        /// The geocoding replacement (stubs/Geocoder) on the port of the tests' googleMapGeocodeUrl
        /// setting, started unless something listens there already; disposing stops what was started.
        /// </summary>
        internal static IDisposable StartGeocoder()
        {
            int port = new Uri(SystemConfiguration.GoogleMapGeocodeUrl).Port;
            if (Listening(port))
            {
                return new Process();
            }
            string dll = Path.Combine(TestConfig.RepoRoot, "stubs", "Geocoder", "bin", "Debug", "net10.0", "Geocoder.dll");
            Process process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port) { UseShellExecute = false });
            for (int i = 0; i < 100 && !Listening(port); i++)
            {
                Thread.Sleep(100);
            }
            return new Stopper(process);
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private sealed class Stopper : IDisposable
        {
            private readonly Process process;

            public Stopper(Process process)
            {
                this.process = process;
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        [Fact]
        public void PdfHoldsTheChartDrawnByWkHtmlToImage()
        {
            string app = TestConfig.NewAppFolder();
            // Debian's wkhtmltoimage (package wkhtmltopdf) where the code looks for it.
            Directory.CreateDirectory(Path.Combine(app, "bin", "wkhtmltoimage"));
            File.Copy("/usr/bin/wkhtmltoimage", Path.Combine(app, "bin", "wkhtmltoimage", "wkhtmltoimage.exe"));
            PageInfo pageInfo = TestConfig.Load(app);
            Report report = WithWidgets(pageInfo, Sample(pageInfo), NewWidget(pageInfo, 7001, "Chart", new[] { NameCell, GroupSumCell, -1, -1, -1 },
                Chart(new { dataLabelsCellId = NameCell, seriesInfos = new[] { new { dataValuesCellId = GroupSumCell, seriesName = "Amount" } } })));

            string fn = WithRasterizer(true, () => Run(pageInfo, report, wrExportType.Pdf)).DownloadFn;

            // The report footer's page holds the widget's picture (with its alpha mask), drawn on.
            var reader = new PdfReader(fn);
            PdfDictionary xobjects = reader.GetPageN(reader.NumberOfPages).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
            PrStream picture = xobjects.Keys.Select(k => PdfReader.GetPdfObject(xobjects.Get(k))).OfType<PrStream>()
                .Single(x => PdfName.Image.Equals(x.Get(PdfName.Subtype)) && x.Get(PdfName.Smask) != null);
            Assert.Equal(200, picture.GetAsNumber(PdfName.Height).IntValue);
            Assert.Contains(PdfReader.GetStreamBytes(picture), b => b < 128);
            reader.Close();
        }

        /// <summary>Runs the action with the rasterizer setting given (wkhtmltoimage or the renderer stand-in).</summary>
        private static T WithRasterizer<T>(bool useWkHtmlToImage, Func<T> action)
        {
            bool saved = SystemConfiguration.UseWkHtmlToImage;
            SystemConfiguration.UseWkHtmlToImage = useWkHtmlToImage;
            try
            {
                return action();
            }
            finally
            {
                SystemConfiguration.UseWkHtmlToImage = saved;
            }
        }
    }
}
