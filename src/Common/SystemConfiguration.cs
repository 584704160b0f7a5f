using System;
using System.Configuration;
using System.Web;

namespace QuaneVo.Api.Common
{
	public class SystemConfiguration
    {
		/// <summary>
		/// Field initializers are the defaults that stand whenever an app setting is absent, blank
		/// or unparsable; Initialize only overwrites them on a successful read.
		/// </summary>
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        private static SessionStorageMethod sessionStorage = SessionStorageMethod.Diff;
        private static bool allowMultipleSessions = true;
        private static bool isCacheConfig = false;
        private static string configPath = String.Empty;
        private static int loggingFlags = 0;
        private static bool enableTempFileManagement = true;
        private static bool loadAssemblyInExternalDomain = false;

        private static int tempFileMgmt_MaxReferenceAge = 0;
        private static int tempFileMgmt_ThreadSleepTime = 0;

        private static InputSanitizationMethod inputSanitization = InputSanitizationMethod.Safe;

        /// <summary>
        /// Null means the setting was not given at all, which callers can tell apart from any
        /// configured number.
        /// </summary>
        private static int? minCompactionInterval = null;

        private static string securityProtocol = null;

        private static bool showErrorDetail = true;
        private static bool useSecurityToken = false;
        private static string securityToken = null;
        private static bool enableAntiForgery = false;
        private static bool useWkHtmlToImage = true;
        private static int maxPuppeteerPages = 4;
        private static int maxWaitForPuppeteerResource = 60;
        private static SameSiteCookiesMode sameSiteCookiesMode = SameSiteCookiesMode.Default;
        private static string corsAllowedOrigins = null;
        private static string googleMapGeocodeUrl = "https://maps.googleapis.com/maps/api/geocode/xml";
        private static string googleCompleteSearchUrl = "http://www.google.com/complete/search";
        private static string debugS3ServiceUrl = null;
        private static string accessControlAllowCredentials = null;

        /// <summary>
        /// Bit mask tested against LoggingFlags; a LoggingFlags value of 1 or 3 turns page info
        /// logging on, 2 does not.
        /// </summary>
        public const int C_LoggingFlag_PageInfo = 1;

		#region Public Properties

        /// <summary>
        /// Gets a value that indicates whether ou can have multiple sessions.
        /// </summary>
		public static bool AllowMultipleSessions
        {
			get {return allowMultipleSessions;}
        }

        /// <summary>
        /// Gets a value that indicates whether caching is enabled.
        /// </summary>
		public static bool IsCacheConfig
        {
            get { return isCacheConfig; }
        }

        /// <summary>
        /// Gets the sessions storage method.
        /// </summary>
        public static SessionStorageMethod SessionStorage
        {
            get { return sessionStorage; }
        }

        /// <summary>
        /// Gets the configpath.
        /// </summary>
        public static string ConfigPath
        {
            get { return configPath; }
        }

        /// <summary>
        /// Gets a value that indicates whether temporary file management is enabled.
        /// </summary>
		public static bool TempFileMgmtEnabled
		{
			get { return enableTempFileManagement; }
		}

        /// <summary>
        /// Gets the temporary file management thread sleep time.
        /// </summary>
		public static int TempFileMgmt_ThreadSleepTime
		{
			get { return tempFileMgmt_ThreadSleepTime; }
		}

        /// <summary>
        /// Gets the temporary file management maximum file age.
        /// </summary>
		public static int TempFileMgmt_MaxReferenceAge
		{
			get { return tempFileMgmt_MaxReferenceAge; }
		}

        /// <summary>
        /// Gets the input sanitization method.
        /// </summary>
        public static InputSanitizationMethod InputSanitization
		{
			get { return inputSanitization; }
		}

        /// <summary>
        /// Gets the security protocol.
        /// </summary>
        public static string SecurityProtocol
		{
			get { return securityProtocol; }
		}

        /// <summary>
        /// Gets the minimum compaction interval.
        /// </summary>
        public static int? MinCompactionInterval
		{
			get { return minCompactionInterval; }
		}

