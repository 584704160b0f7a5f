using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Scheduler;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The sample report run through ExecutionManager.ExecuteAsync outside a web request, polled
    /// through GetExecution(id).GetStatus(), cancelled, deleted and purged; then run on the scheduler
    /// service (remote execution, and cache reporting over a cache job) and brought back.
    /// </summary>
    public class AsyncExecutionTests : IClassFixture<SchedulerServiceFixture>
    {
        private static Report Load(out PageInfo pageInfo)
        {
            pageInfo = TestConfig.Load();
            return (Report)pageInfo.ReportObjectFactory.LoadFromRepository("Orders by Customer", null);
        }

        /// <summary>Polls the execution's status until its phase is an end state.</summary>
        private static ExecuteStatusData WaitForEnd(PageInfo pageInfo, Guid id, int seconds = 60)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                ExecuteStatusData status = ExecutionManager.GetExecution(pageInfo, id).GetStatus();
                if (status.phase >= ExecutionPhase.Success && status.phase != ExecutionPhase.Canceling)
                {
                    return status;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Execution " + id + " still runs");
        }

        [Fact]
        public void AsyncRunIsPolledToSuccessAndItsFileRead()
        {
            var report = Load(out var pageInfo);
            Guid id = ExecutionManager.ExecuteAsync(pageInfo, new ExecuteReport(pageInfo, report, wrExportType.Csv), false);

            ExecuteStatusData status = WaitForEnd(pageInfo, id);
            Assert.Equal(ExecutionPhase.Success, status.phase);
            Assert.Equal(100, status.percent);
            Assert.True(File.Exists(Path.Combine(pageInfo.SetupData.TempPath, id + "_LocalStatus.xml")));
            string csv = File.ReadAllText(ExecutionManager.GetExecution(pageInfo, id).DownloadFn);
            Assert.Contains("\"Birch Tools\",\"103\",\"2024-01-22\",\"$1,200.00\"", csv);
            Assert.EndsWith("\"\",\"6\",\"\",\"$1,977.74\",\"$2,373.29\"", csv.TrimEnd());
        }

        [Fact]
        public void CancelStopsARunHeldByALockedTable()
        {
            var report = Load(out var pageInfo);
            using (var conn = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=quanevo;Password=quanevo;Database=quanevo"))
            {
                conn.Open();
                // The run's query waits on the lock until the transaction ends.
                using (var tx = conn.BeginTransaction())
                {
                    new Npgsql.NpgsqlCommand("LOCK TABLE orders IN ACCESS EXCLUSIVE MODE", conn, tx).ExecuteNonQuery();
                    Guid id = ExecutionManager.ExecuteAsync(pageInfo, new ExecuteReport(pageInfo, report, wrExportType.Html), false);
                    for (int i = 0; i < 100 && ExecutionManager.GetExecution(pageInfo, id).GetStatus().phase != ExecutionPhase.DatabaseQuery; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(500);
                    Assert.Equal(ExecutionPhase.DatabaseQuery, ExecutionManager.GetExecution(pageInfo, id).GetStatus().phase);

                    ExecutionManager.GetActiveExecution(id).Cancel();

                    // The stopped run leaves the active list: its status then comes from its status file.
                    for (int i = 0; i < 100 && ExecutionManager.GetActiveExecution(id) != null; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Null(ExecutionManager.GetActiveExecution(id));
                    ExecuteStatusData status = ExecutionManager.GetExecution(pageInfo, id).GetStatus();
                    Assert.False(status.isExecuting);
                    Assert.Equal(ExecutionPhase.Canceled, status.phase);
                    Assert.False(File.Exists(ExecutionManager.GetExecution(pageInfo, id).DownloadFn));
                    tx.Rollback();
                }
            }
        }

        [Fact]
        public void DeleteAndPurgeRemoveTheExecution()
        {
            var report = Load(out var pageInfo);
            Guid id = ExecutionManager.ExecuteAsync(pageInfo, new ExecuteReport(pageInfo, report, wrExportType.Csv), false);
            WaitForEnd(pageInfo, id);
            // The worker writes the final status file just after its phase turns to Success.
            for (int i = 0; i < 50 && !SavedAsSuccess(pageInfo, id); i++)
            {
                Thread.Sleep(100);
            }

            // Deleting drops the active run; its saved status still answers.
            Assert.Equal(id, ExecutionManager.DeleteExecution(id).Id);
            Assert.Null(ExecutionManager.GetActiveExecution(id));
            IExecution saved = ExecutionManager.GetExecution(pageInfo, id);
            Assert.False(saved.GetStatus().isExecuting);
            Assert.Equal(ExecutionPhase.Success, saved.GetStatus().phase);

            string statusFn = Path.Combine(pageInfo.SetupData.TempPath, id + "_LocalStatus.xml");
            ExecutionManager.PurgeExecution(pageInfo.SetupData.TempPath, id);
            Assert.False(File.Exists(statusFn));
            Assert.Null(ExecutionManager.GetExecution(pageInfo, id));
        }

        // A read may meet the status file half written.
        private static bool SavedAsSuccess(PageInfo pageInfo, Guid id)
        {
            try
            {
                return LocalExecution.Load(pageInfo, pageInfo.SetupData.TempPath, pageInfo.SetupData.ExportPath, id).Phase == ExecutionPhase.Success;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        [Fact]
        public void RemoteRunIsBroughtBackFromTheSchedulerService()
        {
            var report = Load(out var pageInfo);
            pageInfo.SetupData.General.IsEnableScheduling = true;
            pageInfo.SetupData.General.IsExecuteRemotely = true;
            // A page break before each customer's header row gives one page per customer.
            report.Rows.First(r => r.SectionType == "Header").PagebreakFlag = true;
            Guid id = ExecutionManager.ExecuteAsync(pageInfo, new ExecuteReport(pageInfo, report, wrExportType.Html), false);
            var remote = Assert.IsType<ActiveRemoteExecution>(ExecutionManager.GetActiveExecution(id));

            ExecuteStatusData status = WaitForEnd(pageInfo, id, 120);
            Assert.Equal(ExecutionPhase.Success, status.phase);
            Assert.Equal(3, status.numPages);
            string page2 = remote.GetPage(2);
            Assert.Contains("<span>Birch Tools</span>", page2);
            Assert.DoesNotContain("Alder Foods", page2);
            Assert.Contains("font-family:Arial;font-size:8pt", remote.GetMetaContent());

            // Transmit brings the output here; the finished Html run then answers from its remote status file.
            remote.Transmit(pageInfo);
            Assert.Null(ExecutionManager.GetActiveExecution(id));
            IExecution saved = ExecutionManager.GetExecution(pageInfo, id);
            Assert.IsType<RemoteExecution>(saved);
            Assert.Contains("Cedar Books", File.ReadAllText(saved.DownloadFn));

            // A run-time parameter value goes with the job and is not left in the configuration.
            report.Filters[0].Value = "@minAmount@";
            var parameters = new ParameterCollection();
            parameters.Add("minAmount", "250");
            Guid jsonId = ExecutionManager.ExecuteAsync(pageInfo, new ExecuteReport(pageInfo, report, wrExportType.Json, parameters, (ReportFilterCollection)null), false);
            Assert.Equal("100", pageInfo.SetupData.Parameters.Single(p => p.Id == "minAmount").Value);
            Assert.Equal(ExecutionPhase.Success, WaitForEnd(pageInfo, jsonId, 120).phase);
            var chunk = JArray.Parse(((ActiveRemoteExecution)ExecutionManager.GetActiveExecution(jsonId)).GetJsonChunks(1));
            Assert.Equal("Birch Tools", (string)chunk[0]["Sections"][0]["Rows"][0]["Cells"][0]["Text"]);
            Assert.DoesNotContain("Alder Foods", chunk.ToString());
        }

        [Fact]
        public void CachedRunReExecutesTheCacheJobsDataWithoutTheDatabase()
        {
            var report = Load(out var pageInfo);
            pageInfo.SetupData.General.IsEnableScheduling = true;
            pageInfo.SetupData.General.UseExecutionCache = true;
            pageInfo.SetupData.Parameters.Add("companyId", "sales");
            pageInfo.SetupData.Parameters.Add("userId", Guid.NewGuid().ToString("N"));

            // A daily cache job for the report, run now by the service.
            var scheduler = new ReportScheduler(pageInfo);
            var schedule = new ReportSchedule(pageInfo);
            var daily = (ReportScheduleInfoDaily)schedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Daily, false);
            daily.ScheduleName = "Cache";
            daily.SchedulerJobType = wrSchedulerJobType.Cache;
            daily.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryNDays;
            daily.EveryNDays = 1;
            daily.RangeStartDate = NodaTime.LocalDate.FromDateTime(DateTime.Today.AddDays(1));
            scheduler.AddReport(schedule, out string jobId, out int hostIdx);
            scheduler.ExecuteScheduledJobImmediate(hostIdx, new Guid(jobId));
            for (int i = 0; i < 600 && !scheduler.GetJobStatus(hostIdx, new Guid(jobId)).isCacheValid; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(scheduler.GetJobStatus(hostIdx, new Guid(jobId)).isCacheValid);

            report.UseCacheExecution = true;
            using (var conn = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=quanevo;Password=quanevo;Database=quanevo"))
            {
                conn.Open();
                // The run re-executes the cached rows, so the locked table does not hold it.
                using (var tx = conn.BeginTransaction())
                {
                    new Npgsql.NpgsqlCommand("LOCK TABLE orders IN ACCESS EXCLUSIVE MODE", conn, tx).ExecuteNonQuery();
                    Guid id = ExecutionManager.ExecuteAsync(pageInfo, new ExecuteReport(pageInfo, report, wrExportType.Csv), false);
                    Assert.Equal(ExecutionPhase.Success, WaitForEnd(pageInfo, id, 30).phase);
                    var remote = (ActiveRemoteExecution)ExecutionManager.GetActiveExecution(id);
                    remote.Transmit(pageInfo);
                    Assert.EndsWith("\"\",\"6\",\"\",\"$1,977.74\",\"$2,373.29\"", File.ReadAllText(remote.DownloadFn).TrimEnd());
                    tx.Rollback();
                }
            }
            scheduler.KillJob(hostIdx, new Guid(jobId));
        }
    }
}
