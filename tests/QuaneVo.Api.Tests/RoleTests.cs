using System;
using System.Data;
using System.IO;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Etl;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Roles;
using Xunit;
using DataColumn = QuaneVo.Api.Common.DataColumn;

namespace QuaneVo.Api.Tests
{
    /// <summary>A role's data permissions, and ETL tenants.</summary>
    public class RoleTests
    {
        /// <summary>The sample configuration whose role "sales" may see only orders, those over minAmount.</summary>
        private static PageInfo LoadRestricted()
        {
            string app = TestConfig.NewAppFolder();
            string fn = Path.Combine(app, "Config", "QuaneVo.xml");
            File.WriteAllText(fn, File.ReadAllText(fn).Replace("<include_all>true</include_all>",
                "<include_all>false</include_all><dataobject><name>orders</name></dataobject>").Replace("</dataobjects>",
                "</dataobjects><dataobjectrow><name>orders</name><filter>Where Orders.amount &gt; @minAmount@</filter></dataobjectrow>"));
            return TestConfig.Load(app);
        }

        [Fact]
        public void RoleRestrictsDataObjectsAndRows()
        {
            PageInfo pageInfo = LoadRestricted();
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            Entity orders = pageInfo.SetupData.Entities.First(e => e.Name == "Orders");
            report.Entities.Add(orders);
            Assert.True(report.IsExecuteAllowed);

            DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, orders);
            dataObject.DataColumns.Add(new DataColumn(pageInfo, "Orders.Order Id"));
            dataObject.BaseDataObjectName = "Orders";
            DataTable rows = dataObject.Execute(null).Tables[0];
            Assert.Equal(new[] { 101, 103, 104 }, rows.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).OrderBy(i => i));

            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Customers"));
            Assert.False(report.IsExecuteAllowed);
        }

        [Fact]
        public void RowFilterTakesParameterValuesAndNames()
        {
            PageInfo pageInfo = LoadRestricted();
            DataObjectRow row = pageInfo.SetupData.Roles.ActiveRole.Security.DataObjectRows.GetDataObjectRowByEntityId("orders");
            Assert.Equal("amount > 100", row.GetFilterString(false, false, false, false, new[] { '"', '"' }));

            pageInfo.SetupData.Parameters.GetParameter("minAmount").Value = "250";
            Assert.Equal("Orders.amount > 250", row.GetFilterString(true, false, false, false, new[] { '"', '"' }));
        }

        [Fact]
        public void EtlTenantClonesTheReportDataSources()
        {
            PageInfo pageInfo = TestConfig.Load();
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Orders"));
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == "Customers"));
            pageInfo.SetupData.EtlObjects.Add(new EtlJobObject(pageInfo) { Name = "OrdersCopy", DataSourceId = 1, ObjectName = "orders_copy" });

            var tenants = new EtlTenantCollection(pageInfo, "OrdersCopy");
            EtlTenant tenant = tenants.AddEtlTenant();
            tenant.TargetDataSource.DataConnStr = "Host=tenant2";

            Assert.Same(tenant, tenants.Single());
            Assert.Same(tenant.TargetDataSource, tenant.ReportDataSources.Single());
            Assert.Equal(1, tenant.TargetDataSource.Id);
            Assert.Equal("orders_copy", tenant.TargetObjectName);
            Assert.NotEqual("Host=tenant2", pageInfo.SetupData.DataSources.GetItem(1).DataConnStr);
        }
    }
}
