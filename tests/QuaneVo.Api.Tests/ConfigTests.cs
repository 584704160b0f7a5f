using System.IO;
using System.Linq;
using QuaneVo.Api.Common;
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
            SetupData setup = TestConfig.Load(app).SetupData;
            Assert.Equal(1, setup.DataSources.Count);
            Assert.Equal(3, setup.Entities.Count());
            Assert.Equal("sales", setup.Roles.ActiveRole.Id);

            setup.SaveData("Saved.xml", true);
            Assert.Equal(setup.GetXml(), TestConfig.Load(app, "Saved.xml").SetupData.GetXml());
        }

        [Fact]
        public void MissingFileFallsBackToItsEncryptedCopy()
        {
            string app = TestConfig.NewAppFolder();
            SetupData setup = TestConfig.Load(app).SetupData;
            setup.SaveData("Saved.xml", true);
            File.Delete(Path.Combine(app, "Config", "Saved.xml"));

            Assert.Equal(setup.GetXml(), TestConfig.Load(app, "Saved.xml").SetupData.GetXml());
        }

        [Fact]
        public void ChildConfigurationMergesItsParent()
        {
            string app = TestConfig.NewAppFolder();
            File.WriteAllText(Path.Combine(app, "Config", "Child.xml"),
                "<quanevo><config><type>DYNAMIC</type><parent>QuaneVo</parent></config>" +
                "<datasource><id>2</id><name>Other</name><db_type>mysql</db_type><conn_str>Server=127.0.0.1</conn_str></datasource></quanevo>");

            SetupData child = TestConfig.Load(app, "Child.xml").SetupData;
            Assert.Equal(2, child.DataSources.Count);
            Assert.Equal(3, child.Entities.Count());
        }
    }
}
