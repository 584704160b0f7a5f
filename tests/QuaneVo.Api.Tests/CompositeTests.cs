using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using NPOI.SS.UserModel;
using QuaneVo.Api.Common;
using QuaneVo.Api.Composite.Chained;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Reports;
using Xunit;
using ReportItem = QuaneVo.Api.Composite.Chained.ReportItem;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The sample chained report "Orders and Cities" (the reports "Orders by Customer", then
    /// "Customer Cities": every customer's name and city) and the sample dashboard "Sales Dashboard"
    /// (a text tile over tiles of the same two reports) of config/reports, with the sample
    /// ExpressView "Amounts by Customer" as a tile, and a legacy dashboard.
    /// </summary>
    public class CompositeTests
    {
        private static ChainedReport LoadChained(out PageInfo pageInfo)
        {
            pageInfo = TestConfig.Load();
            return (ChainedReport)pageInfo.ReportObjectFactory.LoadFromRepository("Orders and Cities", null);
        }

        private static string Run(PageInfo pageInfo, ChainedReport chained, wrExportType exportType)
        {
            var execution = new ExecuteChained(pageInfo, chained, exportType, null, chained.Id);
            Assert.Equal(wrExecuteReturnValue.Success, ExecutionManager.ExecuteSync(pageInfo, execution, false));
            return execution.DownloadFn;
        }

        /// <summary>The texts each page of a PDF shows, in drawing order, read with iTextSharp's reader.</summary>
        private static string[] PdfPages(string fn)
        {
            var reader = new PdfReader(fn);
            var pages = new string[reader.NumberOfPages];
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                string content = Encoding.GetEncoding(1252).GetString(reader.GetPageContent(page));
                pages[page - 1] = string.Join("|", Regex.Matches(content, @"\((.*?)\)Tj").Cast<Match>().Select(m => m.Groups[1].Value));
            }
            reader.Close();
            return pages;
        }

        /// <summary>Each worksheet of an Excel file as its name and rows (first two cells joined).</summary>
        private static string[] Sheets(string fn)
        {
            IWorkbook workbook;
            using (var stream = File.OpenRead(fn))
            {
                workbook = WorkbookFactory.Create(stream);
            }
            var formatter = new DataFormatter();
            return Enumerable.Range(0, workbook.NumberOfSheets)
                .Select(i => workbook.GetSheetName(i) + ": " + string.Join(" / ", workbook.GetSheetAt(i).Cast<IRow>()
                    .Select(r => string.Join("|", Enumerable.Range(0, 2).Select(c => r.GetCell(c) == null ? "" : formatter.FormatCellValue(r.GetCell(c)))))))
                .ToArray();
        }

        [Fact]
        public void ChainedPdfHoldsEachChildOnItsOwnPagesAndAMissingChildStopsIt()
        {
            var chained = LoadChained(out var pageInfo);
            string[] pages = PdfPages(Run(pageInfo, chained, wrExportType.Pdf));
            Assert.Equal(2, pages.Length);
            Assert.StartsWith("Alder Foods|Alder Foods|102|2024-02-03|$75.50|$90.60|Alder Foods|101|", pages[0]);
            Assert.Contains("|6|$1,977.74|$2,373.29|Customer|Order|", pages[0]);
            Assert.Equal("Alder Foods|Lyon|Birch Tools|Leeds|Cedar Books|Graz|Dogwood Labs|Porto|Customer|City", pages[1]);

            chained.ReportItems[1].Report = "Nowhere";
            var execution = new ExecuteChained(pageInfo, chained, wrExportType.Pdf, null, chained.Id);
            Assert.Equal("Report not found: Nowhere",
                         Assert.Throws<WrUserMessage>(() => ExecutionManager.ExecuteSync(pageInfo, execution, false)).Message);
        }

        [Fact]
        public void CommonEntitiesAreThoseOfEveryChild()
        {
            var chained = LoadChained(out var pageInfo);
            Assert.Equal(new[] { "Customers" }, chained.GetEntities(true).Select(e => e.Name));
            Assert.Equal(new[] { "Customers", "Orders" }, chained.GetEntities(false).Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void CollationInterleavesTheChildrenByTheCommonColumn()
        {
            var chained = LoadChained(out var pageInfo);
            chained.Collate = true;
            chained.CollateColumn = "Customers.Name";
            // The values come from the first child: Dogwood Labs, without orders over 40, has none.
            string[] pages = PdfPages(Run(pageInfo, chained, wrExportType.Pdf));
            Assert.Equal(6, pages.Length);
            Assert.StartsWith("Birch Tools|Birch Tools|104|2024-03-08|$310.25|", pages[2]);
            Assert.DoesNotContain("Alder", pages[2]);
            Assert.Equal(new[] { "Alder Foods|Lyon|Customer|City", "Birch Tools|Leeds|Customer|City", "Cedar Books|Graz|Customer|City" },
                         new[] { pages[1], pages[3], pages[5] });

            Assert.Equal(new[]
            {
                "Orders by Customer: Customer|Order / Alder Foods| / Alder Foods|102 / Alder Foods|101 / |2 / |2",
                "Customer Cities: Customer|City / Alder Foods|Lyon",
                "Orders by Customer (2): Customer|Order / Birch Tools| / Birch Tools|104 / Birch Tools|103 / |2 / |2",
                "Customer Cities (2): Customer|City / Birch Tools|Leeds",
                "Orders by Customer (3): Customer|Order / Cedar Books| / Cedar Books|106 / Cedar Books|105 / |2 / |2",
                "Customer Cities (3): Customer|City / Cedar Books|Graz",
            }, Sheets(Run(pageInfo, chained, wrExportType.Excel)));
        }

        [Fact]
        public void LegacyDashboardIsConvertedWithItsItems()
        {
            PageInfo pageInfo = TestConfig.Load();
            const string legacy = @"<DashboardReport>
  <Main><Id>old-1</Id><Description>Old board</Description><PromptAtExecution>False</PromptAtExecution><BackgroundColor>#eeeeee</BackgroundColor></Main>
  <ParameterPrompts /><FilterPrompts />
  <TextItems><TextItem><X>0</X><Y>0</Y><Height>40</Height><Width>300</Width><Text>Sales</Text><Bold>true</Bold><FontSize>12</FontSize></TextItem></TextItems>
  <ReportItems><ReportItem><X>0</X><Y>50</Y><Height>300</Height><Width>600</Width><Report>Orders by Customer</Report><ParameterPrompts />
    <ParameterValues><ParameterValue><Name>minAmount</Name><Value>250</Value></ParameterValue></ParameterValues><FilterPrompts /><FilterValues /></ReportItem></ReportItems>
  <ImageItems><ImageItem><X>700</X><Y>0</Y><Height>40</Height><Width>40</Width><Image>AQID</Image></ImageItem></ImageItems>
  <UrlItems><UrlItem><X>700</X><Y>50</Y><Height>300</Height><Width>400</Width><Url>http://127.0.0.1/help</Url></UrlItem></UrlItems>
  <FilterItems><FilterItem><X>0</X><Y>360</Y><Height>30</Height><Width>600</Width><Style /><ReportIndex><int>0</int></ReportIndex><EmbeddedVisualizationIndex />
    <Type>MultiChoice</Type><Text>customers.name</Text><SortDirection>Ascending</SortDirection><Format /></FilterItem></FilterItems>
  <EmbeddedVisualizationItems />
</DashboardReport>";
            ReportMgmtBase.GetObject(pageInfo, null).SaveReportXml(wrReportType.Dashboard, "Old Board", legacy);

            var dashboard = (DashboardReport)pageInfo.ReportObjectFactory.LoadFromRepository("Old Board", null);
            DashboardLayout layout = dashboard.Layout;
            Assert.Equal("Old board", dashboard.Description);
            Assert.Equal("#eeeeee", dashboard.CanvasFormat.CanvasBackgroundColor);
            Assert.Equal("Sales", layout.TextItems.Single().Text);
            Assert.Equal(DashboardTileFormatFontWeight.Bold, layout.TextItems.Single().TextSettings.FontWeight);
            Assert.Equal(12, layout.TextItems.Single().TextSettings.FontSize);
            Assert.Equal("data:image;base64,AQID", layout.ImageItems.Single().Image);
            Assert.Equal("http://127.0.0.1/help", layout.UrlItems.Single().Url);
            // Legacy tiles move 10 pixels right.
            Assert.Equal(new[] { 710.0, 50.0 }, new[] { layout.UrlItems.Single().Bounds.left, layout.UrlItems.Single().Bounds.top });
            DashboardAdvancedReportItem tile = layout.AdvancedReportItems.Single();
            Assert.Equal("Orders by Customer", tile.Report);
            DashboardFilterItem filter = layout.FilterItems.Single();
            Assert.Equal(DashboardFilterInteractiveBasicStyle.MultiSelect, filter.InteractiveBasicStyle);
            Assert.Equal((int)wrFilterOperator.OneOf, filter.Operator);
            Assert.Equal(new List<int> { tile.Id }, filter.ReportTiles);
            DashboardParameterModel parameter = dashboard.ParameterModels.Single();
            Assert.Equal(new[] { "minAmount", "250", "Report" }, new[] { parameter.Name, parameter.Value, parameter.ParameterLevel });
            Assert.Equal(new List<int> { tile.Id }, parameter.ReportTiles);

            ReportItem item = dashboard.ChainedReport.ReportItems.Single();
            Assert.Equal("Orders by Customer", item.Report);
            Assert.Equal("250", item.ParameterValues.Single(p => p.Name == "minAmount").Value);
        }

        [Fact]
        public void DashboardTilesRunAsHtmlAndTheDashboardAsAnEmbeddedChain()
        {
            PageInfo pageInfo = TestConfig.Load();
            var dashboard = (DashboardReport)pageInfo.ReportObjectFactory.LoadFromRepository("Sales Dashboard", null);
            Assert.Equal("Sales", dashboard.Layout.TextItems.Single().Text);
            // The sample ExpressView as a third tile, and an interactive filter on all three.
            dashboard.Layout.ExpressViewItems.Add(new DashboardExpressViewItem { ReportName = "Amounts by Customer", Bounds = new DashboardTileDimensions { top = 600 },
                ExpressView = (ExpressView.ExpressView)pageInfo.ReportObjectFactory.LoadFromRepository("Amounts by Customer", null) });
            dashboard.Layout.FilterItems.Add(new DashboardFilterItem
            {
                FieldName = "customers.name",
                Values = new List<string> { "Birch Tools" },
                Operator = (int)wrFilterOperator.EqualTo,
                InteractiveBasicStyle = DashboardFilterInteractiveBasicStyle.SingleSelect,
                ReportTiles = dashboard.Layout.AllItems.Where(t => !(t is DashboardTextItem)).Select(t => t.Id).ToList()
            });

            ChainedReport chained = ChainedReport.LoadFromDashboard(pageInfo, dashboard);
            Assert.Equal(new[] { "Orders by Customer:Advanced", "Customer Cities:Advanced", "Amounts by Customer:ExpressView" },
                         chained.ReportItems.Select(i => i.Report + ":" + i.ReportType));
            var html = new List<string>();
            foreach (ReportItem item in chained.ReportItems.Take(2))
            {
                var execution = new ExecuteReportAsDashboard(pageInfo, (Report)pageInfo.ReportObjectFactory.LoadFromRepository(item.Report, null));
                execution.CreateExecParameters(item.ParameterValues);
                execution.CreateExecFilters(item.FilterValues);
                Assert.Equal(wrExecuteReturnValue.Success, ExecutionManager.ExecuteSync(pageInfo, execution, false));
                html.Add(HtmlExporter.GetHtml(pageInfo, execution, null, 1));
            }
            Assert.Contains("<span>$1,510.25</span>", html[0]);
            Assert.Contains("<span>Leeds</span>", html[1]);
            Assert.DoesNotContain("Alder Foods", string.Concat(html));

            // Embedded, the chain runs without its children in the repository.
            chained.EmbedChildReports();
            foreach (string fn in new[] { "Orders by Customer.wr", "Customer Cities.wr", "Amounts by Customer.wrq.wr" })
            {
                File.Delete(Path.Combine(pageInfo.SetupData.ReportPath, fn));
            }
            string[] sheets = Sheets(Run(pageInfo, chained, wrExportType.Excel));
            Assert.Equal(3, sheets.Length);
            Assert.Equal("Orders by Customer: Customer|Order / Birch Tools| / Birch Tools|104 / Birch Tools|103 / |2 / |2", sheets[0]);
            Assert.Equal("Customer Cities: Customer|City / Birch Tools|Leeds", sheets[1]);
            Assert.StartsWith("Amounts by Customer:", sheets[2]);
            Assert.Contains("Birch Tools|103 / Birch Tools|104", sheets[2]);
            Assert.DoesNotContain("Alder", sheets[2]);
        }
    }
}
