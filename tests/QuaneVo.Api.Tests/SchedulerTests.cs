using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using NodaTime;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Scheduler;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The scheduler service and the SMTP receiver as the README starts them (QuaneVoScheduler's build
    /// folder, 127.0.0.1:2001 and 127.0.0.1:2525). Those already running (.ci/run starts both) are used;
    /// those not running are started here and stopped at the end.
    /// </summary>
    public sealed class SchedulerServiceFixture : IDisposable
    {
        private readonly List<Process> started = new List<Process>();

        /// <summary>The service's folder (its working folder is scheduler-work below it).</summary>
        public string ServiceDir { get; } = Path.Combine(TestConfig.RepoRoot, "QuaneVoScheduler", "bin", "Debug", "net48");

        /// <summary>The service's report_path, where disk jobs deliver.</summary>
        public string ReportDir => Path.Combine(ServiceDir, "scheduler-work", "reports");

        /// <summary>The folder the SMTP receiver writes each mail to.</summary>
        public string MailDir => Path.Combine(ServiceDir, "scheduler-work", "mail");

        public SchedulerServiceFixture()
        {
            Directory.CreateDirectory(MailDir);
            Start(2525, "dotnet", Path.Combine(TestConfig.RepoRoot, "stubs", "SmtpReceiver", "bin", "Debug", "net10.0", "SmtpReceiver.dll") + " 2525 " + MailDir);
            Start(2001, "mono", "QuaneVoScheduler.exe");
        }

        private void Start(int port, string fileName, string arguments)
        {
            if (IsListening(port))
            {
                return;
            }
            var info = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = ServiceDir, UseShellExecute = false };
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:scheduler-work/eventlog";
            started.Add(Process.Start(info));
            for (int i = 0; i < 120 && !IsListening(port); i++)
            {
                Thread.Sleep(500);
            }
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
    }

    /// <summary>Schedules made through ReportScheduler, run by the scheduler service.</summary>
    public class SchedulerTests : IClassFixture<SchedulerServiceFixture>
    {
        private readonly SchedulerServiceFixture service;

        public SchedulerTests(SchedulerServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>Loads the sample configuration and makes its sample report, in the given output type, the active one.</summary>
        private static PageInfo LoadWithReport(wrExportType exportType, bool withEmailColumn = false, string app = null)
        {
            app = app ?? TestConfig.NewAppFolder();
            if (withEmailColumn)
            {
                // The batch job's recipients: the customers' email column, which the sample entity leaves out.
                string fn = Path.Combine(app, "Config", "QuaneVo.xml");
                File.WriteAllText(fn, File.ReadAllText(fn).Replace("<col_alias>City</col_alias>\n    </column_metadata>",
                    "<col_alias>City</col_alias>\n    </column_metadata>\n    <column_metadata>\n      <col_name>email</col_name>\n      <col_type>string</col_type>\n      <col_alias>email</col_alias>\n    </column_metadata>"));
            }
            PageInfo pageInfo = TestConfig.Load(app);
            var report = (Report)pageInfo.ReportObjectFactory.LoadFromRepository("Orders by Customer");
            report.ExportType = exportType;
            pageInfo.ReportObjectFactory.Active = report;
            return pageInfo;
        }

        /// <summary>Waits for a file matching the pattern to appear in the folder and returns it.</summary>
        private static string WaitForFile(string folder, string pattern, int seconds = 60)
        {
            for (int i = 0; i < seconds * 2; i++)
            {
                string fn = Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).FirstOrDefault() : null;
                if (fn != null)
                {
                    Thread.Sleep(500);
                    return fn;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("No " + pattern + " in " + folder);
        }

        [Fact]
        public void DailyJobRunsAtItsTimeDeliversToDiskAndIsRescheduled()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            var scheduler = new ReportScheduler(pageInfo);
            // Schedule times are whole minutes: the next one.
            DateTime now = DateTime.Now;
            DateTime due = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(1);
            string jobId = scheduler.CreateEveryNDaySchedule("Daily disk", 1, due);
            // One that ends tomorrow still runs tomorrow.
            string endingId = scheduler.CreateEveryNDaySchedule("Daily to tomorrow", 1, due, due.Date.AddDays(1));
            Assert.Empty(Directory.Exists(service.ReportDir) ? Directory.GetFiles(service.ReportDir, "*" + jobId + "*") : new string[0]);

            string csv = File.ReadAllText(WaitForFile(service.ReportDir, "*" + jobId + "*", 90));
            Assert.True(DateTime.Now >= due);
            Assert.Contains("\"Birch Tools\",\"103\",\"2024-01-22\",\"$1,200.00\"", csv);
            Assert.Contains("\"\",\"6\",\"\",\"$1,977.74\"", csv);

            // Both are rescheduled for the same time tomorrow (once the run's thread has ended).
            WaitForFile(service.ReportDir, "*" + endingId + "*");
            foreach (string id in new[] { jobId, endingId })
            {
                JobInfo job = FindJob(scheduler, id);
                for (int i = 0; i < 20 && job.NextExecuteDate < due.AddHours(1); i++)
                {
                    Thread.Sleep(500);
                    job = FindJob(scheduler, id);
                }
                Assert.Equal(JobStatus.Ready, job.Status);
                Assert.Equal(due.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"), job.NextExecuteDate.ToString("yyyy-MM-dd HH:mm:ss"));
                scheduler.KillJob(0, new Guid(id));
            }
        }

        [Fact]
        public void ImmediateJobEmailsThePdfToTheReceiver()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Pdf);
            string subject = "Orders " + Guid.NewGuid().ToString("N");
            new ReportScheduler(pageInfo).CreateImmediateSchedule("Mail", new SchedulerEmailInfo(new List<string> { "sales@localhost" }, subject: subject, body: "Attached."));

            string mail = null;
            for (int i = 0; i < 120 && mail == null; i++)
            {
                Thread.Sleep(500);
                mail = Directory.GetFiles(service.MailDir, "*.eml").Select(File.ReadAllText).FirstOrDefault(m => m.Contains(subject));
            }
            Assert.NotNull(mail);
            Assert.Contains("To: sales@localhost", mail);
            Assert.Contains("filename=\"Mail_Orders by Customer.pdf\"", mail);
            Assert.StartsWith("%PDF-", Attachment(mail));
        }

        /// <summary>Waits for the receiver's mails whose text contains the given mark.</summary>
        private List<string> WaitForMails(string mark, int count)
        {
            List<string> mails = new List<string>();
            for (int i = 0; i < 180 && mails.Count < count; i++)
            {
                Thread.Sleep(500);
                mails = Directory.GetFiles(service.MailDir, "*.eml").Select(File.ReadAllText).Where(m => m.Contains(mark)).ToList();
            }
            return mails;
        }

        [Fact]
        public void ServerEventSendsAnAlertMail()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            string mark = Guid.NewGuid().ToString("N");
            var alert = new QuaneVo.Api.Programmability.ServerEvent(pageInfo) { Name = "Alert", EventType = QuaneVo.Api.Programmability.ServerEventType.OnScheduledReportComplete };
            alert.ServerCode.CustomCode.Language = QuaneVo.Api.Programmability.CodeLanguage.CSharp;
            alert.ServerCode.CustomCode.References.AddRange(new[] { "System.Data.dll", "System.Xml.dll", "System.Core.dll" });
            alert.ServerCode.CustomCode.ProgramCode =
                "var job = (QuaneVo.Api.Scheduler.SchedulerJob)args[0]; var mail = job.PageInfo.ReportSchedulerService.CreateAlertEmailJob(); " +
                "mail.ToList.Add(\"alert@localhost\"); mail.Subject = \"Alert " + mark + "\"; mail.Submit(); return false;";
            pageInfo.SetupData.ServerEvents.Add(alert);
            pageInfo.SetupData.General.IsEmailScheduledReports = true;
            new ReportScheduler(pageInfo).CreateImmediateSchedule("Alerted", new SchedulerEmailInfo(new List<string> { "sales@localhost" }, subject: "Report " + mark));

            // The event sends the alert and returns false, so the report's own mail is not sent.
            string mail = Assert.Single(WaitForMails(mark, 1));
            Assert.Contains("Subject: Alert " + mark, mail);
            Assert.Contains("To: sales@localhost, alert@localhost", mail); // added to the schedule's recipients
            Assert.Contains("\"Birch Tools\",\"103\"", Attachment(mail));
            Thread.Sleep(3000);
            Assert.Single(WaitForMails(mark, 1));
        }

        [Fact]
        public void BatchJobMailsEachCustomerAndASummary()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv, true);
            string mark = Guid.NewGuid().ToString("N");
            var schedule = new ReportSchedule(pageInfo);
            ReportScheduleInfo info = schedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, false);
            info.ScheduleName = "Batch " + mark;
            info.EmailSubject = "Orders " + mark;
            info.IsBatchReport = true;
            info.BatchEntity = "Customers";
            info.BatchField = "email";
            info.BatchEmailToList.Add("summary@localhost");
            pageInfo.SetupData.General.IsEmailScheduledReports = true;
            new ReportScheduler(pageInfo).AddReport(schedule);

            // One mail per customer with an address (Dogwood Labs has none), each with its own orders, then the summary.
            List<string> mails = WaitForMails(mark, 4);
            Assert.Equal(4, mails.Count);
            string birch = Assert.Single(mails, m => m.Contains("To: orders@birch.example"));
            string csv = Attachment(birch);
            Assert.Contains("\"Birch Tools\",\"103\",\"2024-01-22\",\"$1,200.00\"", csv);
            Assert.DoesNotContain("Alder Foods", csv);
            Assert.Single(mails, m => m.Contains("To: buyer@alder.example"));
            string summary = Assert.Single(mails, m => m.Contains("To: summary@localhost"));
            Assert.Contains("orders@birch.example", summary);
        }

        /// <summary>The mail's (base64) attachment, decoded.</summary>
        private static string Attachment(string mail)
        {
            int start = mail.IndexOf("\r\n\r\n", mail.IndexOf("content-disposition: attachment")) + 4;
            string base64 = mail.Substring(start, mail.IndexOf("\r\n--", start) - start);
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64.Replace("\r\n", "")));
        }

        [Fact]
        public void EtlJobWritesTheReportRowsToATable()
        {
            // Unlicensed, as here: the export runs, capped at 100 rows (General.EffectiveDbRowLimit).
            string table = "etl_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string app = TestConfig.NewAppFolder();
            string scheduleXml = new ReportSchedule(TestConfig.Load(app)).CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, false).GetXml();
            string fn = Path.Combine(app, "Config", "QuaneVo.xml");
            File.WriteAllText(fn, File.ReadAllText(fn).Replace("</quanevo>",
                "  <etl>\n    <name>OrdersCopy</name>\n    <datasource_id>1</datasource_id>\n    <object_name>" + table + "</object_name>\n" +
                "    <report_name>Orders by Customer</report_name>\n    <enabled>true</enabled>\n    <clear_existing_data>true</clear_existing_data>\n" +
                "    <schedule_info>" + System.Security.SecurityElement.Escape(scheduleXml) + "</schedule_info>\n  </etl>\n</quanevo>"));
            PageInfo pageInfo = LoadWithReport(wrExportType.Etl, false, app);
            Assert.False(pageInfo.SetupData.General.License.ValidLicense);
            foreach (Column column in ((Report)pageInfo.ReportObjectFactory.Active).Columns)
            {
                column.EtlMetadata = new ColumnEtlMetadata("string");
            }
            // A hidden column (the order date): the export leaves it out, and the table has the other four.
            ((Report)pageInfo.ReportObjectFactory.Active).Columns[2].IsHidden = true;
            var schedule = new ReportSchedule(pageInfo);
            ReportScheduleInfo info = schedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, false);
            info.ScheduleName = "Etl";
            info.SchedulerJobType = wrSchedulerJobType.ETL;
            info.EtlName = "OrdersCopy";
            new ReportScheduler(pageInfo).AddReport(schedule);

            using (var conn = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=quanevo;Password=quanevo;Database=quanevo"))
            {
                conn.Open();
                // The job creates the table, then writes the rows in one transaction.
                long count = 0;
                for (int i = 0; i < 120 && count == 0; i++)
                {
                    Thread.Sleep(500);
                    using (var cmd = new Npgsql.NpgsqlCommand("SELECT to_regclass(@t) IS NOT NULL", conn))
                    {
                        cmd.Parameters.AddWithValue("t", table);
                        if (!(bool)cmd.ExecuteScalar())
                        {
                            continue;
                        }
                    }
                    using (var cmd = new Npgsql.NpgsqlCommand("SELECT count(*) FROM public.\"" + table + "\"", conn))
                    {
                        count = (long)cmd.ExecuteScalar();
                    }
                }
                using (var cmd = new Npgsql.NpgsqlCommand("SELECT * FROM public.\"" + table + "\"", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = new List<string>();
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }
                    // The report's lines: a header, two orders and a footer per customer, then the grand total.
                    Assert.Equal(13, rows.Count);
                    Assert.Contains("Birch Tools|103|1200.00|1440", rows);
                    Assert.Contains("|6|1977.74|2373.288", rows);
                }
                using (var cmd = new Npgsql.NpgsqlCommand("DROP TABLE public.\"" + table + "\"", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static JobInfo FindJob(ReportScheduler scheduler, string jobId)
        {
            List<List<JobInfo>> lists = scheduler.GetJobList(out List<Exception> exceptions);
            Assert.Empty(exceptions);
            return lists.Single().SingleOrDefault(j => j.JobId == new Guid(jobId));
        }

        [Fact]
        public void WeeklyScheduleIsListedUpdatedAndKilled()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            var scheduler = new ReportScheduler(pageInfo);
            DateTime start = new DateTime(2030, 1, 1); // a Tuesday
            string jobId = scheduler.CreateWeeklySchedule("Weekly", 1, new List<DayOfWeek> { DayOfWeek.Sunday, DayOfWeek.Monday }, start, new TimeSpan(9, 0, 0));

            JobInfo job = FindJob(scheduler, jobId);
            Assert.Equal(JobStatus.Ready, job.Status);
            Assert.Equal(new DateTime(2030, 1, 6, 9, 0, 0), job.NextExecuteDate);

            // Monthly on the 15th instead.
            var schedule = new ReportSchedule(pageInfo);
            var monthly = (ReportScheduleInfoMonthly)schedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Monthly, false);
            monthly.ScheduleName = "Monthly";
            monthly.RangeStartDate = new LocalDate(2030, 1, 1);
            monthly.ScheduleTime = new LocalTime(9, 0);
            monthly.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.SpecificDayOfMonth;
            monthly.SpecificDayOfMonth = 15;
            monthly.SpecificEveryNMonths = 1;
            scheduler.UpdateSchedule(scheduler.GetHostIdxForJob(new Guid(jobId)), jobId, schedule);
            job = FindJob(scheduler, jobId);
            Assert.Equal("Monthly", job.Name);
            Assert.Equal(new DateTime(2030, 1, 15, 9, 0, 0), job.NextExecuteDate);

            // A job that is not running is marked deleted.
            scheduler.KillJob(0, new Guid(jobId));
            Assert.Equal(JobStatus.Deleted, FindJob(scheduler, jobId).Status);
        }

        [Fact]
        public void UpdateExistingScheduleKeepsThePatternAndTheExportType()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            var scheduler = new ReportScheduler(pageInfo);
            DateTime start = new DateTime(2030, 1, 2); // a Wednesday
            string monthlyId = scheduler.CreateMonthlyScheduleByNumericDay("Monthly", 1, 31, start, new TimeSpan(9, 0, 0));
            string weeklyId = scheduler.CreateWeeklySchedule("Weekly", 1, new List<DayOfWeek> { DayOfWeek.Tuesday, DayOfWeek.Thursday }, start, new TimeSpan(9, 0, 0));

            // Renamed and sent back.
            ReportScheduleInfo monthly = scheduler.GetReportScheduleInfoByJobId(monthlyId);
            monthly.ScheduleName = "Monthly renamed";
            scheduler.UpdateExistingSchedule(monthly, monthlyId);
            Assert.Equal(31, ((ReportScheduleInfoMonthly)scheduler.GetReportScheduleInfoByJobId(monthlyId)).SpecificDayOfMonth);
            Assert.Equal(new DateTime(2030, 1, 31, 9, 0, 0), FindJob(scheduler, monthlyId).NextExecuteDate);

            // On the 12th instead, still to Csv.
            scheduler.UpdateExistingSchedule(scheduler.SetRecurrencePatternMonthly(scheduler.GetReportScheduleInfoByJobId(monthlyId), true, 12), monthlyId);
            Assert.Equal(new DateTime(2030, 1, 12, 9, 0, 0), FindJob(scheduler, monthlyId).NextExecuteDate);
            PageInfo stored = TestConfig.Load();
            new SchedulerJob(stored).LoadXml(scheduler.GetJobInfoXml(0, monthlyId), true);
            Assert.Equal(wrExportType.Csv, stored.Report.ExportType);

            // The weekly one last: sent back without its days, it hung the service.
            ReportScheduleInfo weekly = scheduler.GetReportScheduleInfoByJobId(weeklyId);
            weekly.ScheduleName = "Weekly renamed";
            scheduler.UpdateExistingSchedule(weekly, weeklyId);
            Assert.Equal(new[] { false, false, true, false, true, false, false }, ((ReportScheduleInfoWeekly)scheduler.GetReportScheduleInfoByJobId(weeklyId)).IsDayOfWeek);
            Assert.Equal(new DateTime(2030, 1, 3, 9, 0, 0), FindJob(scheduler, weeklyId).NextExecuteDate);
            scheduler.KillJob(0, new Guid(monthlyId));
            scheduler.KillJob(0, new Guid(weeklyId));
        }

        [Fact]
        public void KilledRunningJobStopsAndEndsDeleted()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            var scheduler = new ReportScheduler(pageInfo);
            using (var conn = new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=quanevo;Password=quanevo;Database=quanevo"))
            {
                conn.Open();
                // The run's query waits on the lock until the transaction ends.
                using (var tx = conn.BeginTransaction())
                {
                    new Npgsql.NpgsqlCommand("LOCK TABLE orders IN ACCESS EXCLUSIVE MODE", conn, tx).ExecuteNonQuery();
                    string jobId = scheduler.CreateImmediateSchedule("Killed", null);
                    for (int i = 0; i < 120 && scheduler.GetJobStatus(0, new Guid(jobId)).phase != QuaneVo.Api.Execute.ExecutionPhase.DatabaseQuery; i++)
                    {
                        Thread.Sleep(500);
                    }
                    Assert.Equal(JobStatus.Running, FindJob(scheduler, jobId).Status);

                    // Marked UserAbort, the run is stopped while the lock still holds it, and the job ends Deleted.
                    scheduler.KillJob(0, new Guid(jobId));
                    JobInfo job = FindJob(scheduler, jobId);
                    for (int i = 0; i < 60 && (job.Status == JobStatus.Running || job.Status == JobStatus.UserAbort); i++)
                    {
                        Thread.Sleep(500);
                        job = FindJob(scheduler, jobId);
                    }
                    Assert.Equal(JobStatus.Deleted, job.Status);
                    tx.Rollback();
                }
            }
        }

        [Fact]
        public void RemoteDataCallsRunInTheService()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            var scheduler = new ReportScheduler(pageInfo);
            scheduler.TestConnection();

            System.Data.DataTable columns = scheduler.GetEntityColumns("Customers", false, false, false);
            Assert.Equal(new[] { "City", "Customer Id", "Name" }, columns.Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).OrderBy(n => n));

            byte[] csv = scheduler.SynchronousExecute((Report)pageInfo.ReportObjectFactory.Active, wrExportType.Csv);
            Assert.Contains("\"Birch Tools\",\"103\",\"2024-01-22\",\"$1,200.00\"", System.Text.Encoding.UTF8.GetString(csv));
        }

        /// <summary>
        /// The first runs of a schedule as the service works them out: InitialDate, then after each run
        /// NextExecuteDate from that run and the sequence start, each with "now" at the run. Local times
        /// in Europe/Oslo.
        /// </summary>
        private static List<LocalDateTime> Runs(ReportScheduleInfo info, PageInfo pageInfo, LocalDateTime now, int count)
        {
            DateTimeZone oslo = DateTimeZoneProviders.Tzdb["Europe/Oslo"];
            info.ClientTimeZoneName = "Europe/Oslo";
            info.ScheduleTime = new LocalTime(9, 0);
            info.RangeStartDate = now.Date;
            var runs = new List<LocalDateTime>();
            try
            {
                ScheduleCalculator.OverrideNowDate = now.InZoneLeniently(oslo).ToInstant();
                CalculatedScheduleDate date = new ScheduleCalculator(info, pageInfo, Instant.MinValue, Instant.MinValue).InitialDate();
                while (runs.Count < count)
                {
                    runs.Add(date.NextExecuteDateTime.InZone(oslo).LocalDateTime);
                    ScheduleCalculator.OverrideNowDate = date.NextExecuteDateTime.Plus(Duration.FromSeconds(5));
                    date = new ScheduleCalculator(info, pageInfo, date.NextExecuteDateTime, date.SequenceStartDateTime).NextExecuteDate();
                }
            }
            finally
            {
                ScheduleCalculator.OverrideNowDate = Instant.MinValue;
            }
            return runs;
        }

        private static ReportScheduleInfo NewSchedule(PageInfo pageInfo, ReportScheduleInfo.RecurrencePatternType pattern)
        {
            return new ReportSchedule(pageInfo).CreateScheduleInfo(pattern, false);
        }

        /// <summary>Repeats every given number of hours from the schedule time until the end time.</summary>
        private static void RepeatEvery(ReportScheduleInfo info, int hours, LocalTime end)
        {
            info.RepeatEvery = true;
            info.RepeatEveryHours = hours;
            info.RepeatEveryMinutes = 0;
            info.RepeatEveryEndTime = end;
        }

        [Fact]
        public void DailyRunsCrossMonthEndAndDaylightSavingAt0900()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoDaily)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Daily);
            info.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryNDays;
            info.EveryNDays = 1;

            // Summer time starts in Oslo on Sunday 28 March 2027; 31 March is a month end.
            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2027, 3, 26, 8, 0), 7);

            Assert.Equal(Enumerable.Range(0, 7).Select(d => new LocalDate(2027, 3, 26).PlusDays(d).At(new LocalTime(9, 0))), runs);
        }

        [Fact]
        public void DailyRepeatWindowPastMidnightRunsEveryDay()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoDaily)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Daily);
            info.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryNDays;
            info.EveryNDays = 1;
            // Every 12 hours from 09:00 until 08:00 the next morning.
            RepeatEvery(info, 12, new LocalTime(8, 0));

            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2027, 1, 6, 8, 0), 4);

            Assert.Equal(new[] { new LocalDateTime(2027, 1, 6, 9, 0), new LocalDateTime(2027, 1, 6, 21, 0), new LocalDateTime(2027, 1, 7, 9, 0), new LocalDateTime(2027, 1, 7, 21, 0) }, runs);
        }

        [Fact]
        public void WeeklyOnSundayAndMonday()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoWeekly)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Weekly);
            info.EveryNWeeks = 1;
            info.IsDayOfWeek = new[] { true, true, false, false, false, false, false };

            // From Wednesday 6 January 2027.
            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2027, 1, 6, 8, 0), 4);

            Assert.Equal(new[] { 10, 11, 17, 18 }.Select(d => new LocalDateTime(2027, 1, d, 9, 0)), runs);
        }

        [Fact]
        public void MonthlyOnTheSecondTuesday()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoMonthly)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Monthly);
            info.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.RelativeDayOfMonth;
            info.RelativeWeekOfMonth = ReportScheduleInfo.WeekOfMonthType.Second;
            info.RelativeDayOfWeek = ReportScheduleInfo.DayOfWeekType.Tuesday;
            info.RelativeEveryNMonths = 1;

            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2027, 1, 1, 8, 0), 3);

            Assert.Equal(new[] { new LocalDateTime(2027, 1, 12, 9, 0), new LocalDateTime(2027, 2, 9, 9, 0), new LocalDateTime(2027, 3, 9, 9, 0) }, runs);
        }

        [Fact]
        public void MonthlyOnTheFifteenthEveryThreeMonths()
        {
            PageInfo pageInfo = LoadWithReport(wrExportType.Csv);
            var scheduler = new ReportScheduler(pageInfo);
            string jobId = scheduler.CreateMonthlyScheduleByNumericDay("Quarterly", 3, 15, new DateTime(2030, 1, 2), new TimeSpan(9, 0, 0));
            ReportScheduleInfo info = scheduler.GetReportScheduleInfoByJobId(jobId);
            scheduler.KillJob(0, new Guid(jobId));

            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2030, 1, 2, 8, 0), 3);

            Assert.Equal(new[] { new LocalDateTime(2030, 1, 15, 9, 0), new LocalDateTime(2030, 4, 15, 9, 0), new LocalDateTime(2030, 7, 15, 9, 0) }, runs);
        }

        [Fact]
        public void MonthlyOnThe31stRepeatsWithinThatDay()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoMonthly)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Monthly);
            info.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.SpecificDayOfMonth;
            info.SpecificDayOfMonth = 31;
            info.SpecificEveryNMonths = 1;
            RepeatEvery(info, 1, new LocalTime(11, 0));

            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2027, 1, 31, 8, 0), 4);

            Assert.Equal(new[] { 9, 10, 11 }.Select(h => new LocalDateTime(2027, 1, 31, h, 0)).Append(new LocalDateTime(2027, 2, 28, 9, 0)), runs);
        }

        [Fact]
        public void YearlyOnTheSecondTuesdayOfMarch()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoYearly)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Yearly);
            info.YearlyPattern = ReportScheduleInfo.YearlyPatternType.RelativeDayOfYear;
            info.RelativeWeekOfMonth = ReportScheduleInfo.WeekOfMonthType.Second;
            info.RelativeDayOfWeek = ReportScheduleInfo.DayOfWeekType.Tuesday;
            info.RelativeMonthOfYear = 3;

            // From April 2027, after this year's date (9 March): the first run is next year's.
            List<LocalDateTime> runs = Runs(info, pageInfo, new LocalDateTime(2027, 4, 1, 8, 0), 2);

            Assert.Equal(new[] { new LocalDateTime(2028, 3, 14, 9, 0), new LocalDateTime(2029, 3, 13, 9, 0) }, runs);
        }

        [Fact]
        public void YearlyOnThe29thOfFebruaryRunsOnThe28thInOtherYears()
        {
            PageInfo pageInfo = TestConfig.Load();
            var info = (ReportScheduleInfoYearly)NewSchedule(pageInfo, ReportScheduleInfo.RecurrencePatternType.Yearly);
            info.YearlyPattern = ReportScheduleInfo.YearlyPatternType.SpecificDayOfYear;
            info.SpecificMonthOfYear = 2;
            info.SpecificDayOfMonth = 29;

            Assert.Equal(new[] { new LocalDateTime(2027, 2, 28, 9, 0), new LocalDateTime(2028, 2, 29, 9, 0), new LocalDateTime(2029, 2, 28, 9, 0) },
                Runs(info, pageInfo, new LocalDateTime(2027, 1, 1, 8, 0), 3));
            // From March 2027, after this year's date: the first run is on the leap day of 2028.
            Assert.Equal(new[] { new LocalDateTime(2028, 2, 29, 9, 0) }, Runs(info, pageInfo, new LocalDateTime(2027, 3, 1, 8, 0), 1));
        }
    }
}
