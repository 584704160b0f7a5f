using System;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Plain old data model that has the ScheduleTimer Recurrence Pattern object fields.
    /// </summary>
    public class EtlRecurrencePackage
    {
        /// <summary>
        /// Job Id.
        /// </summary>
        public string jobId;

        /// <summary>
        /// Reporting service host index.
        /// </summary>
        public int hostIdx;

        /// <summary>
        /// Report file path in Temp folder.
        /// </summary>
        public string reportName;

        /// <summary>
        /// Start time.
        /// </summary>
        public DateTime scheduleTime = new DateTime(1901, 1, 1, 0, 0, 0);

        /// <summary>
        /// Is immediate job.
        /// </summary>
        public bool isImmediate;

        /// <summary>
        /// Recurrence pattern.
        /// </summary>
        public string recurrencePattern = "daily";

        /// <summary>
        /// Start time for repeat daily jobs every hour and minutes.
        /// </summary>
        public bool repeatEvery;

        /// <summary>
        /// Repeat daily jobs every argument for hours.
        /// </summary>
        public int repeatEveryHours;

        /// <summary>
        /// Repeat daily jobs every argument for minutes.
        /// </summary>
        public int repeatEveryMinutes;

        /// <summary>
        /// End time for repeat daily jobs every hour and minutes.
        /// </summary>
        public DateTime repeatEveryEndTime = new DateTime(0);

        /// <summary>
        /// Daily pattern, true for every N days false for every weekday.
        /// </summary>
        public bool isDailyEveryNDays;

        /// <summary>
        /// Daily every argument for N days.
        /// </summary>
        public int dailyEveryNDays;

        /// <summary>
        /// Weekly every argument for N weeks.
        /// </summary>
        public int weeklyEveryNWeeks;

        /// <summary>
        /// Weekly every argument for weekdays.
        /// </summary>
        public bool[] weeklyDayOfWeek;

        /// <summary>
        /// Monthly pattern, true for specific day of month, false for relative day.
        /// </summary>
        public bool isSpecificDayOfMonth;

        /// <summary>
        /// Monthly specific day every argument for Nth day of the month.
        /// </summary>
        public int monthlySpecificDayNumber;

        /// <summary>
        /// Monthly specific day every argument for N months.
        /// </summary>
        public int monthlySpecificEveryNMonths;

        /// <summary>
        /// Monthly relative day every argument Nth for the week of the month.
        /// </summary>
        public string monthlyDayPosition;

        /// <summary>
        /// Monthly relative day every argument Nth for the day of the week.
        /// </summary>
        public string monthlyDayOfWeek;

        /// <summary>
        /// Monthly relative day every argument for N months.
        /// </summary>
        public int monthlyRelativeEveryNMonths;

        /// <summary>
        /// Yearly pattern, true for specific day of year, false for relative day.
        /// </summary>
        public bool isSpecificDayOfYear;

        /// <summary>
        /// Yearly specific day every argument for the month.
        /// </summary>
        public string yearlySpecificMonth;

        /// <summary>
        /// Yearly specific day every argument Nth on day of month.
        /// </summary>
        public int yearlySpecificDayNumber;

        /// <summary>
        /// Yearly relative day every argument Nth for the week of the month.
        /// </summary>
        public string yearlyRelativeDayPosition;

        /// <summary>
        /// Yearly relative day every argument Nth for the day of the week.
        /// </summary>
        public string yearlyRelativeDayOfWeek;

        /// <summary>
        /// Yearly relative day every argument Nth for the month.
        /// </summary>
        public string yearlyRelativeMonth;

        /// <summary>
        /// Once date.
        /// </summary>
        public DateTime onceDate = new DateTime(0);

        /// <summary>
        /// Range start date.
        /// </summary>
        public DateTime rangeStartDate = new DateTime(0);

        /// <summary>
        /// Range, true for no ending date.
        /// </summary>
        public bool isRangeNoEnd = true;

        /// <summary>
        /// Range, true for ending after Nth occurrence.
        /// </summary>
        public bool isRangeEndNOccurences;

        /// <summary>
        /// Range ending after argument for Nth number of occurrences.
        /// </summary>
        public int rangeOccurrenceNumber;

        /// <summary>
        /// Range ending by date.
        /// </summary>
        public DateTime rangeEndDate = new DateTime(0);

        /// <summary>
        /// Report parameters including misc report params.
        /// </summary>
        public ReportParameterCollection parameters;

        /// <summary>
        /// Report filters.
        /// </summary>
        public ReportFilterCollection filters;
    }
}
