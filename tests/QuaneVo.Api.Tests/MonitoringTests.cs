using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using log4net;
using log4net.Appender;
using log4net.Layout;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>Monitoring and upkeep, and languages.</summary>
    public class MonitoringTests
    {
        [Fact]
        public void AuditRecordsExecutionAndExtractEmptiesTheDatabase()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true).Name = "Sales";

            long auditId = Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.ExecutionBegins, "run-1");
            Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.ExecutionEnds, "run-1", auditId);

            var audit = new SystemAudit(Path.Combine(app, "Monitoring", "Monitoring.sqlite"));
            var data = audit.Extract();
            DataRow auditRow = data["Audit"].Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(auditId, Convert.ToInt64(auditRow["id"]));
            Assert.Equal("Execute Report", auditRow["transactionType"]);
            Assert.Equal("Sales", data["ReportDetail"].Tables[0].Rows[0]["reportId"]);
            Assert.Equal(new[] { "Report Execution Begins", "Report Execution Ends" },
                data["ExecutionDetail"].Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["transactionType"]));
            Assert.Empty(audit.Extract());
        }

        [Fact]
        public void CleanupAndTempFileManagementRemoveOldTempFiles()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            string temp = pageInfo.SetupData.TempPath;
            string fresh = Path.Combine(temp, "fresh.txt");
            File.WriteAllText(fresh, "new");

            Assert.True(WaitUntilRemoved(OldFile(temp, "old1.txt"), () => Cleanup.Execute(pageInfo)));

            // Temp file management is on with the default settings (appSetting TempFileManagement).
            Assert.True(WaitUntilRemoved(OldFile(temp, "old2.txt"), () => TempFileMgmt.RegisterPath(pageInfo)));
            Assert.True(File.Exists(fresh));
        }

        private static string OldFile(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "old");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-2));
            return path;
        }

        private static bool WaitUntilRemoved(string path, Action start)
        {
            start();
            for (int i = 0; i < 100 && File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            return !File.Exists(path);
        }

        [Fact]
        public void DebugPackageIsWrittenZippedEncryptedAndUploaded()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            pageInfo.ReportObjectFactory.Create(wrReportType.Advanced, true).Name = "Debugged";
            pageInfo.SetupData.General.IsDebugging = true;

            Debug.Start(pageInfo);
            var ds = new DataSet();
            DataTable table = ds.Tables.Add("Data");
            table.Columns.Add("Customers.name");
            table.Rows.Add("Ada");
            table.Rows.Add("Ada");
            Debug.WriteData(pageInfo, ds);
            var written = new DataSet();
            written.ReadXml(Path.Combine(pageInfo.SetupData.DebugPath, "Debugged_data.xml"));
            Assert.Equal("Ada", written.Tables["Customers"].Rows.Cast<DataRow>().Single()["name"]);
            Assert.True(File.Exists(Path.Combine(pageInfo.SetupData.DebugPath, "QuaneVo.xml")));

            var s3 = new AmazonS3Client("key", "secret", new AmazonS3Config { ServiceURL = SystemConfiguration.DebugS3ServiceUrl, ForcePathStyle = true });
            s3.PutBucket("exagodownloads");
            string ticket = new Random().Next(100000, 999999).ToString();
            pageInfo.SetupData.DebugTicketIdOrUrl = ticket;
            pageInfo.SetupData.DebugReportName = "Debugged";
            Debug.ProcessDebugExtraction(pageInfo, "the execution log");

            var keys = s3.ListObjects("exagodownloads", "debugpackages/DebugPackage_" + ticket + "_").S3Objects.Select(o => o.Key).ToList();
            Assert.Equal(2, keys.Count);
            byte[] package;
            using (var response = s3.GetObject("exagodownloads", keys.Single(k => k.EndsWith(".zip.enc"))))
            using (var bytes = new MemoryStream())
            {
                response.ResponseStream.CopyTo(bytes);
                package = bytes.ToArray();
            }
            using (var zip = new ZipArchive(new MemoryStream(SymmetricCryptography.DecryptData(package))))
            using (var reader = new StreamReader(zip.GetEntry("ExecutionLog.txt").Open()))
            {
                Assert.Equal("the execution log", reader.ReadToEnd());
                Assert.NotNull(zip.GetEntry("QuaneVo.xml"));
                Assert.NotNull(zip.GetEntry("Debugged.wr"));
            }
        }

        [Fact]
        public void LogAndPerfLogWriteTheirFiles()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            Log.GetLogger().Info("a line for the log file");
            Assert.Contains("a line for the log file", ReadShared(Path.Combine(pageInfo.SetupData.TempPath, "QuaneVoLog.txt")));

            // PerfLog writes only when the host configures log4net itself (not the library's default set-up).
            string perfFile = Path.Combine(app, "Perf.txt");
            var appender = new FileAppender { File = perfFile, Layout = new PatternLayout("%message%newline") };
            appender.ActivateOptions();
            var perfLogger = (log4net.Repository.Hierarchy.Logger)LogManager.GetLogger(typeof(Log).Assembly, "Perf Logger").Logger;
            perfLogger.AddAppender(appender);
            Log.IsDefaultConfiguration = false;
            try
            {
                using (new PerfLog("TimedStep", pageInfo))
                {
                }
            }
            finally
            {
                Log.IsDefaultConfiguration = true;
                perfLogger.RemoveAppender(appender);
                appender.Close();
            }
            string[] lines = File.ReadAllLines(perfFile);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("PerfEnter {", lines[0]);
            Assert.StartsWith("PerfExit {", lines[1]);
            Assert.Contains("\"Name\":\"TimedStep\"", lines[1]);
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void LanguageFilesMergeAndGiveMessageTexts()
        {
            string app = TestConfig.NewAppFolder();
            PageInfo pageInfo = TestConfig.Load(app);
            var dictionary = new LanguageDictionary("en-us,en-us-tooltips", Path.Combine(app, "Config"));

            LanguageInfo info = dictionary.GetInfo("GridDeleteRowBtn");
            Assert.Equal("Delete", info.Html);
            Assert.Equal("Delete this row", info.Tooltip);
            Assert.Equal("Language Data not found", dictionary.GetInfo("NoSuchId").Html);
            Assert.Equal("NoSuchId", dictionary.GetInfo("NoSuchId", true).Html);
            // Outside a web app there is no Language setting: the static lookup gives the id.
            Assert.Equal("False", LanguageDictionary.GetLanguageInfo("False").Html);

            Assert.Equal("An object with the name or id 'Sales' already exists.",
                new WrUserMessage("AdminObjectUniqueId", WrUserMessageType.Id, pageInfo, "Sales").Message);
            Assert.Equal("NoSuchId", WrUserMessage.GetMessage("NoSuchId", WrUserMessageType.Id, pageInfo).Message);
        }
    }
}
