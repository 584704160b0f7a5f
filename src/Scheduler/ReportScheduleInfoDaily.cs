using NodaTime;
using NodaTime.Text;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler {
/// <summary>
/// A daily schedule, either every weekday or every N days. EveryNDays stays -1 unless the
/// EveryNDays pattern is loaded or set.
/// </summary>
public class ReportScheduleInfoDaily : ReportScheduleInfo
{
    private DailyPatternType dailyPattern = DailyPatternType.EveryWeekday;
    private int everyNDays = -1;

    public ReportScheduleInfoDaily()
        : base(RecurrencePatternType.Daily)
    {
    }

    protected override void GetXmlProperties()
    {
        // Throws if daily_pattern is missing. An unknown value keeps the EveryWeekday default.
        string dailyPatternText = GetNode("daily_pattern").InnerText.ToLower();
        switch (dailyPatternText)
        {
            case "everyweekday":
                DailyPattern = DailyPatternType.EveryWeekday;
                break;
            case "everyndays":
                DailyPattern = DailyPatternType.EveryNDays;
                // A missing node gives -1.
                EveryNDays = GetInteger("daily_every_n_days");
                break;
        }
    }

    protected override void SetXmlProperties()
    {
        AddNode("daily_pattern", DailyPattern);
        switch (DailyPattern)
        {
            case ReportScheduleInfo.DailyPatternType.EveryNDays:
                AddNode("daily_every_n_days", EveryNDays);
                break;
        }
    }


    public DailyPatternType DailyPattern
    {
        get
        {
            return dailyPattern;
        }
        set
        {
            dailyPattern = value;
        }
    }

    public int EveryNDays
    {
        get
        {
            return everyNDays;
        }
        set
        {
            everyNDays = value;
        }
    }
}
}
