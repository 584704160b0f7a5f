using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>Cell formulas, aggregates and user code as report execution runs them.</summary>
    public class FormulaTests
    {
        /// <summary>
        /// A report over Orders sorted by customer and order: one cell per text in each section
        /// row (detail, the footer of a group by customer when given, report footer), executed to
        /// CSV and split into its lines; a grouped report heads each group with its customer id.
        /// </summary>
        private static string[][] ExecuteToCsv(PageInfo pageInfo, string[] detail, string[] groupFooter, string[] reportFooter, Action<Report> change = null)
        {
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            report.Name = "Formulas";
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Orders"));
            string[][] rows = groupFooter == null ? new[] { detail, reportFooter } : new[] { new[] { "Orders.Customer Id" }, detail, groupFooter, reportFooter };
            string[] types = groupFooter == null ? new[] { "Detail", "Report Footer" } : new[] { "Header", "Detail", "Footer", "Report Footer" };
            for (int r = 0; r < rows.Length; r++)
            {
                report.Rows.Add(new Row(pageInfo) { SectionType = types[r], GroupBreakName = types[r] == "Header" || types[r] == "Footer" ? "Orders.Customer Id" : null });
                for (int c = 0; c < rows[r].Length; c++)
                {
                    var cell = new Cell(pageInfo, rows[r][c]) { Row = r, Col = c };
                    cell.SetType();
                    report.Cells.Add(cell);
                }
            }
            for (int c = 0; c < rows.Max(r => r.Length); c++)
            {
                report.Columns.Add(new Column(pageInfo) { Width = 100 });
            }
            report.Sorts.Add(new Sort(pageInfo, "Orders.Customer Id"));
            report.Sorts.Add(new Sort(pageInfo, "Orders.Order Id"));
            change?.Invoke(report);
            string csv = report.GetExecuteCsv();
            Assert.True(report.Exception == null, report.Exception?.ToString());
            return csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(',').Select(v => v.Trim('"')).Reverse().SkipWhile(v => v == "").Reverse().ToArray()).ToArray();
        }

        [Fact]
        public void FormulaAggregateAndUdfCellsGiveTheirValues()
        {
            PageInfo pageInfo = TestConfig.Load();
            string[][] csv = ExecuteToCsv(pageInfo,
                new[] { "Orders.Order Id", "=If({Orders.Amount} > @minAmount@, \"big\", \"small\")", "=MonthName({Orders.Order Date})", "=[A2] * 2", "=StripHtmlTags(Bold(\"x\") & Italic(\"y\"))", "=RunningSum({Orders.Amount})" },
                new[] { "=AggSum({Orders.Amount})", "=count({Orders.Order Id})" },
                new[] { "=sum({Orders.Amount})", "=AggCount({Orders.Order Id})", "=AggMax({Orders.Amount}) - AggMin({Orders.Amount})", "=DataRowCount()", "=ExportType()" },
                r => r.Cells.GetCell(1, 1).Conditionals.AddRange(new[] {
                    new CellConditional(pageInfo) { Formula = "=CellValue() = \"small\"", Action = CellConditional.ActionTypes.ChangeText, Attribute = "=CellValue() & \"!\"" },
                    new CellConditional(pageInfo) { Formula = "={Orders.Amount} < 20", Action = CellConditional.ActionTypes.ChangeText, Attribute = "tiny" } }));

            Assert.Equal(new[] { "1" }, csv[0]);
            Assert.Equal(new[] { "101", "big", "January", "202", "xy", "250" }, csv[1]);
            // A conditional's CellValue() reads the cell it formats.
            Assert.Equal(new[] { "102", "small!", "February", "204", "xy", "325.5" }, csv[2]);
            // The first group (customer 1: orders 101, 102 and 107) ends after its three rows.
            Assert.Equal(new[] { "107", "tiny", "March", "214", "xy", "344.25" }, csv[3]);
            Assert.Equal(new[] { "344.25", "3" }, csv[4]);
            Assert.Equal(new[] { "1996.49", "7", "1181.25", "7", "Csv" }, csv.Last());
        }

        [Fact]
        public void SuppressedRowLeavesTheRowSpanThatEndsAboveIt()
        {
            PageInfo pageInfo = TestConfig.Load();
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Orders"));
            for (int r = 0; r < 3; r++)
            {
                report.Rows.Add(new Row(pageInfo) { SectionType = "Detail" });
                report.Columns.Add(new Column(pageInfo) { Width = 100 });
            }
            // The order id spans the detail's first two rows; a conditional suppresses the third.
            foreach (var cell in new[] { new Cell(pageInfo, "Orders.Order Id") { RowSpan = 2 }, new Cell(pageInfo, "Orders.Amount") { Row = 1, Col = 1 }, new Cell(pageInfo, "Orders.Order Date") { Row = 2 } })
            {
                cell.SetType();
                report.Cells.Add(cell);
            }
            report.Cells.GetCell(2, 0).Conditionals.Add(new CellConditional(pageInfo) { Formula = "=1 = 1", Action = CellConditional.ActionTypes.SuppressRow });
            var execution = new Execute.ExecuteReport(pageInfo, report, wrExportType.Html);
            Assert.Equal(wrExecuteReturnValue.Success, Execute.ExecutionManager.ExecuteSync(pageInfo, execution, false));

            Assert.Contains("rowspan=\"2\"", Export.HtmlExporter.GetHtml(pageInfo, execution, null, 1));
        }

        [Fact]
        public void CSharpFunctionCompilesWhenTheCurrentFolderIsAnother()
        {
            PageInfo pageInfo = TestConfig.Load();
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id", "=QuarterName({Orders.Order Date})" }, null, new string[0]);
                Assert.Equal(new[] { "101", "Q1" }, csv[0]);
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void VarianceMedianAndModeFollowTheirRules()
        {
            PageInfo pageInfo = TestConfig.Load();
            string[][] csv = ExecuteToCsv(pageInfo,
                new[] { "Orders.Order Id" },
                new[] { "=AggMedian({Orders.Amount})", "=AggMode({Orders.Customer Id})" },
                new[] { "=AggVariance({Orders.Amount})", "=AggVariance({Orders.Amount}, population)", "=AggStandardDeviation({Orders.Amount})", "=AggMedian({Orders.Amount})", "=AggMode({Orders.Customer Id})", "=AggMode({Orders.Amount})" });

            // Customer 2 has two orders (1200, 310.25): the median of an even count is the mean of the middle two.
            Assert.Equal(new[] { "755.125", "[2]" }, csv[8]);
            string[] total = csv.Last();
            Assert.Equal(174524.04299, double.Parse(total[0]), 5);
            Assert.Equal(149592.03685, double.Parse(total[1]), 5);
            Assert.Equal(417.76075, double.Parse(total[2]), 5);
            Assert.Equal("99.99", total[3]);
            Assert.Equal("[1]", total[4]);
            // Every amount occurs once: all of them tie, listed as the data holds them, sorted as text.
            Assert.Equal("[1200.00, 18.75, 250.00, 310.25, 42.00, 75.50, 99.99]", string.Join(",", total.Skip(5)));
        }

        [Fact]
        public void StandardDeviationOfSmallValuesIsNotZero()
        {
            PageInfo pageInfo = TestConfig.Load();
            string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id" }, null, new[] { "=AggStandardDeviation({Orders.Amount} / 100000)" });

            // The variance (about 1.7E-05) is written in exponent notation before its square root is taken.
            Assert.Equal(0.0041776075, double.Parse(csv.Last()[0]), 8);
        }

        [Fact]
        public void SyntaxErrorShowsInItsCell()
        {
            PageInfo pageInfo = TestConfig.Load();
            string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id", "=({Orders.Amount} + 1", "=Nope({Orders.Amount})" }, null, new[] { "=AggSum({Orders.Amount}" });

            Assert.Equal(new[] { "101", "Syntax error: missing ')' at the end of the formula", "Syntax error: unknown function 'Nope' at position 1" }, csv[0]);
            Assert.StartsWith("Syntax error", csv.Last()[0]);
        }

        [Fact]
        public void ServerEventsOfCodeAndOfAHostDllChangeTheResult()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            var compiled = new ServerEvent(pageInfo) { Name = "DropSmallOrders", EventType = ServerEventType.OnDataCombined };
            compiled.ServerCode.CustomCode.Language = CodeLanguage.CSharp;
            compiled.ServerCode.CustomCode.References.AddRange(new[] { "System.Data.dll", "System.Xml.dll", "System.Core.dll" });
            compiled.ServerCode.CustomCode.Namespaces.Add("System.Linq");
            compiled.ServerCode.CustomCode.ProgramCode = RemoveRowsCode("args[0]", "< 100");
            pageInfo.SetupData.ServerEvents.Add(compiled);

            // A host DLL's method, called through a data source of type assembly.
            string dll = Path.Combine(app, "HostEvents.dll");
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll", "System.Data.dll", "System.Xml.dll", "System.Core.dll" }, dll),
                "using System.Linq; public class HostEvents { public object DropBigOrders(object sessionInfo, System.Data.DataTable table) { " +
                RemoveRowsCode("table", "> 1000") + " } }");
            Assert.Empty(results.Errors);
            pageInfo.SetupData.DataSources.Add(new DataSource("assembly", "assembly=" + dll + ";class=HostEvents") { Id = 2, Name = "Host" });
            var hosted = new ServerEvent(pageInfo) { Name = "DropBigOrders", EventType = ServerEventType.OnDataCombined };
            hosted.ServerCode.DataSourceId = 2;
            hosted.ServerCode.FunctionName = "DropBigOrders";
            pageInfo.SetupData.ServerEvents.Add(hosted);

            string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id" }, null, new[] { "=AggSum({Orders.Amount})", "=AggCount({Orders.Order Id})" });

            Assert.Equal(new[] { "101", "104", "560.25", "2" }, csv.SelectMany(line => line).ToArray());
        }

        /// <summary>C# code that removes the rows whose amount meets the condition from a table and returns it.</summary>
        private static string RemoveRowsCode(string table, string condition)
        {
            return "var dt = (System.Data.DataTable)" + table + ";\n" +
                "var amount = dt.Columns.Cast<System.Data.DataColumn>().First(c => c.ColumnName.EndsWith(\"amount\"));\n" +
                "foreach (var row in dt.Select(amount.ColumnName + \" " + condition + "\")) dt.Rows.Remove(row);\n" +
                "return dt;";
        }

        [Fact]
        public void FilterFormulaBecomesSql()
        {
            PageInfo pageInfo = TestConfig.Load();
            pageInfo.SetupData.General.EvaluateFormulasInDatabase = true;
            Report report = null;
            string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id" }, null, new[] { "=AggCount({Orders.Order Id})" },
                r => { report = r; r.Filters.Add(new Filter(pageInfo, "=Round({Orders.Amount} / 100, 0)") { Value = "3" }); });

            Assert.Equal(new[] { "101", "104", "2" }, csv.SelectMany(line => line).ToArray());
            // Another report is active meanwhile, and it is active again afterwards.
            object active = pageInfo.ReportObjectFactory.LoadFromRepository("Orders by Customer", null);
            Assert.Contains("ROUND((public.\"orders\".\"amount\" / 100), 0)", string.Join("\n", report.GetExecuteSql()));
            Assert.Same(active, pageInfo.ReportObjectFactory.Active);
        }

        [Fact]
        public void FilterFormulaMayUseAFormulaColumnTwice()
        {
            PageInfo pageInfo = TestConfig.Load();
            Entity orders = pageInfo.SetupData.Entities.GetEntity("Orders", false, true);
            orders.MakeUpdatable();
            orders.ColumnMetadatas.Add(new EntityColumnMetadata("twice") { MnemonicName = "Twice", ColumnType = "decimal", ColumnSource = EntityColumnSource.LanvalinFormula, ColumnValue = "{Orders.Amount} * 2" });
            string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id" }, null, new[] { "=AggCount({Orders.Order Id})" },
                r => r.Filters.Add(new Filter(pageInfo, "=Round(({Orders.Twice} + {Orders.Twice}) / 100, 0)") { Value = "10" }));

            // Twice the amount, added to itself: only order 101 (250.00) rounds to 10 hundreds.
            Assert.Equal(new[] { "101", "1" }, csv.SelectMany(line => line).ToArray());
        }

        [Fact]
        public void DistinctCountOverGroupsCountsAValueOfSeveralGroupsOnce()
        {
            PageInfo pageInfo = TestConfig.Load();
            pageInfo.SetupData.General.IsAggregateAndGroupInDatabase = true;
            string[][] csv = ExecuteToCsv(pageInfo, new[] { "Orders.Order Id" }, new[] { "=AggDistinctCount({Orders.Customer Id})" }, new[] { "=AggDistinctCount({Orders.Customer Id})" },
                r => { r.Rows[1].SuppressFlag = true; r.Rows[0].GroupBreakName = r.Rows[2].GroupBreakName = "Orders.Order Id"; });

            // One group per order, each with its one customer; the seven orders have three customers.
            Assert.Equal("1", csv[1][0]);
            Assert.Equal(new[] { "3" }, csv.Last());
        }
    }
}
