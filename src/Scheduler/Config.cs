/*
 * Holds the scheduler's process-wide settings in static fields. The fields start with built-in
 * defaults, Initialize overwrites them from an XML file, and read-only properties expose them.
 * Initialize finds the file path once, checking the registry, then application settings, then a
 * default beside the assembly. It re-parses the file only when its last write time changes, so
 * repeated calls pick up edits. Parsing maps each element's text onto a field by element name.
 * Some settings also create directories, set the shared web app base URL or change the
 * process-wide TLS protocols as they are read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;

namespace QuaneVo.Api.Scheduler
{
    public static class Config
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string C_CONFIG_XML = "eQuaneVoScheduler.xml";

        private static string m_smtp_server = null;
        private static bool m_smtp_enable_ssl = false;
        private static string m_smtp_user_id = null;
        private static string m_smtp_password = null;
        private static string m_smtp_from = null;
        private static string m_smtp_from_name = "QuaneVo Scheduler";
        private static int m_smtp_timeout = 30;
        private static string m_channel_type = "http";
        private static bool m_secure_channel = false;
        private static int m_port = 2001;
        private static string m_working_directory = ".";
        private static int m_simultaneous_job_max = 5;
        private static int m_sleep_time = 10;
        private static string m_logging = "on";
        private static string m_error_report_to = null;
        private static int m_flush_time = -1;
        private static int m_sync_flush_time = -1;
        private static string m_email_addendum = null;
        private static string m_external_interface = null;
        private static bool m_load_assembly_in_external_domain = false;
        private static bool m_use_external_timezone_converter = false;
        /// <summary>
        /// Set once by the first Initialize call and reused afterwards, so later calls never look
        /// at the registry or application settings again.
        /// </summary>
        private static string m_configFile = null;
        /// <summary>
        /// Last write time of the file at its last load. MinValue forces the first Initialize to
        /// parse. Fields are only overwritten when their element is present, so a reload never
        /// resets a removed setting to its default.
        /// </summary>
        private static DateTime m_configFile_date = DateTime.MinValue;
        private static string m_report_path = null;
        private static bool m_abend_upon_report_error = true;
        private static bool m_do_not_abend_execution_cache_jobs = false;
        private static string m_ip_address = null;
        private static bool m_encrypt_schedule_files = false;
        private static int m_max_temp_file_age = 1440;
        private static int m_email_retry_time = 10;
        private static int m_max_job_execution_minutes = 240;
        private static string m_queue_service = null;
        private static string m_security_protocol = null;
        private static bool m_enable_etl_bulk_insert = false;
        private static string m_etl_bulk_insert_local_path = null;
        private static string m_etl_bulk_insert_database_path = null;
        private static bool m_use_etl_bulk_insert_csv_format = true;
        private static string m_etl_bulk_insert_field_terminator = null;
        private static bool m_etl_bulk_insert_debug = false;

        public static int SimultaneousJobMax
        {
            get { return m_simultaneous_job_max; }
        }

        public static string ErrorReportTo
        {
            get { return m_error_report_to; }
        }

        public static bool Logging
        {
            // Exact, case-sensitive comparison: only "on" enables logging, so "On" or "ON" reads
            // as false.
            get { return m_logging.Equals("on"); }
        }

        public static int SleepTime
        {
            get { return m_sleep_time; }
        }

        /// <summary>
        /// In the scheduler service, joins fileName onto the working directory. For example, a
        /// working directory of "D:\\sched" with "job7.xml" gives "D:\\sched\\job7.xml". With the
        /// default "." the result is relative to the process's current directory.
        /// </summary>
        public static string MapPath(string fileName)
        {
            if (!QuaneVo.Api.Common.PageInfo.IsSchedulerService)
                return Environment.CurrentDirectory;

            return Path.Combine(m_working_directory, fileName);
        }

        /// <summary>
        /// Job id "42" maps to "42.xml" under MapPath's rules.
        /// </summary>
        public static string GetFilename(string jobId)
        {
            return MapPath(string.Format("{0}.xml", jobId));
        }

        public static string WorkingDirectory
        {
            get { return m_working_directory; }
        }

        public static string SmtpServer
        {
            get { return m_smtp_server; }
        }

        public static int SmtpTimeout
        {
            get { return m_smtp_timeout; }
        }

        public static bool SmtpEnableSsl
        {
            get { return m_smtp_enable_ssl; }
        }

        public static string SmtpUserId
        {
            get { return m_smtp_user_id; }
        }

        public static string SmtpPassword
        {
            get { return m_smtp_password; }
        }

        public static string SmtpFrom
        {
            get { return m_smtp_from; }
        }

        public static string SmtpFromName
        {
            get { return m_smtp_from_name; }
        }

        public static string ChannelType
        {
            get { return m_channel_type; }
        }

        public static bool SecureChannel
        {
            get { return m_secure_channel; }
        }

        public static int Port
        {
            get { return m_port; }
        }

        public static int FlushTime
        {
            get { return m_flush_time; }
        }

        public static int SyncFlushTime
        {
            get { return m_sync_flush_time; }
        }

        public static string EmailAddendum
        {
            get { return m_email_addendum; }
        }

        public static string ExternalInterface
        {
            get { return m_external_interface; }
        }

        public static bool LoadAssemblyInExternalDomain
        {
            get { return m_load_assembly_in_external_domain; }
        }

        public static bool UseExternalTimeZoneConverter
        {
            get { return m_use_external_timezone_converter; }
        }

        public static string ReportPath
        {
            get { return m_report_path; }
        }

        public static bool AbendUponReportError
        {
            get { return m_abend_upon_report_error; }
        }

        public static bool DoNotAbendExecutionCacheJobs
        {
            get { return m_do_not_abend_execution_cache_jobs; }
        }

        public static string IpAddress
        {
            get { return m_ip_address; }
        }

        public static bool EncryptScheduleFiles
        {
            get { return m_encrypt_schedule_files; }
        }

        public static int MaxTempFileAge
        {
            get { return m_max_temp_file_age; }
        }

        public static int EmailRetryTime
        {
            get { return m_email_retry_time; }
        }

        public static int MaxJobExecutionMinutes
        {
            get { return m_max_job_execution_minutes; }
        }

        public static string QueueService
        {
            get { return m_queue_service; }
        }

        public static string SecurityProtocol
        {
            get { return m_security_protocol; }
        }

        public static bool EnableEtlBulkInsert
        {
            get { return m_enable_etl_bulk_insert; }
        }

        public static string EtlBulkInsertLocalPath
        {
            get { return m_etl_bulk_insert_local_path; }
        }

        public static string EtlBulkInsertDatabasePath
        {
            get { return m_etl_bulk_insert_database_path; }
        }

        public static bool UseEtlBulkInsertCsvFormat
        {
            get { return m_use_etl_bulk_insert_csv_format; }
        }

        public static string EtlBulkInsertFieldTerminator
        {
            get { return m_etl_bulk_insert_field_terminator; }
        }

        public static bool EtlBulkInsertDebug
        {
            get { return m_etl_bulk_insert_debug; }
        }

        public static string BinDirectory
        {
            get
            {
                // Outside the queue service this is the folder of the executing assembly; in the
                // queue service it is the current directory.
                if (!QuaneVo.Api.Common.PageInfo.IsSchedulerQueueService)
                    return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                return Environment.CurrentDirectory;
            }
        }

        public static string TempDirectory
        {
            // Derived from MapPath on every read, so it follows working_directory. Initialize
            // creates it when that element is parsed.
            get { return MapPath("temp"); }
        }

        public static string ExportDirectory
        {
            get { return MapPath("export"); }
        }

        /// <summary>
        /// Returns null unless both server and sender are non-blank, and callers treat null as
        /// "SMTP not configured". A port in the server text is parsed with int.Parse, which throws
        /// on non-numeric text.
        /// </summary>
        public static SmtpClient GetSmtpClient()
        {
            if (string.IsNullOrWhiteSpace(SmtpServer) || string.IsNullOrWhiteSpace(SmtpFrom))
                return null;

            // "host:587" splits into "host" and "587" and uses port 587. "host" or "host:" uses
            // the SmtpClient default port.
            string[] serverParts = SmtpServer.Split(':');
            SmtpClient client = (serverParts.Length > 1 && !string.IsNullOrEmpty(serverParts[1]))
                ? new SmtpClient(serverParts[0], int.Parse(serverParts[1]))
                : new SmtpClient(serverParts[0]);

            client.EnableSsl = SmtpEnableSsl;

            // A blank user id or "DefaultCredentials" (any case) uses the process's default
            // credentials. "NoSmtpCredentials" sets no credentials and turns SSL off even if
            // smtp_enable_ssl is true. Any other value is sent with SmtpPassword as a
            // NetworkCredential.
            if (string.IsNullOrEmpty(SmtpUserId) || SmtpUserId.Equals("DefaultCredentials", StringComparison.CurrentCultureIgnoreCase))
                client.UseDefaultCredentials = true;
            else if (SmtpUserId.Equals("NoSmtpCredentials", StringComparison.CurrentCultureIgnoreCase))
                client.EnableSsl = false;
            else
                client.Credentials = new NetworkCredential(SmtpUserId, SmtpPassword);

            return client;
        }

        /// <summary>
        /// Loads or reloads settings. It throws when the resolved file does not exist, and it
        /// returns at once when the file's write time equals the last loaded one.
        /// </summary>
        public static void Initialize()
        {
            string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Path lookup order: registry value, then the "configFile" app setting, then
            // eQuaneVoScheduler.xml in the install directory. The first non-empty answer wins.
            if (m_configFile == null)
            {
                string configFile = null;
                RegistryKey registryKey;

                try
                {
                    registryKey = Registry.LocalMachine;
                }
                catch (Exception)
                {
                    Console.WriteLine("Got an exception trying to get the registry for LocalMachine");
                    throw;
                }

                if (registryKey != null)
                {
                    // OpenSubKey returns null when the key is missing, which skips straight to the
                    // app-settings check.
                    registryKey = registryKey.OpenSubKey("Software\\Lanvalin\\eQuaneVoScheduler");
                    if (registryKey != null)
                    {
                        try
                        {
                            // GetValueKind throws when the "ConfigFile" value is absent. The empty
                            // catch swallows that and any read failure, leaving configFile null so
                            // the next source is tried. A non-string or empty value is also
                            // ignored.
                            if (registryKey.GetValueKind("ConfigFile") == RegistryValueKind.String && !string.IsNullOrEmpty((string)registryKey.GetValue("ConfigFile")))
                            {
                                configFile = (string)registryKey.GetValue("ConfigFile");
                                if (log.IsInfoEnabled)
                                    log.InfoFormat("Found the config file in the registry at '{0}'", configFile);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No access to registry");
                    log.Error("No access to registry");
                }

                Console.WriteLine("Finished looking at the registry");

                if (string.IsNullOrEmpty(configFile))
                {
                    Console.WriteLine("Checking Configuration For Config File");
                    if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["configFile"]))
                    {
                        Console.WriteLine("Looks like we have one in the config file");
                        configFile = System.Configuration.ConfigurationManager.AppSettings["configFile"];
                        if (log.IsInfoEnabled)
                            log.InfoFormat("Found the config file in the application configuration '{0}'", configFile);
                    }
                }

                // Only null needs checking here: both sources above assign configFile only when
                // their value is non-empty.
                if (configFile == null)
                {
                    configFile = Path.Combine(installDir, "eQuaneVoScheduler.xml");
                    if (log.IsInfoEnabled)
                        log.InfoFormat("Using Default LogFile '{0}'", configFile);
                }

                // WriteToEventLog rethrows its failures. If the event log cannot be written,
                // Initialize stops before m_configFile is stored, and the next call repeats the
                // lookup.
                EventLogger.WriteToEventLog(string.Format("Config file '{0}'", configFile), EventLogEntryType.Information);
                m_configFile = configFile;
            }

            // Checked on every call, not just the first, so a file deleted after startup makes
            // later calls throw.
            if (!File.Exists(m_configFile))
            {
                log.ErrorFormat("Config file was not where we thought it was {0}", m_configFile);
                throw new Exception("Could not find the expected config file:" + m_configFile);
            }

            FileInfo fileInfo = new FileInfo(m_configFile);
            // Makes repeated calls cheap and lets a scheduler loop call this each cycle to pick up
            // edits.
            if (fileInfo.LastWriteTime == m_configFile_date)
                return;

            log.Info("Loading configuration");
            // Recorded before parsing, so a file that fails partway is not re-read until it is
            // written again; items parsed before the failure keep their new values.
            m_configFile_date = fileInfo.LastWriteTime;

            using (Stream stream = File.Open(m_configFile, FileMode.Open))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                settings.IgnoreProcessingInstructions = true;
                settings.IgnoreWhitespace = true;

                // Comments, processing instructions and whitespace are skipped, so only element
                // and text nodes reach the loop.
                XmlReader reader = XmlReader.Create(stream, settings);
                string elementName = null;

                // elementName tracks the most recently opened element. Only text nodes trigger the
                // switch, so wrapper elements with only child elements are never treated as
                // options. An empty or whitespace-only element produces no text node and leaves
                // its field unchanged.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        elementName = reader.Name;
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        // A bad value, such as "abc" for an integer or "yes" for a boolean, is
                        // logged here. That field keeps its previous value and parsing continues
                        // with the next node.
                        try
                        {
                            switch (elementName)
                            {
                                case "smtp_server":
                                    m_smtp_server = reader.ReadContentAsString();
                                    break;
                                case "smtp_timeout":
                                    m_smtp_timeout = reader.ReadContentAsInt();
                                    break;
                                case "smtp_enable_ssl":
                                    m_smtp_enable_ssl = reader.ReadContentAsBoolean();
                                    break;
                                case "smtp_from":
                                    m_smtp_from = reader.ReadContentAsString();
                                    break;
                                case "smtp_user_id":
                                    m_smtp_user_id = reader.ReadContentAsString();
                                    break;
                                case "smtp_password":
                                    m_smtp_password = reader.ReadContentAsString();
                                    break;
                                case "smtp_from_name":
                                    m_smtp_from_name = reader.ReadContentAsString();
                                    break;
                                case "port":
                                    m_port = reader.ReadContentAsInt();
                                    break;
                                case "channel_type":
                                    // Lower-cased so "HTTP" and "http" compare the same; the
                                    // "http" default is already lower case.
                                    m_channel_type = reader.ReadContentAsString().ToLower();
                                    break;
                                case "secure_channel":
                                    m_secure_channel = reader.ReadContentAsBoolean();
                                    break;
                                case "simultaneous_job_max":
                                    m_simultaneous_job_max = reader.ReadContentAsInt();
                                    break;
                                case "sleep_time":
                                    m_sleep_time = reader.ReadContentAsInt();
                                    break;
                                case "logging":
                                    // Stored as written. The Logging property then needs exactly
                                    // "on".
                                    m_logging = reader.ReadContentAsString();
                                    break;
                                case "error_report_to":
                                    m_error_report_to = reader.ReadContentAsString();
                                    break;
                                case "working_directory":
                                    m_working_directory = reader.ReadContentAsString();
                                    // The prefix "[INSTALLDIR]" is 12 characters.
                                    // "[INSTALLDIR]data" becomes the install folder, a separator
                                    // and "data".
                                    if (m_working_directory.StartsWith("[INSTALLDIR]"))
                                        m_working_directory = installDir + Path.DirectorySeparatorChar + m_working_directory.Substring(12);
                                    // Must follow the assignment above, because TempDirectory and
                                    // ExportDirectory are built from the working directory. A
                                    // creation failure rethrows and is logged by the per-item
                                    // catch below, and the working directory keeps the new value.
                                    CreateDirectory(WorkingDirectory, "working");
                                    CreateDirectory(TempDirectory, "temp");
                                    CreateDirectory(ExportDirectory, "export");
                                    break;
                                case "flush_time":
                                    m_flush_time = reader.ReadContentAsInt();
                                    break;
                                case "sync_flush_time":
                                    m_sync_flush_time = reader.ReadContentAsInt();
                                    break;
                                case "email_addendum":
                                    // Turns the two-character sequence backslash-n into a real
                                    // line break, so "Line1\nLine2" becomes two lines.
                                    m_email_addendum = reader.ReadContentAsString().Replace("\\n", Environment.NewLine);
                                    break;
                                case "external_interface":
                                    m_external_interface = reader.ReadContentAsString();
                                    break;
                                case "use_external_timezone_converter":
                                    m_use_external_timezone_converter = reader.ReadContentAsBoolean();
                                    break;
                                case "load_assembly_in_external_domain":
                                    m_load_assembly_in_external_domain = reader.ReadContentAsBoolean();
                                    break;
                                case "report_path":
                                    m_report_path = reader.ReadContentAsString();
                                    // Uses the same [INSTALLDIR] expansion as working_directory.
                                    // The directory is created only when the path is not blank.
                                    if (m_report_path.StartsWith("[INSTALLDIR]"))
                                        m_report_path = installDir + Path.DirectorySeparatorChar + m_report_path.Substring(12);
                                    if (!string.IsNullOrWhiteSpace(ReportPath))
                                        CreateDirectory(ReportPath, "reports");
                                    break;
                                case "abend_upon_report_error":
                                    m_abend_upon_report_error = reader.ReadContentAsBoolean();
                                    break;
                                case "do_not_abend_execution_cache_jobs":
                                    m_do_not_abend_execution_cache_jobs = reader.ReadContentAsBoolean();
                                    break;
                                case "ip_address":
                                    m_ip_address = reader.ReadContentAsString();
                                    break;
                                case "encrypt_schedule_files":
                                    m_encrypt_schedule_files = reader.ReadContentAsBoolean();
                                    break;
                                case "max_temp_file_age":
                                    m_max_temp_file_age = reader.ReadContentAsInt();
                                    break;
                                case "email_retry_time":
                                    m_email_retry_time = reader.ReadContentAsInt();
                                    break;
                                case "max_job_execution_minutes":
                                    m_max_job_execution_minutes = reader.ReadContentAsInt();
                                    break;
                                case "queue_service":
                                    m_queue_service = reader.ReadContentAsString();
                                    break;
                                case "webappbaseurl":
                                    {
                                        // Not kept in a field. It is written straight into the
                                        // shared setup data with one trailing slash ensured:
                                        // "host/app" becomes "host/app/" and "host/app/" stays as
                                        // is. Blank values change nothing.
                                        string baseUrl = reader.ReadContentAsString()?.Trim();
                                        if (!string.IsNullOrEmpty(baseUrl))
                                            QuaneVo.Api.Common.SetupData.SetupRawData.webAppBaseUrl = baseUrl + (baseUrl.EndsWith("/") ? "" : "/");
                                    }
                                    break;
                                case "security_protocol":
                                    m_security_protocol = reader.ReadContentAsString()?.Trim();
                                    if (!string.IsNullOrEmpty(m_security_protocol))
                                    {
                                        // When the first entry is non-empty, the process-wide
                                        // protocol is reset to SystemDefault and each entry that
                                        // parses as a SecurityProtocolType name is OR-ed in.
                                        // "Tls12, Tls13" ends as Tls12|Tls13, and unknown names
                                        // are skipped. With an empty first entry, as in ",Tls12",
                                        // there is no reset and Tls12 is added to whatever was
                                        // already set.
                                        string[] protocols = m_security_protocol.Split(',');
                                        if (protocols.Length != 0 && !string.IsNullOrEmpty(protocols[0]))
                                            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

                                        foreach (string protocol in protocols)
                                        {
                                            SecurityProtocolType protocolType = SecurityProtocolType.SystemDefault;
                                            if (Enum.TryParse<SecurityProtocolType>(protocol.Trim(), out protocolType))
                                                ServicePointManager.SecurityProtocol |= protocolType;
                                        }
                                    }
                                    break;
                                case "enable_etl_bulk_insert":
                                    m_enable_etl_bulk_insert = reader.ReadContentAsBoolean();
                                    break;
                                case "etl_bulk_insert_local_path":
                                    m_etl_bulk_insert_local_path = reader.ReadContentAsString();
                                    break;
                                case "etl_bulk_insert_database_path":
                                    m_etl_bulk_insert_database_path = reader.ReadContentAsString();
                                    break;
                                case "use_etl_bulk_insert_csv_format":
                                    m_use_etl_bulk_insert_csv_format = reader.ReadContentAsBoolean();
                                    break;
                                case "etl_bulk_insert_field_terminator":
                                    m_etl_bulk_insert_field_terminator = reader.ReadContentAsString();
                                    break;
                                case "etl_bulk_insert_debug":
                                    m_etl_bulk_insert_debug = reader.ReadContentAsBoolean();
                                    break;
                                // Accepted and ignored so the element does not produce the
                                // unknown-option error below.
                                case "default_job_timeout":
                                    break;
                                default:
                                    // Only logged; an unknown element does not stop the load.
                                    log.Error("Unknown Option Found In Config file:" + elementName);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("Exception processing configuration item:" + elementName, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if the path exists. A failure is logged with the tag, such as "temp", and
        /// rethrown. Inside Initialize the rethrow lands in the per-item catch.
        /// </summary>
        private static void CreateDirectory(string path, string tag)
        {
            if (Directory.Exists(path))
                return;

            try
            {
                Directory.CreateDirectory(path);
                if (log.IsInfoEnabled)
                    log.Info("Created " + tag + " directory: " + path);
            }
            catch (Exception e)
            {
                log.Error("Failed to create " + tag + " directory: " + path, e);
                throw;
            }
        }

        /// <summary>
        /// Builds a job from the cached PageInfo and lets it produce the PageInfo for xmlData using
        /// the configured temp, bin and export directories. A configured external_interface then
        /// overrides the one in the job's setup data.
        /// </summary>
        public static QuaneVo.Api.Common.PageInfo GetPageInfo(string xmlData)
        {
            SchedulerJob job = new SchedulerJob(QuaneVo.Api.Common.PageInfoCache.GetPageInfo(true));
            QuaneVo.Api.Common.PageInfo pageInfo = job.GetPageInfo(xmlData, TempDirectory, BinDirectory, ExportDirectory);
            if (!string.IsNullOrEmpty(ExternalInterface))
                pageInfo.SetupData.General.ExternalInterface = ExternalInterface;

            return pageInfo;
        }
    }
}
