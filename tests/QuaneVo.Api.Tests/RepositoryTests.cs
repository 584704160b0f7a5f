using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using QuaneVo.Api.Common;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Theme;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>The report repository on disk (the file-system store of ReportMgmtBase).</summary>
    public class RepositoryTests
    {
        /// <summary>A new report of the given type, as the designer hands it to SaveToRepository.</summary>
        private static ReportObject NewReport(PageInfo pageInfo, wrReportType type, string name, string description = "")
        {
            ReportObject report = type == wrReportType.Visualization
                ? new Visualization.VisualizationReport(pageInfo)
                : pageInfo.ReportObjectFactory.Create(type, true);
            if (report is DashboardReport dashboard)
            {
                dashboard.Layout = new DashboardLayout();
            }
            if (report is ExpressView.ExpressView expressView)
            {
                expressView.Columns = new List<ExpressViewColumn> { new ExpressViewColumn { ColumnText = "Customers.Name" } };
                expressView.GroupByFields = new List<ExpressViewGroupByField>();
                expressView.AllFilters = new List<ExpressViewFilter>();
                expressView.AnyFilters = new List<ExpressViewFilter>();
                expressView.Sorts = new List<ExpressViewSort>();
            }
            report.Name = name;
            report.Description = description;
            return report;
        }

        /// <summary>The reports of a list as "Folder\Name:type", in list order.</summary>
        private static string[] Reports(XmlDocument list)
        {
            return list.SelectNodes("//entity[leaf_flag='true']").Cast<XmlElement>()
                .Select(e => string.Join("\\", e.SelectNodes("ancestor::entity/name").Cast<XmlNode>().Select(n => n.InnerText)
                    .Concat(new[] { e["name"].InnerText }).ToArray()) + ":" + e["type"].InnerText)
                .ToArray();
        }

        [Fact]
        public void SaveListLoadRenameDelete()
        {
            PageInfo pageInfo = TestConfig.Load();
            ReportObjectFactory factory = pageInfo.ReportObjectFactory;
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, null);
            repo.AddFolder("", "Sales");
            repo.AddFolder("Sales", "Old");

            var report = (Report)NewReport(pageInfo, wrReportType.Advanced, "Sales\\Customers");
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Customers"));
            report.Cells.Add(new Cell(pageInfo, "Customers.Name", true) { Row = 1, Col = 0 });
            report.Filters.Add(new Filter(pageInfo, "Customers.City") { Value = "Oslo" });
            report.Sorts.Add(new Sort(pageInfo, "Customers.Name", false));
            factory.SaveToRepository(report);
            foreach (wrReportType type in new[] { wrReportType.Express, wrReportType.Dashboard, wrReportType.Chained,
                                                  wrReportType.Visualization, wrReportType.ExpressView })
            {
                factory.SaveToRepository(NewReport(pageInfo, type, "Sales\\" + type));
            }

            Assert.Equal(new[] { "Sales\\Chained:chained", "Sales\\Customers:advanced", "Sales\\Dashboard:dashboard",
                                 "Sales\\Express:express", "Sales\\ExpressView:expressview", "Sales\\Visualization:visualization" },
                         Reports(repo.GetReportList(null, false, null)));
            Assert.True(File.Exists(Path.Combine(pageInfo.SetupData.ReportPath, "Sales", "Dashboard.wrd.wr")));
            Assert.IsType<DashboardReport>(factory.LoadFromRepository("Sales\\Dashboard"));
            Assert.IsType<ExpressView.ExpressView>(factory.LoadFromRepository("Sales\\ExpressView"));

            var loaded = (Report)factory.LoadFromRepository("Sales\\Customers");
            Assert.Equal("Customers.Name", loaded.Cells.GetCell(1, 0).Text);
            Assert.Equal("Customers", loaded.Entities.Single().Name);
            Assert.Equal("Customers.City", loaded.Filters.Single().FilterText);
            Assert.Equal("Oslo", loaded.Filters.Single().Value);
            Assert.False(loaded.Sorts.Single().AscendingFlag);

            factory.Copy("Sales\\Customers", "Sales\\Old\\Customers");
            factory.Rename("Sales\\Customers", "Sales\\Clients", null);
            repo.RenameFolder("Sales\\Old", "Sales\\Archive2019");
            Assert.False(repo.ExistReport("Sales\\Customers", null));
            Assert.Equal("Customers.Name", ((Report)factory.LoadFromRepository("Sales\\Clients")).Cells.GetCell(1, 0).Text);
            Assert.Equal("Customers.Name", ((Report)factory.LoadFromRepository("Sales\\Archive2019\\Customers")).Cells.GetCell(1, 0).Text);

            Assert.Equal("The folder is not empty.", Assert.Throws<WrUserMessage>(() => repo.DeleteFolder("Sales\\Archive2019")).Message);
            factory.Delete("Sales\\Archive2019\\Customers");
            repo.DeleteFolder("Sales\\Archive2019");
            factory.Delete("Sales\\Clients");
            Assert.DoesNotContain(Reports(repo.GetReportList(null, false, null)), r => r.Contains("Clients") || r.Contains("Customers"));
            Assert.False(repo.ExistFolder("Sales\\Archive2019"));
        }

        [Fact]
        public void ACellOnAMissingFieldLoadsWithTheValidationMessage()
        {
            PageInfo pageInfo = TestConfig.Load();
            var report = (Report)NewReport(pageInfo, wrReportType.Advanced, "Cells");
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Customers"));
            report.Cells.Add(new Cell(pageInfo, "Customers.Name", true) { Row = 1, Col = 0 });
            report.Sorts.Add(new Sort(pageInfo, "={Customers.City}") { Title = "City<script>alert(1)</script>" });
            ReportMgmtBase.GetObject(pageInfo, null).SaveReportXml(wrReportType.Advanced, "Cells", report.SerializeData(false).Replace("customers.name", "customers.shoe"));

            var loaded = (Report)pageInfo.ReportObjectFactory.LoadFromRepository("Cells", true);
            Assert.Equal("The cell on the data field 'Customers.shoe' was changed to text because the field no longer exists.",
                         Assert.Single(loaded.ValidationErrors).GetErrorHtml(pageInfo));
            // A formula sort's title loses its script as any other sort's does.
            Assert.Equal("City", Assert.Single(loaded.Sorts).Title);
        }

        [Fact]
        public void SearchFindsReportsByDescription()
        {
            PageInfo pageInfo = TestConfig.Load();
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, null);
            repo.AddFolder("", "Sales");
            pageInfo.ReportObjectFactory.SaveToRepository(NewReport(pageInfo, wrReportType.Advanced, "Sales\\Revenue", "yearly totals"));
            pageInfo.ReportObjectFactory.SaveToRepository(NewReport(pageInfo, wrReportType.Dashboard, "Sales\\Board", "weekly totals"));
            pageInfo.ReportObjectFactory.SaveToRepository(NewReport(pageInfo, wrReportType.ExpressView, "Sales\\Quick", "weekly list"));

            Assert.Equal(new[] { "Sales\\Board:dashboard", "Sales\\Revenue:advanced" }, Reports(repo.GetReportList("TOTALS", false, null)));
            Assert.Equal(new[] { "Sales\\Board:dashboard", "Sales\\Quick:expressview" }, Reports(repo.GetReportList("weekly", false, null)));
            Assert.Empty(Reports(repo.GetReportList("weekly", false, null, false)));
            Assert.Equal(new[] { "Sales\\Quick:expressview" }, Reports(repo.GetReportList("sales\\qu", false, null, false)));
        }

        [Fact]
        public void ValidateReportNameRefusesTakenAndReservedNames()
        {
            PageInfo pageInfo = TestConfig.Load();
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, null);
            repo.AddFolder("", "Sales");
            pageInfo.ReportObjectFactory.SaveToRepository(NewReport(pageInfo, wrReportType.Dashboard, "Sales\\Board"));
            pageInfo.ReportObjectFactory.SaveToRepository(NewReport(pageInfo, wrReportType.Advanced, "Sales\\List"));

            Assert.Equal("A report named 'Sales\\Board' already exists.",
                         Assert.Throws<WrUserMessage>(() => repo.ValidateReportName("Sales\\Board", null)).Message);
            Assert.True(Assert.Throws<WrUserMessage>(() => repo.ValidateReportName("Sales\\Board", null, true)).IsQuestion);
            Assert.Equal("The folder name is reserved.", Assert.Throws<WrUserMessage>(() => repo.ValidateReportName("Sales\\COM1", null)).Message);
            Assert.Throws<WrUserMessage>(() => pageInfo.ReportObjectFactory.Rename("Sales\\List", "Sales\\Board", null));
            Assert.Equal(wrReportType.Advanced, repo.GetReportType("Sales\\List", null));
            repo.ValidateReportName("Sales\\Other", null);
        }

        [Fact]
        public void RoleFoldersAreHiddenOrReadOnly()
        {
            string app = TestConfig.NewAppFolder();
            string config = Path.Combine(app, "Config", "QuaneVo.xml");
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("<include_all_folders>true</include_all_folders>", "<include_all_folders>false</include_all_folders>")
                .Replace("<folder>", "<folder><name>Sales</name><read_only>false</read_only></folder><folder>"));
            PageInfo pageInfo = TestConfig.Load(app);
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, null);
            foreach (string folder in new[] { "Archive", "Hidden", "Sales" })
            {
                repo.AddFolder("", folder);
                repo.SaveReportXml(wrReportType.Advanced, folder + "\\R", pageInfo.ReportObjectFactory.Create(wrReportType.Advanced).SerializeData(false));
            }

            XmlDocument list = repo.GetReportList(null, false, null);
            Assert.Equal(new[] { "Archive\\R:advanced", "Sales\\R:advanced" }, Reports(list));
            Assert.Equal("true", list.SelectSingleNode("//entity[name='Archive']/readonly_flag").InnerText);
            Assert.Equal("true", list.SelectSingleNode("//entity[name='Archive']/entity[name='R']/readonly_flag").InnerText);
            Assert.Equal("false", list.SelectSingleNode("//entity[name='Sales']/readonly_flag").InnerText);
            Assert.Equal(3, Reports(repo.GetReportList(null, true, null)).Length);

            Assert.Equal("The report folder is read only.",
                         Assert.Throws<WrUserMessage>(() => repo.ValidateReportName("Archive\\New", null)).Message);
            ReportObject archived = pageInfo.ReportObjectFactory.LoadFromRepository("Archive\\R");
            Assert.Throws<WrUserMessage>(() => pageInfo.ReportObjectFactory.SaveToRepository(archived));
        }

        [Fact]
        public void ThemesAreSavedAndLoaded()
        {
            PageInfo pageInfo = TestConfig.Load();
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, null);
            var ds = new DataSet();
            ds.Tables.Add("colors").Columns.Add("colors", typeof(string[]));
            ds.Tables["colors"].Rows.Add(new object[] { new[] { "red", "#00ff00" } });
            repo.SaveTheme("Chart", "Warm", ds);

            var formatting = new ExpressViewReportFormatting();
            formatting.RowShading.Add("#123456");
            ExpressViewTheme.Save(pageInfo, formatting, "Plain");

            Assert.Equal(new[] { "Warm" }, repo.GetThemeList("Chart"));
            Assert.Empty(repo.GetThemeList("Map"));
            Assert.Equal("red,#00ff00", repo.GetTheme("Chart", "Warm"));
            Assert.Equal(new[] { "#FF0000", "#00FF00" }, ColorTheme.GetColors(pageInfo, "Warm", ReportTheme.ReportThemeType.Chart));
            var theme = (ExpressViewTheme)ReportTheme.GetTheme(pageInfo, ReportTheme.ReportThemeType.ExpressView, "Plain");
            Assert.Equal(new[] { "#123456" }, theme.ReportFormat.RowShading);
            Assert.Equal("A theme with this name already exists.",
                         Assert.Throws<WrUserMessage>(() => ExpressViewTheme.Save(pageInfo, formatting, "Plain")).Message);
        }
    }
}
