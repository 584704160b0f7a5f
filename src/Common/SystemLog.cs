using System;
using System.Diagnostics;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Writes to the operating system's event log, for messages that cannot go through log4net
    /// (for example when configuring log4net itself failed).
    /// </summary>
    public static class SystemLog
    {
        private const string EventSource = "QuaneVo";
        private const string EventLogName = "Application";

        /// <summary>
        /// Writes one entry to the Application event log under the QuaneVo source. When the event
        /// log cannot be written (no permission to create the source, or no event log on this
        /// system) the message goes to the trace listeners instead.
        /// </summary>
        /// <param name="message">Text of the entry</param>
        /// <param name="entryType">Error, Warning, Information, ...</param>
        public static void Log(string message, EventLogEntryType entryType)
        {
            try
            {
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, EventLogName);
                }
                EventLog.WriteEntry(EventSource, message, entryType);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("{0}: {1} (event log not written: {2})", entryType, message, ex.Message));
            }
        }
    }
}
