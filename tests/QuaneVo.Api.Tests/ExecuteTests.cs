using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The sample standard report "Orders by Customer" (config/reports) executed as a host runs it,
    /// to each format, the download file read back. The report groups the orders of the sample
    /// database on the customer, keeps those over 40, sorts them by name and latest date first, and
    /// totals the amount and a formula column (amount * 1.2) per customer and for the report.
    /// </summary>
    public class ExecuteTests
    {
        private const string ReportName = "Orders by Customer";

        private static Report Load(out PageInfo pageInfo)
        {
            pageInfo = TestConfig.Load();
            return (Report)pageInfo.ReportObjectFactory.LoadFromRepository(ReportName, null);
        }

        private static ExecuteReport Run(PageInfo pageInfo, Report report, wrExportType exportType, wrExecuteReturnValue expected = wrExecuteReturnValue.Success)
        {
            var execution = new ExecuteReport(pageInfo, report, exportType);
            Assert.Equal(expected, ExecutionManager.ExecuteSync(pageInfo, execution, false));
            return execution;
        }

        /// <summary>The texts a PDF page shows, read with iTextSharp's reader.</summary>
        private static string PdfText(string fn)
        {
            var reader = new PdfReader(fn);
            var sb = new StringBuilder();
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                string content = Encoding.GetEncoding(1252).GetString(reader.GetPageContent(page));
                foreach (Match m in Regex.Matches(content, @"\((.*?)\)Tj"))
                {
                    sb.Append(m.Groups[1].Value).Append('|');
                }
            }
            reader.Close();
            return sb.ToString();
        }

        [Fact]
        public void CsvHoldsTheGroupedSortedFilteredRowsAndTheirTotals()
        {
            var report = Load(out var pageInfo);
            var execution = Run(pageInfo, report, wrExportType.Csv);

            string[] lines = File.ReadAllLines(execution.DownloadFn);
            Assert.Equal(new[]
            {
                "\"Customer\",\"Order\",\"Order Date\",\"Amount\",\"With Tax\"",
                "\"Alder Foods\",\"\",\"\",\"\",\"\"",
                "\"Alder Foods\",\"102\",\"2024-02-03\",\"$75.50\",\"$90.60\"",
                "\"Alder Foods\",\"101\",\"2024-01-15\",\"$250.00\",\"$300.00\"",
                "\"\",\"2\",\"\",\"$325.50\",\"$390.60\"",
                "\"Birch Tools\",\"\",\"\",\"\",\"\"",
                "\"Birch Tools\",\"104\",\"2024-03-08\",\"$310.25\",\"$372.30\"",
                "\"Birch Tools\",\"103\",\"2024-01-22\",\"$1,200.00\",\"$1,440.00\"",
                "\"\",\"2\",\"\",\"$1,510.25\",\"$1,812.30\"",
                "\"Cedar Books\",\"\",\"\",\"\",\"\"",
                "\"Cedar Books\",\"106\",\"2024-03-01\",\"$99.99\",\"$119.99\"",
                "\"Cedar Books\",\"105\",\"2024-02-14\",\"$42.00\",\"$50.40\"",
                "\"\",\"2\",\"\",\"$141.99\",\"$170.39\"",
                "\"\",\"6\",\"\",\"$1,977.74\",\"$2,373.29\"",
            }, lines);
        }

        [Fact]
        public void SuppressedCustomerShowsOnItsFirstOrderOnlyWhateverTheSortsBetweenItsOwn()
        {
            var report = Load(out var pageInfo);
            // Sorted by name, then the orders' date, then city; the customer's repeated values
            // are left out, so its name shows on its first order only.
            string name = report.Sorts[0].SortText;
            report.Sorts.Add(new Sort(pageInfo, name.Substring(0, name.IndexOf('.') + 1) + "City"));
            report.Entities.GetEntity(name, false, true).GroupByFlag = true;
            var execution = Run(pageInfo, report, wrExportType.Csv);

            Assert.Equal(new[]
            {
                "\"Customer\",\"Order\",\"Order Date\",\"Amount\",\"With Tax\"",
                "\"Alder Foods\",\"\",\"\",\"\",\"\"",
                "\"Alder Foods\",\"102\",\"2024-02-03\",\"$75.50\",\"$90.60\"",
                "\"\",\"101\",\"2024-01-15\",\"$250.00\",\"$300.00\"",
                "\"\",\"2\",\"\",\"$325.50\",\"$390.60\"",
                "\"Birch Tools\",\"\",\"\",\"\",\"\"",
                "\"Birch Tools\",\"104\",\"2024-03-08\",\"$310.25\",\"$372.30\"",
                "\"\",\"103\",\"2024-01-22\",\"$1,200.00\",\"$1,440.00\"",
                "\"\",\"2\",\"\",\"$1,510.25\",\"$1,812.30\"",
                "\"Cedar Books\",\"\",\"\",\"\",\"\"",
                "\"Cedar Books\",\"106\",\"2024-03-01\",\"$99.99\",\"$119.99\"",
                "\"\",\"105\",\"2024-02-14\",\"$42.00\",\"$50.40\"",
                "\"\",\"2\",\"\",\"$141.99\",\"$170.39\"",
                "\"\",\"6\",\"\",\"$1,977.74\",\"$2,373.29\"",
            }, File.ReadAllLines(execution.DownloadFn));
        }

        [Fact]
        public void HtmlIsPagedPerGroupWithItsMetaFile()
        {
            var report = Load(out var pageInfo);
            // A page break before each customer's header row gives one page per customer.
            report.Rows.First(r => r.SectionType == "Header").PagebreakFlag = true;
            var execution = Run(pageInfo, report, wrExportType.Html);

            Assert.Equal(3, HtmlExporter.GetPageCount(execution));
            string page2 = HtmlExporter.GetHtml(pageInfo, execution, null, 2);
            Assert.Contains("<span>Birch Tools</span>", page2);
            Assert.Contains("<span>$1,510.25</span>", page2);
            Assert.DoesNotContain("Alder Foods", page2);
            string page3 = HtmlExporter.GetHtml(pageInfo, execution, null, 3);
            Assert.Contains("<span>$1,977.74</span>", page3);
            Assert.Contains("<span>Order Date</span>", page3);
            Assert.Null(HtmlExporter.GetHtml(pageInfo, execution, null, 4));

            var meta = JObject.Parse(HtmlExporter.GetMetaContent(pageInfo, execution));
            Assert.Contains("font-family:Arial;font-size:8pt", (string)meta["Style"]);
        }

        [Fact]
        public void JsonHoldsTheSectionsWholeAndInChunks()
        {
            var report = Load(out var pageInfo);
            var execution = Run(pageInfo, report, wrExportType.Json);

            var whole = JObject.Parse(JsonExporter.GetJson(pageInfo, execution));
            var sections = whole["Chunks"].SelectMany(c => c["Sections"]).ToList();
            var details = sections.Where(s => (string)s["Type"] == "Detail")
                .Select(s => (string)s["Rows"][0]["Cells"][1]["Text"]).ToArray();
            Assert.Equal(new[] { "102", "101", "104", "103", "106", "105" }, details);
            var footer = sections.Last(s => (string)s["Type"] == "ReportFooter");
            Assert.Equal("$1,977.74", (string)footer["Rows"][0]["Cells"][3]["Text"]);

            var chunk = JArray.Parse(JsonExporter.GetJson(pageInfo, execution, 1));
            Assert.Equal("Alder Foods", (string)chunk[0]["Sections"][0]["Rows"][0]["Cells"][0]["Text"]);
        }

        [Fact]
        public void PdfAndRtfShowTheHeaderRowsAndTotals()
        {
            var report = Load(out var pageInfo);
            string pdf = PdfText(Run(pageInfo, report, wrExportType.Pdf).DownloadFn);
            Assert.Contains("|Alder Foods|101|2024-01-15|$250.00|$300.00|", pdf);
            Assert.Contains("|2|$325.50|$390.60|", pdf);
            Assert.Contains("|6|$1,977.74|$2,373.29|", pdf);
            // The page header row is drawn on the (last) page too.
            Assert.Contains("Customer|Order|Order Date|Amount|With Tax|", pdf);

            string rtf = File.ReadAllText(Run(pageInfo, report, wrExportType.Rtf).DownloadFn);
            foreach (string value in new[] { "Order Date", "Cedar Books", "2024-03-01", "$119.99", "$1,977.74", "$2,373.29" })
            {
                Assert.Contains(value, rtf);
            }
        }

        [Theory]
        [InlineData(wrExcelExportTarget.v2013, ".xlsx")]
        [InlineData(wrExcelExportTarget.v2003, ".xls")]
        public void ExcelHoldsTheRows(wrExcelExportTarget target, string extension)
        {
            var report = Load(out var pageInfo);
            pageInfo.SetupData.General.ExcelExportTarget = target;
            var execution = Run(pageInfo, report, wrExportType.Excel);
            Assert.Equal(extension, Path.GetExtension(execution.DownloadFn));

            IWorkbook workbook;
            using (var stream = File.OpenRead(execution.DownloadFn))
            {
                workbook = WorkbookFactory.Create(stream);
            }
            var formatter = new DataFormatter();
            var rows = workbook.GetSheetAt(0).Cast<IRow>()
                .Select(r => string.Join("|", Enumerable.Range(0, 5).Select(i => r.GetCell(i) == null ? "" : formatter.FormatCellValue(r.GetCell(i)))))
                .ToList();
            Assert.Equal("Customer|Order|Order Date|Amount|With Tax", rows[0]);
            Assert.Contains("Birch Tools|104|2024-03-08|$310.25|$372.30", rows);
            Assert.Equal("|6||$1,977.74|$2,373.29", rows.Last());
        }

        [Fact]
        public void ExcelGroupsOnSeparateWorksheetsKeepTheirNamesWithin31Characters()
        {
            var report = Load(out var pageInfo);
            report.GroupsOnSeparateWorksheets = true;
            // Every group's name begins with the same 34 characters, so each is cut to the same 31.
            foreach (Row row in report.Rows.Cast<Row>().Where(r => r.GroupBreakName != null))
            {
                row.GroupBreakName = "=Concat(\"All orders placed by the customer \", {Customers.Name})";
            }
            IWorkbook workbook;
            using (var stream = File.OpenRead(Run(pageInfo, report, wrExportType.Excel).DownloadFn))
            {
                workbook = WorkbookFactory.Create(stream);
            }
            Assert.Equal(new[] { "Orders by Customer", "All orders placed by the custom", "All orders placed by the cu (2)", "All orders placed by the cu (3)" },
                Enumerable.Range(0, workbook.NumberOfSheets).Select(workbook.GetSheetName));
        }

        [Fact]
        public void EtlTextAndMetadataOnlyExport()
        {
            var report = Load(out var pageInfo);
            string[] etl = File.ReadAllLines(Run(pageInfo, report, wrExportType.Etl).DownloadFn);
            Assert.Equal("Customer|*{*}*|Order|*{*}*|Order Date|*{*}*|Amount|*{*}*|With Tax", etl[0]);
            Assert.Contains("Birch Tools|*{*}*|103|*{*}*|2024-01-22|*{*}*|1200.00|*{*}*|1440", etl);
            Assert.Equal("|*{*}*|6|*{*}*||*{*}*|1977.74|*{*}*|2373.288", etl.Last());

            var execution = Run(pageInfo, report, wrExportType.Empty);
            Assert.False(File.Exists(execution.DownloadFn));
            Assert.True(File.Exists(execution.DownloadFn + ".meta"));
        }

        [Fact]
        public void ReportShortcutsReturnTheOutput()
        {
            var report = Load(out var pageInfo);
            Assert.Contains("<span>$2,373.29</span>", report.GetExecuteHtml());
            // The shortcut runs at low priority and gives the caller's thread its priority back.
            Assert.Equal(System.Threading.ThreadPriority.Normal, System.Threading.Thread.CurrentThread.Priority);
            Assert.EndsWith("\"\",\"6\",\"\",\"$1,977.74\",\"$2,373.29\"", report.GetExecuteCsv().TrimEnd());
            var json = JToken.Parse(report.GetExecuteJson());
            Assert.Contains("Cedar Books", json.ToString());
            report.ExecExportType = wrExportType.Csv;
            Assert.Contains("\"Birch Tools\",\"103\"", Encoding.UTF8.GetString(report.GetExecuteData()));
        }

        [Fact]
        public void NoRowsGiveTheNoDataResultOrTheEmptyReport()
        {
            var report = Load(out var pageInfo);
            report.Filters[0].Value = "100000";
            var execution = Run(pageInfo, report, wrExportType.Html, wrExecuteReturnValue.NothingQualified);
            Assert.False(File.Exists(execution.DownloadFn));

            report.NoDataRenderType = Report.ReportNoDataRenderType.ShowReport;
            string[] lines = File.ReadAllLines(Run(pageInfo, report, wrExportType.Csv).DownloadFn);
            Assert.Equal("\"Customer\",\"Order\",\"Order Date\",\"Amount\",\"With Tax\"", lines[0]);
            Assert.DoesNotContain(lines, l => l.Contains("Alder Foods"));
        }

        [Fact]
        public void ADataSourceThatCannotConnectEndsInTheConnectionMessage()
        {
            var report = Load(out var pageInfo);
            pageInfo.SetupData.DataSources.GetItem(1).DataConnStr = "Host=127.0.0.1;Port=1;Database=quanevo;Username=quanevo;Password=quanevo";
            var execution = Run(pageInfo, report, wrExportType.Csv, wrExecuteReturnValue.ExceptionThrown);
            Assert.IsType<WrDbConnectException>(execution.Exception);
            Assert.StartsWith("DbConnect Exception", execution.Exception.Message);
            Assert.False(File.Exists(execution.DownloadFn));
        }

        [Fact]
        public void AReportOnMariaDbRunsTheSameWay()
        {
            // Sources.xml: "Product List" is the products table of the MariaDB sample (tools/setup-mariadb.sh).
            var pageInfo = TestConfig.Load(null, "Sources.xml");
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            report.Entities.Add(pageInfo.SetupData.Entities.GetEntity("Product List"));
            var builder = new ReportBuild.ExpressReportBuilder(pageInfo, report.Cells, report.Rows, report.Columns);
            builder.AddDataColumn(100, "Product", "Product List.Name", CellAggFunction.AggMethod.None);
            builder.AddDataColumn(100, "Price", "Product List.Price", CellAggFunction.AggMethod.Sum);
            builder.AddReportTotal();
            report.Filters.Add(new Filter(pageInfo) { FilterText = "Product List.Price", Operator = wrFilterOperator.GreaterThan, Value = "5" });
            report.Sorts.Add(new Sort(pageInfo) { SortText = "Product List.Price", AscendingFlag = false });
            report.Name = "Products";
            pageInfo.ReportObjectFactory.SaveToRepository(report);
            report = (Report)pageInfo.ReportObjectFactory.LoadFromRepository("Products", null);

            string[] lines = File.ReadAllLines(Run(pageInfo, report, wrExportType.Csv).DownloadFn);
            Assert.Equal(new[] { "\"Product\",\"Price\"", "\"Saw\",\"62.05\"", "\"Hammer\",\"30.00\"", "\"\",\"92.05\"" }, lines);
        }
    }
}
