using System;
using System.Collections.Concurrent;

using log4net;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A named log4net logger, as returned by Log.GetLogger. Every call is dropped while logging is
    /// turned off through Log.UpdateSettingsFromSession, whatever the log4net levels say.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Name of the logger the library writes its general messages to.
        /// </summary>
        public const string LOGGER_NAME = "Lanvalin Logger";

        private static readonly ConcurrentDictionary<string, Logger> instances = new ConcurrentDictionary<string, Logger>();

        /// <summary>
        /// The log4net logger the messages go to.
        /// </summary>
        protected readonly ILog logger;

        /// <summary>
        /// Creates a wrapper over the log4net logger of the given name.
        /// </summary>
        /// <param name="name">log4net logger name</param>
        public Logger(string name)
        {
            logger = LogManager.GetLogger(typeof(Logger).Assembly, name);
        }

        /// <summary>
        /// Returns the shared wrapper of the logger with the given name, creating it on first use.
        /// </summary>
        /// <param name="name">log4net logger name</param>
        public static Logger Instance(string name)
        {
            return instances.GetOrAdd(name ?? LOGGER_NAME, n => new Logger(n));
        }

        /// <summary>True when debug messages are written.</summary>
        public bool IsDebugEnabled { get { return Log.IsLoggingEnabled && logger.IsDebugEnabled; } }

        /// <summary>True when info messages are written.</summary>
        public bool IsInfoEnabled { get { return Log.IsLoggingEnabled && logger.IsInfoEnabled; } }

        /// <summary>True when warnings are written.</summary>
        public bool IsWarnEnabled { get { return Log.IsLoggingEnabled && logger.IsWarnEnabled; } }

        /// <summary>True when errors are written.</summary>
        public bool IsErrorEnabled { get { return Log.IsLoggingEnabled && logger.IsErrorEnabled; } }

        /// <summary>Writes a debug message.</summary>
        public void Debug(object message)
        {
            if (Log.IsLoggingEnabled) logger.Debug(message);
        }

        /// <summary>Writes a debug message with an exception.</summary>
        public void Debug(object message, Exception exception)
        {
            if (Log.IsLoggingEnabled) logger.Debug(message, exception);
        }

        /// <summary>Writes a formatted debug message.</summary>
        public void DebugFormat(string format, params object[] args)
        {
            if (Log.IsLoggingEnabled) logger.DebugFormat(format, args);
        }

        /// <summary>Writes an info message.</summary>
        public void Info(object message)
        {
            if (Log.IsLoggingEnabled) logger.Info(message);
        }

        /// <summary>Writes an info message with an exception.</summary>
        public void Info(object message, Exception exception)
        {
            if (Log.IsLoggingEnabled) logger.Info(message, exception);
        }

        /// <summary>Writes a formatted info message.</summary>
        public void InfoFormat(string format, params object[] args)
        {
            if (Log.IsLoggingEnabled) logger.InfoFormat(format, args);
        }

        /// <summary>Writes a warning.</summary>
        public void Warn(object message)
        {
            if (Log.IsLoggingEnabled) logger.Warn(message);
        }

        /// <summary>Writes a warning with an exception.</summary>
        public void Warn(object message, Exception exception)
        {
            if (Log.IsLoggingEnabled) logger.Warn(message, exception);
        }

        /// <summary>Writes a formatted warning.</summary>
        public void WarnFormat(string format, params object[] args)
        {
            if (Log.IsLoggingEnabled) logger.WarnFormat(format, args);
        }

        /// <summary>Writes an error; an exception passed alone is rendered by Log's ExceptionRenderer.</summary>
        public void Error(object message)
        {
            if (Log.IsLoggingEnabled) logger.Error(message);
        }

        /// <summary>Writes an error with an exception.</summary>
        public void Error(object message, Exception exception)
        {
            if (Log.IsLoggingEnabled) logger.Error(message, exception);
        }

        /// <summary>Writes a formatted error.</summary>
        public void ErrorFormat(string format, params object[] args)
        {
            if (Log.IsLoggingEnabled) logger.ErrorFormat(format, args);
        }

        /// <summary>Writes a fatal message.</summary>
        public void Fatal(object message)
        {
            if (Log.IsLoggingEnabled) logger.Fatal(message);
        }

        /// <summary>Writes a fatal message with an exception.</summary>
        public void Fatal(object message, Exception exception)
        {
            if (Log.IsLoggingEnabled) logger.Fatal(message, exception);
        }
    }
}
