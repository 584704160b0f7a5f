using System;
using System.Linq;
using log4net;
using NodaTime;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler
{
	using static QuaneVo.Api.Scheduler.ReportScheduleInfo;


	/// <summary>
	/// Result of a schedule calculation. Instant.MinValue in NextExecuteDateTime marks a schedule
	/// with no further runs.
	/// </summary>
	public class CalculatedScheduleDate
	{
		public Instant NextExecuteDateTime { get; set; }
		public Instant SequenceStartDateTime { get; set; }
		public bool IsRepeat { get; set; }

		public CalculatedScheduleDate(Instant next, Instant sequence, bool repeat)
		{
			NextExecuteDateTime = next;
			SequenceStartDateTime = sequence;
			IsRepeat = repeat;
		}

		public bool IsCompleted => NextExecuteDateTime == Instant.MinValue;
	}

	/// <summary>
	/// Computes run times in the client's local time and converts them back to instants through
	/// TZConverter, so day and time-of-day rules follow the client's calendar.
	/// </summary>
	public class ScheduleCalculator
	{
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// When set to anything but Instant.MinValue, this replaces the current time for every
		/// calculator built afterwards. It is static, so it affects all instances.
		/// </summary>
		public static Instant OverrideNowDate = Instant.MinValue;

		private ReportScheduleInfo scheduleInfo;
		public LocalDateTime sequenceStartDate { get; set; }
		private Instant now;
		private LocalDateTime nowLocal;
		private Instant executeDate = Instant.MinValue;

		public TZConverterBase TZConverter;

		public ScheduleCalculator(ReportScheduleInfo scheduleInfo, PageInfo pageInfo, Instant lastExecuteDateTime)
		{
			ScheduleInfo = scheduleInfo;
			executeDate = lastExecuteDateTime;

			// "now" is fixed once at construction, so every calculation on one instance sees the
			// same current time.
			now = OverrideNowDate != Instant.MinValue ? OverrideNowDate : LanvalinTime.LocalInstant;
			TZConverter = TZConverterFactory.GetConverter(pageInfo, scheduleInfo.ClientTimeZone);
			nowLocal = TZConverter.GetLocalDateTime(now);
		}
		public ScheduleCalculator(ReportScheduleInfo scheduleInfo, PageInfo pageInfo, Instant lastExecuteDateTime, Instant sequenceStartDate)
			: this(scheduleInfo, pageInfo, lastExecuteDateTime)
		{
			// An Instant.MinValue sequence start maps to MIN_LOCAL_DATE_TIME, which
			// NextExecuteDate treats as unset and recomputes.
			this.sequenceStartDate = sequenceStartDate == Instant.MinValue ? MIN_LOCAL_DATE_TIME : TZConverter.GetLocalDateTime(sequenceStartDate);
		}

		public ReportScheduleInfo ScheduleInfo
		{
			get { return scheduleInfo; }
			set { scheduleInfo = value; }
		}

		/// <summary>
		/// The block runs from blockStart for the span between ScheduleTime and RepeatEveryEndTime,
		/// inclusive at both ends. If the end time is earlier than the start time, the window
		/// crosses midnight. For example, 22:00 to 02:00 gives a block that ends at 02:00 the next
		/// day.
		/// </summary>
		private bool AreWeInRepeatBlock(LocalDateTime probe, LocalDateTime blockStart)
		{
			var blockEnd = blockStart + (ScheduleInfo.RepeatEveryEndTime - ScheduleInfo.ScheduleTime);
			if (ScheduleInfo.RepeatEveryEndTime < ScheduleInfo.ScheduleTime)
			{
				blockEnd = blockEnd.PlusDays(1);
			}
			return probe >= blockStart && probe <= blockEnd;
		}
		/// <summary>
		/// Reports whether a run would fall on blockStart under the recurrence pattern. Patterns
		/// that cannot be checked here return true and are left to NextScheduleDateTime.
		/// </summary>
		private bool IsBlockCurrent(LocalDateTime blockStart)
		{
			switch (scheduleInfo.RecurrencePattern)
			{
				case RecurrencePatternType.Once:
					// if it hasn't run, it is assumed to be the current block.
					return true;
				case RecurrencePatternType.Daily:
					return true;
				case RecurrencePatternType.Monthly:
					{
						var info = (ReportScheduleInfoMonthly)scheduleInfo;
						if (info.MonthlyPattern == MonthlyPatternType.SpecificDayOfMonth)
						{
							var dayOfMonth = info.SpecificDayOfMonth;
							// A day past the month's length is clamped to the last day. For
							// example, day 31 in a 30-day month matches the 30th.
							if (dayOfMonth > CalendarSystem.Iso.GetDaysInMonth(blockStart.Year, blockStart.Month))
							{
								dayOfMonth = CalendarSystem.Iso.GetDaysInMonth(blockStart.Year, blockStart.Month);
							}
							else
							{
								dayOfMonth = info.SpecificDayOfMonth;
							}
							return blockStart.Day == dayOfMonth;
						}
						else
						{
							// just pass this through and let NextScheduleDateTime do the work.
							return true;
						}
					}
				case RecurrencePatternType.Weekly:
					{
						var info = (ReportScheduleInfoWeekly)scheduleInfo;
						// The array runs Sunday=0 through Saturday=6; IsoDayOfWeek numbers
						// Sunday 7, hence the % 7 (as in NextWeeklyDate).
						return info.IsDayOfWeek[(int)blockStart.DayOfWeek % 7];
					}
				case RecurrencePatternType.Yearly:
					{
						var info = (ReportScheduleInfoYearly)scheduleInfo;
						return info.YearlyPattern != YearlyPatternType.SpecificDayOfYear ||
							(blockStart.Month == info.SpecificMonthOfYear && blockStart.Day == info.SpecificDayOfMonth);
					}
				default:
					return true;
			}
		}
		/// <summary>
		/// Takes the previous date time and returns the next scheduled one.
		/// </summary>
		private LocalDateTime NextScheduleDateTime(LocalDateTime newDateTime)
		{
			var newDate = newDateTime.Date;

			LocalDateTime result = MIN_LOCAL_DATE_TIME;

			switch (scheduleInfo.RecurrencePattern)
			{
				case RecurrencePatternType.Once:
					result = MIN_LOCAL_DATE_TIME;
					break;
				case RecurrencePatternType.Daily:
					{
						var info = (ReportScheduleInfoDaily)scheduleInfo;
						if (info.DailyPattern == DailyPatternType.EveryNDays)
						{
							newDate = newDate.PlusDays(info.EveryNDays);
						}
						else
						{
							// Steps at least one day ahead, then skips a weekend. For example,
							// from Friday, Saturday is skipped to Monday.
							newDate = NextWeekday(newDate.PlusDays(1));
						}
						result = newDate + info.ScheduleTime;
						break;
					}
				case RecurrencePatternType.Monthly:
					{
						var info = (ReportScheduleInfoMonthly)scheduleInfo;
						var specificMonths = info.SpecificEveryNMonths > 0 ? info.SpecificEveryNMonths : 1;
						var relativeMonths = info.RelativeEveryNMonths > 0 ? info.RelativeEveryNMonths : 1;

						// Moves to the first of the month before adding months, so a clamped day
						// such as the 28th does not carry into later months.
						newDate = new LocalDate(newDate.Year, newDate.Month, 1);
						newDate = newDate.PlusMonths(info.MonthlyPattern == MonthlyPatternType.SpecificDayOfMonth ? specificMonths : relativeMonths);
						if (info.MonthlyPattern == MonthlyPatternType.SpecificDayOfMonth)
						{
							var dayOfMonth = info.SpecificDayOfMonth;
							// If the target month is too short for the requested day, the last day
							// of the month is used. For example, day 31 in February gives the 28th
							// or 29th.
							if (dayOfMonth > newDate.PlusMonths(1).PlusDays(-1).Day)
							{
								newDate = newDate.PlusMonths(1).PlusDays(-1);
							}
							else
							{
								//set date to specific day - 1
								newDate = newDate.PlusDays(info.SpecificDayOfMonth - 1);
							}
						}
						else
						{
							newDate = ComputeRelativeDate(newDate.Year, newDate.Month, info.RelativeDayOfWeek, info.RelativeWeekOfMonth);
						}
						result = newDate + info.ScheduleTime;
						break;
					}
				case RecurrencePatternType.Weekly:
					{
						var info = (ReportScheduleInfoWeekly)scheduleInfo;

						newDate = NextWeeklyDate(newDate.PlusDays(1), scheduleInfo.RangeStartDate, info.EveryNWeeks, info.IsDayOfWeek);
						result = newDate + info.ScheduleTime;
						break;
					}
				case RecurrencePatternType.Yearly:
					{
						var info = (ReportScheduleInfoYearly)scheduleInfo;
						if (info.YearlyPattern == YearlyPatternType.SpecificDayOfYear)
						{
							newDate = ComputeSpecificDate(newDate.Year + 1, info.SpecificMonthOfYear, info.SpecificDayOfMonth);
						}
						else
						{
							newDate = ComputeRelativeDate(newDate.Year + 1, info.RelativeMonthOfYear, info.RelativeDayOfWeek, info.RelativeWeekOfMonth);
						}
						result = newDate + info.ScheduleTime;
						break;
					}
			}

			return result;
		}
		/// <summary>
		/// Returns the next run after "now", or a completed result. With RepeatEvery on, a time
		/// inside the current repeat block takes priority over the next pattern date.
		/// </summary>
		public CalculatedScheduleDate NextExecuteDate()
		{
			if (logger.IsDebugEnabled)
			{
				logger.Debug(string.Format($"SequenceStartDate:{this.sequenceStartDate:s} ExecuteDate:{executeDate}"));
			}
			//get date/time components from the sequenceStartDate in the correct timezone
			LocalDateTime repeatDate = MIN_LOCAL_DATE_TIME;
			LocalDateTime scheduleDate;
			Instant retDate;

			//if we haven't pulled the sequence start date from the db and it is currently unset, we are on the first cycle, so calculate it now.
			if ((this.sequenceStartDate).Year == 1)
			{
				this.sequenceStartDate = TZConverter.GetLocalDateTime(this.executeDate);
				//if sequenceStartDate time of day is earlier than schedule time of day
				//then we want the run to start on the previous day, so subtract one day
				//from the computed sequenceStartDate
				if ((this.sequenceStartDate).TimeOfDay < scheduleInfo.ScheduleTime)
				{
					this.sequenceStartDate = (new LocalDate((this.sequenceStartDate).Year, (this.sequenceStartDate).Month, (this.sequenceStartDate).Day) + scheduleInfo.ScheduleTime).PlusDays(-1);
				}
				else
				{
					this.sequenceStartDate = new LocalDate((this.sequenceStartDate).Year, (this.sequenceStartDate).Month, (this.sequenceStartDate).Day) + scheduleInfo.ScheduleTime;
				}
			}
			//set the initial scheduleDate to the sequenceStartDate
			scheduleDate = this.sequenceStartDate;
			// Repeat handling checks whether the last execution is inside the current block. If it
			// is not, the code advances to the block that contains "now".
			if (scheduleInfo.RepeatEvery)
			{
				LocalDateTime currentBlockStart = this.sequenceStartDate;
				LocalDateTime newBlockStart = currentBlockStart.Date + scheduleInfo.ScheduleTime;


				// Check the block to see if it is still current.
				if (IsBlockCurrent(newBlockStart))
				{
					// Compare the block to the last execution.
					if (!AreWeInRepeatBlock(TZConverter.GetLocalDateTime(executeDate), newBlockStart))
					{
						LocalDateTime previousBlockStart = newBlockStart;
						// find current block
						while (newBlockStart < nowLocal)
						{
							previousBlockStart = newBlockStart;
							newBlockStart = NextScheduleDateTime(newBlockStart);
							// if we got the limit back from next scheduletime, that means 
							// we are done. Exit now. This next one will be a valid date.
							if (newBlockStart == MIN_LOCAL_DATE_TIME) { return new CalculatedScheduleDate(Instant.MinValue, Instant.MinValue, false); }
						}

						// Step back to allow execution to begin on appropriate
						//  Block boundary.
						newBlockStart = previousBlockStart;


						// Don't accept the current block start if it precedes
						//  the last execution date time.
						if (newBlockStart > TZConverter.GetLocalDateTime(executeDate))
						{
							sequenceStartDate = newBlockStart;
							return new CalculatedScheduleDate(TZConverter.GetInstant(newBlockStart), TZConverter.GetInstant(newBlockStart), false);
						}
					}

					// Search within the block.
					repeatDate = newBlockStart;
					// Steps through the block by the hours and then the minutes of the repeat
					// interval until a time after now is found. It resets to MIN_LOCAL_DATE_TIME
					// when the step leaves the block. For example, a 09:00 start every 1h30m gives
					// 10:30, then 12:00.
					while (repeatDate <= nowLocal)
					{
						repeatDate = repeatDate.PlusHours(scheduleInfo.RepeatEveryHours).PlusMinutes(scheduleInfo.RepeatEveryMinutes);
						if (!AreWeInRepeatBlock(repeatDate, newBlockStart))
						{
							repeatDate = MIN_LOCAL_DATE_TIME;
							break;
						}
					}
				}
			}

			// Get the next scheduled time.
			do
			{
				scheduleDate = NextScheduleDateTime(scheduleDate);
			} while (TZConverter.GetInstant(scheduleDate) <= now && scheduleDate.Year > 1);

			if (repeatDate.Year > 1)
			{
				// A repeat time is used when it comes before the next pattern date, or when the
				// pattern has no more dates.
				if (repeatDate < scheduleDate || scheduleDate.Year == 1)
				{
					if (log.IsDebugEnabled)
					{
						log.DebugFormat("ScheduleCalculator.NextExecuteDate: Returning New Repeat Date {0:s}", repeatDate);
					}
					return new CalculatedScheduleDate(TZConverter.GetInstant(repeatDate), sequenceStartDate == MIN_LOCAL_DATE_TIME ? Instant.MinValue : TZConverter.GetInstant(sequenceStartDate), true);
				}
			}
			//if scheduleDate is at the Limit, return minimum instant
			retDate = scheduleDate == MIN_LOCAL_DATE_TIME ? Instant.MinValue : TZConverter.GetInstant(scheduleDate);
			if (log.IsDebugEnabled)
			{
				log.Debug($"ScheduleCalculator.NextExecuteDate: Returning {retDate}");
			}
			return new CalculatedScheduleDate(retDate, retDate, false);
		}
		/// <summary>
		/// Gives the first run on or after both the range start and today. A computed time already
		/// in the past is pushed forward through NextExecuteDate, using that time as the sequence
		/// start and last execution.
		/// </summary>
		public CalculatedScheduleDate InitialDate()
		{
			Instant result = now;

			switch (scheduleInfo.RecurrencePattern)
			{
				case RecurrencePatternType.Once:
					{
						var info = (ReportScheduleInfoOnce)scheduleInfo;
						if (info.OncePattern == OncePatternType.Immediately)
						{
							result = now;
						}
						else
						{
							result = TZConverter.GetInstant(info.OnceSpecificDate + info.ScheduleTime);
						}
						break;
					}
				case RecurrencePatternType.Daily:
					{
						var info = (ReportScheduleInfoDaily)scheduleInfo;
						LocalDate firstDay;

						// Get a comparison value.
						firstDay = info.RangeStartDate < nowLocal.Date ?
							nowLocal.Date : info.RangeStartDate;

						// Handle special case.
						if (info.DailyPattern == DailyPatternType.EveryWeekday)
						{
							firstDay = NextWeekday(firstDay);
						}

						// Compute Absolute Instant.
						result = TZConverter.GetInstant(firstDay + info.ScheduleTime);

						break;
					}
				case RecurrencePatternType.Monthly:
					{
						var info = (ReportScheduleInfoMonthly)scheduleInfo;
						LocalDate firstDay;

						// Get a comparison value.
						firstDay = info.RangeStartDate < nowLocal.Date ?
							nowLocal.Date : info.RangeStartDate;

						// Determine which type of monthly pattern.
						if (info.MonthlyPattern == MonthlyPatternType.SpecificDayOfMonth)
						{
							firstDay = new LocalDate(firstDay.Year, firstDay.Month, 1);
							var dayOfMonth = info.SpecificDayOfMonth;
							if (dayOfMonth > firstDay.PlusMonths(1).PlusDays(-1).Day)
							{
								firstDay = firstDay.PlusMonths(1).PlusDays(-1);
							}
							else
							{
								firstDay = firstDay.PlusDays(info.SpecificDayOfMonth - 1);
							}
							result = TZConverter.GetInstant(firstDay + info.ScheduleTime);
						}
						else
						{
							firstDay = ComputeRelativeDate(firstDay.Year, firstDay.Month, info.RelativeDayOfWeek, info.RelativeWeekOfMonth);
							result = TZConverter.GetInstant(firstDay + info.ScheduleTime);
						}
						break;
					}
				case RecurrencePatternType.Weekly:
					{
						var info = (ReportScheduleInfoWeekly)scheduleInfo;
						LocalDate firstDay;

						// Get a comparison value.
						firstDay = info.RangeStartDate < nowLocal.Date ?
							nowLocal.Date : info.RangeStartDate;

						firstDay = NextWeeklyDate(firstDay, scheduleInfo.RangeStartDate, info.EveryNWeeks, info.IsDayOfWeek);

						result = TZConverter.GetInstant(firstDay + info.ScheduleTime);
						break;
					}
				case RecurrencePatternType.Yearly:
					{
						var info = (ReportScheduleInfoYearly)scheduleInfo;
						LocalDate firstDay;
						LocalDate compareDate;

						// Get a comparison value.
						compareDate = info.RangeStartDate < nowLocal.Date ?
							nowLocal.Date : info.RangeStartDate;

						// Determine which type of yearly pattern.
						if (info.YearlyPattern == YearlyPatternType.SpecificDayOfYear)
						{
							// Compute Absolute Date.
							firstDay = ComputeSpecificDate(compareDate.Year, info.SpecificMonthOfYear, info.SpecificDayOfMonth);
							// The date this year has passed, so the same month and day next year
							// is used.
							if (firstDay < compareDate)
							{
								firstDay = ComputeSpecificDate(compareDate.Year + 1, info.SpecificMonthOfYear, info.SpecificDayOfMonth);
							}
						}
						else
						{
							// Compute Relative Date.
							firstDay = ComputeRelativeDate(compareDate.Year, info.RelativeMonthOfYear, info.RelativeDayOfWeek, info.RelativeWeekOfMonth);

							// Already passed. Calculate for next year.
							if (firstDay < compareDate)
							{
								firstDay = ComputeRelativeDate(firstDay.Year + 1, info.RelativeMonthOfYear, info.RelativeDayOfWeek, info.RelativeWeekOfMonth);
							}
						}

						// Compute Absolute Instant.
						result = TZConverter.GetInstant(firstDay + info.ScheduleTime);
						break;
					}
				default:
					throw new Exception(string.Format("Unsupported RecurrencePattern:{0}", scheduleInfo.RecurrencePattern));
			}

			// if running in the past, calculate next execute date.
			if (result < now)
			{
				sequenceStartDate = TZConverter.GetLocalDateTime(result);
				executeDate = result;
				result = this.NextExecuteDate().NextExecuteDateTime;
			}
			return new CalculatedScheduleDate(result, result, false);
		}
		/// <summary>
		/// Returns the day number of the first to fourth, or last, given weekday in the month. For
		/// example, with the first Monday on the 3rd, the last Monday is the 31st if that day is in
		/// the month, otherwise the 24th.
		/// </summary>
		private static int WeekDayOfMonth(int year, int month, IsoDayOfWeek dayOfWeek, WeekOfMonthType weekOfMonthType)
		{
			LocalDate currentDate = new LocalDate(year, month, 1);
			int returnDate;

			// Find the first of the week for start date.
			while (currentDate.DayOfWeek != dayOfWeek)
			{
				currentDate = currentDate.PlusDays(1);
			}

			// Adjust based on range value.
			switch (weekOfMonthType)
			{
				case WeekOfMonthType.Fourth:
					// Move forward 3 weeks.
					currentDate = currentDate.PlusWeeks(3);
					break;
				case WeekOfMonthType.Last:
					// If we increment by 28 and we are still on the same
					// month, we have 5 week. Else, we are still in 4 weeks.
					currentDate = currentDate.PlusDays(28).Month == month ? currentDate.PlusDays(28) : currentDate.PlusDays(21);
					break;
				case WeekOfMonthType.Second:
					// Move forward 1 week.
					currentDate = currentDate.PlusWeeks(1);
					break;
				case WeekOfMonthType.Third:
					// Move forward 2 weeks.
					currentDate = currentDate.PlusWeeks(2);
					break;
				default:
					break;
			}
			returnDate = currentDate.Day;
			return returnDate;
		}
		/// <summary>
		/// Steps to the next Monday-to-Friday date. Friday jumps 3 days to Monday and Saturday
		/// jumps 2 days. Chained calls count weekdays.
		/// </summary>
		private static LocalDate NextWeekDay(LocalDate date)
		{
			if (date.DayOfWeek == IsoDayOfWeek.Friday)
			{
				return date.PlusDays(3);
			}
			else if (date.DayOfWeek == IsoDayOfWeek.Saturday)
			{
				return date.PlusDays(2);
			}
			else
			{
				return date.PlusDays(1);
			}
		}
		/// <summary>
		/// Always moves at least one day, to the next Saturday or Sunday.
		/// </summary>
		private static LocalDate NextWeekend(LocalDate date)
		{
			date = date.PlusDays(1);
			while (date.DayOfWeek != IsoDayOfWeek.Sunday && date.DayOfWeek != IsoDayOfWeek.Saturday)
			{
				date = date.PlusDays(1);
			}
			return date;
		}

		/// <summary>
		/// The day of the given month, clamped to the month's last day as in the monthly pattern.
		/// For example, 29 February gives the 28th in a non-leap year.
		/// </summary>
		private static LocalDate ComputeSpecificDate(int year, int month, int dayOfMonth)
		{
			return new LocalDate(year, month, Math.Min(dayOfMonth, CalendarSystem.Iso.GetDaysInMonth(year, month)));
		}

		/// <summary>
		/// Maps a relative rule such as "third weekday" or "last Sunday" to a calendar date in the
		/// given month. For the Day type, the week value picks day 1 to 4, or the month's last day.
		/// </summary>
		private static LocalDate ComputeRelativeDate(int year, int month, DayOfWeekType dayOfWeekType, WeekOfMonthType weekOfMonthType)
		{
			int dayOfMonth = 0;
			LocalDate currentDate;

			// Determine number of days forward to get the date.
			switch (dayOfWeekType)
			{
				case DayOfWeekType.Day:
					{
						switch (weekOfMonthType)
						{
							case WeekOfMonthType.First:
								dayOfMonth = 1;
								break;
							case WeekOfMonthType.Fourth:
								dayOfMonth = 4;
								break;
							case WeekOfMonthType.Last:
								{
									var local = new DateTime(year, month, 1);
									local = local.AddMonths(1);
									local = local.AddDays(-1);
									dayOfMonth = local.Day;
								}
								break;
							case WeekOfMonthType.Second:
								dayOfMonth = 2;
								break;
							case WeekOfMonthType.Third:
								dayOfMonth = 3;
								break;
						}
					}
					break;
				case DayOfWeekType.Friday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Friday, weekOfMonthType);
					break;
				case DayOfWeekType.Monday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Monday, weekOfMonthType);
					break;
				case DayOfWeekType.Saturday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Saturday, weekOfMonthType);
					break;
				case DayOfWeekType.Sunday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Sunday, weekOfMonthType);
					break;
				case DayOfWeekType.Thursday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Thursday, weekOfMonthType);
					break;
				case DayOfWeekType.Tuesday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Tuesday, weekOfMonthType);
					break;
				case DayOfWeekType.Wednesday:
					dayOfMonth = WeekDayOfMonth(year, month, IsoDayOfWeek.Wednesday, weekOfMonthType);
					break;
				case DayOfWeekType.Weekday:
					{
						// Find the first day of the month.
						currentDate = new LocalDate(year, month, 1);
						// Find the first non-weekend day.
						if (currentDate.DayOfWeek == IsoDayOfWeek.Saturday)
						{
							currentDate = currentDate.PlusDays(2);
						}
						else if (currentDate.DayOfWeek == IsoDayOfWeek.Sunday)
						{
							currentDate = currentDate.PlusDays(1);
						}

						switch (weekOfMonthType)
						{
							case WeekOfMonthType.Fourth:
								// The first weekday has already been found, so three more steps
								// give the fourth weekday.
								currentDate = NextWeekDay(NextWeekDay(NextWeekDay(currentDate)));
								break;
							case WeekOfMonthType.Last:
								{
									var local = new LocalDate(year, month, 1);
									var end = local.PlusMonths(1).PlusDays(-1);
									// Move the current date backward until it is not the weekend.
									while (end.DayOfWeek == IsoDayOfWeek.Saturday || end.DayOfWeek == IsoDayOfWeek.Sunday)
									{
										end = end.PlusDays(-1);
									}
									currentDate = end;
								}
								break;
							case WeekOfMonthType.Second:
								currentDate = NextWeekDay(currentDate);
								break;
							case WeekOfMonthType.Third:
								currentDate = NextWeekDay(NextWeekDay(currentDate));
								break;
						}
						dayOfMonth = currentDate.Day;
						break;
					}
				case DayOfWeekType.Weekendday:
					{
						LocalDate weekend = new LocalDate(year, month, 1);
						// Find the first weekend of the month.
						while (weekend.DayOfWeek != IsoDayOfWeek.Saturday && weekend.DayOfWeek != IsoDayOfWeek.Sunday)
						{
							weekend = weekend.PlusDays(1);
						}

						switch (weekOfMonthType)
						{
							case WeekOfMonthType.Fourth:
								weekend = NextWeekend(NextWeekend(NextWeekend(weekend)));
								break;
							case WeekOfMonthType.Last:
								{
									var end = new LocalDate(year, month, 1);
									var result = end.PlusMonths(1).PlusDays(-1);
									// Move the current date backward until it is a weekend day.
									while (result.DayOfWeek != IsoDayOfWeek.Saturday && result.DayOfWeek != IsoDayOfWeek.Sunday)
									{
										result = result.PlusDays(-1);
									}
									weekend = result;
								}
								break;
							case WeekOfMonthType.Second:
								weekend = NextWeekend(weekend);
								break;
							case WeekOfMonthType.Third:
								weekend = NextWeekend(NextWeekend(weekend));
								break;
						}
						dayOfMonth = weekend.Day;
						break;
					}
			}

			// Return computed date.
			return new LocalDate(year, month, dayOfMonth);
		}
		/// <summary>
		/// Returns the date unchanged on a weekday. Otherwise it moves forward to Monday.
		/// </summary>
		private static LocalDate NextWeekday(LocalDate date)
		{
			if (date.DayOfWeek == IsoDayOfWeek.Saturday)
			{
				date = date.PlusDays(2);
			}
			else if (date.DayOfWeek == IsoDayOfWeek.Sunday)
			{
				date = date.PlusDays(1);
			}
			return date;
		}

		/// <summary>
		/// Returns the first date on or after searchDate that is reached from startDate in
		/// weeklyInterval-week steps, on the first enabled day at or after searchDate's weekday.
		/// dayToRun is indexed by the weekday number modulo 7, with Sunday at index 0. The loop
		/// never ends if no day is enabled. weeklyInterval must be positive, or the last loop never
		/// ends.
		/// </summary>
		public static LocalDate NextWeeklyDate(LocalDate searchDate, LocalDate startDate, int weeklyInterval, bool[] dayToRun)
		{

			try
			{
				//we need to find an execution datetime that:
				// - is later than the comparison datetime (the last execution datetime, usually)
				// - has the correct day of the week for its time of day
				// we can do this by calculating an appropriate offset from the start date
				// Offset = N * (weeklyInterval * 7)
				// (where N is the number of times it iterates 
				//    weeklyInterval * 7 days forward before exceeding searchDate)

				//determine the correct DayOfWeek to execute on
				//get the enabled days
				var enabledDays = dayToRun;
				LocalDate testDate = startDate;
				int curDOW = (int)searchDate.DayOfWeek % 7;
				while (enabledDays[curDOW] == false)
				{
					curDOW = (curDOW + 1) % enabledDays.Length;
				}

				// GetHashCode on an enum gives its underlying number, the same value as the int
				// cast above.
				while (testDate.DayOfWeek.GetHashCode() % 7 != curDOW)
				{
					testDate = testDate.PlusDays(1);
				}
				//add weeklyInterval * 7 days up to the first day not before the comparison date
				while (testDate < searchDate)
				{
					testDate = testDate.PlusDays(7 * weeklyInterval);
				}
				//return the date found
				return testDate;
			}
			catch (Exception e)
			{
				log.Error("NextWeeklydate", e);
				throw e;
			}
		}
	}
}
