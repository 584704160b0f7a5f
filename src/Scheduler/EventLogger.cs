/*
 * Sends scheduler messages to three places: the Windows event log, a log4net logger the caller
 * passes in, and an email built from Config's SMTP settings. The Log methods call these in a fixed
 * order: event log, logger, email. Only errors use the error subject line. The event log handle is
 * created on first use and shared by every later write. Email failures are swallowed after being
 * reported. Event log failures are rethrown to the caller.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;

namespace QuaneVo.Api.Scheduler
{
    public class EventLogger
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string C_EVENTLOG_APP_NAME = "eQuaneVoScheduler";
        private const string C_EVENTLOG_LOG_NAME = "eQuaneVoScheduler";

        private static EventLog m_eventLog = null;

        public static void LogException(log4net.ILog argLog, string msg, Exception exc)
        {
            // Walks to the innermost exception. A wrapper around an IOException reports the
            // IOException's message, and only that innermost exception goes to the logger.
            Exception ex = exc;
            while (ex.InnerException != null)
                ex = ex.InnerException;

            WriteToEventLog(msg + ":" + ex.Message, EventLogEntryType.Error);
            argLog.Fatal(msg, ex);
            SendEmailMsg(msg + ":" + ex.Message, true);
        }

        public static void LogFatal(log4net.ILog argLog, String msg)
        {
            WriteToEventLog(msg, EventLogEntryType.Error);
            argLog.Fatal(msg);
            SendEmailMsg(msg, true);
        }

        public static void LogInfo(log4net.ILog argLog, string msg)
        {
            WriteToEventLog(msg, EventLogEntryType.Information);
            argLog.Info(msg);
            SendEmailMsg(msg, false);
        }

        /// <summary>
        /// Returns quietly when GetSmtpClient gives null. With no error_report_to set, MailAddress
        /// throws and the catch reports it. The catch itself writes to the event log, so a failing
        /// event log still escapes.
        /// </summary>
        public static void SendEmailMsg(string msgBody, bool isError = true)
        {
            try
            {
                SmtpClient emailClient = Config.GetSmtpClient();
                if (emailClient == null)
                {
                    log.Info("Can't send msg; SMTP is not configured");
                    return;
                }

                MailMessage emailMsg = new MailMessage();
                emailMsg.Sender = new MailAddress(Config.SmtpFrom, Config.SmtpFromName);
                emailMsg.From = emailMsg.Sender;
                emailMsg.Subject = (isError) ? "eQuaneVoScheduler Error Report" : "eQuaneVoScheduler Info";
                emailMsg.Body = msgBody;
                emailMsg.To.Add(new MailAddress(Config.ErrorReportTo));
                emailClient.Send(emailMsg);
            }
            catch (Exception e)
            {
                WriteToEventLog("Could not sent fatal error msg:" + e.Message, EventLogEntryType.Error);
                log.Fatal("Could not send error report", e);
            }
        }

        // CreateEventSource must be created in an elevated mode, we try to create it when it's first used but if it doesn't succeed we'll need to run an elevated admin prompt once to set it up for us to use...
        public static void WriteToEventLog(String argMsg, EventLogEntryType argEntryType)
        {
            try
            {
                // The handle is stored only after the source exists. A failed first attempt leaves
                // it null, so the next call retries the setup.
                if (m_eventLog == null)
                {
                    // Create the source, if it does not already exist.
                    if (!EventLog.SourceExists(C_EVENTLOG_APP_NAME))
                        EventLog.CreateEventSource(C_EVENTLOG_APP_NAME, C_EVENTLOG_LOG_NAME);

                    m_eventLog = new EventLog();

                    // Set up the source.
                    m_eventLog.Source = C_EVENTLOG_APP_NAME;
                }

                // And...write the message.
                m_eventLog.WriteEntry(argMsg, argEntryType);
            }
            catch(Exception e)
            {
                Console.WriteLine("Caught exception trying to write to event log:" + e.Message);
                throw;
            }
        }
    }
}
