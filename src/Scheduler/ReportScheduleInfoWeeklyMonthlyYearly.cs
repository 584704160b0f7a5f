/*
 * Holds the weekly, monthly and yearly schedule subclasses. Each one passes its
 * RecurrencePatternType to the base constructor and overrides two hooks: GetXmlProperties reads
 * its own elements through the base helpers, and SetXmlProperties writes them back with AddNode.
 * The monthly and yearly classes hold fields for two alternative patterns, a specific date or a
 * relative weekday within a week of the month. Each reads and writes only the field group chosen
 * by its pattern element. Fields that are never read keep their initial values, which are 1 for
 * the integer fields.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler
{
    public class ReportScheduleInfoWeekly : ReportScheduleInfo
    {
        int _everyNWeeks = 1;
        /// <summary>
        /// Selected days are indexed 0 to 6, Sunday through Saturday, matching the read and write
        /// order below. The array must keep seven entries, or the indexing throws
        /// IndexOutOfRangeException.
        /// </summary>
        bool[] _isDayOfWeek = { false, false, false, false, false, false, false };

        public ReportScheduleInfoWeekly() : base(RecurrencePatternType.Weekly)
        {
        }

        protected override void GetXmlProperties()
        {
            // Each of the seven days is read from its own weekly_<day> element into the matching
            // array slot, overwriting whatever that slot held before.
            EveryNWeeks = GetInteger("weekly_every_n_weeks", -1);
            IsDayOfWeek[0] = GetBoolean("weekly_sunday", false);
            IsDayOfWeek[1] = GetBoolean("weekly_monday", false);
            IsDayOfWeek[2] = GetBoolean("weekly_tuesday", false);
            IsDayOfWeek[3] = GetBoolean("weekly_wednesday", false);
            IsDayOfWeek[4] = GetBoolean("weekly_thursday", false);
            IsDayOfWeek[5] = GetBoolean("weekly_friday", false);
            IsDayOfWeek[6] = GetBoolean("weekly_saturday", false);
        }

        protected override void SetXmlProperties()
        {
            // The interval is always written, but SetXmlDay adds a day element only when that day
            // is selected. For example, with Monday and Friday true, the output holds
            // weekly_monday and weekly_friday and no other day nodes.
            AddNode("weekly_every_n_weeks", EveryNWeeks);
            SetXmlDay("sunday", 0);
            SetXmlDay("monday", 1);
            SetXmlDay("tuesday", 2);
            SetXmlDay("wednesday", 3);
            SetXmlDay("thursday", 4);
            SetXmlDay("friday", 5);
            SetXmlDay("saturday", 6);
        }

        /// <summary>
        /// dayName forms the element suffix and dayIdx the array slot, so the two must agree with
        /// the Sunday-at-0 order.
        /// </summary>
        private void SetXmlDay(string dayName, int dayIdx)
        {
            if (IsDayOfWeek[dayIdx] == true)
            {
                AddNode("weekly_" + dayName, IsDayOfWeek[dayIdx]);
            }
        }

        public int EveryNWeeks
        {
            get { return _everyNWeeks; }
            set { _everyNWeeks = value; }
        }

        /// <summary>
        /// The setter replaces the whole array reference and the getter returns the live array, so
        /// GetXmlProperties writes days straight into whichever array is current.
        /// </summary>
        public bool[] IsDayOfWeek
        {
            get { return _isDayOfWeek; }
            set { _isDayOfWeek = value; }
        }
    }

    public class ReportScheduleInfoMonthly : ReportScheduleInfo
    {
        /// <summary>
        /// Selects which of the two field groups below is read and written; the other group is left
        /// out of both.
        /// </summary>
        MonthlyPatternType _monthlyPattern;
        int _specificEveryNMonths = 1;
        int _specificDayOfMonth = 1;
        DayOfWeekType _relativeDayOfWeek;
        WeekOfMonthType _relativeWeekOfMonth;
        int _relativeEveryNMonths = 1;

        public ReportScheduleInfoMonthly() : base(RecurrencePatternType.Monthly)
        {
        }

        protected override void GetXmlProperties()
        {
            // The pattern text is lowercased before matching, so "SpecificDayOfMonth" becomes
            // "specificdayofmonth". Any other text matches no case, so nothing is set and every
            // property keeps its prior value.
            string monthlyPatternStr = GetNode("monthly_pattern").InnerText.ToLower();
            switch (monthlyPatternStr)
            {
                case ("specificdayofmonth"):
                    {
                        MonthlyPattern = MonthlyPatternType.SpecificDayOfMonth;
                        SpecificEveryNMonths = GetInteger("monthly_specific_every_n_months", -1);
                        SpecificDayOfMonth = GetInteger("monthly_specific_day_of_month", -1);
                        break;
                    }
                case ("relativedayofmonth"):
                    {
                        // A relative pattern combines a weekday and a week of the month, read
                        // through the base enum helpers, with an interval in months.
                        MonthlyPattern = MonthlyPatternType.RelativeDayOfMonth;
                        RelativeDayOfWeek = GetDayOfWeek("monthly_relative_day_of_week");
                        RelativeWeekOfMonth = GetWeekOfMonth("monthly_relative_week_of_month");
                        RelativeEveryNMonths = GetInteger("monthly_relative_every_n_months", -1);
                        break;
                    }
            }
        }

        protected override void SetXmlProperties()
        {
            // The pattern element is written first, then only that pattern's fields. For
            // SpecificDayOfMonth with day 15 every 2 months, the output carries
            // monthly_specific_day_of_month 15 and monthly_specific_every_n_months 2, and none of
            // the relative elements.
            AddNode("monthly_pattern", MonthlyPattern);
            switch (MonthlyPattern)
            {
                case (MonthlyPatternType.SpecificDayOfMonth):
                    {
                        AddNode("monthly_specific_day_of_month", SpecificDayOfMonth);
                        AddNode("monthly_specific_every_n_months", SpecificEveryNMonths);
                        break;
                    }
                case (MonthlyPatternType.RelativeDayOfMonth):
                    {
                        AddNode("monthly_relative_day_of_week", RelativeDayOfWeek);
                        AddNode("monthly_relative_week_of_month", RelativeWeekOfMonth);
                        AddNode("monthly_relative_every_n_months", RelativeEveryNMonths);
                        break;
                    }
            }
        }

        public MonthlyPatternType MonthlyPattern
        {
            get { return _monthlyPattern; }
            set { _monthlyPattern = value; }
        }

        public int SpecificDayOfMonth
        {
            get { return _specificDayOfMonth; }
            set { _specificDayOfMonth = value; }
        }

        public int SpecificEveryNMonths
        {
            get { return _specificEveryNMonths; }
            set { _specificEveryNMonths = value; }
        }

        public DayOfWeekType RelativeDayOfWeek
        {
            get { return _relativeDayOfWeek; }
            set { _relativeDayOfWeek = value; }
        }

        public WeekOfMonthType RelativeWeekOfMonth
        {
            get { return _relativeWeekOfMonth; }
            set { _relativeWeekOfMonth = value; }
        }

        public int RelativeEveryNMonths
        {
            get { return _relativeEveryNMonths; }
            set { _relativeEveryNMonths = value; }
        }
    }

    public class ReportScheduleInfoYearly : ReportScheduleInfo
    {
        /// <summary>
        /// The yearly fields mirror the monthly ones: a month and day for a specific date, or a
        /// week, weekday and month for a relative one.
        /// </summary>
        YearlyPatternType _yearlyPattern;
        int _specificMonthOfYear = 1;
        int _specificDayOfMonth = 1;
        WeekOfMonthType _relativeWeekOfMonth;
        DayOfWeekType _relativeDayOfWeek;
        int _relativeMonthOfYear = 1;

        public ReportScheduleInfoYearly() : base(RecurrencePatternType.Yearly)
        {
        }

        protected override void GetXmlProperties()
        {
            // Uses the same lowercase match as the monthly reader, applied to yearly_pattern; an
            // unrecognised value leaves the pattern and all fields unchanged.
            string monthlyPatternStr = GetNode("yearly_pattern").InnerText.ToLower();
            switch (monthlyPatternStr)
            {
                case ("specificdayofyear"):
                    {
                        YearlyPattern = YearlyPatternType.SpecificDayOfYear;
                        SpecificMonthOfYear = GetInteger("yearly_specific_month_of_year", -1);
                        SpecificDayOfMonth = GetInteger("yearly_specific_day_of_month", -1);
                        break;
                    }
                case ("relativedayofyear"):
                    {
                        YearlyPattern = YearlyPatternType.RelativeDayOfYear;
                        RelativeWeekOfMonth = GetWeekOfMonth("yearly_relative_week_of_month");
                        RelativeDayOfWeek = GetDayOfWeek("yearly_relative_day_of_week");
                        RelativeMonthOfYear = GetInteger("yearly_relative_month_of_year", -1);
                        break;
                    }
            }
        }

        protected override void SetXmlProperties()
        {
            // Writes yearly_pattern and then only the chosen group. For example, SpecificDayOfYear
            // with month 3 and day 10 yields yearly_specific_month_of_year 3 and
            // yearly_specific_day_of_month 10, while the relative fields stay out of the XML.
            AddNode("yearly_pattern", YearlyPattern);
            switch (YearlyPattern)
            {
                case (YearlyPatternType.SpecificDayOfYear):
                    {
                        AddNode("yearly_specific_month_of_year", SpecificMonthOfYear);
                        AddNode("yearly_specific_day_of_month", SpecificDayOfMonth);
                        break;
                    }
                case (YearlyPatternType.RelativeDayOfYear):
                    {
                        AddNode("yearly_relative_week_of_month", RelativeWeekOfMonth);
                        AddNode("yearly_relative_day_of_week", RelativeDayOfWeek);
                        AddNode("yearly_relative_month_of_year", RelativeMonthOfYear);
                        break;
                    }
            }
        }

        public YearlyPatternType YearlyPattern
        {
            get { return _yearlyPattern; }
            set { _yearlyPattern = value; }
        }

        public int SpecificMonthOfYear
        {
            get { return _specificMonthOfYear; }
            set { _specificMonthOfYear = value; }
        }

        public int SpecificDayOfMonth
        {
            get { return _specificDayOfMonth; }
            set { _specificDayOfMonth = value; }
        }

        public WeekOfMonthType RelativeWeekOfMonth
        {
            get { return _relativeWeekOfMonth; }
            set { _relativeWeekOfMonth = value; }
        }

        public DayOfWeekType RelativeDayOfWeek
        {
            get { return _relativeDayOfWeek; }
            set { _relativeDayOfWeek = value; }
        }

        public int RelativeMonthOfYear
        {
            get { return _relativeMonthOfYear; }
            set { _relativeMonthOfYear = value; }
        }
    }
}
