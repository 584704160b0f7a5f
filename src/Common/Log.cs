using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Text;

using log4net;
using log4net.Appender;
using log4net.ObjectRenderer;
using log4net.Layout;
using log4net.Core;
using log4net.Config;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace QuaneVo.Api.Common
{
    public class Log
    {
        private static bool isConfigFile = false;
        private static bool isLoggingEnabled = true;

        /// <summary>
        /// Determines which LOG_FILENAME to use. If true, uses QuaneVoApiLog.txt. Else, it uses QuaneVoLog.txt
        /// </summary>
        public static bool IsApi { get; set;  } = false;
        /// <summary>
        /// Lock an object for thread safety
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Determines whether or not we need to load the defaults for log4net. If true, we do not need to load defaults. Else, we do
        /// </summary>
        public static bool IsDefaultConfiguration { get; set; } = false;
        public static bool IsCustomConfigure { get; set; }
        /// <summary>
        /// Determines whether or not we have logging enabled. Overrides logging based on config
        /// </summary>
        public static bool IsLoggingEnabled
        {
            get { return isLoggingEnabled; }
        }

        public static bool IsConfigFile
        {
            get { return isConfigFile; }
        }

        /// <summary>
        /// Initialize _log4net and renderers.
        /// </summary>
        /// <param name="configFile">Config to load from</param>
        public static void Initialize(FileInfo configFile)
        {
            // This text is built but never written anywhere.
            StringBuilder sb = new StringBuilder("Log.Initialize.\n");
            sb.AppendFormat("configFile ='{0}'\n", configFile);

            // A missing config file is not an error; the code settings from
            // UpdateSettingsFromSession are then used instead.
            if (configFile.Exists)
            {
                // ConfigureAndWatch reloads the file whenever it changes, so edits apply without a
                // restart.
                XmlConfigurator.ConfigureAndWatch(configFile);
                isConfigFile = true;
                sb.Append("File exists and we are initializing from it");
            }

            AddRenderer(typeof(Exception), new ExceptionRenderer());
        }



        /// <summary>
        /// Determine the LOG_FILENAME to use for logging
        /// </summary>
        private static string LogFileName
        {
            get
            {
                if (IsApi)
                {
                    return "QuaneVoApiLog.txt";
                }
                else
                {
                    return "QuaneVoLog.txt";
                }
            }
        }


        /// <summary>
        /// Get an ILogger with logging name. Default name - "Lanvalin Logger"
        /// </summary>
        /// <param name="logName">Name for ILogger - "Lanvalin Logger"</param>
        /// <returns>ILogger with name</returns>
        public static Logger GetLogger(string logName = "Lanvalin Logger")
        {
            return Logger.Instance(logName);
        }

        /// <summary>
        /// Add a renderer (like our ExceptionRenderer) to _log4net instance
        /// </summary>
        /// <param name="typeToRender">Type to render</param>
        /// <param name="renderer">renderer to use</param>
        public static void AddRenderer(Type typeToRender, IObjectRenderer renderer)
        {
            log4net.LogManager.GetRepository().RendererMap.Put(typeToRender, renderer);
        }


        /// <summary>
        /// Add Session ID to thread properties
        /// </summary>
        /// <param name="sessionId"></param>
        public static void SetThreadSessionId(string sessionId)
        {
            // ThreadContext values apply only to the calling thread, so each request thread sets
            // its own.
            log4net.ThreadContext.Properties["SessionId"] = sessionId;
        }



        /// <summary>
        /// Add reportId to thread properties
        /// </summary>
        /// <param name="reportId"></param>
        public static void SetThreadReportId(string reportId)
        {
            log4net.ThreadContext.Properties["ReportId"] = reportId;
        }

        /// <summary>
        /// Set a 'name' and 'value' to be shown wherever this is configured as a pattern to be shown.</summary>
        public static void SetContext(string name, string value, bool isGlobal = false)
        {
            // Global values apply to every thread unless a thread value of the same name overrides
            // it.
            if (isGlobal)
            {
                log4net.GlobalContext.Properties[name] = value;
            }
            else
            {
                log4net.ThreadContext.Properties[name] = value;
            }
        }


        public static void UpdateSettingsFromSession(bool isLogging, string logDir, string loggingLevel = "INFO")
        {
            isLoggingEnabled = isLogging;
            // A log4net config file, or a caller that has set IsCustomConfigure, owns the
            // appenders, so only the enabled flag above is updated and the root logger is never
            // touched here.
            if (isConfigFile || IsCustomConfigure)
            {
                return;
            }
            try
            {
                Level logLevel = Level.Info;
                // Matching is exact and case sensitive; any other text, including "debug" or null,
                // falls back to Info.
                switch (loggingLevel)
                {
                    case "DEBUG":
                        logLevel = log4net.Core.Level.Debug;
                        break;
                    case "ERROR":
                        logLevel = Level.Error;
                        break;
                    case "WARN":
                        logLevel = Level.Warn;
                        break;
                    default:
                        logLevel = Level.Info;
                        break;
                }
                IsDefaultConfiguration = true;
                lock (lockObject)
                {
                    Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();

                    RollingFileAppender rollingFileAppender = null;
                    // Only the first root appender is inspected; if it is not a
                    // RollingFileAppender it is left alone and a new one is added beside it.
                    if (hierarchy.Root.Appenders.Count > 0)
                    {
                        rollingFileAppender = hierarchy.Root.Appenders[0] as RollingFileAppender;
                        if (rollingFileAppender != null)
                        {
                            string current = Path.GetFullPath(rollingFileAppender.File);
                            string wanted = Path.GetFullPath(Path.Combine(logDir, LogFileName));
                            // The existing appender is rebuilt when logging is turned off, when
                            // the resolved file path differs ignoring case, or when the root level
                            // changes; otherwise it is kept so repeated calls per session do not
                            // reopen the file.
                            if (!isLogging || !string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase) || hierarchy.Root.Level != logLevel)
                            {
                                // Remove before Close so no logging call reaches an appender whose
                                // file is already closed.
                                hierarchy.Root.RemoveAppender(rollingFileAppender);
                                rollingFileAppender.Close();
                                rollingFileAppender = null;
                            }
                        }
                    }
                    // When logging is disabled the old appender has been removed and nothing
                    // replaces it, so the root logger has no file output.
                    if (rollingFileAppender == null && isLogging)
                    {
                        PatternLayout layout = new PatternLayout();
                        // ReportId and SessionId are cut or padded to 8 characters, so only their
                        // first 8 characters identify a line.
                        layout.ConversionPattern = "%date #%-4property{ThreadId} %-5level [%-8.8property{ReportId}][%-8.8property{SessionId}] %message%newline";
                        layout.ActivateOptions();
                        rollingFileAppender = new RollingFileAppender();
                        rollingFileAppender.Layout = layout;
                        rollingFileAppender.LockingModel = new FileAppender.ExclusiveLock();
                        rollingFileAppender.AppendToFile = true;
                        // Size rolling keeps at most 10 backups of 1MB each, so about 11MB of log
                        // per file name in total.
                        rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
                        rollingFileAppender.MaxSizeRollBackups = 10;
                        rollingFileAppender.MaximumFileSize = "1MB";
                        rollingFileAppender.StaticLogFileName = true;
                        rollingFileAppender.File = Path.Combine(logDir, LogFileName);
                        rollingFileAppender.Encoding = Encoding.UTF8;
                        // ActivateOptions must run after every property is set, since that is when
                        // log4net opens the file with these settings.
                        rollingFileAppender.ActivateOptions();
                        hierarchy.Root.AddAppender(rollingFileAppender);
                        hierarchy.Root.Level = logLevel;
                        // Marking the hierarchy configured stops log4net treating it as
                        // unconfigured and dropping events.
                        hierarchy.Configured = true;
                    }
                }
            }
            catch (Exception exp)
            {
                string msg = String.Format("Exception occured configuring log4net: {0};{1}", exp.Message, exp.InnerException != null ? exp.InnerException.Message : "");
                SystemLog.Log("Lanvalin Logger: " + msg, System.Diagnostics.EventLogEntryType.Error);
                // The failure goes to the system log first because the file logger itself may be
                // the part that failed.
                throw new Exception(msg);
            }

        }

        /// <summary>
        /// A renderer for logging Exceptions
        /// </summary>
        public class ExceptionRenderer : IObjectRenderer
        {
            /// <summary>
            /// Method to render the exception
            /// </summary>
            /// <param name="rendererMap">RendererMap</param>
            /// <param name="obj">Exception object to render</param>
            /// <param name="writer">Writer to use to write to log</param>
            public void RenderObject(RendererMap rendererMap, object obj, TextWriter writer)
            {
                Exception exception = obj as Exception;
                // Walks the InnerException chain, writing each exception in turn, outermost first;
                // a non-Exception object writes nothing.
                while (exception != null)
                {
                    RenderException(exception, writer);
                    exception = exception.InnerException;
                }
            }

            /// <summary>
            /// Render the exception
            /// </summary>
            /// <param name="ex">Exception to Render</param>
            /// <param name="writer">Writer to write to</param>
            private void RenderException(Exception ex, TextWriter writer)
            {
                writer.WriteLine(string.Format("Type: {0}", ex.GetType().FullName));
                writer.WriteLine(string.Format("Message: {0}", ex.Message));
                writer.WriteLine(string.Format("Source: {0}", ex.Source));
                writer.WriteLine(string.Format("TargetSite: {0}", ex.TargetSite));
                RenderExceptionData(ex, writer);
                writer.WriteLine(string.Format("StackTrace: {0}", ex.StackTrace));
            }

            /// <summary>
            /// Render the exception data
            /// </summary>
            /// <param name="ex">Exceptio to render</param>
            /// <param name="writer">Writer to write to</param>
            private void RenderExceptionData(Exception ex, TextWriter writer)
            {
                foreach (DictionaryEntry de in ex.Data)
                {
                    writer.WriteLine(string.Format("{0}: {1}", de.Key, de.Value));
                }
            }
        }
    }
}
