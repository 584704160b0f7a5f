/*
 * Builds and holds one recurrence-specific ReportScheduleInfo for a page. Either the text of a
 * recurrence_pattern element or an enum value selects the subclass. CreateScheduleInfo stores the
 * new instance in a private field and attaches the shared PageInfo, and LoadXml then fills that
 * instance from the whole document. GetInnerXml and the ScheduleInfo getter act on the stored
 * instance, so a create or load method, or the property setter, must run first.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Xml;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler
{
    public class ReportSchedule
    {
        PageInfo _pageInfo;
        ReportScheduleInfo _scheduleInfo;

        public ReportSchedule(PageInfo pageInfo)
        {
            _pageInfo = pageInfo;
        }

        /// <summary>
        /// Create a appropriate type of schedule based on the recurrence pattern in the xml, 
        /// and loads the data from xml into that type
        /// </summary>
        /// <param name="xml"></param>
        public void LoadXml(string xml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Clearing the resolver stops XmlDocument from fetching external DTDs or entities
            // referenced by the input.
            xmlDoc.XmlResolver = null;
            // The root element must have a recurrence_pattern child, whose text picks the
            // subclass. setUserParams is false on this path, so CompanyId and UserId are not
            // copied from PageInfo.
            xmlDoc.LoadXml(xml);

            //create the schedule type from the recurrence pattern
            CreateScheduleInfo(xmlDoc.DocumentElement.SelectSingleNode("recurrence_pattern").InnerText, false);

            //load the data from the xml into the specific schedule type
            _scheduleInfo.LoadXml(xmlDoc);
        }

        /// <summary>
        /// Matching is case-insensitive because the text is lowercased first, so "Weekly" or
        /// "WEEKLY" both map to RecurrencePatternType.Weekly. Any other text throws an Exception
        /// whose message names the value.
        /// </summary>
        public ReportScheduleInfo CreateScheduleInfo(string recurrencePatternStr, bool setUserParams)
        {
            switch (recurrencePatternStr.ToLower())
            {
                case "once":
                    return CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, setUserParams);

                case "daily":
                    return CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Daily, setUserParams);

                case "weekly":
                    return CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Weekly, setUserParams);

                case "monthly":
                    return CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Monthly, setUserParams);

                case "yearly":
                    return CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Yearly, setUserParams);

                default:
                    throw new Exception("Schedule recurrence pattern: " + recurrencePatternStr + " not found");
            }
        }

        /// <summary>
        /// Creates a instance of a particular schedule type using a recurrence pattern.
        /// </summary>
        /// <param name="recurrencePattern"></param>
        public ReportScheduleInfo CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType recurrencePattern, bool setUserParams)
        {
            // Each call replaces the stored instance, discarding any earlier schedule and its
            // data.
            switch (recurrencePattern)
            {
                case (ReportScheduleInfo.RecurrencePatternType.Once):
                    {
                        _scheduleInfo = new ReportScheduleInfoOnce();
                        break;
                    }
                case (ReportScheduleInfo.RecurrencePatternType.Daily):
                    {
                        _scheduleInfo = new ReportScheduleInfoDaily();
                        break;
                    }
                case (ReportScheduleInfo.RecurrencePatternType.Weekly):
                    {
                        _scheduleInfo = new ReportScheduleInfoWeekly();
                        break;
                    }
                case (ReportScheduleInfo.RecurrencePatternType.Monthly):
                    {
                        _scheduleInfo = new ReportScheduleInfoMonthly();
                        break;
                    }
                case (ReportScheduleInfo.RecurrencePatternType.Yearly):
                    {
                        _scheduleInfo = new ReportScheduleInfoYearly();
                        break;
                    }
                default:
                    throw new Exception("Schedule recurrence pattern: " + recurrencePattern.ToString() + " not found");
            }

            // CompanyId and UserId are copied from the page's setup parameters only when
            // setUserParams is true, while PageInfo itself is attached in both cases.
            if (setUserParams == true)
            {
                _scheduleInfo.CompanyId = _pageInfo.SetupData.Parameters.CompanyId;
                _scheduleInfo.UserId = _pageInfo.SetupData.Parameters.UserId;
            }
            _scheduleInfo.PageInfo = _pageInfo;

            // The returned object is the same one held in the field, so changes the caller makes
            // to it show up in later GetInnerXml output.
            return _scheduleInfo;
        }

        public string GetInnerXml()
        {
            // Throws a NullReferenceException if no schedule has been created, loaded or assigned
            // yet.
            return _scheduleInfo.GetInnerXml();
        }

        public ReportScheduleInfo GetScheduleInfo(string xml)
        {
            // Parsing replaces the stored schedule, so the returned instance becomes the one that
            // later calls act on.
            LoadXml(xml);
            return _scheduleInfo;
        }

        public ReportScheduleInfo ScheduleInfo
        {
            get { return _scheduleInfo; }
            // A value assigned here is stored as is; unlike CreateScheduleInfo, the setter does
            // not attach PageInfo.
            set { _scheduleInfo = value; }
        }
    }

}