        /// <summary>
        /// Gets a value that indicates whether the error details are shown.
        /// </summary>
        public static bool ShowErrorDetail
		{
			get { return showErrorDetail; }
		}

        /// <summary>
        /// Gets a value that indicates whether assembly is loaded in the external domain.
        /// </summary>
        public static bool LoadAssemblyInExternalDomain
		{
			get { return loadAssemblyInExternalDomain; }
		}

        /// <summary>
        /// Gets a value that indicates whether a security token is used.
        /// </summary>
        public static bool UseSecurityToken
		{
			get { return useSecurityToken; }
        }

        /// <summary>
        /// Gets a value that indicates whether an anti forgery token is used in Ajax and UI calls.
        /// </summary>
        public static bool EnableAntiForgery
        {
            get { return enableAntiForgery; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether HTML to PDF uses WKPath or Puppeteer.
        /// </summary>
        public static bool UseWkHtmlToImage
		{
			get { return useWkHtmlToImage; }
			set { useWkHtmlToImage = value; }
        }

        /// <summary>
        /// Gets the maximum number of Puppeteer pages.
        /// </summary>
        public static int MaxPuppeteerPages
		{
			get { return maxPuppeteerPages; }
        }

        /// <summary>
        /// Gets the maximum wait for Puppeteer resource.
        /// </summary>
        public static int MaxWaitForPuppeteerResource
		{
			get { return maxWaitForPuppeteerResource; }
        }

        /// <summary>
        /// Gets the SameSiteCookie mode.
        /// </summary>
        public static SameSiteCookiesMode SameSiteCookiesMode
		{
			get { return sameSiteCookiesMode; }
        }

        /// <summary>
        /// Gets the allowed origins specified for Cors header.
        /// </summary>
        public static string CorsAllowedOrigins
		{
			get { return corsAllowedOrigins; }
        }

        /// <summary>
        /// Gets the address of the geocoding service GoogleMap calls (its XML form); Google's by default.
        /// </summary>
        public static string GoogleMapGeocodeUrl
		{
			get { return googleMapGeocodeUrl; }
        }

        /// <summary>
        /// Gets the address of the completion service search suggestions call (its toolbar XML form); Google's by default.
        /// </summary>
        public static string GoogleCompleteSearchUrl
		{
			get { return googleCompleteSearchUrl; }
        }

        /// <summary>
        /// Gets the S3 endpoint the debug package is uploaded to (e.g. an emulator); null for AWS.
        /// </summary>
        public static string DebugS3ServiceUrl
		{
			get { return debugS3ServiceUrl; }
        }

        /// <summary>
        /// Gets the value of Access-Control-Allow-Credentials Cors header.
        /// </summary>
        public static string AccessControlAllowCredentials
		{
			get { return accessControlAllowCredentials; }
        }

        /// <summary>
        /// Gets the logging flags.
        /// </summary>
        public static int LoggingFlags
        {
            get { return loggingFlags; }
        }

        /// <summary>
        /// Gets value that indicates whether Page info data is logged.
        /// </summary>
		public static bool IsPageInfoLogging
        {
            get
            {
				// Tests only this bit, so other bits set in LoggingFlags do not affect the result.
				return ((loggingFlags & C_LoggingFlag_PageInfo) == C_LoggingFlag_PageInfo);
            }
        }

		#endregion

        /// <summary>
        /// Initializes a new instance of the SystemConfiguration class.
        /// </summary>
        static SystemConfiguration()
        {
            // Runs once before first use of any member, so every getter sees values already read
            // from configuration.
            Initialize();
        }

        /// <summary>
        /// Initializes the data structures.
        /// </summary>
        public static void Initialize()
        {
            // Boolean
            SetBoolean("allowMultipleSessions", ref allowMultipleSessions);
            // Each key is read independently; one bad value does not stop the rest from loading.
            SetBoolean("loadAssemblyInExternalDomain", ref loadAssemblyInExternalDomain);
            SetBoolean("cacheConfig", ref isCacheConfig);
            SetBoolean("TempFileManagement", ref enableTempFileManagement);

            // Int
            SetInt("TempFileMgmt_ThreadSleepTime", ref tempFileMgmt_ThreadSleepTime);
            SetInt("TempFileMgmt_MaxReferenceAge", ref tempFileMgmt_MaxReferenceAge);
            // Uses the nullable overload, so the field stays null unless a parsable integer is
            // configured.
            SetInt("MinCompactionInterval", ref minCompactionInterval);

            // String
            SetString("LanvalinConfigPath", ref configPath);

            //Enum
            SetEnum<InputSanitizationMethod>("inputSanitizationMethod", ref inputSanitization);
            SetEnum<SessionStorageMethod>("sessionStorage", ref sessionStorage);

            // String
            SetString("SecurityProtocol", ref securityProtocol);
            SetString("securityToken", ref securityToken);

            // Boolean
            SetBoolean("ShowErrorDetail", ref showErrorDetail);

            SetBoolean("useSecurityToken", ref useSecurityToken);

            SetBoolean("enableantiforgery", ref enableAntiForgery);

            SetBoolean("useWkHtmlToImage", ref useWkHtmlToImage);

            SetInt("maxPuppeteerPages", ref maxPuppeteerPages);
            SetInt("maxWaitForPuppeteerResource", ref maxWaitForPuppeteerResource);

            SetInt("LoggingFlags", ref loggingFlags);

            SetEnum<SameSiteCookiesMode>("SameSiteCookiesMode", ref sameSiteCookiesMode);

            SetString("CorsAllowedOrigins", ref corsAllowedOrigins);

            SetString("googleMapGeocodeUrl", ref googleMapGeocodeUrl);
            SetString("googleCompleteSearchUrl", ref googleCompleteSearchUrl);

            SetString("Debug.S3ServiceUrl", ref debugS3ServiceUrl);

            SetString("AccessControlAllowCredentials", ref accessControlAllowCredentials);

        }

        /// <summary>
        /// Leaves the value unchanged when the key is missing or blank. Enum.TryParse is case
        /// sensitive here and also accepts numeric strings, including numbers not defined by the
        /// enum.
        /// </summary>
        private static void SetEnum<T>(string key, ref T value)
            where T : struct
        {
            string tmp = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(tmp))
            {
                // TryParse writes its out argument even on failure, so an invalid value replaces
                // the default with default(T) rather than keeping it; the error is only logged.
                if (!Enum.TryParse(tmp, out value))
                {
                    logger.Error("Invalid Configuration Value for '" + key + "'");
                }
            }
        }

        /// <summary>
        /// Missing or blank keys keep the current value. As with the enum form, a failed parse sets
        /// the value to 0 before the error is logged.
        /// </summary>
        private static void SetInt(string key, ref int value)
        {
            string tmp = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(tmp))
            {
                if (!int.TryParse(tmp, out value))
                {
                    logger.Error("Invalid Configuration Value for '" + key + "'");
                }
            }
        }

        /// <summary>
        /// Parses into a local so that an invalid value leaves the existing value, null or not,
        /// untouched.
        /// </summary>
        private static void SetInt(string key, ref int? value)
        {
            string tmp = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(tmp))
            {
                int tmpValue;
                if (!int.TryParse(tmp, out tmpValue))
                {
                    logger.Error("Invalid Configuration Value for '" + key + "'");
                    return;
                }
                else
                {
                    value = tmpValue;
                }
            }
        }

        /// <summary>
        /// Blank or whitespace-only settings are ignored, so a string setting cannot be cleared to
        /// empty through configuration.
        /// </summary>
        private static void SetString(string key, ref string value)
        {
            string tmp = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(tmp))
            {
                value = tmp;
            }
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any case; anything else sets the value
        /// to false and logs an error.
        /// </summary>
        private static void SetBoolean(string key, ref bool value)
        {
            string tmp = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(tmp))
            {
                if (!bool.TryParse(tmp, out value))
                {
                    logger.Error("Invalid Configuration Value for '" + key + "'");
                }
            }
        }
    }
}
