using NodaTime;
using NodaTime.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler {
/// <summary>
/// Base for a saved report schedule. LoadXml reads the fields back from a schedule document and
/// BuildXmlDoc writes them out. Subclasses add pattern-specific nodes through GetXmlProperties and
/// SetXmlProperties.
/// </summary>
public abstract class ReportScheduleInfo
{
    public enum RecurrencePatternType
    {
        Once,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }

    public enum RecurrenceRangeType
    {
        NoEndDate,
        EndAfterNOccurences,
        EndByDate
    }

    public enum OncePatternType
    { Immediately, SpecificDate };

    public enum DailyPatternType
    { EveryNDays, EveryWeekday };

    public enum MonthlyPatternType
    { SpecificDayOfMonth, RelativeDayOfMonth };

    public enum WeekOfMonthType
    { First, Second, Third, Fourth, Last };

    public enum DayOfWeekType
    { Day, Weekday, Weekendday, Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday };

    public enum YearlyPatternType
    { SpecificDayOfYear, RelativeDayOfYear };

    private PageInfo pageInfo;

    protected XmlDocument xmlDoc;

    private static Logger logger = Log.GetLogger("Lanvalin Logger");

    // The following objects are populated when this object is read back from a configuration file
    private bool batchFullExecutions;

    private string batchCategory;
    private string batchEntity;
    private string batchField;

    private List<string> batchEmailToList;
    private List<string> batchEmailCcList;

    // The following objects are set by call to LoadXml(...).
    private string scheduleName;

    private string reportName;

    private string companyId;

    private string userId;
    private string password;
    private RecurrencePatternType recurrencePattern;
    private LocalTime scheduleTime;

    // Range of Recurrence
    private LocalDate rangeStartDate;

    private LocalDate rangeEndDate;
    private int rangeNOccurences;
    private RecurrenceRangeType recurrenceRange;

    // Email List objects
    private List<string> emailToList;

    private List<string> emailCcList;
    private List<string> emailBccList;
    private List<string> emailReplyToList;

    private string emailSubject;
    private string emailBody;
    private bool sendReportInEmail;
    private bool isResultsOptionEmail;
    private bool isTopPriority;
    private bool isSynchronous;
    private bool includeReportAttachment;
    private bool isImmediate;

    // Repeat Every in hours and minutes
    private bool repeatEvery;
    private int repeatEveryHours;
    private int repeatEveryMinutes;
    private LocalTime repeatEveryEndTime;

    private QuaneVo.Api.wrReportType? reportType;
    private int version;
    private string clientTimeZoneName;
    private string etlName;
    private bool isEmailNow;
    /// <summary>
    /// Shared "unset" markers. Unset range dates default to 0001-01-01, and BuildXmlDoc leaves out
    /// any start date whose year is 1900 or earlier.
    /// </summary>
    public static readonly ZonedDateTime MIN_ZONED_DATE_TIME = new ZonedDateTime(new LocalDateTime(1, 1, 1, 0, 0, 0), DateTimeZone.Utc, Offset.Zero);
    public static readonly LocalDateTime MIN_LOCAL_DATE_TIME = new LocalDateTime(1, 1, 1, 0, 0, 0);

    private wrSchedulerJobType schedulerJobType;
    private wrCacheVisibility cacheVisibility;

    private string tempUrl;
    private string urlScheme;

    protected abstract void SetXmlProperties();

    protected abstract void GetXmlProperties();

    /// <summary>
    /// The recurrence pattern is fixed here and has no setter, so a schedule's pattern type comes
    /// only from the subclass that builds it.
    /// </summary>
    public ReportScheduleInfo(RecurrencePatternType recurrencePattern)
    {
        batchCategory = "";
        batchEntity = "";
        batchField = "";

        batchEmailToList = new List<string>();
        batchEmailCcList = new List<string>();

        scheduleName = "";
        reportName = "";
        companyId = "";
        userId = "";
        password = "";
        scheduleTime = LocalTime.MinValue;
        // 0001-01-01 marks "no start date". BuildXmlDoc checks Year > 1900, so this value is never
        // written to XML.
        rangeStartDate = MIN_LOCAL_DATE_TIME.Date;
        rangeEndDate = MIN_LOCAL_DATE_TIME.Date;
        // Defaults to one occurrence. It is only read from XML when the range is
        // EndAfterNOccurences.
        rangeNOccurences = 1;
        emailToList = new List<string>();
        emailCcList = new List<string>();
        emailBccList = new List<string>();
        emailReplyToList = new List<string>();
        emailSubject = "";
        emailBody = "";
        sendReportInEmail = true;
        includeReportAttachment = true;
        repeatEveryEndTime = LocalTime.MinValue;
        // New schedules start at version 2, so UpdateScheduleVersion never shifts their times.
        // Only documents loaded with version 1 get shifted.
        version = 2;
        cacheVisibility = wrCacheVisibility.User;
        tempUrl = "";
        urlScheme = "";

        this.recurrencePattern = recurrencePattern;
    }

    public PageInfo PageInfo
    {
        set
        {
            pageInfo = value;
        }
    }

    /// <summary>
    ///
    /// When we no longer change the xml and just store it, we need a way to free the object from holding the xml in memory
    ///
    /// </summary>
    public void FreeXml()
    {
        this.xmlDoc = null;
    }

    /// <summary>
    /// Falls back to LanvalinTime.LocalDateTimeZone when the name is empty or the provider does not
    /// know it, so this never returns null.
    /// </summary>
    public DateTimeZone ClientTimeZone
    {
        get
        {
            var timeZone = string.IsNullOrEmpty(ClientTimeZoneName) ? null : LanvalinTime.DateTimeZoneProvider.GetZoneOrNull(ClientTimeZoneName);
            if(timeZone == null)
            {
                timeZone = LanvalinTime.LocalDateTimeZone;
            }
            return timeZone;
        }
    }

    /// <summary>
    /// A stored name wins over the PageInfo setting. This returns null when neither is set and no
    /// PageInfo has been assigned.
    /// </summary>
    public string ClientTimeZoneName
    {
        get
        {
            if(!string.IsNullOrEmpty(clientTimeZoneName))
            {
                return clientTimeZoneName;
            }

            return pageInfo?.SetupData.General.ClientTimeZoneName;
        }

        set
        {
            clientTimeZoneName = value;
        }
    }

    public LocalDateTime ConvertToUserDateTime(Instant instant)
    {
        return instant.InZone(ClientTimeZone).LocalDateTime;
    }

    /// <summary>
    ///
    /// This method is called when we are loading the schedule from the configuration file.
    ///
    /// </summary>
    public void LoadXml(XmlDocument xmlDoc)
    {
        this.xmlDoc = xmlDoc;

        ScheduleName = GetString("schedule_name");
        // Assigns the field directly, not the property, so a missing node stores "" and the getter
        // then falls back to PageInfo.
        clientTimeZoneName = GetString("client_time_zone");
        ReportName = GetString("report_name");
        reportType = GetReportType("report_type");
        SendReportInEmail = GetBoolean("send_report_email");

        CompanyId = GetString("company_id");
        UserId = GetString("user_id");
        Password = GetString("password");

        ScheduleTime = GetLocalTime("schedule_time");
        RangeStartDate = GetLocalDate("range_start_date");
        tempUrl = GetString("temp_url");
        urlScheme = GetString("url_scheme");
        isTopPriority = GetBoolean("max_priority");
        isSynchronous = GetBoolean("synchronous");
        // Defaults to true when the node is missing, matching the constructor default. Other
        // booleans default to false.
        includeReportAttachment = GetBoolean("include_report_attachment", true);
        isImmediate = GetBoolean("immediate");

        RepeatEvery = GetBoolean("repeat_every");
        RepeatEveryHours = GetInteger("repeat_every_hours", -1);
        RepeatEveryMinutes = GetInteger("repeat_every_minutes", -1);
        RepeatEveryEndTime = GetLocalTime("repeat_every_end_time");

        // Throws NullReferenceException if recurrence_range is missing. An unknown value leaves
        // RecurrenceRange at its current value.
        string recurrenceRangeText = GetNode("recurrence_range").InnerText.ToLower();
        switch(recurrenceRangeText)
        {
            case "noenddate":
                RecurrenceRange = RecurrenceRangeType.NoEndDate;
                break;
            case "endafternoccurences":
                RecurrenceRange = RecurrenceRangeType.EndAfterNOccurences;
                RangeNOccurences = GetInteger("range_n_occurences", -1);
                break;
            case "endbydate":
                RecurrenceRange = RecurrenceRangeType.EndByDate;
                RangeEndDate = GetLocalDate("range_end_date");
                break;
        }

        isEmailNow = GetBoolean("is_email_now");

        // These lists are appended to, not replaced, so calling LoadXml twice on one instance
        // duplicates the recipients.
        foreach(XmlNode xnNode in GetNodes("email_to"))
        {
            EmailToList.Add(xnNode.InnerText);
        }

        foreach(XmlNode xnNode in GetNodes("email_cc"))
        {
            EmailCcList.Add(xnNode.InnerText);
        }

        foreach(XmlNode xnNode in GetNodes("email_bcc"))
        {
            EmailBccList.Add(xnNode.InnerText);
        }

        foreach(XmlNode xnNode in GetNodes("email_replyto"))
        {
            EmailReplyToList.Add(xnNode.InnerText);
        }
        EmailSubject = GetString("email_subject");
        EmailBody = GetString("email_body");
        isResultsOptionEmail = GetBoolean("results_option_email", true);

        // The legacy isBatchReport and isExecutionCache flags override jobType. If both are true,
        // Cache wins because it is checked last.
        schedulerJobType = GetSchedulerJobType("jobType");
        if(GetNode("isBatchReport") != null && GetBoolean("isBatchReport"))
        {
            schedulerJobType = wrSchedulerJobType.Batch;
        }

        if(GetNode("isExecutionCache") != null && GetBoolean("isExecutionCache"))
        {
            schedulerJobType = wrSchedulerJobType.Cache;
        }

        // Only the options for the resolved job type are read. Batch, cache or ETL nodes for other
        // types are ignored.
        switch(schedulerJobType)
        {
            case wrSchedulerJobType.Batch:
                foreach(XmlNode xnNode in GetNodes("batch_email_to"))
                {
                    BatchEmailToList.Add(xnNode.InnerText);
                }

                foreach(XmlNode xnNode in GetNodes("batch_email_cc"))
                {
                    BatchEmailCcList.Add(xnNode.InnerText);
                }
                batchFullExecutions = GetBoolean("isBatchFullExec");
                batchCategory = GetString("batch_entity_category");
                batchEntity = GetString("batch_entity");
                batchField = GetString("batch_field");
                break;
            case wrSchedulerJobType.Cache:
                cacheVisibility = GetCacheVisibility("cacheVisibility");
                break;
            case wrSchedulerJobType.ETL:
                etlName = GetString("etlName");
                break;
        }

        // GetInteger returns -1 when the node is missing. That is mapped to 0, so documents
        // without a version are version 0, not 1.
        version = GetInteger("version");

        //If the version is not set, then set it to 0
        if(version == -1)
        {
            version = 0;
        }
        GetXmlProperties();
    }

    /// <summary>
    /// If the current schedule is version 1, the schedule time and the repeat end time are shifted
    /// from server time to client time. The schedule is then marked as version 2.
    /// </summary>
    protected void UpdateScheduleVersion()
    {
        if(version == 1)
        {
            RepeatEveryEndTime = ShiftLocalTimeToClient(pageInfo, RepeatEveryEndTime);
            ScheduleTime = ShiftLocalTimeToClient(pageInfo, ScheduleTime);
        }

        version = 2;
    }


    /// <summary>
    /// Puts the time on today's date, converts it via Utilities.ConvertToClientDateTime, and keeps
    /// only the clock part. Any day roll-over is dropped. For example, if the conversion lands on
    /// 01:30 the next day, the result is 01:30.
    /// </summary>
    private static LocalTime ShiftLocalTimeToClient(PageInfo pageInfo, LocalTime localTime)
    {
        var dateTime = Utilities.ConvertToClientDateTime(pageInfo, DateTime.Today + new TimeSpan(localTime.Hour, localTime.Minute, localTime.Second));
        return new LocalTime(dateTime.Hour, dateTime.Minute, dateTime.Second);
    }

    /// <summary>
    ///
    /// Used when loading from a configuration file.  Used to return XML nodes.
    ///
    /// </summary>
    protected XmlNode GetNode(string xpath)
    {
        return xmlDoc.DocumentElement.SelectSingleNode(xpath);
    }

    /// <summary>
    ///
    /// Used when loading from a configuration file.  Used to return child XML nodes.
    ///
    /// </summary>
    protected XmlNodeList GetNodes(string xpath)
    {
        return xmlDoc.DocumentElement.SelectNodes(xpath);
    }

    /// <summary>
    ///
    /// Used when loading from a configuration file.  Used to value from an XML text node.
    ///
    /// </summary>
    protected string GetString(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return xnNode.InnerText;
        }
        else
        {
            return "";
        }
    }

    protected TimeSpan GetTime(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return TimeSpan.Parse(xnNode.InnerText);
        }
        else
        {
            return TimeSpan.MinValue;
        }
    }

    /// <summary>
    /// Minutes are not zero-padded, so 9 hours 5 minutes becomes "9:5".
    /// </summary>
    protected string GetTime(TimeSpan timeSpan)
    {
        return timeSpan.Hours.ToString() + ":" + timeSpan.Minutes.ToString();
    }

    protected LocalTime GetLocalTime(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return LanvalinTime.GetLocalTimeFromString(xnNode.InnerText);
        }
        else
        {
            return LocalTime.MinValue;
        }
    }

    protected string GetLocalTime(LocalTime localTime)
    {
        return LanvalinTime.LocalTimeToString(localTime);
    }

    protected DateTime GetDate(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return DateTime.Parse(xnNode.InnerText).Date;
        }
        else
        {
            return DateTime.MinValue;
        }
    }

    protected string GetDate(DateTime dateTime)
    {
        return dateTime.Date.ToString("yyyy-MM-dd");
    }

    protected LocalDate GetLocalDate(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            // Uses the invariant culture with a fixed yyyy-MM-dd pattern, matching
            // GetLocalDate(LocalDate). .Value throws if the text does not match.
            return LocalDatePattern.CreateWithInvariantCulture("yyyy-MM-dd").Parse(xnNode.InnerText).Value;
        }
        else
        {
            return MIN_LOCAL_DATE_TIME.Date;
        }
    }

    protected string GetLocalDate(LocalDate date)
    {
        return LocalDatePattern.CreateWithInvariantCulture("yyyy-MM-dd").Format(date);
    }

    protected Instant GetInstant(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return InstantPattern.General.Parse(xnNode.InnerText).Value;
        }
        else
        {
            return Instant.MinValue;
        }
    }

    protected string GetInstant(Instant instant)
    {
        return InstantPattern.General.Format(instant);
    }

    /// <summary>
    /// Reads the schedule report type from the schedule config file
    /// </summary>
    /// <param name="xpath"> XPath to the schedule report type node </param>
    /// <returns> The schedule report type from the node </returns>
    protected wrReportType GetReportType(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return (wrReportType)Enum.Parse(typeof(wrReportType), xnNode.InnerText);
        }
        else
        {
            return wrReportType.Advanced;
        }
    }

    /// <summary>
    /// Reads the 'cache execute visibility' from the schedule config file
    /// </summary>
    /// <param name="xpath"> XPath to the 'cache execute visibility' node </param>
    /// <returns> The 'cache execute visibility' from the node </returns>
    protected wrCacheVisibility GetCacheVisibility(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return (wrCacheVisibility)Enum.Parse(typeof(wrCacheVisibility), xnNode.InnerText);
        }
        else
        {
            return wrCacheVisibility.User;
        }
    }

    /// <summary>
    /// Reads the schedule job type from the schedule config file
    /// </summary>
    /// <param name="xpath"> XPath to the schedule job type node </param>
    /// <returns> The schedule job type from the node </returns>
    protected wrSchedulerJobType GetSchedulerJobType(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return (wrSchedulerJobType)Enum.Parse(typeof(wrSchedulerJobType), xnNode.InnerText);
        }
        else
        {
            return wrSchedulerJobType.Report;
        }
    }

    /// <summary>
    /// Callers pass -1 as the "missing" marker. LoadXml relies on that for version.
    /// </summary>
    protected int GetInteger(string xpath, int defaultValue = -1)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return int.Parse(xnNode.InnerText);
        }
        else
        {
            return defaultValue;
        }
    }

    protected bool GetBoolean(string xpath, bool defaultValue = false)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            return bool.Parse(xnNode.InnerText);
        }
        else
        {
            return defaultValue;
        }
    }

    /// <summary>
    ///
    /// Used when saving the schedule to a configuration file.  Returns whole document.
    ///
    /// </summary>
    public string GetXml()
    {
        BuildXmlDoc();
        return this.xmlDoc.OuterXml;
    }

    /// <summary>
    ///
    /// Used when saving the schedule to a configuration file.  Returns XML within a node.
    ///
    /// </summary>
    public string GetInnerXml()
    {
        BuildXmlDoc();
        return this.xmlDoc.DocumentElement.InnerXml;
    }

    /// <summary>
    ///
    /// Called by the 2 GetXml commands directly above.  Used to construct XML document.
    ///
    /// </summary>
    private void BuildXmlDoc()
    {
        xmlDoc = new XmlDocument();

        //create the main xml node
        xmlDoc.AppendChild(xmlDoc.CreateElement("schedule")); //  root node

        AddNode("schedule_name", ScheduleName);
        /* Start AddNode Group storing various time zone / time information */
        {
            AddNode("client_time_zone", ClientTimeZoneName);
            AddNode("report_name", ReportName);
            if(reportType != null)
            {
                AddNode("report_type", reportType.ToString());
            }
            AddNode("send_report_email", SendReportInEmail);
            AddNode("company_id", CompanyId);
            AddNode("user_id", UserId);
            AddNode("password", Password);

            // Store Recurrence Pattern and Range Type
            AddNode("recurrence_pattern", RecurrencePattern);
            AddNode("recurrence_range", RecurrenceRange);
            /* AddSetting Group storing Once time information */
            {
                AddNode("temp_url", TempUrl);
                AddNode("url_scheme", UrlScheme);
                AddNode("max_priority", IsTopPriority);
                AddNode("synchronous", IsSynchronous);
                AddNode("immediate", IsImmediate);
                AddNode("include_report_attachment", IncludeReportAttachment);
            }

            /* Include Recur time information if the report is not immediate */
            if (!IsImmediate)
            {
                AddNode("schedule_time", GetLocalTime(ScheduleTime));
                AddNode("repeat_every", RepeatEvery);
            }

            /* Include repeat every information if the schedule repeats */
            if (RepeatEvery)
            {
                // Store Repeat Every in hours and minutes
                AddNode("repeat_every_hours", RepeatEveryHours);
                AddNode("repeat_every_minutes", RepeatEveryMinutes);
                AddNode("repeat_every_end_time", GetLocalTime(RepeatEveryEndTime));
            }

            // Store Range of Recurrence information

            LocalDate start = RangeStartDate;
            // Skips unset start dates. The 0001-01-01 default would fail here, so a missing
            // range_start_date reads back as that default.
            if (start.Year > 1900) {
                AddNode("range_start_date", GetLocalDate(RangeStartDate));
            }

            switch (RecurrenceRange)
            {
                case ReportScheduleInfo.RecurrenceRangeType.EndAfterNOccurences:
                    AddNode("range_n_occurences", RangeNOccurences);
                    break;
                case ReportScheduleInfo.RecurrenceRangeType.EndByDate:
                    AddNode("range_end_date", GetLocalDate(RangeEndDate));
                    break;
                case ReportScheduleInfo.RecurrenceRangeType.NoEndDate:
                    break;
            }
        }
        /************************ AddSetting Group storing various email information *********************/
        {
            AddNode("is_email_now", IsEmailNow);
            foreach(string emailAddress in EmailToList)
            {
                AddNode("email_to", emailAddress);
            }

            foreach(string emailAddress in EmailCcList)
            {
                AddNode("email_cc", emailAddress);
            }

            foreach(string emailAddress in EmailBccList)
            {
                AddNode("email_bcc", emailAddress);
            }

            foreach(string emailAddress in EmailReplyToList)
            {
                AddNode("email_replyto", emailAddress);
            }

            // Turns a null subject or body into an empty element rather than relying on AddNode's
            // null handling.
            AddNode("email_subject", string.IsNullOrEmpty(EmailSubject)?"": EmailSubject);
            AddNode("email_body", string.IsNullOrEmpty(EmailBody)?"": EmailBody);
            AddNode("results_option_email", isResultsOptionEmail.ToString());
        }
        if(schedulerJobType == wrSchedulerJobType.Batch)
        {
            /********** Batch Email ***************************/
            foreach(string emailAddress in BatchEmailToList)
            {
                AddNode("batch_email_to", emailAddress);
            }

            foreach(string emailAddress in BatchEmailCcList)
            {
                AddNode("batch_email_cc", emailAddress);
            }

            AddNode("isBatchFullExec", batchFullExecutions);
            AddNode("batch_entity_category", string.IsNullOrEmpty(batchCategory) ? "" : batchCategory);
            AddNode("batch_entity", batchEntity);
            AddNode("batch_field", batchField);
        }

        if(schedulerJobType == wrSchedulerJobType.Cache)
        {
            AddNode("cacheVisibility", cacheVisibility.ToString());
        }
        if(schedulerJobType == wrSchedulerJobType.ETL)
        {
            AddNode("etlName", etlName);
        }

        AddNode("version", version);
        AddNode("jobType", schedulerJobType.ToString());

        // Subclasses add their own nodes here.
        SetXmlProperties();
    }

    /// <summary>
    /// Appends to the current xmlDoc root. It needs a document with a DocumentElement, so calling
    /// it after FreeXml or before any load or build throws.
    /// </summary>
    protected void AddNode(string name, object value)
    {
        XmlElement xeElement = xmlDoc.CreateElement(name);

        XmlNode xnTextNode = xmlDoc.CreateTextNode(value == null ? string.Empty : value.ToString());
        xeElement.AppendChild(xnTextNode);
        xmlDoc.DocumentElement.AppendChild(xeElement);
    }

    /// <summary>
    /// Writes to both the current XML and the in-memory list. The next GetXml rebuilds from the
    /// list, so the node written here is not kept.
    /// </summary>
    public void AddEmailTo(string emailAddress)
    {
        AddNode("email_to", emailAddress);
        emailToList.Add(emailAddress);
    }

    public RecurrencePatternType RecurrencePattern
    {
        get
        {
            return recurrencePattern;
        }
    }

    public RecurrenceRangeType RecurrenceRange
    {
        get
        {
            return recurrenceRange;
        }
        set
        {
            recurrenceRange = value;
        }
    }

    public wrReportType? ReportType
    {
        get
        {
            return reportType;
        }
        set
        {
            reportType = value;
        }
    }

    public string ScheduleName
    {
        get
        {
            return scheduleName;
        }
        set
        {
            scheduleName = value;
        }
    }

    public string ReportName
    {
        get
        {
            return reportName;
        }
        set
        {
            reportName = value;
        }
    }

    public string ReportBaseName
    {
        get
        {
            // The last segment after a backslash. For example, "Sales\\Q1" gives "Q1". A name with
            // no backslash is returned whole.
            string[] parts = ReportName.Split('\\');
            return parts[parts.Length - 1];
        }
    }

    public string CompanyId
    {
        get
        {
            return companyId;
        }
        set
        {
            companyId = value;
        }
    }

    public string UserId
    {
        get
        {
            return userId;
        }
        set
        {
            userId = value;
        }
    }

    public string Password
    {
        get
        {
            return password;
        }
        set
        {
            password = value;
        }
    }

    public LocalTime ScheduleTime
    {
        get
        {
            return scheduleTime;
        }
        set
        {
            scheduleTime = value;
        }
    }

    public LocalDate RangeStartDate
    {
        get
        {
            return rangeStartDate;
        }
        set
        {
            rangeStartDate = value;
        }
    }

    public LocalDate RangeEndDate
    {
        get
        {
            return rangeEndDate;
        }
        set
        {
            rangeEndDate = value;
        }
    }

    public int RangeNOccurences
    {
        get
        {
            return rangeNOccurences;
        }
        set
        {
            rangeNOccurences = value;
        }
    }

    public List<string> BatchEmailToList
    {
        get
        {
            return batchEmailToList;
        }
    }

    public List<string> BatchEmailCcList
    {
        get
        {
            return batchEmailCcList;
        }
    }

    public List<string> EmailToList
    {
        get
        {
            return emailToList;
        }
    }

    public List<string> EmailCcList
    {
        get
        {
            return emailCcList;
        }
    }

    public List<string> EmailBccList
    {
        get
        {
            return emailBccList;
        }
    }

    public List<string> EmailReplyToList
    {
        get
        {
            return emailReplyToList;
        }
    }

    public List<string> GetActualEmailToList()
    {
        return GetActualEmailList(emailToList);
    }

    public List<string> GetActualEmailCcList()
    {
        return GetActualEmailList(emailCcList);
    }

    public List<string> GetActualEmailBccList()
    {
        return GetActualEmailList(emailBccList);
    }

    public List<string> GetActualEmailReplyToList()
    {
        return GetActualEmailList(emailReplyToList);
    }

    /// <summary>
    /// Needs PageInfo. If a scheduler recipient window is configured, the list holds more than one
    /// entry and this is not an email-now send, only the second entry is expanded through
    /// GetExternalEmailList. Otherwise every entry is expanded and the results are concatenated in
    /// order.
    /// </summary>
    private List<string> GetActualEmailList(List<string> inEmailList)
    {
        if(pageInfo == null)
        {
            throw new Exception("ReportScheduleInfo needs a PageInfo to get email addresses");
        }

        List<string> emailList = new List<string>();

        EmailAddressList addressList = new EmailAddressList(pageInfo);

        if(!string.IsNullOrEmpty(pageInfo.SetupData.General.SchedulerRecipientWindow) && inEmailList.Count > 1 && !isEmailNow)
        {
            if(inEmailList.Count > 1)
            {
                emailList = addressList.GetExternalEmailList(inEmailList[1]);
            }
        }
        else
        {
            foreach(var emailAddress in inEmailList)
            {
                foreach(var actualEmailAddress in addressList.GetActualEmailAddressList(emailAddress))
                {
                    emailList.Add(actualEmailAddress);
                }
            }
        }

        return emailList;
    }

    public string FormattedEmailSubject
    {
        get
        {
            string formattedSubject = emailSubject;

            var embeddedParameterIds = pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(emailSubject);
            foreach(var parameterId in embeddedParameterIds)
            {
                Parameter parameter = pageInfo.SetupData.Parameters.GetParameter(parameterId, true);

                if(!parameter.IsHidden)
                {
                    formattedSubject = formattedSubject.Replace(string.Format("@{0}@", parameterId), parameter.DisplayValue);
                }
            }

            return formattedSubject;
        }
    }

    public string FormattedEmailBody
    {
        get
        {
            string formattedBody = emailBody;

            var embeddedParameterIds = pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(emailBody);
            foreach(var parameterId in embeddedParameterIds)
            {
                Parameter parameter = pageInfo.SetupData.Parameters.GetParameter(parameterId, true);

                if(!parameter.IsHidden)
                {
                    formattedBody = formattedBody.Replace(string.Format("@{0}@", parameterId), parameter.DisplayValue);
                }
            }

            return formattedBody;
        }
    }

    public string EmailSubject
    {
        get
        {
            return emailSubject;
        }
        set
        {
            emailSubject = value;
        }
    }

    public string EmailBody
    {
        get
        {
            return emailBody;
        }
        set
        {
            emailBody = value;
        }
    }

    public bool SendReportInEmail
    {
        get
        {
            return sendReportInEmail;
        }
        set
        {
            sendReportInEmail = value;
        }
    }

    public bool IsBatchReport
    {
        get
        {
            return schedulerJobType == wrSchedulerJobType.Batch;
        }
        // Setting false does nothing. Assign SchedulerJobType to clear the batch type.
        set { if(value) schedulerJobType = wrSchedulerJobType.Batch; }

    }

    public bool BatchFullExecutions
    {
        get { return batchFullExecutions; }
        set { batchFullExecutions = value; }
    }

    public string BatchCategory
    {
        get { return batchCategory; }
        set
        {
            batchCategory = value;
        }
    }

    public string BatchEntity
    {
        get
        {
            return batchEntity;
        }
        set
        {
            batchEntity = value;
        }
    }

    public string BatchField
    {
        get
        {
            return batchField;
        }
        set
        {
            batchField = value;
        }
    }

    public bool IsResultsOptionEmail
    {
        get
        {
            return isResultsOptionEmail;
        }
        set
        {
            isResultsOptionEmail = value;
        }
    }

    public string TempUrl
    {
        get
        {
            return tempUrl;
        }
        set
        {
            tempUrl = value;
        }
    }

    public string UrlScheme
    {
        get
        {
            return urlScheme;
        }
        set
        {
            urlScheme = value;
        }
    }

    public bool IsTopPriority
    {
        get
        {
            return isTopPriority;
        }
        set
        {
            isTopPriority = value;
        }
    }

    public bool IsSynchronous
    {
        get
        {
            return isSynchronous;
        }
        set
        {
            isSynchronous = value;
        }
    }

    public bool IsImmediate
    {
        get
        {
            return isImmediate;
        }
        set
        {
            isImmediate = value;
        }
    }

    public bool RepeatEvery
    {
        get
        {
            return repeatEvery;
        }
        set
        {
            repeatEvery = value;
        }
    }

    public int RepeatEveryHours
    {
        get
        {
            return repeatEveryHours;
        }
        set
        {
            repeatEveryHours = value;
        }
    }

    public int RepeatEveryMinutes
    {
        get
        {
            return repeatEveryMinutes;
        }
        set
        {
            repeatEveryMinutes = value;
        }
    }

    public LocalTime RepeatEveryEndTime
    {
        get
        {
            return repeatEveryEndTime;
        }
        set
        {
            repeatEveryEndTime = value;
        }
    }

    public bool IncludeReportAttachment
    {
        get
        {
            return includeReportAttachment;
        }
        set
        {
            includeReportAttachment = value;
        }
    }


    /// <summary>
    /// Case-insensitive. Unknown or missing values give First.
    /// </summary>
    protected WeekOfMonthType GetWeekOfMonth(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            switch(xnNode.InnerText.ToLower())
            {
                case "first":
                    return WeekOfMonthType.First;
                case "second":
                    return WeekOfMonthType.Second;
                case "third":
                    return WeekOfMonthType.Third;
                case "fourth":
                    return WeekOfMonthType.Fourth;
                case "last":
                    return WeekOfMonthType.Last;
            }
        }

        return WeekOfMonthType.First;
    }

    /// <summary>
    /// Case-insensitive. Unknown or missing values give Day.
    /// </summary>
    protected DayOfWeekType GetDayOfWeek(string xpath)
    {
        XmlNode xnNode = GetNode(xpath);
        if(xnNode != null)
        {
            switch(xnNode.InnerText.ToLower())
            {
                case "day":
                    return DayOfWeekType.Day;
                case "weekday":
                    return DayOfWeekType.Weekday;
                case "weekendday":
                    return DayOfWeekType.Weekendday;
                case "sunday":
                    return DayOfWeekType.Sunday;
                case "monday":
                    return DayOfWeekType.Monday;
                case "tuesday":
                    return DayOfWeekType.Tuesday;
                case "wednesday":
                    return DayOfWeekType.Wednesday;
                case "thursday":
                    return DayOfWeekType.Thursday;
                case "friday":
                    return DayOfWeekType.Friday;
                case "saturday":
                    return DayOfWeekType.Saturday;
            }
        }

        return DayOfWeekType.Day;
    }

    public int Version
    {
        get { return version; }
        set { version = value; }
    }

    public bool IsExecutionCache
    {
        get { return schedulerJobType == wrSchedulerJobType.Cache; }
    }

    public wrSchedulerJobType SchedulerJobType
    {
        get { return schedulerJobType; }
        set { schedulerJobType = value; }
    }

    public string EtlName
    {
        get { return etlName; }
        set { etlName = value; }
    }

    public wrCacheVisibility CacheVisibility
    {
        get { return cacheVisibility; }
        set { cacheVisibility = value; }
    }

    public bool IsEmailNow
    {
        get { return isEmailNow; }
        set { isEmailNow = value; }
    }
}
}
