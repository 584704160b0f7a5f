using System;
using System.IO;
using System.Xml;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.ReportMgmt;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// Report stores in S3 (moto_server on 127.0.0.1:5000), Azure blob (Azurite on 127.0.0.1:10000)
    /// and the example host's methods (its assembly, or its web service served here), and the temp-file
    /// store of each kind. The endpoints are the settings' own.
    /// </summary>
    public class CloudStoreTests
    {
        private const string S3 = "pathtype=s3;type=s3;region=us-east-1;bucketname=quanevo-{0};accesskey=test;secretkey=test;endpoint=http://127.0.0.1:5000";
        private const string Azure = "pathtype=azure;type=azure;storagekey={0};credentials=\"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;\"";

        private static string HostMethods => "assembly=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaneVoExampleHost.dll") + ";class=QuaneVo.Example.Host.StoreMethods";

        private static string Unique => Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Saves, lists, loads, renames and deletes a report in the store of the report path.</summary>
        private static void RoundTrip(string reportPath)
        {
            PageInfo pageInfo = TestConfig.Load();
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, reportPath);
            repo.AddFolder("", "Sales");
            string xml = "<NewDataSet><general><name>Customers</name></general></NewDataSet>";
            repo.SaveReportXml(wrReportType.Advanced, "Sales\\Customers", xml);

            XmlDocument list = repo.GetReportList(null, true, reportPath);
            Assert.Contains("Customers", list.OuterXml);
            Assert.Equal(xml, repo.GetReportXml("Sales\\Customers", out wrReportType? type));
            Assert.Equal(wrReportType.Advanced, type);

            repo.RenameReport("Sales\\Customers", "Sales\\Clients");
            Assert.False(repo.ExistReport("Sales\\Customers", null));
            Assert.Equal(xml, repo.GetReportXml("Sales\\Clients", out type));

            repo.DeleteReport("Sales\\Clients");
            Assert.False(repo.ExistReport("Sales\\Clients", null));
            Assert.Null(repo.GetReportXml("Sales\\Clients", out type));
        }

        [Fact]
        public void S3ReportStore()
        {
            string bucket = Unique, reportPath = string.Format(S3, bucket);
            RoundTrip(reportPath);

            // A template loads by the name the list gives; a store whose name begins with the
            // templates' name lists none of its keys there.
            ReportMgmtBase repo = ReportMgmtBase.GetObject(TestConfig.Load(), reportPath);
            repo.SaveTemplate("letter.docx", new byte[] { 1, 2, 3 });
            new S3StorageObject(TestConfig.Load(), "us-east-1", "quanevo-" + bucket, "Templates2", "test", "test", "http://127.0.0.1:5000").SetValue("old.docx", new byte[] { 4 });
            Assert.Equal(new byte[] { 1, 2, 3 }, repo.GetTemplate(Assert.Single(repo.GetTemplateList())));
        }

        [Fact]
        public void AzureBlobReportStore()
        {
            RoundTrip(string.Format(Azure, "r" + Unique));
        }

        [Fact]
        public void HostMethodReportStore()
        {
            RoundTrip(HostMethods);
        }

        [Fact]
        public void HostWebServiceReportStore()
        {
            using (QuaneVo.Example.Host.DataServiceHost.Serve("http://127.0.0.1:8092/"))
            {
                RoundTrip("url=http://127.0.0.1:8092/DataService.asmx");
            }
        }

        [Theory]
        [InlineData("s3")]
        [InlineData("azure")]
        [InlineData("assembly")]
        [InlineData("webservice")]
        public void TempFileRoundTrip(string kind)
        {
            PageInfo pageInfo = TestConfig.Load();
            pageInfo.ReportObjectFactory.Active = pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true);
            pageInfo.SetupData.General.TempCloudService = kind == "s3" ? string.Format(S3, "temp") : kind == "azure" ? string.Format(Azure, "temp" + Unique)
                : kind == "assembly" ? HostMethods + ";type=assembly" : "url=http://127.0.0.1:8092/DataService.asmx;type=webservice";
            using (QuaneVo.Example.Host.DataServiceHost.Serve("http://127.0.0.1:8092/"))
            {
                StoreRetrieveDelete(pageInfo);
            }
        }

        private static void StoreRetrieveDelete(PageInfo pageInfo)
        {
            string fn = Path.Combine(Path.GetTempPath(), "quanevo-temp-" + Unique + ".csv");
            File.WriteAllText(fn, "a,b\n1,2\n");

            CloudStorageBase.StoreTempFile(pageInfo, fn);
            File.Delete(fn);
            Assert.True(CloudStorageBase.RetrieveTempFile(pageInfo, fn));
            Assert.Equal("a,b\n1,2\n", File.ReadAllText(fn));
            Assert.Equal("a,b\n1,2\n", System.Text.Encoding.UTF8.GetString(CloudStorageBase.RetrieveTempFileBytes(pageInfo, Path.GetFileName(fn))));

            CloudStorageBase.DeleteTempFile(pageInfo, fn);
            File.Delete(fn);
            CloudStorageBase.RetrieveTempFile(pageInfo, fn);
            Assert.False(File.Exists(fn));
            CloudStorageBase.CleanupTempFiles(pageInfo);
        }
    }
}
