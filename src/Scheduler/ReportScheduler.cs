/*
 * Builds report schedules, hands them to a remote scheduler back end, and passes job queries and
 * data requests through to that back end. Every Create* overload fills in fixed arguments and
 * calls a once, daily, weekly, monthly or yearly builder. Each builder makes a ReportSchedule for
 * its pattern, applies name, email and range with SetCommonValues and SetRecurrenceRangeInfo, sets
 * the pattern fields and start time, runs ValidateSchedule and submits through AddReport. The back
 * end is chosen once from the page's setup hosts. Jobs are addressed by a host index, the position
 * of that host's list in GetJobList or GetEtlJobList, together with a job id, and several lookups
 * walk those lists to find the host. Shared state is the PageInfo, whose setup email flag and
 * report are written here, and a static SchedulerJobCache that remembers cache-job lookups across
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using NodaTime;
using QuaneVo.Api.Composite.Chained;
using QuaneVo.Api.ExpressView;

namespace QuaneVo.Api.Scheduler
{
    /// <summary>
    /// An instance keeps one PageInfo and one back end object for its whole life, but reads the
    /// page's active report at the moment each method runs. Changing the active report between
    /// calls therefore changes what the next schedule validates against and submits.
    /// </summary>
    public class ReportScheduler
    {
        /// <summary>
        /// Assigned only in Initialize. It is read for the active report and setup data, and
        /// written by SetCommonValues, RecreateReportScheduleInfo, SetFilters and
        /// SetExecParameters.
        /// </summary>
        private PageInfo pageInfo;
        /// <summary>
        /// Assigned once in Initialize. Methods that cast it to ReportSchedulerServiceInterface
        /// throw InvalidCastException when GetObject returned some other subclass.
        /// </summary>
        private ReportSchedulerInterfaceBase reportSchedulerInterface;

        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        static Logger logger = QuaneVo.Api.Common.Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Picks the host string from setup data: the synchronous host only when isSynchronous is
        /// true and that host is set, otherwise the schedule host.
        /// </summary>
        public ReportScheduler(PageInfo pageInfo, bool isSynchronous = false)
        {
            // Example: with isSynchronous true and an empty SynchronousRemotingHost, the schedule
            // host is used, but isSynchronous is still passed on as true.
            Initialize(pageInfo, 
                    isSynchronous && !String.IsNullOrEmpty(pageInfo.SetupData.General.SynchronousRemotingHost)
                        ? pageInfo.SetupData.General.SynchronousRemotingHost
                        : pageInfo.SetupData.General.ScheduleRemotingHost,
                    isSynchronous);
        }

        /// <summary>
        /// Uses the caller's host string as given and always builds a non-synchronous back end.
        /// </summary>
        public ReportScheduler(PageInfo pageInfo, string hostsStr)
        {
            Initialize(pageInfo, hostsStr, false);
        }

        /// <summary>
        /// Shared by both constructors. It must run before any other method, because every call
        /// goes through reportSchedulerInterface.
        /// </summary>
        private void Initialize(PageInfo pageInfo, string hostsStr, bool isSynchronous)
        {
            this.pageInfo = pageInfo;

            // The host string and the synchronous flag decide which back end object GetObject
            // returns. The index of a host in that object's host list is the hostIdx used by the
            // rest of the class.
            reportSchedulerInterface = ReportSchedulerInterfaceBase.GetObject(pageInfo, hostsStr, isSynchronous);
        }

        /// <summary>
        /// Sets the schedule name and the email fields that every builder shares. It also writes
        /// the page-wide IsEmailScheduledReports flag, so the last schedule built decides that
        /// setting for the whole PageInfo.
        /// </summary>
        protected void SetCommonValues(ReportScheduleInfo info, string name, SchedulerEmailInfo emailInfo)
        {
            info.ScheduleName = name;
            // A null emailInfo turns scheduled email off and leaves the info's email lists and
            // subject untouched.
            if (emailInfo == null)
            {
                pageInfo.SetupData.General.IsEmailScheduledReports = false;
            }
            else
            {
                pageInfo.SetupData.General.IsEmailScheduledReports = true;

                // Each address list is appended only when non-null; AddRange adds to whatever the
                // list already holds rather than replacing it.
                if (emailInfo.toAddrs != null)
                {
                    info.EmailToList.AddRange(emailInfo.toAddrs);
                }
                if (emailInfo.ccAddrs != null)
                {
                    info.EmailCcList.AddRange(emailInfo.ccAddrs);
                }
                if (emailInfo.bccAddrs != null)
                {
                    info.EmailBccList.AddRange(emailInfo.bccAddrs);
                }
                if (emailInfo.replyToAddrs != null)
                {
                    info.EmailReplyToList.AddRange(emailInfo.replyToAddrs);
                }

                // A null or empty subject or body falls back to the setup default, so an empty
                // string cannot be used to send a blank subject.
                info.EmailSubject = String.IsNullOrEmpty(emailInfo.subject)
                                      ? pageInfo.SetupData.General.ReportScheduleEmailSubject
                                      : emailInfo.subject;
                info.EmailBody = String.IsNullOrEmpty(emailInfo.body)
                                      ? pageInfo.SetupData.General.ReportScheduleEmailBody
                                      : emailInfo.body;
            }
        }

        /// <summary>
        /// Chooses the range type in a fixed order: no end date first, then a positive occurrence
        /// count, and only then an end date.
        /// </summary>
        protected void SetRecurrenceRangeInfo(ReportScheduleInfo info,
                                            LocalDate rangeStartDate,
                                            bool rangeNoEndDate,
                                            int rangeEndAfterOccurrences,
                                            LocalDate? rangeEndDate)
        {
            info.RangeStartDate = rangeStartDate;
            // When rangeNoEndDate is true, the occurrence count and end date are ignored even if
            // they are set.
            if (rangeNoEndDate)
            {
                info.RecurrenceRange = ReportScheduleInfo.RecurrenceRangeType.NoEndDate;
            }
            else
            {
                // A count of zero or below does not mean "no limit"; it falls through to the
                // end-by-date branch.
                if (rangeEndAfterOccurrences > 0)
                {
                    info.RecurrenceRange = ReportScheduleInfo.RecurrenceRangeType.EndAfterNOccurences;
                    info.RangeNOccurences = rangeEndAfterOccurrences;
                }
                else
                {
                    info.RecurrenceRange = ReportScheduleInfo.RecurrenceRangeType.EndByDate;
                    // With rangeNoEndDate false, a count of 0 and a null end date, reading .Value
                    // throws InvalidOperationException. For example,
                    // CreateEveryWeekdaySchedule(name, start, 0) throws here.
                    info.RangeEndDate = rangeEndDate.Value;
                }
            }
        }

        /// <summary>
        /// The only check made before submission: it reads the active report's export type and
        /// rejects Html, whatever the schedule pattern.
        /// </summary>
        protected void ValidateSchedule()
        {
            if (pageInfo.ReportObjectFactory.Active.ExecExportType == wrExportType.Html)
            {
                throw new Exception("HTML Output type is not supported for scheduled reports");
            }
        }

        // return the jobId
        public string CreateImmediateSchedule(string name, SchedulerEmailInfo emailInfo)
        {
            // Builds a Once schedule and sets only the name and email fields on top of what
            // CreateScheduleInfo produced. No date or time is assigned here.
            var reportSchedule = new ReportSchedule(pageInfo);
            reportSchedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, false);
            var info = reportSchedule.ScheduleInfo;

            SetCommonValues(info, name, emailInfo);

            // This runs after SetCommonValues, so the page's email flag is already written when
            // the Html check throws.
            ValidateSchedule();

            string jobId;
            int hostIdx;
            AddReport(reportSchedule, out jobId, out hostIdx);

            return jobId;
        }

        // return the jobId
        public string CreateOnceScheduleByDateTime(DateTime schedDateTime, string name, 
                                                    TimeSpan? schedTime = null,
                                                    SchedulerEmailInfo emailInfo = null)
        {
            // Validates first, so an Html report fails before any schedule object is built or the
            // page's email flag is changed.
            ValidateSchedule();

            var reportSchedule = new ReportSchedule(pageInfo);
            reportSchedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, false);
            var info = (ReportScheduleInfoOnce) reportSchedule.ScheduleInfo;

            SetCommonValues(info, name, emailInfo);

            // Marks the schedule as a specific-date run, so OnceSpecificDate and ScheduleTime
            // below are the values that take effect.
            info.OncePattern = ReportScheduleInfo.OncePatternType.SpecificDate;
            // Keeps only the calendar date; the time part is handled separately by
            // ScheduleTimeFromDateTimeSchedule.
            info.OnceSpecificDate = LocalDateTime.FromDateTime(schedDateTime).Date;

            // schedTime, when given, replaces the time of schedDateTime. For example, a
            // schedDateTime at 09:15 with a schedTime of 14:30 runs at 14:30; with schedTime null
            // it runs at 09:15.
            info.ScheduleTime = ScheduleTimeFromDateTimeSchedule(schedDateTime, schedTime);

            ValidateSchedule();

            string jobId;
            int hostIdx;
            AddReport(reportSchedule, out jobId, out hostIdx);

            return jobId;
        }

        /// <summary>
        /// Runs every weekday from rangeStartDate with no end. The 0 passed for everyNDays is
        /// ignored, because the weekday pattern never reads it.
        /// </summary>
        public string CreateEveryWeekdaySchedule(string name,
                                                    DateTime rangeStartDate, TimeSpan? schedTime = null,
                                                   SchedulerEmailInfo emailInfo = null)
        {
            return CreateDailySchedule(name, true, 0, 
                                        rangeStartDate,
                                        true, 0, null,
                                        emailInfo, schedTime);
        }

        /// <summary>
        /// Ends after N runs. N must be positive, because 0 or less with no end date throws in
        /// SetRecurrenceRangeInfo.
        /// </summary>
        public string CreateEveryWeekdaySchedule(string name,
                                                    DateTime rangeStartDate, int rangeEndAfterNOccurrences,
                                                    TimeSpan? schedTime = null,
                                                   SchedulerEmailInfo emailInfo = null)
        {
            return CreateDailySchedule(name, true, 0,
                                        rangeStartDate,
                                        false, rangeEndAfterNOccurrences, null,
                                        emailInfo, schedTime);
        }

        /// <summary>
        /// Ends by rangeEndDate. Only its date is kept; its time of day is dropped.
        /// </summary>
        public string CreateEveryWeekdaySchedule(string name,
                                                DateTime rangeStartDate, DateTime rangeEndDate,
                                                TimeSpan? schedTime = null,
                                                SchedulerEmailInfo emailInfo = null)
        {
            return CreateDailySchedule(name, true, 0,
                                        rangeStartDate,
                                        false, 0, rangeEndDate,
                                        emailInfo, schedTime);
        }

        /// <summary>
        /// Runs every everyNDays days with no end. The interval is stored as given, with no range
        /// check here.
        /// </summary>
        public string CreateEveryNDaySchedule(string name, int everyNDays,
                                                    DateTime rangeStartDate, TimeSpan? schedTime = null,
                                                   SchedulerEmailInfo emailInfo = null)
        {
            return CreateDailySchedule(name, false, everyNDays,
                                        rangeStartDate,
                                        true, 0, null,
                                        emailInfo, schedTime);
        }

        /// <summary>
        /// Every-N-days with an occurrence limit. The same rule applies: the count must be
        /// positive.
        /// </summary>
        public string CreateEveryNDaySchedule(string name, int everyNDays,
                                                    DateTime rangeStartDate, int rangeEndAfterNOccurrences,
                                                    TimeSpan? schedTime = null,
                                                   SchedulerEmailInfo emailInfo = null)
        {
            return CreateDailySchedule(name, false, everyNDays,
                                        rangeStartDate,
                                        false, rangeEndAfterNOccurrences, null,
                                        emailInfo, schedTime);
        }

        /// <summary>
        /// Every-N-days ending by a date.
        /// </summary>
        public string CreateEveryNDaySchedule(string name, int everyNDays,
                                                DateTime rangeStartDate, DateTime rangeEndDate,
                                                TimeSpan? schedTime = null,
                                                SchedulerEmailInfo emailInfo = null)
        {
            return CreateDailySchedule(name, false, everyNDays,
                                        rangeStartDate,
                                        false, 0, rangeEndDate,
                                        emailInfo, schedTime);
        }

        /// <summary>
        /// The common daily builder behind the weekday and every-N-days overloads. It returns the
        /// job id produced by AddReport.
        /// </summary>
        public string CreateDailySchedule(string name, bool everyWeekday,
                                            int everyNDays,
                                            DateTime rangeStartDate,
                                            bool rangeNoEndDate,
                                            int rangeEndAfterNOccurrences,
                                            DateTime? rangeEndDate,
                                            SchedulerEmailInfo emailInfo = null,
                                            TimeSpan? schedTime = null)
        {
            var reportSchedule1 = new ReportSchedule(pageInfo);
            reportSchedule1.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Daily, false);
            var info = (ReportScheduleInfoDaily) reportSchedule1.ScheduleInfo;

            SetCommonValues(info, name, emailInfo);

            // Converts both dates to NodaTime local dates, keeping only the date fields of the
            // DateTime whatever its Kind. A null end date stays null.
            SetRecurrenceRangeInfo(info,
                                    LocalDateTime.FromDateTime(rangeStartDate).Date,
                                    rangeNoEndDate, 
                                    rangeEndAfterNOccurrences, 
                                    rangeEndDate == null 
                                        ? (LocalDate?) null 
                                        : LocalDateTime.FromDateTime(rangeEndDate.Value).Date);

            // everyNDays is stored only in the EveryNDays branch.
            if (everyWeekday)
            {
                info.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryWeekday;
            }
            else
            {
                info.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryNDays;
                info.EveryNDays = everyNDays;
            }
            // The start time of each run is taken from rangeStartDate's time of day unless
            // schedTime is given.
            info.ScheduleTime = ScheduleTimeFromDateTimeSchedule(rangeStartDate, schedTime);

            // Validation happens after the info is fully built but before anything is sent to a
            // host.
            ValidateSchedule();

            string jobId;
            int hostIdx;
            AddReport(reportSchedule1, out jobId, out hostIdx);

            return jobId;
        }

        /// <summary>
        /// Weekly schedule with no end. The interval and the day list are passed through unchanged.
        /// </summary>
        public string CreateWeeklySchedule(string name, int everyNWeeks,
                                            List<DayOfWeek> days,
                                            DateTime rangeStartDate,
                                            TimeSpan? schedTime = null,
                                            SchedulerEmailInfo emailInfo = null)
        {
            return CreateWeeklySchedule(name, everyNWeeks, days, rangeStartDate, true, 0, null, schedTime, emailInfo);
        }

        /// <summary>
        /// Weekly schedule that ends after N runs. N must be positive to avoid the null end date
        /// path that throws.
        /// </summary>
        public string CreateWeeklySchedule(string name, int everyNWeeks,
                                    List<DayOfWeek> days,
                                    DateTime rangeStartDate,
                                    int rangeEndAfterNOccurrences,
                                    TimeSpan? schedTime = null,
                                    SchedulerEmailInfo emailInfo = null)
        {
            return CreateWeeklySchedule(name, everyNWeeks, days, rangeStartDate, false, rangeEndAfterNOccurrences, null, schedTime, emailInfo);
        }

        /// <summary>
        /// Weekly schedule ending by a date. Passing null for rangeEndDate reaches
        /// rangeEndDate.Value in SetRecurrenceRangeInfo and throws.
        /// </summary>
        public string CreateWeeklySchedule(string name, int everyNWeeks,
                                            List<DayOfWeek> days,
                                            DateTime rangeStartDate,
                                            DateTime? rangeEndDate,
                                            TimeSpan? schedTime = null,
                                            SchedulerEmailInfo emailInfo = null)
        {
            return CreateWeeklySchedule(name, everyNWeeks, days, rangeStartDate, false, 0, rangeEndDate, schedTime, emailInfo);
        }

        /// <summary>
        /// The common weekly builder. days selects the weekdays; duplicate entries simply set the
        /// same flag again.
        /// </summary>
        public string CreateWeeklySchedule(string name, int everyNWeeks,
                                    List<DayOfWeek> days,
                                    DateTime rangeStartDate, 
                                    bool rangeNoEndDate, 
                                    int rangeEndAfterNOccurrences, 
                                    DateTime? rangeEndDate,
                                    TimeSpan? schedTime = null,
                                    SchedulerEmailInfo emailInfo = null)
        {
            var reportSchedule1 = new ReportSchedule(pageInfo);
            reportSchedule1.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Weekly, false);
            var info = (ReportScheduleInfoWeekly)reportSchedule1.ScheduleInfo;

            SetCommonValues(info, name, emailInfo);

            SetRecurrenceRangeInfo(info,
                        LocalDateTime.FromDateTime(rangeStartDate).Date,
                        rangeNoEndDate, 
                        rangeEndAfterNOccurrences, 
                        rangeEndDate == null ? (LocalDate?) null : LocalDateTime.FromDateTime(rangeEndDate.Value).Date);

            // Only flags are set to true here; flags for days not in the list keep whatever
            // CreateScheduleInfo gave them.
            foreach (var dayItem in days)
            {
                // Index 0 is Sunday through index 6 is Saturday. SetRecurrencePatternWeekly uses
                // the same order for its bool array.
                switch (dayItem) {
                    case DayOfWeek.Sunday:
                        info.IsDayOfWeek[0] = true;
                        break;
                    case DayOfWeek.Monday:
                        info.IsDayOfWeek[1] = true;
                        break;
                    case DayOfWeek.Tuesday:
                        info.IsDayOfWeek[2] = true;
                        break;
                    case DayOfWeek.Wednesday:
                        info.IsDayOfWeek[3] = true;
                        break;
                    case DayOfWeek.Thursday:
                        info.IsDayOfWeek[4] = true;
                        break;
                    case DayOfWeek.Friday:
                        info.IsDayOfWeek[5] = true;
                        break;
                    case DayOfWeek.Saturday:
                        info.IsDayOfWeek[6] = true;
                        break;                    
                };
                // The interval is written inside the loop, so an empty days list leaves
                // EveryNWeeks as CreateScheduleInfo set it and marks no day.
                info.EveryNWeeks = everyNWeeks;
            }

            info.ScheduleTime = ScheduleTimeFromDateTimeSchedule(rangeStartDate, schedTime);

            ValidateSchedule();

            string jobId;
            int hostIdx;
            AddReport(reportSchedule1, out jobId, out hostIdx);

            return jobId;
        }

        /// <summary>
        /// Gives the run time from schedTime when present, otherwise from the date's time of day.
        /// </summary>
        private LocalTime ScheduleTimeFromDateTimeSchedule(DateTime rangeStartDate, TimeSpan? schedTime)
        {
            // Only the Hours and Minutes components are used, so seconds are dropped and the days
            // part is ignored. For example, a TimeSpan of 1.02:30:45 becomes 02:30. A negative
            // TimeSpan gives negative components, which LocalTime rejects with an exception.
            if (schedTime != null)
                return new LocalTime(schedTime.Value.Hours, schedTime.Value.Minutes);
            else
                return LocalDateTime.FromDateTime(rangeStartDate).TimeOfDay;
        }

        /// <summary>
        /// Monthly on day numericDay of every everyNMonths months, with no end. The First/Day
        /// ordinal arguments are placeholders that are not used when numericDay is positive.
        /// </summary>
        public string CreateMonthlyScheduleByNumericDay(string name,
                                        int everyNMonths,
                                        int numericDay,
                                        DateTime rangeStartDate,
                                        TimeSpan? schedTime = null,
                                        SchedulerEmailInfo emailInfo = null)
        {
            return CreateMonthlySchedule(name,
                                everyNMonths,
                                numericDay,
                                ReportScheduleInfo.WeekOfMonthType.First,
                                ReportScheduleInfo.DayOfWeekType.Day,
                                rangeStartDate, 
                                true, 
                                0, null,
                                schedTime,
                                emailInfo);
        }

        /// <summary>
        /// Same as above, ending after N runs.
        /// </summary>
        public string CreateMonthlyScheduleByNumericDay(string name,
                                     int everyNMonths,
                                     int numericDay,
                                     DateTime rangeStartDate,
                                     int rangeEndAfterNOccurrences,
                                    TimeSpan? schedTime = null,
                                     SchedulerEmailInfo emailInfo = null)
        {
            return CreateMonthlySchedule(name,
                                    everyNMonths,
                                    numericDay,
                                    ReportScheduleInfo.WeekOfMonthType.First,
                                    ReportScheduleInfo.DayOfWeekType.Day,
                                    rangeStartDate,
                                    false,
                                    rangeEndAfterNOccurrences, null,
                                    schedTime,
                                    emailInfo);
        }

        /// <summary>
        /// Same as above, ending by a date.
        /// </summary>
        public string CreateMonthlyScheduleByNumericDay(string name,
                                      int everyNMonths,
                                      int numericDay,
                                      DateTime rangeStartDate,
                                      DateTime rangeEndDate,
                                      TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            return CreateMonthlySchedule(name,
                                    everyNMonths,
                                    numericDay,
                                    ReportScheduleInfo.WeekOfMonthType.First,
                                    ReportScheduleInfo.DayOfWeekType.Day,
                                    rangeStartDate,
                                    false,
                                    0, rangeEndDate,
                                    schedTime,
                                    emailInfo);
        }

        /// <summary>
        /// Monthly on a described day, for example the second Tuesday. Passing 0 as numericDay is
        /// what selects the relative pattern in CreateMonthlySchedule.
        /// </summary>
        public string CreateMonthlyScheduleByDescriptionDay(string name,
                                        int everyNMonths,
                                        ReportScheduleInfo.WeekOfMonthType ordinal,
                                        ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                        DateTime rangeStartDate,
                                        TimeSpan? schedTime = null,
                                        SchedulerEmailInfo emailInfo = null)
        {
            return CreateMonthlySchedule(name,
                                          everyNMonths,
                                          0,
                                          ordinal,
                                          dayOfWeek,
                                          rangeStartDate,
                                          true,
                                          0, null,
                                          schedTime,
                                          emailInfo);
        }

        /// <summary>
        /// Relative monthly day with an occurrence limit.
        /// </summary>
        public string CreateMonthlyScheduleByDescriptionDay(string name,
                                      int everyNMonths,
                                      ReportScheduleInfo.WeekOfMonthType ordinal,
                                      ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                      DateTime rangeStartDate,
                                      int rangeEndAfterNOccurrences,
                                      TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            return CreateMonthlySchedule(name,
                                          everyNMonths,
                                          0,
                                          ordinal,
                                          dayOfWeek,
                                          rangeStartDate,
                                          false,
                                          rangeEndAfterNOccurrences, null,
                                          schedTime,
                                          emailInfo);
        }

        /// <summary>
        /// Relative monthly day ending by a date. A null end date throws in SetRecurrenceRangeInfo.
        /// </summary>
        public string CreateMonthlyScheduleByDescriptionDay(string name,
                                      int everyNMonths,
                                      ReportScheduleInfo.WeekOfMonthType ordinal,
                                      ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                      DateTime rangeStartDate,
                                      DateTime? rangeEndDate,
                                      TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            return CreateMonthlySchedule(name,
                                          everyNMonths,
                                          0,
                                          ordinal,
                                          dayOfWeek,
                                          rangeStartDate,
                                          false,
                                          0, rangeEndDate,
                                          schedTime,
                                          emailInfo);
        }

        /// <summary>
        /// The common monthly builder. numericDay chooses between a numbered day and an ordinal
        /// weekday.
        /// </summary>
        public string CreateMonthlySchedule(string name,
                                      int everyNMonths,
                                      int numericDay,
                                      ReportScheduleInfo.WeekOfMonthType ordinal,
                                      ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                      DateTime rangeStartDate,
                                      bool rangeNoEndDate,
                                      int rangeEndAfterNOccurrences,
                                        DateTime? rangeEndDate,
                                        TimeSpan? schedTime = null,
                                        SchedulerEmailInfo emailInfo = null)
        {
            var reportSchedule = new ReportSchedule(pageInfo);
            reportSchedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Monthly, false);
            var info = (ReportScheduleInfoMonthly)reportSchedule.ScheduleInfo;
            
            SetCommonValues(info, name, emailInfo);

            SetRecurrenceRangeInfo(info,
                        LocalDateTime.FromDateTime(rangeStartDate).Date,
                        rangeNoEndDate, 
                        rangeEndAfterNOccurrences, 
                        rangeEndDate == null ? (LocalDate?) null : LocalDateTime.FromDateTime(rangeEndDate.Value).Date);

            // everyNMonths is written to both RelativeEveryNMonths and SpecificEveryNMonths.
            info.RelativeEveryNMonths = everyNMonths;
            info.SpecificEveryNMonths = everyNMonths;

            // A numericDay of 0 or less selects the relative pattern. A numeric overload called
            // with 0 therefore ends up scheduling First/Day instead of a numbered day.
            if (numericDay > 0)
            {
                // The day number is stored as given; nothing here checks it against the month's
                // length.
                info.SpecificDayOfMonth = numericDay;
                info.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.SpecificDayOfMonth;
            }
            else
            {
                info.RelativeWeekOfMonth = ordinal;
                info.RelativeDayOfWeek = dayOfWeek;
                info.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.RelativeDayOfMonth;
            }
            // As in the other builders, the run time comes from schedTime or from rangeStartDate's
            // time of day.
            info.ScheduleTime = ScheduleTimeFromDateTimeSchedule(rangeStartDate, schedTime);

            ValidateSchedule();

            string jobId;
            int hostIdx;
            AddReport(reportSchedule, out jobId, out hostIdx);

            return jobId;
        }

        /// <summary>
        /// Yearly on a fixed month and day, with the range flags passed through. Unlike
        /// CreateYearlySchedule it returns nothing, so the job id is not available to the caller.
        /// </summary>
        public void CreateYearlyScheduleByNumericDay(string name,
                                      int numericMonth,
                                      int numericDay,
                                      DateTime rangeStartDate,
                                      bool rangeNoEndDate,
                                      int rangeEndAfterNOccurrences,
                                      DateTime? rangeEndDate,
                                      TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            CreateYearlySchedule(name,
                                numericMonth,
                                numericDay,
                                ReportScheduleInfo.WeekOfMonthType.First,
                                ReportScheduleInfo.DayOfWeekType.Day, 
                                rangeStartDate,
                                rangeNoEndDate,
                                rangeEndAfterNOccurrences, rangeEndDate,
                                schedTime,
                                emailInfo);
        }

        /// <summary>
        /// Yearly on a fixed month and day, ending after N runs. The job id is not returned.
        /// </summary>
        public void CreateYearlyScheduleByNumericDay(string name,
                                        int numericMonth,
                                        int numericDay,
                                        DateTime rangeStartDate,
                                        int rangeEndAfterNOccurrences,
                                        TimeSpan? schedTime = null,
                                        SchedulerEmailInfo emailInfo = null)
        {
            CreateYearlySchedule(name,
                                    numericMonth,
                                    numericDay,
                                    ReportScheduleInfo.WeekOfMonthType.First,
                                    ReportScheduleInfo.DayOfWeekType.Day,
                                    rangeStartDate,
                                    false,
                                    rangeEndAfterNOccurrences, null,
                                    schedTime,
                                    emailInfo);
        }

        /// <summary>
        /// Yearly on a fixed month and day, ending by a date. A null end date throws in
        /// SetRecurrenceRangeInfo.
        /// </summary>
        public void CreateYearlyScheduleByNumericDay(string name,
                                      int numericMonth,
                                      int numericDay,
                                      DateTime rangeStartDate,
                                      DateTime? rangeEndDate,
                                      TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            CreateYearlySchedule(name,
                                numericMonth,
                                numericDay,
                                ReportScheduleInfo.WeekOfMonthType.First,
                                ReportScheduleInfo.DayOfWeekType.Day,
                                rangeStartDate,
                                false,
                                0, rangeEndDate,
                                schedTime,
                                emailInfo);
        }

        /// <summary>
        /// Yearly on an ordinal weekday of numericMonth with no end. The 0 passed for numericDay
        /// selects the relative pattern.
        /// </summary>
        public void CreateYearlyScheduleByDescriptionDay(string name,
                                        int numericMonth,
                                        ReportScheduleInfo.WeekOfMonthType ordinal,
                                      ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                      DateTime rangeStartDate,
                                        TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            CreateYearlySchedule(name, numericMonth, 0, ordinal,
                                    dayOfWeek, rangeStartDate, true,
                                    0, null,
                                    schedTime,
                                    emailInfo);
        }

        /// <summary>
        /// Relative yearly day with an occurrence limit.
        /// </summary>
        public void CreateYearlyScheduleByDescriptionDay(string name,
                                      int numericMonth,
                                      ReportScheduleInfo.WeekOfMonthType ordinal,
                                      ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                      DateTime rangeStartDate,
                                      int rangeEndAfterNOccurrences,
                                        TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            CreateYearlySchedule(name, numericMonth, 0, ordinal,
                                    dayOfWeek, rangeStartDate, false, 
                                    rangeEndAfterNOccurrences, null,
                                    schedTime,
                                    emailInfo);
        }

        /// <summary>
        /// Relative yearly day ending by a date.
        /// </summary>
        public void CreateYearlyScheduleByDescriptionDay(string name,
                                      int numericMonth,
                                      ReportScheduleInfo.WeekOfMonthType ordinal,
                                      ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                      DateTime rangeStartDate,
                                      DateTime? rangeEndDate,
                                        TimeSpan? schedTime = null,
                                      SchedulerEmailInfo emailInfo = null)
        {
            CreateYearlySchedule(name, numericMonth, 0, ordinal,
                                    dayOfWeek, rangeStartDate, false,
                                    0, rangeEndDate,
                                    schedTime,
                                    emailInfo);
        }

        /// <summary>
        /// The common yearly builder. numericMonth goes to the specific or the relative month
        /// field, depending on the branch taken.
        /// </summary>
        public string CreateYearlySchedule(string name,
                                    int numericMonth,
                                    int numericDay,
                                    ReportScheduleInfo.WeekOfMonthType ordinal,
                                    ReportScheduleInfo.DayOfWeekType dayOfWeek,
                                    DateTime rangeStartDate,
                                    bool rangeNoEndDate,
                                    int rangeEndAfterNOccurrences,
                                    DateTime? rangeEndDate,
                                    TimeSpan? schedTime = null,
                                    SchedulerEmailInfo emailInfo = null)
        {
            var reportSchedule = new ReportSchedule(pageInfo);
            reportSchedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Yearly, false);
            var info = (ReportScheduleInfoYearly)reportSchedule.ScheduleInfo;

            SetCommonValues(info, name, emailInfo);

            SetRecurrenceRangeInfo(info,
                                   LocalDateTime.FromDateTime(rangeStartDate).Date,
                                   rangeNoEndDate, rangeEndAfterNOccurrences, rangeEndDate == null 
                                        ? (LocalDate?)null
                                        : LocalDateTime.FromDateTime(rangeEndDate.Value).Date);

            // A positive numericDay selects month-and-day; otherwise ordinal and dayOfWeek are
            // used with the same month number.
            if (numericDay > 0)
            {
                info.SpecificMonthOfYear = numericMonth;
                info.SpecificDayOfMonth = numericDay;
                info.YearlyPattern = ReportScheduleInfo.YearlyPatternType.SpecificDayOfYear;
            }
            else
            {
                info.RelativeMonthOfYear = numericMonth;
                info.RelativeWeekOfMonth = ordinal;
                info.RelativeDayOfWeek = dayOfWeek;
                info.YearlyPattern = ReportScheduleInfo.YearlyPatternType.RelativeDayOfYear;
            }
            info.ScheduleTime = ScheduleTimeFromDateTimeSchedule(rangeStartDate, schedTime);

            ValidateSchedule();

            string jobId;
            int hostIdx;
            AddReport(reportSchedule, out jobId, out hostIdx);

            return jobId;
        }

        // Work on the job knowing the host and jobId
        public void ExecuteScheduledJobImmediate(int hostIdx, Guid jobId)
        {
            // Determine hostIdx based on jobId vs the hosts, -1 means it wasn't found
            if (hostIdx < 0)
                hostIdx = GetHostIdxForJob(jobId);

            // If the host was not given and GetHostIdxForJob searched only the regular job list
            // without finding the id, -1 is passed on to the back end as is.
            reportSchedulerInterface.ExecuteScheduledJobImmediate(hostIdx, jobId);
        }

        public void AddCollection(ReportScheduler scheduler)
        {
            reportSchedulerInterface.AddCollection(scheduler);
        }

        /// <summary>
        /// Submits the schedule and discards the job id and host index.
        /// </summary>
        public void AddReport(ReportSchedule schedule)
        {
            string jobId;
            int hostIdx;
            AddReport(schedule, out jobId, out hostIdx);
        }

        /// <summary>
        /// Prepares the active report for scheduling, turns the schedule into a SchedulerJob and
        /// sends it. The back end picks the host and reports it through hostIdx.
        /// </summary>
        public void AddReport(ReportSchedule schedule, out string jobId, out int hostIdx)
        {
            // The role check runs before any report preparation, so a denied report is not
            // modified.
            if (!pageInfo.ReportObjectFactory.Active.IsExecuteAllowed)
                throw new Exception("Report access denied by Role");

            // Chained reports are prepared in place on the active report before the job is loaded
            // from it.
            if (pageInfo.ReportObjectFactory.Active.ReportType == wrReportType.Chained)
            {
                var chainedReport = (ChainedReport) pageInfo.ReportObjectFactory.Active;
                chainedReport.EmbedChildReports();

                // For batch schedules, the chained report's main part is set to skip rendering
                // when it has no data.
                if(schedule.ScheduleInfo.IsBatchReport)
                    chainedReport.Main.ReportNoDataAction = ReportNoDataRenderAction.Skip;
            }
            else if (pageInfo.ReportObjectFactory.Active.ReportType == wrReportType.ExpressView)
            {
                // The export type is read once here and reused for both the flatten decision and
                // the converted report.
                wrExportType exportType = pageInfo.ReportObjectFactory.Active.ExecExportType;
                ExpressView.ExpressView expressViewReport = (ExpressView.ExpressView)pageInfo.ReportObjectFactory.Active;

                // Groups are flattened only for Excel or Csv output with the setting on. Example:
                // Csv with flattening on gives flattened groups, no padding rows and no group
                // colors; Pdf with flattening on gives no flattening and padding rows.
                bool flattenGroups = expressViewReport.ExportSettings.FlattenGroupsInExcelAndCsv &&
                                     (exportType == wrExportType.Excel || exportType == wrExportType.Csv);
                bool useGroupColors = expressViewReport.ExportSettings.UseGroupColors;
                // For Excel or Csv, group colors also need styled cells and no flattening. For
                // example, Excel with StyleCellsInExcel off drops group colors even when
                // UseGroupColors is on.
                if (exportType == wrExportType.Excel || exportType == wrExportType.Csv)
                {
                    if (expressViewReport.ExportSettings.FlattenGroupsInExcelAndCsv || !expressViewReport.ExportSettings.StyleCellsInExcel)
                    {
                        useGroupColors = false;
                    }
                }

                // The padding option is the inverse of flattening, so flattened output never gets
                // blank separator rows.
                Reports.Report report = ExpressViewConverter.ConvertToAdvancedReport(pageInfo, expressViewReport, new ExpressViewConverterOptions()
                {
                    IncludeAllAggTypes = false,
                    IncludePageHeader = true,
                    IncludeTotalsText = true,
                    FlattenGroups = flattenGroups,
                    IncludeColumnHeaderText = true,
                    PadSectionsWithBlankRows = !flattenGroups,
                    UseGroupColors = useGroupColors,
                }, true);

                // The converted report takes the view's name, id and export type.
                report.Name = expressViewReport.Name;
                report.Id = expressViewReport.Id;
                report.ExecExportType = exportType;
            }

            // The report type passed to LoadSchedule is the active report's, read after the
            // preparation above.
            var info = new SchedulerJob(pageInfo);                  
            info.LoadSchedule(schedule, pageInfo.ReportObjectFactory.Active.ReportType);
            // The back end returns the new job id and tells which host took the job.
            jobId = reportSchedulerInterface.AddReport(info, out hostIdx);

            // For Cache and ETL jobs, entries the shared cache holds for this report id are
            // cleared, because GetInfoForCacheJob would otherwise answer from a lookup made before
            // this job existed.
            if (schedule.ScheduleInfo.SchedulerJobType == wrSchedulerJobType.Cache ||
                schedule.ScheduleInfo.SchedulerJobType == wrSchedulerJobType.ETL)
            {
                schedulerJobCache.ClearReport(info.ReportId);
            }
        }

        // Used in Synchronous execution (Navigate operation)
        public void AddSynchronousReport(ReportSchedule schedule, Guid baseJobId, int hostIdx, out string jobId)
        {
            // Synchronous counterpart of AddReport. It has the same role check, but skips the
            // chained and ExpressView preparation, passes no report type, and must use the host
            // and base job the caller supplies.
            if (!pageInfo.ReportObjectFactory.Active.IsExecuteAllowed)
                throw new Exception("Report access denied by Role");

            var info = new SchedulerJob(pageInfo);
            info.LoadSchedule(schedule, (wrReportType?)null);

            // Needs the service interface subclass; any other back end throws InvalidCastException
            // on the cast.
            jobId = ((ReportSchedulerServiceInterface)reportSchedulerInterface).AddSynchronousReport(info, hostIdx, baseJobId);
        }

        public void DeleteReport()
        {
            reportSchedulerInterface.DeleteReport();
        }

        public void UpdateReport()
        {
            reportSchedulerInterface.UpdateReport();
        }

        public void RenameReport()
        {
            reportSchedulerInterface.RenameReport();

        }

        /// <summary>
        /// Replaces the schedule of an existing job on a known host.
        /// </summary>
        public void UpdateSchedule(int hostIdx, string jobId, ReportSchedule schedule)
        {
            // Rejects a negative host index and a null or empty job id before anything is cleared
            // or sent.
            if (hostIdx < 0 || String.IsNullOrEmpty(jobId) || jobId == Guid.Empty.ToString())
                throw new Exception("Invaid Update Schedule hostIdx or jobId");

            // The cached entry for the job is dropped before the update is sent, so later cache
            // lookups do not return the old schedule.
            schedulerJobCache.ClearJob(jobId);

            // The job is rebuilt from the new schedule using the active report's type, the same
            // way AddReport does.
            var info = new SchedulerJob(pageInfo);
            info.LoadSchedule(schedule, pageInfo.ReportObjectFactory.Active.ReportType);
            reportSchedulerInterface.UpdateSchedule(info, hostIdx, jobId);
        }

        // Return job info of the cached report
        // NOTE: You may need to retrieve this more than once for long running jobs (in case of server restart)
        public SchedulerJob GetInfoForCacheJob(string reportId,
                                                string companyId, string userId, bool avoidCache = false)
        {
            SchedulerJob cacheJob = null;
            // The cache key combines report, company and user, so the same report cached for
            // another user is a separate entry.
            var jobKey = schedulerJobCache.JobKey(reportId, companyId, userId);

            // avoidCache skips both cache answers below and always asks the hosts.
            if (!avoidCache)
            {
                // A saved job is returned at once, without contacting any host.
                if (schedulerJobCache.HasValidData(jobKey))
                {
                    // Use memory saved value if available
                    cacheJob = schedulerJobCache.GetJob(jobKey);
                    logger.Info(String.Format("Found SAVED info for report cache JobId:{0} HostIdx:{1}", cacheJob.JobInfo.JobId, cacheJob.HostIdx));

                    return cacheJob;
                }

                // A recorded "no job" answer also returns without asking the hosts, until the
                // entry is cleared by AddReport, UpdateSchedule or DeleteSchedulerJob.
                if (schedulerJobCache.NoJobFound(jobKey))
                {
                    logger.Info("There is no cache job for this report");
                    return null;
                }
            }

            // A fresh search across hosts; it may return null when no cache job exists.
            cacheJob = reportSchedulerInterface.FindCacheJob(reportId, companyId, userId);
            if (cacheJob != null)
            {
                logger.Info(String.Format("Searched for report cache JobId:{0} HostIdx:{1}", cacheJob.JobInfo.JobId, cacheJob.HostIdx));            
            }
            else
            {
                logger.Info(String.Format("Search and found no cache job for this report"));
            }

            // The result is stored even when it is null, which lets later calls end at the "no job
            // found" check above.
            schedulerJobCache.Add(cacheJob, jobKey);

            return cacheJob;
        }

        /// <summary>
        /// Scans each host's job list in order and returns the index of the first host holding
        /// jobId, or -1. isETLJob selects which list is searched, so an ETL job looked up without
        /// the flag gives -1.
        /// </summary>
        public int GetHostIdxForJob(Guid jobId, bool isETLJob = false)
        {
            List<Exception> exceptions;

            // Per-host errors are returned in exceptions but not used here; a host whose list
            // failed is skipped as if it held no jobs.
            var jobList = isETLJob ? GetEtlJobList(out exceptions) : GetJobList(out exceptions);

            // The position in the outer list is the host index the other calls expect.
            for (int hostIdx = 0; hostIdx < jobList.Count; ++hostIdx)
            {
                var jlist = jobList[hostIdx];
                if (jlist != null)
                {
                    foreach (var jinfo in jlist)
                    {
                        if (jinfo.JobId == jobId)
                            return hostIdx;
                    }
                }
            }

            // -1 means the job was not found on any host that answered.
            return -1;
        }

        /// <summary>
        /// Outer list index is the host index and each inner list holds that host's jobs; an inner
        /// list can be null. Failures are reported through exceptions instead of being thrown.
        /// </summary>
        public List<List<JobInfo>> GetJobList(out List<Exception> exceptions)
        {
            return reportSchedulerInterface.GetJobList(out exceptions);
        }

        /// <summary>
        /// Returns all data connector (ETL) jobs
        /// </summary>
        public List<List<JobInfo>> GetEtlJobList(out List<Exception> exceptions)
        {
            // Same shape as GetJobList, but listing the data connector jobs, which the regular
            // list searched by the lookups here does not cover.
            return reportSchedulerInterface.GetEtlJobList(out exceptions);
        }

        /// <summary>
        /// Job details as XML from one host. The job id is passed as a string.
        /// </summary>
        public string GetJobInfoXml(int hostIdx, string jobId)
        {
            return reportSchedulerInterface.GetJobInfoXml(hostIdx, jobId);
        }

        /// <summary>
        /// Also used by DeleteSchedulerJob to remove a job from its host.
        /// </summary>
        public void KillJob(int hostIdx, Guid jobId)
        {
            reportSchedulerInterface.KillJob(hostIdx, jobId);
        }

        /// <summary>
        /// Forwarded to the back end with no arguments.
        /// </summary>
        public void Flush()
        {
            reportSchedulerInterface.Flush();
        }

        /// <summary>
        /// Only available on the service interface back end; any other kind throws
        /// InvalidCastException.
        /// </summary>
        public ExecuteStatusData GetJobStatus(int hostIdx, Guid jobId)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetJobStatus(hostIdx, jobId);
        }

        /// <summary>
        /// Hosts in the same order as the host indexes used elsewhere.
        /// </summary>
        public List<SchedulerHost> GetAllHosts()
        {
            return reportSchedulerInterface.GetAllHosts();
        }

        /// <summary>
        /// Host string for one index.
        /// </summary>
        public string GetHost(int hostIdx)
        { 
            return reportSchedulerInterface.GetHost(hostIdx);
        }

        /// <summary>
        /// Forwarded to the service interface.
        /// </summary>
        public string GetMetaContent(int hostIdx, Guid jobId)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetMetaContent(hostIdx, jobId);
        }

        /// <summary>
        /// Fetches a page range as XML, writes each embedded image through CreateHtmlFileImage,
        /// then returns only the page content.
        /// </summary>
        public string GetPage(int hostIdx, Guid jobId, int startPageNum, int endPageNum)
        {
            // The reply must be XML holding image_name, image_data and data elements.
            var returnedData = ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetPage(hostIdx, jobId, startPageNum, endPageNum);
            XmlDoc xmlData = new XmlDoc();
            xmlData.LoadXml(returnedData);

            // save the images to disk
            List<string> imageNames = xmlData.GetStrings("image_name");
            // Names and image data are paired by position, so the data list needs at least as many
            // entries as the name list or the loop throws ArgumentOutOfRangeException.
            List<string> imageDatas = xmlData.GetStrings("image_data");
            // Images are written before the data is returned, so the caller gets page content
            // whose images already exist.
            for (int sidx = 0; sidx < imageNames.Count; ++sidx)
            {
                Base64Encoding.CreateHtmlFileImage(pageInfo, imageDatas[sidx], imageNames[sidx]);
            }
            // Only the data element is returned; the image parts are not included.
            return xmlData.GetString("data");
        }

        /// <summary>
        /// Chunk range passed through unchanged.
        /// </summary>
        public string GetJsonChunks(int hostIdx, Guid jobId, int startChunkNum, int endChunkNum)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetJsonChunks(hostIdx, jobId, startChunkNum, endChunkNum);
        }

        /// <summary>
        /// Pulls a finished job's export from its host and writes it into the given execution.
        /// </summary>
        public void WriteJobExportData(int hostIdx, Guid jobId, ActiveRemoteExecution execution, bool loadExecutedWidgetDataParcel)
        {
            // Cancellation is checked before each of the two remote calls, so a cancel stops
            // further transfer; there is no check after the second fetch.
            if (execution.IsCanceled)
            {
                return;
            }
            // The package XML is fetched first because it is needed to load the job that writes
            // the data.
            var xmlPackage = ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetJobExportPackageXml(hostIdx, jobId);

            if (execution.IsCanceled)
            {
                return;
            }

            // The raw export bytes come in a separate call from the package XML.
            var exportDataBuff = ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetJobExportData(hostIdx, jobId);

            var jobInfo = new SchedulerJob(pageInfo);
            // The flag decides whether the executed widget data parcel is loaded along with the
            // job.
            jobInfo.LoadXml(xmlPackage, false, loadExecutedWidgetDataParcel);
            jobInfo.WriteJobExportData(execution, exportDataBuff);
            // The cast needs execution.Custom to be a ReportCustomData whenever the flag is true.
            if (loadExecutedWidgetDataParcel)
            {
                // Set execution's ExecutedWidgetDataParcel to be consumed by calling service.
                ((ExecuteReport.ReportCustomData)execution.Custom).ExecutionWidgetDataParcel = jobInfo.ExecutedWidgetDataParcel;
            }
        }

        /// <summary>
        /// Forwarded to the back end.
        /// </summary>
        public void TestConnection()
        {
            reportSchedulerInterface.TestConnection();
        }

        /// <summary>
        /// Dropdown values are computed by the service interface back end; any other kind throws
        /// InvalidCastException.
        /// </summary>
        public DataTable GetFilterDropdownData(string dropdownFilterColumnName, string editValue, int dropdownFilterDataType, ReportFilterCollection filters, 
            DropDownValueSearchDirection ddOptionSearchDirection, ParameterDropdownContent parameterDropdownContent = null)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetFilterDropdownData(dropdownFilterColumnName, editValue, 
                dropdownFilterDataType, filters, ddOptionSearchDirection, parameterDropdownContent);
        }

        /// <summary>
        /// Answered by the service interface back end.
        /// </summary>
        public bool GetCanReportEntitiesRangeSelect()
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetCanReportEntitiesRangeSelect();
        }

        /// <summary>
        /// Column list for an entity, obtained from the back end.
        /// </summary>
        public DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetEntityColumns(entityName, includeEntityName, isDbName, getActualNames);
        }

        /// <summary>
        /// Object names for a data source, obtained from the back end.
        /// </summary>
        public string[] GetDataSourceObjectNames(string objectType, string dbType, string dataConnStr, bool checkReturnType)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).GetDataSourceObjectNames(objectType, dbType, dataConnStr, checkReturnType);
        }

        /// <summary>
        /// Nullable result passed through from the back end.
        /// </summary>
        public bool? HasProcedureParams(string objectType, string dbType, string dataConnStr, string procName, string[] paramNames)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).HasProcedureParams(objectType, dbType, dataConnStr, procName, paramNames);
        }

        /// <summary>
        /// The SQL statement is optional and passed through as given.
        /// </summary>
        public void TestDataSourceConnection(string dbType, string dataConnStr, string sqlStmt = null)
        {
            ((ReportSchedulerServiceInterface)reportSchedulerInterface).TestDataSourceConnection(dbType, dataConnStr, sqlStmt);
        }

        /// <summary>
        /// Runs the report at once on the back end and returns the output bytes.
        /// </summary>
        public byte[] SynchronousExecute(Report report, wrExportType exportType)
        {
            return ((ReportSchedulerServiceInterface)reportSchedulerInterface).SynchronousExecute(report, exportType);
        }

        /// <summary>
        /// Finds the first job matching by id or by schedule name and returns it paired with its
        /// parsed schedule, or null.
        /// </summary>
        private ApiReportScheduleInfo GetReportScheduleInfo(string jobId, string scheduleName)
        {
            List<Exception> exceptions;
            // Only the regular job list is searched; ETL jobs are never found here.
            var jobList = GetJobList(out exceptions);
            for (int scidx = 0; scidx < jobList.Count; ++scidx)
            {
                var jlist = jobList[scidx];
                if (jlist != null)
                {
                    foreach (var jinfo in jlist)
                    {
                        // Every job is parsed before it is compared, so the cost grows with the
                        // number of jobs scanned until a match.
                        SchedulerJob jobInfo = new SchedulerJob(pageInfo);
                        jobInfo.LoadXml(jinfo.XMLData, false, false);
                        ReportScheduleInfo scheduleInfo = jobInfo.ScheduleInfo;
                        // A match is either the same job id or the same schedule name, and the
                        // first hit across all hosts wins. An empty schedule name is compared only
                        // when no job id is given.
                        if (jinfo.JobId.ToString() == jobId ||
                            ((String.IsNullOrEmpty(jobId) || !String.IsNullOrEmpty(scheduleName)) && jinfo.Name == scheduleName))
                        {
                            return new ApiReportScheduleInfo(jinfo.JobId.ToString(), scheduleInfo);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Passing an empty name means only an id match counts. The id compares against
        /// Guid.ToString(), the lowercase hyphenated form, so braces or uppercase letters in jobId
        /// do not match.
        /// </summary>
        public ReportScheduleInfo GetReportScheduleInfoByJobId(string jobId)
        {
            // A missing job is turned into an exception, so this never returns null.
            var result = GetReportScheduleInfo(jobId, "");
            if (result == null)
            {
                throw new Exception("Error: Could not find job with jobId: " + jobId);
            }
            return result.reportScheduleInfo;
        }

        /// <summary>
        /// Returns the first match only; GetApiReportScheduleInfoListByName returns all schedules
        /// with the name.
        /// </summary>
        public ApiReportScheduleInfo GetFirstApiReportScheduleInfoByScheduleName(string scheduleName)
        {
            // Passing an empty id means the match is by name alone, since a Guid string is never
            // empty.
            var result = GetReportScheduleInfo("", scheduleName);
            if (result == null)
            {
                throw new Exception("Error: Could not find job with name: " + scheduleName);
            }
            return result;
        }

        /// <summary>
        /// Collects every job with exactly this name across all hosts and parses each job visited,
        /// matching or not.
        /// </summary>
        public List<ApiReportScheduleInfo> GetApiReportScheduleInfoListByName(string scheduleName)
        {
            List<Exception> exceptions;
            var jobList = GetJobList(out exceptions);
            var result = new List<ApiReportScheduleInfo>();
            int found = 0;
            for (int scidx = 0; scidx < jobList.Count; ++scidx)
            {
                var jlist = jobList[scidx];
                if (jlist != null)
                {
                    foreach (var jinfo in jlist)
                    {
                        SchedulerJob jobInfo = new SchedulerJob(pageInfo);
                        jobInfo.LoadXml(jinfo.XMLData, false, false);
                        ReportScheduleInfo scheduleInfo = jobInfo.ScheduleInfo;
                        // The name comparison is exact and case-sensitive.
                        if (jinfo.Name == scheduleName)
                        {
                            result.Add(new ApiReportScheduleInfo(jinfo.JobId.ToString(), scheduleInfo));
                            found++;
                        }
                    }
                }
            }
            
            // An empty result is an error rather than an empty list; found always equals
            // result.Count.
            if (found == 0)
            {
                throw new Exception("Error: Could not find job with name: " + scheduleName);
            }

            return result;
        }

        /// <summary>
        /// Same walk as GetHostIdxForJob, but keyed by the job id string and optionally throwing
        /// when the job is not found.
        /// </summary>
        private int GetReportScheduleHostIdx(string jobId, bool throwExceptionIfNotFound = true, bool isEtlJob = false)
        {
            List<Exception> exceptions;
            var jobList = isEtlJob ? GetEtlJobList(out exceptions) : GetJobList(out exceptions);
            for (int scidx = 0; scidx < jobList.Count; ++scidx)
            {
                var jlist = jobList[scidx];
                if (jlist != null)
                {
                    foreach (var jinfo in jlist)
                    {
                        // String comparison against Guid.ToString(), so the id must be in
                        // lowercase hyphenated form to match.
                        if (jinfo.JobId.ToString() == jobId)
                        {
                            return scidx;
                        }
                    }
                }
            }

            // With the flag off, -1 is returned and the caller must handle it.
            if (throwExceptionIfNotFound)
            {
                throw new Exception("Error: Could not find job with jobId: " + jobId);
            }
            return -1;
        }

        /// <summary>
        /// Removes a job by killing it on whichever host holds it.
        /// </summary>
        public void DeleteSchedulerJob(string jobId, bool throwExceptionIfNotFound = true, bool isEtlJob = false)
        {
            // The cache entry is cleared before the search, so it is dropped even when the job is
            // not found.
            schedulerJobCache.ClearJob(jobId);

            // Throws here when the job is missing and the flag is on.
            var hostIdx = GetReportScheduleHostIdx(jobId, throwExceptionIfNotFound, isEtlJob);
            if (hostIdx != -1)
            {
                // The id parses as a Guid here because it matched a Guid's string form during the
                // search.
                KillJob(hostIdx, new Guid(jobId));
                logger.Info(String.Format("Delete scheduler job #{0} on host #{1}", jobId, hostIdx));
            }
            else
            {
                // Reached only when throwing is disabled; the missing job is logged as a warning
                // rather than raised.
                var msg = "Unable to locate job #" + jobId + " on any accessible hosts";
                logger.Warn(msg);
            }
        }

        /// <summary>
        /// Builds a fresh schedule info of the target pattern and copies the fields shared by all
        /// patterns from package. Pattern-specific fields are left for the SetRecurrencePattern*
        /// caller to fill in.
        /// </summary>
        private ReportScheduleInfo RecreateReportScheduleInfo(ReportScheduleInfo package, 
                                                                ReportScheduleInfo.RecurrencePatternType targetRecurrencePattern,
                                                                string exportType = null)
        {
            // A new ReportSchedule is used, so the package object itself is not modified.
            ReportSchedule reportSchedule = new ReportSchedule(pageInfo);


            // The export type is written to the page's report, not to the schedule; with none the
            // report keeps its own. "print" maps to Pdf, and any unknown string throws before the
            // schedule info is built.
            switch (exportType)
            {
                case null:
                    break;
                case "excel":
                    pageInfo.Report.ExportType = wrExportType.Excel;
                    break;
                case "pdf":
                    pageInfo.Report.ExportType = wrExportType.Pdf;
                    break;
                case "rtf":
                    pageInfo.Report.ExportType = wrExportType.Rtf;
                    break;
                case "csv":
                    pageInfo.Report.ExportType = wrExportType.Csv;
                    break;
                case "empty":
                    pageInfo.Report.ExportType = wrExportType.Empty;
                    break;
                case "print":
                    pageInfo.Report.ExportType = wrExportType.Pdf;
                    break;
                case "etl":
                    pageInfo.Report.ExportType = wrExportType.Etl;
                    break;
                default:
                    throw new Exception(string.Format("Invalid export type: {0}", exportType));
            }

            // Built after the export switch, so an invalid export type throws before any info
            // exists.
            reportSchedule.CreateScheduleInfo(targetRecurrencePattern, true);

            var info = reportSchedule.ScheduleInfo;

            // Name, password, run time, batch settings and range are copied as is, whatever the
            // old pattern was.
            info.ScheduleName = package.ScheduleName;
            info.Password = package.Password;
            info.ScheduleTime = package.ScheduleTime;
            info.IsImmediate = package.IsImmediate;
            info.IsBatchReport = package.IsBatchReport;
            info.BatchFullExecutions = package.BatchFullExecutions;
            info.BatchCategory = package.BatchCategory;
            info.BatchEntity = package.BatchEntity;
            info.BatchField = package.BatchField;
            info.RepeatEvery = package.RepeatEvery;
            // The repeat hours, minutes and end time are copied only when repeat is on; otherwise
            // the new info keeps its defaults.
            if (package.RepeatEvery)
            {
                info.RepeatEveryHours = package.RepeatEveryHours;
                info.RepeatEveryMinutes = package.RepeatEveryMinutes;
                info.RepeatEveryEndTime = package.RepeatEveryEndTime;
            }
            info.RangeStartDate = package.RangeStartDate;
            info.RecurrenceRange = package.RecurrenceRange;
            info.RangeNOccurences = package.RangeNOccurences;
            info.RangeEndDate = package.RangeEndDate;
            info.IsResultsOptionEmail = package.IsResultsOptionEmail;
            info.IncludeReportAttachment = package.IncludeReportAttachment;

            // Email is taken from the package's results option. Like SetCommonValues, it also
            // writes the page-wide email flag.
            if (package.IsResultsOptionEmail)
            {
                pageInfo.SetupData.General.IsEmailScheduledReports = true;
                // Batch recipient lists are copied only for batch schedules.
                if (info.IsBatchReport)
                {
                    info.BatchEmailToList.AddRange(package.BatchEmailToList);
                    info.BatchEmailCcList.AddRange(package.BatchEmailCcList);
                }
                info.EmailToList.AddRange(package.EmailToList);
                info.EmailCcList.AddRange(package.EmailCcList);
                info.EmailBccList.AddRange(package.EmailBccList);
                info.EmailReplyToList.AddRange(package.EmailReplyToList);
                info.EmailSubject = package.EmailSubject;
                info.EmailBody = package.EmailBody;
            }
            else
            {
                // Without the email results option, none of the address lists or the subject are
                // copied.
                pageInfo.SetupData.General.IsEmailScheduledReports = false;
            } 

            return info;

        }

        /// <summary>
        /// Rebuilds the info as a Once schedule, either immediate or on the date of onceDate.
        /// </summary>
        public ReportScheduleInfoOnce SetRecurrencePatternOnce(ReportScheduleInfo scheduleInfo, 
                                                                bool isImmediate,
                                                                DateTime? onceDate = null)
        {
            // The package's shared fields are copied first; the once-specific values are set
            // below.
            var info = (ReportScheduleInfoOnce)RecreateReportScheduleInfo(scheduleInfo,
                                            ReportScheduleInfo.RecurrencePatternType.Once);

            // The flag is written to the returned info, replacing the value copied from the
            // package.
            info.IsImmediate = isImmediate;
            if (info.IsImmediate)
            {
                info.OncePattern = ReportScheduleInfo.OncePatternType.Immediately;
            }
            else
            {
                info.OncePattern = ReportScheduleInfo.OncePatternType.SpecificDate;
                // In this branch isImmediate is already false, so only the null date matters. A
                // non-immediate call with no date throws after the page's email flag has been
                // written.
                if(!isImmediate && (onceDate != null))
                    info.OnceSpecificDate = LocalDateTime.FromDateTime((DateTime)onceDate).Date;
                else
                    throw new Exception("Once Date is null in a non-immediate schedule");
            }

            return info;
        }

        /// <summary>
        /// Rebuilds the info as a daily schedule, either every N days or every weekday.
        /// </summary>
        public ReportScheduleInfoDaily SetRecurrencePatternDaily(ReportScheduleInfo scheduleInfo,
                                                                bool isEveryNDays,
                                                                int everyNDays = 1)
        {
            var info = (ReportScheduleInfoDaily)RecreateReportScheduleInfo(scheduleInfo,
                ReportScheduleInfo.RecurrencePatternType.Daily);

            if (isEveryNDays)
            {
                info.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryNDays;
                // everyNDays defaults to 1 and is stored only in this branch.
                info.EveryNDays = everyNDays;
            }
            else 
            {
                info.DailyPattern = ReportScheduleInfo.DailyPatternType.EveryWeekday;
            }

            return info;
        }
        /// <summary>
        /// Rebuilds the info as a weekly schedule. dayOfWeek uses Sunday at index 0 through
        /// Saturday at index 6, matching CreateWeeklySchedule.
        /// </summary>
        public ReportScheduleInfoWeekly SetRecurrencePatternWeekly(ReportScheduleInfo scheduleInfo,
                                                                int everyNWeeks, bool[] dayOfWeek)
        {
            var info = (ReportScheduleInfoWeekly)RecreateReportScheduleInfo(scheduleInfo,
                ReportScheduleInfo.RecurrencePatternType.Weekly);

            info.EveryNWeeks = everyNWeeks;
            // Exactly seven flags are read; a shorter array throws IndexOutOfRangeException and
            // extra entries are ignored. Every flag is assigned, so days not chosen are cleared.
            for (int i = 0; i < 7; i++)
            {
                info.IsDayOfWeek[i] = dayOfWeek[i]; //Set days of week
            }

            return info;
        }
        /// <summary>
        /// Rebuilds the info as a monthly schedule by day number or by ordinal weekday.
        /// </summary>
        public ReportScheduleInfoMonthly SetRecurrencePatternMonthly(ReportScheduleInfo scheduleInfo, 
                                                                    bool isSpecificDayofMonth, 
                                                                    int specificDayOfMonth = 1, 
                                                                    int specificEveryNMonths = 1, 
                                                                    ReportScheduleInfo.WeekOfMonthType relativeWeekOfMonth = ReportScheduleInfo.WeekOfMonthType.First, 
                                                                    ReportScheduleInfo.DayOfWeekType relativeDayOfWeek = ReportScheduleInfo.DayOfWeekType.Day, 
                                                                    int relativeEveryNMonths = 1)
        {
            var info = (ReportScheduleInfoMonthly)RecreateReportScheduleInfo(scheduleInfo,
                ReportScheduleInfo.RecurrencePatternType.Monthly);

            // Only the chosen branch's interval is written. CreateMonthlySchedule instead writes
            // both intervals.
            if (isSpecificDayofMonth)
            {
                info.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.SpecificDayOfMonth;
                info.SpecificDayOfMonth = specificDayOfMonth;
                info.SpecificEveryNMonths = specificEveryNMonths;
            }
            else 
            {
                info.MonthlyPattern = ReportScheduleInfo.MonthlyPatternType.RelativeDayOfMonth;
                info.RelativeWeekOfMonth = relativeWeekOfMonth;
                info.RelativeDayOfWeek = relativeDayOfWeek;
                info.RelativeEveryNMonths = relativeEveryNMonths;
            }
            return info;
        }
        /// <summary>
        /// Rebuilds the info as a yearly schedule by month and day or by ordinal weekday of a
        /// month.
        /// </summary>
        public ReportScheduleInfoYearly SetRecurrencePatternYearly(ReportScheduleInfo scheduleInfo, 
                                                                    bool isSpecificDayOfYear,
                                                                    int specificMonthOfYear = 1,
                                                                    int specificDayOfMonth = 1, 
                                                                    ReportScheduleInfo.WeekOfMonthType relativeWeekOfMonth 
                                                                        = ReportScheduleInfo.WeekOfMonthType.First,
                                                                    ReportScheduleInfo.DayOfWeekType relativeDayOfWeek 
                                                                        = ReportScheduleInfo.DayOfWeekType.Day,
                                                                    int relativeMonthOfYear = 1)
        {
            var info = (ReportScheduleInfoYearly)RecreateReportScheduleInfo(scheduleInfo,
                ReportScheduleInfo.RecurrencePatternType.Yearly);

            // The month is stored in the specific or the relative field depending on the branch,
            // and the other branch's fields keep their defaults.
            if (isSpecificDayOfYear)
            {
                info.YearlyPattern = ReportScheduleInfo.YearlyPatternType.SpecificDayOfYear;
                info.SpecificMonthOfYear = specificMonthOfYear;
                info.SpecificDayOfMonth = specificDayOfMonth;
            }
            else
            {
                info.YearlyPattern = ReportScheduleInfo.YearlyPatternType.RelativeDayOfYear;
                info.RelativeWeekOfMonth = relativeWeekOfMonth;
                info.RelativeDayOfWeek = relativeDayOfWeek;
                info.RelativeMonthOfYear = relativeMonthOfYear;
            }
            return info;
        }

        /// <summary>
        /// Writes filters into the page's report, which is shared state for any schedule built
        /// afterwards with this PageInfo.
        /// </summary>
        public void SetFilters(string FilterGridInfo)
        {
            pageInfo.Report.Filters.SetFilters(FilterGridInfo, true, false);
        }

        /// <summary>
        /// Creates the report's exec parameters, then fills them from the collection.
        /// </summary>
        public void SetExecParameters(ParameterCollection parameters)
        {
            pageInfo.Report.CreateExecParameters();
            pageInfo.Report.ExecParameters.SetFromCollection(parameters, true);
        }

        /// <summary>
        /// Changes the given info in place and returns the same instance. A null argument keeps the
        /// existing value.
        /// </summary>
        public ReportScheduleInfo SetScheduleRepeatEvery(ReportScheduleInfo scheduleInfo, 
                                                        int? RepeatEveryHours = null, 
                                                        int? RepeatEveryMinutes = null, 
                                                        LocalTime? RepeatEveryEndTime = null)
        {            

            // The RepeatEvery flag is not set here; RecreateReportScheduleInfo copies these three
            // values only when that flag is true.
            scheduleInfo.RepeatEveryMinutes = !(RepeatEveryMinutes.HasValue) ? scheduleInfo.RepeatEveryMinutes : (RepeatEveryMinutes.Value);
            scheduleInfo.RepeatEveryHours = !(RepeatEveryHours.HasValue) ? scheduleInfo.RepeatEveryHours : (RepeatEveryHours.Value);
            scheduleInfo.RepeatEveryEndTime = !(RepeatEveryEndTime.HasValue) ? scheduleInfo.RepeatEveryEndTime : (RepeatEveryEndTime.Value);

            return scheduleInfo;
        }

        /// <summary>
        /// Sends an already built schedule info to the host that holds jobId.
        /// </summary>
        public void UpdateExistingSchedule(ReportScheduleInfo package, string jobId)
        {
            ReportSchedule reportSchedule = new ReportSchedule(pageInfo);
            // The package's own recurrence pattern decides which info type is created first.
            reportSchedule.CreateScheduleInfo(package.RecurrencePattern, true);
            // This replaces the info built on the line above.
            reportSchedule.ScheduleInfo = package;


            // Throws when the job is not in the regular job list; this happens before the Html
            // check below.
            int hostIdx = GetReportScheduleHostIdx(jobId);

            ValidateSchedule();

            // The update is sent through this instance, so it uses the same host list that the
            // host index is taken from.
            UpdateSchedule(hostIdx, jobId, reportSchedule);
        }


        /// <summary>
        /// Static, so every ReportScheduler shares one cache. Entries are cleared here by AddReport
        /// for Cache and ETL jobs, by UpdateSchedule and by DeleteSchedulerJob.
        /// </summary>
        private static SchedulerJobCache schedulerJobCache = new SchedulerJobCache();
    }
}
