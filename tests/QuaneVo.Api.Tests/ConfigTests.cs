using System.IO;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Scheduler;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>Configuring the library.</summary>
    public class ConfigTests
    {
        [Fact]
        public void LoadSaveLoadGivesTheSameConfiguration()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            SetupData setup = pageInfo.SetupData;
            Assert.Equal(1, setup.DataSources.Count);
            Assert.Equal(3, setup.Entities.Count());
            Assert.Equal("sales", setup.Roles.ActiveRole.Id);
            setup.EtlObjects.Add(new EtlJobObject(pageInfo) { Name = "Unscheduled", DataSourceId = 1, ObjectName = "copy", ReportName = "Sales" });
            setup.EtlObjects.Add(new EtlJobObject(pageInfo) { Name = "Daily", DataSourceId = 1, ObjectName = "copy2", ReportName = "Sales", ScheduleInfo = new ReportScheduleInfoDaily { ClientTimeZoneName = "UTC", ReportType = wrReportType.Advanced } });

            setup.SaveData("Saved.xml", true);
            Assert.Equal(setup.GetXml(), TestConfig.Load(app, "Saved.xml").SetupData.GetXml());
        }

        [Fact]
        public void SavedConfigurationsAreListedUnderTheirType()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            pageInfo.SetupData.ConfigOptions.ConfigurationType = ConfigType.STATIC;
            pageInfo.SetupData.SaveData("Static.xml");
            pageInfo.SetupData.ConfigOptions.ConfigurationType = ConfigType.DYNAMIC;
            pageInfo.SetupData.SaveData("Dynamic.xml");

            Assert.Equal(new[] { "Static.xml" }, PageInfo.GetConfigList(pageInfo, ConfigType.STATIC).Select(Path.GetFileName));
            Assert.Equal(new[] { "Dynamic.xml", "QuaneVo.xml", "Sources.xml" },
                PageInfo.GetConfigList(pageInfo, ConfigType.DYNAMIC).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void MissingFileFallsBackToItsEncryptedCopy()
        {
            string app = TestConfig.NewAppFolder();
            SetupData setup = TestConfig.Load(app).SetupData;
            setup.SaveData("Saved.xml", true);
            File.Delete(Path.Combine(app, "Config", "Saved.xml"));

            Assert.Equal(setup.GetXml(), TestConfig.Load(app, "Saved.xml").SetupData.GetXml());

            // Encrypted and compressed, the configuration reads back as well.
            System.Data.DataSet plain = new Serialize().FromMemory(setup.GetXml());
            Assert.Equal(plain.GetXml(), new Serialize().FromMemory(Serialize.SerializeDataSet(plain, true, true), true, true).GetXml());
        }

        [Fact]
        public void ChildConfigurationMergesItsParent()
        {
            string app = TestConfig.NewAppFolder();
            File.WriteAllText(Path.Combine(app, "Config", "Child.xml"),
                "<quanevo><config type=\"DYNAMIC\"><parent>QuaneVo</parent></config>" +
                "<datasource><id>2</id><name>Other</name><db_type>mysql</db_type><conn_str>Server=127.0.0.1</conn_str></datasource></quanevo>");

            SetupData child = TestConfig.Load(app, "Child.xml").SetupData;
            Assert.Equal(2, child.DataSources.Count);
            Assert.Equal(3, child.Entities.Count());
        }

        [Fact]
        public void ChildConfigurationHidesParentObjectsAndPassesTheRestOn()
        {
            string app = TestConfig.NewAppFolder();
            File.WriteAllText(Path.Combine(app, "Config", "Child.xml"),
                "<quanevo><config type=\"DYNAMIC\"><parent>QuaneVo</parent></config><hide><type>Entity</type><name>Orders</name></hide></quanevo>");
            File.WriteAllText(Path.Combine(app, "Config", "Grandchild.xml"),
                "<quanevo><config type=\"DYNAMIC\"><parent>Child</parent></config></quanevo>");

            Assert.Equal(new[] { "Customers", "Order Lines" }, TestConfig.Load(app, "Child.xml").SetupData.Entities.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Customers", "Order Lines" }, TestConfig.Load(app, "Grandchild.xml").SetupData.Entities.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void ParameterDropdownWithoutDataSourceLoads()
        {
            string app = TestConfig.NewAppFolder();
            File.WriteAllText(Path.Combine(app, "Config", "Dropdown.xml"),
                "<quanevo><parameter><id>customer</id><value>1</value><parameter_dropdown><sql_stmt>SELECT id FROM customers</sql_stmt></parameter_dropdown></parameter></quanevo>");

            Parameter customer = TestConfig.Load(app, "Dropdown.xml").SetupData.Parameters.GetItem("customer");
            Assert.Equal("1", customer.Value);
            Assert.Equal(-1, customer.DropdownDataSourceId);
            Assert.Equal("SELECT id FROM customers", customer.DropdownSqlStmt);
        }
    }
}
