using NodaTime;
using NodaTime.Text;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler {
/// <summary>
/// A one-time schedule, either immediate or on a specific date.
/// </summary>
public class ReportScheduleInfoOnce : ReportScheduleInfo
{
    private OncePatternType oncePattern;
    private LocalDate onceSpecificDate;

    public ReportScheduleInfoOnce()
        : base(RecurrencePatternType.Once)
    {
    }

    protected override void GetXmlProperties()
    {
        // Throws if once_pattern is missing. Uses the current culture for the date, unlike the
        // base class's invariant yyyy-MM-dd, so save and load must run under compatible cultures.
        string oncePatternText = GetNode("once_pattern").InnerText.ToLower();
        switch(oncePatternText)
        {
            case "immediately":
                OncePattern = OncePatternType.Immediately;
                break;
            case "specificdate":
                OncePattern = OncePatternType.SpecificDate;
                OnceSpecificDate = LocalDatePattern.CreateWithCurrentCulture("yyyy-MM-dd").Parse(GetString("once_specific_date")).Value;
                break;
        }
    }

    protected override void SetXmlProperties()
    {
        AddNode("once_pattern", OncePattern);

        switch(OncePattern)
        {
            case OncePatternType.Immediately:
                break;
            case OncePatternType.SpecificDate:
                // Only SpecificDate writes a date. Immediately stores the pattern alone.
                AddNode("once_specific_date", LocalDatePattern.CreateWithCurrentCulture("yyyy-MM-dd").Format(onceSpecificDate));
                break;
        }
    }

    public OncePatternType OncePattern
    {
        get
        {
            return oncePattern;
        }
        set
        {
            oncePattern = value;
        }
    }

    public LocalDate OnceSpecificDate
    {
        get
        {
            return onceSpecificDate;
        }
        set
        {
            onceSpecificDate = value;
        }
    }
}
}
