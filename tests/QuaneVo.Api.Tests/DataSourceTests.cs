using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using Xunit;
using DataColumn = QuaneVo.Api.Common.DataColumn;

namespace QuaneVo.Api.Tests
{
    /// <summary>The other data sources of config/Config/Sources.xml, through DataObjectBase.GetDataObject.</summary>
    public class DataSourceTests
    {
        private static string DataDir => Path.Combine(TestConfig.RepoRoot, "tests", "QuaneVo.Api.Tests", "Data", "DataSources");

        /// <summary>The sources' configuration, with the host assembly where the tests find it.</summary>
        private static PageInfo Load()
        {
            PageInfo pageInfo = TestConfig.Load(null, "Sources.xml");
            pageInfo.SetupData.DataSources.GetItem(3).DataConnStr = "assembly=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaneVoExampleHost.dll") + ";class=QuaneVo.Example.Host.DataMethods";
            var report = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            pageInfo.ReportObjectFactory.Active = report;
            return pageInfo;
        }

        /// <summary>The rows of an entity with its columns, executed by its data object.</summary>
        private static DataTable Rows(PageInfo pageInfo, DataObjectBase dataObject, string entityName, params string[] columns)
        {
            pageInfo.Report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == entityName));
            foreach (string column in columns)
            {
                dataObject.DataColumns.Add(new DataColumn(pageInfo, entityName + "." + column));
            }
            dataObject.BaseDataObjectName = entityName;
            return dataObject.Execute(null).Tables[0];
        }

        private static DataTable Rows(PageInfo pageInfo, string entityName, params string[] columns)
        {
            Entity entity = pageInfo.SetupData.Entities.First(e => e.Name == entityName);
            return Rows(pageInfo, DataObjectBase.GetDataObject(pageInfo, entity), entityName, columns);
        }

        private static string[] Column(DataTable table, int index = 0)
        {
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[index], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>The CSV lines of a report of the entity's columns (one detail row, sorted on the first column).</summary>
        private static string[] ReportCsv(PageInfo pageInfo, string entityName, params string[] columns)
        {
            var report = new Report(pageInfo);
            pageInfo.ReportObjectFactory.Active = report;
            report.Entities.Add(pageInfo.SetupData.Entities.First(e => e.Name == entityName).Clone());
            report.Rows.Add(new Row(pageInfo) { SectionType = "Detail" });
            for (int i = 0; i < columns.Length; i++)
            {
                report.Columns.Add(new Column(pageInfo) { Width = 100 });
                report.Cells.Add(new Cell(pageInfo) { Type = CellType.Data, Text = entityName + "." + columns[i], Row = 0, Col = i });
            }
            report.Sorts.Add(new Sort(pageInfo, entityName + "." + columns[0]));
            var execution = new ExecuteReport(pageInfo, report, wrExportType.Csv);
            Assert.Equal(wrExecuteReturnValue.Success, ExecutionManager.ExecuteSync(pageInfo, execution, false));
            return File.ReadAllLines(execution.DownloadFn);
        }

        [Fact]
        public void SqlStatementRowsInAReport()
        {
            Assert.Equal(new[] { "\"101\",\"250\"", "\"103\",\"1200\"", "\"104\",\"310\"" }, ReportCsv(Load(), "Big Orders", "Order Id", "Amount"));

            // A comment at the end of a line keeps the lines after it.
            PageInfo pageInfo = Load();
            pageInfo.SetupData.Entities.First(e => e.Name == "Big Orders").SqlStmt = "SELECT order_id, customer_id, amount -- the order\nFROM orders WHERE amount >= 1000";
            Assert.Equal(new[] { "\"103\",\"1200\"" }, ReportCsv(pageInfo, "Big Orders", "Order Id", "Amount"));
        }

        /// <summary>Sources that join nothing in SQL run in a query of their own, on a clone of their data source.</summary>
        [Theory]
        [InlineData("Orders Over", "Order Id", "101|103|104")]
        [InlineData("Products", "Product", "Flour|Hammer|Saw")]
        [InlineData("Stock", "Product", "Flour|Salt|Sugar")]
        [InlineData("Big Products", "Name", "Hammer|Saw")]
        public void OtherSourcesRunInAReport(string entityName, string column, string rows)
        {
            PageInfo pageInfo = Load();
            pageInfo.SetupData.DataSources.GetItem(4).DataConnStr = "file=" + Path.Combine(DataDir, "stock.xml") + ";type=xml";
            Assert.Equal(rows.Split('|').Select(r => "\"" + r + "\""), ReportCsv(pageInfo, entityName, column));
        }

        [Fact]
        public void SqlStatementMacroSelectsInEditMode()
        {
            PageInfo pageInfo = Load();
            pageInfo.FunctionMode = FunctionMode.Edit;
            Assert.Empty(Rows(pageInfo, "Big Orders", "Order Id").Rows);
        }

        [Fact]
        public void ProcedureAndFunctionTakeTheParameter()
        {
            PageInfo pageInfo = Load();
            pageInfo.SetupData.Parameters.GetItem("minAmount").Value = "300";
            Assert.Equal(new[] { "103", "104" }, Column(Rows(pageInfo, "Orders Over", "Order Id", "Amount")));

            pageInfo = Load();
            pageInfo.SetupData.Parameters.GetItem("minAmount").Value = "300";
            DataTable totals = Rows(pageInfo, "Customer Totals", "Customer Id", "Total");
            Assert.Equal(new[] { "1|344.25", "2|1510.25" }, totals.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]).OrderBy(s => s));

            // A boolean parameter stored as "1" casts to true, the value a procedure receives.
            Assert.Equal(true, new Parameter(pageInfo, "flag", "1", false, false) { DataType = DataValue.BOOLEAN }.CastValue);
        }

        [Fact]
        public void MariaDbTableAndView()
        {
            PageInfo pageInfo = Load();
            Assert.Equal(new[] { "Hammer|30.00", "Saw|62.05" }, Rows(pageInfo, "Big Products", "Name", "Price").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));
            Assert.Equal(new[] { "Flour", "Hammer", "Saw" }, Column(Rows(pageInfo, "Product List", "Name")).OrderBy(s => s));
            Assert.Equal(new[] { "products" }, DataObjectBase.GetDataObject(pageInfo, 2, "table", true).GetObjectNames());
            Assert.Contains("big_products", DataObjectBase.GetDataObject(pageInfo, 2, "view", true).GetObjectNames());
        }

        [Fact]
        public void WebServiceMethodThroughAsmxProxy()
        {
            PageInfo pageInfo = Load();
            using (QuaneVo.Example.Host.DataServiceHost.Serve("http://127.0.0.1:8091/"))
            {
                DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, pageInfo.SetupData.Entities.First(e => e.Name == "Web Products"));
                Assert.IsType<WebServiceMethod>(dataObject);
                Assert.Equal(new[] { "Flour|2.00", "Hammer|30.00", "Saw|62.05" }, Rows(pageInfo, dataObject, "Web Products", "Product", "Price").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));
                MethodObject.UnloadCompiledServices();
            }
        }

        [Fact]
        public void AssemblyMethodInProcess()
        {
            PageInfo pageInfo = Load();
            DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, pageInfo.SetupData.Entities.First(e => e.Name == "Products"));
            Assert.IsType<AssemblyMethod>(dataObject);
            Assert.Equal(new[] { "Flour", "Hammer", "Saw" }, Column(Rows(pageInfo, dataObject, "Products", "Product")));
        }

        [Fact]
        public void AssemblyMethodInSeparateAppDomain()
        {
            PageInfo pageInfo = Load();
            var dataObject = new AssemblyMethodExternalDomain(pageInfo, 3);
            DataTable rows = Rows(pageInfo, dataObject, "Products", "Product", "Price");
            Assert.Equal(new[] { "Flour|2.00", "Hammer|30.00", "Saw|62.05" }, rows.Rows.Cast<DataRow>().Select(r => r[0] + "|" + ((decimal)r[1]).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Contains("Products", dataObject.GetObjectNames());
            MethodObject.UnloadCompiledServices();
        }

        [Fact]
        public void SchemaReadsDropdownAndConnectionMessage()
        {
            PageInfo pageInfo = Load();
            DataObjectBase tables = DataObjectBase.GetDataObject(pageInfo, 1, "table", true);
            string[] tableNames = tables.GetObjectNames(), viewNames = DataObjectBase.GetDataObject(pageInfo, 1, "view", true).GetObjectNames();
            Assert.Subset(new HashSet<string>(tableNames), new HashSet<string> { "public.customers", "public.order_lines", "public.orders" });
            Assert.DoesNotContain("public.open_orders", tableNames);
            Assert.Contains("public.open_orders", viewNames);
            Assert.DoesNotContain("public.orders", viewNames);
            Assert.Equal(new[] { "order_id" }, tables.GetPrimaryKeyColumnInfo().GetPrimaryKeyInfo("public.orders", false).ColumnNames);
            Assert.Contains(tables.GetForeignKeyColumnInfo().Cast<ForeignKeyInfo>(), fk => fk.TableName == "orders" && fk.ColumnName == "customer_id" && fk.ReferencedTableName == "customers");
            tables.TestConnection();

            pageInfo = TestConfig.Load();
            pageInfo.ReportObjectFactory.Active = (Report)pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            Entity customers = pageInfo.SetupData.Entities.First(e => e.Name == "Customers");
            pageInfo.Report.Entities.Add(customers);
            Assert.Equal(new[] { "City", "Customer Id", "Name" }, Column(DataObjectBase.GetDataObject(pageInfo, 1, "table", true).GetEntityColumns("Customers", false, false)));
            DataTable cities = DataObjectBase.GetDataObject(pageInfo, customers, false, true).GetDropdownData("Customers.City", "", Constants.DataType.Character, DropDownValueSearchDirection.After, wrReportFilterSearchMode.StartsWith);
            Assert.Equal(new[] { "Graz", "Leeds", "Lyon", "Porto" }, Column(cities));

            DataObjectBase down = DataObjectBase.GetDataObject(pageInfo, "postgres", "Host=127.0.0.1;Port=1;Database=quanevo;Username=quanevo;Password=quanevo");
            var message = Assert.Throws<WrUserMessage>(() => down.TestConnection());
            Assert.Contains("Connection refused", message.Message);
        }

        [Theory]
        [InlineData("xml", "stock.xml")]
        [InlineData("excel", "stock.xls")]
        [InlineData("excelxml", "stock-2003.xml")]
        public void FileSource(string fileType, string file)
        {
            PageInfo pageInfo = Load();
            pageInfo.SetupData.DataSources.GetItem(4).DataConnStr = "file=" + Path.Combine(DataDir, file) + ";type=" + fileType;
            DataTable rows = Rows(pageInfo, "Stock", "Product", "Quantity");
            Assert.Equal(new[] { "Flour|10", "Salt|15", "Sugar|5" }, rows.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]).OrderBy(s => s));
        }

        [Fact]
        public void ExcelImportReadsWorkbooks()
        {
            DataTable xlsx = ExcelImport.ImportExcelXLS(Path.Combine(DataDir, "stock.xlsx"), false, null).Tables["Stock"];
            Assert.Equal(typeof(double), xlsx.Columns["quantity"].DataType);
            Assert.Equal(new[] { "Flour|10", "Sugar|5", "Salt|15" }, xlsx.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));

            DataTable xlsSchema = ExcelImport.ImportExcelXLS(Path.Combine(DataDir, "stock.xls"), true, "Stock").Tables.Cast<DataTable>().Single();
            Assert.Equal(new[] { "product", "quantity" }, xlsSchema.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Empty(xlsSchema.Rows);

            DataTable xml = ExcelImport.ImportExcelXML(Path.Combine(DataDir, "stock-2003.xml"), true, true, false).Tables["Stock"];
            Assert.Equal(typeof(decimal), xml.Columns["quantity"].DataType);
            Assert.Equal(30m, xml.Rows.Cast<DataRow>().Sum(r => (decimal)r["quantity"]));

            // Booleans are written as 1 and 0; a first-row cell without data leaves its field empty.
            const string flags = @"<Workbook xmlns=""urn:schemas-microsoft-com:office:spreadsheet"" xmlns:ss=""urn:schemas-microsoft-com:office:spreadsheet""><Worksheet ss:Name=""Stock""><Table>
  <Row><Cell><Data ss:Type=""String"">product</Data></Cell><Cell><Data ss:Type=""String"">organic</Data></Cell><Cell><Data ss:Type=""String"">price</Data></Cell></Row>
  <Row><Cell><Data ss:Type=""String"">Flour</Data></Cell><Cell><Data ss:Type=""Boolean"">1</Data></Cell><Cell ss:StyleID=""s21""/></Row>
  <Row><Cell><Data ss:Type=""String"">Salt</Data></Cell><Cell><Data ss:Type=""Boolean"">0</Data></Cell><Cell><Data ss:Type=""Number"">0.5</Data></Cell></Row>
</Table></Worksheet></Workbook>";
            DataTable flagged = ExcelImport.ImportExcelXML(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(flags)), true, true, false).Tables["Stock"];
            Assert.Equal(new object[] { true, false }, flagged.Rows.Cast<DataRow>().Select(r => r["organic"]));
            Assert.Equal(new object[] { DBNull.Value, 0.5m }, flagged.Rows.Cast<DataRow>().Select(r => r["price"]));
        }
    }
}
