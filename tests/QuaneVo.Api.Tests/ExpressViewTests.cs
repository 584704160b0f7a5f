using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Theme;
using QuaneVo.Api.Visualization;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The sample ExpressView "Amounts by Customer" (config/reports, saved through
    /// SaveToRepository) groups the orders on the customer, counts the orders and sums the amount
    /// per customer and for the report, and charts the sums. Also natural-language searches over
    /// the entities' columns. The expected values are psql's over the sample database:
    /// Alder Foods 3 orders 344.25, Birch Tools 2 1510.25, Cedar Books 2 141.99, all 7 1996.49.
    /// </summary>
    public class ExpressViewTests
    {
        private static ExpressView.ExpressView Load(PageInfo pageInfo, bool validate = false, string name = "Amounts by Customer")
        {
            return (ExpressView.ExpressView)pageInfo.ReportObjectFactory.LoadFromRepository(name, validate);
        }

        /// <summary>Converts the view as the scheduler and exports do, and runs it.</summary>
        private static ExecuteReport Run(PageInfo pageInfo, ExpressView.ExpressView view, wrExportType exportType)
        {
            view.ExecExportType = exportType;
            Report report = ExpressViewConverter.ConvertForScheduler(pageInfo, view);
            return Run(pageInfo, report, exportType);
        }

        private static ExecuteReport Run(PageInfo pageInfo, Report report, wrExportType exportType)
        {
            var execution = new ExecuteReport(pageInfo, report, exportType);
            Assert.Equal(wrExecuteReturnValue.Success, ExecutionManager.ExecuteSync(pageInfo, execution, false));
            return execution;
        }

        /// <summary>The page text of an HTML run, tags dropped, cells separated by "|".</summary>
        private static string HtmlText(PageInfo pageInfo, ExecuteReport execution)
        {
            string html = HtmlExporter.GetHtml(pageInfo, execution, null, 1);
            return string.Join("|", Regex.Matches(html, @"<span[^>]*>([^<&]+)</span>").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        /// <summary>The data of each widget on the first HTML page, as the browser receives it.</summary>
        private static JObject[] HtmlParcels(PageInfo pageInfo, ExecuteReport execution)
        {
            string html = HtmlExporter.GetHtml(pageInfo, execution, null, 1);
            return Regex.Matches(html, "data-widgetdata=\"([^\"]*)\"").Cast<Match>()
                .Select(m => JObject.Parse(HttpUtility.HtmlDecode(m.Groups[1].Value))).ToArray();
        }

        private static string[] ChartPoints(JObject parcel)
        {
            return parcel["data"]["data"].SelectMany(s => s["points"]).Select(p => (string)p["label"] + "=" + (double)p["value"]).ToArray();
        }

        [Fact]
        public void SampleExpressViewConvertsAndRunsWithItsGroupsTotalsChartAndTheme()
        {
            PageInfo pageInfo = TestConfig.Load();
            // A theme saved and read back as the designer applies it to the group header.
            var themed = new ExpressViewReportFormatting();
            themed.GroupHeaderFormats.Add(new ExpressViewSectionFormatting { FontColor = "#1f4e79" });
            ExpressViewTheme.Save(pageInfo, themed, "Blue");
            var theme = (ExpressViewTheme)ReportTheme.GetTheme(pageInfo, ReportTheme.ReportThemeType.ExpressView, "Blue");
            ExpressView.ExpressView view = Load(pageInfo);
            view.Formatting.GroupHeaderFormats[0] = theme.ReportFormat.GroupHeaderFormats[0];

            ExecuteReport html = Run(pageInfo, view, wrExportType.Html);
            Assert.Equal("Amounts by Customer|Alder Foods|Order Id|Order Date|Amount|101|01/15/2024|$250.00|102|02/03/2024|$75.50|107|03/20/2024|$18.75"
                + "|Count:|3|Sum:|$344.25|Birch Tools|Order Id|Order Date|Amount|103|01/22/2024|$1,200.00|104|03/08/2024|$310.25|Count:|2|Sum:|$1,510.25"
                + "|Cedar Books|Order Id|Order Date|Amount|105|02/14/2024|$42.00|106|03/01/2024|$99.99|Count:|2|Sum:|$141.99"
                + "|Report Totals|Count:|7|Sum:|$1,996.49", HtmlText(pageInfo, html));
            JObject chart = HtmlParcels(pageInfo, html).Single();
            Assert.Equal("column", (string)chart["data"]["chartType"]);
            Assert.Equal(new[] { "Alder Foods=344.25", "Birch Tools=1510.25", "Cedar Books=141.99" }, ChartPoints(chart));
            Assert.Contains("color:#1F4E79", HtmlExporter.GetHtml(pageInfo, html, null, 1));

            // Excel gets the groups flattened into a first column, without the chart.
            ExecuteReport excel = Run(pageInfo, Load(pageInfo), wrExportType.Excel);
            IWorkbook workbook;
            using (var stream = File.OpenRead(excel.DownloadFn))
            {
                workbook = WorkbookFactory.Create(stream);
            }
            var formatter = new DataFormatter();
            var rows = workbook.GetSheetAt(0).Cast<IRow>()
                .Select(r => string.Join("|", Enumerable.Range(0, 4).Select(i => r.GetCell(i) == null ? "" : formatter.FormatCellValue(r.GetCell(i)))))
                .ToList();
            Assert.Contains("Name|Order Id|Order Date|Amount", rows);
            Assert.Contains("Birch Tools|103|01-22-2024|$1,200.00", rows);
            Assert.Equal(7, rows.Count(r => Regex.IsMatch(r, @"^\w+ \w+\|10\d\|")));
        }

        [Fact]
        public void GroupedSummaryWithoutDetailRowsShowsOnlyTheGroupAndReportTotals()
        {
            PageInfo pageInfo = TestConfig.Load();
            ExpressView.ExpressView view = Load(pageInfo);
            view.IncludeDetailRows = false;
            view.Chart.ShowChart = false;

            ExecuteReport pdf = Run(pageInfo, view, wrExportType.Pdf);
            var reader = new PdfReader(pdf.DownloadFn);
            string text = string.Join("|", Regex.Matches(Encoding.GetEncoding(1252).GetString(reader.GetPageContent(1)), @"\((.*?)\)Tj")
                .Cast<Match>().Select(m => m.Groups[1].Value));
            reader.Close();
            // The page header (the view's name) is drawn after the page's rows.
            Assert.Equal("Alder Foods|Order Id|Order Date|Amount|Count:|3|Sum:|$344.25|Birch Tools|Order Id|Order Date|Amount|Count:|2|Sum:|$1,510.25"
                + "|Cedar Books|Order Id|Order Date|Amount|Count:|2|Sum:|$141.99|Report Totals|Count:|7|Sum:|$1,996.49|Amounts by Customer", text);
        }

        [Fact]
        public void AColumnThatNoLongerExistsIsDroppedWithTheValidationMessage()
        {
            string app = TestConfig.NewAppFolder();
            // A copy under another name: the report XML cache keeps what was loaded under a name.
            string fn = Path.Combine(app, "reports", "Amounts by Customer.wrq.wr");
            File.WriteAllText(Path.Combine(app, "reports", "Old Amounts.wrq.wr"), File.ReadAllText(fn).Replace("<ColumnText>orders.amount</ColumnText>", "<ColumnText>orders.discount</ColumnText>")
                .Replace("<ShowChart>true</ShowChart>", "<ShowChart>false</ShowChart>"));
            PageInfo pageInfo = TestConfig.Load(app);

            ExpressView.ExpressView view = Load(pageInfo, true, "Old Amounts");
            Assert.Equal("The column on the data field 'orders.discount' was removed because the field no longer exists.",
                view.ValidationErrors.Single().GetErrorHtml(pageInfo));
            Assert.Equal(new[] { "orders.order_id", "orders.order_date" }, view.Columns.Select(c => c.ColumnText));
            Assert.StartsWith("Old Amounts|Alder Foods|Order Id|Order Date|101|01/15/2024|102|02/03/2024|107|03/20/2024|Count:|3|", HtmlText(pageInfo, Run(pageInfo, view, wrExportType.Html)));
        }

        [Fact]
        public void SearchSuggestsAChartOverTheNamedColumnsThatExecutes()
        {
            PageInfo pageInfo = TestConfig.Load();
            SuggestionCollection suggestions = Keyword.Suggest(pageInfo, "amount, Customers.Name", null);

            Suggestion suggestion = suggestions.Single();
            Assert.Equal(Widgets.BuiltInWidgetType.Chart, suggestion.WidgetType);
            Assert.Equal(new[] { "=aggsum({Orders.Amount})", "Customers.Name" }, suggestion.Columns.Select(c => c.CellText));
            Assert.True(suggestion.Columns[1].GroupBy);

            pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            Report report = Suggestion.CreateReport(pageInfo, Suggestion.InferBestSuggestion(pageInfo, suggestion), false);
            JObject chart = HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html)).Single();
            Assert.Equal("bar3d", (string)chart["data"]["chartType"]);
            Assert.Equal(new[] { "Alder Foods=344.25", "Birch Tools=1510.25", "Cedar Books=141.99" }, ChartPoints(chart));
        }

        [Fact]
        public void SuggestionsFollowTheEntitiesWhoseColumnsMatchAndTheKeywords()
        {
            PageInfo pageInfo = TestConfig.Load();
            // "order id" names a column of Orders and of Order Lines: one suggestion each, in the
            // order of the entities; "count" makes it a distinct count and "name" is grouped.
            SuggestionCollection suggestions = Keyword.Suggest(pageInfo, "count order id and name", null);
            Assert.Equal(new[] { "=aggdistinctcount({Orders.Order Id})|Customers.Name", "=aggdistinctcount({Order Lines.Order Id})|Customers.Name" },
                suggestions.Select(s => string.Join("|", s.Columns.Select(c => c.CellText))));
            Assert.All(suggestions, s => Assert.Equal(Widgets.BuiltInWidgetType.Chart, s.WidgetType));

            // A chart keyword picks the chart type; a single column or more than three make a table.
            Assert.Equal("pie", (string)JObject.FromObject(Keyword.Suggest(pageInfo, "pie amount and city", null).Single().WidgetParcel.data)["chartType"]);
            Assert.Equal(Widgets.BuiltInWidgetType.TabularReport, Keyword.Suggest(pageInfo, "amount by customer", null).Single().WidgetType);
            Assert.Null(Keyword.Suggest(pageInfo, " ", null));
        }

        [Fact]
        public void APhraseThatNamesNoColumnIsSearchedAsItsCompletion()
        {
            PageInfo pageInfo = TestConfig.Load();
            SuggestionCollection suggestions, none;
            // The completion service of the tests' setting is the stand-in (stubs/Geocoder): it
            // completes "custmer nme" to "customer name" and "zebra stripes" to nothing.
            using (WidgetTests.StartGeocoder())
            {
                suggestions = Keyword.Suggest(pageInfo, "amount, custmer nme", null);
                none = Keyword.Suggest(pageInfo, "amount, zebra stripes", null);
            }
            Assert.Null(none);
            Suggestion suggestion = suggestions.Single();
            Assert.Equal(new[] { "=aggsum({Orders.Amount})", "Customers.Name" }, suggestion.Columns.Select(c => c.CellText));

            pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            Report report = Suggestion.CreateReport(pageInfo, Suggestion.InferBestSuggestion(pageInfo, suggestion), false);
            Assert.Equal(new[] { "Alder Foods=344.25", "Birch Tools=1510.25", "Cedar Books=141.99" }, ChartPoints(HtmlParcels(pageInfo, Run(pageInfo, report, wrExportType.Html)).Single()));
        }
    }
}
