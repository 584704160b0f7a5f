using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace QuaneVo.Example.Host
{
    /// <summary>
    /// The host's external interface: QuaneVoApi's ExternalInterface calls these methods with the
    /// company id and user id first, then the call's own arguments. The library makes a new
    /// instance for every call, so what the host keeps lives in static members.
    /// </summary>
    public class ExternalInterfaceHooks
    {
        /// <summary>The time zone of a user who has set no "timezone" preference.</summary>
        public const string DefaultClientTimeZone = "America/New_York";

        private static readonly ConcurrentDictionary<string, string> preferences = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        /// <summary>What the host was told, one line per call ("name|company|user|details").</summary>
        public static IEnumerable<string> Events
        {
            get { return events.ToArray(); }
        }

        /// <summary>Called when a report starts executing; config and report come as one XML text.</summary>
        public void ReportExecuteStart(string companyId, string userId, string reportName, string configAndReportXml)
        {
            events.Enqueue(string.Join("|", "ReportExecuteStart", companyId, userId, reportName, configAndReportXml.Length.ToString()));
        }

        /// <summary>Called by the scheduler when a scheduled report has run.</summary>
        public void ScheduledReportExecutionComplete(string companyId, string userId, string reportName, string exportFileName, int statusCode, string statusMsg)
        {
            events.Enqueue(string.Join("|", "ScheduledReportExecutionComplete", companyId, userId, reportName, exportFileName, statusCode.ToString(), statusMsg));
        }

        /// <summary>Converts a time of the user's time zone to the server's (this machine's) time zone.</summary>
        public DateTime ConvertToServerDateTime(string companyId, string userId, DateTime clientDateTime)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(clientDateTime, DateTimeKind.Unspecified), ClientZone(companyId, userId), TimeZoneInfo.Local);
        }

        /// <summary>Converts a time of the server's time zone to the user's time zone.</summary>
        public DateTime ConvertToClientDateTime(string companyId, string userId, DateTime serverDateTime)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(serverDateTime, DateTimeKind.Unspecified), TimeZoneInfo.Local, ClientZone(companyId, userId));
        }

        /// <summary>Stores a preference of the user.</summary>
        public void SetUserPreference(string companyId, string userId, string id, string value)
        {
            preferences[Key(companyId, userId, id)] = value;
        }

        /// <summary>Returns a preference of the user, or null when none is stored.</summary>
        public string GetUserPreference(string companyId, string userId, string id)
        {
            return preferences.TryGetValue(Key(companyId, userId, id), out string value) ? value : null;
        }

        private TimeZoneInfo ClientZone(string companyId, string userId)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(GetUserPreference(companyId, userId, "timezone") ?? DefaultClientTimeZone);
        }

        private static string Key(string companyId, string userId, string id)
        {
            return companyId + "|" + userId + "|" + id;
        }
    }
}
