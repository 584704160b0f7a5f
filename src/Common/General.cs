namespace QuaneVo.Api.Common
{
	using NodaTime;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;
	using System.Linq;
	using System.Net;
	using System.Security.Cryptography;
	using System.Text;
	using QuaneVo.Api.CloudStorage;
	using QuaneVo.Api.Data;
	using QuaneVo.Api.Roles;
	using QuaneVo.Api.Theme;

	/// <summary>
	/// Class that access and manages General parameters.
	/// </summary>
	public class General
	{
		// ===== private data =====
		private DataTable dt;
		private SetupData.SetupType setupType;
		private bool filterDropdownObjectTenancy = true;
		private bool aliasAllEntities;
		private bool safeMode;
		private bool allowHomeDirect = true;
		private bool allowHtmlOutput = true;
		private bool allowExcelOutput = true;
		private bool allowPdfOutput = true;
		private bool allowRtfOutput = true;
		private bool allowCsvOutput = true;
		private wrExportType defaultOutputType = wrExportType.Pdf;
		private bool reportTreeShortcutRun = true;
		private bool writeBOMtoCsv = false;
		private bool isShowGrid;
		private bool isShowGroupFilters = true;
		private bool isShowTopN = true;
		private bool isShowJoinsWindow = true;
		private bool isShowAdvancedJoins = true;
		private bool isShowComplexJoins;
		private bool isShowCategoryAlias;
		private bool isShowEventsWindow;
		private bool isShowSQLWindow;
		private bool isShowReportParametersWindow = true;
		private bool isShowPdfTemplate = true;
		private bool isShowChartWizard = true;
		private bool isShowMapWizard;
		private bool isShowGoogleMapWizard;
		private bool webRequestKeepAlive = true;
		private Version webRequestProtocolVersion = HttpVersion.Version11;
		private bool isShowGaugeWizard = true;
		private bool isShowCrosstabReports;
		private bool isShowChainedReports;
		private bool isShowExpressReports;
		private bool isAllowExpressViewLiveEdit;
		private bool isShowDashboardReports = true;
		private bool isDashboardPromptAtExecution;
		private bool isDashboardShowUrlItemButton = true;
		private bool isVisualizationShowKeyword;
		private bool isSaveOnExecute = true;
		private bool isSaveOnFinish = true;
		private bool isEnableRightClickMenus = true;
		private bool isEnableReportsTreeDragAndDrop = true;
		private string mapTermsSignature;
		private bool isShowLinkReport = true;
		private bool isShowLinkReportFields = true;
		private bool isShowLinkReportFormula;
		private wrLinkedReportDisplay linkedReportDisplay;
		private bool isShowLinkAction;
		private bool isShowInsertImage = true;
		private bool isShowCrosstabWizard = true;
		private bool isShowExpressView = true;
		private bool isShowGroupHeadersFormulaButton;
		private bool isAllowReportCustomSqlObjects;
		private int windowHeight;
		private int windowWidth;
		private wrDateTimeTreatedAs dateTimeTreatedAs;
		private bool applyGeneralFormatDecimalPlaces = false;
		private bool isDebugging;
		private bool isPerformanceTesting;
		private DataFieldsDisplay expressViewDataFieldsDisplay = DataFieldsDisplay.AnyPath;
		private wrExpressViewJoinAlgorithm expressViewJoinAlgorithm = wrExpressViewJoinAlgorithm.Standard;
		private string expressViewDefaultFormatTheme = "Legacy";
		private bool allowEarlyPageBreak;
		private bool isDataMapping;
		private bool isEnableSpecialCartesianProcessing;
		private bool isIncludeNotFilterNullValues;
		private bool isShowDashboardNewVisualizationButton = true;
		private bool isShowIeDownloadButton;
		private wrDataFieldsSearchMode dataFieldsSearchMode = wrDataFieldsSearchMode.OnSubmit;
		private wrUserPreferenceStorage userPreferenceStorage;
		private bool userStartupReportOverwriteGettingStarted;
		private int userStartupReportMaxNum = 1;
		private bool allowDependantFilters;
		private wrUiManagedShowType isShowHtmlToolbar;
		private bool isUseSampleDataForDashboardVisualizationDesign = true;
		private bool isShowExpressReportsStylingToolbar = true;
		private bool isShowExpressReportsThemes = true;
		private bool isShowExpressReportsGrouping = true;
		private bool isShowExpressReportsFormulaButton = true;
		private bool isShowAdvancedReports = true;
		private bool isShowFilterDescription;
		private wrFilterExecutionWindow defaultFilterExecutionWindow = wrFilterExecutionWindow.NoValue;
		private bool? isChangeableFilterExecutionWindow;
		private bool ignoreInaccessibleReportFolders;
		private decimal? serverTimeZoneOffset;
		private string clientTimeZoneName;
		private bool useExternalTimeZoneConverter;
		private bool isShowReportUploadDownloadOptions;
		private bool allowHtmlInScheduledEmails;
		private bool defaultIsDockOpen;
		private wrDockLocation dockPlacement;
		private bool isSilentDashboardRefresh;
		private bool evaluateFormulasInDatabase;
		private wrTutorialAvailability isShowTutorialExpressView;
		private wrTutorialAvailability isShowTipsExpressView;
		private bool isShowDashboardExistingVisualizationReportButton;
		private bool isDashboardPromptKeywordByDefault = false;
		private string excludeDataSourcesReportCustomSQL = string.Empty;
		private bool isExecuteRemotely;
		private bool useExecutionCache;
		private bool isAccessDataSourcesRemotely;
		private bool isOneCategoryLimit;
		private bool isShowScheduleReports;
		private bool isShowScheduleReportsManager;
		private bool isShowScheduleReportsEmail;
		private bool isEnableBatchReports;
		private bool isShowScheduleDeliveryTypeOptions;
		private bool isUseSecureRemotingChannel;
		private bool isSchedulerShowReplyTo;
		private bool isDeleteSchedulesUponReportDeletion;
		private bool allowMD5onFIPS;
		private int dbRowLimit;
		private int dbRowLimitStepSize;
		private int visualizationDbRowLimit;
		private bool isShowTemplateUploadButton;
		private bool areDateFunctionsLoaded;
		private bool areFormulaFunctionsLoaded;
		private bool isWebFarmSupport;
		internal bool ForceSaveValues;
		private General parent;
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		// ===== data providers =====
		private DbInfo msSql;
		private DbInfo mySql;
		private DbInfo odbc;
		private DbInfo oracle;
		private DbInfo postgres;
		private DbInfo db2;
		private DbInfo informix;

		private const string DefaultMsSqlProvider = "System.Data.SqlClient";
		private const string DefaultMsSqlProviderTableSchema = "Collection:\"Tables\",Restrictions:[null, null, null, \"BASE TABLE\"],NameColumn:\"TABLE_NAME\",SchemaColumn:\"TABLE_SCHEMA\"";
		private const string DefaultMsSqlProviderViewSchema = "Collection:\"Tables\",Restrictions:[null, null, null, \"VIEW\"],NameColumn:\"TABLE_NAME\",SchemaColumn:\"TABLE_SCHEMA\"";
		private const string DefaultMsSqlProviderFunctionSchema = "Collection:\"Procedures\",Restrictions:[null, null, null, \"FUNCTION\"],NameColumn:\"SPECIFIC_NAME\",SchemaColumn:\"SPECIFIC_SCHEMA\"";
		private const string DefaultMsSqlProviderProcedureSchema = "Collection:\"Procedures\",Restrictions:[null, null, null, \"PROCEDURE\"],NameColumn:\"SPECIFIC_NAME\",SchemaColumn:\"SPECIFIC_SCHEMA\"";

		private const string DefaultMySqlProvider = "Devart.Data.MySql";
		private const string DefaultMySqlProviderTableSchema = "Collection:\"Tables\", Restrictions:[\"@database@\", null], NameColumn:\"Name\", SchemaColumn:null";
		private const string DefaultMySqlProviderViewSchema = "Collection:\"Views\", Restrictions:[\"@database@\", null], NameColumn:\"Name\", SchemaColumn:null";
		private const string DefaultMySqlProviderFunctionSchema = "";
		private const string DefaultMySqlProviderProcedureSchema = "Collection:\"Procedures\", Restrictions:[\"@database@\", null], NameColumn:\"Name\", SchemaColumn:null";

		private const string DefaultODBCProvider = "System.Data.Odbc";
		private const string DefaultODBCProviderTableSchema = "Collection:\"Tables\", Restrictions:[null, null, null], NameColumn:\"TABLE_NAME\", SchemaColumn:null";
		private const string DefaultODBCProviderViewSchema = "Collection:\"Views\", Restrictions:[null, null, null], NameColumn:\"TABLE_NAME\", SchemaColumn:null";
		private const string DefaultODBCProviderFunctionSchema = "";
		private const string DefaultODBCProviderProcedureSchema = "";

		private const string DefaultOracleProvider = "Oracle.DataAccess.Client";
		private const string DefaultOracleProviderTableSchema = "Collection:\"Tables\", Restrictions:[\"@user id@\", null], NameColumn:\"TABLE_NAME\", SchemaColumn:\"OWNER\"";
		private const string DefaultOracleProviderViewSchema = "Collection:\"Views\", Restrictions:[\"@user id@\", null], NameColumn:\"VIEW_NAME\", SchemaColumn:\"OWNER\"";
		private const string DefaultOracleProviderFunctionSchema = "";
		private const string DefaultOracleProviderProcedureSchema = "Collection:\"Procedures\", Restrictions:[\"@user id@\", null], NameColumn:\"OBJECT_NAME\", SchemaColumn:\"OWNER\"";

		private const string DefaultPostgresProvider = "Devart.Data.PostgreSql";
		private const string DefaultPostgresProviderTableSchema = "Collection:\"Tables\", Restrictions:[null, null, null, null], NameColumn:\"name\", SchemaColumn:\"schema\"";
		private const string DefaultPostgresProviderViewSchema = "Collection:\"Views\", Restrictions:[null, null, null, null], NameColumn:\"name\", SchemaColumn:\"schema\"";
		private const string DefaultPostgresProviderFunctionSchema = "";
		private const string DefaultPostgresProviderProcedureSchema = "Collection:\"Procedures\", Restrictions:[null, null, null, null], NameColumn:\"name\", SchemaColumn:\"schema\"";

		private const string DefaultDB2Provider = "IBM.Data.DB2";
		private const string DefaultDB2ProviderTableSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"TABLE\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
		private const string DefaultDB2ProviderViewSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"VIEW\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
		private const string DefaultDB2ProviderFunctionSchema = "";
		private const string DefaultDB2ProviderProcedureSchema = "Collection:\"Procedures\", Restrictions:[null, null, null, null], NameColumn:\"PROCEDURE_NAME\", SchemaColumn:\"PROCEDURE_SCHEMA\"";

		private const string DefaultInformixProvider = "IBM.Data.DB2";
		private const string DefaultInformixProviderTableSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"TABLE\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
		private const string DefaultInformixProviderViewSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"VIEW\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
		private const string DefaultInformixProviderFunctionSchema = "";
		private const string DefaultInformixProviderProcedureSchema = "Collection:\"Procedures\", Restrictions:[null, null, null, null], NameColumn:\"PROCEDURE_NAME\", SchemaColumn:\"PROCEDURE_SCHEMA\"";

		// ===== parameters =====
		private string chartColors = Charts.Chart.DefaultColors;
		private string geochartMapKey = string.Empty;
		private string mapColors = Maps.Map.DefaultColors;
		private string googleMapJSAPIKey = string.Empty;
		private string googleMapGeocodeAPIKey = string.Empty;
		private string googleMapColors = Maps.GoogleMap.DefaultColors;
		private string gaugeColors = Gauges.Gauge.DefaultColors;
		private string versionNumber = Utilities.GetVersionString();
		private string reportPath = string.Empty;
		private bool isReportListCacheEnabled = true;
		private bool isReportXmlCacheEnabled = true;
		private int reportXmlCacheTimeout = 60; //60 minutes
		private string loggingLevel = "INFO";
		private uint loggingFlags = 0xffff;
		private string customCode = string.Empty;
		private string dateFormat = string.Empty;
		private string timeFormat = string.Empty;
		private string dateTimeFormat = string.Empty;
		private int decimalPlaces = -1;
		private int currencyDecimalPlaces = 2;
		private bool applyGeneralCurrencyRightAlignment = true;
		private bool isReadFilterValues = true;
		private string callTypeParamName = string.Empty;
		private string columnParamName = string.Empty;
		private string filterParamName = string.Empty;
		private string fullFilterParamName = string.Empty;
		private string sortParamName = string.Empty;
		private string dataCategoryParamName = string.Empty;
		private string objectIdParamName = string.Empty;
		private string dbRowLimitParamName = string.Empty;
		private string dbRowRangeStartParamName = string.Empty;
		private string dbRowRangeEndParamName = string.Empty;
		private string activeRoleId = string.Empty;
		private string debugExtractionPassword = string.Empty;
		private string restKey = string.Empty;
		private string licenseKey = "";
		private License license = new License("");
		private string expirationDate = string.Empty;
		private bool isHtmlPaging = true;
		private string currencySymbol = "$";
		private string separatorSymbol = ",";
		private string decimalSymbol = ".";
		private bool isShowJoinFields = true;
		private bool isDetectJoinedObjects = true;
		private bool allowExecuteNewFilters = true;
		private string externalInterface = string.Empty;
		private wrExcelExportTarget excelExportTarget = wrExcelExportTarget.v2013;
		private string languageFile = "en-us,en-us-getting-started,en-us-tooltips";
		private bool isShowExportsInTab = true;
		private bool isEnableScheduling = true;
		private string filterExecutionWindow = string.Empty;

		private string userId = string.Empty;
		private string password = string.Empty;
		private string tempPath = string.Empty;
		private string tempCloudService = string.Empty;
		private string dataCloudService = string.Empty;
		private bool isRenewSession = true;
		private string passwordRequirement = string.Empty;
		private int maxTempFileAge = 1440; // 1 day in minutes
		private bool isAggregateRecordLevel = true;
		private bool isCacheServices = true;
		private string tempUrl = string.Empty;
		private bool isShowEnhancedTooltips = true;
		private bool allowInteractiveHtml = true;
		private bool allowExecuteSaveToDesign = true;
		private bool userAllowUserReports = true;
		private int maxNumberOfChartPoints = 300;
		private string defaultFont = "Arial";
		private int defaultFontSize = 8;
		private string defaultChartFont = "Arial";
		private int minTileWidth = 350;
		private int minDesktopWidth = 1800;
		private int maxJobExecutionMinutes = 240;
		private bool isAggregateAndGroupInDatabase = true;
		private bool isShowBrowserOutOfDateWarning = true;
		private bool canJoinTransformObjectsInDb = true;
		private wrScheduleManagerViewLevel scheduleManagerViewLevel = wrScheduleManagerViewLevel.User;
		private wrCacheVisibility cacheVisibilityLevel = wrCacheVisibility.User;
		private bool isEmailScheduledReports = true;
		private string scheduleRemotingHost = string.Empty;
		private string synchronousRemotingHost = string.Empty;
		private string schedulerQueueService = string.Empty;
		private string reportScheduleEmailSubject = string.Empty;
		private string reportScheduleEmailBody = string.Empty;
		private string schedulerRecipientWindow = string.Empty;
		private bool allowMultipleSessions = true;
		private bool isShowScheduleNoEndDate = true;
		private bool isShowScheduleIntradayRecurrence = true;
		private int dbTimeout = 600;
		private wrSchemaAccessType schemaAccessType = wrSchemaAccessType.Metadata;
		private string etlReportPath = "";
		private string etlReportFolder = "ETL_TRANSFORMS";
		private string loadImageFuncParamPrefix = string.Empty;
		private bool isShowHelp = true;
		private string customHelpSource = string.Empty;
		private bool useSVGForAppIcons = true;
		private int crossTabMaximumFields = 5;
		private string cssTheme = "Basic";

		// ===== data in page info =====
		PageInfo pageInfo
		{
			get
			{
				// Fetched on every access rather than stored. The true argument is passed to the
				// page info cache on each call.
				return PageInfoCache.GetPageInfo(true);
			}
		}

		// ===== publicly exposed methods and parameters =====
		/// <summary>
		/// Default constructor.
		/// </summary>
		public General()
		{
		}

		/// <summary>
		/// Constructor kept for compatibility.
		/// </summary>
		/// <param name="pageInfo">a parameter of PageInfo</param>
		[Obsolete("PageInfo is no longer needed")]
		public General(PageInfo pageInfo)
		{
		}

		/// <summary>
		/// Optional - User id.
		/// </summary>
		public string UserId
		{
			get { return this.userId; }
			set { this.userId = value; }
		}

		/// <summary>
		/// Optional - Password.
		/// </summary>
		public string Password
		{
			get { return this.password; }
			set { this.password = value; }
		}

		/// <summary>
		/// Default starting folder path.
		/// </summary>
		public string ReportPathInternal
		{
			// Sets the path without updating the page's setup data, unlike ReportPath.
			set
			{
				this.reportPath = value;
			}
		}


        /// <summary>
        /// Default report folder.
        /// </summary>
        public string ReportPath
        {
			get { return this.reportPath; }
			// Also pushes the path into the current page's setup data, so this needs a live page
			// context.
			set
			{
				this.reportPath = value;
				pageInfo.SetupData.SetReportPath(this.reportPath);
			}
		}

		/// <summary>
		/// Optional - If reports are to be viewed in safe mode where
		/// local variables are set upon view in user mode
		/// </summary>
		public bool SafeMode
		{
			get { return this.safeMode; }
			set { this.safeMode = value; }
		}

		/// <summary>
		/// Optional - Return only ObjectIds which are available on the reportfolder
		/// tenancy.   ObjectId Tenancy occurs when the ObjectLists are remoted and
		/// when the SchemaAccessType.ObjectCategoryModel is being read
		/// </summary>
		public bool FilterDropdownObjectTenancy
		{
			set { this.filterDropdownObjectTenancy = value; }
			get { return this.filterDropdownObjectTenancy; }
		}

		/// <summary>
		/// Optional - Add an alias to all entity names for data in folders and reports
		/// </summary>
		public bool AliasAllEntities
		{
			get { return this.aliasAllEntities; }
			set { this.aliasAllEntities = value; }
		}

		/// <summary>
		/// Optional - Allow Home Direct.
		/// </summary>
		public bool AllowHomeDirect
		{
			get { return this.allowHomeDirect; }
			set { this.allowHomeDirect = value; }
		}

		/// <summary>
		/// Optional - Allow html output option.
		/// </summary>
		public bool AllowHtmlOutput
		{
			get { return allowHtmlOutput; }
			set { this.allowHtmlOutput = value; }
		}

		/// <summary>
		/// Optional - Allow excel output option.
		/// </summary>
		public bool AllowExcelOutput
		{
			get { return allowExcelOutput; }
			set { this.allowExcelOutput = value; }
		}

		/// <summary>
		/// Optional - Allow pdf output option.
		/// </summary>
		public bool AllowPdfOutput
		{
			get { return allowPdfOutput; }
			set { this.allowPdfOutput = value; }
		}

		/// <summary>
		/// Optional - Allow rtf output option.
		/// </summary>
		public bool AllowRtfOutput
		{
			get { return allowRtfOutput; }
			set { this.allowRtfOutput = value; }
		}

		/// <summary>
		/// Optional - Allow csv output option.
		/// </summary>
		public bool AllowCsvOutput
		{
			get { return allowCsvOutput; }
			set { this.allowCsvOutput = value; }
		}

		/// <summary>
		/// Optional - Write Byte Order Mark for CSVs .
		/// </summary>
		public bool WriteBOMtoCsv
		{
			get { return writeBOMtoCsv; }
			set { this.writeBOMtoCsv = value; }
		}

		/// <summary>
		/// Optional - True if any non-html output is allowed.
		/// </summary>
		public bool AllowNonHtmlOutput
		{
			// True when at least one of CSV, RTF, PDF or Excel is allowed. HTML is not counted.
			get { return ( (this.allowCsvOutput) || (this.allowRtfOutput) || (this.allowPdfOutput) || (this.allowExcelOutput) ); }
		}

		/// <summary>
		/// Optional - Report Tree Run exports the report as the defined output type.   If False, Run will run the report in the viewer and Export will export the report
		/// </summary>
		public bool ReportTreeShortcutRun
		{
			get { return this.reportTreeShortcutRun; }
			set { this.reportTreeShortcutRun = value; }
		}

		/// <summary>
		/// Optional - Output Format type to be used by default
		/// </summary>
		public wrExportType DefaultOutputType
		{
			get { return this.defaultOutputType; }
			set { this.defaultOutputType = value; }
		}

		/// <summary>
		/// Optional - Write Messages To Log.
		/// </summary>
		public bool IsWriteLog
		{
			// Any level other than exactly "NONE" counts as writing the log, so "none" in lower
			// case still logs.
			get { return this.LoggingLevel != "NONE"; }
			// Replaces whatever level was set with INFO or NONE.
			set { this.loggingLevel = value ? "INFO" : "NONE"; }
		}

		/// <summary>
		/// Logging Level.
		/// </summary>
		public string LoggingLevel
		{
			get
			{
				return this.loggingLevel;
			}
			set
			{
				this.loggingLevel = value;
			}
		}

		/// <summary>
		/// Logging Flags (able to add to messages written to PerformanceLog).
		/// </summary>
		public uint LoggingFlags
		{
			get
			{
				return this.loggingFlags;
			}
			set
			{
				this.loggingFlags = value;
			}
		}

		/// <summary>
		/// Optional - Custom Code.
		/// </summary>
		public string CustomCode
		{
			get { return this.customCode; }
			set { customCode = value; }
		}

		/// <summary>
		/// Optional - Specifies the date display format.
		/// </summary>
		public string DateFormat
		{
			get { return this.dateFormat; }
			set { dateFormat = value; }
		}

		/// <summary>
		/// Optional - Specifies the time display format.
		/// </summary>
		public string TimeFormat
		{
			get { return this.timeFormat; }
			set { timeFormat = value; }
		}

		/// <summary>
		/// Optional - Specifies the datetime display format.
		/// </summary>
		public string DateTimeFormat
		{
			get { return this.dateTimeFormat; }
			set { dateTimeFormat = value; }
		}

		/// <summary>
		/// Optional - Specifies the the Time Zone treatment for datetime columns.
		/// </summary>
		public wrDateTimeTreatedAs DateTimeTreatedAs
		{
			get { return this.dateTimeTreatedAs; }
			set { dateTimeTreatedAs = value; }
		}

		/// <summary>
		/// Optional - Determines whether retrieves all filter valus upon filter property box show (vs. at report open).
		/// </summary>
		public bool IsReadFilterValues
		{
			get { return this.isReadFilterValues; }
			set { this.isReadFilterValues = value; }
		}

		/// <summary>
		/// Optional - Specifies the time (in seconds) before a page in the repository times-out.
		/// </summary>
		public int DbTimeout
		{
			set { this.dbTimeout = value; }
			get { return this.dbTimeout; }
		}

		/// <summary>
		/// Optional - Default 0 Specifies a limit to the number of rows that will be returned from a Database.  0 indicates no limit and will
		/// disable the paging of rows from the database
		/// </summary>
		public int DbRowLimit
		{
			set { this.dbRowLimit = value; }
			get { return this.dbRowLimit; }
		}

		/// <summary>
		/// Optional - Specifies a limit to paginate the number of rows that will be returned from a Database.  Disables database row limit processing when 0
		/// </summary>
		public int DbRowLimitStepSize
		{
			set { this.dbRowLimitStepSize = value; }
			get { return this.dbRowLimitStepSize; }
		}

		/// <summary>
		/// Optional - Specifies the number of rows which can can be resturned to visualization reports.  0 indictates no limit and will not overwrite DbRowLimit
		/// </summary>
		public int VisualizationDbRowLimit
		{
			set { this.visualizationDbRowLimit = value; }
			get { return this.visualizationDbRowLimit; }
		}

		/// <summary>
		/// Optional - Applies the selected DbRowLimit (or DbRowLimitStepSize) to the actively Exporting report.   DbRowLimit values less than 0 are treated as a 0 limit
		/// </summary>
		public int EffectiveDbRowLimit
		{
			// The checks run in priority order. A ranged request on the active report returns 0,
			// meaning no limit. Next comes the ETL export rule, then the visualization limits,
			// then stepped paging, and finally the plain DbRowLimit.
			get
			{
				//grab the MaximumRows 
				if (pageInfo.ReportObjectFactory.Active != null)
				{
					// A report that asks for an explicit row range end gets no row cap, so the
					// range alone bounds the result.
					if (pageInfo.ReportObjectFactory.Active.RangeEnd > 0)
						return 0;
					if (pageInfo.ReportObjectFactory.Active.ExportType == wrExportType.Etl)
					{
						// An ETL export is unlimited only with a valid license that lists the
						// "ETL" feature. Otherwise it is capped at 100 rows.
						if (pageInfo.SetupData.General.License.ValidLicense && Array.Exists(pageInfo.SetupData.General.License.RegisteredFeatures, delegate (string feature) { return feature == "ETL"; }))
							return 0;
						return 100; // ETL Limited Reports are hard-coded to 100 rows;
					}

				}

				if (pageInfo.Report != null && pageInfo.Report.IsVisualizationReport)
				{
					// When exactly one of the two limits is 0, meaning none, the nonzero one wins
					// through Max. Example: DbRowLimit 0 and visualization 500 give 500. When both
					// are set, the smaller wins: 1000 and 500 give 500. When both are 0, the
					// result is 0, no limit.
					if(dbRowLimit == 0 && visualizationDbRowLimit != 0 || dbRowLimit != 0 && visualizationDbRowLimit == 0)
					{
						return Math.Max(dbRowLimit, visualizationDbRowLimit);
					}
					else
					{
						return Math.Min(dbRowLimit, visualizationDbRowLimit);
					}
				}


				// Stepped paging applies only when a step size is set and the active report has a
				// non-negative counter. Each step widens the window by one step.
				if (pageInfo.ReportObjectFactory.Active != null && pageInfo.ReportObjectFactory.Active.DbRowLimitCounter >= 0 && this.DbRowLimitStepSize > 0)
				{
					//compute next stepsize
					var rows = (pageInfo.ReportObjectFactory.Active.DbRowLimitCounter + 1) * this.DbRowLimitStepSize;
					// The step total is capped by DbRowLimit when one is set. Example: 300 rows
					// against a limit of 250 returns 250. A limit of 0 or less leaves the step
					// total unbounded.
					if (this.DbRowLimit <= 0 || rows <= this.DbRowLimit)
						return rows;
					else
						return this.DbRowLimit;
				}

				return this.dbRowLimit;
			}
		}

		/// <summary>
		/// Optional - DB Call type param name.
		/// </summary>
		public string CallTypeParamName
		{
			get { return this.callTypeParamName; }
			set { callTypeParamName = value; }
		}

		/// <summary>
		/// Optional - DB Column param name.
		/// </summary>
		public string ColumnParamName
		{
			get { return this.columnParamName; }
			set { columnParamName = value; }
		}

		/// <summary>
		/// Optional - DB Filter param name.
		/// </summary>
		public string FilterParamName
		{
			get { return this.filterParamName; }
			set { filterParamName = value; }
		}

		/// <summary>
		/// Optional - DB Full Filter param name.
		/// </summary>
		public string FullFilterParamName
		{
			get { return this.fullFilterParamName; }
			set { fullFilterParamName = value; }
		}

		/// <summary>
		/// Optional - DB Sort param name.
		/// </summary>
		public string SortParamName
		{
			get { return this.sortParamName; }
			set { sortParamName = value; }
		}

		/// <summary>
		/// Optional - DB Data Category param name.
		/// </summary>
		public string DataCategoryParamName
		{
			get { return this.dataCategoryParamName; }
			set { dataCategoryParamName = value; }
		}

		/// <summary>
		/// Optional - DB Object ID param name.
		/// </summary>
		public string ObjectIdParamName
		{
			get { return this.objectIdParamName; }
			set { objectIdParamName = value; }
		}

		/// <summary>
		/// Optional - Database row limit param name.
		/// </summary>
		public string DbRowLimitParamName
		{
			get { return this.dbRowLimitParamName; }
			set { dbRowLimitParamName = value; }
		}

		/// <summary>
		/// Optional - Database rowe range start param name.
		/// </summary>
		public string DbRowRangeStartParamName
		{
			get { return this.dbRowRangeStartParamName; }
			set { dbRowRangeStartParamName = value; }
		}

		/// <summary>
		/// Optional - Database rows rance end param name.
		/// </summary>
		public string DbRowRangeEndParamName
		{
			get { return this.dbRowRangeEndParamName; }
			set { dbRowRangeEndParamName = value; }
		}

		/// <summary>
		/// Optional - Show or hide the Grid.
		/// </summary>
		public bool IsShowGrid
		{
			get { return this.isShowGrid; }
			set { this.isShowGrid = value; }
		}

		/// <summary>
		/// Optional - Current role
		/// </summary>
		public string ActiveRoleId
		{
			get { return this.activeRoleId; }
			set { this.activeRoleId = value; }
		}

		/// <summary>
		/// Optional - ON if send SQL Statement, database parameters, etc via Javascript
		/// </summary>
		public bool IsDebugging
		{
			get { return this.isDebugging; }
			set { this.isDebugging = value; }
		}

		/// <summary>
		/// Optional - ON if log requests to performance log
		/// </summary>
		public bool IsPerformanceTesting
		{
			get { return this.isPerformanceTesting; }
			set { this.isPerformanceTesting = value; }
		}

		/// <summary>
		/// Optional - Debug log extraction password
		/// </summary>
		public string DebugExtractionPassword
		{
			get { return this.debugExtractionPassword; }
			set { this.debugExtractionPassword = value; }
		}

		/// <summary>
		/// Optional - REST API Key
		/// </summary>
		public string RESTKey
		{
			get { return this.restKey; }
			set { this.restKey = value; }
		}

		/// <summary>
		/// Optional - ON if user able to edit pdf template.
		/// </summary>
		public bool IsShowPdfTemplate
		{
			get { return this.isShowPdfTemplate; }
			set { this.isShowPdfTemplate = value; }
		}

		/// <summary>
		/// Optional - ON if wait for data to be customized by the user on each dashboard execution.
		/// </summary>
		public bool IsDashboardPromptAtExecution
		{
			get { return this.isDashboardPromptAtExecution; }
			set { this.isDashboardPromptAtExecution = value; }
		}

		/// <summary>
		/// Optional - ON if show the 'Make this an URL item' button when the dashboard is executed.
		/// </summary>
		public bool IsDashboardShowUrlItemButton
		{
			get { return this.isDashboardShowUrlItemButton; }
			set { this.isDashboardShowUrlItemButton = value; }
		}

		/// <summary>
		/// Optional - (DEPRECATED) The use of the Word Link Character (|) is no longer used and
		/// 'Show the Keyword' checkbox will not appear ON the Prompt at Execution dialog in the ExpressView designer.
		/// </summary>
		public bool IsVisualizationShowKeyword
		{
			get { return this.isVisualizationShowKeyword; }
			set { this.isVisualizationShowKeyword = value; }
		}

		/// <summary>
		/// Optional - ON if user able to use chart wizard.
		/// </summary>
		public bool IsShowChartWizard
		{
			get { return this.isShowChartWizard; }
			set { this.isShowChartWizard = value; }
		}

		/// <summary>
		/// Optional - ON if user able to use map wizard.
		/// </summary>
		public bool IsShowMapWizard
		{
			get { return this.isShowMapWizard; }
			set { this.isShowMapWizard = value; }
		}

		/// <summary>
		/// Optional - Sets the HttpWebRequest.KeepAlive value
		/// </summary>
		public bool WebRequestKeepAlive
		{
			get { return this.webRequestKeepAlive; }
			set { this.webRequestKeepAlive = value; }
		}

		/// <summary>
		/// Optional - Sets the HttpWebRequest.ProtocolVersion
		/// </summary>
		public Version WebRequestProtocolVersion
		{
			get { return this.webRequestProtocolVersion; }
			set { this.webRequestProtocolVersion = value; }
		}

		/// <summary>
		/// Optional - ON if user able to use Google map wizard.
		/// </summary>
		public bool IsShowGoogleMapWizard
		{
			get { return this.isShowGoogleMapWizard; }
			set { this.isShowGoogleMapWizard = value; }
		}

		/// <summary>
		/// Optional - ON if user able to use gauge wizard.
		/// </summary>
		public bool IsShowGaugeWizard
		{
			get { return this.isShowGaugeWizard; }
			set { this.isShowGaugeWizard = value; }
		}

		/// <summary>
		/// Optional - (DEPRECATED) Standard and Professional Reports are now merged.  ON if show Advanced Reports
		/// </summary>
		[Obsolete("Standard Reports are now referred to as Advanced Reports.  Please use IsShowAdvancedReports.")]
		public bool IsShowStandardReports
		{
			get { return this.isShowAdvancedReports; }
			set { this.isShowAdvancedReports = value; }
		}

		/// <summary>
		/// Optional - ON if save report upon Execute.  default is ON.
		/// </summary>
		public bool IsSaveOnExecute
		{
			get { return this.isSaveOnExecute; }
			set { this.isSaveOnExecute = value; }
		}

		/// <summary>
		/// Optional - ON if save report upon quitting Designer/Wizard.  default is ON.
		/// </summary>
		public bool IsSaveOnFinish
		{
			get { return this.isSaveOnFinish; }
			set { this.isSaveOnFinish = value; }
		}

		/// <summary>
		/// Optional - ON if right-click menus are to be enabled.  default is ON.
		/// </summary>
		public bool IsEnableRightClickMenus
		{
			get { return this.isEnableRightClickMenus; }
			set { this.isEnableRightClickMenus = value; }
		}

		/// <summary>
		/// Optional - ON if reports tree drag and drop are to be enabled.  default is ON.
		/// </summary>
		public bool IsEnableReportsTreeDragAndDrop
		{
			get { return this.isEnableReportsTreeDragAndDrop; }
			set { this.isEnableReportsTreeDragAndDrop = value; }
		}

		/// <summary>
		/// Optional - Maps terms signature.
		/// </summary>
		public string MapTermsSignature
		{
			get { return this.mapTermsSignature; }
			set { this.mapTermsSignature = value; }
		}

		/// <summary>
		/// Optional - ON if show Maps
		/// </summary>
		public bool MapsEnabled
		{
			// Maps need both the wizard flag and a map terms signature that decrypts.
			get { return this.IsShowMapWizard && this.IsMapTermsSigned; }
		}

		/// <summary>
		/// Optional - ON if show Geochart Maps
		/// </summary>
		public bool HasGeochartMapsKey
		{
			get { return this.GeochartMapKey != ""; }
		}

		/// <summary>
		/// Optional - ON if show Google Maps
		/// </summary>
		public bool GoogleMapsEnabled
		{
			get { return this.IsShowGoogleMapWizard && this.HasGoogleMapsKey; }
		}

		/// <summary>
		/// Optional - ON if user agreed to us Maps terms of use
		/// </summary>
		public bool IsMapTermsSigned
		{
			get
			{
				try
				{
					// Any exception, including one from a null or empty signature, means not
					// signed. The decrypted content itself is not checked.
					SymmetricCryptography.DecryptData(MapTermsSignature, false);
				}
				catch
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Optional - ON if Google Maps API Key is set
		/// </summary>
		public bool HasGoogleMapsKey
		{
			get { return this.GoogleMapJSAPIKey != ""; }
		}

		/// <summary>
		/// Optional - ON if show link report.
		/// </summary>
		public bool IsShowLinkReport
		{
			get { return this.isShowLinkReport; }
			set { this.isShowLinkReport = value; }
		}

		/// <summary>
		/// Optional - ON if show link report fields tab.
		/// </summary>
		public bool IsShowLinkReportFields
		{
			get { return this.isShowLinkReportFields; }
			set { this.isShowLinkReportFields = value; }
		}

		/// <summary>
		/// Optional - ON if show link report Formula tab.
		/// </summary>
		public bool IsShowLinkReportFormula
		{
			get { return this.isShowLinkReportFormula; }
			set { this.isShowLinkReportFormula = value; }
		}

		/// <summary>
		/// Optional - ON if show link onscreen action.
		/// </summary>
		public bool IsShowLinkAction
		{
			get { return this.isShowLinkAction; }
			set { this.isShowLinkAction = value; }
		}

		/// <summary>
		/// Optional - ON if show insert image button.
		/// </summary>
		public bool IsShowInsertImage
		{
			get { return this.isShowInsertImage; }
			set { this.isShowInsertImage = value; }
		}

		/// <summary>
		/// Optional - Expiration Date of License.
		/// </summary>
		public string ExpirationDateStr
		{
			get { return this.expirationDate; }
			set { this.expirationDate = value; }
		}
		/// <summary>
		/// Expiration date as Date value. Default value is Maxdate
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				DateTime expirationDate;
				// Parsed with the current culture. Empty or unparsable text means no expiry,
				// DateTime.MaxValue.
				if (DateTime.TryParse(this.expirationDate, out expirationDate))
					return expirationDate;
				else
					return DateTime.MaxValue;
			}
		}

		/// <summary>
		/// Optional - ON if html paging.
		/// </summary>
		public bool IsHtmlPaging
		{
			get { return this.isHtmlPaging; }
			set { isHtmlPaging = value; }
		}

		/// <summary>
		/// Optional - ON if Export engine will page the report ONLY when the Report.PageBreak is set to Early.
		/// </summary>
		public bool AllowEarlyPageBreak
		{
			get { return this.allowEarlyPageBreak; }
			set { this.allowEarlyPageBreak = value; }
		}

		/// <summary>
		/// Optional - Set the default window height in the wrv and wrd.
		/// </summary>
		public int WindowHeight
		{
			get { return this.windowHeight; }
			set { this.windowHeight = value; }
		}

		/// <summary>
		/// Optional - Set the default window width in the wrv and wrd.
		/// </summary>
		public int WindowWidth
		{
			get { return this.windowWidth; }
			set { this.windowWidth = value; }
		}

		/// <summary>
		/// Effective Window Height in pixels
		/// </summary>
		public int WindowHeightActual
		{
			// 0 means unset and gives 450 pixels. Other values, negatives included, pass through.
			get { return this.WindowHeight != 0 ? this.WindowHeight : 450; }
		}

		/// <summary>
		/// Effective window Width in pixels
		/// </summary>
		public int WindowWidthActual
		{
			// 0 means unset and gives 650 pixels.
			get { return this.WindowWidth != 0 ? this.WindowWidth : 650; }
		}

		/// <summary>
		/// Optional - thousands separator. "N" if no separator.
		/// </summary>
		public string SeparatorSymbol
		{
			get
			{
				return this.separatorSymbol;
			}
			set
			{
				this.separatorSymbol = value;
			}
		}

		/// <summary>
		/// Optional - currency symbol.
		/// </summary>
		public string CurrencySymbol
		{
			get { return this.currencySymbol; }
			set { this.currencySymbol = value; }
		}

		/// <summary>
		/// Optional - decimal symbol. "." is used if none found.
		/// </summary>
		public string DecimalSymbol
		{
			get { return this.decimalSymbol; }
			set { this.decimalSymbol = value; }
		}

		/// <summary>
		/// Optional - enable data mapping.
		/// </summary>
		public bool IsDataMapping
		{
			get
			{
				// Under an Admin setup this always reports false regardless of the stored flag.
				// IsDataMappingActual exposes the flag itself.
				return this.isDataMapping && !(this.setupType == SetupData.SetupType.Admin);
			}
			set
			{
				this.isDataMapping = value;
			}
		}
		/// <summary>
		/// Optional - Actual data mapping setting.
		/// </summary>
		public bool IsDataMappingActual
		{
			get
			{
				return this.isDataMapping;
			}
		}

		/// <summary>
		/// Optional - Show join columns in Wizard and Designer.
		/// </summary>
		public bool IsShowJoinFields
		{
			get
			{
				return this.isShowJoinFields;
			}
			set
			{
				this.isShowJoinFields = value;
			}
		}

		/// <summary>
		/// Optional - Detect Second-Level joins whe using an advanced wizard.
		/// </summary>
		public bool IsDetectJoinedObjects
		{
			get
			{
				return this.isDetectJoinedObjects;
			}
			set
			{
				this.isDetectJoinedObjects = value;
			}
		}

		/// <summary>
		/// Optional - If true, additional processing is performed to limit extra rows which can only occur in certain join scenarios
		/// </summary>
		public bool IsEnableSpecialCartesianProcessing
		{
			get
			{
				return this.isEnableSpecialCartesianProcessing;
			}
			set
			{
				this.isEnableSpecialCartesianProcessing = value;
			}
		}

		/// <summary>
		/// Optional - Include Not IN and NOT LIKE filter values with SQL NULLs
		/// </summary>
		public bool IsIncludeNotFilterNullValues
		{
			get
			{
				return this.isIncludeNotFilterNullValues;
			}
			set
			{
				this.isIncludeNotFilterNullValues = value;
			}
		}

		/// <summary>
		/// Optional - temporary path to store image/pdf files to in file system
		/// </summary>
		public string TempPath
		{
			get
			{
				return this.tempPath;
			}
			set
			{
				this.tempPath = value;
			}
		}

		/// <summary>
		/// Optional - set the temporary path to store image/pdf file in the cloud
		/// </summary>
		public string TempCloudService
		{
			get { return this.tempCloudService; }
			set { this.tempCloudService = value; }
		}

		/// <summary>
		/// Optional - set the data path to store the json/csv data files opert Lanvalin tasks
		/// </summary>
		public string DataCloudService
		{
			get
			{
				return this.dataCloudService;
			}
			set
			{
				dataCloudService = value;
			}
		}

		/// <summary>
		/// Optional - Gets the cloud service type based on the tempCloudService property.
		/// </summary>
		public wrCloudServiceType TempCloudServiceType
		{
			get
			{
				return CloudStorageBase.GetCloudServiceType(tempCloudService);
			}
		}

		/// <summary>
		/// Optional - ON if reports are able to be scheduled.
		/// </summary>
		public bool IsShowScheduleReports
		{
			get { return this.isShowScheduleReports; }
			set { this.isShowScheduleReports = value; }
		}

		/// <summary>
		/// Optional - ON if able to access Report Schedule Manager.
		/// </summary>
		public bool IsShowScheduleReportsManager
		{
			get { return this.isShowScheduleReportsManager; }
			set { this.isShowScheduleReportsManager = value; }
		}

		/// <summary>
		/// Optional - Indicates what Users will be able to see their scheduled reports when the your Schedule Manager is open.
		/// </summary>
		public wrScheduleManagerViewLevel ScheduleManagerViewLevel
		{
			get { return this.scheduleManagerViewLevel; }
			set { this.scheduleManagerViewLevel = value; }
		}

		/// <summary>
		/// Optional - Indicates which Users will create Job Cache records with when ScheduleReports execute Saved-Only.
		/// </summary>
		public wrCacheVisibility CacheVisibilityLevel
		{
			get { return this.cacheVisibilityLevel; }
			set { this.cacheVisibilityLevel = value; }
		}

		/// <summary>
		/// Optional - ON if able to make Schedule Report.
		/// </summary>
		public bool IsShowScheduleReportsEmail
		{
			get { return this.isShowScheduleReportsEmail; }
			set { this.isShowScheduleReportsEmail = value; }
		}

		/// <summary>
		/// Optional - Server address and service name of remoting host for send schedule report on server, such as http://localhost/Server/RemoteSend.rem.
		/// </summary>
		public string ScheduleRemotingHost
		{
			get { return this.scheduleRemotingHost; }
			set { this.scheduleRemotingHost = value; }
		}

		/// <summary>
		/// Optional - Server address and service name of remoting host for send schedule report on server, such as http://localhost/Server/RemoteSend.rem.
		/// </summary>
		public string SynchronousRemotingHost
		{
			get { return this.synchronousRemotingHost; }
			set { this.synchronousRemotingHost = value; }
		}

		/// <summary>
		/// Optional - The service that will accept the task to process the schedule report. This can be the QueueAPITest, or your own service. It has to accept
		/// the same parameter signature.
		/// </summary>
		public string SchedulerQueueService
		{
			get { return this.schedulerQueueService; }
			set { this.schedulerQueueService = value; }
		}

		/// <summary>
		/// Optional - Email subject put on scheduled report email.
		/// </summary>
		public string ReportScheduleEmailSubject
		{
			get { return this.reportScheduleEmailSubject; }
			set { this.reportScheduleEmailSubject = value; }
		}

		/// <summary>
		/// Optional - Email body put on scheduled report email.
		/// </summary>
		public string ReportScheduleEmailBody
		{
			get { return this.reportScheduleEmailBody; }
			set { this.reportScheduleEmailBody = value; }
		}

		/// <summary>
		/// Optional - ON if the Scheduling to Email or Delivery features are available
		/// </summary>
		public bool IsReportSchedulingActive
		{
			// Scheduling needs the master switch and a remoting host or queue service, and then
			// any one of the three schedule features enabled. Example: enabled, a queue service
			// set, and only email scheduling on gives true. With no host and no queue it is always
			// false.
			get { return this.isEnableScheduling && (!String.IsNullOrWhiteSpace(this.ScheduleRemotingHost) || !String.IsNullOrWhiteSpace(this.SchedulerQueueService)) ? this.isShowScheduleReports || this.IsShowScheduleReportsEmail || this.IsShowScheduleReportsManager : false; }
		}

		/// <summary>
		/// Optional - ON if time-out should be renewed.
		/// </summary>
		public bool IsRenewSession
		{
			get { return this.isRenewSession; }
			set { this.isRenewSession = value; }
		}

		/// <summary>
		/// Returns "true" if IsRenewSession is true
		/// Otherwise returns "false".
		/// </summary>
		public string IsRenewSessionStr
		{
			// Lowercased for use as "true" or "false" text.
			get { return this.IsRenewSession.ToString().ToLower(); }
		}

		/// <summary>
		/// Optional - Password requirements for resetpassword and changepassword pages.
		/// </summary>
		public string PasswordRequirement
		{
			get { return this.passwordRequirement; }
			set { this.passwordRequirement = value; }
		}

		/// <summary>
		/// Optional - On if execute reports remotely.
		/// </summary>
		public bool IsExecuteRemotely
		{
			get { return this.isExecuteRemotely; }
			set { this.isExecuteRemotely = value; }
		}

		/// <summary>
		/// Optional - On if utilize execution cache.
		/// </summary>
		public bool UseExecutionCache
		{
			get { return this.useExecutionCache; }
			set { this.useExecutionCache = value; }
		}

		/// <summary>
		/// Optional - On if access data source remotely.
		/// </summary>
		public bool IsAccessDataSourcesRemotely
		{
			get { return this.isAccessDataSourcesRemotely; }
			set { this.isAccessDataSourcesRemotely = value; }
		}

		/// <summary>
		/// Optional - The maximum age in minutes that a temp file is allowed to live.   Defaults to 1440 (1 day)
		/// </summary>
		public int MaxTempFileAge
		{
			// 0 or negative falls back to 1440 minutes. SaveData stores this effective value.
			get { return maxTempFileAge > 0 ? maxTempFileAge : 1440; }
			set { maxTempFileAge = value; }
		}

		/// <summary>
		/// Optional - On if allow execute new filters during log in.
		/// </summary>
		public bool AllowExecuteNewFilters
		{
			get { return this.allowExecuteNewFilters; }
			set { this.allowExecuteNewFilters = value; }
		}

		/// <summary>
		/// Optional - Server address of external dll implementing CustomServerSetting interface, authentication information and others.
		/// </summary>
		public string ExternalInterface
		{
			get { return this.externalInterface; }
			set { this.externalInterface = value; }
		}

		/// <summary>
		/// Optional - Maximim number of decimal places for each display.
		/// </summary>
		public int DecimalPlaces
		{
			get { return decimalPlaces; }
			set { decimalPlaces = value; }
		}

		/// <summary>
		/// Optional - Maximim number of decimal places for each currency.
		/// </summary>
		public int CurrencyDecimalPlaces
		{
			get { return currencyDecimalPlaces; }
			set { currencyDecimalPlaces = value; }
		}

		/// <summary>
		/// Optional - Indicate if the custom decimal places should be applied to the General format.  Used by PDF and Browser only.
		/// </summary>
		public bool ApplyGeneralFormatDecimalPlaces
		{
			get { return applyGeneralFormatDecimalPlaces; }
			set { applyGeneralFormatDecimalPlaces = value; }
		}

		/// <summary>
		/// Optional - Right-align currencies without decimal places to match the positions of currencies with decimal places.
		/// </summary>
		public bool ApplyGeneralCurrencyRightAlignment
		{
			get { return applyGeneralCurrencyRightAlignment; }
			set { applyGeneralCurrencyRightAlignment = value; }
		}

		/// <summary>
		/// Optional - Chart colors
		/// </summary>
		public string ChartColors
		{
			get
			{
				return this.chartColors;
			}
			set
			{
				// Empty or null means inherit the parent's colors. This dereferences parent, so a
				// General built by the default constructor throws here.
				this.chartColors = String.IsNullOrEmpty(value) ? this.parent.chartColors : value;
			}
		}


		/// <summary>
		/// Optional - Geochart Map Key
		/// </summary>
		public string GeochartMapKey
		{
			get
			{
				return this.geochartMapKey;
			}
			set
			{
				this.geochartMapKey = String.IsNullOrEmpty(value) ? String.Empty : value;
			}
		}


        /// <summary>
        /// Optional - map colors
        /// </summary>
        public string MapColors
        {
            get
            {
                return this.mapColors;
            }
			set
			{
				this.mapColors = value;
			}
        } 

        /// <summary>
        /// Optional - Google map API key
        /// </summary>
        public string GoogleMapJSAPIKey
        {
            get
            {
                return googleMapJSAPIKey;
            }
            set
            {
                googleMapJSAPIKey = String.IsNullOrEmpty(value) ? String.Empty : value;
            }
        }

        /// <summary>
        /// Optional - Google map API key
        /// </summary>
        public string GoogleMapGeocodeAPIKey
        {
            get
            {
                // Falls back to the JS API key when no separate geocode key is set.
                return !String.IsNullOrEmpty(googleMapGeocodeAPIKey) ? googleMapGeocodeAPIKey : googleMapJSAPIKey;
            }
            set
            {
                googleMapGeocodeAPIKey = String.IsNullOrEmpty(value) ? String.Empty : value;
            }
        }

        /// <summary>
        /// Optional - Google map colors
        /// </summary>
        public string GoogleMapColors
        {
            get
            {
                return this.googleMapColors;
            }
			set
			{
				this.googleMapColors = value;
			}
        }

        /// <summary>
        /// Optional - Gauge colors
        /// </summary>
        public string GaugeColors
        {
            get
            {
                return this.gaugeColors;
            }
			set
			{
				this.gaugeColors = value;
			}
        }

        /// <summary>
        /// Optional - ON if to show Filter tab with group filter information on the right side of the grid
        /// </summary>
		public bool IsShowGroupFilters
		{
			get { return this.isShowGroupFilters; }
			set { this.isShowGroupFilters = value; }
		}

        /// <summary>
        /// Optional - ON if to show TopN tab with group filter information on the right side of the grid
        /// </summary>
		public bool IsShowTopN
		{
			get { return this.isShowTopN; }
			set { this.isShowTopN = value; }
		}

		/// <summary>
		/// Optional - ON if User is able to do advanced filtering tasks with Wizards and Designers
		/// </summary>
		public bool IsShowJoinsWindow
		{
			get { return this.isShowJoinsWindow; }
			set { this.isShowJoinsWindow = value; }
		}

		/// <summary>
		/// Optional - ON if help setting in joins window.
		/// </summary>
		public bool IsShowAdvancedJoins
		{
			get { return this.isShowAdvancedJoins; }
			set { this.isShowAdvancedJoins = value; }
		}

        /// <summary>
        /// Optional - ON if help setting for complex joins window.
        /// </summary>
        public bool IsShowComplexJoins
        {
            get { return this.isShowComplexJoins; }
            set { this.isShowComplexJoins = value; }
        }

		/// <summary>
		/// Optional - True to show category display aliasing in wrb (parent, child, descendant, and grandchildren)
		/// </summary>
        public bool IsShowCategoryAlias
        {
            get { return this.isShowCategoryAlias; }
            set { this.isShowCategoryAlias = value; }
        }

		/// <summary>
		/// Optional - ON if show Events tab.
		/// </summary>
		public bool IsShowEventsWindow
		{
			get { return this.isShowEventsWindow; }
			set { this.isShowEventsWindow = value; }
		}

		/// <summary>
		/// Optional - ON if show SQL tab.
		/// </summary>
		public bool IsShowSQLWindow
		{
			get { return this.isShowSQLWindow; }
			set { this.isShowSQLWindow = value; }
		}

		/// <summary>
		/// Optional - ON if show Report Parameters tab in wizards and designers.
		/// </summary>
		public bool IsShowReportParametersWindow
		{
			get { return this.isShowReportParametersWindow; }
			set { this.isShowReportParametersWindow = value; }
		}

		/// <summary>
		/// Optional - ON if show Crosstab tab.
		/// </summary>
		public bool IsShowCrosstabReports
		{
			get { return this.isShowCrosstabReports; }
			set { this.isShowCrosstabReports = value; }
		}

		/// <summary>
		/// Optional - ON if Crosstab Wizard is available for use in Report Tree right-click or as a New Report option.   Allows the Crosstab Designer to be used for an existing Crosstab.
		/// </summary>
		public bool IsShowCrosstabWizard
		{
			get { return this.isShowCrosstabWizard; }
			set { this.isShowCrosstabWizard = value; }
		}

		/// <summary>
		/// Optional - ON if show Interactive Dashboard tab.
		/// </summary>
		public bool IsShowDashboardReports
		{
			get { return this.isShowDashboardReports; }
			set { this.isShowDashboardReports = value; }
		}

		/// <summary>
		/// Optional - ON if show Replacer tab.
		/// </summary>
		public bool IsShowChainedReports
		{
			get { return this.isShowChainedReports; }
			set { this.isShowChainedReports = value; }
		}

		/// <summary>
		/// Optional - ON if show ExpressView Reports.  This will enable both 'Legacy' and 'SDT' themes.
		/// </summary>
		public bool IsShowExpressViews
		{
			get { return this.isShowExpressView; }
			set { this.isShowExpressView = value; }
		}

		/// <summary>
		/// Optional - Allow New ExpressView Reports to be Saved to Favorites (as live reports)
		/// </summary>
		public bool IsAllowExpressViewLiveEdit
		{
			get { return this.isAllowExpressViewLiveEdit; }
			set { this.isAllowExpressViewLiveEdit = value; }
		}

		/// <summary>
		/// Optional - Defines the tutorial availability when creating a new ExpressView report.
		/// </summary>
		public wrTutorialAvailability IsShowTutorialExpressView
		{
			get { return this.isShowTutorialExpressView; }
			set { this.isShowTutorialExpressView = value; }
		}

		/// <summary>
		/// Optional - Defines the tips availability when creating a new ExpressView report.
		/// </summary>
		public wrTutorialAvailability IsShowTipsExpressView
		{
			get { return this.isShowTipsExpressView; }
			set { this.isShowTipsExpressView = value; }
		}

        /// <summary>
        /// Optional - Indicates the style of the ExpressView Report Tabs
        /// </summary>
        public DataFieldsDisplay ExpressViewDataFieldsDisplay
        {
            get { return this.expressViewDataFieldsDisplay; }
            set { this.expressViewDataFieldsDisplay = value; }
        }


        /// <summary>
        /// Optional - The name of the theme or 'Auto' as the report format theme when the ExpressView Designer is displayed
        /// </summary>
        public string ExpressViewDefaultFormatTheme
        {
            // Returns null when the named theme does not exist for ExpressView, so callers must
            // handle a missing theme.
            get { return ReportTheme.Exists(this.pageInfo, ReportTheme.ReportThemeType.ExpressView, expressViewDefaultFormatTheme) ? expressViewDefaultFormatTheme : null; }
            set { this.expressViewDefaultFormatTheme = value; }
        }

        /// <summary>
        /// Optional - Indicates the style of syntax to use for joins and relationships
        /// </summary>
        public wrExpressViewJoinAlgorithm ExpressviewJoinAlgorithm
		{
			get { return this.expressViewJoinAlgorithm; }
			set { this.expressViewJoinAlgorithm = value; }
		}

		/// <summary>
		/// Optional - ON to show the New Visualization Button in the Dashboard Designer Object List
		/// </summary>
		public bool IsShowDashboardNewVisualizationButton
		{
			get { return this.isShowDashboardNewVisualizationButton; }
			set { this.isShowDashboardNewVisualizationButton = value; }
		}

        /// <summary>
        /// Optional - Search Options for the Data Fields Chooser
        /// </summary>
        public wrDataFieldsSearchMode DataFieldsSearchMode
        {
            get { return this.dataFieldsSearchMode; }
            set { this.dataFieldsSearchMode = value; }
        }

		/// <summary>
		/// Optional - ON to load a sample data set while designing Visualization components
		/// </summary>
		public bool IsUseSampleDataForDashboardVisualizationDesign
		{
			get { return this.isUseSampleDataForDashboardVisualizationDesign; }
			set { this.isUseSampleDataForDashboardVisualizationDesign = value; }
		}

		/// <summary>
		/// Optional - (DEPRECATED) Export reports to the ExistingReport and Viewer and upon desing in Dashboard call Save to 
		/// Live From Repository.   ExpressView reports use the same feature under the name Save to Favorites and are
		/// filtered using ExpressView::AllowExecuteSaveToDesign
		/// </summary>
		public bool IsShowDashboardExistingVisualizationReportButton
		{
			// Always reports false. The setter still stores the value, and LoadData reads it from
			// the table.
			get { return false; }
			set { this.isShowDashboardExistingVisualizationReportButton = value; }
		}

		/// <summary>
		/// Optional - (DEPRECATED) When a visualization cell is made from a report, use prompt at execution that supports keyword filters by default
		/// </summary>
		public bool IsDashboardPromptKeywordByDefault
		{
			get { return this.isDashboardPromptKeywordByDefault; }
			set { this.isDashboardPromptKeywordByDefault = value; }
		}

		/// <summary>
		/// Optional - ON if show ExpressView Reports Wizard tab.
		/// </summary>
		public bool IsShowExpressReports
		{
			get { return this.isShowExpressReports; }
			set { this.isShowExpressReports = value; }
		}

        /// <summary>
        /// Optional - ON if show ExpressView Reports Grouping menu. The Grouping Menu is used in the Data Fields toolbar in the ExpressView designer and allows end users
        /// to create multi-level report groupings similar to the ExpressView wizard by clicking on a single data field allowing unlimited nested groups and unlimited detail levels
        /// </summary>
        public bool IsShowExpressReportsGrouping
        {
            get { return this.isShowExpressReportsGrouping; }
            set { this.isShowExpressReportsGrouping = value; }
        }

        /// <summary>
        /// Optional - ON if show ExpressView Reports Formula button. The Formula Button is positioned on the menu bar above the data fields.
        /// </summary>
        public bool IsShowExpressReportsFormulaButton
        {
            get { return this.isShowExpressReportsFormulaButton; }
            set { this.isShowExpressReportsFormulaButton = value; }
        }

        /// <summary>
        /// Optional - ON if show ExpressView Reports toolbar.  The Styling Toolbar allows the user to change pages via word wrapping and specify column or page layout sizes within the designer in a preview mode
        /// </summary>
        public bool IsShowExpressReportsStylingToolbar
        {
            get { return this.isShowExpressReportsStylingToolbar; }
            set { this.isShowExpressReportsStylingToolbar = value; }
        }

        /// <summary>
        /// Optional - ON if show ExpressView Reports SDT Themes Dropdown.  The Themes dropdown can be placed on the Data Fields toolbar or put on the ExpressView tool bar.  IsShowExpressReportsStylingToolbar can be turned off to allow only the Color Scheme dropdown to be made visible in the designer
        /// </summary>
        public bool IsShowExpressReportsThemes
        {
            get { return this.isShowExpressReportsThemes; }
            set { this.isShowExpressReportsThemes = value; }
        }

        /// <summary>
        /// Optional - ON if to show Advanced (or Basic) designers and reports.  Advanced Reports include Crosstabs, Tabular, Dashboards, Groups and more
        /// </summary>
		public bool IsShowAdvancedReports
		{
			get { return this.isShowAdvancedReports; }
			set { this.isShowAdvancedReports = value; }
		}

		/// <summary>
		/// Optional - ON if allows to show Group Headers formula in wizards.
		/// </summary>
		public bool IsShowGroupHeadersFormulaButton
		{
			get { return this.isShowGroupHeadersFormulaButton; }
			set { this.isShowGroupHeadersFormulaButton = value; }
		}

		/// <summary>
		/// Optional - ON if allow defining custom queries in report designer/wizard.
		/// </summary>
		public bool IsAllowReportCustomSQLObjects
		{
			get { return this.isAllowReportCustomSqlObjects; }
			set { this.isAllowReportCustomSqlObjects = value; }
		}

        /// <summary>
        /// Optional - comma-deliniated list of data sources to exclude from allowing defining custom queries
        /// </summary>
        public string ExcludeDataSourcesReportCustomSQL
        {
            get { return this.excludeDataSourcesReportCustomSQL; }
            set { this.excludeDataSourcesReportCustomSQL = value; }
        }

		/// <summary>
		/// Optional - ON limits categories to a single ParentId/field combination.
		/// </summary>
		public bool IsOneCategoryLimit
		{
			get { return this.isOneCategoryLimit; }
			set { this.isOneCategoryLimit = value; }
		}

		/// <summary>
		/// Optional - ON aggregates value column to record level.
		/// </summary>
		public bool IsAggregateRecordLevel
		{
			get { return this.isAggregateRecordLevel; }
			set { this.isAggregateRecordLevel = value; }
		}

		/// <summary>
		/// Optional - ON if cache services.
		/// </summary>
		public bool IsCacheServices
		{
			get { return this.isCacheServices; }
			set { this.isCacheServices = value; }
		}

		/// <summary>
		/// Optional - Custom url/control to display to select recipients.
		/// </summary>
		public string SchedulerRecipientWindow
		{
			get { return this.schedulerRecipientWindow; }
			set { this.schedulerRecipientWindow = value; }
		}

		/// <summary>
		/// Optional - ON if show reply to and edit header labels.
		/// </summary>
		public bool IsSchedulerShowReplyTo
		{
			get { return this.isSchedulerShowReplyTo; }
			set { this.isSchedulerShowReplyTo = value; }
		}

		/// <summary>
		/// Optional - ON if a non standard filter window exists
		/// </summary>
		public bool HasFilterExecutionWindow
		{
			get
			{
				ParameterString ps = new ParameterString(this.FilterExecutionWindow);
				// Custom means the parameter string has a non-blank "control" or "url" entry in
				// ';'-separated form.
				return !String.IsNullOrWhiteSpace(ps.GetParam("control", ';')) || !String.IsNullOrWhiteSpace(ps.GetParam("url", ';'));
			}
		}

		/// <summary>
		/// Optional - custom url to display in popup
		/// </summary>
		public string FilterExecutionWindow
		{
			get { return this.filterExecutionWindow; }
			set { this.filterExecutionWindow = value; }
		}

		/// <summary>
		/// Optional - true if user wants to show Download to Microsoft Excel and BinaryFileResponse integration for IE7+
		/// </summary>
		public bool IsShowIeDownloadButton
		{
			get { return this.isShowIeDownloadButton; }
			set { this.isShowIeDownloadButton = value; }
		}

		/// <summary>
		/// Optional - true if downloadbuttons on html viewer are to be show using the Infragistics Toolbar / Menu engine.
		/// </summary>
		public wrUiManagedShowType IsShowHtmlToolbar
		{
			get { return this.isShowHtmlToolbar; }
			set { this.isShowHtmlToolbar = value; }
		}


		/// <summary>
		/// Optional - true if deleting reports from the report manager should extend the deletion process to associated schedule reports
		/// </summary>
		public bool IsDeleteSchedulesUponReportDeletion
		{
			get { return this.isDeleteSchedulesUponReportDeletion; }
			set { this.isDeleteSchedulesUponReportDeletion = value; }
		}


		/// <summary>
		/// Optional - true if users allow users to have multiple simultaneous sessions.
		/// </summary>
		public bool AllowMultipleSessions
		{
			get { return this.allowMultipleSessions; }
			set { this.allowMultipleSessions = value; }
		}

        /// <summary>
        /// Optional - true if Computation using Weak algorithms (e.g. MD%) are allowed on FIPS computers
        /// </summary>
        public bool AllowMD5OnFIPS
        {
            get { return this.allowMD5onFIPS; }
            set { this.allowMD5onFIPS = value; }
        }


		/// <summary>
		/// Optional - true if users are able to make end scheduled runs using the 'No End' selection.
		/// </summary>
		public bool IsShowScheduleNoEndDate
		{
			get { return this.isShowScheduleNoEndDate; }
			set { this.isShowScheduleNoEndDate = value; }
		}

		/// <summary>
		/// Optional - true if user want intraday scheduling (only used when rewrite on server on)
		/// </summary>
		public bool IsShowScheduleIntradayRecurrence
		{
			get { return this.isShowScheduleIntradayRecurrence; }
			set { this.isShowScheduleIntradayRecurrence = value; }
		}

		/// <summary>
		/// Optional - Temp URL to be used to route images when ExportToURL is not invoked.  Useful for debugging.
		/// </summary>
		public string TempUrl
		{
			get { return this.tempUrl; }
			set { this.tempUrl = value; }
		}

        /// <summary>
        /// Optional - User Preferences storage option
        /// </summary>
        public wrUserPreferenceStorage UserPreferenceStorage
        {
            get { return this.userPreferenceStorage; }
            set { this.userPreferenceStorage = value; }
        }


        /// <summary>
        /// Optional - Adopt Getting Started reports which are found as UserStartupReports and replace the current Getting Started reports in the users Public report list for users who have not opened a report - Up to the maximum user report limit in the role
        /// </summary>
        public bool UserStartupReportOverwriteGettingStarted
        {
            get { return this.userStartupReportOverwriteGettingStarted; }
            set { this.userStartupReportOverwriteGettingStarted = value; }
        }

        /// <summary>
        /// Optional - When multiple Startup Reports are found, specifies the maximum number of Getting Started reports a user is permitted to see based on the users login sequence. 
        /// 1 is the first login.  Set's the staring point of the user versus the maximum number of items displayed to the user
        /// </summary>
        public int UserStartupReportMaxNum
        {
            get { return this.userStartupReportMaxNum; }
            set { this.userStartupReportMaxNum = value; }
        }

        /// <summary>
        /// Optional - Specifies the format of the Excel file
        /// </summary>
        public wrExcelExportTarget ExcelExportTarget
        {
            get { return this.excelExportTarget; }
            set { this.excelExportTarget = value; }
        }

        /// <summary>
        /// Optional - Allow Dependant filters in the report wizards and designers.
        /// </summary>
        public bool AllowDependantFilters
        {
            get { return this.allowDependantFilters; }
            set { this.allowDependantFilters = value; }
        }

		/// <summary>
		/// Optional - Defines the display of other reports when linking to a different report in ExpressView and Crosstab
		/// </summary>
		public wrLinkedReportDisplay LinkedReportDisplay
		{
			get { return this.linkedReportDisplay; }
			set { this.linkedReportDisplay = value; }
		}

        /// <summary>
        /// Optional - A optional parameter to be prefixed to all parameters in the LoadImage Function call, e.g. QuaneVo.LoadImage("param:param1=value1;param:Param2=Value2", 100, 100)
        /// </summary>
        public string LoadImageFuncParamPrefix
        {
            get { return this.loadImageFuncParamPrefix; }
            set { this.loadImageFuncParamPrefix = value; }
        }

		/// <summary>
		/// Optional - Defines the language resource files
		/// </summary>
		public string LanguageFile
		{
			get { return this.languageFile; }
			set { this.languageFile = value; }
		}

		/// <summary>
		/// Optional - enables the help button and source URLs
		/// </summary>
		public bool IsShowHelp
		{
			get { return this.isShowHelp; }
			set { this.isShowHelp = value; }
		}


		/// <summary>
		/// Optional - defines a custom source url for help URLs
		/// </summary>
		public string CustomHelpSource
		{
			get { return this.customHelpSource; }
			set { this.customHelpSource = value; }
		}


		/// <summary>
		/// Optional - ON if reports are able to be scheduled by email.  Does nothing w/o Scheduling turned on.
		/// </summary>
		public bool IsEmailScheduledReports
		{
			get { return this.isEmailScheduledReports; }
			set { this.isEmailScheduledReports = value; }
		}

        /// <summary>
        /// Optional - ON if schedule reports which are Batch Eligible should be available for Batch Execution style reporting.  Prequisite of IsEmailScheduledReports = true
        /// </summary>
        public bool IsEnableBatchReports
        {
            get { return this.isEnableBatchReports; }
            set { this.isEnableBatchReports = value; }
        }

		/// <summary>
		/// Optional - ON if reports are able to be scheduled through the cloud.  Prequisite of IsShowScheduleReports = true
		/// </summary>
		public bool IsShowScheduleDeliveryTypeOptions
		{
			get { return this.isShowScheduleDeliveryTypeOptions; }
			set { this.isShowScheduleDeliveryTypeOptions = value; }
		}


		/// <summary>
		/// Optional - ON if the SecureChannel in .Net Remoting should be used.  When used, any URL referenced in the web.config that is
		/// marshalled as http:// will be coerced to https://
		/// </summary>
		public bool IsUseSecureRemotingChannel
		{
			get { return this.isUseSecureRemotingChannel; }
			set { this.isUseSecureRemotingChannel = value; }
		}


		/// <summary>
		/// Optional - ON if reports the template upload button can be seen and used on Report Schedule Manager.
		/// </summary>
		public bool IsShowTemplateUploadButton
		{
			get { return this.isShowTemplateUploadButton; }
			set { this.isShowTemplateUploadButton = value; }
		}

        /// <summary>
        /// Optional - Turn On to use SVG assets for the app Icons
        /// </summary>
		public bool UseSVGForAppIcons
		{
			get { return this.useSVGForAppIcons; }
			set { this.useSVGForAppIcons = value; }
		}


        /// <summary>
        /// Optional - Maximum number of fields allowed in CrossTab Designer on Groups, Totals, and Pivot Values.  
        /// </summary>
        public int CrossTabMaximumFields
        {
            get { return this.crossTabMaximumFields; }
            set { this.crossTabMaximumFields = value; }
        }



        /// <summary>
        /// Optional - Turn On to display Export buttons along side of the Run Report Viewer
        /// </summary>
        public bool IsShowExportsInTab
        {
            get { return this.isShowExportsInTab; }
            set { this.isShowExportsInTab = value; }
        }

		/// <summary>
		/// Optional - Turn Off scheduling of reports or changing User shedule settings.
		/// </summary>
		public bool IsEnableScheduling
		{
			get { return this.isEnableScheduling; }
			set { this.isEnableScheduling = value; }
		}


		/// <summary>
		/// Optional - ON if filter description be shown on the screen.
		/// </summary>
		public bool IsShowFilterDescription
		{
			get { return this.isShowFilterDescription; }
			set { this.isShowFilterDescription = value; }
		}


		/// <summary>
		/// Optional - Specifies the Type of Filter Execution Window to be displayed
		/// </summary>
		public wrFilterExecutionWindow DefaultFilterExecutionWindow
		{
			get
			{
				// An explicit choice wins. NoValue is derived: Custom when a custom filter window
				// is configured, otherwise Standard.
				if (this.defaultFilterExecutionWindow != wrFilterExecutionWindow.NoValue)
					return this.defaultFilterExecutionWindow;
				else if (!this.HasFilterExecutionWindow)
					return wrFilterExecutionWindow.Standard;
				else
					return wrFilterExecutionWindow.Custom;
			}

			set
			{
				this.defaultFilterExecutionWindow = value;
			}
		}

		/// <summary>
		/// Optional - ON if user can toggle the Filter Execution Window in WRV between Standard and Custom mode
		/// </summary>
		public bool IsChangeableFilterExecutionWindow
		{
			get
			{
				// When never set, toggling is allowed only when there is no custom filter window.
				if (this.isChangeableFilterExecutionWindow.HasValue)
					return this.isChangeableFilterExecutionWindow.Value;

				return !this.HasFilterExecutionWindow;
			}

			set { this.isChangeableFilterExecutionWindow = value; }
		}

		/// <summary>
		/// Optional - true if the report folder tree should only display objects which are physically available to the end user (using the ObjectIdRemote:xxx file)
		/// </summary>
		public bool IgnoreInaccessibleReportFolders
		{
			get { return this.ignoreInaccessibleReportFolders; }
			set { this.ignoreInaccessibleReportFolders = value; }
		}

		/// <summary>
		/// Optional - Uses the metadata, direct database connection, or Admin defined entities and joins to define the Object Category Model (database visibility)
		/// </summary>
		public wrSchemaAccessType SchemaAccessType
		{
			get { return this.schemaAccessType; }
			set { this.schemaAccessType = value; }
		}

		/// <summary>
		/// Optional - Gets or sets server time zone offset.
		/// </summary>
		public decimal? ServerTimeZoneOffset
		{
			get { return this.serverTimeZoneOffset; }
			set { this.serverTimeZoneOffset = value; }
		}

		/// <summary>
		/// This is computed from the TZ offset and converts current server offset to a timezone name, which can be used for the client compute.
		/// This returns a valid timezone name in the IANA standard format (i.e. America/Denver will return the appropriate GMT offset for the btimezone)
		/// </summary>
		public string DefaultClientTimeZoneName
		{
			// A missing offset is treated as 0.
			get { return LanvalinTime.ComputeClientTimeZoneNameFromOffset(this.serverTimeZoneOffset.GetValueOrDefault()).Id; }
		}

		/// <summary>
		/// Optional - Gets or sets client time zone name.  The name can specified as either the IANA standard entry (i.e. America/Denver) or the standard name (e.g. Mountain Standard Time)
		/// </summary>
		public string ClientTimeZoneName
		{
			get
			{
				// Return what ever the client passed, otherwise, return what we would use as the default
				if (!String.IsNullOrEmpty(this.clientTimeZoneName))
					return this.clientTimeZoneName;
				else
					return DefaultClientTimeZoneName;
			}
			set
			{
				if (!String.IsNullOrEmpty(value))
				{
					// An unknown zone name is logged and the setter returns without assigning, so
					// the previous value stays. Null or empty clears the value, and the getter
					// then falls back to the computed default.
					if (LanvalinTime.DateTimeZoneProvider.GetZoneOrNull(value) == null)
					{
						Logger.Instance("Lanvalin Logger").Error("Client Time Zone (" + value + ") is invalid, using system default");
						return;
					}
				}

				this.clientTimeZoneName = value;
			}
		}

		/// <summary>
		/// Optional - ON if external time zone is to be used to convert datetimes to/from Client.
		/// </summary>
		public bool UseExternalTimeZoneConverter
		{
			get { return this.useExternalTimeZoneConverter; }
			set { this.useExternalTimeZoneConverter = value; }
		}

		/// <summary>
		/// Optional - ON if enhanced tooltips are enabled on the wrd/wrw designer.
		/// </summary>
		public bool IsShowEnhancedTooltips
		{
			get { return this.isShowEnhancedTooltips; }
			set { this.isShowEnhancedTooltips = value; }
		}

		/// <summary>
		/// Optional - ON if UploadDownload.aspx options should not available.
		/// </summary>
		public bool IsShowReportUploadDownloadOptions
		{
			get { return this.isShowReportUploadDownloadOptions; }
			set { this.isShowReportUploadDownloadOptions = value; }
		}

		/// <summary>
		/// Optional - ON if interactive html feature can be invoked.
		/// </summary>
		public bool AllowInteractiveHtml
		{
			get { return this.allowInteractiveHtml; }
			set { this.allowInteractiveHtml = value; }
		}

		/// <summary>
		/// Optional - ON if interactive html is allowed in scheduled email. This use minimum functionality.
		/// </summary>
		public bool AllowHtmlInScheduledEmails
		{
			get { return this.allowHtmlInScheduledEmails; }
			set { this.allowHtmlInScheduledEmails = value; }
		}

		/// <summary>
		/// Optional - ON if beginning to show data mapping dock is open.
		/// </summary>
		public bool DefaultIsDockOpen
		{
			get { return this.defaultIsDockOpen; }
			set { this.defaultIsDockOpen = value; }
		}

		/// <summary>
		/// Optional - Set the beginning dock placement, top, bottom, left, or right.
		/// </summary>
		public wrDockLocation DockPlacement
		{
			get { return this.dockPlacement; }
			set { this.dockPlacement = value; }
		}

		/// <summary>
		/// Optional - CSS for layout and theme.
		/// </summary>
		public string CssTheme
		{
			get { return this.cssTheme; }
			set { this.cssTheme = value; }
		}

		/// <summary>
		/// Optional - Allow user to execute Save to Repository.  This also hides the original report from the Publisher
		/// </summary>
		public bool AllowExecuteSaveToDesign
		{
			get { return this.allowExecuteSaveToDesign; }
			set { this.allowExecuteSaveToDesign = value; }
		}

		/// <summary>
		/// Optional - Allow User to Create conventional Basic (standard) reports, crosstabs or express view reports, etc.
		/// </summary>
		public bool UserAllowUserReports
		{
			get { return this.userAllowUserReports; }
			set { this.userAllowUserReports = value; }
		}

		/// <summary>
		/// Optional - Gets or sets maximum number of chart points.
		/// </summary>
		public int MaxNumberOfChartPoints
		{
			get { return this.maxNumberOfChartPoints; }
			set { this.maxNumberOfChartPoints = value; }
		}

		/// <summary>
		/// Optional - Gets or sets default font.
		/// </summary>
		public string DefaultFont
		{
			get { return this.defaultFont; }
			set { this.defaultFont = value; }
		}

		/// <summary>
		/// Optional - Gets or sets default font size.
		/// </summary>
		public int DefaultFontSize
		{
			get { return this.defaultFontSize; }
			set { this.defaultFontSize = value; }
		}

		/// <summary>
		/// Optional - Gets or sets default chart font.
		/// </summary>
		public string DefaultChartFont
		{
			get { return this.defaultChartFont; }
			set { this.defaultChartFont = value; }
		}

		/// <summary>
		/// Optional - Gets or sets ReportListCacheEnabled.
		/// </summary>
		public bool IsReportListCacheEnabled
		{
			get { return this.isReportListCacheEnabled; }
			set { this.isReportListCacheEnabled = value; }
		}

		/// <summary>
		/// Optional - Gets or sets ReportXmlCacheEnabled.
		/// </summary>
		public bool IsReportXmlCacheEnabled
        {
            get { return this.isReportXmlCacheEnabled; }
            set { this.isReportXmlCacheEnabled = value; }
        }

		/// <summary>
		/// Optional - Report Xml cache can never be true for API or Admin, so check here to override to false.
		/// </summary>
		public bool EffectiveReportXmlCacheEnabled
		{
			get
			{
				// Always off for API calls and the Admin setup, whatever the stored flag.
				if (PageInfo.IsApi || pageInfo.SetupData.IsAdmin)
				{
					return false;
				}
				else
				{
					return this.isReportXmlCacheEnabled;
				}
			}
		}

		/// <summary>
		/// Optional - Gets or sets ReportXmlCacheTimeout in minutes.
		/// </summary>
		public int ReportXmlCacheTimeout
		{
			get { return this.reportXmlCacheTimeout; }
			set { this.reportXmlCacheTimeout = value; }
		}

		/// <summary>
		/// Optional - True is web farm support is enabled.
		/// </summary>
		public bool IsWebFarmSupport
		{
			get { return this.isWebFarmSupport; }
			set { this.isWebFarmSupport = value; }
		}

		/// <summary>
		/// Optional - True to refresh a dashboard when a filter in a URL Item is changed with the No button.
		/// </summary>
		public bool IsSilentDashboardRefresh
		{
			get { return this.isSilentDashboardRefresh; }
			set { this.isSilentDashboardRefresh = value; }
		}

		/// <summary>
		/// Optional - Gets or sets min tile width.
		/// </summary>
		public int MinTileWidth
		{
			get { return this.minTileWidth; }
			set { this.minTileWidth = value; }
		}

		/// <summary>
		/// Optional - Gets or sets min desktop width.
		/// </summary>
		public int MinDesktopWidth
		{
			get { return this.minDesktopWidth; }
			set { this.minDesktopWidth = value; }
		}

		/// <summary>
		/// Optional - Gets or sets MaxJobExecutionMinutes is the maximum number of minutes that an execution is allowed to run, 0 if unlimited.
		/// </summary>
		public int MaxJobExecutionMinutes
		{
			get { return this.maxJobExecutionMinutes; }
			set { this.maxJobExecutionMinutes = value; }
		}

		/// <summary>
		/// Optional - Gets or sets Aggregate and group in database.
		/// </summary>
		public bool IsAggregateAndGroupInDatabase
		{
			get { return this.isAggregateAndGroupInDatabase; }
			set { this.isAggregateAndGroupInDatabase = value; }
		}

		/// <summary>
		/// Optional - for MDX databases only. Allow formula tree logic to be pushed to the database engine.
		/// </summary>
		public bool EvaluateFormulasInDatabase
		{
			get { return this.evaluateFormulasInDatabase; }
			set { this.evaluateFormulasInDatabase = value; }
		}

		/// <summary>
		/// Optional - Gets or sets IsShowBrowserOutOfDateWarning is true if the warning should be show when an out of date browser is being used.
		/// </summary>
		public bool IsShowBrowserOutOfDateWarning
		{
			get { return this.isShowBrowserOutOfDateWarning; }
			set { this.isShowBrowserOutOfDateWarning = value; }
		}

		/// <summary>
		/// Optional - Gets or sets CanJoinTransformObjectsInDb.
		/// </summary>
		public bool CanJoinTransformObjectsInDb
		{
			get { return this.canJoinTransformObjectsInDb; }
			set { this.canJoinTransformObjectsInDb = value; }
		}

		/// <summary>
		/// Optional - Are Date Functions Loaded
		/// </summary>
		public bool AreDateFunctionsLoaded
		{
			get { return this.areDateFunctionsLoaded; }
			set { this.areDateFunctionsLoaded = value; }
		}

		/// <summary>
		/// Optional - Are Formula Functions Loaded
		/// </summary>
		public bool AreFormulaFunctionsLoaded
		{
			get { return this.areFormulaFunctionsLoaded; }
			set { this.areFormulaFunctionsLoaded = value; }
		}

		/// <summary>
		/// Optional - Gets or sets VersionNumber.
		/// NOTE: Unfortunately, this is written to the database and shows up in catdb.
		/// While it would seem this should be read only, and a stand alone function,
		/// there has been the possibility that this was used to INSERT a value into
		/// the database upon initial setup because of the swfactory check.
		/// Removing it or making it read only will possibly be a breaking change.
		/// </summary>
		public string VersionNumber
		{
			get { return this.versionNumber; }
			set { this.versionNumber = value; }
		}

		/// <summary>
		/// Optional - MS SQL data provider.
		/// </summary>
		public DbInfo MsSql
		{
			get
			{
				// Each provider is created on first access with built-in defaults. LoadData and
				// CopySettings then overwrite its fields.
				if (this.msSql == null)
				{
					this.msSql = new DbInfo();
					this.msSql.Provider = DefaultMsSqlProvider;
					this.msSql.TableSchema = DefaultMsSqlProviderTableSchema;
					this.msSql.ViewSchema = DefaultMsSqlProviderViewSchema;
					this.msSql.FunctionSchema = DefaultMsSqlProviderFunctionSchema;
					this.msSql.ProcedureSchema = DefaultMsSqlProviderProcedureSchema;
				}
				return this.msSql;
			}
		}

		/// <summary>
		/// Optional - MySQL data provider.
		/// </summary>
		public DbInfo MySql
		{
			get
			{
				if (this.mySql == null)
				{
					this.mySql = new DbInfo();
					this.mySql.Provider = DefaultMySqlProvider;
					this.mySql.TableSchema = DefaultMySqlProviderTableSchema;
					this.mySql.ViewSchema = DefaultMySqlProviderViewSchema;
					this.mySql.FunctionSchema = DefaultMySqlProviderFunctionSchema;
					this.mySql.ProcedureSchema = DefaultMySqlProviderProcedureSchema;
				}
				return this.mySql;
			}
		}

		/// <summary>
		/// Optional - ODBC data provider.
		/// </summary>
		public DbInfo ODBC
		{
			get
			{
				if (this.odbc == null)
				{
					this.odbc = new DbInfo();
					this.odbc.Provider = DefaultODBCProvider;
					this.odbc.TableSchema = DefaultODBCProviderTableSchema;
					this.odbc.ViewSchema = DefaultODBCProviderViewSchema;
					this.odbc.FunctionSchema = DefaultODBCProviderFunctionSchema;
					this.odbc.ProcedureSchema = DefaultODBCProviderProcedureSchema;
				}
				return this.odbc;
			}
		}

		/// <summary>
		/// Optional - Oracle data provider.
		/// </summary>
		public DbInfo Oracle
		{
			get
			{
				if (this.oracle == null)
				{
					this.oracle = new DbInfo();
					this.oracle.Provider = DefaultOracleProvider;
					this.oracle.TableSchema = DefaultOracleProviderTableSchema;
					this.oracle.ViewSchema = DefaultOracleProviderViewSchema;
					this.oracle.FunctionSchema = DefaultOracleProviderFunctionSchema;
					this.oracle.ProcedureSchema = DefaultOracleProviderProcedureSchema;
				}
				return this.oracle;
			}
		}

		/// <summary>
		/// Optional - Postgres data provider.
		/// </summary>
		public DbInfo Postgres
		{
			get
			{
				if (this.postgres == null)
				{
					this.postgres = new DbInfo();
					this.postgres.Provider = DefaultPostgresProvider;
					this.postgres.TableSchema = DefaultPostgresProviderTableSchema;
					this.postgres.ViewSchema = DefaultPostgresProviderViewSchema;
					this.postgres.FunctionSchema = DefaultPostgresProviderFunctionSchema;
					this.postgres.ProcedureSchema = DefaultPostgresProviderProcedureSchema;
				}
				return this.postgres;
			}
		}

		/// <summary>
		/// Optional - DB2 data provider.
		/// </summary>
		public DbInfo DB2
		{
			get
			{
				if (this.db2 == null)
				{
					this.db2 = new DbInfo();
					this.db2.Provider = "IBM.Data.DB2";
					this.db2.TableSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"TABLE\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
					this.db2.ViewSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"VIEW\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
					this.db2.FunctionSchema = "";
					this.db2.ProcedureSchema = "Collection:\"Procedures\", Restrictions:[null, null, null, null], NameColumn:\"PROCEDURE_NAME\", SchemaColumn:\"PROCEDURE_SCHEMA\"";
				}
				return this.db2;
			}
		}

		/// <summary>
		/// Optional - Informix data provider.
		/// </summary>
		public DbInfo Informix
		{
			get
			{
				if (this.informix == null)
				{
					this.informix = new DbInfo();
					this.informix.Provider = "IBM.Data.DB2";
					this.informix.TableSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"TABLE\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
					this.informix.ViewSchema = "Collection:\"Tables\", Restrictions:[null, null, null, \"VIEW\"], NameColumn:\"TABLE_NAME\", SchemaColumn:\"TABLE_SCHEMA\"";
					this.informix.FunctionSchema = "";
					this.informix.ProcedureSchema = "Collection:\"Procedures\", Restrictions:[null, null, null, null], NameColumn:\"PROCEDURE_NAME\", SchemaColumn:\"PROCEDURE_SCHEMA\"";
				}
				return this.informix;
			}
		}

		/// <summary>
		/// CData data provider.
		/// </summary>
		public DbInfo CData(string dbType)
		{
			// A new connector is built on every call, so nothing is cached here.
			CDataConnect cdc = new CDataConnect(this.pageInfo, null, dbType);
			return cdc.ConfigData.dbInfo;
		}

		/// <summary>
		/// Optional - ETL Report Folder.
		/// </summary>
		public string EtlReportPath
		{
			get
			{
				// An empty ETL path falls back to the report path.
				return !String.IsNullOrEmpty(this.etlReportPath) ? this.etlReportPath : this.ReportPath;
			}
			set
			{
				this.etlReportPath = value;
			}
		}

		/// <summary>
		/// Optional - ETL Report Folder.
		/// </summary>
		public string EtlReportFolder
		{
			get
			{
				return this.etlReportFolder;
			}
			set
			{
				if (String.IsNullOrEmpty(value))
				{
					// An empty value inherits the parent's folder. This dereferences parent.
					this.etlReportFolder = this.parent.etlReportFolder;
				}
				else
				{
					this.etlReportFolder = value;
				}
			}
		}

		/// <summary>
		/// Optional - Lanvalin license string.
		/// </summary>
		public string LicenseKey
		{
			get
			{
				return this.licenseKey;
			}
			set
			{
				this.licenseKey = value;
				// The License object is rebuilt whenever the key is set, so License always matches
				// LicenseKey set through this property.
				this.license = new License(this.licenseKey);
			}
		}

		/// <summary>
		/// Lanvalin license object.
		/// </summary>
		public License License
		{
			get
			{
				return this.license;
			}
		}


		/// <summary>
		/// Derives the stored hash from the salt text and password with Rfc2898DeriveBytes at its
		/// default iteration count and hash. The result is the Base64 of the 16 derived bytes: 16
		/// bytes always encode to 24 characters. The salt string's ASCII bytes are the salt, so the
		/// 12-character salt text stored in the password must be passed back exactly.
		/// </summary>
		private string PasswordHasher(string salt, string unhashedPassword)
		{
			TripleDESCryptoServiceProvider Cipher = new TripleDESCryptoServiceProvider();

			Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(unhashedPassword,
				UTF8Encoding.ASCII.GetBytes(salt));

			// The cipher is used only to hold the 16 derived bytes. Nothing is encrypted with it,
			// and the returned text is just those key bytes encoded.
			Cipher.Key = derive.GetBytes(16);

			string pwout = Convert.ToBase64String(Cipher.Key);

			return pwout;
		}

		/// <summary>
		/// Any text longer than 13 characters that starts with '[' and ends with ']' counts as
		/// hashed. A plain password shaped like that is therefore treated as already hashed by
		/// CheckPassword and EncryptPassword. This throws on a null argument.
		/// </summary>
		public bool IsHashedPassword(string pwd)
		{
			// check length
			if (pwd.Length <= 13)
				return false;
			// check encapsulation
			if ((pwd[0] != '[') || (pwd[pwd.Length - 1] != ']'))
				return false;

			return true;
		}

		public bool CheckPassword(string userInput, string currentPassword)
		{
			if (IsHashedPassword(currentPassword))
			{
				// The salt is the 12 characters after '['. EncryptPassword makes 9 random bytes,
				// and 9 bytes always Base64-encode to exactly 12 characters with no padding.
				string salt = currentPassword.Substring(1, 12);
				string hashedUserPassword = this.PasswordHasher(salt, userInput);
				// Rebuilds the stored form from the same salt and the user's input, and matches
				// the whole string, brackets included.
				return ("[" + salt + hashedUserPassword + "]" == currentPassword);
			}
			else
			{

				// A value not in the hashed format is compared as plain text, so settings written
				// before hashing was applied still validate.
				return (userInput == currentPassword);
			}
		}



		/// <summary>
		/// Hashes only when the value is not already in the bracketed form, so calling this twice
		/// does not hash a hash. The output is "[" + 12-char salt + 24-char hash + "]", 38
		/// characters.
		/// </summary>
		public string EncryptPassword(string unhashedPW)
		{
			if (!IsHashedPassword(unhashedPW))
			{
				// 9 bytes gives a 12-character Base64 salt with no '=' padding, which is what
				// CheckPassword's Substring(1, 12) relies on. Changing the length breaks checking
				// of every stored password.
				var salt = Convert.ToBase64String(CreateRandomSalt(9));
				var hashedPW = this.PasswordHasher(salt, unhashedPW);

				return ("[" + salt + hashedPW + "]");
			}

			return unhashedPW;
		}
		/// <summary>
		/// Lengths below 2 are raised to 1 byte. GetNonZeroBytes fills the buffer with bytes from 1
		/// to 255 only.
		/// </summary>
		private static byte[] CreateRandomSalt(int length)
		{
			// Create a buffer
			var rng = new RNGCryptoServiceProvider();
			byte[] randomBytes = new byte[length > 1 ? length : 1];

			// Create a new salt
			rng.GetNonZeroBytes(randomBytes);
			// Return the bytes.
			return (randomBytes);
		}

		// ===== private methods =====

		///////////////// SaveData //////////////
		/// <summary>
		/// This method save parameter data from data set for one "general" element to database..
		/// It useresult in sending edit user maintenance (find parameter value and save to database)
		/// </summary>
		/// <param name="ds">input dataset</param>
		public void SaveData(DataSet ds)
		{
			// SetItem writes to Rows[0]. The row added here is that row only when the "general"
			// table held no rows before. The "chartcolor" table is fetched but not written.
			this.dt = ds.Tables["general"];

			System.Data.DataTable dtChartColors = ds.Tables["chartcolor"];

			DataRow r = this.dt.NewRow();
			this.dt.Rows.Add(r);

			this.SetItem("activeroleid", this.activeRoleId, this.parent.activeRoleId);
			this.SetItem("safemode", this.SafeMode, this.parent.SafeMode);
			this.SetItem("filterdropdownobjecttenancy", this.filterDropdownObjectTenancy, this.parent.filterDropdownObjectTenancy);
			this.SetItem("reportlistcacheenabled", this.IsReportListCacheEnabled, this.parent.IsReportListCacheEnabled);
			this.SetItem("reportxmlcacheenabled", this.IsReportXmlCacheEnabled, this.parent.IsReportXmlCacheEnabled);
			this.SetItem("reportxmlcachetimeout", this.ReportXmlCacheTimeout, this.parent.ReportXmlCacheTimeout);
			this.SetItem("datefunctionsloaded", this.AreDateFunctionsLoaded, this.parent.AreDateFunctionsLoaded);
			this.SetItem("formulafunctionsloaded", this.AreFormulaFunctionsLoaded, this.parent.AreFormulaFunctionsLoaded);
			// The current assembly version is compared with the parent's, so a version change is
			// written even if the property was never set.
			this.SetItem("versionnumber", Utilities.GetVersionString(), this.parent.versionNumber);
			this.SetItem("userid", this.UserId, this.parent.UserId);
			this.SetItem("password", this.Password, this.parent.Password);
			this.SetItem("restkey", this.RESTKey, this.parent.RESTKey);
			this.SetItem("reportpath", this.ReportPath, this.parent.ReportPath);
			this.SetItem("aliasallentities", this.AliasAllEntities, this.parent.AliasAllEntities);
			this.SetItem("allowhomedirect", this.AllowHomeDirect, this.parent.AllowHomeDirect);
			this.SetItem("allowhtmloutput", this.AllowHtmlOutput, this.parent.AllowHtmlOutput);
			this.SetItem("allowexceloutput", this.AllowExcelOutput, this.parent.AllowExcelOutput);
			this.SetItem("allowpdfoutput", this.AllowPdfOutput, this.parent.AllowPdfOutput);
			this.SetItem("allowrtfoutput", this.AllowRtfOutput, this.parent.AllowRtfOutput);
			this.SetItem("allowcsvoutput", this.AllowCsvOutput, this.parent.AllowCsvOutput);
			this.SetItem("writebomtocsv", this.WriteBOMtoCsv, this.parent.WriteBOMtoCsv);

			// A null default forces the write, so this comparison is what keeps an unchanged value
			// out of the row. The value is stored as the export type's text, which
			// Utilities.GetExportType reads back.
			if (this.defaultOutputType != this.parent.defaultOutputType)
				this.SetItem("defaultoutputtype", Utilities.GetExportTypeText(this.DefaultOutputType), null);

			// Stored as "Run" or "Export" text, which LoadData compares against "Run".
			if (this.reportTreeShortcutRun != this.parent.reportTreeShortcutRun)
				this.SetItem("reporttreeshortcut", this.ReportTreeShortcutRun ? "Run" : "Export", null);

			this.SetItem("writelog", this.IsWriteLog, this.parent.IsWriteLog);
			this.SetItem("logginglevel", this.LoggingLevel, this.parent.LoggingLevel);
			// Stored as lowercase hex for GetHexItem. Example: 65535 becomes "ffff".
			this.SetItem("loggingflags", this.LoggingFlags.ToString("x"), this.parent.LoggingFlags.ToString("x"));
			this.SetItem("customcode", this.CustomCode, this.parent.CustomCode);
			this.SetItem("dateformat", this.DateFormat, this.parent.DateFormat);
			this.SetItem("timeformat", this.TimeFormat, this.parent.TimeFormat);
			this.SetItem("datetimeformat", this.DateTimeFormat, this.parent.DateTimeFormat);
			this.SetItem("datetimetreatedas", this.DateTimeTreatedAs, this.parent.DateTimeTreatedAs);
			this.SetItem("readfiltervalues", this.IsReadFilterValues, this.parent.IsReadFilterValues);
			this.SetItem("dbtimeout", this.DbTimeout, this.parent.DbTimeout);
			this.SetItem("dbrowlimit", this.DbRowLimit, this.parent.DbRowLimit);
			this.SetItem("dbrowlimitstepsize", this.DbRowLimitStepSize, this.parent.DbRowLimitStepSize);
			this.SetItem("visualizationdbrowlimit", this.VisualizationDbRowLimit, this.parent.VisualizationDbRowLimit);
			this.SetItem("calltypeparamname", this.CallTypeParamName, this.parent.CallTypeParamName);
			this.SetItem("columnparamname", this.ColumnParamName, this.parent.ColumnParamName);
			this.SetItem("filterparamname", this.FilterParamName, this.parent.FilterParamName);
			this.SetItem("fullfilterparamname", this.FullFilterParamName, this.parent.FullFilterParamName);
			this.SetItem("sortparamname", this.SortParamName, this.parent.SortParamName);
			this.SetItem("datacategoryparamname", this.DataCategoryParamName, this.parent.DataCategoryParamName);
			this.SetItem("objectidparamname", this.ObjectIdParamName, this.parent.ObjectIdParamName);
			this.SetItem("dbrowlimitparamname", this.DbRowLimitParamName, this.parent.DbRowLimitParamName);
			this.SetItem("dbrowrangestartparamname", this.DbRowRangeStartParamName, this.parent.DbRowRangeStartParamName);
			this.SetItem("dbrowrangeendparamname", this.DbRowRangeEndParamName, this.parent.DbRowRangeEndParamName);
			this.SetItem("showgrid", this.IsShowGrid, this.parent.IsShowGrid);
			this.SetItem("debugging", this.IsDebugging, this.parent.IsDebugging);
			this.SetItem("performancetesting", this.IsPerformanceTesting, this.parent.IsPerformanceTesting);
			this.SetItem("debugextractionpassword", this.DebugExtractionPassword, this.parent.DebugExtractionPassword);
			this.SetItem("showpdftemplate", this.IsShowPdfTemplate, this.parent.IsShowPdfTemplate);
			this.SetItem("dashboardpromptatexecution", this.IsDashboardPromptAtExecution, this.parent.IsDashboardPromptAtExecution);
			this.SetItem("dashboardshowurlitembutton", this.IsDashboardShowUrlItemButton, this.parent.IsDashboardShowUrlItemButton);
			this.SetItem("showchartwizard", this.IsShowChartWizard, this.parent.IsShowChartWizard);
			
			this.SetItem("showmapwizard", this.IsShowMapWizard, this.parent.IsShowMapWizard);
			this.SetItem("showgooglemapwizard", this.IsShowGoogleMapWizard, this.parent.IsShowGoogleMapWizard);

			this.SetItem("webrequestkeepalive", this.WebRequestKeepAlive, this.parent.WebRequestKeepAlive);
			this.SetItem("webrequestprotocolversion", this.WebRequestProtocolVersion, this.parent.WebRequestProtocolVersion);
			this.SetItem("showgaugewizard", this.IsShowGaugeWizard, this.parent.IsShowGaugeWizard);
			this.SetItem("maptermssignature", this.MapTermsSignature, this.parent.MapTermsSignature);
			this.SetItem("showlinkreport", this.IsShowLinkReport, this.parent.IsShowLinkReport);
			this.SetItem("showlinkreportfields", this.IsShowLinkReportFields, this.parent.IsShowLinkReportFields);
			this.SetItem("showlinkreportFormula", this.IsShowLinkReportFormula, this.parent.IsShowLinkReportFormula);
			this.SetItem("linkedreportdisplay", this.LinkedReportDisplay, this.parent.LinkedReportDisplay);
			this.SetItem("showlinkaction", this.IsShowLinkAction, this.parent.IsShowLinkAction);
			this.SetItem("showinsertimage", this.IsShowInsertImage, this.parent.IsShowInsertImage);
			this.SetItem("expirationdate", this.ExpirationDateStr, this.parent.ExpirationDateStr);
			this.SetItem("htmlpaging", this.IsHtmlPaging, this.parent.IsHtmlPaging);
			this.SetItem("allowearlypagebreak", this.AllowEarlyPageBreak, this.parent.AllowEarlyPageBreak);
			this.SetItem("windowheight", this.WindowHeight, this.parent.WindowHeight);
			this.SetItem("windowwidth", this.WindowWidth, this.parent.WindowWidth);
			this.SetItem("separatorsymbol", this.SeparatorSymbol, this.parent.SeparatorSymbol);
			this.SetItem("currencysymbol", this.CurrencySymbol, this.parent.CurrencySymbol);
			this.SetItem("decimalsymbol", this.DecimalSymbol, this.parent.DecimalSymbol);
			// Saves the raw flag, not IsDataMapping. Under an Admin setup that getter reports
			// false and would otherwise persist false.
			this.SetItem("datamapping", this.IsDataMappingActual , this.parent.IsDataMappingActual);
			this.SetItem("showjoinfields", this.IsShowJoinFields, this.parent.IsShowJoinFields);
			this.SetItem("detectjoinedobjects", this.IsDetectJoinedObjects, this.parent.IsDetectJoinedObjects);
			this.SetItem("enablespecialcartesianprocessing", this.IsEnableSpecialCartesianProcessing, this.parent.IsEnableSpecialCartesianProcessing);
			this.SetItem("includenotfilternullvalues", this.IsIncludeNotFilterNullValues, this.parent.IsIncludeNotFilterNullValues);
			this.SetItem("temppath", this.TempPath, this.parent.TempPath);
			this.SetItem("tempcloudservice", this.TempCloudService, this.parent.TempCloudService);
			this.SetItem("datacloudservice", this.DataCloudService, this.parent.DataCloudService);
			this.SetItem("showschedulereports", this.IsShowScheduleReports, this.parent.IsShowScheduleReports);
			this.SetItem("showschedulereportsmanager", this.IsShowScheduleReportsManager, this.parent.IsShowScheduleReportsManager);
			this.SetItem("schedulemanagerviewlevel", this.ScheduleManagerViewLevel, this.parent.ScheduleManagerViewLevel);
			this.SetItem("cachevisibilitylevel", this.CacheVisibilityLevel, this.parent.CacheVisibilityLevel);
			this.SetItem("showschedulereportsemail", this.IsShowScheduleReportsEmail, this.parent.IsShowScheduleReportsEmail);
			this.SetItem("scheduleremotinghost", this.ScheduleRemotingHost, this.parent.ScheduleRemotingHost);
			this.SetItem("synchronousremotinghost", this.SynchronousRemotingHost, this.parent.SynchronousRemotingHost);
			this.SetItem("schedulerqueueservice", this.SchedulerQueueService, this.parent.SchedulerQueueService);
			this.SetItem("reportscheduleemailsubject", this.ReportScheduleEmailSubject, this.parent.ReportScheduleEmailSubject);
			this.SetItem("reportscheduleemailbody", this.ReportScheduleEmailBody, this.parent.ReportScheduleEmailBody);
			this.SetItem("renewsession", this.IsRenewSession, this.parent.IsRenewSession);
			this.SetItem("passwordrequirement", this.PasswordRequirement, this.parent.PasswordRequirement);
			this.SetItem("executeremotely", this.IsExecuteRemotely, this.parent.IsExecuteRemotely);
			this.SetItem("executioncache", this.UseExecutionCache, this.parent.UseExecutionCache);
			this.SetItem("accessdatasourcesremotely", this.IsAccessDataSourcesRemotely, this.parent.IsAccessDataSourcesRemotely);
			this.SetItem("maxtempfileage", this.MaxTempFileAge, this.parent.MaxTempFileAge);
			this.SetItem("allowexecutenewfilters", this.AllowExecuteNewFilters, this.parent.AllowExecuteNewFilters);
			this.SetItem("externalinterface", this.ExternalInterface, this.parent.ExternalInterface);
			this.SetItem("decimalplaces", this.DecimalPlaces, this.parent.DecimalPlaces);
			this.SetItem("currencydecimalplaces", this.CurrencyDecimalPlaces, this.parent.CurrencyDecimalPlaces);
			this.SetItem("applygeneralformatdecimalplaces", this.ApplyGeneralFormatDecimalPlaces, this.parent.ApplyGeneralFormatDecimalPlaces);
			this.SetItem("applygeneralcurrencyrightalignment", this.ApplyGeneralCurrencyRightAlignment, this.parent.ApplyGeneralCurrencyRightAlignment);
			this.SetItem("chartcolors", this.chartColors, this.parent.chartColors);
			this.SetItem("geochartmapkey", this.geochartMapKey, this.parent.geochartMapKey);
			this.SetItem("mapcolors", this.mapColors, this.parent.mapColors);
			this.SetItem("googlemapcolors", this.googleMapColors, this.parent.googleMapColors);
			this.SetItem("googlemapjsapikey", this.GoogleMapJSAPIKey, this.parent.GoogleMapJSAPIKey);
			// The field is saved, not the property, so the fallback to the JS key is never
			// persisted as a separate geocode key.
			this.SetItem("googlemapgeocodeapikey", this.googleMapGeocodeAPIKey, this.parent.googleMapGeocodeAPIKey);
			this.SetItem("gaugecolors", this.gaugeColors, this.parent.gaugeColors);
			this.SetItem("showgroupfilters", this.IsShowGroupFilters, this.parent.IsShowGroupFilters);
			this.SetItem("showtopn", this.IsShowTopN, this.parent.IsShowTopN);
			this.SetItem("showjoinswindow", this.IsShowJoinsWindow, this.parent.IsShowJoinsWindow);
			this.SetItem("showadvancedjoins", this.IsShowAdvancedJoins, this.parent.IsShowAdvancedJoins);
			this.SetItem("showcomplexjoins", this.IsShowComplexJoins, this.parent.IsShowComplexJoins);
			this.SetItem("showcategoryalias", this.IsShowCategoryAlias, this.parent.IsShowCategoryAlias);
			this.SetItem("showeventswindow", this.IsShowEventsWindow, this.parent.IsShowEventsWindow);
			this.SetItem("showsqlwindow", this.IsShowSQLWindow, this.parent.IsShowSQLWindow);
			this.SetItem("showreportparameterswindow", this.IsShowReportParametersWindow, this.parent.IsShowReportParametersWindow);
			this.SetItem("showcrosstabreports", this.IsShowCrosstabReports, this.parent.IsShowCrosstabReports);
			this.SetItem("showcrosstabwizard", this.IsShowCrosstabWizard, this.parent.IsShowCrosstabWizard);
			this.SetItem("showdashboardreports", this.IsShowDashboardReports, this.parent.IsShowDashboardReports);
			this.SetItem("showchainedreports", this.IsShowChainedReports, this.parent.IsShowChainedReports);
			this.SetItem("showexpressviews", this.IsShowExpressViews, this.parent.IsShowExpressViews);
			this.SetItem("showtutorialexpressview", this.IsShowTutorialExpressView, this.parent.IsShowTutorialExpressView);
			this.SetItem("showtipsexpressview", this.IsShowTipsExpressView, this.parent.IsShowTipsExpressView);
			this.SetItem("allowexpressviewliveedit", this.IsAllowExpressViewLiveEdit, this.parent.IsAllowExpressViewLiveEdit);
            this.SetItem("expressviewdatafieldsdisplay", this.expressViewDataFieldsDisplay, this.parent.expressViewDataFieldsDisplay);
			this.SetItem("expressviewjoinalgorithm", this.ExpressviewJoinAlgorithm, this.parent.ExpressviewJoinAlgorithm);
            // The raw theme name is saved. The property returns null when the theme does not
            // exist.
            this.SetItem("expressviewdefaultformattheme", this.expressViewDefaultFormatTheme, this.parent.expressViewDefaultFormatTheme);
			this.SetItem("showdashboardnewvisualizationbutton", this.IsShowDashboardNewVisualizationButton, this.parent.IsShowDashboardNewVisualizationButton);
			// Saved as the enum name text, which LoadData parses case-insensitively.
			this.SetItem("datafieldssearchmode", this.dataFieldsSearchMode.ToString(), this.parent.dataFieldsSearchMode.ToString());
			this.SetItem("usesampledatafordashboardvisualizationdesign", this.IsUseSampleDataForDashboardVisualizationDesign, this.parent.IsUseSampleDataForDashboardVisualizationDesign);
			this.SetItem("showexpressreports", this.IsShowExpressReports, this.parent.IsShowExpressReports);
			this.SetItem("showexpressreportsgrouping", this.IsShowExpressReportsGrouping, this.parent.IsShowExpressReportsGrouping);
			this.SetItem("showexpressreportsformulabutton", this.IsShowExpressReportsFormulaButton, this.parent.IsShowExpressReportsFormulaButton);
			this.SetItem("showexpressreportsstylingtoolbar", this.IsShowExpressReportsStylingToolbar, this.parent.IsShowExpressReportsStylingToolbar);
			this.SetItem("showexpressreportsthemes", this.IsShowExpressReportsThemes, this.parent.IsShowExpressReportsThemes);
			this.SetItem("showadvancedreports", this.IsShowAdvancedReports, this.parent.IsShowAdvancedReports);
			this.SetItem("showgroupheadersformulabutton", this.IsShowGroupHeadersFormulaButton, this.parent.IsShowGroupHeadersFormulaButton);
			this.SetItem("allowreportcustomsqlobjects", this.IsAllowReportCustomSQLObjects, this.parent.IsAllowReportCustomSQLObjects);
			this.SetItem("excludedatasourcesreportcustomsql", this.ExcludeDataSourcesReportCustomSQL, this.parent.ExcludeDataSourcesReportCustomSQL);
			this.SetItem("onecategorylimit", this.IsOneCategoryLimit, this.parent.IsOneCategoryLimit);
			this.SetItem("isaggregaterecordlevel", this.IsAggregateRecordLevel, this.parent.IsAggregateRecordLevel);
			this.SetItem("cacheservices", this.IsCacheServices, this.parent.IsCacheServices);
			this.SetItem("schedulerrecipientwindow", this.SchedulerRecipientWindow, this.parent.SchedulerRecipientWindow);
			this.SetItem("schedulershowreplyto", this.IsSchedulerShowReplyTo, this.parent.IsSchedulerShowReplyTo);
			this.SetItem("filterexecutionwindow", this.FilterExecutionWindow, this.parent.FilterExecutionWindow);
			this.SetItem("showiedownloadbutton", this.IsShowIeDownloadButton, this.parent.IsShowIeDownloadButton);
			this.SetItem("deleteschedulesuponreportdeletion", this.IsDeleteSchedulesUponReportDeletion, this.parent.IsDeleteSchedulesUponReportDeletion);
			this.SetItem("allowmultiplesessions", this.AllowMultipleSessions, this.parent.AllowMultipleSessions);
			this.SetItem("allowmd5onfips", this.AllowMD5OnFIPS, this.parent.AllowMD5OnFIPS);
			this.SetItem("showschedulenoenddate", this.IsShowScheduleNoEndDate, this.parent.IsShowScheduleNoEndDate);
			this.SetItem("showscheduleintradayrecurrence", this.IsShowScheduleIntradayRecurrence, this.parent.IsShowScheduleIntradayRecurrence);
			this.SetItem("tempurl", this.TempUrl, this.parent.TempUrl);

            this.SetItem("userprefstorage", this.UserPreferenceStorage, this.parent.UserPreferenceStorage);
            
            this.SetItem("userstartupreportoverwritegettingstarted", this.UserStartupReportOverwriteGettingStarted, this.parent.UserStartupReportOverwriteGettingStarted);
            this.SetItem("userstartupreportmaxnum", this.UserStartupReportMaxNum, this.parent.UserStartupReportMaxNum);
            this.SetItem("excelexporttarget", this.ExcelExportTarget, this.parent.ExcelExportTarget);
            this.SetItem("allowdependantfilters", this.AllowDependantFilters, this.parent.AllowDependantFilters);
            this.SetItem("loadimageprefix", this.LoadImageFuncParamPrefix, this.parent.LoadImageFuncParamPrefix);

			this.SetItem("languagefile", this.LanguageFile, this.parent.LanguageFile);
			this.SetItem("showhelp", this.IsShowHelp, this.parent.IsShowHelp);
			this.SetItem("customhelpsource", this.CustomHelpSource, this.parent.CustomHelpSource);
			this.SetItem("emailscheduledreports", this.IsEmailScheduledReports, this.parent.IsEmailScheduledReports);
            this.SetItem("enablebatchreports", this.IsEnableBatchReports, this.parent.IsEnableBatchReports);
			this.SetItem("showscheduledeliverytypeoptions", this.IsShowScheduleDeliveryTypeOptions, this.parent.IsShowScheduleDeliveryTypeOptions);
			this.SetItem("usesecureremotingchannel", this.isUseSecureRemotingChannel, this.parent.isUseSecureRemotingChannel);
			this.SetItem("showtemplateuploadbutton", this.IsShowTemplateUploadButton, this.parent.IsShowTemplateUploadButton);
			this.SetItem("usesvgforappicons", this.UseSVGForAppIcons, this.parent.UseSVGForAppIcons);
			this.SetItem("csstheme", this.CssTheme, this.parent.CssTheme);
            this.SetItem("crosstabmaximumfields", this.CrossTabMaximumFields, this.parent.CrossTabMaximumFields);
            this.SetItem("showexportsintab", this.IsShowExportsInTab, this.parent.IsShowExportsInTab);
            this.SetItem("showhtmltoolbar", this.IsShowHtmlToolbar, this.parent.IsShowHtmlToolbar);
			this.SetItem("enablescheduling", this.IsEnableScheduling, this.parent.IsEnableScheduling);
			this.SetItem("showfilterdescription", this.IsShowFilterDescription, this.parent.IsShowFilterDescription);
			this.SetItem("defaultFilterExecutionWindow", this.defaultFilterExecutionWindow, this.parent.defaultFilterExecutionWindow);
			this.SetItem("changeableFilterExecutionWindow", this.isChangeableFilterExecutionWindow, this.parent.isChangeableFilterExecutionWindow);
			this.SetItem("ignoreinaccessiblereportfolders", this.IgnoreInaccessibleReportFolders, this.parent.IgnoreInaccessibleReportFolders);
			this.SetItem("schemaaccesstype", this.SchemaAccessType, this.parent.SchemaAccessType);
			// Stored as text only when it differs from the parent's. A null offset is written as
			// an empty string, which LoadData reads as "inherit".
			if (this.serverTimeZoneOffset != this.parent.serverTimeZoneOffset)
				this.SetItem("servertimezoneoffset", this.ServerTimeZoneOffset.HasValue ? this.ServerTimeZoneOffset.ToString() : String.Empty, null);
			// The raw field is saved, so the computed default name is not persisted when none was
			// set.
			this.SetItem("clienttimezonename", this.clientTimeZoneName, this.parent.clientTimeZoneName);
			this.SetItem("useexternaltimezoneconverter", this.useExternalTimeZoneConverter, this.parent.useExternalTimeZoneConverter);
			this.SetItem("enhancedtooltips", this.IsShowEnhancedTooltips, this.parent.IsShowEnhancedTooltips);
			this.SetItem("saveonexecute", this.IsSaveOnExecute, this.parent.IsSaveOnExecute);
			this.SetItem("saveonfinish", this.IsSaveOnFinish, this.parent.IsSaveOnFinish);
			this.SetItem("enablerightclickmenus", this.IsEnableRightClickMenus, this.parent.IsEnableRightClickMenus);
			this.SetItem("enablereportstreedraganddrop", this.IsEnableReportsTreeDragAndDrop, this.parent.IsEnableReportsTreeDragAndDrop);
			this.SetItem("showreportuploaddownloadoptions", this.IsShowReportUploadDownloadOptions, this.parent.IsShowReportUploadDownloadOptions);
			this.SetItem("interactivehtml", this.AllowInteractiveHtml, this.parent.AllowInteractiveHtml);
			this.SetItem("allowhtmlinscheduledemails", this.AllowHtmlInScheduledEmails, this.parent.AllowHtmlInScheduledEmails);
			this.SetItem("defaultisdockopen", this.DefaultIsDockOpen, this.parent.DefaultIsDockOpen);
			this.SetItem("dockplacement", this.DockPlacement, this.parent.DockPlacement);
			this.SetItem("executesavetodesign", this.AllowExecuteSaveToDesign, this.parent.AllowExecuteSaveToDesign);
			this.SetItem("userallowuserreports", this.UserAllowUserReports,this.parent.UserAllowUserReports);
			this.SetItem("maxnumberofchartpoints", this.MaxNumberOfChartPoints, this.parent.MaxNumberOfChartPoints);
			this.SetItem("defaultfont", this.DefaultFont, this.parent.DefaultFont);
			this.SetItem("defaultfontsize", this.DefaultFontSize, this.parent.DefaultFontSize);
			this.SetItem("defaultchartfont", this.DefaultChartFont, this.parent.DefaultChartFont);
			this.SetItem("webfarmsupport", this.IsWebFarmSupport, this.parent.IsWebFarmSupport);
			this.SetItem("silentdashboardrefresh", this.IsSilentDashboardRefresh, this.parent.IsSilentDashboardRefresh);
			this.SetItem("mintilewidth", this.minTileWidth, this.parent.MinTileWidth);
			this.SetItem("mindesktopwidth", this.minDesktopWidth, this.parent.MinDesktopWidth);
			this.SetItem("maxjobexecutionminutes", this.MaxJobExecutionMinutes, this.parent.MaxJobExecutionMinutes);
			this.SetItem("aggregateandgroupindatabase", this.IsAggregateAndGroupInDatabase, this.parent.IsAggregateAndGroupInDatabase);
			this.SetItem("evaluateformulasindatabase", this.evaluateFormulasInDatabase, this.parent.evaluateFormulasInDatabase);
			this.SetItem("showbrowseroutofdatewarning", this.IsShowBrowserOutOfDateWarning, this.parent.IsShowBrowserOutOfDateWarning);
			this.SetItem("canjointransformobjectsindb", this.CanJoinTransformObjectsInDb, this.parent.CanJoinTransformObjectsInDb);
			//data Provider
			this.SetItem("mssqlprovider", this.MsSql.Provider, this.parent.MsSql.Provider);
			this.SetItem("mssqlprovidertableschema", this.MsSql.TableSchema, this.parent.MsSql.TableSchema);
			this.SetItem("mssqlproviderviewschema", this.MsSql.ViewSchema, this.parent.MsSql.ViewSchema);
			this.SetItem("mssqlproviderfunctionchema", this.MsSql.FunctionSchema, this.parent.MsSql.FunctionSchema);
			this.SetItem("mssqlproviderprocedurechema", this.MsSql.ProcedureSchema, this.parent.MsSql.ProcedureSchema);
			this.SetItem("mysqlprovider", this.MySql.Provider, this.parent.MySql.Provider);
			this.SetItem("mysqlprovidertableschema", this.MySql.TableSchema, this.parent.MySql.TableSchema);
			this.SetItem("mysqlproviderviewschema", this.MySql.ViewSchema, this.parent.MySql.ViewSchema);
			this.SetItem("mysqlproviderfunctionchema", this.MySql.FunctionSchema, this.parent.MySql.FunctionSchema);
			this.SetItem("mysqlproviderprocedurechema", this.MySql.ProcedureSchema, this.parent.MySql.ProcedureSchema);
			this.SetItem("odbcprovider", this.ODBC.Provider, this.parent.ODBC.Provider);
			this.SetItem("odbcprovidertableschema", this.ODBC.TableSchema, this.parent.ODBC.TableSchema);
			this.SetItem("odbcproviderviewschema", this.ODBC.ViewSchema, this.parent.ODBC.ViewSchema);
			this.SetItem("odbcproviderfunctionchema", this.ODBC.FunctionSchema, this.parent.ODBC.FunctionSchema);
			this.SetItem("odbcproviderprocedurechema", this.ODBC.ProcedureSchema, this.parent.ODBC.ProcedureSchema);
			this.SetItem("oracleprovider", this.Oracle.Provider, this.parent.Oracle.Provider);
			this.SetItem("oracleprovidertableschema", this.Oracle.TableSchema, this.parent.Oracle.TableSchema);
			this.SetItem("oracleproviderviewschema", this.Oracle.ViewSchema, this.parent.Oracle.ViewSchema);
			this.SetItem("oracleproviderfunctionchema", this.Oracle.FunctionSchema, this.parent.Oracle.FunctionSchema);
			this.SetItem("oracleproviderprocedurechema", this.Oracle.ProcedureSchema, this.parent.Oracle.ProcedureSchema);
			this.SetItem("postgresprovider", this.Postgres.Provider, this.parent.Postgres.Provider);
			this.SetItem("postgresprovidertableschema", this.Postgres.TableSchema, this.parent.Postgres.TableSchema);
			this.SetItem("postgresproviderviewschema", this.Postgres.ViewSchema, this.parent.Postgres.ViewSchema);
			this.SetItem("postgresproviderfunctionchema", this.Postgres.FunctionSchema, this.parent.Postgres.FunctionSchema);
			this.SetItem("postgresproviderprocedurechema", this.Postgres.ProcedureSchema, this.parent.Postgres.ProcedureSchema);
			this.SetItem("db2provider", this.DB2.Provider, this.parent.DB2.Provider);
			this.SetItem("db2providertableschema", this.DB2.TableSchema, this.parent.DB2.TableSchema);
			this.SetItem("db2providerviewschema", this.DB2.ViewSchema, this.parent.DB2.ViewSchema);
			this.SetItem("db2providerfunctionchema", this.DB2.FunctionSchema, this.parent.DB2.FunctionSchema);
			this.SetItem("db2providerprocedurechema", this.DB2.ProcedureSchema, this.parent.DB2.ProcedureSchema);
			this.SetItem("informixprovider", this.Informix.Provider, this.parent.Informix.Provider);
			this.SetItem("informixprovidertableschema", this.Informix.TableSchema, this.parent.Informix.TableSchema);
			this.SetItem("informixproviderviewschema", this.Informix.ViewSchema, this.parent.Informix.ViewSchema);
			this.SetItem("informixproviderfunctionchema", this.Informix.FunctionSchema, this.parent.Informix.FunctionSchema);
			this.SetItem("informixproviderprocedurechema", this.Informix.ProcedureSchema, this.parent.Informix.ProcedureSchema);
			this.SetItem("etlreportpath", this.etlReportPath, this.parent.etlReportPath);
			this.SetItem("etlreportfolder", this.etlReportFolder, this.parent.etlReportFolder);
			this.SetItem("licensekey", this.licenseKey, this.parent.licenseKey);
        }


		// ===== other member functions =====
		/// <summary>
		/// this.parent-child style constructor
		/// </summary>
		/// <param name="pageInfo">pageInfo</param>
		/// <param name="dt">datatable to be used to seed initial element values (will fill default if field in dt is null)</param>
		/// <param name="setupType">for checking license module</param>
		public General(PageInfo pageInfo, DataTable dt, SetupData.SetupType setupType)
		{
			// The table is kept so that LoadData and the Get*Item helpers read from its first row.
			this.dt = dt;
			this.setupType = setupType;

			Logger.Instance("Lanvalin Logger").Info("General: PageInfo:" + pageInfo.PageInfoId);
			// The parent supplies every default that this table does not set. With no static
			// config, a fresh General with built-in defaults is the parent. Many setters and
			// LoadData dereference the parent, so it must be assigned before either runs.
			this.parent = StaticConfig.GetConfig(pageInfo)?.General;
			if (this.parent == null)
			{
				this.parent = new General();
			}

			// With no table, every value is inherited from the parent and nothing is parsed.
			if (this.dt == null)
			{
				this.CopySettings(this.parent);
				return;
			}

			// This can only happen in very rare cases and generate a strange error 
			// sometimes downstream when adding columns to the row. So best to just
			// log it for debugging purposes.
			foreach (DataRelation dtr in this.dt.ChildRelations)
			{
				// ReSharper disable InconsistentNaming
				logger.Error("Found Child Relationship for General which implies a duplicated entry: " + dtr.RelationName);
				// ReSharper restore InconsistentNaming
			}

			// A child relation is only logged. Loading still proceeds from row 0.
			this.LoadData();
		}

		/// <summary>
		/// Copies the parent's values one by one. Some go through property setters that have side
		/// effects: ReportPath also updates the page's setup data, ChartColors falls back to
		/// this.parent on empty, and ClientTimeZoneName drops unknown zones. Others are copied as
		/// raw fields to skip those rules.
		/// </summary>
		private void CopySettings(General other)
		{
			this.activeRoleId = other.activeRoleId;
			this.SafeMode = other.SafeMode;
			this.filterDropdownObjectTenancy = other.filterDropdownObjectTenancy;
			this.IsReportListCacheEnabled = other.IsReportListCacheEnabled;
			this.IsReportXmlCacheEnabled = other.IsReportXmlCacheEnabled;
			this.AreDateFunctionsLoaded = other.AreDateFunctionsLoaded;
			this.AreFormulaFunctionsLoaded = other.AreFormulaFunctionsLoaded;
			this.versionNumber = other.versionNumber;
			this.UserId = other.UserId;
			this.Password = other.Password;
			this.RESTKey = other.RESTKey;
			this.ReportPath = other.ReportPath;
			this.AliasAllEntities = other.AliasAllEntities;
			this.AllowHomeDirect = other.AllowHomeDirect;
			this.AllowHtmlOutput = other.AllowHtmlOutput;
			this.AllowExcelOutput = other.AllowExcelOutput;
			this.AllowPdfOutput = other.AllowPdfOutput;
			this.AllowRtfOutput = other.AllowRtfOutput;
			this.AllowCsvOutput = other.AllowCsvOutput;
			this.WriteBOMtoCsv = other.WriteBOMtoCsv;
			this.defaultOutputType = other.defaultOutputType;
			this.reportTreeShortcutRun = other.reportTreeShortcutRun;
			// IsWriteLog's setter overwrites the logging level with INFO or NONE. The LoggingLevel
			// copy must follow it so the parent's exact level, such as a level other than INFO,
			// wins.
			this.IsWriteLog = other.IsWriteLog;
			this.LoggingLevel = other.LoggingLevel;
			this.LoggingFlags = other.LoggingFlags;
			this.CustomCode = other.CustomCode;
			this.DateFormat = other.DateFormat;
			this.TimeFormat = other.TimeFormat;
			this.DateTimeFormat = other.DateTimeFormat;
			this.DateTimeTreatedAs = other.DateTimeTreatedAs;
			this.IsReadFilterValues = other.IsReadFilterValues;
			this.DbTimeout = other.DbTimeout;
			this.DbRowLimit = other.DbRowLimit;
			this.DbRowLimitStepSize = other.DbRowLimitStepSize;
			this.VisualizationDbRowLimit = other.VisualizationDbRowLimit;
			this.CallTypeParamName = other.CallTypeParamName;
			this.ColumnParamName = other.ColumnParamName;
			this.FilterParamName = other.FilterParamName;
			this.FullFilterParamName = other.FullFilterParamName;
			this.SortParamName = other.SortParamName;
			this.DataCategoryParamName = other.DataCategoryParamName;
			this.ObjectIdParamName = other.ObjectIdParamName;
			this.DbRowLimitParamName = other.DbRowLimitParamName;
			this.DbRowRangeStartParamName = other.DbRowRangeStartParamName;
			this.DbRowRangeEndParamName = other.DbRowRangeEndParamName;
			this.IsShowGrid = other.IsShowGrid;
			this.IsDebugging = other.IsDebugging;
			this.IsPerformanceTesting = other.IsPerformanceTesting;
			this.DebugExtractionPassword = other.DebugExtractionPassword;
			this.IsShowPdfTemplate = other.IsShowPdfTemplate;
			this.IsDashboardPromptAtExecution = other.IsDashboardPromptAtExecution;
			this.IsDashboardShowUrlItemButton = other.IsDashboardShowUrlItemButton;
			this.IsShowChartWizard = other.IsShowChartWizard;
			this.IsShowMapWizard = other.IsShowMapWizard;
			this.IsShowGoogleMapWizard = other.IsShowGoogleMapWizard;
			this.WebRequestKeepAlive = other.WebRequestKeepAlive;
			this.WebRequestProtocolVersion = other.WebRequestProtocolVersion;
			this.IsShowGaugeWizard = other.IsShowGaugeWizard;
			this.MapTermsSignature = other.MapTermsSignature;
			this.IsShowLinkReport = other.IsShowLinkReport;
			this.IsShowLinkReportFields = other.IsShowLinkReportFields;
			this.IsShowLinkReportFormula = other.IsShowLinkReportFormula;
			this.LinkedReportDisplay = other.LinkedReportDisplay;
			this.IsShowLinkAction = other.IsShowLinkAction;
			this.IsShowInsertImage = other.IsShowInsertImage;
			this.ExpirationDateStr = other.ExpirationDateStr;
			this.IsHtmlPaging = other.IsHtmlPaging;
			this.AllowEarlyPageBreak = other.AllowEarlyPageBreak;
			this.WindowHeight = other.WindowHeight;
			this.WindowWidth = other.WindowWidth;
			this.SeparatorSymbol = other.SeparatorSymbol;
			this.CurrencySymbol = other.CurrencySymbol;
			this.DecimalSymbol = other.DecimalSymbol;
			this.IsDataMapping = other.IsDataMapping;
			this.IsShowJoinFields = other.IsShowJoinFields;
			this.IsDetectJoinedObjects = other.IsDetectJoinedObjects;
			this.IsEnableSpecialCartesianProcessing = other.IsEnableSpecialCartesianProcessing;
			this.IsIncludeNotFilterNullValues = other.IsIncludeNotFilterNullValues;
			this.TempPath = other.TempPath;
			this.TempCloudService = other.TempCloudService;
			this.DataCloudService = other.DataCloudService;
			this.IsShowScheduleReports = other.IsShowScheduleReports;
			this.IsShowScheduleReportsManager = other.IsShowScheduleReportsManager;
			this.ScheduleManagerViewLevel = other.ScheduleManagerViewLevel;
			this.CacheVisibilityLevel = other.CacheVisibilityLevel;
			this.IsShowScheduleReportsEmail = other.IsShowScheduleReportsEmail;
			this.ScheduleRemotingHost = other.ScheduleRemotingHost;
			this.SynchronousRemotingHost = other.SynchronousRemotingHost;
			this.SchedulerQueueService = other.SchedulerQueueService;
			this.ReportScheduleEmailSubject = other.ReportScheduleEmailSubject;
			this.ReportScheduleEmailBody = other.ReportScheduleEmailBody;
			this.IsRenewSession = other.IsRenewSession;
			this.PasswordRequirement = other.PasswordRequirement;
			this.IsExecuteRemotely = other.IsExecuteRemotely;
			this.UseExecutionCache = other.UseExecutionCache;
			this.IsAccessDataSourcesRemotely = other.IsAccessDataSourcesRemotely;
			this.MaxTempFileAge = other.MaxTempFileAge;
			this.AllowExecuteNewFilters = other.AllowExecuteNewFilters;
			this.ExternalInterface = other.ExternalInterface;
			this.DecimalPlaces = other.DecimalPlaces;
			this.CurrencyDecimalPlaces = other.CurrencyDecimalPlaces;
			this.ApplyGeneralFormatDecimalPlaces = other.ApplyGeneralFormatDecimalPlaces;
			this.ApplyGeneralCurrencyRightAlignment = other.ApplyGeneralCurrencyRightAlignment;
			this.ChartColors = other.ChartColors;
			this.GeochartMapKey = other.GeochartMapKey;
			this.mapColors = other.mapColors;
			this.GoogleMapColors = other.GoogleMapColors;
			this.GoogleMapJSAPIKey = other.GoogleMapJSAPIKey;
			this.googleMapGeocodeAPIKey = other.googleMapGeocodeAPIKey; 
			this.gaugeColors = other.gaugeColors;
			this.IsShowGroupFilters = other.IsShowGroupFilters;
			this.IsShowTopN = other.IsShowTopN;
			this.IsShowJoinsWindow = other.IsShowJoinsWindow;
			this.IsShowAdvancedJoins = other.IsShowAdvancedJoins;
			this.IsShowComplexJoins = other.IsShowComplexJoins;
			this.IsShowCategoryAlias = other.IsShowCategoryAlias;
			this.IsShowEventsWindow = other.IsShowEventsWindow;
			this.isShowSQLWindow = other.isShowSQLWindow;
			this.isShowReportParametersWindow = other.isShowReportParametersWindow;
			this.IsShowCrosstabReports = other.IsShowCrosstabReports;
			this.IsShowCrosstabWizard = other.IsShowCrosstabWizard;
			this.IsShowDashboardReports = other.IsShowDashboardReports;
			this.IsShowChainedReports = other.IsShowChainedReports;
			this.IsShowExpressViews = other.IsShowExpressViews;
			this.IsShowTutorialExpressView = other.IsShowTutorialExpressView;
			this.IsShowTipsExpressView = other.IsShowTipsExpressView;
			this.IsAllowExpressViewLiveEdit = other.IsAllowExpressViewLiveEdit;
			this.expressViewDataFieldsDisplay = other.expressViewDataFieldsDisplay;
			this.ExpressviewJoinAlgorithm = other.ExpressviewJoinAlgorithm;
			this.expressViewDefaultFormatTheme = other.expressViewDefaultFormatTheme;
			this.IsShowDashboardNewVisualizationButton = other.IsShowDashboardNewVisualizationButton;
			this.dataFieldsSearchMode = other.dataFieldsSearchMode;
			this.IsUseSampleDataForDashboardVisualizationDesign = other.IsUseSampleDataForDashboardVisualizationDesign;
			this.IsShowExpressReports = other.IsShowExpressReports;
			this.IsShowExpressReportsGrouping = other.IsShowExpressReportsGrouping;
			this.IsShowExpressReportsFormulaButton = other.IsShowExpressReportsFormulaButton;
			this.IsShowExpressReportsStylingToolbar = other.IsShowExpressReportsStylingToolbar;
			this.IsShowExpressReportsThemes = other.IsShowExpressReportsThemes;
			this.IsShowAdvancedReports = other.IsShowAdvancedReports;
			this.IsShowGroupHeadersFormulaButton = other.IsShowGroupHeadersFormulaButton;
			this.IsAllowReportCustomSQLObjects = other.IsAllowReportCustomSQLObjects;
			this.ExcludeDataSourcesReportCustomSQL = other.ExcludeDataSourcesReportCustomSQL;
			this.IsOneCategoryLimit = other.IsOneCategoryLimit;
			this.IsAggregateRecordLevel = other.IsAggregateRecordLevel;
			this.IsCacheServices = other.IsCacheServices;
			this.SchedulerRecipientWindow = other.SchedulerRecipientWindow;
			this.IsSchedulerShowReplyTo = other.IsSchedulerShowReplyTo;
			this.FilterExecutionWindow = other.FilterExecutionWindow;
			this.IsShowIeDownloadButton = other.IsShowIeDownloadButton;
			this.IsDeleteSchedulesUponReportDeletion = other.IsDeleteSchedulesUponReportDeletion;
			this.AllowMultipleSessions = other.AllowMultipleSessions;
			this.AllowMD5OnFIPS = other.AllowMD5OnFIPS;
			this.IsShowScheduleNoEndDate = other.IsShowScheduleNoEndDate;
			this.IsShowScheduleIntradayRecurrence = other.IsShowScheduleIntradayRecurrence;
			this.TempUrl = other.TempUrl;
			this.UserPreferenceStorage = other.UserPreferenceStorage;
			this.UserStartupReportOverwriteGettingStarted = other.UserStartupReportOverwriteGettingStarted;
			this.UserStartupReportMaxNum = other.UserStartupReportMaxNum;
			this.ExcelExportTarget = other.ExcelExportTarget;
			this.AllowDependantFilters = other.AllowDependantFilters;
			this.LoadImageFuncParamPrefix = other.LoadImageFuncParamPrefix;
			this.LanguageFile = other.LanguageFile;
			this.IsShowHelp = other.IsShowHelp;
			this.CustomHelpSource = other.CustomHelpSource;
			this.IsEmailScheduledReports = other.IsEmailScheduledReports;
            this.IsEnableBatchReports = other.IsEnableBatchReports;
			this.IsShowScheduleDeliveryTypeOptions = other.IsShowScheduleDeliveryTypeOptions;
			this.isUseSecureRemotingChannel = other.isUseSecureRemotingChannel;
			this.IsShowTemplateUploadButton = other.IsShowTemplateUploadButton;
			this.UseSVGForAppIcons = other.UseSVGForAppIcons;
			this.CssTheme = other.CssTheme;
            this.CrossTabMaximumFields = other.CrossTabMaximumFields;
            this.IsShowExportsInTab = other.IsShowExportsInTab;
            this.IsShowHtmlToolbar = other.IsShowHtmlToolbar;
			this.IsEnableScheduling = other.IsEnableScheduling;
			this.IsShowFilterDescription = other.IsShowFilterDescription;
			this.defaultFilterExecutionWindow = other.defaultFilterExecutionWindow;
			this.isChangeableFilterExecutionWindow = other.isChangeableFilterExecutionWindow;
			this.IgnoreInaccessibleReportFolders = other.IgnoreInaccessibleReportFolders;
			this.SchemaAccessType = other.SchemaAccessType;
			this.ServerTimeZoneOffset = other.ServerTimeZoneOffset;
			// The getter returns the computed default name when the parent has none. The computed
			// name is then stored here as an explicit value.
			this.ClientTimeZoneName = other.ClientTimeZoneName;
			this.IsShowEnhancedTooltips = other.IsShowEnhancedTooltips;
			this.IsSaveOnExecute = other.IsSaveOnExecute;
			this.IsSaveOnFinish = other.IsSaveOnFinish;
			this.IsEnableRightClickMenus = other.IsEnableRightClickMenus;
			this.IsEnableReportsTreeDragAndDrop = other.IsEnableReportsTreeDragAndDrop;
			this.IsShowReportUploadDownloadOptions = other.IsShowReportUploadDownloadOptions;
			this.AllowInteractiveHtml = other.AllowInteractiveHtml;
			this.AllowHtmlInScheduledEmails = other.AllowHtmlInScheduledEmails;
			this.DefaultIsDockOpen = other.DefaultIsDockOpen;
			this.DockPlacement = other.DockPlacement;
			this.AllowExecuteSaveToDesign = other.AllowExecuteSaveToDesign;
			this.UserAllowUserReports = other.UserAllowUserReports;
			this.MaxNumberOfChartPoints = other.MaxNumberOfChartPoints;
			this.DefaultFont = other.DefaultFont;
			this.DefaultFontSize = other.DefaultFontSize;
			this.DefaultChartFont = other.DefaultChartFont;
			this.IsWebFarmSupport = other.IsWebFarmSupport;
			this.IsSilentDashboardRefresh = other.IsSilentDashboardRefresh;
			this.MaxJobExecutionMinutes = other.MaxJobExecutionMinutes;
			this.IsAggregateAndGroupInDatabase = other.IsAggregateAndGroupInDatabase;
			this.evaluateFormulasInDatabase = other.evaluateFormulasInDatabase;
			this.IsShowBrowserOutOfDateWarning = other.IsShowBrowserOutOfDateWarning;
			this.CanJoinTransformObjectsInDb = other.CanJoinTransformObjectsInDb;
			//data Providers
			this.MsSql.Provider = other.MsSql.Provider;
			this.MsSql.TableSchema = other.MsSql.TableSchema;
			this.MsSql.ViewSchema = other.MsSql.ViewSchema;
			this.MsSql.FunctionSchema = other.MsSql.FunctionSchema;
			this.MsSql.ProcedureSchema = other.MsSql.ProcedureSchema;
			this.MySql.Provider = other.MySql.Provider;
			this.MySql.TableSchema = other.MySql.TableSchema;
			this.MySql.ViewSchema = other.MySql.ViewSchema;
			this.MySql.FunctionSchema = other.MySql.FunctionSchema;
			this.MySql.ProcedureSchema = other.MySql.ProcedureSchema;
			this.ODBC.Provider = other.ODBC.Provider;
			this.ODBC.TableSchema = other.ODBC.TableSchema;
			this.ODBC.ViewSchema = other.ODBC.ViewSchema;
			this.ODBC.FunctionSchema = other.ODBC.FunctionSchema;
			this.ODBC.ProcedureSchema = other.ODBC.ProcedureSchema;
			this.Oracle.Provider = other.Oracle.Provider;
			this.Oracle.TableSchema = other.Oracle.TableSchema;
			this.Oracle.ViewSchema = other.Oracle.ViewSchema;
			this.Oracle.FunctionSchema = other.Oracle.FunctionSchema;
			this.Oracle.ProcedureSchema = other.Oracle.ProcedureSchema;
			this.Postgres.Provider = other.Postgres.Provider;
			this.Postgres.TableSchema = other.Postgres.TableSchema;
			this.Postgres.ViewSchema = other.Postgres.ViewSchema;
			this.Postgres.FunctionSchema = other.Postgres.FunctionSchema;
			this.Postgres.ProcedureSchema = other.Postgres.ProcedureSchema;
			this.DB2.Provider = other.DB2.Provider;
			this.DB2.TableSchema = other.DB2.TableSchema;
			this.DB2.ViewSchema = other.DB2.ViewSchema;
			this.DB2.FunctionSchema = other.DB2.FunctionSchema;
			this.DB2.ProcedureSchema = other.DB2.ProcedureSchema;
			this.Informix.Provider = other.Informix.Provider;
			this.Informix.TableSchema = other.Informix.TableSchema;
			this.Informix.ViewSchema = other.Informix.ViewSchema;
			this.Informix.FunctionSchema = other.Informix.FunctionSchema;
			this.Informix.ProcedureSchema = other.Informix.ProcedureSchema;
			// These fields are copied directly. EtlReportFolder's setter would replace an empty
			// value with the parent's value instead.
			this.etlReportFolder = other.etlReportFolder;
			this.etlReportPath = other.etlReportPath;
			// Only the key text is copied. The License object keeps the one built at field
			// initialization from an empty key.
			this.licenseKey = other.licenseKey;
		}

		// initialize local variables with values from staticConfig
		private void LoadData()
		{
			// Any parse failure, such as a non-numeric int column, a bad bool or an unknown enum
			// name passed to Enum.Parse, is logged and rethrown. The object is then left partly
			// loaded.
			try
			{
				this.activeRoleId = this.GetItem("activeroleid", this.parent.activeRoleId);
				// ORed with the current value, so once these flags are true they stay true
				// whatever the table says.
				this.areDateFunctionsLoaded = this.areDateFunctionsLoaded || this.GetBoolItem("datefunctionsloaded", this.parent.areDateFunctionsLoaded);
				this.areFormulaFunctionsLoaded = this.areFormulaFunctionsLoaded || this.GetBoolItem("formulafunctionsloaded", this.parent.areFormulaFunctionsLoaded);
				this.versionNumber = this.GetItem("versionnumber", this.parent.versionNumber);
				this.userId = this.GetItem("userid", this.parent.userId);
				this.password = this.GetItem("password", this.parent.password);
				this.reportPath = this.GetItem("reportpath", this.parent.reportPath);
				this.isReportListCacheEnabled = this.GetBoolItem("reportlistcacheenabled", this.parent.isReportListCacheEnabled);
				this.isReportXmlCacheEnabled = this.GetBoolItem("reportxmlcacheenabled", this.parent.IsReportXmlCacheEnabled);
				// GetItem returns the parent's number as text when the column is missing or null,
				// so int.Parse only fails on bad stored text.
				this.reportXmlCacheTimeout = int.Parse(this.GetItem("reportxmlcachetimeout", this.parent.reportXmlCacheTimeout));
				this.allowHomeDirect = this.GetBoolItem("allowhomedirect", this.parent.allowHomeDirect);
				this.allowHtmlOutput = this.GetBoolItem("allowhtmloutput", this.parent.allowHtmlOutput);
				this.allowExcelOutput = this.GetBoolItem("allowexceloutput", this.parent.allowExcelOutput);
				this.allowPdfOutput = this.GetBoolItem("allowpdfoutput", this.parent.allowPdfOutput);
				this.allowRtfOutput = this.GetBoolItem("allowrtfoutput", this.parent.allowRtfOutput);
				this.allowCsvOutput = this.GetBoolItem("allowcsvoutput", this.parent.allowCsvOutput);
				// A null default here tells "not stored" apart from any stored value, so the
				// parent is used only when the column is absent.
				string s = this.GetItem("defaultoutputtype", null);
				this.defaultOutputType = ((s == null) ? this.parent.defaultOutputType : Utilities.GetExportType(s));
				// The default output type must never be None. Any stored value that maps to None
				// becomes Pdf.
				if (this.defaultOutputType == wrExportType.None)
					this.defaultOutputType = wrExportType.Pdf; // not allowed to hold 'None'
				// The stored value is "Run" or "Export", as SaveData writes it. Any other stored
				// text reads as false.
				s = this.GetItem("reporttreeshortcut", null);
				this.reportTreeShortcutRun = ((s != null) ? (s == "Run") : this.parent.reportTreeShortcutRun);
				// "logginglevel" takes priority. The older boolean "writelog" is used only when no
				// level is stored, and maps true to INFO and false to NONE.
				this.loggingLevel = this.GetItem("logginglevel", null);
				if (this.loggingLevel == null)
				{
					var writeLog = this.GetItem("writelog", null);
					if (writeLog == null)
						this.loggingLevel = this.parent.loggingLevel;
					else
						this.loggingLevel = bool.Parse(writeLog) ? "INFO" : "NONE";
				}
				this.loggingFlags = this.GetHexItem("loggingflags", this.parent.loggingFlags);
				// The older boolean "linkedreportsinnewtab" is read only when
				// "linkedreportdisplay" is absent: true maps to NewTab and false to Cursor.
				s = this.GetItem("linkedreportdisplay", null);
				if (s != null)
				{
					this.linkedReportDisplay = (wrLinkedReportDisplay)Enum.Parse(typeof(wrLinkedReportDisplay), s);
				}
				else
				{
					s = this.GetItem("linkedreportsinnewtab", null);
					if(s != null)
					{
						bool val = bool.Parse(s);
						this.linkedReportDisplay = val ? wrLinkedReportDisplay.NewTab : wrLinkedReportDisplay.Cursor;
					}
					else
					{
						this.linkedReportDisplay = this.parent.linkedReportDisplay;
					}
				}
				this.customCode = this.GetItem("customcode", this.parent.customCode);
				this.dateFormat = this.GetItem("dateformat", this.parent.dateFormat);
				this.timeFormat = this.GetItem("timeformat", this.parent.timeFormat);
				this.dateTimeFormat = this.GetItem("datetimeformat", this.parent.dateTimeFormat);
				this.dateTimeTreatedAs = this.GetEnumItem<wrDateTimeTreatedAs>("datetimetreatedas", this.parent.dateTimeTreatedAs);
				this.isReadFilterValues = this.GetBoolItem("readfiltervalues", this.parent.isReadFilterValues);
				this.dbTimeout = int.Parse(this.GetItem("dbtimeout", this.parent.dbTimeout));
				this.dbRowLimit = int.Parse(this.GetItem("dbrowlimit", this.parent.dbRowLimit));
				this.dbRowLimitStepSize = int.Parse(this.GetItem("dbrowlimitstepsize", this.parent.dbRowLimitStepSize));
				this.visualizationDbRowLimit = int.Parse(this.GetItem("visualizationdbrowlimit", this.parent.visualizationDbRowLimit));
				this.callTypeParamName = this.GetItem("calltypeparamname", this.parent.callTypeParamName);
				this.columnParamName = this.GetItem("columnparamname", this.parent.columnParamName);
				this.filterParamName = this.GetItem("filterparamname", this.parent.filterParamName);
				this.fullFilterParamName = this.GetItem("fullfilterparamname", this.parent.fullFilterParamName);
				this.sortParamName = this.GetItem("sortparamname", this.parent.sortParamName);
				this.dataCategoryParamName = this.GetItem("datacategoryparamname", this.parent.dataCategoryParamName);
				this.objectIdParamName = this.GetItem("objectidparamname", this.parent.objectIdParamName);
				this.dbRowLimitParamName = this.GetItem("dbrowlimitparamname", this.parent.dbRowLimitParamName);
				this.dbRowRangeStartParamName = this.GetItem("dbrowrangestartparamname", this.parent.dbRowRangeStartParamName);
				this.dbRowRangeEndParamName = this.GetItem("dbrowrangeendparamname", this.parent.dbRowRangeEndParamName);
				this.isShowGrid = this.GetBoolItem("showgrid", this.parent.isShowGrid);
				this.isDebugging = this.GetBoolItem("debugging", this.parent.isDebugging);
				this.isPerformanceTesting = this.GetBoolItem("performancetesting", this.parent.isPerformanceTesting);
				this.debugExtractionPassword = this.GetItem("debugextractionpassword", this.parent.debugExtractionPassword);
				this.restKey = this.GetItem("restkey", this.parent.restKey);
				this.isShowPdfTemplate = this.GetBoolItem("showpdftemplate", this.parent.isShowPdfTemplate);
				// Always reset to false. The stored value is ignored.
				this.isVisualizationShowKeyword = false;
				this.isShowChartWizard = this.GetBoolItem("showchartwizard", this.parent.isShowChartWizard);
				this.isShowMapWizard = this.GetBoolItem("showmapwizard", this.parent.isShowMapWizard);
				this.isShowGoogleMapWizard = this.GetBoolItem("showgooglemapwizard", this.parent.isShowGoogleMapWizard);
				this.webRequestKeepAlive = this.GetBoolItem("webrequestkeepalive", this.parent.webRequestKeepAlive);
				// Accepts only the forms listed in ParseHttpProtocolVersion. Any other text throws
				// and aborts the whole load.
				s = this.GetItem("webrequestprotocolversion", null);
				if (s != null)
					this.webRequestProtocolVersion = ParseHttpProtocolVersion(s);
				else
					this.webRequestProtocolVersion = this.parent.webRequestProtocolVersion;
				this.isShowGaugeWizard = this.GetBoolItem("showgaugewizard", this.parent.isShowGaugeWizard);
				this.isSaveOnExecute = this.GetBoolItem("saveonexecute", this.parent.isSaveOnExecute);
				this.isSaveOnFinish = this.GetBoolItem("saveonfinish", this.parent.isSaveOnFinish);
				this.isEnableRightClickMenus = this.GetBoolItem("enablerightclickmenus", this.parent.isEnableRightClickMenus);
				this.isEnableReportsTreeDragAndDrop = this.GetBoolItem("enablereportstreedraganddrop", this.parent.isEnableReportsTreeDragAndDrop);
				this.mapTermsSignature = this.GetItem("maptermssignature", this.parent.mapTermsSignature);
				this.isShowLinkReport = this.GetBoolItem("showlinkreport", this.parent.isShowLinkReport);
				this.isShowLinkReportFields = this.GetBoolItem("showlinkreportfields", this.parent.isShowLinkReportFields);
				this.isShowLinkReportFormula = this.GetBoolItem("showlinkreportformula", this.parent.isShowLinkReportFormula);
				this.isShowLinkAction = this.GetBoolItem("showlinkaction", this.parent.isShowLinkAction);
				this.isShowInsertImage = this.GetBoolItem("showinsertimage", this.parent.isShowInsertImage);
				this.ExpirationDateStr = this.GetItem("expirationdate", this.parent.ExpirationDateStr);
				this.isHtmlPaging = this.GetBoolItem("htmlpaging", this.parent.isHtmlPaging);
				this.allowEarlyPageBreak = this.GetBoolItem("allowearlypagebreak", this.parent.allowEarlyPageBreak);
				this.windowHeight = int.Parse(this.GetItem("windowheight", this.parent.windowHeight));
				this.windowWidth = int.Parse(this.GetItem("windowwidth", this.parent.windowWidth));
				this.separatorSymbol = this.GetItem("separatorsymbol", this.parent.separatorSymbol);
				this.currencySymbol = this.GetItem("currencysymbol", this.parent.currencySymbol);
				this.decimalSymbol = this.GetItem("decimalsymbol", this.parent.decimalSymbol);
				this.isDataMapping = this.GetBoolItem("datamapping", this.parent.isDataMapping);
				this.isShowJoinFields = this.GetBoolItem("showjoinfields", this.parent.isShowJoinFields);
				this.isDetectJoinedObjects = this.GetBoolItem("detectjoinedobjects", this.parent.isDetectJoinedObjects);
				this.isEnableSpecialCartesianProcessing = this.GetBoolItem("enablespecialcartesianprocessing", this.parent.isEnableSpecialCartesianProcessing);
				this.isIncludeNotFilterNullValues = this.GetBoolItem("includenotfilternullvalues", this.parent.isIncludeNotFilterNullValues);
				this.tempPath = this.GetItem("temppath", this.parent.tempPath);
				this.tempCloudService = this.GetItem("tempcloudservice", this.parent.tempCloudService);
				this.dataCloudService = this.GetItem("datacloudservice", this.parent.dataCloudService);
				this.isShowScheduleReports = this.GetBoolItem("showschedulereports", this.parent.isShowScheduleReports);
				this.isShowScheduleReportsManager = this.GetBoolItem("showschedulereportsmanager", this.parent.isShowScheduleReportsManager);
				// This must be read before the cache visibility below, which falls back to it.
				this.scheduleManagerViewLevel = this.GetEnumItem<wrScheduleManagerViewLevel>("schedulemanagerviewlevel", this.parent.scheduleManagerViewLevel);

				// If the cacheVisibilityLevel is not defined, attempt to set this to match the schedule
				// manager view level, so nothing changes, and fall back to user level if that fails
				string username = this.GetItem("cachevisibilitylevel", null);
				// An absent or blank cache visibility follows the schedule manager view level, so
				// existing setups keep their behavior: All maps to Global, Company to Company, and
				// anything else to User. The parent's cache visibility is not consulted.
				if(String.IsNullOrWhiteSpace(username))
				{
					switch(this.scheduleManagerViewLevel)
					{
						case wrScheduleManagerViewLevel.All: this.cacheVisibilityLevel = wrCacheVisibility.Global; break;
						case wrScheduleManagerViewLevel.Company: this.cacheVisibilityLevel = wrCacheVisibility.Company; break;
						case wrScheduleManagerViewLevel.User: default: this.cacheVisibilityLevel = wrCacheVisibility.User; break;
					}
				}  
				else
					this.cacheVisibilityLevel = (wrCacheVisibility)Enum.Parse(typeof(wrCacheVisibility), username, true);

				this.isShowScheduleReportsEmail = this.GetBoolItem("showschedulereportsemail", this.parent.isShowScheduleReportsEmail);
				this.scheduleRemotingHost = this.GetItem("scheduleremotinghost", this.parent.scheduleRemotingHost);
				this.synchronousRemotingHost = this.GetItem("synchronousremotinghost", this.parent.synchronousRemotingHost);
				this.schedulerQueueService = this.GetItem("schedulerqueueservice", this.parent.schedulerQueueService);
				this.reportScheduleEmailSubject = this.GetItem("reportscheduleemailsubject", this.parent.reportScheduleEmailSubject);
				this.reportScheduleEmailBody = this.GetItem("reportscheduleemailbody", this.parent.reportScheduleEmailBody);
				this.isRenewSession = this.GetBoolItem("renewsession", this.parent.isRenewSession);
				this.passwordRequirement = this.GetItem("passwordrequirement", this.parent.passwordRequirement);
				this.isExecuteRemotely = this.GetBoolItem("executeremotely", this.parent.isExecuteRemotely);
				this.useExecutionCache = this.GetBoolItem("executioncache", this.parent.useExecutionCache);
				this.isAccessDataSourcesRemotely = this.GetBoolItem("accessdatasourcesremotely", this.parent.isAccessDataSourcesRemotely);
				this.maxTempFileAge = int.Parse(this.GetItem("maxtempfileage", this.parent.maxTempFileAge));
				this.allowExecuteNewFilters = this.GetBoolItem("allowexecutenewfilters", this.parent.allowExecuteNewFilters);
				this.externalInterface = this.GetItem("externalinterface", this.parent.externalInterface);
				this.decimalPlaces = int.Parse(this.GetItem("decimalplaces", this.parent.decimalPlaces));
				this.currencyDecimalPlaces = int.Parse(this.GetItem("currencydecimalplaces", this.parent.currencyDecimalPlaces));
				this.applyGeneralFormatDecimalPlaces = this.GetBoolItem("applygeneralformatdecimalplaces", this.parent.applyGeneralFormatDecimalPlaces);
				this.applyGeneralCurrencyRightAlignment = this.GetBoolItem("applygeneralcurrencyrightalignment", this.parent.applyGeneralCurrencyRightAlignment);
				// Setting through the property makes an empty stored value fall back to the
				// parent's colors.
				this.ChartColors = this.GetItem("chartcolors", this.parent.chartColors);
				this.GeochartMapKey = this.GetItem("geochartmapkey", this.parent.geochartMapKey);
				this.mapColors = this.GetItem("mapcolors", this.parent.mapColors);
				this.GoogleMapColors = this.GetItem("googlemapcolors", this.parent.googleMapColors);
				// An empty result falls back to the older "googlemapkey" column, read with an
				// empty default so that the parent is not consulted twice.
				this.GoogleMapJSAPIKey = this.GetItem("googlemapjsapikey", this.parent.GoogleMapJSAPIKey);

				// 9.1 changed from "googlemapkey" to "googlemapjsapikey"
				if (String.IsNullOrEmpty(this.GoogleMapJSAPIKey))
				{
					string keyText = this.GetItem("googlemapkey", String.Empty);
					if (!String.IsNullOrEmpty(keyText))
						this.GoogleMapJSAPIKey = keyText;
				}

				this.googleMapGeocodeAPIKey = this.GetItem("googlemapgeocodeapikey", this.parent.googleMapGeocodeAPIKey);
				this.gaugeColors = this.GetItem("gaugecolors", this.parent.gaugeColors);
				this.isShowGroupFilters = this.GetBoolItem("showgroupfilters", this.parent.isShowGroupFilters);
				this.isShowTopN = this.GetBoolItem("showtopn", this.parent.isShowTopN);
				// The older "showadvancedwindow" column is read first. "showjoinswindow" then
				// overrides it and uses that result as its default, so the newer name wins when
				// both exist.
				this.isShowJoinsWindow = this.GetBoolItem("showadvancedwindow", this.parent.isShowJoinsWindow);
				this.isShowJoinsWindow = this.GetBoolItem("showjoinswindow", this.isShowJoinsWindow);
				this.isShowAdvancedJoins = this.GetBoolItem("showadvancedjoins", this.parent.isShowAdvancedJoins);
				this.isShowComplexJoins = this.GetBoolItem("showcomplexjoins", this.parent.isShowComplexJoins);
				this.isShowCategoryAlias = this.GetBoolItem("showcategoryalias", this.parent.isShowCategoryAlias);
				this.isShowEventsWindow = this.GetBoolItem("showeventswindow", this.parent.isShowEventsWindow);
				this.isShowSQLWindow = this.GetBoolItem("showsqlwindow", this.parent.isShowSQLWindow);
				this.isShowReportParametersWindow = this.GetBoolItem("showreportparameterswindow", this.parent.isShowReportParametersWindow);
				this.isShowCrosstabReports = this.GetBoolItem("showcrosstabreports", this.parent.isShowCrosstabReports);
				this.isShowCrosstabWizard = this.GetBoolItem("showcrosstabwizard", this.parent.isShowCrosstabWizard);
				this.isShowDashboardReports = this.GetBoolItem("showdashboardreports", this.parent.isShowDashboardReports);
				this.isShowChainedReports = this.GetBoolItem("showchainedreports", this.parent.isShowChainedReports);
				this.isShowExpressView = this.GetBoolItem("showexpressviews", this.parent.isShowExpressView);
				this.isAllowExpressViewLiveEdit = this.GetBoolItem("allowexpressviewliveedit", this.parent.isAllowExpressViewLiveEdit);
				this.isDashboardPromptAtExecution = this.GetBoolItem("dashboardpromptatexecution", this.parent.isDashboardPromptAtExecution);
				this.isDashboardShowUrlItemButton = this.GetBoolItem("dashboardshowurlitembutton", this.parent.isDashboardShowUrlItemButton);
				this.isShowDashboardNewVisualizationButton = this.GetBoolItem("showdashboardnewvisualizationbutton", this.parent.isShowDashboardNewVisualizationButton);
				this.expressViewDataFieldsDisplay = this.GetEnumItem<DataFieldsDisplay>("expressviewdatafieldsdisplay", this.parent.expressViewDataFieldsDisplay);
				this.expressViewJoinAlgorithm = this.GetEnumItem<wrExpressViewJoinAlgorithm>("expressviewjoinalgorithm", this.parent.expressViewJoinAlgorithm);
				this.isShowTutorialExpressView = this.GetEnumItem<wrTutorialAvailability>("showtutorialexpressview", this.parent.isShowTutorialExpressView);
				this.isShowTipsExpressView = this.GetEnumItem<wrTutorialAvailability>("showtipsexpressview", this.parent.isShowTipsExpressView);

				// Order of precedence is "datafieldssearchmode", then the boolean
				// "showdatafieldssearch", then the older "showdashboarddatafieldssearch". A
				// boolean true maps to Instant and false to OnSubmit.
				s = this.GetItem("datafieldssearchmode", null);
                if (s != null)
                {
                    this.dataFieldsSearchMode = (wrDataFieldsSearchMode)Enum.Parse(typeof(wrDataFieldsSearchMode), s, true);
                }
                else
                {
                    s = this.GetItem("showdatafieldssearch", null);
                    if (s == null)
                        s = this.GetItem("showdashboarddatafieldssearch", null);  // Old NAMING
                    if (s != null)
                        this.dataFieldsSearchMode = bool.Parse(s) ? wrDataFieldsSearchMode.AsYouType : wrDataFieldsSearchMode.OnSubmit;
                    else
                        this.dataFieldsSearchMode = this.parent.dataFieldsSearchMode;
                }

				this.aliasAllEntities = this.GetBoolItem("aliasallentities", this.parent.aliasAllEntities);
				// The key is "safeMode" with an upper-case M while SaveData writes "safemode".
				// DataTable column lookup is case-insensitive when only one of the names exists.
				this.safeMode = this.GetBoolItem("safeMode", this.parent.safeMode);
				this.filterDropdownObjectTenancy = this.GetBoolItem("filterdropdownobjecttenancy", this.parent.filterDropdownObjectTenancy);
				this.expressViewDefaultFormatTheme = this.GetItem("expressviewdefaultformattheme", this.parent.expressViewDefaultFormatTheme);
				this.isUseSampleDataForDashboardVisualizationDesign = this.GetBoolItem("usesampledatafordashboardvisualizationdesign", this.parent.isUseSampleDataForDashboardVisualizationDesign);
				this.isShowDashboardExistingVisualizationReportButton = this.GetBoolItem("showdashboardexistingvisualizationreportbutton", this.parent.isShowDashboardExistingVisualizationReportButton);
				// Always reset to false. The stored value is ignored.
				this.isDashboardPromptKeywordByDefault = false;
				this.isShowExpressReports = this.GetBoolItem("showexpressreports", this.parent.isShowExpressReports);
				this.isShowExpressReportsStylingToolbar = this.GetBoolItem("showexpressreportsstylingtoolbar", this.parent.isShowExpressReportsStylingToolbar);
				this.isShowExpressReportsThemes = this.GetBoolItem("showexpressreportsthemes", this.parent.isShowExpressReportsThemes);
				this.isShowExpressReportsGrouping = this.GetBoolItem("showexpressreportsgrouping", this.parent.isShowExpressReportsGrouping);
				this.isShowExpressReportsFormulaButton = this.GetBoolItem("showexpressreportsformulabutton", this.parent.isShowExpressReportsFormulaButton);

				// "showadvancedreports" wins over the older "showstandardreports". The parent is
				// used only when neither is stored.
				string showStandard = this.GetItem("showstandardreports", null);
				string showAdvanced = this.GetItem("showadvancedreports", null);

				if (showAdvanced != null)
				{
					this.isShowAdvancedReports = bool.Parse(showAdvanced);
				}
				else if(showStandard != null)
				{
					this.isShowAdvancedReports = bool.Parse(showStandard);
				}
				else
				{
					this.isShowAdvancedReports = this.parent.isShowAdvancedReports;
				}

				this.isShowGroupHeadersFormulaButton = this.GetBoolItem("showgroupheadersformulabutton", this.parent.isShowGroupHeadersFormulaButton);
				this.isAllowReportCustomSqlObjects = this.GetBoolItem("allowreportcustomsqlobjects", this.parent.isAllowReportCustomSqlObjects);
				this.excludeDataSourcesReportCustomSQL = this.GetItem("excludedatasourcesreportcustomsql", this.parent.excludeDataSourcesReportCustomSQL);
				this.isOneCategoryLimit = this.GetBoolItem("onecategorylimit", this.parent.isOneCategoryLimit);
				this.isAggregateRecordLevel = this.GetBoolItem("isaggregaterecordlevel", this.parent.isAggregateRecordLevel);
				this.isCacheServices = this.GetBoolItem("cacheservices", this.parent.isCacheServices);
				this.schedulerRecipientWindow = this.GetItem("schedulerrecipientwindow", this.parent.schedulerRecipientWindow);
				this.isSchedulerShowReplyTo = this.GetBoolItem("schedulershowreplyto", this.parent.isSchedulerShowReplyTo);
				this.isShowIeDownloadButton = this.GetBoolItem("showiedownloadbutton", this.parent.isShowIeDownloadButton);
				this.isDeleteSchedulesUponReportDeletion = this.GetBoolItem("deleteschedulesuponreportdeletion", this.parent.isDeleteSchedulesUponReportDeletion);
				this.allowMultipleSessions = this.GetBoolItem("allowmultiplesessions", this.parent.allowMultipleSessions);
				this.allowMD5onFIPS = this.GetBoolItem("allowmd5onfips", this.parent.allowMD5onFIPS);
				this.writeBOMtoCsv = this.GetBoolItem("writebomtocsv", this.parent.writeBOMtoCsv);
				this.isShowScheduleNoEndDate = this.GetBoolItem("showschedulenoenddate", this.parent.isShowScheduleNoEndDate);
				this.isShowScheduleIntradayRecurrence = this.GetBoolItem("showscheduleintradayrecurrence", this.parent.isShowScheduleIntradayRecurrence);
				this.tempUrl = this.GetItem("tempurl", this.parent.tempUrl);
                
				this.userPreferenceStorage = this.GetEnumItem<wrUserPreferenceStorage>("userprefstorage", this.parent.userPreferenceStorage);
                this.userStartupReportOverwriteGettingStarted = this.GetBoolItem("userstartupreportoverwritegettingstarted", this.parent.userStartupReportOverwriteGettingStarted);
                this.userStartupReportMaxNum = int.Parse(this.GetItem("userstartupreportmaxnum", this.parent.userStartupReportMaxNum));
                this.excelExportTarget = this.GetEnumItem<wrExcelExportTarget>("excelexporttarget", this.parent.excelExportTarget);
                this.allowDependantFilters = this.GetBoolItem("allowdependantfilters", this.parent.allowDependantFilters);
                this.loadImageFuncParamPrefix = this.GetItem("loadimageprefix", this.parent.loadImageFuncParamPrefix);

				this.languageFile = this.GetItem("languagefile", this.parent.languageFile);
				this.isShowHelp = this.GetBoolItem("showhelp", this.parent.isShowHelp);
				this.customHelpSource = this.GetItem("customhelpsource", this.parent.customHelpSource);
				this.isEmailScheduledReports = this.GetBoolItem("emailscheduledreports", this.parent.isEmailScheduledReports);
                this.isEnableBatchReports = this.GetBoolItem("enablebatchreports", this.parent.isEnableBatchReports);
				this.isShowScheduleDeliveryTypeOptions = this.GetBoolItem("showscheduledeliverytypeoptions", this.parent.isShowScheduleDeliveryTypeOptions);
				this.isUseSecureRemotingChannel = this.GetBoolItem("usesecureremotingchannel", this.parent.isUseSecureRemotingChannel);
				this.isShowTemplateUploadButton = this.GetBoolItem("showtemplateuploadbutton", this.parent.isShowTemplateUploadButton);
				this.useSVGForAppIcons = this.GetBoolItem("usesvgforappicons", this.parent.useSVGForAppIcons);
                this.crossTabMaximumFields = int.Parse(this.GetItem("crosstabmaximumfields", this.parent.crossTabMaximumFields));
                this.isShowExportsInTab = this.GetBoolItem("showexportsintab", this.parent.isShowExportsInTab);
                this.isShowHtmlToolbar = this.GetEnumItem<wrUiManagedShowType>("showhtmltoolbar", this.parent.isShowHtmlToolbar);
				this.isEnableScheduling = this.GetBoolItem("enablescheduling", this.parent.isEnableScheduling);
				this.isShowFilterDescription = this.GetBoolItem("showfilterdescription", this.parent.isShowFilterDescription);
				this.filterExecutionWindow = this.GetItem("filterexecutionwindow", this.parent.filterExecutionWindow);
				this.defaultFilterExecutionWindow = this.GetEnumItem<wrFilterExecutionWindow>("defaultFilterExecutionWindow", this.parent.defaultFilterExecutionWindow);
				// Resolves to the bool? overload, so an absent column keeps the parent's null,
				// which means "derive from the filter window".
				this.isChangeableFilterExecutionWindow = this.GetBoolItem("changeableFilterExecutionWindow", this.parent.isChangeableFilterExecutionWindow);
				this.ignoreInaccessibleReportFolders = this.GetBoolItem("ignoreinaccessiblereportfolders", this.parent.ignoreInaccessibleReportFolders);
				this.schemaAccessType = this.GetEnumItem<wrSchemaAccessType>("schemaaccesstype", this.parent.schemaAccessType);

				s = this.GetItem("servertimezoneoffset", null);
				// An empty or missing offset inherits the parent's. Otherwise decimal.Parse uses
				// the current culture.
				this.ServerTimeZoneOffset = String.IsNullOrEmpty(s) ? this.parent.serverTimeZoneOffset : decimal.Parse(s);
				// Goes through the setter, so an unknown zone name is logged and the value already
				// held from field initialization is kept.
				this.ClientTimeZoneName = this.GetItem("clienttimezonename", this.parent.clientTimeZoneName);
				// GetItem returns the parent's bool as "True" or "False" text, which bool.Parse
				// accepts.
				this.useExternalTimeZoneConverter = bool.Parse(this.GetItem("useexternaltimezoneconverter", this.parent.useExternalTimeZoneConverter));
				this.isShowEnhancedTooltips = this.GetBoolItem("enhancedtooltips", this.parent.isShowEnhancedTooltips);
				this.isShowReportUploadDownloadOptions = this.GetBoolItem("showreportuploaddownloadoptions", this.parent.isShowReportUploadDownloadOptions);
				this.allowInteractiveHtml = this.GetBoolItem("interactivehtml", this.parent.allowInteractiveHtml);
				this.allowHtmlInScheduledEmails = this.GetBoolItem("allowhtmlinscheduledemails", this.parent.allowHtmlInScheduledEmails);
				this.defaultIsDockOpen = this.GetBoolItem("defaultisdockopen", this.parent.defaultIsDockOpen);
				this.dockPlacement = this.GetEnumItem<wrDockLocation>("dockplacement", this.parent.dockPlacement);
				this.cssTheme = this.GetItem("csstheme", this.parent.cssTheme);
				this.allowExecuteSaveToDesign = this.GetBoolItem("executesavetodesign", this.parent.allowExecuteSaveToDesign);
				this.userAllowUserReports = this.GetBoolItem("userallowuserreports", this.parent.userAllowUserReports);
				this.maxNumberOfChartPoints = int.Parse(this.GetItem("maxnumberofchartpoints", this.parent.maxNumberOfChartPoints));
				this.defaultFont = this.GetItem("defaultfont", this.parent.defaultFont);
				this.defaultFontSize = int.Parse(this.GetItem("defaultfontsize", this.parent.defaultFontSize));
				this.defaultChartFont = this.GetItem("defaultchartfont", this.parent.defaultChartFont);
				this.isWebFarmSupport = this.GetBoolItem("webfarmsupport", this.parent.isWebFarmSupport);
				this.isSilentDashboardRefresh = this.GetBoolItem("silentdashboardrefresh", this.parent.isSilentDashboardRefresh);
				this.minTileWidth = this.GetIntItem("mintilewidth", this.parent.minTileWidth);
				this.minDesktopWidth = this.GetIntItem("mindesktopwidth", this.parent.minDesktopWidth);
				this.maxJobExecutionMinutes = int.Parse(this.GetItem("maxjobexecutionminutes", this.parent.maxJobExecutionMinutes));
				this.isAggregateAndGroupInDatabase = this.GetBoolItem("aggregateandgroupindatabase", this.parent.isAggregateAndGroupInDatabase);
				this.evaluateFormulasInDatabase = this.GetBoolItem("evaluateformulasindatabase", this.parent.evaluateFormulasInDatabase);
				this.isShowBrowserOutOfDateWarning = this.GetBoolItem("showbrowseroutofdatewarning", this.parent.isShowBrowserOutOfDateWarning);
				this.canJoinTransformObjectsInDb = this.GetBoolItem("canjointransformobjectsindb", this.parent.canJoinTransformObjectsInDb);
				this.licenseKey = this.GetItem("licensekey", this.parent.licenseKey);
				// The License object is rebuilt from the loaded key. Assigning the field alone
				// would leave the one built from the empty key.
				this.license = new License(this.licenseKey);
				//data providers
				this.MsSql.Provider = this.GetItem("mssqlprovider", this.parent.MsSql.Provider);
				this.MsSql.TableSchema = this.GetItem("mssqlprovidertableschema", this.parent.MsSql.TableSchema);
				this.MsSql.ViewSchema = this.GetItem("mssqlproviderviewschema", this.parent.MsSql.ViewSchema);
				this.MsSql.FunctionSchema = this.GetItem("mssqlproviderfunctionchema", this.parent.MsSql.FunctionSchema);
				this.MsSql.ProcedureSchema = this.GetItem("mssqlproviderprocedurechema", this.parent.MsSql.ProcedureSchema);
				this.MySql.Provider = this.GetItem("mysqlprovider", this.parent.MySql.Provider);
				this.MySql.TableSchema = this.GetItem("mysqlprovidertableschema", this.parent.MySql.TableSchema);
				this.MySql.ViewSchema = this.GetItem("mysqlproviderviewschema", this.parent.MySql.ViewSchema);
				this.MySql.FunctionSchema = this.GetItem("mysqlproviderfunctionchema", this.parent.MySql.FunctionSchema);
				this.MySql.ProcedureSchema = this.GetItem("mysqlproviderprocedurechema", this.parent.MySql.ProcedureSchema);
				this.ODBC.Provider = this.GetItem("odbcprovider", this.parent.ODBC.Provider);
				this.ODBC.TableSchema = this.GetItem("odbcprovidertableschema", this.parent.ODBC.TableSchema);
				this.ODBC.ViewSchema = this.GetItem("odbcproviderviewschema", this.parent.ODBC.ViewSchema);
				this.ODBC.FunctionSchema = this.GetItem("odbcproviderfunctionchema", this.parent.ODBC.FunctionSchema);
				this.ODBC.ProcedureSchema = this.GetItem("odbcproviderprocedurechema", this.parent.ODBC.ProcedureSchema);
				this.Oracle.Provider = this.GetItem("oracleprovider", this.parent.Oracle.Provider);
				this.Oracle.TableSchema = this.GetItem("oracleprovidertableschema", this.parent.Oracle.TableSchema);
				this.Oracle.ViewSchema = this.GetItem("oracleproviderviewschema", this.parent.Oracle.ViewSchema);
				this.Oracle.FunctionSchema = this.GetItem("oracleproviderfunctionchema", this.parent.Oracle.FunctionSchema);
				this.Oracle.ProcedureSchema = this.GetItem("oracleproviderprocedurechema", this.parent.Oracle.ProcedureSchema);
				this.Postgres.Provider = this.GetItem("postgresprovider", this.parent.Postgres.Provider);
				this.Postgres.TableSchema = this.GetItem("postgresprovidertableschema", this.parent.Postgres.TableSchema);
				this.Postgres.ViewSchema = this.GetItem("postgresproviderviewschema", this.parent.Postgres.ViewSchema);
				this.Postgres.FunctionSchema = this.GetItem("postgresproviderfunctionchema", this.parent.Postgres.FunctionSchema);
				this.Postgres.ProcedureSchema = this.GetItem("postgresproviderprocedurechema", this.parent.Postgres.ProcedureSchema);
				this.DB2.Provider = this.GetItem("db2provider", this.parent.DB2.Provider);
				this.DB2.TableSchema = this.GetItem("db2providertableschema", this.parent.DB2.TableSchema);
				this.DB2.ViewSchema = this.GetItem("db2providerviewschema", this.parent.DB2.ViewSchema);
				this.DB2.FunctionSchema = this.GetItem("db2providerfunctionchema", this.parent.DB2.FunctionSchema);
				this.DB2.ProcedureSchema = this.GetItem("db2providerprocedurechema", this.parent.DB2.ProcedureSchema);
				this.Informix.Provider = this.GetItem("informixprovider", this.parent.Informix.Provider);
				this.Informix.TableSchema = this.GetItem("informixprovidertableschema", this.parent.Informix.TableSchema);
				this.Informix.ViewSchema = this.GetItem("informixproviderviewschema", this.parent.Informix.ViewSchema);
				this.Informix.FunctionSchema = this.GetItem("informixproviderfunctionchema", this.parent.Informix.FunctionSchema);
				this.Informix.ProcedureSchema = this.GetItem("informixproviderprocedurechema", this.parent.Informix.ProcedureSchema);
				this.etlReportPath = this.GetItem("etlreportpath", this.parent.etlReportPath);
				this.etlReportFolder = this.GetItem("etlreportfolder", this.parent.etlReportFolder);
			}
			catch (Exception e)
			{
				logger.Error("Exception parsing general input", e);
				throw;
			}
		}

		/// <summary>
		/// Gets item.
		/// </summary>
		/// <param name="name">name</param>
		/// <param name="checkNull">checkNull</param>
		/// <returns>retrun enum value. If not found return default value</returns>
		private T GetEnumItem<T>(string name, T defaultValue, bool checkNull = true) where T : struct
		{
			// A missing column or a DBNull cell gives the default. Passing checkNull as false
			// makes a DBNull cell parse as its empty text instead.
			if (!this.dt.Columns.Contains(name) || (checkNull && this.dt.Rows[0][name] == DBNull.Value))
				return defaultValue;

			var val = defaultValue;
			var strVal = this.dt.Rows[0][name].ToString();
			// Parsing is case-insensitive. An unparsable value is logged and the default is
			// returned rather than thrown, unlike the Enum.Parse calls in LoadData.
			if (Enum.TryParse(strVal, true, out val))
				return val; // parse succeeded
			else
				logger.Error("Unable to parse enum " + typeof(T).Name + " value '" + strVal + "' for parameter '" + name + "'");
			return defaultValue;
		}

		/// <summary>
		/// Gets item.
		/// </summary>
		/// <param name="name">name</param>
		/// <param name="checkNull">checkNull</param>
		/// <returns>retrun item. If not found return null</returns>
		private string GetItem(string name, object defaultValue, bool checkNull = true)
		{
			if (!this.dt.Columns.Contains(name) || (checkNull && this.dt.Rows[0][name] == DBNull.Value))
			{
				// Non-string defaults come back as their ToString text, for example an int parent
				// value for int.Parse. A null default returns null, which callers use to detect
				// "not stored".
				return (defaultValue != null ? defaultValue.ToString() : null);
			}
			return this.dt.Rows[0][name].ToString();
		}

		private bool GetBoolItem(string name, bool defaultValue)
		{
			if (!this.dt.Columns.Contains(name) || (this.dt.Rows[0][name] == DBNull.Value))
			{
				return defaultValue;
			}
			// Only text that bool.Parse accepts, "True" or "False" in any case with surrounding
			// spaces, is valid. Anything else throws.
			return bool.Parse(this.dt.Rows[0][name].ToString());
		}

		private bool? GetBoolItem(string name, bool? defaultValue)
		{
			if (!this.dt.Columns.Contains(name) || (this.dt.Rows[0][name] == DBNull.Value))
			{
				return defaultValue;
			}
			return bool.Parse(this.dt.Rows[0][name].ToString());
		}

		private uint GetHexItem(string name, uint defaultValue)
		{
			if (!this.dt.Columns.Contains(name) || (this.dt.Rows[0][name] == DBNull.Value))
			{
				return defaultValue;
			}
			// Read as hex without a "0x" prefix, matching SaveData's ToString("x"). Example:
			// 0xffff is stored as "ffff".
			return uint.Parse(this.dt.Rows[0][name].ToString(), NumberStyles.HexNumber);
		}

		private int GetIntItem(string name, int defaultValue)
		{
			if (!this.dt.Columns.Contains(name) || (this.dt.Rows[0][name] == DBNull.Value))
			{
				return defaultValue;
			}
			return int.Parse(this.dt.Rows[0][name].ToString());
		}

		/// <summary>
		/// Writes when either side is null, when the values differ, or when ForceSaveValues is set.
		/// A value equal to the parent's is left untouched in the row, so it keeps inheriting.
		/// </summary>
		private void SetItem(string name, string value, string defaultValue = null)
		{
			if (value == null || defaultValue == null || value != defaultValue || this.ForceSaveValues)
				this.dt.Rows[0][name] = value;
		}

		/// <summary>
		/// Used for enums, ints, Version and bool?. Equals compares the boxed values. A null on
		/// either side always writes, and DataRow stores a null value as DBNull.
		/// </summary>
		private void SetItem<T>(string name, T value, T defaultValue)
		{
			if (value == null || defaultValue == null || !value.Equals(defaultValue) || this.ForceSaveValues)
				this.dt.Rows[0][name] = value;
		}

		/// <summary>
		/// A bool is written only when it differs from the parent's or saving is forced.
		/// </summary>
		private void SetItem(string name, bool value, bool defaultValue)
		{
			if (value != defaultValue || this.ForceSaveValues)
				this.dt.Rows[0][name] = value;
		}

		/// <summary>
		/// Case-insensitive. Accepts "10", "1.0", "version10" or "version1.0" for HTTP/1.0, and the
		/// same shapes for 1.1. Anything else throws.
		/// </summary>
		private Version ParseHttpProtocolVersion(string version)
		{
			switch(version.ToLower())
			{
				case "10":
				case "1.0":
				case "version1.0":
				case "version10":
					return HttpVersion.Version10;
				case "11":
				case "1.1":
				case "version1.1":
				case "version11":
					return HttpVersion.Version11;
				default:
					throw new Exception(string.Format("Unrecognized http protocol version {0} please try \"1.0\" or \"1.1\"", version));
			}
		}

		/// <summary>
		/// With a null role and no stored role id, the active role is cleared and nothing is
		/// overridden. With a null role and a stored id, that role is looked up again. A non-null
		/// role becomes the active one.
		/// </summary>
		public void SetActiveRole(Role role)
		{
			if (role == null)
			{
				if (String.IsNullOrEmpty(this.activeRoleId))
				{
					this.activeRoleId = String.Empty;
					return;
				}

				// The result is dereferenced below with no null check, so the stored id must match
				// an existing role.
				role = this.pageInfo.SetupData.Roles.GetRole(this.activeRoleId, false);
			}
			else
			{
				this.activeRoleId = role.Id;
			}

			logger.Info("Role " + role.Id + " is now active.");

			// Only settings the role defines, meaning non-null, replace the current values.
			// Everything else keeps what was loaded. The role values are reapplied on every call.
			if (role.General.ReportPath != null)
			{
				// Goes through the ReportPath setter, so the page's setup data is updated too.
				this.ReportPath = role.General.ReportPath;
			}
			if (role.General.DateFormat != null)
			{
				this.DateFormat = role.General.DateFormat;
			}
			if (role.General.TimeFormat != null)
			{
				this.TimeFormat = role.General.TimeFormat;
			}
			if (role.General.DateTimeFormat != null)
			{
				this.DateTimeFormat = role.General.DateTimeFormat;
			}
			if (role.General.SeparatorSymbol != null)
			{
				this.SeparatorSymbol = role.General.SeparatorSymbol;
			}
			if (role.General.CurrencySymbol != null)
			{
				this.CurrencySymbol = role.General.CurrencySymbol;
			}
			if (role.General.DecimalSymbol != null)
			{
				this.DecimalSymbol = role.General.DecimalSymbol;
			}
			// Presence is tested on the text form, but the parsed ServerTimeZoneOffset value is
			// what gets applied.
			if (role.General.ServerTimeZoneOffsetStr != null)
			{
				this.ServerTimeZoneOffset = role.General.ServerTimeZoneOffset;
			}
			if (role.General.ClientTimeZoneName != null)
			{
				// Goes through the setter, so an unknown zone name is logged and ignored.
				this.ClientTimeZoneName = role.General.ClientTimeZoneName;
			}
			if (role.General.ReadFilterValuesStr != null)
			{
				// The role's text values must be valid bool, int or enum text. Invalid text throws
				// and stops the remaining overrides.
				this.IsReadFilterValues = bool.Parse(role.General.ReadFilterValuesStr);
			}
			if (role.General.DbTimeoutStr != null)
			{
				this.DbTimeout = int.Parse(role.General.DbTimeoutStr);
			}
			// Grid
			if (role.General.ShowGridStr != null)
			{
				this.IsShowGrid = bool.Parse(role.General.ShowGridStr);
			}
			if (role.General.ShowExpressReportsStr != null)
			{
				this.IsShowExpressReports = bool.Parse(role.General.ShowExpressReportsStr);
			}
			if (role.General.ShowAdvancedReportsStr != null)
			{
				this.IsShowAdvancedReports = bool.Parse(role.General.ShowAdvancedReportsStr);
			}
			if (role.General.ShowCrosstabReportsStr != null)
			{
				this.IsShowCrosstabReports = bool.Parse(role.General.ShowCrosstabReportsStr);
			}
			if (role.General.ShowCrosstabWizardStr != null)
			{
				this.IsShowCrosstabWizard = bool.Parse(role.General.ShowCrosstabWizardStr);
			}
			if (role.General.ShowDashboardReportsStr != null)
			{
				this.IsShowDashboardReports = bool.Parse(role.General.ShowDashboardReportsStr);
			}
			if (role.General.ShowChainedReportsStr != null)
			{
				this.IsShowChainedReports = bool.Parse(role.General.ShowChainedReportsStr);
			}
			if (role.General.AllowExpressViewLiveEditStr != null)
			{
				this.IsAllowExpressViewLiveEdit = bool.Parse(role.General.AllowExpressViewLiveEditStr);
			}
			if (role.General.ShowExpressViewStr != null)
			{
				this.IsShowExpressViews = bool.Parse(role.General.ShowExpressViewStr);
			}
			if (role.General.ShowDashboardNewVisualizationButtonStr != null)
			{
				this.IsShowDashboardNewVisualizationButton = bool.Parse(role.General.ShowDashboardNewVisualizationButtonStr);
			}
			if (role.General.ShowExpressReportsStylingToolbarStr != null)
			{
				this.IsShowExpressReportsStylingToolbar = bool.Parse(role.General.ShowExpressReportsStylingToolbarStr);
			}
			if (role.General.ShowExpressReportsThemesStr != null)
			{
				this.IsShowExpressReportsThemes = bool.Parse(role.General.ShowExpressReportsThemesStr);
			}
			if (role.General.ShowExpressReportsGroupingStr != null)
			{
				this.IsShowExpressReportsGrouping = bool.Parse(role.General.ShowExpressReportsGroupingStr);
			}
			if (role.General.ShowExpressReportsFormulaButtonStr != null)
			{
				this.IsShowExpressReportsFormulaButton = bool.Parse(role.General.ShowExpressReportsFormulaButtonStr);
			}
			if (role.General.AllowReportCustomSQLObjectsStr != null)
			{
				this.IsAllowReportCustomSQLObjects = bool.Parse(role.General.AllowReportCustomSQLObjectsStr);
			}
			if (role.General.ShowScheduleReportsStr != null)
			{
				this.IsShowScheduleReports = bool.Parse(role.General.ShowScheduleReportsStr);
			}
			if (role.General.ShowScheduleReportsManagerStr != null)
			{
				this.IsShowScheduleReportsManager = bool.Parse(role.General.ShowScheduleReportsManagerStr);
			}
			if (role.General.ScheduleManagerViewLevelStr != null)
			{
				this.ScheduleManagerViewLevel = (wrScheduleManagerViewLevel)Enum.Parse(typeof(wrScheduleManagerViewLevel), role.General.ScheduleManagerViewLevelStr, true);
			}
			if (role.General.CacheVisibilityLevelStr != null)
			{
				this.CacheVisibilityLevel = (wrCacheVisibility)Enum.Parse(typeof(wrCacheVisibility), role.General.CacheVisibilityLevelStr, true);
			}
			if (role.General.ShowScheduleReportsEmailStr != null)
			{
				this.IsShowScheduleReportsEmail = bool.Parse(role.General.ShowScheduleReportsEmailStr);
			}
			if (role.General.LanguageFile != null)
			{
				this.LanguageFile = role.General.LanguageFile;
			}
		}

	} // end of class General
} // end of namespace
