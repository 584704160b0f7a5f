using System;
using System.IO;
using System.Threading;

using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Collects, in memory, what one log4net logger writes from now until Close, for instance to
    /// put the log of one report execution into a debug package. While capturing, the logger is
    /// lowered to the capture level; Close restores its level and removes the capture.
    /// </summary>
    public class LogCapture
    {
        private readonly log4net.Repository.Hierarchy.Logger logger;
        private readonly Level previousLevel;
        private readonly CaptureAppender appender;
        private bool closed;

        /// <summary>
        /// Starts capturing.
        /// </summary>
        /// <param name="level">Lowest level captured</param>
        /// <param name="loggerName">Name of the log4net logger to capture</param>
        /// <param name="currentThreadOnly">True to capture only what the calling thread logs</param>
        /// <param name="pattern">log4net conversion pattern of each captured line</param>
        public LogCapture(Level level, string loggerName, bool currentThreadOnly, string pattern)
        {
            PatternLayout layout = new PatternLayout(pattern);
            layout.ActivateOptions();

            appender = new CaptureAppender(currentThreadOnly ? Thread.CurrentThread.ManagedThreadId : (int?)null);
            appender.Layout = layout;
            appender.Threshold = level;
            appender.ActivateOptions();

            logger = (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetLogger(typeof(LogCapture).Assembly, loggerName).Logger;
            previousLevel = logger.Level;
            if (logger.EffectiveLevel == null || logger.EffectiveLevel > level)
            {
                logger.Level = level;
            }
            logger.AddAppender(appender);
        }

        /// <summary>
        /// The text captured so far.
        /// </summary>
        public string GetLogData()
        {
            return appender.GetText();
        }

        /// <summary>
        /// Stops capturing and gives the logger its former level back. The captured text stays
        /// readable.
        /// </summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            logger.RemoveAppender(appender);
            logger.Level = previousLevel;
            appender.Close();
        }

        /// <summary>
        /// Appender that formats events into a string, optionally for one thread only.
        /// </summary>
        private class CaptureAppender : AppenderSkeleton
        {
            private readonly int? threadId;
            private readonly StringWriter writer = new StringWriter();
            private readonly object writeLock = new object();

            public CaptureAppender(int? threadId)
            {
                this.threadId = threadId;
            }

            protected override void Append(LoggingEvent loggingEvent)
            {
                // Appenders run on the thread that logs, so the current thread is the event's.
                if (threadId.HasValue && Thread.CurrentThread.ManagedThreadId != threadId.Value)
                {
                    return;
                }
                lock (writeLock)
                {
                    RenderLoggingEvent(writer, loggingEvent);
                }
            }

            public string GetText()
            {
                lock (writeLock)
                {
                    return writer.ToString();
                }
            }
        }
    }
}
