/*
 * Holds one ETL job's settings, turns an EtlRecurrencePackage into a ReportScheduleInfo, and
 * creates, updates or deletes the matching job through ReportScheduler. SetSchedulerInfo must run
 * first: it stores the package in a field and builds ScheduleInfo without contacting the scheduler
 * service. ScheduleAndSave then loads and validates the report. It either runs the job at once, or
 * adds or updates the scheduled job for an enabled ETL and copies its id into JobId, or deletes
 * any existing job for a disabled one, and then saves the setup data. UpdateJobPageInfo re-sends
 * the existing ScheduleInfo to the job named by JobId and does not use the package.
 */
using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// ETL job object.
    /// </summary>
    public class EtlJobObject
    {
        private static Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Shared context passed to every ReportSchedule, ReportScheduler and report load made
        /// here. It also carries the report and setup data that CreateReportSchedule changes.
        /// </summary>
        private PageInfo pageInfo;
        /// <summary>
        /// Stays null until SetSchedulerInfo assigns it. CreateReportSchedule and ScheduleAndSave
        /// read it, so either one fails if they are called before that.
        /// </summary>
        private EtlRecurrencePackage recurrencePackage;

        /// <summary>
        /// Gets or sets the name of the ETL job.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the target DataSource identifier.
        /// </summary>
        public int DataSourceId { get; set; }

        /// <summary>
        /// Gets or sets the target Schema.ObjectName or just ObjectName.
        /// </summary>
        /// <remarks>This is applicable depending on the target datasource which could we SS or an ITO.</remarks>
        public string ObjectName { get; set; }

        /// <summary>
        /// Gets or sets the report name.
        /// </summary>
        public string ReportName { get; set; }

        /// <summary>
        /// Gets or sets the job Id.
        /// </summary>
        public Guid JobId { get; set; }

        /// <summary>
        /// Gets or sets the Schedule info.
        /// </summary>
        public ReportScheduleInfo ScheduleInfo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the ETL job is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the ETL job should clear the existing target data first.
        /// </summary>
        public bool ClearExistingData { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pageInfo">PageInfo.</param>
        public EtlJobObject(PageInfo pageInfo)
        {
            // Only the context is stored. The job fields are filled by the caller or by
            // EtlJobObjectCollection.
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Schedule once and save ETL job.
        /// </summary>
        public void ScheduleAndSave()
        {
            // The report is looked up by ReportName, so ReportName must be set before this is
            // called.
            var report = pageInfo.ReportObjectFactory.LoadFromRepository(ReportName, false, null, true);
            pageInfo.ReportObjectFactory.Active = report;

            // Temp save for validation
            pageInfo.ReportObjectFactory.SaveToApi(report);

            // Do not send duplicate name errors!!
            var reportDesignerMode = pageInfo.SetupData.ReportDesignerMode;
            // The mode is switched only around the ValidateEtl call and restored right after it.
            // If ValidateEtl throws, the ETL mode and data source id stay in SetupData.
            pageInfo.SetupData.ReportDesignerMode = wrReportDesignerMode.Etl;
            pageInfo.SetupData.EtlDataSourceId = DataSourceId;
            report.ValidateEtl(true, "ReportErrorsEtlEditReport", false, false);
            pageInfo.SetupData.ReportDesignerMode = reportDesignerMode;

            // ScheduleInfo here is the one built by SetSchedulerInfo. Because of the early return,
            // an immediate run neither changes JobId nor calls SaveAdminData.
            if (ScheduleInfo.IsImmediate)
            {
                CreateReportSchedule();
                return;
            }

            // Schedule and Save in background service, this will throw a WrUserMessage on scheduler failure.
            if (IsEnabled)
            {
                // This call contacts the service. With a jobId already in the package it updates
                // that job. Otherwise AddReport writes a new jobId and hostIdx into the package.
                CreateReportSchedule();

                // Parses the id string the scheduler now holds in the package. For example, a
                // freshly added job's id string becomes the JobId that SaveData later stores.
                JobId = new Guid(recurrencePackage.jobId);
            }
            else
            {
                // If not enabled delete existing schedule
                if (!string.IsNullOrEmpty(recurrencePackage.jobId)
                    && new Guid(recurrencePackage.jobId) != Guid.Empty)
                {
                    // Deletion happens only when the package carries a non-empty id that is not
                    // the all-zero Guid. SetSchedulerInfo copies JobId there, or null when JobId
                    // is Guid.Empty.
                    logger.Info("Delete existing scheduled job #" + recurrencePackage.jobId + " for ETL " + Name);
                    var scheduler = new ReportScheduler(pageInfo, false);
                    scheduler.DeleteSchedulerJob(recurrencePackage.jobId, false, true);

                    // Cleared so that a later CreateReportSchedule on the same package adds a new
                    // job instead of updating the deleted one.
                    recurrencePackage.jobId = null;
                }

                // A disabled job is always left with Guid.Empty, which SaveData writes as the
                // all-zero Guid string.
                JobId = Guid.Empty;
            }

            // Persists the setup data after JobId has been updated in either branch.
            pageInfo.SetupData.SaveAdminData();
        }

        /// <summary>
        /// Maps the relative position tag to an enum, comparing case-sensitively. Unknown tags,
        /// including null, fall back to First; for example "last" gives Last and "Last" gives
        /// First.
        /// </summary>
        private static ReportScheduleInfo.WeekOfMonthType GetWeekOfMonth(string tag)
        {
            switch (tag)
            {
                case "first":
                    return ReportScheduleInfo.WeekOfMonthType.First;
                case "second":
                    return ReportScheduleInfo.WeekOfMonthType.Second;
                case "third":
                    return ReportScheduleInfo.WeekOfMonthType.Third;
                case "fourth":
                    return ReportScheduleInfo.WeekOfMonthType.Fourth;
                case "last":
                    return ReportScheduleInfo.WeekOfMonthType.Last;
                default:
                    return ReportScheduleInfo.WeekOfMonthType.First;
            }
        }

        /// <summary>
        /// Case-sensitive mapping of day tags. Anything unrecognised, such as "Mon" or null,
        /// becomes Day.
        /// </summary>
        private static ReportScheduleInfo.DayOfWeekType GetDayOfWeek(string tag)
        {
            switch (tag)
            {
                case "day":
                    return ReportScheduleInfo.DayOfWeekType.Day;
                case "weekday":
                    return ReportScheduleInfo.DayOfWeekType.Weekday;
                case "weekendday":
                    return ReportScheduleInfo.DayOfWeekType.Weekendday;
                case "sun":
                    return ReportScheduleInfo.DayOfWeekType.Sunday;
                case "mon":
                    return ReportScheduleInfo.DayOfWeekType.Monday;
                case "tue":
                    return ReportScheduleInfo.DayOfWeekType.Tuesday;
                case "wed":
                    return ReportScheduleInfo.DayOfWeekType.Wednesday;
                case "thu":
                    return ReportScheduleInfo.DayOfWeekType.Thursday;
                case "fri":
                    return ReportScheduleInfo.DayOfWeekType.Friday;
                case "sat":
                    return ReportScheduleInfo.DayOfWeekType.Saturday;
                default:
                    return ReportScheduleInfo.DayOfWeekType.Day;
            }
        }

        /// <summary>
        /// Sets the schedule info of the ETL job from a recurrence package.
        /// </summary>
        /// <param name="recurrencePackage">Recurrence Package.</param>
        /// <param name="executeOnce">Execute once.</param>
        public void SetSchedulerInfo(EtlRecurrencePackage recurrencePackage, bool executeOnce)
        {
            // Carries the current JobId into the package so that CreateReportSchedule later
            // updates the existing job. An empty JobId becomes null, which leads to a new job
            // being added.
            recurrencePackage.jobId = (this != null && JobId != Guid.Empty ? JobId.ToString() : null);
            recurrencePackage.reportName = ReportName;
            if(executeOnce)
            {
                // A one-off run is forced to the "once" pattern. Its jobId is cleared, so it is
                // always added as a new job and never overwrites the recurring one.
                recurrencePackage.isImmediate = true;
                recurrencePackage.recurrencePattern = "once";
                recurrencePackage.jobId = null;
            }

            this.recurrencePackage = recurrencePackage;

            // Passing false builds ScheduleInfo only and makes no call to the scheduler service.
            CreateReportSchedule(false);
        }

        /// <summary>
        /// Update the Report XML of existing ETL schedule in SchedulerJobRecurrences table.
        /// Call this from Admin ETL Report page when saving.
        /// </summary>
        public void UpdateJobPageInfo()
        {
            // Needs ScheduleInfo to be non-null and JobId to name an existing job. The package is
            // not read here.
            var scheduler = new ReportScheduler(pageInfo, false);

            // Create ReportSchedule and deserialize Xml into it.
            var reportScheduler = new ReportSchedule(pageInfo);
            // The schedule is rebuilt from the XML of the current ScheduleInfo rather than from a
            // recurrence package.
            reportScheduler.LoadXml(ScheduleInfo.GetXml());

            // Save the Report so its Xml is updated
            var report = pageInfo.ReportObjectFactory.LoadFromRepository(ReportName, false, null, true);
            // The export type is set before SaveToApi, so the saved report carries the ETL export
            // type.
            report.ExportType = wrExportType.Etl;
            pageInfo.ReportObjectFactory.SaveToApi(report);

            // Update Scheduler
            var hostIdx = scheduler.GetHostIdxForJob(JobId, true);
            // The host index is looked up from JobId because no package here holds it.
            scheduler.UpdateSchedule(hostIdx, JobId.ToString(), reportScheduler);

            // No logging because too many of these calls
        }

        /// <summary>
        /// Copies every package field into a fresh ScheduleInfo of the subtype chosen by the
        /// pattern string, and applies parameters and filters to pageInfo.Report. Only when
        /// createScheduleInService is true does it also add or update the job in the service. It
        /// returns the same object it assigns to ScheduleInfo.
        /// </summary>
        private ReportScheduleInfo CreateReportSchedule(bool createScheduleInService = true)
        {
            // Create schedule object
            var reportScheduler = new ReportSchedule(pageInfo);
            var recurrence = recurrencePackage;
            // The pattern string picks the ScheduleInfo subtype. The casts in the switch below
            // rely on this subtype matching RecurrencePattern, and a mismatch would throw
            // InvalidCastException.
            reportScheduler.CreateScheduleInfo(recurrence.recurrencePattern, true);
            pageInfo.Report.ExportType = wrExportType.Etl;

            // Load ReportScheduleInfo from recurrence pacakge
            ScheduleInfo = reportScheduler.ScheduleInfo;
            ScheduleInfo.SchedulerJobType = wrSchedulerJobType.ETL;
            ScheduleInfo.EtlName = Name;
            ScheduleInfo.ScheduleName = $"ETL: {Name}";
            ScheduleInfo.ReportName = ReportName;
            // Only the time of day is kept. For example, the default 1901-01-01 00:00 gives
            // midnight, and the date part of any value is dropped.
            ScheduleInfo.ScheduleTime = NodaTime.LocalDateTime.FromDateTime(recurrence.scheduleTime).TimeOfDay;
            ScheduleInfo.IsImmediate = recurrence.isImmediate;

            // Repeat Every
            ScheduleInfo.RepeatEvery = recurrence.repeatEvery;
            if (recurrence.repeatEvery)
            {
                ScheduleInfo.RepeatEveryHours = recurrence.repeatEveryHours;
                ScheduleInfo.RepeatEveryMinutes = recurrence.repeatEveryMinutes;
                // Seconds are dropped, so an end time of 17:45:30 becomes 17:45.
                ScheduleInfo.RepeatEveryEndTime = new NodaTime.LocalTime(recurrence.repeatEveryEndTime.TimeOfDay.Hours, recurrence.repeatEveryEndTime.TimeOfDay.Minutes);
            }

            // Recurrence pattern
            switch (reportScheduler.ScheduleInfo.RecurrencePattern)
            {
                case ReportScheduleInfo.RecurrencePatternType.Once:
                    var reportScheduleInfoOnce = (ReportScheduleInfoOnce)ScheduleInfo;
                    if (recurrence.isImmediate)
                    {
                        reportScheduleInfoOnce.OncePattern = ReportScheduleInfo.OncePatternType.Immediately;
                    }
                    else
                    {
                        reportScheduleInfoOnce.OncePattern = ReportScheduleInfo.OncePatternType.SpecificDate;
                        // Only the date is kept. The package default of DateTime(0) gives
                        // 0001-01-01.
                        reportScheduleInfoOnce.OnceSpecificDate = NodaTime.LocalDateTime.FromDateTime(recurrence.onceDate).Date;
                    }
                    break;

                case ReportScheduleInfo.RecurrencePatternType.Daily:
                    var rsidh = (ReportScheduleInfoDaily)ScheduleInfo;
                    // When the flag is false, dailyEveryNDays is ignored and the job runs on every
                    // weekday.
                    if (recurrence.isDailyEveryNDays)
                    {
                        rsidh.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryNDays;
                        rsidh.EveryNDays = recurrence.dailyEveryNDays;
                    }
                    else
                    {
                        rsidh.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryWeekday;
                    }
                    break;

                case ReportScheduleInfo.RecurrencePatternType.Weekly:
                    var reportScheduleInfoWeekly = (ReportScheduleInfoWeekly)ScheduleInfo;
                    reportScheduleInfoWeekly.EveryNWeeks = recurrence.weeklyEveryNWeeks;
                    // Exactly seven entries are copied, so weeklyDayOfWeek must be non-null and
                    // hold at least seven values.
                    for (int i = 0; i < 7; i++)
                    {
                        reportScheduleInfoWeekly.IsDayOfWeek[i] = recurrence.weeklyDayOfWeek[i];
                    }
                    break;

                case ReportScheduleInfo.RecurrencePatternType.Monthly:
                    var reportScheduleInfoMonthly = (ReportScheduleInfoMonthly)ScheduleInfo;
                    if (recurrence.isSpecificDayOfMonth)
                    {
                        reportScheduleInfoMonthly.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.SpecificDayOfMonth;
                        // The specific-day branch reads only the specific fields, and the relative
                        // branch only the relative ones. The fields of the other branch are left
                        // at their defaults.
                        reportScheduleInfoMonthly.SpecificDayOfMonth = recurrence.monthlySpecificDayNumber;

                        // recurrence.monthlySpecificEveryNMonths is set to zero after clicking on specific day radio and then relative radio.
                        reportScheduleInfoMonthly.SpecificEveryNMonths = recurrence.monthlySpecificEveryNMonths;
                    }
                    else
                    {
                        reportScheduleInfoMonthly.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.RelativeDayOfMonth;

                        reportScheduleInfoMonthly.RelativeWeekOfMonth = GetWeekOfMonth(recurrence.monthlyDayPosition);
                        reportScheduleInfoMonthly.RelativeDayOfWeek = GetDayOfWeek(recurrence.monthlyDayOfWeek);
                        reportScheduleInfoMonthly.RelativeEveryNMonths = recurrence.monthlyRelativeEveryNMonths;
                    }

                    break;

                case ReportScheduleInfo.RecurrencePatternType.Yearly:
                    var reportScheduleInfoYearly = (ReportScheduleInfoYearly)ScheduleInfo;
                    if (recurrence.isSpecificDayOfYear)
                    {
                        reportScheduleInfoYearly.YearlyPattern = ReportScheduleInfo.YearlyPatternType.SpecificDayOfYear;

                        // The month arrives as a string and is parsed, so "3" becomes 3. A null or
                        // non-numeric value throws here.
                        reportScheduleInfoYearly.SpecificMonthOfYear = int.Parse(recurrence.yearlySpecificMonth);
                        reportScheduleInfoYearly.SpecificDayOfMonth = recurrence.yearlySpecificDayNumber;
                    }
                    else
                    {
                        reportScheduleInfoYearly.YearlyPattern = ReportScheduleInfo.YearlyPatternType.RelativeDayOfYear;

                        reportScheduleInfoYearly.RelativeWeekOfMonth = GetWeekOfMonth(recurrence.yearlyRelativeDayPosition);
                        reportScheduleInfoYearly.RelativeDayOfWeek = GetDayOfWeek(recurrence.yearlyRelativeDayOfWeek);
                        reportScheduleInfoYearly.RelativeMonthOfYear = int.Parse(recurrence.yearlyRelativeMonth);
                    }
                    break;
            }

            // Range
            ScheduleInfo.RangeStartDate = NodaTime.LocalDateTime.FromDateTime(recurrence.rangeStartDate).Date;
            // An immediate job is always given no end date, whatever the range flags say.
            // Otherwise isRangeNoEnd is checked before isRangeEndNOccurences, and the end date is
            // used only when both are false.
            if (recurrence.isRangeNoEnd || ScheduleInfo.IsImmediate)
            {
                ScheduleInfo.RecurrenceRange = ReportScheduleInfo.RecurrenceRangeType.NoEndDate;
            }
            else if (recurrence.isRangeEndNOccurences)
            {
                ScheduleInfo.RecurrenceRange = ReportScheduleInfo.RecurrenceRangeType.EndAfterNOccurences;
                ScheduleInfo.RangeNOccurences = recurrence.rangeOccurrenceNumber;
            }
            else
            {
                ScheduleInfo.RecurrenceRange = ReportScheduleInfo.RecurrenceRangeType.EndByDate;
                ScheduleInfo.RangeEndDate = NodaTime.LocalDateTime.FromDateTime(recurrence.rangeEndDate).Date;
            }

            // Parameters and Filters
            if (recurrence.parameters != null)
            {
                // The parameter collection is created before it is filled. A null package
                // collection leaves the report's existing parameters untouched.
                pageInfo.Report.CreateExecParameters();
                pageInfo.Report.ExecParameters.SetFromCollection(recurrence.parameters, false);
            }

            if (recurrence.filters != null)
            {
                pageInfo.Report.Filters.SetFilters(recurrence.filters.DelimitedString, true, false);
            }

            // It's confusing but this is the only way to get MailScheduledReports to output to MailPages 
            pageInfo.SetupData.General.IsEmailScheduledReports = false;

            // SetSchedulerInfo passes false. ScheduleAndSave uses the default true, so only that
            // path reaches the service.
            if (createScheduleInService)
            {
                // Create ReportScheduler
                var scheduler = new ReportScheduler(pageInfo, false);

                try
                {
                    // Any failure of the connection test is replaced by a WrUserMessage with a
                    // fixed key, and the original exception is not kept.
                    scheduler.TestConnection();
                }
                catch
                {
                    throw new WrUserMessage("EtlSchedulerConnectionError", new string[0]);
                }

                // Update or Add a scheduler job
                if (!string.IsNullOrWhiteSpace(recurrence.jobId))
                {
                    // A non-blank jobId updates that job on recurrence.hostIdx. This relies on
                    // hostIdx still matching the job.
                    scheduler.UpdateSchedule(recurrence.hostIdx, recurrence.jobId, reportScheduler);
                    logger.Info("Update ETL schedule for " + Name + " job #" + recurrence.jobId);
                }
                else
                {
                    // The new id and host index are written back into the package through out
                    // parameters. ScheduleAndSave reads that id right after this method returns.
                    scheduler.AddReport(reportScheduler, out recurrence.jobId, out recurrence.hostIdx);
                    logger.Info("Create ETL schedule for " + Name + " job #" + recurrence.jobId);
                }
            }

            // The callers in this class ignore the return value and read the ScheduleInfo property
            // instead.
            return ScheduleInfo;
        }
    }
}
