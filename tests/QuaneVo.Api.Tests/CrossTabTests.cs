using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using NPOI.SS.UserModel;
using QuaneVo.Api.Common;
using QuaneVo.Api.CrossTab;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The sample cross-tab report "Order Amounts by Customer and Month" (config/reports): the
    /// order amounts of the sample database summed per customer (rows, total at the bottom) and per
    /// month of the order date (columns, total on the right), customers joined left outer to their
    /// orders so that the customer without orders falls under the blank (null) month header. The
    /// sums are those of psql: select name, to_char(order_date, 'YYYY-MM'), sum(amount) ... group
    /// by rollup.
    /// </summary>
    public class CrossTabTests
    {
        private const string ReportName = "Order Amounts by Customer and Month";

        private static Report Load(out PageInfo pageInfo)
        {
            pageInfo = TestConfig.Load();
            return (Report)pageInfo.ReportObjectFactory.LoadFromRepository(ReportName, null);
        }

        private static string Run(PageInfo pageInfo, Report report, wrExportType exportType)
        {
            var execution = new ExecuteReport(pageInfo, report, exportType);
            Assert.Equal(wrExecuteReturnValue.Success, ExecutionManager.ExecuteSync(pageInfo, execution, false));
            return execution.DownloadFn;
        }

        private static string[] Csv(PageInfo pageInfo, Report report)
        {
            return File.ReadAllLines(Run(pageInfo, report, wrExportType.Csv));
        }

        [Fact]
        public void CellsAndTotalsAreTheDatabaseSumsInHtmlPdfAndExcel()
        {
            var report = Load(out var pageInfo);

            IWorkbook workbook;
            using (var stream = File.OpenRead(Run(pageInfo, report, wrExportType.Excel)))
            {
                workbook = WorkbookFactory.Create(stream);
            }
            var formatter = new DataFormatter();
            var rows = workbook.GetSheetAt(0).Cast<IRow>()
                .Select(r => string.Join("|", Enumerable.Range(0, 7).Select(i => r.GetCell(i) == null ? "" : formatter.FormatCellValue(r.GetCell(i)))))
                .ToArray();
            Assert.Equal(new[]
            {
                "Customer|Month||2024-01|2024-02|2024-03|Total",
                "Alder Foods|||$250.00|$75.50|$18.75|$344.25",
                "Birch Tools|||$1,200.00||$310.25|$1,510.25",
                "Cedar Books||||$42.00|$99.99|$141.99",
                "Dogwood Labs||$0.00||||$0.00",
                "Total||$0.00|$1,450.00|$117.50|$428.99|$1,996.49",
            }, rows);

            string html = File.ReadAllText(Run(pageInfo, report, wrExportType.Html));
            Assert.Matches("<span>Birch Tools</span>.*<span>\\$1,200.00</span>.*<span>\\$310.25</span>.*<span>\\$1,510.25</span>", html);
            Assert.Matches("<span>2024-03</span>.*<span>Total</span>.*<span>\\$428.99</span>.*<span>\\$1,996.49</span>", html);

            var reader = new PdfReader(Run(pageInfo, report, wrExportType.Pdf));
            string content = Encoding.GetEncoding(1252).GetString(reader.GetPageContent(1));
            reader.Close();
            string pdf = string.Join("|", Regex.Matches(content, @"\((.*?)\)Tj").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("Customer|Month|2024-01|2024-02|2024-03|Total|Alder Foods|$250.00|$75.50|$18.75|$344.25", pdf);
            Assert.EndsWith("Total|$0.00|$1,450.00|$117.50|$428.99|$1,996.49", pdf);
        }

        [Fact]
        public void HeadersSortByTheirTextOrByTheirTotal()
        {
            var report = Load(out var pageInfo);
            ReportCrossTab crossTab = report.CrossTabs[0];
            crossTab.RowHeaders[0].SortMethod = ReportCrossTabHeader.CrossTabSortMethod.TabularTotal;
            crossTab.RowHeaders[0].SortDirection = wrSortDirection.Descending;
            crossTab.ColumnHeaders[0].SortDirection = wrSortDirection.Descending;

            Assert.Equal(new[]
            {
                "\"Customer\",\"Month\",\"2024-03\",\"2024-02\",\"2024-01\",\"\",\"Total\"",
                "\"Birch Tools\",\"\",\"$310.25\",\"\",\"$1,200.00\",\"\",\"$1,510.25\"",
                "\"Alder Foods\",\"\",\"$18.75\",\"$75.50\",\"$250.00\",\"\",\"$344.25\"",
                "\"Cedar Books\",\"\",\"$99.99\",\"$42.00\",\"\",\"\",\"$141.99\"",
                "\"Dogwood Labs\",\"\",\"\",\"\",\"\",\"$0.00\",\"$0.00\"",
                "\"Total\",\"\",\"$428.99\",\"$117.50\",\"$1,450.00\",\"$0.00\",\"$1,996.49\"",
            }, Csv(pageInfo, report));
        }

        [Fact]
        public void TotalsGoToTheTopAndLeftOrAreLeftOut()
        {
            var report = Load(out var pageInfo);
            ReportCrossTab crossTab = report.CrossTabs[0];
            crossTab.RowHeaders[0].TotalPlacement = ReportCrossTab.TotalPlacement.Top;
            crossTab.ColumnHeaders[0].TotalPlacement = ReportCrossTab.TotalPlacement.Left;
            string[] lines = Csv(pageInfo, report);
            Assert.Equal("\"Customer\",\"Month\",\"Total\",\"\",\"2024-01\",\"2024-02\",\"2024-03\"", lines[0]);
            Assert.Equal("\"Total\",\"\",\"$1,996.49\",\"$0.00\",\"$1,450.00\",\"$117.50\",\"$428.99\"", lines[1]);
            Assert.Equal("\"Birch Tools\",\"\",\"$1,510.25\",\"\",\"$1,200.00\",\"\",\"$310.25\"", lines[3]);

            crossTab.RowHeaders[0].TotalPlacement = ReportCrossTab.TotalPlacement.None;
            crossTab.ColumnHeaders[0].TotalPlacement = ReportCrossTab.TotalPlacement.None;
            lines = Csv(pageInfo, report);
            Assert.Equal("\"Customer\",\"Month\",\"\",\"2024-01\",\"2024-02\",\"2024-03\"", lines[0]);
            Assert.Equal("\"Dogwood Labs\",\"\",\"$0.00\",\"\",\"\",\"\"", lines.Last());
        }

        [Fact]
        public void RowHeadersAloneListEachCustomersAmounts()
        {
            var report = Load(out var pageInfo);
            report.CrossTabs[0].ColumnHeaders.Clear();
            string[] lines = Csv(pageInfo, report);
            Assert.Equal(new[] { "\"Alder Foods\"", "\"Birch Tools\"", "\"Cedar Books\"", "\"Dogwood Labs\"", "\"Total\"" }, lines.Select(l => l.Split(',')[0]));
            Assert.Equal("\"Alder Foods\",\"$250.00\",\"$75.50\",\"$18.75\"", lines[0]);
        }

        [Fact]
        public void PreviewTotalsItsSampleCellsAndBuildLaysOutTheDesignGrid()
        {
            var report = Load(out var pageInfo);
            ExecuteCellCollection preview = new CrossTabPreview(pageInfo).Preview(report.CrossTabs[0]);
            Func<int, int, string> text = (r, c) => preview.GetCell(r, c).Text;
            Func<int, int, decimal> amount = (r, c) => decimal.Parse(text(r, c), NumberStyles.Currency, CultureInfo.GetCultureInfo("en-US"));
            Assert.Equal(new[] { "Customer", "Month", "Month 1", "Month 2", "Total" }, Enumerable.Range(0, 5).Select(c => text(0, c)));
            Assert.Equal(new[] { "Customer 1", "Customer 2", "Total" }, Enumerable.Range(1, 3).Select(r => text(r, 0)));
            for (int r = 1; r <= 3; r++)
            {
                Assert.Equal(amount(r, 2) + amount(r, 3), amount(r, 4));
            }
            for (int c = 2; c <= 4; c++)
            {
                Assert.Equal(amount(1, c) + amount(2, c), amount(3, c));
            }

            report = Load(out pageInfo);
            ReportCrossTab crossTab = report.CrossTabs[0];
            ExecuteCellCollection grid = new CrossTabBuild(pageInfo).Build(crossTab);
            Assert.Equal(3, grid.RowCnt);
            Assert.Equal(new[] { "Customer", "Month", crossTab.ColumnHeaders[0].SourceCell.Text, "Total", "Customers.Name", "", "Orders.Amount", "Orders.Amount", "Total", "", "Orders.Amount", "Orders.Amount" },
                Enumerable.Range(0, 12).Select(i => grid.GetCell(i / 4, i % 4).Text));
            Assert.Equal(2, grid.GetCell(1, 0).ColSpan);
            // The definition now points at the grid's cells, where the designer edits them.
            Assert.Same(grid.GetCell(1, 0), crossTab.RowHeaders[0].SourceCell);
            Assert.Same(grid.GetCell(1, 2), crossTab.Tabulations[0].SourceCell);
        }
    }
}
