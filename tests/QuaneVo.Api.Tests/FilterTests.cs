using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.ReportBuild;
using QuaneVo.Api.Reports;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// Filters, sorts, groups, TopN, group filters, parameters, dynamic filters, re-execution
    /// and drill-through, on reports built over the sample entities; rows are checked against psql.
    /// </summary>
    public class FilterTests
    {
        private const string Join = "from customers c join orders o using (customer_id)";

        [Fact]
        public void FilteredSortedGroupedReportGivesThePsqlRows()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = NewReport(pageInfo, "Customers.Name", "Orders.Order Id");
            new ExpressReportBuilder(pageInfo).AddGroup("Customers.Name", true, false, "Customers.Name", false);
            // date > 2024-01-31 and (city one of Lyon, Graz or name contains Birch) and amount <> 99.99
            report.Filters.Add(NewFilter(pageInfo, "Orders.Order Date", wrFilterOperator.GreaterThan, "2024-01-31"));
            Filter city = NewFilter(pageInfo, "Customers.City", wrFilterOperator.OneOf, "Lyon", "Graz");
            city.GroupStartCnt = 1;
            city.AndFlag = false;
            report.Filters.Add(city);
            Filter name = NewFilter(pageInfo, "Customers.Name", wrFilterOperator.Contains, "Birch");
            name.GroupEndCnt = 1;
            report.Filters.Add(name);
            report.Filters.Add(NewFilter(pageInfo, "Orders.Amount", wrFilterOperator.NotEqualTo, "99.99"));
            report.Sorts.Add(new Sort(pageInfo, "Customers.Name"));
            report.Sorts.Add(new Sort(pageInfo, "={Orders.Amount}"));

            List<string> rows = CsvRows(report.GetExecuteCsv());

            var expected = new List<string>();
            foreach (string row in Psql("select c.name, o.order_id " + Join + " where o.order_date > '2024-01-31'" +
                " and (c.city in ('Lyon', 'Graz') or c.name like '%Birch%') and o.amount <> 99.99 order by c.name, o.amount"))
            {
                string group = row.Split('|')[0] + "|";
                if (!expected.Contains(group))
                {
                    expected.Add(group);
                }
                expected.Add(row);
            }
            Assert.Equal(expected, rows);
        }

        [Fact]
        public void FormulaGroupBreaksOnTheColumnsSortAndGroupFormula()
        {
            PageInfo pageInfo = TestConfig.Load();
            pageInfo.SetupData.Entities.GetEntity("Customers", false, true).MakeUpdatable();
            pageInfo.SetupData.Entities.GetColumnMetaData("Customers.City", false).SortAndGroupByFormula = "Left({Customers.City}, 1)";
            Report report = NewReport(pageInfo, "Customers.City", "Orders.Order Id");
            // A formula group on the column: the column's formula takes its place in the break.
            new ExpressReportBuilder(pageInfo).AddGroup("=Upper({Customers.City})", true, false, "Customers.City", false);
            report.Sorts.Add(new Sort(pageInfo, "Customers.City"));

            // Leeds and Lyon share the initial L, so they make one group under one header.
            Assert.Equal(new[] { "G", "L" }, CsvRows(report.GetExecuteCsv()).Where(r => r.EndsWith("|")).Select(r => r.Substring(0, 1)));
        }

        [Fact]
        public void EachOperatorGivesThePsqlRows()
        {
            PageInfo pageInfo = TestConfig.Load();
            var cases = new[]
            {
                Tuple.Create("Customers.Name", wrFilterOperator.EqualTo, new[] { "Birch Tools" }, "c.name = 'Birch Tools'"),
                Tuple.Create("Customers.City", wrFilterOperator.NotEqualTo, new[] { "Lyon" }, "c.city <> 'Lyon'"),
                Tuple.Create("Orders.Amount", wrFilterOperator.LessThan, new[] { "99.99" }, "o.amount < 99.99"),
                Tuple.Create("Orders.Order Date", wrFilterOperator.GreaterThan, new[] { "2024-02-14" }, "o.order_date > '2024-02-14'"),
                Tuple.Create("Orders.Order Date", wrFilterOperator.Between, new[] { "2024-01-22", "2024-02-14" }, "o.order_date between '2024-01-22' and '2024-02-14'"),
                Tuple.Create("Orders.Amount", wrFilterOperator.Between, new[] { "42", "250" }, "o.amount between 42 and 250"),
                Tuple.Create("Customers.City", wrFilterOperator.OneOf, new[] { "Lyon", "Graz" }, "c.city in ('Lyon', 'Graz')"),
                Tuple.Create("Customers.Name", wrFilterOperator.StartsWith, new[] { "Ce" }, "c.name like 'Ce%'"),
                Tuple.Create("Customers.Name", wrFilterOperator.Contains, new[] { "der" }, "c.name like '%der%'"),
                Tuple.Create("Orders.Amount", wrFilterOperator.EqualTo, new[] { "" }, "o.amount is null"),
                Tuple.Create("Customers.City", wrFilterOperator.NotEmpty, new string[0], "c.city is not null and c.city <> ''"),
            };
            foreach (var c in cases)
            {
                Report report = NewReport(pageInfo, "Customers.Name", "Orders.Order Id");
                report.Filters.Add(NewFilter(pageInfo, c.Item1, c.Item2, c.Item3));
                report.Sorts.Add(new Sort(pageInfo, "Orders.Order Id"));

                List<string> rows = CsvRows(report.GetExecuteCsv());

                Assert.True(Psql("select c.name, o.order_id " + Join + " where " + c.Item4 + " order by 2").SequenceEqual(rows), c.Item4 + ": " + string.Join(" ", rows));
            }
        }

        [Fact]
        public void TopNKeepsTheGroupsWithTheLargestTotals()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = NewReport(pageInfo, "Customers.Name", "Orders.Order Id");
            var builder = new ExpressReportBuilder(pageInfo);
            builder.AddDataColumn(100, "Amount", "Orders.Amount", CellAggFunction.AggMethod.Sum);
            builder.AddGroup("Customers.Name", true, false, "Customers.Name", true);
            report.Sorts.Add(new Sort(pageInfo, "Customers.Name"));
            report.Sorts.Add(new Sort(pageInfo, "Orders.Order Id"));
            Cell total = builder.GetGroupTotalCell("Customers.Name", 2);
            total.Id = 99;
            report.TopNItems.Add(new TopNItem(pageInfo, TopNAction.top, total.Id, TopNDirection.desc, 2, new List<string>(), true));

            // Detail rows only: not the group headers ("name||") nor the totals ("||sum").
            List<string> rows = CsvRows(report.GetExecuteCsv()).Select(r => r.Split('|')).Where(r => r[1] != "").Select(r => r[0] + "|" + r[1]).ToList();

            Assert.Equal(Psql("select c.name, o.order_id " + Join + " where c.name in (select c.name " + Join +
                " group by c.name order by sum(o.amount) desc limit 2) order by 1, 2"), rows);

            // The setup information gives each TopN item a row of its own.
            report.TopNItems.Add(new TopNItem(pageInfo, TopNAction.bottom, total.Id, TopNDirection.asc, 3, new List<string>(), true));
            report.IncludeSetupInfo = "Top";
            string html = report.GetExecuteHtml();
            Assert.Single(Regex.Matches(html, "Top 2 "));
            Assert.Single(Regex.Matches(html, "Bottom 3 "));
        }

        [Fact]
        public void GroupFilterKeepsTheLargestOrderOfEachCustomer()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = NewReport(pageInfo, "Customers.Name", "Orders.Order Id");
            report.Sorts.Add(new Sort(pageInfo, "Customers.Name"));
            report.GroupFilters.Add(new GroupFilter(pageInfo) { Name = "Orders.Amount", GroupName = "Customers.Name", Operator = wrGroupFilterOperator.Maximum });

            Assert.Equal(Psql("select distinct on (c.name) c.name, o.order_id " + Join + " order by c.name, o.amount desc"),
                CsvRows(report.GetExecuteCsv()));
        }

        [Fact]
        public void ParameterAndPromptedValuesReachTheFilters()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = NewReport(pageInfo, "Orders.Order Id");
            report.Filters.Add(NewFilter(pageInfo, "Orders.Amount", wrFilterOperator.GreaterThanOrEqualTo, "@minAmount@"));
            Filter prompted = NewFilter(pageInfo, "Orders.Order Date", wrFilterOperator.LessThan, "2024-12-31");
            prompted.Prompt = true;
            prompted.Id = 7;
            report.Filters.Add(prompted);
            report.Sorts.Add(new Sort(pageInfo, "Orders.Order Id"));

            // The configured parameter value (100) and the stored filter value.
            Assert.Equal(Psql("select order_id from orders where amount >= 100 order by 1"), CsvRows(report.GetExecuteCsv()));

            // A parameter value and a prompted filter value given at run time.
            var parameters = new ParameterCollection(pageInfo);
            parameters.Add("minAmount", "250");
            Filter answer = NewFilter(pageInfo, "Orders.Order Date", wrFilterOperator.LessThan, "2024-02-01");
            answer.Id = 7;
            var execute = new ExecuteReport(pageInfo, report, wrExportType.Csv, parameters, new ReportFilterCollection(pageInfo) { answer });
            Assert.Equal(Psql("select order_id from orders where amount >= 250 and order_date < '2024-02-01' order by 1"), CsvRows(Run(pageInfo, execute)));
        }

        [Fact]
        public void ReExecutionSortsAndFiltersTheSavedData()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report report = NewReport(pageInfo, "Customers.Name", "Orders.Order Id");
            report.Filters.Add(NewFilter(pageInfo, "Orders.Amount", wrFilterOperator.GreaterThan, "40"));
            report.Sorts.Add(new Sort(pageInfo, "Orders.Amount"));
            var first = new ExecuteReport(pageInfo, report, wrExportType.Html);
            Assert.Equal(Psql("select c.name, o.order_id " + Join + " where o.amount > 40 order by o.amount"), HtmlRows(Run(pageInfo, first)));

            // The new direction, a docked and a slider filter apply to the saved rows.
            report.Sorts[0].AscendingFlag = false;
            report.DynamicFilters.Add(new ReportDockedDynamicFilter { Id = "1", Text = "Customers.Name", Operation = wrFilterOperator.EqualTo, Values = new List<string> { "Alder Foods", "Birch Tools" } });
            report.DynamicFilters.Add(new ReportSingleSliderDynamicFilter { Id = "2", Text = "Customers.Name", Values = new List<string> { "Birch Tools" } });
            var again = new ExecuteReportAsReExecute(pageInfo, Guid.NewGuid(), report, wrExportType.Html, ExecutionManager.GetExecution(pageInfo, first.Id), true);

            Assert.Equal(Psql("select c.name, o.order_id " + Join + " where o.amount > 40 and c.name in ('Alder Foods', 'Birch Tools') and c.name = 'Birch Tools' order by o.amount desc"),
                HtmlRows(Run(pageInfo, again)));
        }

        [Fact]
        public void DrillThroughFiltersOnTheClickedValueAndTheParentsFilters()
        {
            PageInfo pageInfo = TestConfig.Load();
            Report parent = NewReport(pageInfo, "Customers.Name", "Orders.Amount");
            parent.DynamicFilters.Add(new ReportRangeSliderDynamicFilter { Id = "1", Text = "Orders.Amount", Values = new List<string> { "50", "300" } });
            var execute = new ExecuteReport(pageInfo, parent, wrExportType.Html);
            Run(pageInfo, execute);
            Report child = NewReport(pageInfo, "Orders.Order Id");
            child.Sorts.Add(new Sort(pageInfo, "Orders.Order Id"));

            var linked = new ExecuteReportAsLinked(pageInfo, parent, child, "Customers.Name", "Alder Foods", false, ExecutionManager.GetExecution(pageInfo, execute.Id));

            Assert.Equal(Psql("select o.order_id " + Join + " where c.name = 'Alder Foods' and o.amount between 50 and 300 order by 1"),
                HtmlRows(Run(pageInfo, linked)));
        }

        [Fact]
        public void FilterOnARemovedColumnEndsInTheValidationMessage()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            Report report = NewReport(pageInfo, "Customers.Name");
            report.Filters.Add(NewFilter(pageInfo, "Customers.City", wrFilterOperator.EqualTo, "Lyon"));
            report.Name = "ByCity";
            pageInfo.ReportObjectFactory.SaveToRepository(report);

            // The City column leaves the configuration.
            string configFn = Path.Combine(app, "Config", "QuaneVo.xml");
            File.WriteAllText(configFn, Regex.Replace(File.ReadAllText(configFn), @"\s*<column_metadata>\s*<col_name>city</col_name>.*?</column_metadata>", "", RegexOptions.Singleline));
            pageInfo = TestConfig.Load(app);
            var loaded = (Report)pageInfo.ReportObjectFactory.LoadFromRepository("ByCity", true);

            Assert.Empty(loaded.Filters);
            ReportValidationError error = Assert.Single(loaded.ValidationErrors);
            Assert.Equal("The filter on the data field 'Customers.city' was removed because the field no longer exists.", error.GetErrorHtml(pageInfo));
        }

        /// <summary>A report over the entities of the columns, one data column each.</summary>
        private static Report NewReport(PageInfo pageInfo, params string[] columns)
        {
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            foreach (string entity in columns.Select(c => c.Substring(0, c.IndexOf('.'))).Distinct())
            {
                report.Entities.Add(pageInfo.SetupData.Entities.GetEntity(entity));
            }
            report.CreateJoins();
            var builder = new ExpressReportBuilder(pageInfo);
            foreach (string column in columns)
            {
                builder.AddDataColumn(100, column, column, CellAggFunction.AggMethod.None);
            }
            return report;
        }

        private static Filter NewFilter(PageInfo pageInfo, string column, wrFilterOperator op, params string[] values)
        {
            var filter = new Filter(pageInfo) { FilterText = column, Operator = op };
            foreach (string value in values)
            {
                filter.AddValue(value);
            }
            return filter;
        }

        /// <summary>Runs an execution and returns its download file; "" when no row qualified.</summary>
        private static string Run(PageInfo pageInfo, ExecuteReport execute)
        {
            wrExecuteReturnValue result = ExecutionManager.ExecuteSync(pageInfo, execute, false);
            Assert.True(result == wrExecuteReturnValue.Success || result == wrExecuteReturnValue.NothingQualified, result + ": " + execute.Exception);
            return result == wrExecuteReturnValue.Success ? File.ReadAllText(execute.DownloadFn) : "";
        }

        /// <summary>The data lines of a CSV export, fields joined with "|".</summary>
        private static List<string> CsvRows(string csv)
        {
            return (csv ?? "").Split('\n').Skip(1).Where(l => l.Trim().Length > 0)
                .Select(l => string.Join("|", Regex.Matches(l, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value))).ToList();
        }

        /// <summary>The rows of an HTML page that hold data cells, their texts joined with "|".</summary>
        private static List<string> HtmlRows(string html)
        {
            return Regex.Matches(html, "<tr>(.*?)</tr>").Cast<Match>()
                .Select(m => string.Join("|", Regex.Matches(m.Value, "data-text=\"([^\"]*)\"").Cast<Match>().Select(t => t.Groups[1].Value)))
                .Where(r => r.Length > 0).ToList();
        }

        /// <summary>Rows of a query run by psql on the sample database, fields joined with "|".</summary>
        private static List<string> Psql(string sql)
        {
            var psi = new ProcessStartInfo("psql", "-h 127.0.0.1 -U quanevo -d quanevo -At -c \"" + sql + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.EnvironmentVariables["PGPASSWORD"] = "quanevo";
            using (Process process = Process.Start(psi))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }
    }
}
