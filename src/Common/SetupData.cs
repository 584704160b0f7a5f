/*
 * Holds one configuration: a raw DataSet read from an XML file or its encrypted .enc copy (on disk
 * or in cloud storage), the typed collections built from that DataSet's tables, and a SetupRawData
 * object holding paths and API-call settings. The constructors work out folders, URLs and culture
 * from the host and the request. LoadConfig, LoadStaticConfig, LoadConfig(xml) or the raw-data
 * constructor then fill setupDs, and the property getters build General, entities, joins, roles
 * and the other collections from its tables on first use. Saving runs the other way: SaveToDataSet
 * has every collection write its rows into a new DataSet built from the schema, and
 * SaveDataProcess writes that DataSet to disk or cloud. Whenever setupDs is replaced, ClearData
 * must follow so the cached collections are rebuilt from the new tables. Between requests a
 * session keeps either the whole object or a diffgram between the file config and the changed
 * config.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Data;
using System.Web;
using NodaTime;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Roles;
using QuaneVo.Api.XmlDiffPatch;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.CloudStorage;

namespace QuaneVo.Api.Common
{
    //"SetupData" class handles all configuration data that will need to be stored across multiple pages. 
    //It has 
    // 1. Config info stored as members
    // 2. Member collection classes for:
    //    a> Data source
    //    b> Entity 
    //    c> Join
    //    d> Role - returns collection of roles per user
    // 3. Methods to read config data from a file and write it to a XML file

    public class SetupData                                  //SetupData Class
    {
        /// <summary>
        /// A new GUID string for each instance. ToString shows it so log lines can tell instances
        /// apart.
        /// </summary>
        public string SetupDataId = Guid.NewGuid().ToString();

        /// <summary>
        /// Guid.Empty means no identity has been given out yet. The Identity getter replaces it on
        /// the first read.
        /// </summary>
        private Guid identity = Guid.Empty;

        /// <summary>
        /// Creates the GUID on first read inside the static lockObject, so two threads reading at
        /// once get the same value. The lock is shared by every SetupData, so this getter also
        /// waits on any General.SaveData running in SaveToDataSet in another instance.
        /// </summary>
        public Guid Identity
        {
            get
            {
                lock (lockObject)
                {
                    if (identity == Guid.Empty)
                    {
                        identity = Guid.NewGuid();
                    }

                    return identity;
                }
            }
        }        

        /// <summary>
        /// Looked up from PageInfoCache on every access. No PageInfo is stored in the object, so
        /// every method here works with whatever the cache returns at that moment.
        /// </summary>
        internal PageInfo pageInfo => PageInfoCache.GetPageInfo(true);
        
        /// <summary>
        /// Extension added to an API id to form its file name. For example, id abc gives abc.api,
        /// and abc.api.enc for the encrypted copy.
        /// </summary>
        const string ApiExt = ".api";

        public override string ToString()
        {
            return "SetupData " + SetupDataId;
        }

        /// <summary>
        /// Named forms of the session caches. LoadConfig and SaveSessionDiffGram call the generic
        /// SessionCache&lt;DataSet&gt; and SessionCache&lt;SetupData&gt; directly, keyed by session
        /// id and session number.
        /// </summary>
        public class SessionDataSetCache : SessionCache<DataSet> { }

        public class SetupDataCache : SessionCache<SetupData> { }

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Static, so a single lock is shared by every SetupData in the process. It guards Identity
        /// creation and General.SaveData.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Set to the current time after a file read in LoadConfig or LoadStaticConfig. A load
        /// served from the session cache or from a SetupData held in session leaves it unchanged.
        /// </summary>
        public DateTime loadedTimeStamp = DateTime.MinValue;

        /// <summary>
        /// A copy of the caller's session state, created anew by each LoadConfig and
        /// LoadStaticConfig. LoadConfig returns it, and the IsAdmin property reads from it, so
        /// IsAdmin needs one of those loads to have run first.
        /// </summary>
        private SessionData sessionData;

        /// <summary>
        /// Serializable holder for paths and API settings. RawDataSerialized puts setupDs into it
        /// as text so that the SetupRawData constructor can rebuild a full instance from it.
        /// </summary>
        private SetupRawData rawData = new SetupRawData();

        /// <summary>
        /// The tables every collection is built from. When it is swapped for other data, ClearData
        /// must follow, or the getters keep returning objects built from the old tables.
        /// </summary>
        private DataSet setupDs;

        private Exception exception;

        /// <summary>
        /// Full path of the file last read, without the .enc suffix even when the encrypted copy
        /// was the one that loaded, because ReadXmlToDataSet only changes its own copy of the name.
        /// </summary>
        public string loadedFilePath;

        /// <summary>
        /// The path resolved by the last LoadConfig: the config file, or in the API branch the .api
        /// file. DeleteApiFile() deletes this file and its .enc twin.
        /// </summary>
        private string derivedConfigFn = "";

        /// <summary>
        /// Set in the constructor from the SetupType. ApiRedirect sets this flag and
        /// loadApiSettings, Session sets loadFromSession and loadApiSettings, and Api sets only
        /// loadApiSettings.
        /// </summary>
        private bool loadFromApiRedirect = false;

        private bool loadFromSession = false;

        private bool loadApiSettings = false;

        /// <summary>
        /// True for SetupType.Admin, when the IsAdmin setting is true, or after SaveAdminData. With
        /// this set, a missing file, a missing general setting or a failed validation no longer
        /// stops the load.
        /// </summary>
        private bool isAdmin = false;

        /// <summary>
        /// Cache for ConfigCloudStorageObject, created on its first use.
        /// </summary>
        private CloudStorageObject cloudConfigObject = null;

        // SetupData elements
        private General general;

        /// <summary>
        /// Like the other collection fields below, null until its getter or Load method runs, and
        /// reset to null by ClearData so the next access rebuilds it from setupDs.
        /// </summary>
        private DataSourceCollection dataSources;

        private EtlJobObjectCollection etlObjects;

        private ParameterCollection parameters;

        private RoleCollection roles;

        private EntityCollection entities;

        private JoinCollection joins;

        private CategoryCollection categories;

        private UdfFunctionCollection functions;

        private ServerEventCollection serverEvents;

        private ActionEventCollection actionEvents;

        private CustomOptionCollection customOptions;

        private FieldPanelItemCollection fieldPanelItems;

        /// <summary>
        /// The config named by ConfigOptions.Parent, fetched through StaticConfig by
        /// SetParentConfig or by LoadConfig(xml).
        /// </summary>
        private SetupData parentConfig;

        private string debugXmlData;

        private static List<WeakReference> PageInfoReferenceList = new List<WeakReference>();

        private ConfigOptions configOptions;
        /// <summary>
        /// Set while LoadParameters runs. If the ParameterCollection constructor leads back into
        /// LoadParameters, the call fails at once instead of recursing without end.
        /// </summary>
        private bool isLoadingParameters = false;

        private HideCollection hides;

        /// <summary>
        /// Theme folder relative to the app. The main constructor sets a basic default, and
        /// SetThemeFolder later replaces it from General.CssTheme.
        /// </summary>
        public String themeFolder = "";
       
        /// <summary>
        /// With createShell, creates an empty General and an empty DataSet so the getters work
        /// without loading a file. Without it, setupDs stays null until a load or a
        /// RawDataSerialized assignment fills it.
        /// </summary>
        public SetupData(PageInfo pageInfo, bool createShell = false)
        {
            if (createShell)
            {
                general = new General();
                setupDs = new DataSet();
            }

            ObjectReferenceTracker.Register(this);
        }

        /// <summary>
        /// Fills only paths, URLs and culture; no config file is read here. Errors are logged and
        /// kept in Exception. They are rethrown only for a Normal setup that is not admin, so API,
        /// session and admin callers get a partly filled object whose Exception they can check.
        /// </summary>
        public SetupData(PageInfo pageInfo, SetupType setupType, string appPath, string configStorageConnStr = null)
        {
            using var _ = new PerfLog("SetupData", pageInfo, PerfLog.Level.Info);

            try
            {
                rawData.initSetupType = setupType;

                rawData.configStorageConnStr = configStorageConnStr;

                switch (setupType)
                {
                    // ApiRedirect and Session record their flags and then carry on as Normal.
                    // rawData.initSetupType still holds the type as given, and LoadConfig's check
                    // for load events reads it.
                    case SetupType.ApiRedirect:
                        loadFromApiRedirect = true;
                        loadApiSettings = true;
                        setupType = SetupType.Normal;
                        break;
                    
                    case SetupType.Session:
                        loadFromSession = true;
                        loadApiSettings = true;
                        setupType = SetupType.Normal;
                        break;
                    
                    case SetupType.Api:
                        loadApiSettings = true;
                        break;
                    
                    case SetupType.Admin:
                        isAdmin = true;
                        break;
                }

                rawData.setupType = setupType;

                // Is the request from a legitemate admin
                var adminObject = Settings.GetValue("IsAdmin");
                
                // A boolean IsAdmin setting overrides the flag in both directions. If the setting
                // is false, isAdmin ends up false even for SetupType.Admin.
                if (adminObject != null)
                {
                    isAdmin = (bool) adminObject;
                }

                string absoluteAppPath;

                {
                    // The scheduler service has no web root to map, so its binary folder is used
                    // as the absolute app path.
                    if (PageInfo.IsSchedulerService)
                    {
                        absoluteAppPath = Scheduler.Config.BinDirectory;
                    }
                    else
                    {
                        absoluteAppPath = PathInfo.MapPath(appPath, true);
                    }
                }
                
                rawData.appPath = appPath;

                // With no app path given, the mapped absolute path becomes the base for every
                // folder set below.
                if (appPath == null)
                {
                    rawData.appPath = absoluteAppPath;
                }

                // The temp, export and temp-URL paths all start as the same Temp folder.
                // SetConfigTempPaths may later move temp and export to General.TempPath.
                rawData.tempUrlPath = PathInfo.MapPath(rawData.appPath, "Temp");
                rawData.tempPath = rawData.tempUrlPath;
                rawData.exportPath = rawData.tempUrlPath;
                rawData.themePath = PathInfo.MapPath(rawData.appPath, "Themes");
                rawData.configPath = PathInfo.MapPath(rawData.appPath, "Config");
                rawData.debugPath = PathInfo.MapPath(rawData.appPath, "Debug");
                rawData.binPath = PathInfo.MapPath(rawData.appPath, "bin");
                rawData.mapCachePath = PathInfo.MapPath(rawData.appPath, "MapCache");
                
                // An empty or missing Monitoring.DbPath app setting falls back to a Monitoring
                // folder under the app path. A configured value is mapped on its own, without the
                // app path.
                var monitoringDbPath = ConfigurationManager.AppSettings["Monitoring.DbPath"];
                if (String.IsNullOrEmpty(monitoringDbPath))
                    rawData.monitoringDbPath = PathInfo.MapPath(rawData.appPath, "Monitoring");
                else
                    rawData.monitoringDbPath = PathInfo.MapPath(monitoringDbPath);
                rawData.monitoringDbName = "Monitoring.sqlite";

                // The culture starts as the thread's current culture. The browser's language list
                // below may replace it.
                rawData.cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
                themeFolder = "ApplicationThemes/Basic";

                if (Common.Utilities.IsWebApp)
                {
                    var uri = HttpContext.Current.Request.Url; 

                    rawData.urlScheme = uri.Scheme;
                    rawData.baseAppUrl = PathInfo.RemoveAjaxReference(uri.AbsoluteUri);

                    var baseAppUrlIndex = rawData.baseAppUrl.LastIndexOf('/');
                    rawData.baseAppUrl = rawData.baseAppUrl.Substring(0, baseAppUrlIndex + 1);

                    if (!string.IsNullOrEmpty(appPath))
                    {
                        try
                        {
                            if (Directory.Exists(PathInfo.ServerMapPath(appPath)))
                                rawData.baseAppUrl = uri.Scheme + "://" + uri.Host + (!uri.IsDefaultPort ? ":" + uri.Port : "") + appPath;
                        }
                        catch
                        {
                        }
                    }

                    // A trailing slash is needed so that the "Temp/" suffix and other relative
                    // parts join correctly.
                    if (!rawData.baseAppUrl.EndsWith("/"))
                        rawData.baseAppUrl += "/";

                    rawData.tempUrl = rawData.baseAppUrl + "Temp/";

                    // determine browser's culture for default
                    if (HttpContext.Current.Request.UserLanguages != null)
                    {
                        // Each entry may carry a quality suffix. For example, fr-CA;q=0.8 is cut
                        // at the semicolon to fr-CA. The first entry that names a specific culture
                        // wins, and the loop stops there.
                        foreach (string lang in HttpContext.Current.Request.UserLanguages)
                        {
                            try
                            {
                                var semiIndex = lang.IndexOf(';');
                                var langCode = semiIndex != -1 ? lang.Substring(0, semiIndex) : lang;
                                var checkCulture = new System.Globalization.CultureInfo(langCode);
                                // Neutral cultures such as fr have no region and are skipped. A
                                // code the runtime does not recognise throws, the catch ignores
                                // it, and the loop moves to the next entry.
                                if (!checkCulture.IsNeutralCulture)
                                {
                                    rawData.cultureName = langCode;
                                    break;
                                }
                            }
                            catch
                            {
                                // ignore
                            }
                        }
                    }
                }

                // Reached only when nothing above threw, so a failed construction is never
                // registered with the tracker.
                ObjectReferenceTracker.Register(this);
            }
            catch (Exception e)
            {
                logger.Error("Exception during SetupData construction", e);
                Exception = e;

                // Only a plain Normal setup that is not admin treats construction errors as fatal.
                // The check reads the setupType already written to rawData, so ApiRedirect and
                // Session count as Normal here.
                if ((rawData.setupType == SetupType.Normal) && !isAdmin)
                    throw;
            }
        }

        /// <summary>
        /// Rebuilds an instance from a SetupRawData made by RawDataSerialized. The setter replaces
        /// rawData and deserializes its serializedSetupDs text into setupDs.
        /// </summary>
        public SetupData(PageInfo pageInfo, SetupRawData rawData)
        {
            RawDataSerialized = rawData;
            ObjectReferenceTracker.Register(this);
        }

        /// <summary>
        /// Changes only setupType; initSetupType keeps the type given to the constructor. From then
        /// on SaveToDataSet writes an api table unless told to exclude it, and Validate and GetItem
        /// no longer treat missing data as fatal.
        /// </summary>
        public void SetSetupTypeToApi()
        {
            rawData.setupType = SetupType.Api;
        }

        public void CheckPageInfo(PageInfo pageInfo)
        {
        }


        /// <summary>
        /// Loads a named config from the Config folder and builds every collection at once, with
        /// isStatic set to true, instead of waiting for the getters. Entities are built before
        /// joins and data sources. Validate comes last because it checks entities against data
        /// sources.
        /// </summary>
        public void LoadStaticConfig(string configFileName)
        {
            sessionData = new SessionData(configFileName);
            string fn = configFileName;

            string setupFn = GetSetupFn(SetupPath.Config, ref fn);
            setupDs = ReadXmlToDataSet(SetupPath.Config, setupFn, fn);
            loadedTimeStamp = DateTime.Now;
            loadedFilePath = setupFn;
            SetParentConfig();

            LoadGeneral();
            LoadEntities(true);
            LoadJoins(true);
            LoadDataSources(true);
            LoadParameters(true);
            LoadFunctions(true);
            LoadServerEvents(true);
            LoadActionEvents(true);

            LoadCategories(true);

            LoadRoles(true);
            LoadCustomOptions(true);
            Validate();
        }


        /// <summary>
        /// Main load. Without apiUrlData it takes the config from the session DataSet cache, from a
        /// SetupData kept in session, or from the file. With apiUrlData it reads the base config
        /// and then replaces setupDs with the API file written for that call. It then merges
        /// session changes, sets the active role, report path, temp URL, language and API settings,
        /// validates, takes a new snapshot of setupDs and returns a new SessionData for the caller
        /// to store. A null return means an API load whose file gave no data.
        /// </summary>
        public SessionData LoadConfig(SetupPath setupPath, ApiUrlData apiUrlData, bool deleteApi, SessionData sessionDataIn, string languageFile, bool forceReload = false)
        {
            bool loadedFromCachedData = false;
            string setupFn = null;
            using PerfLog _ = new PerfLog("SetupData.LoadConfig", pageInfo, PerfLog.Level.Info);
            // A missing ConfigFn becomes empty, which GetSetupFn turns into the default config
            // file name.
            rawData.configFn = sessionDataIn.ConfigFn ?? string.Empty;
            string fn = rawData.configFn;
            sessionData = new SessionData(sessionDataIn);

            // This only marks the returned session as admin. The isAdmin field, which the checks
            // below use, is not changed.
            var adminObject = Settings.GetValue("IsAdmin");
            if (adminObject != null && adminObject is bool)
            {
                sessionData.IsAdmin = (bool)adminObject;
            }

            LogMsg($"LoadConfig() ConfigFn:{fn} SessionId:{pageInfo.SessionId} apiUrlData:{(apiUrlData == null ? "NULL" : "Not NULL")}");

            if (apiUrlData == null)
            {
                // The session cache is used only when config caching is on, no reload was forced,
                // the instance is not admin and a session id exists. A hit skips the file read
                // here and, further down, skips Validate and the new snapshot.
                if (SystemConfiguration.IsCacheConfig && !forceReload && !isAdmin)
                {
                    if (!string.IsNullOrEmpty(pageInfo.SessionId))
                    {
                        loadedFromCachedData = SessionCache<DataSet>.TryGet(pageInfo.SessionId, pageInfo.SessionNum, out setupDs);
                        LogMsg($"LoadConfig() Get SetupDs {loadedFromCachedData} SessionId:{pageInfo.SessionId} SessionNum:{pageInfo.SessionNum}");
                    }
                }
                if (!loadedFromCachedData)
                {
                    setupFn = GetSetupFn(setupPath, ref fn);
                    // With in-memory session storage, a SetupData kept in session by an earlier
                    // request is serialized back to a DataSet, and the file is not read.
                    if (PageInfo.IsInMemorySessionStorage && sessionData.FullConfig != null) // Session["FullConfig"] is storing SetupData class instance
                    {
                        LogMsg("LoadConfig() Loading Config from Session");
                        setupDs = sessionData.FullConfig.SaveToDataSet(false, false, false);
                    }
                    else
                    {
                        using (new PerfLog("SetupData.LoadConfig.ReadXmlToDataSet", pageInfo, PerfLog.Level.Info))
                        {
                            setupDs = ReadXmlToDataSet(setupPath, setupFn, fn);
                            loadedTimeStamp = DateTime.Now;
                            loadedFilePath = setupFn;
                        }
                        // An admin load may go on with a null DataSet. The null check further down
                        // replaces it with an empty one.
                        if (setupDs == null && !isAdmin)
                        {
                            throw new Exception($"Unable to load configuration. setupPath={setupPath} setupFn={setupFn} configFn={fn}");
                        }
                    }
                }

                // The parent config and the temp paths both read General and ConfigOptions from
                // the new setupDs, so they must come after it is loaded.
                SetParentConfig();
                SetConfigTempPaths();

                // Load events run only for loads from the Config folder by non-admin Normal or Api
                // instances. The XML taken before OnConfigLoadStart is kept so that changes made
                // by the event handlers can be detected.
                if (setupPath == SetupPath.Config && !isAdmin && (rawData.initSetupType == SetupType.Api || rawData.initSetupType == SetupType.Normal))
                {
                    if (ServerEvents.IsEventDefined(ServerEventType.OnConfigLoadStart) || ServerEvents.IsEventDefined(ServerEventType.OnConfigLoadEnd))
                    {
                        string curConfigXml = SaveToDataSet(false).GetXml();

                        ServerEvents.Execute(ServerEventType.OnConfigLoadStart, null);

                        // With caching on, the result is not treated as a cache hit, so the
                        // handlers' changes are validated, snapshotted and written to the cache
                        // below. Without caching, a Normal load records the changes as a session
                        // diffgram, and SaveSessionDiffGram fires OnConfigLoadEnd before it
                        // compares.
                        if (SystemConfiguration.IsCacheConfig)
                        {
                            loadedFromCachedData = false;
                        }
                        else if (rawData.initSetupType == SetupType.Normal)
                        {
                            // Setting the language through the general properties setter will update pageinfo if the session exists.  Otherwise, put it in Settings.
                            Settings.SetValue("Language", General.LanguageFile);

                            SaveSessionDiffGram(curConfigXml);
                        }
                    }
                }
            }
            else
            {
                LogMsg("LoadConfig() Loading config from api");
                string redirectConfigXml = null;
                // The API data names the base config. That config is loaded first, and the API
                // file then replaces it.
                rawData.configFn = apiUrlData.ConfigFn;
                fn = apiUrlData.ConfigFn;

                setupFn = GetSetupFn(SetupPath.Config, ref fn);
                setupDs = ReadXmlToDataSet(SetupPath.Config, setupFn, fn);
                if (setupDs == null && !isAdmin)
                {
                    throw new Exception($"Unable to load configuration. setupPath={SetupPath.Config} setupFn={setupFn} configFn={fn}");
                }

                loadedTimeStamp = DateTime.Now;
                loadedFilePath = setupFn;

                SetParentConfig();
                SetConfigTempPaths();
                // The base config XML is kept so that, once the API file has replaced it, the two
                // can be compared for a diffgram.
                if (loadFromApiRedirect)
                {
                    // stash away the preloaded config for later diff gram comparison
                    // they will pass the new ticket id in with the api already configured with the normal config to use
                    redirectConfigXml = (SaveToDataSet(false)).GetXml();
                }

                // The API file lives in the folder picked by setupPath and is named with ApiExt.
                // For example, id abc under SetupPath.Temp resolves to the Temp path plus abc.api.
                string apiFn = apiUrlData.ApiId + ApiExt;
                setupFn = GetSetupFn(setupPath, ref apiFn);

                try
                {
                    // Fetches the file from cloud temp storage first: the .enc copy normally, the
                    // plain one when debugging is on. Exceptions here are only logged. When no
                    // file is found, ReadXmlToDataSet returns null and the null check below
                    // decides what happens.
                    CloudStorageBase.RetrieveTempFile(pageInfo, setupFn + (General.IsDebugging ? "" : ".enc"), CloudStoragePathType.None);

                    setupDs = ReadXmlToDataSet(setupPath, setupFn, null);
                }
                catch (Exception ex)
                {
                    logger.Error("Saw an exception loading the API file:" + setupFn, ex);
                }
                finally
                {
                    // The API file is meant for a single load. It is deleted when deleteApi is
                    // set, except when it loaded and debugging is on; then it stays so it can be
                    // inspected.
                    if (deleteApi && (setupDs == null || !General.IsDebugging))
                    {
                        DeleteApiFile(setupFn);
                        DeleteApiFile(setupFn + ".enc");
                    }
                }

                // setupDs now holds the API data, and General was already built from the base
                // config for the debugging check above. The cached collections must therefore be
                // dropped.
                ClearData();

                if (loadFromApiRedirect)
                {
                    // With caching on, any earlier diffgram is cleared. Otherwise, once the API
                    // file has loaded, the redirect records what it changed against the base
                    // config as a diffgram.
                    if (SystemConfiguration.IsCacheConfig)
                    {
                        sessionData.ConfigDiffGram = null;
                    }
                    else if (setupDs != null)
                    {
                        Settings.SetValue("Language", General.LanguageFile);
                        SaveSessionDiffGram(redirectConfigXml);
                    }
                }
            }

            derivedConfigFn = setupFn;

            try
            {
                // A null DataSet is fatal only for Normal. Admin gets an empty config that
                // SaveAdminData writes straight away under the requested name. Api gets an empty
                // config and a null return.
                if (setupDs == null)
                {
                    switch (rawData.setupType)
                    {
                        case SetupType.Normal:
                            logger.Error("setupDs is null");
                            throw new Exception($"Error reading configuration file: {setupFn}");

                        case SetupType.Admin:
                            setupDs = new DataSet();
                            sessionData.ConfigFn = fn;
                            SaveAdminData();
                            return sessionData;

                        default: // Api
                            setupDs = new DataSet();
                            return null;
                    }
                }

                // A Session load restores either the whole SetupData kept in memory or the file
                // config with the stored diffgram patched onto it. Both replace setupDs, so the
                // cached collections are cleared.
                if (loadFromSession && PageInfo.IsInMemorySessionStorage && sessionDataIn.FullConfig != null)
                {
                    DataSet fullConfig = sessionDataIn.FullConfig.SaveToDataSet(false, false, false);
                    setupDs = fullConfig;
                    ClearData();
                }
                else if (loadFromSession && sessionDataIn.ConfigDiffGram != null)
                {
                    // The current config is serialized, the stored diffgram is patched onto that
                    // XML, and the merged text is read back in as the new setupDs.
                    string curConfigXml = SaveToDataSet(false).GetXml();
                    string mergedXml = DiffPatch.PatchXmlNode(curConfigXml, sessionDataIn.ConfigDiffGram);

                    setupDs = new DataSet();
                    setupDs.ReadXml(new StringReader(mergedXml));

                    ClearData();
                }

                // With no active role recorded, the role that Roles.FindActive returns becomes the
                // active one. If it returns null, the id stays empty.
                if (string.IsNullOrEmpty(General.ActiveRoleId))
                {
                    General.ActiveRoleId = Roles.FindActive()?.Id;
                }

                if ((rawData.setupType == SetupType.Normal || rawData.setupType == SetupType.Api) && !isAdmin)
                {
                    General.SetActiveRole(null);
                }

                // Load the reportpath into non-shared section of config.
                SetReportPath(General.ReportPath);

                if (!string.IsNullOrEmpty(General.TempUrl))
                {
                    if (General.TempUrl.IndexOf('/') != -1)
                    {
                        rawData.tempUrl = General.TempUrl;
                    }
                    else
                    {
                        int tempUrlIndex = rawData.tempUrl.IndexOf(':');
                        if (tempUrlIndex != -1)
                        {
                            if (General.TempUrl.EndsWith(":"))
                            {
                                tempUrlIndex++;
                            }

                            rawData.tempUrl = General.TempUrl + rawData.tempUrl.Substring(tempUrlIndex);
                        }
                    }

                    if (!rawData.tempUrl.EndsWith("/"))
                    {
                        rawData.tempUrl += "/";
                    }

                    // The URL scheme is then read back from the text before the first colon, so it
                    // follows whichever temp URL was chosen.
                    int urlSchemeIndex = rawData.tempUrl.IndexOf(':');
                    if (urlSchemeIndex != -1)
                    {
                        rawData.urlScheme = rawData.tempUrl.Substring(0, urlSchemeIndex);
                    }
                }

                // A language file passed in by the caller overrides the one stored in the config.
                if (!string.IsNullOrEmpty(languageFile))
                {
                    General.LanguageFile = languageFile;
                }

                // API settings come from the api table. A load that was given API data but whose
                // file has no api table stops with a configuration error.
                if (loadApiSettings)
                {
                    if (setupDs.Tables.Contains("api"))
                    {
                        DataRow dr = LoadApiSettings();

                        // Only redirects check that the version written into the API row matches
                        // this application's version string; a mismatch stops the load.
                        if (loadFromApiRedirect && dr["version"].ToString() != Common.Utilities.GetVersionString())
                        {
                            throw new Exception($"Incompatible eQuaneVo API versions: API={dr["version"].ToString()}, eQuaneVo application={Common.Utilities.GetVersionString()}. If using Web Service API, use Setup application to update, or update API reference if using .NET Assembly API.");
                        }
                    }
                    else if (apiUrlData != null)
                    {
                        throw new Exception("configuration error");
                    }
                }

                // ETL designer mode turns off the report wizards, image, link, PDF-template and
                // help options and every output format, and keeps advanced reports on.
                if (ReportDesignerMode == wrReportDesignerMode.Etl)
                {
                    General.IsShowInsertImage = false;
                    General.IsShowChartWizard = false;
                    General.IsShowMapWizard = false;
                    General.IsShowGoogleMapWizard = false;
                    General.IsShowGaugeWizard = false;
                    General.IsShowCrosstabWizard = false;
                    General.IsShowLinkReport = false;
                    General.UseExecutionCache = false;
                    General.IsShowPdfTemplate = false;
                    General.IsShowLinkAction = false;
                    General.IsShowHelp = false;
                    General.IsShowReportParametersWindow = false;
                    General.AllowCsvOutput = false;
                    General.AllowExcelOutput = false;
                    General.AllowPdfOutput = false;
                    General.AllowRtfOutput = false;
                    General.IsShowAdvancedReports = true;

                    // Force report reload on designer load instead of using execution cache (execution cache would be disabled if we didn't force report reload)
                    General.IsReportXmlCacheEnabled = false;
                }

                // Data served from the cache was already validated before it was cached.
                if (!loadedFromCachedData)
                {
                    Validate();
                }

                // Otherwise, unless the data came from the cache, setupDs is rebuilt from the
                // objects. This makes the role, temp URL and language changes above part of what
                // is cached and kept.
                if (PageInfo.IsInMemorySessionStorage && !isAdmin)
                {
                    RemoveApiData(setupDs);    // The api may have an entity that conflicts with the config
                }
                else if (!loadedFromCachedData)
                {
                    setupDs = SaveToDataSet(false);
                }

                sessionData.ConfigFn = fn;

                // Only a fresh load in a web request, with caching on and a session id, is added
                // to the cache. The key is session id plus session number, the same key the lookup
                // at the top uses.
                if (!loadedFromCachedData && HttpContext.Current != null && SystemConfiguration.IsCacheConfig && !string.IsNullOrEmpty(pageInfo.SessionId))
                {
                    SessionCache<DataSet>.TryAdd(pageInfo.SessionId, pageInfo.SessionNum, setupDs);
                }

                return sessionData;
            }
            catch (Exception e)
            {
                // The error is logged and recorded in Exception, which keeps only the first one,
                // and then rethrown to the caller.
                logger.Error("Exception loading config data", e);
                Exception = e;
                throw;
            }
        }




        /// <summary>
        /// Registers a built-in filter function whose code is the given C# expression wrapped as a
        /// return statement. For example, "sessionInfo.Today" becomes "return sessionInfo.Today;".
        /// A function already registered under the same name is replaced, so repeated calls do not
        /// create duplicates.
        /// </summary>
        private void SetUdfDateFunction(string name, int weight, string programCode)
        {
            UdfFunction udfFunction = new UdfFunction();
            udfFunction.Name = name;
            udfFunction.Type = UdfFunctionType.Formula;
            udfFunction.Description = "";
            udfFunction.Category = "Date";
            udfFunction.Language = "cs";
            udfFunction.EventType = null;
            udfFunction.ProgramCode = "return " + programCode + ";";
            udfFunction.AvailableIn = UdfFunctionAvailableType.Filter;
            udfFunction.FilterReturnType = "Date";
            udfFunction.Weight = weight;

            UdfFunction oldFunction = functions.GetItem(name);
            if (oldFunction != null)
            {
                functions.Remove(oldFunction);
            }

            functions.Add(udfFunction);
        }

        /// <summary>
        /// Registers a built-in formula function with its description, examples and argument JSON.
        /// As with date functions, a function already registered under the same name is removed
        /// first, so calling this again replaces the definition.
        /// </summary>
        private void SetUdfFormulaFunction(string name, int weight, string description, string categories, bool hasVariableArguments, string language, string filterReturnType, string references, String programCode, String argInfo, String example, String exampleExplanation)
        {
            UdfFunction udfFunction = new UdfFunction();
            udfFunction.Name = name;
            udfFunction.Type = UdfFunctionType.Formula;
            udfFunction.Description = description;
            udfFunction.Example = example;
            udfFunction.ExampleExplanation = exampleExplanation;
            udfFunction.Category = categories;
            udfFunction.Language = language;
            udfFunction.EventType = null;
            // The code goes through string.Format with no arguments, so any literal brace in
            // programCode must be written doubled.
            udfFunction.ProgramCode = string.Format(programCode);
            udfFunction.AvailableIn = UdfFunctionAvailableType.Formula;
            udfFunction.FilterReturnType = filterReturnType;
            udfFunction.Weight = weight;
            if (!string.IsNullOrEmpty(references))
            {
                // A semicolon-separated list such as a.dll;b.dll becomes two reference entries. An
                // empty string leaves References unset.
                udfFunction.References = references.Split(';').ToList();
            }
            udfFunction.VariableArguments = hasVariableArguments;
            udfFunction.ArgumentsJson = argInfo;

            UdfFunction oldFunction = functions.GetItem(name);
            if (oldFunction != null)
            {
                functions.Remove(oldFunction);
            }

            functions.Add(udfFunction);
        }

        /// <summary>
        /// Adds the built-in date filter functions once per config. The loaded flag is kept in
        /// General, so it is saved with the config, and the step applies only to dynamic
        /// configurations.
        /// </summary>
        private void ResolveFilterFunctionList()
        {
            if (General.AreDateFunctionsLoaded == false && ConfigOptions.ConfigurationType == ConfigType.DYNAMIC)
            {
                EstablishBuiltInDateFunctions();
                General.AreDateFunctionsLoaded = true;
            }
        }

        /// <summary>
        /// Weights group the functions: 101 to 103 for single days, 111 to 124 for offsets, 131 to
        /// 136 for months, 141 to 146 for years, 150 to 155 for quarters and 160 to 165 for
        /// weekdays. Each call replaces any function of the same name.
        /// </summary>
        public void EstablishBuiltInDateFunctions()
        {
            SetUdfDateFunction("Today", 101, "sessionInfo.Today");
            SetUdfDateFunction("Tomorrow", 102, "sessionInfo.Today.AddDays(1)");
            SetUdfDateFunction("Yesterday", 103, "sessionInfo.Today.AddDays(-1)");
            SetUdfDateFunction("TodayPlus7Days", 111, "sessionInfo.Today.AddDays(7)");
            SetUdfDateFunction("TodayPlus30Days", 112, "sessionInfo.Today.AddDays(30)");
            SetUdfDateFunction("TodayPlus60Days", 113, "sessionInfo.Today.AddDays(60)");
            SetUdfDateFunction("TodayPlus90Days", 114, "sessionInfo.Today.AddDays(90)");
            SetUdfDateFunction("TodayMinus7Days", 121, "sessionInfo.Today.AddDays(-7)");
            SetUdfDateFunction("TodayMinus30Days", 122, "sessionInfo.Today.AddDays(-30)");
            SetUdfDateFunction("TodayMinus60Days", 123, "sessionInfo.Today.AddDays(-60)");
            SetUdfDateFunction("TodayMinus90Days", 124, "sessionInfo.Today.AddDays(-90)");
            // Month functions start from day 1 of the current month and then move by months and
            // days. For example, in month 2 of a leap year, the first of month 3 minus one day
            // gives day 29.
            SetUdfDateFunction("FirstDayOfCurrentMonth", 131, "new DateTime(sessionInfo.Today.Year, sessionInfo.Today.Month, 1)");
            SetUdfDateFunction("LastDayOfCurrentMonth", 132, "new DateTime(sessionInfo.Today.Year, sessionInfo.Today.Month, 1).AddMonths(1).AddDays(-1)");
            SetUdfDateFunction("FirstDayOfLastMonth", 133, "new DateTime(sessionInfo.Today.Year, sessionInfo.Today.Month, 1).AddMonths(-1)");
            SetUdfDateFunction("LastDayOfLastMonth", 134, "new DateTime(sessionInfo.Today.Year, sessionInfo.Today.Month, 1).AddDays(-1)");
            SetUdfDateFunction("FirstDayOfNextMonth", 135, "new DateTime(sessionInfo.Today.Year, sessionInfo.Today.Month, 1).AddMonths(1)");
            SetUdfDateFunction("LastDayOfNextMonth", 136, "new DateTime(sessionInfo.Today.Year, sessionInfo.Today.Month, 1).AddMonths(2).AddDays(-1)");
            SetUdfDateFunction("FirstDayOfCurrentYear", 141, "new DateTime(sessionInfo.Today.Year, 1, 1)");
            SetUdfDateFunction("LastDayOfCurrentYear", 142, "new DateTime(sessionInfo.Today.Year, 12, 31)");
            SetUdfDateFunction("FirstDayOfLastYear", 143, "new DateTime(sessionInfo.Today.Year, 1, 1).AddYears(-1)");
            SetUdfDateFunction("LastDayOfLastYear", 144, "new DateTime(sessionInfo.Today.Year, 12, 31).AddYears(-1)");
            SetUdfDateFunction("FirstDayOfNextYear", 145, "new DateTime(sessionInfo.Today.Year, 1, 1).AddYears(1)");
            SetUdfDateFunction("LastDayOfNextYear", 146, "new DateTime(sessionInfo.Today.Year, 12, 31).AddYears(1)");
            // The month is CurQuarter * 3 + 1, so CurQuarter must be between 0 and 3 for a valid
            // month. A value of 1 gives month 4, and adding three months then subtracting a day
            // gives the last day of month 6.
            SetUdfDateFunction("FirstDayOfCurrentQuarter", 150, "new DateTime(sessionInfo.Today.Year, sessionInfo.CurQuarter * 3 + 1, 1)");
            SetUdfDateFunction("LastDayOfCurrentQuarter", 151, "new DateTime(sessionInfo.Today.Year, sessionInfo.CurQuarter * 3 + 1, 1).AddMonths(3).AddDays(-1)");
            SetUdfDateFunction("FirstDayOfLastQuarter", 152, "new DateTime(sessionInfo.Today.Year, sessionInfo.CurQuarter * 3 + 1, 1).AddMonths(-3)");
            SetUdfDateFunction("LastDayOfLastQuarter", 153, "new DateTime(sessionInfo.Today.Year, sessionInfo.CurQuarter * 3 + 1, 1).AddDays(-1)");
            SetUdfDateFunction("FirstDayOfNextQuarter", 154, "new DateTime(sessionInfo.Today.Year, sessionInfo.CurQuarter * 3 + 1, 1).AddMonths(3)");
            SetUdfDateFunction("LastDayOfNextQuarter", 155, "new DateTime(sessionInfo.Today.Year, sessionInfo.CurQuarter * 3 + 1, 1).AddMonths(6).AddDays(-1)");
            // Subtracts the DayOfWeek enum values. For example, on a Wednesday (3), Monday (1)
            // minus 3 gives -2, which moves back two days to that week's Monday. Friday uses 5 the
            // same way.
            SetUdfDateFunction("MondayOfCurrentWeek", 160, "sessionInfo.Today.AddDays(DayOfWeek.Monday - sessionInfo.Today.DayOfWeek)");
            SetUdfDateFunction("MondayOfLastWeek", 161, "sessionInfo.Today.AddDays(DayOfWeek.Monday - sessionInfo.Today.DayOfWeek).AddDays(-7)");
            SetUdfDateFunction("MondayOfNextWeek", 162, "sessionInfo.Today.AddDays(DayOfWeek.Monday - sessionInfo.Today.DayOfWeek).AddDays(7)");
            SetUdfDateFunction("FridayOfCurrentWeek", 163, "sessionInfo.Today.AddDays(DayOfWeek.Friday - sessionInfo.Today.DayOfWeek)");
            SetUdfDateFunction("FridayOfLastWeek", 164, "sessionInfo.Today.AddDays(DayOfWeek.Friday - sessionInfo.Today.DayOfWeek).AddDays(-7)");
            SetUdfDateFunction("FridayOfNextWeek", 165, "sessionInfo.Today.AddDays(DayOfWeek.Friday - sessionInfo.Today.DayOfWeek).AddDays(7)");
        }

        /// <summary>
        /// Rebuilds the formula functions when a dynamic config has not loaded them yet, or when a
        /// stored QuarterNumber's code does not begin with "if". Either case replaces all three
        /// functions, so a config holding a different QuarterNumber body is brought back to the
        /// current code.
        /// </summary>
        private void ResolveFormulaFunctionList()
        {
            if ((General.AreFormulaFunctionsLoaded == false && ConfigOptions.ConfigurationType == ConfigType.DYNAMIC) || 
                (functions.Any(x => x.Name == "QuarterNumber") && functions.First(x => x.Name == "QuarterNumber").ProgramCode.StartsWith("if") == false))
            {
                // The descriptions come from the language dictionary, so it must exist before the
                // functions are built. It is created here from the config's language file and
                // Config folder.
                if (pageInfo.LanguageDict == null)
                {
                    pageInfo.LanguageDict = new LanguageDictionary(pageInfo.SetupData.General.LanguageFile, pageInfo.SetupData.RawData.configPath);
                }
                EstablishBuiltInFormulaFunctions();
                General.AreFormulaFunctionsLoaded = true;
            }
        }

        /// <summary>
        /// Builds the three formula functions. Their descriptions, argument names and examples are
        /// looked up in the language dictionary, and each argument list is assembled as a JSON
        /// array by joining strings, so a dictionary text containing a quote would end up inside
        /// that JSON unescaped.
        /// </summary>
        public void EstablishBuiltInFormulaFunctions()
        {
            if (pageInfo.LanguageDict == null) pageInfo.LoadLanguageDict();
            
            // The generated code returns null for a null argument; otherwise it parses the
            // argument as a date and maps its month to a quarter. For example, a date in month 5
            // returns "2". QuarterName uses the same ranges and returns "Q2".
            SetUdfFormulaFunction("QuarterNumber", 101, pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterNumber").Html, "Date", false, "cs", "Integer", "", "if (args[0] == null)\r\n\treturn null;\r\nDateTime date = DateTime.Parse(args[0].ToString()); int month = date.Month;\r\nif (month >= 1 && month <= 3) \r\n\treturn \"1\";\r\nif (month >= 4 && month <= 6) \r\n\treturn \"2\"; \r\nif (month >= 7 && month <= 9) \r\n\treturn \"3\"; \r\nif (month >= 10 && month <= 12) \r\n\treturn \"4\"; \r\nreturn \"0\";", "[{ \"Name\": \"" + pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterNumber_Arg0_Name").Html + "\", \"Description\": \"" + pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterNumber_Arg0_Description").Html + "\", \"Required\": true }]", pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterNumber_Example").Html, pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterNumber_Example_Explanation").Html);
            SetUdfFormulaFunction("QuarterName", 101, pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterName").Html, "Date", false, "cs", "String", "", "if (args[0] == null)\r\n\treturn null;\r\nDateTime date = DateTime.Parse(args[0].ToString()); int month = date.Month;\r\nif (month >= 1 && month <= 3) \r\n\treturn \"Q1\";\r\nif (month >= 4 && month <= 6) \r\n\treturn \"Q2\"; \r\nif (month >= 7 && month <= 9) \r\n\treturn \"Q3\"; \r\nif (month >= 10 && month <= 12) \r\n\treturn \"Q4\"; \r\nreturn \"0\";", "[{ \"Name\": \"" + pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterName_Arg0_Name").Html + "\", \"Description\": \"" + pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterName_Arg0_Description").Html + "\", \"Required\": true }]", pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterName_Example").Html, pageInfo.LanguageDict.GetInfo("FormulaEditorQuarterName_Example_Explanation").Html);
            // The argument may be a month number or a date. For example, 5 gives the current
            // culture's name for month 5. A parseable date gives its month's name, and anything
            // else, including 13, returns the dictionary's error text.
            SetUdfFormulaFunction("MonthName", 101, pageInfo.LanguageDict.GetInfo("FormulaEditorMonthName").Html, "Date", false, "cs", "String", "mscorlib.dll", "if (args[0] == null)\r\n\treturn null;\r\n//create return value\r\nstring monthName = \"\";\r\n\r\n//create int to hold month num\r\nint monthNumber;\r\n\r\n//create datetime to hold date\r\nDateTime myDate;\r\n\r\n//see if input is an integer or a date\r\nbool intCheck = Int32.TryParse(args[0].ToString(), out monthNumber);\r\nbool dateCheck = DateTime.TryParse(args[0].ToString(), out myDate);\r\n\r\n//make appropriate conversion based on input type\r\nif(intCheck && monthNumber > 0 && monthNumber < 13)\r\n\tmonthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(monthNumber);\r\nelse if(dateCheck)\r\n\tmonthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(myDate.Month);\r\nelse\r\n\tmonthName = sessionInfo.PageInfo.LanguageDict.GetInfo(\"FormulaEditorMonthNameError\").Html;\r\n\r\n//return converted month name or failure message\r\nreturn monthName;", "[{ \"Name\": \"" + pageInfo.LanguageDict.GetInfo("FormulaEditorMonthName_Arg0_Name").Html + "\", \"Description\": \"" + pageInfo.LanguageDict.GetInfo("FormulaEditorMonthName_Arg0_Description").Html + "\", \"Required\": true }]", pageInfo.LanguageDict.GetInfo("FormulaEditorMonthName_Example").Html, pageInfo.LanguageDict.GetInfo("FormulaEditorMonthName_Example_Explanation").Html);
        }

        /// <summary>
        /// Copies the first api row into rawData and the API report options. It throws when the
        /// table has no rows. The columns read without a check must be present, and Convert,
        /// Enum.Parse and int.Parse throw on values they cannot read. A missing table returns null
        /// and changes nothing.
        /// </summary>
        private DataRow LoadApiSettings()
        {
            DataRow dataRow = null;

            if (setupDs.Tables.Contains("api"))
            {
                DataTable dt = setupDs.Tables["api"];
                if (dt.Rows.Count == 0)
                {
                    throw new Exception("API table exists in the data but there are no rows");
                }

                dataRow = setupDs.Tables["api"].Rows[0];
                rawData.activeReportId = dataRow["reportid"].ToString();
                rawData.activeReportType = dataRow["reporttype"].ToString();
                rawData.activeReportExportType = dataRow["reportexporttype"].ToString();
                rawData.apiAction = (wrApiAction)Convert.ToInt32(dataRow["apiaction"]);
                rawData.defaultFolderName = dataRow["defaultfoldername"].ToString();
                rawData.defaultReportName = dataRow["defaultreportname"].ToString();
                rawData.showTabs = Convert.ToBoolean(dataRow["showtabs"]);
                rawData.showErrorDetail = Convert.ToBoolean(dataRow["showerrordetail"]);
                rawData.page = dataRow["page"].ToString();

                // webAppBaseUrl is static, so this value is shared by every SetupData in the
                // process, not only this one. A row without the column sets it to null.
                SetupRawData.webAppBaseUrl = setupDs.Tables["api"].Columns.Contains("webappbaseurl") ? dataRow["webappbaseurl"].ToString() : null;

                rawData.reportDesignerMode = (wrReportDesignerMode)Enum.Parse(typeof(wrReportDesignerMode), dataRow["reportdesignermode"].ToString());
                rawData.etlDataSourceId = int.Parse(dataRow["etldatasourceid"].ToString());

                if (dt.Columns.Contains("suppressfiltersinterface"))
                {
                    rawData.suppressFiltersInterface = bool.Parse(dataRow["suppressfiltersinterface"].ToString());
                }
                else
                {
                    rawData.suppressFiltersInterface = false;
                }

                if (dt.Columns.Contains("suppresssortsinterface"))
                {
                    rawData.suppressSortsInterface = bool.Parse(dataRow["suppresssortsinterface"].ToString());
                }
                else
                {
                    rawData.suppressSortsInterface = false;
                }

                // ApiReportOptions creates the options object on first use, so the optional
                // columns below update the same object that rawData holds.
                wrApiReportOptions apiRptOptions = ApiReportOptions;

                if (dt.Columns.Contains("datasourceid")) apiRptOptions.DataSourceId = int.Parse(dataRow["datasourceid"].ToString());
                if (dt.Columns.Contains("entityname")) apiRptOptions.EntityName = dataRow["entityname"].ToString();
                if (dt.Columns.Contains("sqlstmt")) apiRptOptions.SqlStmt = dataRow["sqlstmt"].ToString();
                if (dt.Columns.Contains("keys")) apiRptOptions.Keys = dataRow["keys"].ToString();
                if (dt.Columns.Contains("joins"))
                {
                    apiRptOptions.Joins = new ApiJoinCollection();
                    apiRptOptions.Joins.LoadFromJson(dataRow["joins"].ToString());
                }

                // When the API options describe an entity, that entity is added to the Entities
                // collection, which is built from setupDs first if needed.
                if (apiRptOptions.HasEntityObject)
                {
                    AddEntityToCollection(apiRptOptions.CreateEntity(pageInfo));
                }
            }

            return dataRow;
        }


        /// <summary>
        /// Restores the web temp path from row 0 of a calculated table, which SaveToDataSet writes
        /// when includeCalculatedData is set. A config without that table keeps the current value.
        /// </summary>
        private void LoadCalculatedSettings()
        {
            if (setupDs.Tables.Contains("calculated"))
            {
                DataRow dataRow = setupDs.Tables["calculated"].Rows[0];
                rawData.webAppTempPath = dataRow["webapptemppath"].ToString();
            }
        }

        /// <summary>
        /// Fires OnConfigLoadEnd and then compares the config with the XML taken before the load
        /// events. With no change, nothing is stored. In-memory session storage keeps this whole
        /// object in the session and the session cache; any other storage keeps only a diffgram
        /// from the old XML to the new.
        /// </summary>
        private void SaveSessionDiffGram(string configXml)
        {
            FireOnConfigLoadEndEvent();
            // A redirect includes its api table here, so the API settings become part of the
            // stored change.
            string mergedXml = (SaveToDataSet(loadFromApiRedirect, false, false)).GetXml();

            if (configXml != mergedXml)
            {
                if (PageInfo.IsInMemorySessionStorage)
                {
                    LogMsg("SaveSessionDiffGram: Saving configuration in FullConfig");
                    sessionData.FullConfig = this;
                    SessionCache<SetupData>.TryAdd(pageInfo.SessionId, pageInfo.SessionNum, this);
                }
                else
                {
                    sessionData.ConfigDiffGram = DiffPatch.GetDiffGram(configXml, mergedXml);
                }
            }
        }


        /// <summary>
        /// Loads a config from an XML string rather than a file. It fetches the parent config if
        /// one is named, restores the calculated temp path and turns debugging off before
        /// validating. Errors are recorded in Exception and rethrown.
        /// </summary>
        public void LoadConfig(string xml)
        {
            try
            {
                var serialize = new Serialize(pageInfo);
                setupDs = serialize.FromMemory(xml, false, false);

                if (!string.IsNullOrEmpty(ConfigOptions.Parent))
                {
                    parentConfig = StaticConfig.GetConfig(ConfigOptions.Parent, RawData.appPath);
                }

                LoadCalculatedSettings();

                General.IsDebugging = false;
                Validate();
            }
            catch (Exception e)
            {
                Exception = e;
                throw e;
            }
        }

        /// <summary>
        /// Moves every /quanevo/&lt;tagname&gt; node out of xmlDoc into a new document with the
        /// same root and returns it as a DataSet. xmlDoc itself is changed. Returns null when no
        /// node matched.
        /// </summary>
        private DataSet ReadXMLSubset(XmlDocument xmlDoc, string tagname)
        {
            XmlDocument tempDoc = new XmlDocument();

            // create new XmlDeclaration and append it to the new document.
            XmlDeclaration XmlDecl = tempDoc.CreateXmlDeclaration("1.0", null, null);
            tempDoc.AppendChild(XmlDecl);

            // create an substitute root node
            XmlNode wrRoot = tempDoc.CreateNode(XmlNodeType.Element, "quanevo", null);
            tempDoc.AppendChild(wrRoot);

            // retrieve the actual root element
            XmlNode xmlRoot = xmlDoc.SelectSingleNode("/quanevo");

            // for each node of desired name in old xml doc, first copy it into new doc, then remove from old
            List<XmlNode> workingList = new List<XmlNode>();
            // Matches are collected first and removed in a second loop, so the document is not
            // changed while its node list is being walked. Only each match's inner XML is copied,
            // not attributes on the matched element itself.
            foreach (XmlNode node in xmlDoc.SelectNodes("/quanevo/" + tagname))
            {
                workingList.Add(node);

                XmlElement xmlElement = tempDoc.CreateElement(tagname);
                xmlElement.InnerXml = node.InnerXml;
                wrRoot.AppendChild(xmlElement);
            }
            foreach (XmlNode node in workingList)
            {
                xmlRoot.RemoveChild(node);
            }

            // if empty after this op, return null rather than empty rows
            if (workingList.Count == 0)
            {
                return null;
            }

            XmlReader xmlReader = new XmlNodeReader(tempDoc);
            DataSet ds = new DataSet();
            ds.ReadXml(xmlReader);
            return ds;
        }

        /// <summary>
        /// Returns the DataSet, or null with Exception set when no file is found. A cloud
        /// connection for the Config folder takes precedence, and configFn is then the name looked
        /// up there. Otherwise the plain file on disk is tried first, then its .enc copy, which
        /// Serialize decrypts. Any exception is logged and rethrown as a new exception carrying the
        /// original message.
        /// </summary>
        private DataSet ReadXmlToDataSet(SetupPath setupPath, string setupFn, string configFn)
        {
            LogMsg($"Read XML into DataSet setupPath={setupPath} setupFn={setupFn} configFn={configFn}");

            try
            {
                DataSet dataSet = null;

                // For example, configFn site.xml is read in plain form if it exists in cloud
                // storage. Otherwise site.xml.enc is tried and decrypted. With neither present,
                // null is returned.
                if ((configFn != null) && (GetCloudConfigStorageType(setupPath) != wrCloudServiceType.None))
                {
                    if (ConfigCloudStorageObject.ExistFile(configFn))
                    {
                        dataSet = Serialize.DeserializeDataSet(ConfigCloudStorageObject.GetValue(configFn, typeof(string)) as string, false, false);
                    }
                    else if (ConfigCloudStorageObject.ExistFile(configFn + ".enc"))
                    {
                        configFn += ".enc";
                        string config = ConfigCloudStorageObject.GetValue(configFn, typeof(string)) as string;
                        var serialize = new Serialize(pageInfo);
                        dataSet = serialize.FromMemory(config, true, false);
                    }
                    else
                    {
                        configFn += ".enc";
                        Exception = new Exception($"Error retrieving cloud config file: {configFn}");
                    }

                    return dataSet;
                }

                if (File.Exists(setupFn))
                {
                    dataSet = new DataSet();
                    dataSet.ReadXml(setupFn);
                }
                else
                {
                    // The .enc suffix is added to the local copy of setupFn only, so the caller's
                    // path and loadedFilePath stay unsuffixed.
                    setupFn += ".enc";
                    if (File.Exists(setupFn))
                    {
                        var serialize = new Serialize(pageInfo);
                        dataSet = serialize.FromDisk(setupFn, true);
                    }
                }

                if (dataSet == null)
                {
                    Exception = new Exception("setupDs is null; setupFn: " + setupFn);
                }

                return dataSet;
            }
            catch (Exception e)
            {
                logger.Error("Exception reading XML", e);
                Exception = e;
                throw new Exception("SetupData.ReadXmlToDataSet: Error reading setup file: \n\n" + e.Message);
            }
        }

        /// <summary>
        /// Turns a base name into a full path in the folder picked by setupPath and writes the
        /// resolved name back into baseFn. An empty name may be redirected by a debug file in the
        /// same folder. The result must lie inside the folder, or the method throws.
        /// </summary>
        private string GetSetupFn(SetupPath setupPath, ref string baseFn)
        {
            string path = "";
            switch (setupPath)
            {
                case SetupPath.Config:
                    path = rawData.configPath;
                    break;

                case SetupPath.Debug:
                    path = rawData.debugPath;
                    break;

                case SetupPath.Temp:
                    path = rawData.tempPath;
                    break;
            }

            // An empty name means the default QuaneVo.xml, unless a QuaneVoDebug.xml in the
            // same folder redirects it.
            string fileName = baseFn;
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "QuaneVo.xml";
            }

            // The folder and name are joined with no separator added, so the folder path must
            // already end with one.
            string fqn = $"{path}{fileName}";

            // The redirect file's first row names the file to use and sets
            // forceBreakoutDataSources. Any error reading it is swallowed, and the default name
            // stands.
            if (string.IsNullOrEmpty(baseFn))
            {
                // Check for debugging settings.  Normally there is a QuaneVo.xml in the CONFIG folder, but if the config is
                // being updated by the user, a QuaneVoDebug.xml will existing in the Debug folder.  This is for debugging only
                // and can be overridden with the "config" URL parameter.
                try
                {
                    string debugFn = path + "QuaneVoDebug.xml";
                    if (File.Exists(debugFn))
                    {
                        DataSet debugDs = new DataSet();
                        debugDs.ReadXml(debugFn);

                        DataRow debugDr = debugDs.Tables["quanevo"].Rows[0];
                        fileName = debugDr["quanevofn"].ToString();
                        fqn = path + fileName;

                        rawData.forceBreakoutDataSources = Convert.ToBoolean(debugDr["breakoutdatasources"]);
                    }
                }
                catch
                {
                }
            }

            // Names that climb out of the folder are refused. For example, a Config folder of
            // C:\app\Config\ with the name ..\web.config resolves to C:\app\web.config, which does
            // not start with the folder, so the method throws.
            if (!IsPathInsideFolder(path, fqn))
            {
                throw new Exception($"Invalid configuration file name: {fileName}");
            }

            baseFn = fileName;
            return fqn;
        }

        /// <summary>
        /// Both paths are made absolute before the case-insensitive prefix test. An empty folder
        /// means the current directory. Requiring a longer path excludes the folder itself.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string filePath)
        {
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." + Path.DirectorySeparatorChar : folder);
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.Length > fullFolder.Length && fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        public void FireOnConfigLoadEndEvent()
        {
            ServerEvents.Execute(ServerEventType.OnConfigLoadEnd, null);
        }

        /// <summary>
        /// Reads a column from the single general row. A missing column throws only for a Normal,
        /// non-admin setup when isFatal is set; in every other case it returns an empty string.
        /// </summary>
        private string GetItem(string name, bool isFatal)
        {
            if (setupDs.Tables["general"].Columns.Contains(name))
            {
                return setupDs.Tables["general"].Rows[0][name].ToString();
            }

            if ((rawData.setupType == SetupType.Normal && !isAdmin) && isFatal)
            {
                throw new Exception("Setup parameter [" + name + "] not found");
            }

            return "";
        }

        public bool IsNeedReload
        {
            get
            {
                return rawData.isNeedReload;
            }

            set
            {
                rawData.isNeedReload = value;
            }
        }
        
        public string UrlScheme
        {
            get { return rawData.urlScheme; }
            set { rawData.urlScheme = value; }
        }


        /// <summary>
        /// Maps the report path against the app path. The last flag is the inverse of isAdmin, the
        /// same as in the ReportPath setter and SetConfigTempPaths.
        /// </summary>
        public void SetReportPath(string reportPath)
        {
            rawData.reportPath = PathInfo.MapPath(rawData.appPath, reportPath, !isAdmin);
        }
        public string ReportPath
        {
            get
            {
                return rawData.reportPath;
            }
            set
            {
                rawData.reportPath = PathInfo.MapPath(rawData.appPath, value, !isAdmin);
            }
        }

        public string ThemePath
        {
            get {
                return rawData.themePath;
            }
        }

        public PathKindType ReportPathKind
        {
            get
            {
                return PathInfo.GetPathKind(ReportPath);
            }
        }

        /// <summary>
        /// Manage temporary file paths for QuaneVo.xml and the reports app data.
        /// </summary>
        private void SetConfigTempPaths(string overridePath = null)
        {
            // Precedence: an explicit override, then General.TempPath from the loaded config, then
            // the Temp folder set in the constructor. Export always follows the temp path, and so
            // does the web temp path, set just below.
            if (!string.IsNullOrEmpty(overridePath))
            {
                rawData.tempPath = overridePath;
                rawData.exportPath = rawData.tempPath;
            }
            else if (setupDs != null && !string.IsNullOrEmpty(General.TempPath))
            {
                rawData.tempPath = PathInfo.MapPath(General.TempPath, !isAdmin);
                rawData.exportPath = rawData.tempPath;
            }

            rawData.webAppTempPath = rawData.tempPath;
        }

        /// <summary>
        /// Needs setupDs, because ConfigOptions stays null until setupDs exists. With no parent
        /// named, parentConfig keeps its previous value.
        /// </summary>
        private void SetParentConfig()
        {
            if (ConfigOptions != null && string.IsNullOrEmpty(ConfigOptions.Parent) == false)
            {
                parentConfig = StaticConfig.GetConfig(ConfigOptions.Parent, RawData.appPath);
            }
        }

        public string TempPath
        {
            get
            {
                return rawData.tempPath;
            }
            // Mapped through PathInfo, unlike SetTempPath, which stores the path exactly as given.
            set
            {
                rawData.tempPath = PathInfo.MapPath(value, true);
            }
        }

        public void SetTempPath(string path)
        {
            rawData.tempPath = path;
        }

        public string WebAppTempPath
        {
            get
            {
                return rawData.webAppTempPath;
            }
            set
            {
                rawData.webAppTempPath = value;
            }
        }

        public string BinPath
        {
            get
            {
                return rawData.binPath;
            }

            set
            {
                rawData.binPath = value;
            }
        }

        public string MapCachePath
        {
            get
            {
                return rawData.mapCachePath;
            }

            set
            {
                rawData.mapCachePath = value;
            }
        }

        public string ConfigPath
        {
            get
            {
                return rawData.configPath;
            }
        }

        public string MonitoringDbPath
        {
            get
            {
                return rawData.monitoringDbPath;
            }

            set
            {
                rawData.monitoringDbPath = value;
            }
        }

        public string MonitoringDbName
        {
            get
            {
                return rawData.monitoringDbName;
            }

            set
            {
                rawData.monitoringDbName = value;
            }
        }

        public string TempUrlPath
        {
            get
            {
                return rawData.tempUrlPath;
            }

            set
            {
                rawData.tempUrlPath = PathInfo.MapPath(value, true);
            }
        }
        
        public string TempUrl
        {
            get
            {
                return rawData.tempUrl;
            }
            set
            {
                rawData.tempUrl = value;
            }
        }
        
        public string DebugPath
        {
            get
            {
                return rawData.debugPath;
            }
        }
        
        public string ExportPath
        {
            get
            {
                return rawData.exportPath;
            }

            set
            {
                rawData.exportPath = PathInfo.MapPath(value, true);
            }
        }

        /// <summary>
        /// Reads the flag stored on sessionData, which LoadConfig sets from the IsAdmin setting.
        /// This is separate from the private isAdmin field.
        /// </summary>
        public bool IsAdmin { get { return sessionData.IsAdmin; } }

        /// <summary>
        /// Keeps only the first error. When a nested call such as ReadXmlToDataSet records an error
        /// and a caller's catch records the same or a later one, the root cause stays.
        /// </summary>
        public Exception Exception
        {
            get
            {
                return exception;
            }

            set
            {
                if (exception == null)
                {
                    exception = value; // only keep the first exception
                }
            }
        }

        public bool ForceBreakoutDataSources
        {
            get
            {
                return rawData.forceBreakoutDataSources;
            }
        }

        /// <summary>
        /// Built from the config table on first access. It stays null while setupDs is null, and
        /// ClearData resets it.
        /// </summary>
        public ConfigOptions ConfigOptions
        {
            get
            {
                if (configOptions == null && setupDs != null)
                {
                    configOptions = new ConfigOptions(pageInfo, setupDs.Tables["config"]);
                }

                return configOptions;
            }
        }

        public General General
        {
            get
            {
                if (general != null) return general;
                else return LoadGeneral();
            }
        }

        /// <summary>
        /// Builds General from the general table once. The current setupType is passed along, and
        /// after ClearData the next call builds it again.
        /// </summary>
        internal General LoadGeneral()
        {
            if (general == null)
            {
                general = new General(pageInfo, setupDs.Tables["general"], rawData.setupType);
            }

            return general;
        }

        public DataSourceCollection DataSources
        {
            get
            {
                if (dataSources == null) LoadDataSources();
                return dataSources;
            }
        }

        /// <summary>
        /// Unlike the DataSources getter, this always rebuilds from setupDs, replacing any
        /// collection already built. The other Load methods below behave the same way, apart from
        /// LoadGeneral.
        /// </summary>
        internal void LoadDataSources(bool isStatic = false)
        {
            dataSources = new DataSourceCollection(pageInfo, setupDs.Tables["datasource"], isStatic);
        }

        public EtlJobObjectCollection EtlObjects
        {
            get
            {
                if (etlObjects == null)
                {
                    etlObjects = new EtlJobObjectCollection(pageInfo, setupDs.Tables["etl"]);
                }

                return etlObjects;
            }
        }

        public ParameterCollection Parameters
        {
            get
            {
                if (parameters == null) LoadParameters();
                return parameters;
            }
        }

        /// <summary>
        /// The flag is set around the constructor so that a nested LoadParameters call throws
        /// instead of recursing.
        /// </summary>
        internal void LoadParameters(bool isStatic = false)
        {
            if (isLoadingParameters)
            {
                throw new Exception("LoadParameters called recursively");
            }

            isLoadingParameters = true;
            parameters = new ParameterCollection(pageInfo, setupDs.Tables["parameter"], isStatic);
            isLoadingParameters = false;
        }

        public RoleCollection Roles
        {
            get
            {
                if (roles != null) return roles;
                return LoadRoles();
            }
        }

        internal RoleCollection LoadRoles(bool isStatic = false)
        {
            roles = new RoleCollection(pageInfo, setupDs.Tables["role"], isStatic);
            return roles;
        }

        /// <summary>
        /// Goes through the Entities getter, so the collection is built from setupDs first if it is
        /// not loaded yet.
        /// </summary>
        public void AddEntityToCollection(Entity entity)
        {
            Entities.AddSafely(entity);
        }

        public HideCollection Hides
        {
            get
            {
                if (hides == null)
                {
                    hides = new HideCollection(pageInfo, setupDs.Tables["hide"]);
                }

                return hides;
            }
        }

        public EntityCollection Entities
        {
            get
            {
                if (entities != null) return entities;
                return LoadEntities();
            }
        }

        /// <summary>
        /// The Hides collection is built before the entities because it is passed to them. A loaded
        /// report is told to reload its entities, and formulas are then switched from database
        /// names to alias names.
        /// </summary>
        internal EntityCollection LoadEntities(bool isStatic = false)
        {
            using (new PerfLog("SetupData.Entities", pageInfo, PerfLog.Level.Info))
            {
                entities = new EntityCollection(pageInfo, setupDs.Tables["entity"], Hides, isStatic);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Creating EntityCollection: {entities.EntityCount} entities");
                }

                if (pageInfo.Report != null) pageInfo.Report.ReloadEntities();
                entities.ConvertFormulaDbToAliasNames();

                return entities;
            }
        }

        public JoinCollection Joins
        {
            get
            {
                if (joins != null) return joins;
                return LoadJoins();
            }
        }

        internal JoinCollection LoadJoins(bool isStatic = false)
        {
            joins = new JoinCollection(pageInfo, setupDs.Tables["join"], isStatic);
            return joins;
        }

        public CategoryCollection Categories
        {
            get
            {
                if (categories != null) return categories;
                return LoadCategories();
            }
        }

        internal CategoryCollection LoadCategories(bool isStatic = false)
        {
            categories = new CategoryCollection(pageInfo, setupDs.Tables["category"], isStatic);
            return categories;
        }

        public UdfFunctionCollection Functions
        {
            get
            {
                if (functions != null) return functions;
                return LoadFunctions();
            }
        }

        /// <summary>
        /// After building from the function table, the built-in formula and date functions may be
        /// added to it, as the two Resolve methods decide.
        /// </summary>
        internal UdfFunctionCollection LoadFunctions(bool isStatic = false)
        {
            functions = new UdfFunctionCollection(pageInfo, setupDs.Tables["function"], isStatic);
            ResolveFormulaFunctionList();
            ResolveFilterFunctionList();
            return functions;
        }

        public ServerEventCollection ServerEvents 
        { 
            get
            {
                if (serverEvents != null) return serverEvents;
                return LoadServerEvents();
            }

            internal set
            {
                serverEvents = value;
            }
        }

        internal ServerEventCollection LoadServerEvents(bool isStatic = false)
        {
            serverEvents = new ServerEventCollection(pageInfo, setupDs.Tables["serverevent"], isStatic);
            return serverEvents;
        }

        public ActionEventCollection ActionEvents
        {
            get
            {
                if (actionEvents != null) return actionEvents;
                return LoadActionEvents();
            }
        }

        internal ActionEventCollection LoadActionEvents(bool isStatic = false)
        {
            actionEvents = new ActionEventCollection(pageInfo, setupDs.Tables["actionevent"], isStatic);
            return actionEvents;
        }

        public CustomOptionCollection CustomOptions
        {
            get
            {
                if (customOptions != null) return customOptions;
                return LoadCustomOptions();
            }
        }

        internal CustomOptionCollection LoadCustomOptions(bool isStatic = false)
        {
            customOptions = new CustomOptionCollection(pageInfo, setupDs.Tables["customoption"]);
            return customOptions;
        }

        public FieldPanelItemCollection FieldPanelItems
        {
            get
            {
                if (fieldPanelItems == null)
                {
                    fieldPanelItems = new FieldPanelItemCollection(setupDs.Tables["fieldpanelitems"]);
                }

                return fieldPanelItems;
            }
        }

        public SetupData ParentConfig
        {
            get
            {
                return parentConfig;
            }
        }

        public bool IsClientDebugging
        {
            get
            {
                return rawData.isClientDebugging;
            }

            set
            {
                rawData.isClientDebugging = value;
            }
        }

        /// <summary>
        /// True only when scheduling and remote execution are both on and client debugging is off.
        /// </summary>
        public bool IsExecuteRemotelyActive
        {
            get
            {
                return General.IsEnableScheduling && (General.IsExecuteRemotely && !IsClientDebugging);
            }
        }


        /// <summary>
        /// Reading either value builds the Parameters collection if it is not loaded yet.
        /// </summary>
        public string UserId => Parameters.GetValue("userId");
        public string CompanyId => Parameters.GetValue("companyId");

        /// <summary>
        /// Returns null instead of building Parameters when they are not loaded yet.
        /// </summary>
        public string TryGetUserId()
        {
            if (parameters == null)
                return null;
            return UserId;
        }

        public string TryGetCompanyId()
        {
            if (parameters == null)
                return null;
            return CompanyId;
        }
        
        /// <summary>
        /// Needs both a company and a user parameter. Beyond that, scheduling and the execution
        /// cache must be on and client debugging off. General is read first, so the general field
        /// is loaded before it is used directly.
        /// </summary>
        public bool IsUseCacheReportingActive
        {
            get
            {
                if (string.IsNullOrEmpty(CompanyId) || string.IsNullOrEmpty(UserId))
                {
                    return false;
                }
                else
                {
                    return General.IsEnableScheduling && general.UseExecutionCache && IsClientDebugging == false;
                }
            }
        }

        public string DebugXmlData
        {
            get
            {
                return debugXmlData;
            }
            set
            {
                debugXmlData = value;
            }
        }

        public string DebugTicketIdOrUrl {
            get {
                return rawData.debugTicketIdOrUrl;
            }

            set {
                rawData.debugTicketIdOrUrl = value;
            }
        }

        public string DebugContactEmail {
            get {
                return rawData.debugContactEmail;
            }

            set {
                rawData.debugContactEmail = value;
            }
        }

        public string DebugReportName
        {
            get
            {
                return rawData.debugReportName;
            }

            set
            {
                rawData.debugReportName = value;
            }
        }

        public string DebugReportUdfData
        {
            get
            {
                return rawData.debugReportUdfData;
            }

            set
            {
                rawData.debugReportUdfData = value;
            }
        }

        public string ActiveReportId
        {
            get
            {
                return rawData.activeReportId;
            }

            set
            {
                rawData.activeReportId = value;
            }
        }

        public string ActiveReportType
        {
            get
            {
                return rawData.activeReportType;
            }

            set
            {
                rawData.activeReportType = value;
            }
        }

        public string ActiveReportExportType
        {
            get
            {
                return rawData.activeReportExportType;
            }

            set
            {
                rawData.activeReportExportType = value;
            }
        }

        /// <summary>
        /// Choosing an ETL edit or new-design action also switches the designer mode to ETL. Other
        /// actions leave the mode unchanged.
        /// </summary>
        public wrApiAction ApiAction
        {
            get
            {
                return rawData.apiAction;
            }

            set
            {
                rawData.apiAction = value;

                if (value == wrApiAction.EditEtlDesign || value == wrApiAction.NewEtlDesign)
                {
                    rawData.reportDesignerMode = wrReportDesignerMode.Etl;
                }
            }
        }

        public wrReportDesignerMode ReportDesignerMode
        {
            get
            {
                return rawData.reportDesignerMode;
            }
            set
            {
                rawData.reportDesignerMode = value;
            }
        }

        public int EtlDataSourceId
        {
            get
            {
                return rawData.etlDataSourceId;
            }
            set
            {
                rawData.etlDataSourceId = value;
            }
        }

        /// <summary>
        /// Returns null outside ETL mode or while the target data source id is still -1. Otherwise
        /// it opens a DbConnect from that data source's type, connection string and delimiter.
        /// </summary>
        public DbConnect GetEtlTargetDbConnect()
        {
            if (ReportDesignerMode != wrReportDesignerMode.Etl || rawData.etlDataSourceId == -1)
            {
                return null;
            }

            DataSource dataSource = DataSources.GetItem(rawData.etlDataSourceId);

            return DbConnect.CreateObject(pageInfo, dataSource.DbType, dataSource.DataConnStr, dataSource.OdbcDelim);
        }

        /// <summary>
        /// Creates the options object on first read and stores it in rawData, so callers always get
        /// the same object.
        /// </summary>
        public wrApiReportOptions ApiReportOptions
        {
            get
            {
                if (rawData.apiReportOptions == null)
                {
                    rawData.apiReportOptions = new wrApiReportOptions();
                }

                return rawData.apiReportOptions;
            }

            set
            {
                rawData.apiReportOptions = value;
            }
        }

        public string DefaultFolderName
        {
            get
            {
                return rawData.defaultFolderName;
            }

            set
            {
                rawData.defaultFolderName = value;
            }
        }

        public string DefaultReportName
        {
            get
            {
                return rawData.defaultReportName;
            }

            set
            {
                rawData.defaultReportName = value;
            }
        }

        public bool? SuppressFiltersInterface
        {
            get { return rawData.suppressFiltersInterface; }
            set { rawData.suppressFiltersInterface = value; }
        }

        public bool? SuppressSortsInterface
        {
            get { return rawData.suppressSortsInterface; }
            set { rawData.suppressSortsInterface = value; }
        }

        /// <summary>
        /// Tabs always show for the Home action, whatever the stored flag says.
        /// </summary>
        public bool ShowTabs
        {
            get
            {
                return rawData.showTabs || ApiAction == wrApiAction.Home;
            }

            set
            {
                rawData.showTabs = value;
            }
        }

        public bool ShowErrorDetail
        {
            get
            {
                return rawData.showErrorDetail;
            }

            set
            {
                rawData.showErrorDetail = value;
            }
        }

        public string Page
        {
            get
            {
                return rawData.page;
            }

            set
            {
                // A blank page name becomes "LanvalinHome", the same default SetupRawData starts
                // with.
                rawData.page = string.IsNullOrWhiteSpace(value) ? "LanvalinHome" : value;
            }
        }


        public string WebAppBaseUrl
        {
            get
            {
                return SetupRawData.webAppBaseUrl;
            }

            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    SetupRawData.webAppBaseUrl = value + (value.EndsWith("/") ? "" : "/");
                }
            }
        }

        
        /// <summary>
        /// Only Normal, non-admin setups check their entities against the data sources.
        /// </summary>
        private void Validate()
        {
            if ((rawData.setupType == SetupType.Normal) && !isAdmin)
            {
                ValidateDataSources();
            }
        }

        private void ValidateDataSources()
        {
            Entities.ValidateDataSources(DataSources);
        }

        public SetupRawData RawData
        {
            get
            {
                return rawData;
            }
        }

        /// <summary>
        /// The getter writes setupDs into rawData as text before returning it, so the returned
        /// object is enough to rebuild the config. The setter does the reverse and replaces setupDs
        /// with the deserialized tables.
        /// </summary>
        public SetupRawData RawDataSerialized
        {
            get
            {
                var serialize = new Serialize(pageInfo);
                rawData.serializedSetupDs = serialize.ToMemory(setupDs, false, false);
                return rawData;
            }

            set
            {
                rawData = value;
                var serialize = new Serialize(pageInfo);
                setupDs = serialize.FromMemory(rawData.serializedSetupDs, false, false);
            }
        }

        
        public string DerivedConfigFn
        {
            get { return derivedConfigFn; }
        }

        
        public SessionData SessionData
        {
            get { return sessionData; }
        }

        /// <summary>
        /// Checks that the config location can be written. In cloud storage it writes and then
        /// deletes a "-test" object. An existing local file is backed up to .backup and rewritten
        /// through a DataSet round trip; otherwise a throwaway file is created and deleted. Any
        /// error is rethrown with a write-permission note added.
        /// </summary>
        public void SaveDataTest(string configFn) // ConfigPath
        {
            try
            {
                string setupFn = GetSetupFn(SetupPath.Config, ref configFn);

                if (GetCloudConfigStorageType(SetupPath.Config) != wrCloudServiceType.None)
                {
                    string config = ConfigCloudStorageObject.ExistFile(configFn) ? ConfigCloudStorageObject.GetValue(configFn, typeof(string)) as string : "text contents";
                    ConfigCloudStorageObject.SetValue(configFn + "-test", config);
                    ConfigCloudStorageObject.DeleteValue(configFn + "-test");
                }
                else if (File.Exists(setupFn))
                {
                    File.Copy(setupFn, setupFn + ".backup", true);
                    DataSet ds = new DataSet();
                    ds.ReadXml(setupFn);
                    ds.WriteXml(setupFn);
                }
                else
                {
                    File.WriteAllText(setupFn, "test contents");
                    File.Delete(setupFn);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + "\n\nPath requires write privalages");
            }
        }

        /// <summary>
        /// Saves to the Config folder, writing the plain XML and, as SaveDataProcess decides, the
        /// .enc copy.
        /// </summary>
        public void SaveData(string configFn, bool excludeApiData = false)
        {
            SaveDataProcess(SetupPath.Config, configFn, true, false, excludeApiData);
        }

        /// <summary>
        /// Saves an API file named by the id plus ApiExt, or the default config name when the id is
        /// null. A Temp save stores its file in cloud temp storage here only when SaveDataProcess
        /// did not already do so. When it did, both returned names end in the same .enc file name;
        /// when it did not, the second name is null and the names differ.
        /// </summary>
        public void SaveData(SetupPath setupPath, string apiId)
        {
            var apiFileInfo = SaveDataProcess(setupPath, apiId == null ? null : (apiId + ApiExt), false, false, false);

            if ((setupPath == SetupPath.Temp) && (apiId != null) && (Path.GetFileName(apiFileInfo.Item1) != Path.GetFileName(apiFileInfo.Item2)))
            {
                CloudStorageBase.StoreTempFile(pageInfo, apiFileInfo.Item1, CloudStoragePathType.None);
            }
            
        }
        
        /// <summary>
        /// Marks the instance as admin before saving, which makes SaveDataProcess also write the
        /// .enc copy even when debugging is on.
        /// </summary>
        public void SaveAdminData()
        {
            isAdmin = true;
            SaveDataProcess(SetupPath.Config, sessionData.ConfigFn, true, false, false);
        }

        public void DeleteApiFile()
        {
            DeleteApiFile(DerivedConfigFn);
            DeleteApiFile(DerivedConfigFn + ".enc");
        }

        /// <summary>
        /// The cloud copy is deleted only when the local file exists.
        /// </summary>
        public void DeleteApiFile(string fn)
        {
            if (File.Exists(fn))
            {
                File.Delete(fn);
                CloudStorageBase.DeleteTempFile(pageInfo, fn);
            }
        }
        
        public DataSet ReturnDataSet()
        {
            return SaveToDataSet(false);
        }

        /// <summary>
        /// Turns the config into its debug form and returns a snapshot of it. Data sources,
        /// entities, joins and General are then dropped, so their next access rebuilds them from
        /// setupDs, which this method does not change.
        /// </summary>
        public DataSet ReturnDebugDataSet(Report report)
        {
            CompileDebugData(report);
            DataSet ds = ReturnDataSet();
            dataSources = null;
            entities = null;
            joins = null;
            general = null;
            return ds;
        }

        /// <summary>
        /// Writes the debug form of the config to the Debug folder as the report's base name plus
        /// _config.xml. The snapshot taken first is put back afterwards, and ClearData makes the
        /// collections rebuild from it. ForceSaveValues is set on General before the snapshot is
        /// taken.
        /// </summary>
        public void SaveDebugData(Report report)
        {
            General.ForceSaveValues = true;

            DataSet origDs = SaveToDataSet(false);
            CompileDebugData(report);
            SaveDataProcess(SetupPath.Debug, report.BaseName + "_config.xml", true);
            ClearData();

            setupDs = origDs;
        }

        /// <summary>
        /// Rewrites the config so that it reads report data from one local XML file. A single file
        /// data source with id 0 replaces every data source. Each report entity, taken from the
        /// config's own copy when one exists, is pointed at that source with its SQL, parameters,
        /// tenants and transforms cleared. The joins are copied the same way, and credentials and
        /// scheduling are cleared from General.
        /// </summary>
        private void CompileDebugData(Report report)
        {
            DataSources.Clear();
            DataSources.Add(
                new DataSource()
                {
                    Id = 0,
                    Name = "debug",
                    DbType = "file",
                    DataConnStr = "File=c:\\Lanvalin\\DebugData\\" + report.BaseName + "_data.xml;Type=xml;"
                }
            );

            List<Entity> newEntities = new List<Entity>();
            foreach (Entity entity in report.Entities)
            {
                Entity localEntity = Entities.GetEntity(entity.Name, false, true);
                Entity newEntity = localEntity != null ? localEntity.Clone() : entity.Clone();
                if (newEntity.IsClonedEntity) // for debug data it doesn't make any sense to follow the cloned entity
                {
                    // The cloned entity is replaced by a copy of its source entity that keeps the
                    // clone's id and name, so that reports still find it under the same name.
                    Entity origEntityOrg = Entities.GetById(newEntity.ClonedFrom);
                    Entity origEntity = origEntityOrg.Clone();
                    origEntity.Id = newEntity.Id;
                    origEntity.Name = newEntity.Name;
                    newEntity = origEntity;
                }
                newEntity.DataSourceId = 0;
                newEntity.ObjectType = "xmltable";
                newEntity.SqlStmt = "";
                newEntity.Parameters.Clear();
                newEntity.Tenants.Clear();
                newEntity.ClearTransform();
                // Each entity's table in the debug data file is named after the entity id.
                newEntity.DbName = newEntity.Id;
                newEntities.Add(newEntity);

                newEntity.Affinity = ObjectAffinity.Global; // for debug data we use only global affinity
            }

            Entities.Clear();
            foreach (Entity newEntity in newEntities)
            {
                Entities.Add(newEntity, true);
            }

            List<Join> newJoins = new List<Join>();
            foreach (Join join in report.Joins)
            {
                Join localJoin = Joins.GetItem(join.EntityFromName, join.EntityToName, true, false);
                newJoins.Add(localJoin != null ? localJoin.Clone() : join.Clone());
            }
            Joins.Clear();
            foreach (Join newJoin in newJoins)
            {
                Joins.Add(newJoin);
            }

            General.UserId = "";
            general.Password = "";
            general.ExternalInterface = "";
            general.AllowHomeDirect = true;
            general.LanguageFile = "en-us";
            general.TempPath = @"c:\Lanvalin\TempFiles";
            general.ReportPathInternal = @"c:\Lanvalin\Reports";
            general.IsDebugging = false;
            general.IsShowJoinFields = true;
            general.IsEnableScheduling = false;
            general.IsShowScheduleReports = false;
            general.IsShowScheduleReportsEmail = false;
            general.IsShowScheduleReportsManager = false;

            // Clearing the parent means the debug config loads on its own.
            ConfigOptions.Parent = null;

            // Active roles that set their own report path are pointed at the debug report folder,
            // so they do not look outside it.
            foreach (Role role in Roles)
            {
                if (role.IsActive && String.IsNullOrEmpty(role.General.ReportPath) == false)
                {
                    role.General.ReportPath = general.ReportPath;
                }
            }
        }

        /// <summary>
        /// Builds a DataSet from the objects and writes it. With cloud storage for the Config
        /// folder, both the plain and encrypted forms are stored under the base name and nothing is
        /// written to disk. Otherwise the plain XML is written when asked or when debugging, and an
        /// .enc copy is added unless forceNoEnc is set. It returns the last local path written and
        /// any name sent to cloud temp storage.
        /// </summary>
        internal ValueTuple<string, string> SaveDataProcess(SetupPath setupPath, string baseFn, bool writeXml, bool forceNoEnc = false, bool excludeApiData = false)
        {
            DataSet ds = SaveToDataSet(false, false, excludeApiData);

            string setupFn = GetSetupFn(setupPath, ref baseFn);

            if ((setupPath == SetupPath.Config) && (GetCloudConfigStorageType(setupPath) != wrCloudServiceType.None))
            {
                ConfigCloudStorageObject.SetValue(baseFn, ds.GetXml());

                var serialize = new Serialize(pageInfo);
                string encryptedConfig = serialize.ToMemory(ds, true, false);
                ConfigCloudStorageObject.SetValue(baseFn + ".enc", encryptedConfig);

                return new ValueTuple<string, string>(setupFn, null);
            }

            // The write goes to a unique name such as site.xml plus a dot and a GUID. That file is
            // copied over the real one only when the write succeeded and the file is not empty;
            // otherwise the method throws a user message.
            if (writeXml || General.IsDebugging)
            {
                // Save to a uniquely named file first, so that a failed write cannot leave a corrupted config file behind.
                // Then copy it over the config file.

                String tempFilePath = setupFn + "." + Guid.NewGuid().ToString();
                Boolean errorOccurred = false;

                try
                {
                    ds.WriteXml(tempFilePath);
                }
                catch (Exception ex)
                {
                    errorOccurred = true;
                    Logger.Instance("Lanvalin Logger").Error("Error encountered while attempting to write config data!", ex);
                }
                finally
                {
                    long tempFileLength = new FileInfo(tempFilePath).Length;
                    if (errorOccurred || tempFileLength == 0)
                    {
                        if (tempFileLength == 0 && !errorOccurred)
                        {
                            // No exception was thrown, but the file is empty.
                            Logger.Instance("Lanvalin Logger").Error("Unknown error encountered while saving config data.  No exception was thrown, but the file is 0 bytes!");
                        }

                        throw new WrUserMessage("Error encountered while writing config data!  Please try again!");
                    }
                    else
                    {
                        File.Copy(tempFilePath, setupFn, true);
                        File.Delete(tempFilePath);
                    }
                }
            }

            string sourceFn = null;

            // The encrypted copy is written for admins always and for others only when debugging
            // is off. A Temp save with a cloud temp service also stores it there under the base
            // name.
            if (!forceNoEnc)
            {
                if (isAdmin || !General.IsDebugging)
                {
                    var serialize = new Serialize(pageInfo);
                    string encryptedConfig = serialize.ToMemory(ds, true, false);
                    // setupFn is reassigned, so the returned path names the .enc file that was
                    // just written.
                    File.WriteAllText(setupFn = setupFn + ".enc", encryptedConfig);

                    if ((setupPath == SetupPath.Temp) && !string.IsNullOrEmpty(pageInfo.SetupData.General.TempCloudService))
                    {
                        sourceFn = baseFn + ".enc";
                        CloudStorageBase.StoreTempFile(pageInfo, sourceFn, CloudStoragePathType.TempPath);
                    }
                }
            }

            return new ValueTuple<string, string>(setupFn, sourceFn);
        }

        /// <summary>
        /// Replaces the raw tables with a snapshot of the current objects. The cached collections
        /// stay as they are, so they and the new tables describe the same data.
        /// </summary>
        public void RecreateRawDataSet()
        {
            setupDs = SaveToDataSet(false);
        }

        /// <summary>
        /// Drops every cached collection so each getter rebuilds from the current setupDs. It must
        /// follow every replacement of setupDs that happens after collections were built.
        /// </summary>
        private void ClearData()
        {
            general = null;
            dataSources = null;
            etlObjects = null;
            parameters = null;
            roles = null;
            entities = null;
            joins = null;
            categories = null;
            functions = null;
            serverEvents = null;
            actionEvents = null;
            configOptions = null;
            hides = null;
            customOptions = null;

        }

        private void RemoveApiData(DataSet ds)
        {
            if (ds.Tables.Contains("api"))
            {
                ds.Tables.Remove("api");
            }
        }
        /// <summary>
        /// For example, a CssTheme of Dark gives ApplicationThemes/Dark.
        /// </summary>
        public void SetThemeFolder()
        {
            string defaultLogo = General.CssTheme;
            themeFolder = "ApplicationThemes/" + defaultLogo;
        }

        public bool DataSetSaveTest()
        {
            // Ensures all non-null column values in Admin.aspx's SaveDataSet only throws an exception because of bad General settings

            string[] bypassList = {
                "reporttemplatepath",
                "reporttreeshortcut",
                "defaultoutputtype",
                "gridcolors",
                "visualizationshowkeyword",
                "cacheconfig",
                "showdashboarddatafieldssearch",
                "showexpressviewdatafieldssearch",
                "dashboardpromptkeywordbydefault",
                "showstandardreports",
                "loadassemblyinexternaldomain"
            };

            pageInfo.SetupData.General.ForceSaveValues = true;
            DataSet ds = SaveToDataSet(false);
            // DataTableCollection lookup falls back to a case-insensitive match, so "General"
            // finds the general table.
            DataTable dt = ds.Tables["General"];
            DataRow dr = dt.Rows[0];
            bool success = true;

            // Any DBNull column outside the bypass list is logged by name and marks the test
            // failed, but the loop goes on to check the rest.
            for (int column = 0; column < dt.Columns.Count; column++)
            {
                if (dr[column] == DBNull.Value)
                {
                    if (bypassList.FirstOrDefault((x) => x == dt.Columns[column].ColumnName) == null)
                    {
                        logger.Error("General Column Found to be NULL " + dt.Columns[column].ColumnName);
                        success = false;
                    }
                }
            }

            // Building a General from the saved table, in admin mode, makes bad values throw here
            // rather than later.
            new General(pageInfo, ds.Tables["General"], SetupType.Admin);

            return success;
        }

        /// <summary>
        /// Appends the rows of one table from source to destination, creating the table from the
        /// source's schema when the destination lacks it. A missing or empty source table changes
        /// nothing.
        /// </summary>
        private void CopyDataSetTable(string tableName, DataSet source, DataSet destination)
        {
            if (source.Tables.Contains(tableName) && source.Tables[tableName].Rows.Count > 0)
            {
                DataTable dtDest = null;

                if (destination.Tables.Contains(tableName))
                {
                    dtDest = destination.Tables[tableName];
                }
                else
                {
                    dtDest = source.Tables[tableName].Clone();
                    destination.Tables.Add(dtDest);
                }

                foreach (DataRow dr in source.Tables[tableName].Rows)
                {
                    dtDest.ImportRow(dr);
                }
            }
        }

        /// <summary>
        /// Starts from the embedded schema, so every table exists empty, and has each part write
        /// its rows. Each collection is written through its getter, which builds it from setupDs if
        /// it is not loaded yet. The api and calculated tables are then either filled with one row
        /// or removed from the result.
        /// </summary>
        private DataSet SaveToDataSet(bool includeApiData = false, bool includeCalculatedData = false, bool excludeApiData = false)
        {
            bool forceSaveAllData = true;

               using var __ = new PerfLog("SetupData.SaveToDataSet", pageInfo, PerfLog.Level.Info);

            DataSet ds = GetQuaneVoSchema();   // create new DataSet with schema

            ConfigOptions.SaveData(ds);

            // Shares the static lock with Identity, so General is written by one SetupData at a
            // time across the process.
            lock (lockObject)
            {
                General.SaveData(ds);
            }

            if (((dataSources != null) || forceSaveAllData))
            {
                DataSources.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("datasource", setupDs, ds);
            }

            if (((etlObjects != null) || forceSaveAllData))
            {
                EtlObjects.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("etl", setupDs, ds);
            }

            if (((parameters != null) || forceSaveAllData))
            {
                Parameters.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("parameter", setupDs, ds);
            }

            if (((roles != null) || forceSaveAllData))
            {
                Roles.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("role", setupDs, ds);
            }

            if (((entities != null) || forceSaveAllData))
            {
                Entities.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("entity", setupDs, ds);
            }

            if (hides != null || forceSaveAllData)
            {
                Hides.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("hide", setupDs, ds);
            }

            if (((joins != null) || forceSaveAllData))
            {
                Joins.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("join", setupDs, ds);
            }

            if (((categories != null) || forceSaveAllData))
            {
                Categories.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("category", setupDs, ds);
            }

            if (((functions != null) || forceSaveAllData))
            {
                Functions.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("function", setupDs, ds);
            }

            if (((serverEvents != null) || forceSaveAllData))
            {
                ServerEvents.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("serverevent", setupDs, ds);
            }

            if (((actionEvents != null) || forceSaveAllData))
            {
                ActionEvents.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("actionevent", setupDs, ds);
            }

            if (((customOptions != null) || forceSaveAllData))
            {
                CustomOptions.SaveData(ds);
            }
            else
            {
                CopyDataSetTable("customoption", setupDs, ds);
            }

            // An api row is written for Api setups unless excludeApiData is set, and for any setup
            // when includeApiData is set. Otherwise the table is removed so the saved config
            // carries no API settings.
            if ((((rawData.setupType == SetupType.Api) && !excludeApiData) || includeApiData))
            {
                // When API data is forced in, the api row still in setupDs is read again first, so
                // the saved action reflects the API file.
                if (includeApiData) LoadApiSettings(); // to pick up ApiAction to save

                DataTable dt = ds.Tables["api"];
                DataRow dr = dt.NewRow();
                dr["version"] = Common.Utilities.GetVersionString();
                dr["reportid"] = ActiveReportId;
                dr["reporttype"] = ActiveReportType;
                dr["reportexporttype"] = ActiveReportExportType;
                dr["apiaction"] = Convert.ToInt32(ApiAction);
                dr["defaultfoldername"] = DefaultFolderName;
                dr["defaultreportname"] = DefaultReportName;
                dr["showtabs"] = ShowTabs;
                dr["showerrordetail"] = ShowErrorDetail;
                dr["page"] = Page;
                dr["webappbaseurl"] = WebAppBaseUrl;
                dr["entityname"] = ApiReportOptions.EntityName;
                dr["sqlstmt"] = ApiReportOptions.SqlStmt;
                dr["keys"] = ApiReportOptions.Keys;
                // Joins are stored as JSON only when options carry them; otherwise the column is
                // left empty.
                if (ApiReportOptions.Joins != null)
                dr["joins"] = ApiReportOptions.Joins.SaveToJson();
                dr["datasourceid"] = ApiReportOptions.DataSourceId;
                dr["suppressfiltersinterface"] = SuppressFiltersInterface;
                dr["suppresssortsinterface"] = SuppressSortsInterface;
                dr["reportdesignermode"] = ReportDesignerMode;
                dr["etldatasourceid"] = EtlDataSourceId;

                dt.Rows.Add(dr);
            }
            else
            {
                ds.Tables.Remove("api");
            }

            // The calculated row stores the configured temp path, which LoadCalculatedSettings
            // reads back as the web temp path.
            if (includeCalculatedData)
            {
                DataTable dt = ds.Tables["calculated"];
                DataRow dr = dt.NewRow();
                dr["webapptemppath"] = TempPath; // doesn't matter, tied to configured temppath
                dt.Rows.Add(dr);
            }
            else
            {
                ds.Tables.Remove("calculated");
            }

            return ds;
        }

        /// <summary>
        /// Returns only the children of the root element, without the root itself, for embedding in
        /// another document.
        /// </summary>
        public string GetInnerXml(bool includeCalculatedData = false)
        {
            DataSet ds = SaveToDataSet(false, includeCalculatedData, false);

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(ds.GetXml());
            return xmldoc.DocumentElement.InnerXml;
        }

        /// <summary>
        /// Returns the whole document, root element included.
        /// </summary>
        public string GetXml()
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(SaveToDataSet(false).GetXml());
            return xmldoc.InnerXml;
        }

        /// <summary>
        /// Reads the table layout from a schema embedded in the assembly, so the DataSet it returns
        /// holds every table, all empty.
        /// </summary>
        public static System.Data.DataSet GetQuaneVoSchema()
        {
            var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVo.Api.QuaneVoSchema.xml");

            var ds = new DataSet("quanevo");
            ds.ReadXmlSchema(stream);
            return ds;
        }

        private wrCloudServiceType GetCloudConfigStorageType(SetupPath setupPath)
        {
            return CloudStorageBase.GetCloudServiceType(GetCloudStorageConnStr(setupPath));
        }

        /// <summary>
        /// Only the Config folder can live in cloud storage. A connection string passed to the
        /// constructor comes first, then in a web app the configured config path; with neither, the
        /// result is null.
        /// </summary>
        private string GetCloudStorageConnStr(SetupPath setupPath)
        {
            if (setupPath != SetupPath.Config)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(rawData.configStorageConnStr))
            {
                return rawData.configStorageConnStr;
            }
            
            if (Common.Utilities.IsWebApp && !string.IsNullOrWhiteSpace(SystemConfiguration.ConfigPath))
            {
                return SystemConfiguration.ConfigPath; // ASP.NET WebApp
            } 

            return null;
        }

        /// <summary>
        /// Created on first use from the Config connection string and reused afterwards.
        /// </summary>
        private CloudStorageObject ConfigCloudStorageObject
        {
            get
            {
                if (cloudConfigObject == null)
                {
                    cloudConfigObject = CloudStorageObject.GetObject(pageInfo, GetCloudStorageConnStr(SetupPath.Config), "Config");
                }

                return cloudConfigObject;
            }
        }

        public bool IgnoreCrossSourceTenants => true;

        /// <summary>
        /// Writes only when debug logging is on. Interpolated messages are still built by the
        /// callers before the check.
        /// </summary>
        public void LogMsg(string msg)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(msg);
            }
        }

        /// <summary>
        /// GetSetupFn maps each value to its folder: the config path, the temp path or the debug
        /// path.
        /// </summary>
        public enum SetupPath
        {
            Config,
            Temp,
            Debug
        }

        /// <summary>
        /// ApiRedirect and Session are converted to Normal by the constructor and survive only in
        /// initSetupType.
        /// </summary>
        public enum SetupType
        {
            Normal,
            Admin,
            Api,
            ApiRedirect,
            Session
        }

        /// <summary>
        /// Instance fields hold the state carried between requests. webAppBaseUrl is static, so it
        /// belongs to the process, and serialization does not carry it with the instance.
        /// </summary>
        [Serializable]
        public class SetupRawData
        {
            /// <summary>
            /// Text form of setupDs, filled by the RawDataSerialized getter and read back by its
            /// setter.
            /// </summary>
            public string serializedSetupDs = null;

            public string configFn = "";

            public string configStorageConnStr = null;

            public string activeRoleId = "";

            public string activeReportName;

            public wrApiAction apiAction;

            public string activeReportId = "";

            public string activeReportType = "";

            public string activeReportExportType = "";

            public static string webAppBaseUrl;

            public wrApiReportOptions apiReportOptions;

            public string urlScheme;

            public string appPath;

            public string baseAppUrl;
            
            public string cultureName;

            public string tempPath;

            public string webAppTempPath;

            public string tempUrl;
            
            public string tempUrlPath;

            public string reportPath;

            public string themePath;

            public string configPath;

            public string dataPath;

            public string debugPath;

            public string exportPath;

            public string binPath;

            public string mapCachePath;

            public string monitoringDbPath;

            public string monitoringDbName;

            public bool isNeedReload;

            /// <summary>
            /// The type given to the constructor, before ApiRedirect and Session are converted to
            /// Normal.
            /// </summary>
            public SetupType initSetupType;

            /// <summary>
            /// The working type that the checks read. SetSetupTypeToApi can change it after
            /// construction.
            /// </summary>
            public SetupType setupType;

            public string defaultFolderName = "";

            public string defaultReportName = "";

            public bool showTabs = true;

            /// <summary>
            /// Starts on the home page. The Page setter falls back to the same name for blank
            /// values.
            /// </summary>
            public string page = nameof(wrEmbeddedPage.LanvalinHome);

            public bool showErrorDetail = true; 

            public bool forceBreakoutDataSources;

            public bool isClientDebugging;

            public string debugTicketIdOrUrl = "";
            public string debugContactEmail = "";
            public string debugReportName;

            public string debugReportUdfData;

            public bool? suppressSortsInterface;

            public bool? suppressFiltersInterface;

            public wrReportDesignerMode reportDesignerMode;

            /// <summary>
            /// -1 means no ETL target, and GetEtlTargetDbConnect returns null for it.
            /// </summary>
            public int etlDataSourceId = -1;
        }
    }
}
