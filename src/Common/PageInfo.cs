using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// PageInfo is used when a command is initially received to hold the following information:
    /// 1. a SetupData object.
    /// 2. the Report
    /// 
    /// </summary>
    public class PageInfo
    {
        /// <summary>
        /// One named logger shared by all PageInfo instances.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Static cache shared across all sessions; it is filled once, from the embedded resource,
        /// by FormulaFunctionInfos.
        /// </summary>
        static private List<FormulaFunctionInfo> formulaFunctionInfoCollection = null;
        /// <summary>
        /// Flag for scheduler service
        /// </summary>
        public static bool IsSchedulerService = false;

        // Note, set this to true for QuaneVo.API bootstrap processing
        private static bool isApi = false;
        public static object IsApiLock = new object();

        public static bool IsSchedulerQueueService = false;

        private static bool IsFirstSession = true;
        private static Object FirstSessionLock = new Object();

        /// <summary>
        /// Every public constructor chains here, so every instance gets logged when enabled and
        /// registered with ObjectReferenceTracker.
        /// </summary>
        private PageInfo()
        {
            if (SystemConfiguration.IsPageInfoLogging)
                PageInfoCache.LogStackTrace("PageInfo Constructor " + PageInfoId, 5, 2);

            ObjectReferenceTracker.Register(this);
        }

        /// <summary>
        /// Initial all members to be null except those that need initialization.
        /// </summary>
        /// <param name="createShell">Boolean to indicate if this PageInfo should have a shell setupdata created along with it</param>
        /// <param name="registerPageInfo">Boolean to indicate if this PageInfo should be added to the cache</param>
        public PageInfo(bool createShell = false, bool registerPageInfo = true, bool isOverwriteOk = false) : this()
        {
            if (createShell)
            {
                // A shell SetupData is created only when asked for. Without it, SetupData stays
                // null until one of the Load methods runs.
                this.setupData = new SetupData(this, createShell);

                // the createShell parameter is only used internally inside of setup to indicate that there will be 
                // a setDupFilename supplied or something is done such that further initialization of setup data will continue
                // A shell cannot contain security logins.
            }

            if (registerPageInfo)
            {
                // isOverwriteOk is passed to the cache, which decides whether an existing
                // registration may be replaced.
                PageInfoCache.RegisterPageInfo(this, isOverwriteOk);
            }
        }

        /// <summary>
        /// Create a new PageInfo object from a session
        /// This is used to extend the 'lifetime' of a passed configuration ONLY when there is
        /// no session storage available.  Otherwise, SessionData must be recreated.
        /// </summary>
        /// <param name="sessionNum">Session number to create page info from</param>
        public PageInfo(string sessionNum) : this()
        {
            this.sessionNum = sessionNum;
            // Registered with overwrite disallowed; the session number has to be set first, before
            // any load runs.
            PageInfoCache.RegisterPageInfo(this, false);
        }

        public override string ToString()
        {
            return "PageInfo " + PageInfoId + " SetupData " + setupData?.SetupDataId;
        }

        /// <summary>
        /// For debugging, provide a unique id for every PageInfo
        /// </summary>
        public String PageInfoId = Guid.NewGuid().ToString();

        /// <summary>
        /// Used in ObjectReferenceTracking
        /// </summary>
        string ObjectId = Guid.NewGuid().ToString();

        public bool IsNeedSchema = true;

        public FunctionMode FunctionMode;

        public bool ShowErrorDetail;

        public List<string> AdminMsgs = new List<string>();

        private SetupData setupData;
		private QuaneVo.Api.Reports.Report secondaryReport;
        private QuaneVo.Api.Reports.ReportObjectFactory reportObjectFactory;
        private ReportSchedulerService reportSchedulerService;
        private bool usingSecondaryReport;

        /// <summary>
        /// A cache of schema info based on schema id.  This means for many fetches per schema, it'll do the per-schema
        /// calculation just once.
        /// </summary>
        public SchemaCache SchemaCache { get; } = new SchemaCache();

        /// <summary>
        /// Used to store return stored values for a column.
        /// </summary>
        public DataValueDate DataValueCache { get; } = new DataValueDate();

        private MeasureText measureText;

        /// <summary>
        /// Clear the setup data from the pageInfo
        /// </summary>
        public void Clear()
        {
            CheckIfCorrectPageInfo();
            setupData = null;
        }

        /// <summary>
        /// Load from the config file passed as part of the setup URL
        /// </summary>
        /// <returns></returns>
        public SessionData LoadFromHome(string configFn, string languageFile)
        {
            CheckIfCorrectPageInfo();

            logger.Info("LoadFromHome: ConfigFn:" + configFn);

            var tSessionData = Initialize(QuaneVo.Api.Common.SetupData.SetupType.Normal, QuaneVo.Api.Common.SetupData.SetupPath.Config, null, null, false, true, new SessionData(configFn), languageFile);
            SetInternalCultureInfo();

            return tSessionData;
        }

        /// <summary>
        /// Load from Session data
        /// </summary>
        /// <param name="sessionData">Session information from a previous session</param>
        public void LoadFromSession(SessionData sessionData)
        {
            CheckIfCorrectPageInfo();

            logger.Info("LoadFromSession");

            Initialize(QuaneVo.Api.Common.SetupData.SetupType.Session, QuaneVo.Api.Common.SetupData.SetupPath.Config, null, null, false, false, sessionData, null);
            SetInternalCultureInfo();
        }

        /// <summary>
        /// Load from admin
        /// </summary>
        /// <returns></returns>
        public SessionData LoadFromAdmin(string configFn)
        {
            CheckIfCorrectPageInfo();

            return LoadFromAdmin(configFn, null);
        }

        /// <summary>
        /// Load from admin
        /// </summary>
        /// <returns></returns>
        public SessionData LoadFromAdmin(string configFn, string languageFile)
        {
            CheckIfCorrectPageInfo();

            logger.Info("LoadFromAdmin");

            var tSessionData = Initialize(QuaneVo.Api.Common.SetupData.SetupType.Admin, QuaneVo.Api.Common.SetupData.SetupPath.Config, null, null, false, true, new SessionData(configFn), languageFile);
            SetInternalCultureInfo();

            return tSessionData;
        }

        /// <summary>
        /// Load from admin
        /// </summary>
        /// <returns></returns>
        public void LoadFromAdminAjax(string configFn)
        {
            CheckIfCorrectPageInfo();

            logger.Info("LoadFromAdminAjax");

            Initialize(QuaneVo.Api.Common.SetupData.SetupType.Admin, QuaneVo.Api.Common.SetupData.SetupPath.Config, "..", null, false, true, new SessionData(configFn), null);
            SetInternalCultureInfo();
        }

        public void LoadFromApi(SetupData.SetupPath setupPath, string appPath, string configFn, ApiUrlData apiUrlData, string configStorageConnStr)
        {
            CheckIfCorrectPageInfo();

            Initialize(QuaneVo.Api.Common.SetupData.SetupType.Api, setupPath, appPath, apiUrlData, false, false, new SessionData(configFn), null, configStorageConnStr);
            SetInternalCultureInfo();

            logger.InfoFormat("LoadFrom Api (appPath={0};configFn={1};apiId={2})", string.IsNullOrEmpty(appPath) ? "null" : appPath, string.IsNullOrEmpty(configFn) ? "null" : configFn, apiUrlData == null ? "null" : apiUrlData.ApiId);
        }

        /// <summary>
        /// Load from ULR reference to a Redirected API
        /// </summary>
        public SessionData LoadFromApiRedirect(ApiUrlData apiUrlData)
        {
            CheckIfCorrectPageInfo();

            var tSessionData = Initialize(QuaneVo.Api.Common.SetupData.SetupType.ApiRedirect, QuaneVo.Api.Common.SetupData.SetupPath.Temp, null, apiUrlData, true, true, new SessionData());
            SetInternalCultureInfo();

            logger.InfoFormat("LoadFromApiRedirect (apiId={0})", apiUrlData.ApiId);

            return tSessionData;
        }

        /// <summary>
        /// Load from passed XML  .
        /// This method is available because the addin/plugin will have an xml FILE
        /// to load and we don't to parse the XML twice.
        /// </summary>
        /// <param name="xml">Just the XML of the configuration</param>
        /// <param name="tempPath">Path of the 'temporary' directory</param>
        /// <param name="exportPath">Path of the 'export' directory</param>
        /// <returns></returns>
        public void LoadFromXml(string xml, string tempPath, string exportPath)
        {
            CheckIfCorrectPageInfo();
            LoadFromXml(xml, tempPath, null, exportPath, null, null);
        }

        public void LoadFromXml(string xml, string tempPath, string binPath, string exportPath, string tempUrl, string urlScheme)
        {
            CheckIfCorrectPageInfo();

            this.setupData = new SetupData(this, false);
            this.setupData.LoadConfig(xml);

            this.setupData.TempPath = tempPath;
            this.setupData.BinPath = binPath;
            this.setupData.ExportPath = exportPath;
            this.setupData.TempUrlPath = tempPath;
            this.setupData.TempUrl = tempUrl;
            this.setupData.UrlScheme = urlScheme;
            this.setupData.MapCachePath = PathInfo.MapPath(binPath, "mapCache", false);
            this.SetInternalCultureInfo();

            logger.Debug("LoadFromXml");
        }

        public static Boolean IsInMemorySessionStorage
        {
            get { return SystemConfiguration.SessionStorage == SessionStorageMethod.InMemory; }
        }

        internal void LoadStaticConfig(string configFn, string appPath)
        {
            this.setupData = new SetupData(this, SetupData.SetupType.Normal, appPath);
            this.setupData.LoadStaticConfig(configFn);

        }

        private SessionData Initialize(SetupData.SetupType setupType, SetupData.SetupPath setupPath, string appPath, ApiUrlData apiUrlData, Boolean deleteApi, Boolean createSession, SessionData sessionData, string languageFile = null, string configStorageConnStr = null)
        {
            SessionData nSessionData;  // New sessiondata to return

            bool recoveredSetupData = false;

            // Null when there is no HTTP request or no session state, for example in the
            // scheduler. In that case the in-memory cache lookup and temp path registration work
            // without an id.
            sessionId = System.Web.HttpContext.Current?.Session?.SessionID;

            // With in-memory storage, a SetupData already cached for this session id and number is
            // reused, and the passed SessionData is returned unchanged instead of reloading
            // configuration.
            if (IsInMemorySessionStorage && SessionCache<SetupData>.TryGet(SessionId, SessionNum, out setupData))
            {
                recoveredSetupData = true;

                if (logger.IsDebugEnabled)
                    logger.Debug($"Recovered SetupData: from Session Storage: {setupData.Identity}");

                nSessionData = sessionData;
            }
            else
            {
                setupData = new SetupData(this, setupType, appPath, configStorageConnStr);

                if (logger.IsDebugEnabled)
                    logger.Debug($"Created SetupData: {setupData.Identity}");

                // Only this branch reads configuration; for Api setups the final flag is true.
                nSessionData = setupData.LoadConfig(setupPath, apiUrlData, deleteApi, sessionData, languageFile, setupType == SetupData.SetupType.Api);
            }

            // Set on recovered and new SetupData alike, so only Admin loads are marked for reload.
            setupData.IsNeedReload = (setupType == SetupData.SetupType.Admin);

            // support legacy AdHoc models
            setupData.SetThemeFolder();

            // A session number is assigned only for loads that create a session and only when none
            // exists yet. Single-session configurations always share "0".
            if (createSession && sessionNum == null)
            {
                if (setupData.General.AllowMultipleSessions)
                {
                    sessionNum = SessionVar.GetNewSessionNum();
                }
                else
                {
                    sessionNum = "0";
                }
            }

            // Added after the session number is assigned, because the cache key includes
            // SessionNum; recovered data is not re-added.
            if (IsInMemorySessionStorage && !recoveredSetupData)
            {
                SessionCache<SetupData>.TryAdd(SessionId, SessionNum, setupData);
            }

            // Log settings are process-wide, so each load applies the settings of the session that
            // loaded last.
            Log.UpdateSettingsFromSession(
                this.SetupData.General.IsWriteLog,
                this.SetupData.TempPath,
                this.SetupData.General.LoggingLevel);

            // Temp file paths are registered only for requests that carry an HTTP session id.
            if (!String.IsNullOrEmpty(sessionId))
            {
                TempFileMgmt.RegisterPath(this);
            }

            return nSessionData;
        }

        private void ExecuteStartUpReport()
        {
            logger.Warn("Executing Startup Report");

            // Server events and remote execution are switched off so the blank report runs locally
            // without firing events; the finally block restores both even if execution throws.
            var serverEvents = this.SetupData.ServerEvents;
            this.SetupData.ServerEvents = new Programmability.ServerEventCollection();

            bool executeRemotely = this.SetupData.General.IsExecuteRemotely;
            this.SetupData.General.IsExecuteRemotely = false;

            try
            {
                // A single-cell blank report, executed only for its side effects; failures are
                // logged and never stop processing.
                var report = new Reports.Report(this)
                {
                    Name = "Blank Report",
                    Cells =
                    {
                        new Cell(this,"CELL")
                        {
                            Row = 0,
                            Col = 0
                        }
                    }
                };

                report.GetExecuteHtml();
            }
            catch (Exception ex)
            {
                logger.Error("Exception executing startup report, processing continues", ex);
            }
            finally
            {
                this.SetupData.ServerEvents = serverEvents;
                this.SetupData.General.IsExecuteRemotely = executeRemotely;
            }
        }

        private void CheckIfCorrectPageInfo()
        {
        }

        /// <summary>
        /// All information about setting up the environment
        /// </summary>
        public SetupData SetupData
        {
            get
            {
                CheckIfCorrectPageInfo();
                return setupData;
            }
        }

        private string sessionNum;

        /// <summary>
        /// This is the unique number for this session
        /// </summary>
        public string SessionNum
        {
            get
            {
                CheckIfCorrectPageInfo();
                return sessionNum;
            }
        }

        private string sessionId;

        /// <summary>
        /// This is the unique id for this session
        /// </summary>
        public string SessionId
        {
            get
            {
                return sessionId;
            }
        }

        private LanguageDictionary languageDict;

        /// <summary>
        /// All information about the language
        /// </summary>
        public LanguageDictionary LanguageDict
        {
            get
            {
                CheckIfCorrectPageInfo();
                return languageDict;
            }
            set
            {
                CheckIfCorrectPageInfo();
                languageDict = value;
            }
        }

        StoredValue storedValue;
        /// <summary>
        /// A temporary object for different Reports to store information about
        /// themselves during the processing of this particular report.
        /// Do not use unless you know what you are doing.
        /// </summary>
        public StoredValue StoredValue
        {
            get
            {
                CheckIfCorrectPageInfo();
                if (storedValue == null)
                {
                    storedValue = new StoredValue();
                }
                return storedValue;
            }
        }

        StoredValue cachedFunctionValues;
        /// <summary>
        /// A temporary object for storing cached function values
        /// Do not use unless you know what you are doing.
        /// </summary>
        public StoredValue CachedFunctionValues
        {
            get
            {
                CheckIfCorrectPageInfo();
                if (cachedFunctionValues == null)
                {
                    cachedFunctionValues = new StoredValue();
                }
                return cachedFunctionValues;
            }
        }

        /// <summary>
        /// A Collection of all FormulaFunctionInfo objects
        /// </summary>
        public List<FormulaFunctionInfo> FormulaFunctionInfoCollection;

        /// <summary>
        /// Load the language dictionary
        /// </summary>
        public void LoadLanguageDict()
        {
            CheckIfCorrectPageInfo();

            if (languageDict == null)
            {
                string languageFn = null;
                object val = Settings.GetValue("Language");

                if (val == null)
                {
                    languageFn = this.SetupData.General.LanguageFile;
                }
                else
                {
                    languageFn = val.ToString();
                }
                languageDict = new LanguageDictionary(languageFn);
            }
        }

        // ReportObjectFactory
        public ReportObjectFactory ReportObjectFactory
        {
            get
            {
                CheckIfCorrectPageInfo();
                if(reportObjectFactory == null)
                {
                    reportObjectFactory = new ReportObjectFactory(this);
                }
                return reportObjectFactory;
            }
        }
        

        /// <summary>
        /// Get the current report. If there is not current report, create a shell report.
        /// </summary>
        /// <returns>The current report or a shell report.</returns>
        public QuaneVo.Api.Reports.Report Report
        {
            get
            {
                CheckIfCorrectPageInfo();
                // In secondary mode, the factory's active report is bypassed and a lazily created
                // secondary report is returned.
                if(usingSecondaryReport)
                {
                    if(secondaryReport == null)
                    {
                        secondaryReport = new Api.Reports.Report(this);
                    }
                    return secondaryReport;
                }
                else if (this.ReportObjectFactory.Active == null)
                {
                    // With no active report, a new Advanced report is created through the factory,
                    // so this getter never returns null from this branch.
                    return (this.ReportObjectFactory.Create(wrReportType.Advanced, true) as QuaneVo.Api.Reports.Report);
                }
                else
                {
                    return (this.ReportObjectFactory.Active as QuaneVo.Api.Reports.Report);
                }
            }
        }

        /// <summary>
        /// Load a report into the current report in the PageInfo
        /// </summary>
        /// <param name="reportName">Name of the report to load</param>
        /// <param name="validate">Validate the report, check that all columns exist</param>
        /// <returns>Loaded report</returns>
        [Obsolete("PageInfo.LoadReport is deprecated, please use PageInfo.ReportObjectFactory.LoadFromApi or PageInfo.ReportObjectFactory.LoadFromRepository instead.")]
        public QuaneVo.Api.Reports.Report LoadReport(string reportName, bool validate, bool isApi = false)
        {
            CheckIfCorrectPageInfo();

            // In secondary mode the name is ignored and an empty report replaces the secondary
            // report.
            if (usingSecondaryReport)
            {
                var tReport = new QuaneVo.Api.Reports.Report(this);
                secondaryReport = tReport;
                return tReport;
            }
            else if(isApi)
            {
                return this.ReportObjectFactory.LoadFromApi(reportName, validate, true) as Reports.Report;
            }
            else
            {
                return this.ReportObjectFactory.LoadFromRepository(reportName, validate, null, true) as Reports.Report;
            }
        }

		/// <summary>
		/// Load a report into the current report in the PageInfo
		/// </summary>
		/// <param name="reportName">Name of the report to load</param>
		/// <returns>Loaded report</returns>
        [Obsolete("PageInfo.LoadReport is deprecated, please use PageInfo.ReportObjectFactory.LoadFromData instead.")]
        public QuaneVo.Api.Reports.Report LoadReport(string reportData)
		{
            CheckIfCorrectPageInfo();

            if (usingSecondaryReport)
			{
				var tReport = new QuaneVo.Api.Reports.Report(this);
				tReport.SetClientSideData(reportData);
                secondaryReport = tReport;
                return tReport;
			}
			else
			{
				return this.ReportObjectFactory.LoadFromData(reportData);
			}
		}

        /// <summary>
		/// Flag that indicates if a secondary report should be used
		/// </summary>
        public bool UseSecondaryReport
        {
            set
            {
                CheckIfCorrectPageInfo();
                usingSecondaryReport = value;
            }
		}

		/// <summary>
		/// Manually set a secondary report
		/// </summary>
		public QuaneVo.Api.Reports.Report SecondaryReport
		{
			set
			{
                CheckIfCorrectPageInfo();
                secondaryReport = value;
			}
		}

        /// <summary>
        /// This is wehn the parent is scheduling, then we're not including the parent js and other js.
        /// </summary>
        public bool IsSelfContained
        { get; set; } = false;

        /// <summary>
        /// Object used to measure text
        /// </summary>
        public MeasureText MeasureText
        {
            get
            {
                CheckIfCorrectPageInfo();
                if (measureText == null)
                {
                    measureText = new MeasureText();
                }
                return measureText;
            }
        }

        public ReportSchedulerService ReportSchedulerService
        {
            get
            {
                CheckIfCorrectPageInfo();
                return reportSchedulerService;
            }
            set
            {
                CheckIfCorrectPageInfo();
                reportSchedulerService = value;
            }
        }

        public string WebAppBaseUrl
        {
            get
            {
                CheckIfCorrectPageInfo();
                return this.SetupData.WebAppBaseUrl;
            }
            set
            {
                CheckIfCorrectPageInfo();
                this.SetupData.WebAppBaseUrl = value;
            }
        }

        CultureInfo cultureInfo;

        /// <summary>
        /// Get the mnemonic name of an entity or column from its id
        /// </summary>
        public string GetMnemonicFromId(string id)
        {
            CheckIfCorrectPageInfo();

            // Without a schema, ids and names are the same thing and pass through unchanged.
            if (!IsNeedSchema)
                return id;

            string mnemonicName = setupData.Entities.GetMnemonicFromId(id);
            // A dot marks an "entity.column" name; only then is a column alias looked up.
            // Entity-only names are returned as mapped.
            if (mnemonicName.IndexOf('.') != -1)
            {
                var column = setupData.Entities.GetColumn(mnemonicName, true);
                if (column != null)
                    mnemonicName = column.FullName;
            }
            return mnemonicName;
        }

        /// <summary>
        /// Get the mnemonic name of an entity or column from its id, using the column metadata
        /// </summary>
        public string GetMnemonicFromIdUsingMetadata(string id)
        {
            CheckIfCorrectPageInfo();

            if (!IsNeedSchema)
                return id;

            string mnemonicName = setupData.Entities.GetMnemonicFromId(id);
            int dotPos = mnemonicName.IndexOf('.');
            if (dotPos != -1)
            {
                var metadata = this.SetupData.Entities.GetColumnMetaData(mnemonicName, true);
                if (metadata != null)
                {
                    // Only the column part is replaced by the metadata name; the entity prefix is
                    // kept. Example: "Orders.c1" with metadata name "Amount" gives
                    // "Orders.Amount".
                    string entityName = mnemonicName.Substring(0, dotPos);
                    // An empty metadata name keeps the name from the id lookup.
                    if (!String.IsNullOrEmpty(metadata.MnemonicName))
                        mnemonicName = entityName + "." + metadata.MnemonicName;
                }
            }
            return mnemonicName;
        }

        /// <summary>
        /// Get the id of an entity or column from its mnemonic name
        /// </summary>
        public string GetIdFromMnemonic(string mnemonicName)
        {
            CheckIfCorrectPageInfo();

            if (!IsNeedSchema)
                return mnemonicName;

            if (mnemonicName.IndexOf('.') != -1)
            {
                var column = setupData.Entities.GetColumn(mnemonicName, false);
                // The alias is converted to the actual column name before the id lookup, because
                // ids are stored against actual names.
                if (column != null)
                    mnemonicName = column.ActualFullName;
            }
            return setupData.Entities.GetIdFromMnemonic(mnemonicName);
        }

        /// <summary>
        /// Get the id of an entity or column from its mnemonic name, using the column metadata
        /// </summary>
        public string GetIdFromMnemonicUsingMetadata(string mnemonicName)
        {
            CheckIfCorrectPageInfo();

            if (!IsNeedSchema)
                return mnemonicName;

            int dotPos = mnemonicName.IndexOf('.');
            if (dotPos != -1)
            {
                var metadata = this.SetupData.Entities.GetColumnMetaData(mnemonicName, false);
                if (metadata != null)
                {
                    string entityName = mnemonicName.Substring(0, dotPos);
                    // The metadata column name replaces the mnemonic part before the id lookup.
                    mnemonicName = entityName + "." + metadata.ColumnName;
                }
            }
            return setupData.Entities.GetIdFromMnemonic(mnemonicName);
        }

        /// <summary>
        /// Get the database name of an entity or column from its mnemonic name
        /// </summary>
        public string GetDbFromMnemonic(string mnemonicName, char[] delimiters = null, bool findColumnAlias = true, bool forFilterDropdown = false)
        {
            CheckIfCorrectPageInfo();

            if (!IsNeedSchema)
                return mnemonicName;

            // With findColumnAlias false, the name goes to the database lookup as given, with no
            // alias resolution.
            if (findColumnAlias && mnemonicName.IndexOf('.') != -1)
            {
                var column = setupData.Entities.GetColumn(mnemonicName, false);
                if (column != null)
                    mnemonicName = column.ActualFullName;
            }
            return setupData.Entities.GetDbFromMnemonic(mnemonicName, delimiters, forFilterDropdown);
        }

        /// <summary>
        /// Set speciality routine to set the current culture based on the culture set for this PageInfo.
        /// This routine handles setting the correct order of month name/day name for *all* countries, whether
        /// they were written in this fashion of not.
        /// </summary>
        public void SetInternalCultureInfo()
        {
            CheckIfCorrectPageInfo();

            try
            {
                // Sets the culture of the current thread only, so it must run on each thread that
                // formats or parses database values.
                System.Threading.Thread.CurrentThread.CurrentCulture = PageInfo.InternalCulture;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public bool IsAccessDataSourcesRemotely
        {
            get
            {
                CheckIfCorrectPageInfo();
                // Remote access applies only outside the scheduler service and only when
                // scheduling is also enabled.
                return !IsSchedulerService && this.SetupData.General.IsEnableScheduling && this.SetupData.General.IsAccessDataSourcesRemotely;
            }
        }

        //a getter for formula function infos
        public List<FormulaFunctionInfo> FormulaFunctionInfos
        {

            get
            {
                // The lazy load takes no lock, so concurrent first calls may each parse the
                // resource; the last assignment wins.
                if (formulaFunctionInfoCollection == null)
                {
                    StreamReader reader = new StreamReader(System.Reflection.Assembly.GetAssembly(typeof(FormulaFunctionAndParameterInfos)).GetManifestResourceStream("QuaneVo.Api.Resources.functionInfos.json"));
                    var json = reader.ReadToEnd();
                    formulaFunctionInfoCollection = (List<FormulaFunctionInfo>)Json.Deserialize(json, typeof(List<FormulaFunctionInfo>), false);
                }
                return formulaFunctionInfoCollection;
            }
        }
        /// <summary>
        /// Returns the culture which is used to display application data.
        /// </summary>
        public CultureInfo CultureInfo
        {
            get
            {
                CheckIfCorrectPageInfo();
                // Built once per PageInfo; configuration changes after the first read are not
                // reflected here.
                if(cultureInfo is null)
                {
                    cultureInfo = GetCultureInfo();
                }
                return cultureInfo;
            }
        }

        /// <summary>
        /// Returns the built in function infos
        /// </summary>
        public List<FormulaFunctionInfo> GetFormulaInfos()
        {
            return FormulaFunctionInfos;
        }

        static CultureInfo internalCulture = null;

        /// <summary>
        /// The internal culture to use when writing or reading
        /// to the database
        /// </summary>
        public static CultureInfo InternalCulture
        {
            get
            {
                if (internalCulture == null)
                {
                    // A fresh writable copy of the invariant culture, because the shared
                    // CultureInfo.InvariantCulture is read-only and cannot take these patterns.
                    internalCulture = new CultureInfo(CultureInfo.InvariantCulture.Name);
                    // Fixed ISO-style formats keep database values independent of user settings.
                    // Example: 2024-03-05 14:07:09.250 is written "2024-03-05 14:07:09.250".
                    SetDateTimeInfo(internalCulture, "yyyy-MM-dd");
                    internalCulture.DateTimeFormat.FullDateTimePattern = "yyyy-MM-dd HH:mm:ss.fff";
                    internalCulture.DateTimeFormat.ShortTimePattern = "HH:mm:ss.fff";
                }
                return internalCulture;
            }
        }

        CultureInfo invariantCulture;

        /// <summary>
        /// The culture to use when writing or reading
        /// to the database with the names of the months and days for Word/Sharepoint
        /// </summary>
        public CultureInfo InvariantCulture
        {
            get
            {
                CheckIfCorrectPageInfo();

                if (invariantCulture == null)
                {
                    invariantCulture = new CultureInfo(CultureInfo.InvariantCulture.Name);
                    // DateTimeFormatInfo month arrays must have 13 elements; the 13th is left
                    // empty for calendars with twelve months.
                    var monthNames = new string[13];
                    monthNames[12] = "";
                    // The language dictionary must be loaded before the month and day names are
                    // read from it.
                    this.LoadLanguageDict();

                    for (int index = 0; index < 12; index++)
                    {
                        monthNames[index] = languageDict.GetInfo("CalendarMonth" + (index + 1).ToString(), false).Html;
                    }
                    // Each assignment gets a clone, because the same buffer is overwritten by the
                    // next loop.
                    invariantCulture.DateTimeFormat.MonthNames = (string[])monthNames.Clone();
                    invariantCulture.DateTimeFormat.MonthGenitiveNames = (string[])monthNames.Clone();

                    for (int index = 0; index < 12; index++)
                    {
                        monthNames[index] = languageDict.GetInfo("CalendarShortMonth" + (index + 1).ToString(), false).Html;
                    }
                    invariantCulture.DateTimeFormat.AbbreviatedMonthNames = (string[])monthNames.Clone();

                    for (int index = 0; index < 7; index++)
                    {
                        monthNames[index] = languageDict.GetInfo("CalendarDayOfWeek" + (index + 1).ToString(), false).Html;
                    }
                    // Day names need exactly 7 entries, so only the first 7 slots of the
                    // 13-element buffer are taken.
                    invariantCulture.DateTimeFormat.DayNames = ((string[])monthNames.Take(7).ToArray().Clone());

                    for (int index = 0; index < 7; index++)
                    {
                        monthNames[index] = languageDict.GetInfo("CalendarShortDayOfWeek" + (index + 1).ToString(), false).Html;
                    }
                    invariantCulture.DateTimeFormat.AbbreviatedDayNames = ((string[])monthNames.Take(7).ToArray().Clone());
                }
                return invariantCulture;
            }
        }

        private static CultureInfo GetCultureInfoFromName(string cultureName)
        {
            // With no name, or with an unknown name (see the catch), a writable copy of the
            // current culture is used instead of throwing.
            if (cultureName == null)
                return new CultureInfo(CultureInfo.CurrentCulture.Name);

            try
            {
                return new CultureInfo(cultureName);
            }
            catch
            {
                return new CultureInfo(CultureInfo.CurrentCulture.Name);
            }
        }

        private CultureInfo GetCultureInfo()
        {
            CultureInfo culture = null;

            var sharedProperties = setupData.General;
            var dateFormat = sharedProperties.DateFormat;
            var dateTimeFormat = sharedProperties.DateTimeFormat;
            var timeFormat = sharedProperties.TimeFormat;

            var altDecimal = sharedProperties.DecimalSymbol;
            var altSeparator = sharedProperties.SeparatorSymbol;

            // The culture is chosen by name first; the configured formats below then override its
            // own patterns.
            culture = GetCultureInfoFromName(this.SetupData.RawData.cultureName);

            if (dateFormat != "")
                SetDateTimeInfo(culture, dateFormat);
            else
            {
                // Defaults when nothing is configured: short date "MM/dd/yyyy" and short time
                // "hh:mm tt".
                SetDateTimeInfo(culture, "MM/dd/yyyy");
            }

            if (timeFormat != "")
                culture.DateTimeFormat.ShortTimePattern = timeFormat;
            else
                culture.DateTimeFormat.ShortTimePattern = "hh:mm tt";

            if (dateTimeFormat != "")
                culture.DateTimeFormat.FullDateTimePattern = dateTimeFormat;
            else
            {
                // Built from the patterns just set. Example: the defaults give "MM/dd/yyyy hh:mm
                // tt".
                culture.DateTimeFormat.FullDateTimePattern = culture.DateTimeFormat.ShortDatePattern + " " +
                                                             culture.DateTimeFormat.ShortTimePattern;
            }

            // Pattern 1 renders negatives as "-n" whatever the base culture uses.
            culture.NumberFormat.NumberNegativePattern = 1; //forces the culture to show - sign rather than brackets

            // decimal format
            if (!String.IsNullOrEmpty(altDecimal))
                culture.NumberFormat.NumberDecimalSeparator = altDecimal;

            // thousands format
            if (!String.IsNullOrEmpty(altSeparator))
                culture.NumberFormat.NumberGroupSeparator = altSeparator;

            // A negative DecimalPlaces leaves the culture's own digit count unchanged.
            if (sharedProperties.DecimalPlaces >= 0)
                culture.NumberFormat.NumberDecimalDigits = sharedProperties.DecimalPlaces;

            return culture;
        }

        private static void SetDateTimeInfo(CultureInfo culture, string dateFormat)
        {
            // Every short-date pattern is replaced, not just the default one, so parsing accepts
            // only the configured format.
            var allPatterns = culture.DateTimeFormat.GetAllDateTimePatterns('d');
            for (int i = 0; i < allPatterns.Length; i++)
            {
                allPatterns[i] = dateFormat;
            }
            culture.DateTimeFormat.SetAllDateTimePatterns(allPatterns, 'd');
            // The first '/', '-', '.' or space in the format becomes the date separator. Example:
            // "dd.MM.yyyy" gives "."; "yyyyMMdd" has none and falls back to "/".
            int dateSepPos = dateFormat.IndexOfAny(new char[] { '/', '-', '.', ' ' });
            culture.DateTimeFormat.DateSeparator = (dateSepPos == -1) ? "/" : dateFormat.Substring(dateSepPos, 1);
            culture.DateTimeFormat.ShortDatePattern = dateFormat;
        }

        public static Boolean IsApi
        {
            get
            {
                lock (IsApiLock)
                {
                    return isApi;
                }
            }
            set
            {
                isApi = value;
            }
        }

        public static Boolean IsWebApp
        {
            // True only inside an HTTP request that is neither the scheduler nor API mode.
            get { return !IsSchedulerService && !IsApi && System.Web.HttpContext.Current != null; }
        }

        /// <summary>
        /// Returns xml file names from config path (default if configType is null).
        /// </summary>
        public static string[] GetConfigList(PageInfo pageInfo, ConfigType? configType = null)
        {
            CloudStorageObject csObj = null;
            string[] files;
            // When the LanvalinConfigPath app setting is present, configurations are listed from
            // cloud storage instead of the local *.xml files.
            if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["LanvalinConfigPath"]))
            {
                csObj = CloudStorageObject.GetObject(pageInfo, System.Configuration.ConfigurationManager.AppSettings["LanvalinConfigPath"], "Config");
                files = csObj.GetAllKeys().ToArray();
            }
            else
            {
                files = System.IO.Directory.GetFiles(pageInfo.SetupData.RawData.configPath, "*.xml");
            }

            if (configType.HasValue)
            {
                var retFiles = new List<string>();
                foreach (string file in files)
                {
                    try
                    {
                        // A file with no config element counts as DYNAMIC.
                        ConfigType currentConfigType = ConfigType.DYNAMIC;
                        string str;
                        if (csObj != null)
                        {
                            str = csObj.GetValue(file, typeof(string)) as string;
                        }
                        else
                        {
                            str = System.IO.File.ReadAllText(file);
                        }
                        var xmlDoc = new XmlDoc();
                        xmlDoc.LoadXml(str);
                        var configNodes = xmlDoc.GetElementsByTagName("config");
                        if (configNodes != null && configNodes.Count > 0)
                        {
                            // A config element without a valid type attribute throws; the catch
                            // below then leaves that file out.
                            currentConfigType = (ConfigType)Enum.Parse(typeof(ConfigType), configNodes[0].Attributes["type"].Value);
                        }
                        if (currentConfigType == configType)
                        {
                            retFiles.Add(file);
                        }
                    }
                    catch { }
                }
                return retFiles.ToArray();
            }

            return files;
        }
    }
}
