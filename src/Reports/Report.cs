/*
 * Holds one report definition in memory and converts it to and from a DataSet that follows the
 * embedded report schema, XML text, or compressed JSON for client-side state. LoadFromDataSet
 * reads the single "main" row into scalar fields and keeps the whole DataSet in ds, and most
 * collection properties build their collection from ds the first time they are read, so ds must be
 * loaded before those getters are used. ClearData resets the scalar fields and nulls most cached
 * collections so the next read rebuilds them. Execution works on working copies (ExecFilters,
 * ExecSorts, ExecParameters) derived from the persisted collections and prepared by
 * SetExecutionReady. The GetExecute* methods make this report the factory's Active report, run it
 * locally through ExecuteReport or remotely through ReportScheduler, then put the previous Active
 * report back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.IO;
using Newtonsoft.Json;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Execute;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Scheduler;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A report object whose settings live partly in plain fields and partly in reportData, and
    /// whose child collections are loaded lazily from the retained DataSet ds.
    /// </summary>
    public class Report : ReportObject
    {
        /// <summary>
        /// Column name in the "main" table for the cache-execution flag; LoadFromDataSet reads it
        /// only when the column holds a non-null value and SaveToDataSet always writes it.
        /// </summary>
        public const string C_USE_CACHE_EXECUTION = "use_cache_execution";
        public const string C_CACHE_JOB_ID = "cache_job_id"; // Not persisted to report but used as run-time parm

        // ReSharper disable once UnusedMember.Local
        // ReSharper disable once StaticMemberInGenericType
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Highest stored report version this class accepts; SaveToDataSet writes it into the
        /// "version" column and LoadFromDataSet rejects any stored version greater than it, so a
        /// value of 2 fails to load.
        /// </summary>
        private static int Version = 1;

        /// <summary>
        /// String values stored in the page_orientation column; a blank stored value loads as
        /// Portrait.
        /// </summary>
        public class Orientation
        {
            public const string Portrait = "Portrait";
            public const string Landscape = "Landscape";
        }
        /// <summary>
        /// String values stored in the include_setup_info column; a blank stored value loads as No.
        /// </summary>
        public class IncludeSetup
        {
            public const string No = "No";
            public const string Top = "Top";
            public const string Bottom = "Bottom";
        }
        /// <summary>
        /// Stored as its integer value in report_tree_shortcut, so the member order fixes the
        /// stored numbers (Default 0, Run 1, Export 2).
        /// </summary>
        public enum TreeShortcut
        {
            Default,
            Run,
            Export
        };

        /// <summary>
        /// State bag that is both [Serializable] and converted to JSON by GetClientSideData, so
        /// every public field here becomes part of the client-side payload.
        /// </summary>
        [Serializable]
        public class ReportData
        {
            /// <summary>
            /// Name is read and written through this field rather than a separate one, so replacing
            /// reportData also changes Name.
            /// </summary>
            public string name = "";
            public string origName = "";
            public string copyName = "";
            public int execOutputMode;
            public bool isOpenNewWindow = true;
            public bool isShowStatus = true;
            /// <summary>
            /// Filled by the SerializedData getter and by GetClientSideData; read back by the
            /// SerializedData setter and SetClientSideData.
            /// </summary>
            public string serializedReport;
            public string serializedExecuteFilters;
            public string serializedExecuteParameters;

            /// <summary>
            /// Copies every field one by one; all fields are strings, ints or bools, so the copy
            /// shares no mutable state with the original.
            /// </summary>
            public ReportData Clone()
            {
                return new ReportData
                {
                    name = this.name,
                    origName = this.origName,
                    copyName = this.copyName,
                    execOutputMode = this.execOutputMode,
                    isOpenNewWindow = this.isOpenNewWindow,
                    isShowStatus = this.isShowStatus,
                    serializedReport = this.serializedReport,
                    serializedExecuteFilters = this.serializedExecuteFilters,
                    serializedExecuteParameters = this.serializedExecuteParameters
                };
            }
        }

        /// <summary>
        /// Name, OpenNewWindow and ShowStatus are backed by this object, so the SerializedData
        /// setter and SetClientSideData, which replace it, change all three at once.
        /// </summary>
        private ReportData reportData = new ReportData();

        /// <summary>
        /// PageInfo must be assigned before ClearData, because ClearData reads PageInfo.SetupData
        /// for the grid default, API options and suppress flags.
        /// </summary>
        public Report(PageInfo pageInfo)
        {
            PageInfo = pageInfo;
            ClearData();
        }

        public ReportObject ParentReport { get; set; } // This is a reference up to the visualizationReport
        /// <summary>
        /// Hides the base member of the same name; only the local execution paths of the
        /// GetExecute* methods assign it, copying the executor's exception.
        /// </summary>
        public new Exception Exception { get; protected set; } = null;
        public wrExecuteReturnValue ExecuteReturnValue { get; protected set; }
        public wrApiReportOptions ApiReportOptions { get; set; }

        /// <summary>
        /// Stays Guid.Empty only until the constructor's ClearData assigns a new id through the Id
        /// setter.
        /// </summary>
        private Guid reportId = Guid.Empty;
        /// <summary>
        /// String view of ReportId; the setter goes through Guid.Parse, so a string that is not a
        /// GUID throws FormatException and leaves the id unchanged.
        /// </summary>
        public override string Id
        {
            get { return ReportId.ToString(); }
            set { ReportId = Guid.Parse(value); }
        }
        public override Guid ReportId
        {
            get { return reportId; }
            set { reportId = value; }
        }

        public override string Name
        {
            get { return reportData.name; }
            set { reportData.name = value; }
        }

        // ReSharper disable once InconsistentNaming
        private wrReportType reportType;
        public override wrReportType ReportType
        {
            get { return reportType; }
            set { reportType = value; }
        }

        // ReSharper disable once InconsistentNaming
        private string reportTheme;
        public string ReportTheme
        {
            get { return reportTheme; }
            set { reportTheme = value; }
        }

        // ReSharper disable once InconsistentNaming
        private int headerRow;
        /// <summary>
        /// Read-only from outside; set only from the optional header_row column on load and reset
        /// to 0 by ClearData, and UpdateVersion uses it to choose between header and detail rows.
        /// </summary>
        public int HeaderRow
        {
            get { return headerRow; }
        }

        private string sqlStmt = "";
        public string SqlStmt
        {
            get { return sqlStmt; }
            set { sqlStmt = value; }
        }

        private bool showExecuteForm = false;
        public bool ShowExecuteForm
        {
            get { return showExecuteForm; }
            set { showExecuteForm = value; }
        }

        private wrFilterExecutionWindow filterExecutionWindow = wrFilterExecutionWindow.Default;
        public wrFilterExecutionWindow FilterExecutionWindow
        {
            get { return filterExecutionWindow; }
            set { filterExecutionWindow = value; }
        }

        // ReSharper disable once InconsistentNaming
        private bool fitToPageWidth;
        public bool FitToPageWidth
        {
            get { return fitToPageWidth; }
            set { fitToPageWidth = value; }
        }

        /// <summary>
        /// True only when API options exist and carry an entity object; with no options at all it
        /// is false.
        /// </summary>
        public bool SuppressCategoryOptions
        {
            get { return ApiReportOptions != null && ApiReportOptions.HasEntityObject; }
        }

        // ReSharper disable once InconsistentNaming
        private bool suppressSortsInterface = false;
        public bool SuppressSortsInterface
        {
            get { return suppressSortsInterface; }
            set { suppressSortsInterface = value; }
        }

        // ReSharper disable once InconsistentNaming
        private bool suppressFiltersInterface = false;
        public bool SuppressFiltersInterface
        {
            get { return suppressFiltersInterface; }
            set { suppressFiltersInterface = value; }
        }

        // ReSharper disable once InconsistentNaming
        private bool suppressFormatting = false;
        public bool SuppressFormatting
        {
            get { return suppressFormatting; }
            set { suppressFormatting = value; }
        }

        private wrExportType exportType = wrExportType.Default;
        /// <summary>
        /// The setter keeps ExecExportType in step with ExportType, so any later need for the two
        /// to differ, as in LoadFromDataSet, must set ExecExportType after ExportType.
        /// </summary>
        public override wrExportType ExportType
        {
            get { return exportType; }
            set
            {
                exportType = value;
                ExecExportType = value;
            }
        }

        // ReSharper disable once InconsistentNaming
        private TreeShortcut reportTreeShortcut;
        public override TreeShortcut ReportTreeShortcut
        {
            get { return reportTreeShortcut; }
            set { reportTreeShortcut = value; }
        }

        /// <summary>
        /// The five output flags all start true; SetAllowedFromStr clears them from the stored
        /// denial list and GetDenialsStr writes them back.
        /// </summary>
        private bool allowOutputHtml = true;
        public override bool AllowOutputHtml
        {
            get { return allowOutputHtml; }
            set { allowOutputHtml = value; }
        }

        private bool allowOutputPdf = true;
        public override bool AllowOutputPdf
        {
            get { return allowOutputPdf; }
            set { allowOutputPdf = value; }
        }

        private bool allowOutputCsv = true;
        public override bool AllowOutputCsv
        {
            get { return allowOutputCsv; }
            set { allowOutputCsv = value; }
        }

        private bool allowOutputExcel = true;
        public override bool AllowOutputExcel
        {
            get { return allowOutputExcel; }
            set { allowOutputExcel = value; }
        }

        private bool allowOutputRtf = true;
        public override bool AllowOutputRtf
        {
            get { return allowOutputRtf; }
            set { allowOutputRtf = value; }
        }

        public string DownloadFn { get; set; } // Run only, used for runtime overrides that cause downloaded output (eg: wrReportResult.filename)
        public bool IsVisualizationReport { get; set; }

        /// <summary>
        /// Resets every output flag to allowed, then clears the flag for each listed export type; a
        /// blank string leaves all five allowed.
        /// </summary>
        private void SetAllowedFromStr(string commaDelimitedDenials)
        {
            // The data element Denials is now empty default sets results to all authorized.
            AllowOutputHtml = true;
            AllowOutputPdf = true;
            AllowOutputCsv = true;
            AllowOutputExcel = true;
            AllowOutputRtf = true;
            if (string.IsNullOrWhiteSpace(commaDelimitedDenials))
                return;

            // Each token is the integer value of a wrExportType, so a list naming the Pdf and Csv
            // values disables exactly those two; values for other export types fall through the
            // switch and change nothing. An empty token, as from a trailing comma, makes
            // Convert.ToInt32 throw FormatException.
            foreach (var token in commaDelimitedDenials.Split(','))
            {
                var item = (wrExportType)Convert.ToInt32(token);
                switch (item)
                {
                    case wrExportType.Html:
                        AllowOutputHtml = false;
                        break;

                    case wrExportType.Excel:
                        AllowOutputExcel = false;
                        break;

                    case wrExportType.Pdf:
                        AllowOutputPdf = false;
                        break;

                    case wrExportType.Rtf:
                        AllowOutputRtf = false;
                        break;

                    case wrExportType.Csv:
                        AllowOutputCsv = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the comma list of denied export types as integer values, in the fixed order Html,
        /// Pdf, Csv, Excel, Rtf, skipping the type equal to ExportType so the report's own output
        /// mode is never written as denied.
        /// </summary>
        private string GetDenialsStr()
        {
            // Default needs to be ignored so that results are not Denied if
            // Denial lists are not in use.
            var Denials = "";
            // Example: Pdf and Csv denied while ExportType is Pdf writes only the Csv value, so on
            // reload Pdf is allowed again.
            if (AllowOutputHtml == false && ExportType != wrExportType.Html)
                Denials = Denials + ((int)wrExportType.Html).ToString() + ",";
            if (AllowOutputPdf == false && ExportType != wrExportType.Pdf)
                Denials = Denials + ((int)wrExportType.Pdf).ToString() + ",";
            if (AllowOutputCsv == false && ExportType != wrExportType.Csv)
                Denials = Denials + ((int)wrExportType.Csv).ToString() + ",";
            if (AllowOutputExcel == false && ExportType != wrExportType.Excel)
                Denials = Denials + ((int)wrExportType.Excel).ToString() + ",";
            if (AllowOutputRtf == false && ExportType != wrExportType.Rtf)
                Denials = Denials + ((int)wrExportType.Rtf).ToString() + ",";

            // Drops the trailing comma left by the appends above; with nothing denied the result
            // is the empty string, which SetAllowedFromStr reads as all allowed.
            return Denials.Length == 0 ? "" : Denials.Substring(0, Denials.Length - 1);
        }

        /// <summary>
        /// Returns each distinct runtime type among the widgets; reading Widgets loads them from ds
        /// if they are not cached yet.
        /// </summary>
        public override HashSet<Type> ContainsWidgetTypes()
        {
            var returnResult = new HashSet<Type>();
            foreach (Widget item in Widgets)
            {
                returnResult.Add(item.GetType());
            }

            return returnResult;
        }

        private CustomOptionValueCollection customOptionValues = null;
        /// <summary>
        /// Built from ds on the first read and then reused; SaveToDataSet writes it back through
        /// this property.
        /// </summary>
        public CustomOptionValueCollection CustomOptionValues
        {
            get
            {
                if(customOptionValues == null)
                {
                    customOptionValues = new CustomOptionValueCollection();
                    customOptionValues.LoadData(ds);
                }
                return customOptionValues;
            }
        }

        private string documentPassword = "";
        public string DocumentPassword
        {
            get { return documentPassword; }
            set { documentPassword = value; }
        }

        // ReSharper disable once InconsistentNaming
        private string pageSize = PageSizeLetter;
        public string PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }

        // ReSharper disable once InconsistentNaming
        private string pageOrientation = Orientation.Portrait;
        public string PageOrientation
        {
            get { return pageOrientation; }
            set { pageOrientation = value; }
        }

        // ReSharper disable once InconsistentNaming
        private string includeSetupInfo = IncludeSetup.No;
        public string IncludeSetupInfo
        {
            get { return includeSetupInfo; }
            set { includeSetupInfo = value; }
        }

        // ReSharper disable once InconsistentNaming
        // ReSharper disable once MemberCanBePrivate.Global
        public const string PageSizeLetter = "Letter";

        // ReSharper disable once InconsistentNaming
        private bool showGrid = true;
        public bool ShowGrid
        {
            get { return showGrid; }
            set { showGrid = value; }
        }

        // ReSharper disable once InconsistentNaming
        private string pdfTemplate = "";
        public string PdfTemplate
        {
            get { return pdfTemplate; }
            set { pdfTemplate = value; }
        }

        /// <summary>
        /// Joins ReportPath and PdfTemplate by plain concatenation with no separator inserted
        /// between them.
        /// </summary>
        public string PdfTemplateFullName
        {
            get { return PageInfo.SetupData.ReportPath + PdfTemplate; }
        }

        // ReSharper disable once InconsistentNaming
        private string embeddedPdfTemplate = "";
        public string EmbeddedPdfTemplate
        {
            get { return embeddedPdfTemplate; }
            set { embeddedPdfTemplate = value; }
        }

        // ReSharper disable once InconsistentNaming
        private string templateName = null;
        public string TemplateName
        {
            get { return templateName; }
            set { templateName = value; }
        }

        public enum ReportTemplateType { Pdf, Rtf, Xls, Xlsx, Doc, Docx, Invalid, Docm, Xlsm }
        // ReSharper disable once InconsistentNaming
        public ReportTemplateType TemplateType
        {
            // Decides the template kind either from the embedded-template marker or from the
            // extension of the template file name.
            get
            {
                // A non-empty marker wins over the file name; it holds a lowercase type word
                // without a dot, as written by SaveToDataSet, and any unknown word yields Invalid
                // even when pdfTemplate names a valid file.
                if (!string.IsNullOrEmpty(embeddedPdfTemplate))
                {
                    switch (embeddedPdfTemplate)
                    {
                        case "pdf": return ReportTemplateType.Pdf;
                        case "rtf": return ReportTemplateType.Rtf;
                        case "xls": return ReportTemplateType.Xls;
                        case "xlsx": return ReportTemplateType.Xlsx;
                        case "xlsm": return ReportTemplateType.Xlsm;
                        case "doc": return ReportTemplateType.Doc;
                        case "docx": return ReportTemplateType.Docx;
                        case "docm": return ReportTemplateType.Docm;
                        default: return ReportTemplateType.Invalid;
                    }
                }
                // File extensions are compared after lowercasing, so "Q1.Docx" gives Docx; ".xls"
                // does not match "book.xlsx" because EndsWith tests the whole suffix, which keeps
                // the order of these checks harmless.
                if (string.IsNullOrEmpty(pdfTemplate))
                    return ReportTemplateType.Invalid;
                if (pdfTemplate.ToLower().EndsWith(".pdf"))
                    return ReportTemplateType.Pdf;
                if (pdfTemplate.ToLower().EndsWith(".rtf"))
                    return ReportTemplateType.Rtf;
                if (pdfTemplate.ToLower().EndsWith(".xls"))
                    return ReportTemplateType.Xls;
                if (pdfTemplate.ToLower().EndsWith(".xlsx"))
                    return ReportTemplateType.Xlsx;
                if (pdfTemplate.ToLower().EndsWith(".xlsm"))
                    return ReportTemplateType.Xlsm;
                if (pdfTemplate.ToLower().EndsWith(".doc"))
                    return ReportTemplateType.Doc;
                if (pdfTemplate.ToLower().EndsWith(".docx"))
                    return ReportTemplateType.Docx;
                if (pdfTemplate.ToLower().EndsWith(".docm"))
                    return ReportTemplateType.Docm;
                return ReportTemplateType.Invalid;
            }
        }

        // ReSharper disable once InconsistentNaming
        private bool simulatePdf = true;
        public bool SimulatePdf
        {
            get { return simulatePdf; }
            set { simulatePdf = value; }
        }

        // ReSharper disable once InconsistentNaming
        private bool allowColumnHide = true;
        public bool AllowColumnHide
        {
            get { return allowColumnHide; }
            set { allowColumnHide = value; }
        }

        /// <summary>
        /// Blank stored values for the freeze counts load as 1, matching these initial values.
        /// </summary>
        public int ExcelFreezeRows { get; set; } = 1;
        public int ExcelFreezeColumns { get; set; } = 1;
        public bool ExcelShowGridLines { get; set; } = true;

        private bool groupsOnSeparateWorksheets;
        public bool GroupsOnSeparateWorksheets
        {
            get { return groupsOnSeparateWorksheets; }
            set { groupsOnSeparateWorksheets = value; }
        }

        // ReSharper disable once InconsistentNaming
        private wrUiManagedShowType showHtmlToolbar = wrUiManagedShowType.Default;
        public wrUiManagedShowType ShowHtmlToolbar
        {
            get { return showHtmlToolbar; }
            set { showHtmlToolbar = value; }
        }

        public enum ReportNoDataRenderType { ShowMessage, ShowReport }
        // ReSharper disable once InconsistentNaming
        private ReportNoDataRenderType noDataRenderType;
        public ReportNoDataRenderType NoDataRenderType
        {
            get { return noDataRenderType; }
            set { noDataRenderType = value; }
        }

        // ReSharper disable once InconsistentNaming
        private bool showInteractiveSorts = true;
        public bool ShowInteractiveSorts
        {
            get { return showInteractiveSorts; }
            set { showInteractiveSorts = value; }
        }

        // ReSharper disable once InconsistentNaming
        private wrTrueFalseDefault enableCartesianProcessing = wrTrueFalseDefault.Default;
        public wrTrueFalseDefault EnableCartesianProcessing
        {
            get { return enableCartesianProcessing; }
            set { enableCartesianProcessing = value; }
        }

        /// <summary>
        /// An explicit True or False on the report overrides the setup; only Default falls back to
        /// the general setup flag.
        /// </summary>
        public bool EffectiveEnableCartesianProcessing
        {
            get
            {
                if (enableCartesianProcessing != wrTrueFalseDefault.Default)
                    return enableCartesianProcessing == wrTrueFalseDefault.True;

                // Use setting from setup configuration.
                return PageInfo.SetupData.General.IsEnableSpecialCartesianProcessing;
            }
        }

        /// <summary>
        /// Backed by reportData, so it is part of the client-side JSON and is also set from
        /// open_window on API loads.
        /// </summary>
        public bool OpenNewWindow
        {
            get
            {
                return reportData.isOpenNewWindow;
            }
            set
            {
                reportData.isOpenNewWindow = value;
            }
        }

        public bool ShowStatus
        {
            get
            {
                return reportData.isShowStatus;
            }
            set
            {
                reportData.isShowStatus = value;
            }
        }

        private string description = "";
        public override string Description
        {
            get { return description; }
            set { description = value; }
        }

        private string filterDescription = "";
        public override string FilterDescription
        {
            get { return filterDescription; }
            set { filterDescription = value; }
        }

        // ReSharper disable once RedundantAssignment
        public void ClearEntities()
        {
            // Creates the collection when none exists so Clear never runs on null; it is not
            // loaded from ds, so afterwards Entities returns this empty collection instead of
            // reloading.
            if(entities == null)
                entities = new ReportEntityCollection(PageInfo);
            entities.Clear();
        }


        // ReSharper disable once CollectionNeverQueried.Local
        // Hang on to all deserialized data to provide access via other properties
        private DataSet ds = null;

        // Global collections
        private EntityCollection allEntities = null;
        /// <summary>
        /// Both global collections are references captured from PageInfo.SetupData on first read by
        /// AllEntities and AllJoins.
        /// </summary>
        private JoinCollection allJoins = null;

        // Report collections
        private ReportEntityCollection entities = null;
        /// <summary>
        /// Each report collection field stays null until its property first builds it from ds;
        /// ClearData sets many of them back to null so the next read reloads them.
        /// </summary>
        private ReportSortCollection sorts = null;
        private ReportJoinCollection joins = null;
        private ReportCellCollection cells = null;
        private ReportRowCollection rows = null;
        private ReportColumnCollection columns = null;
        private ReportFilterCollection filters = null;
        private ReportLevelParameterCollection parameters = null;
        private ReportGroupFilterCollection groupFilters = null;
        private ReportTopNFilterCollection topNItems = null;
        private ReportWidgetCollection widgets = null;
        private ReportCrossTabCollection crossTabs = null;
        private ReportDynamicFilterCollection dynamicFilters = null;
        private ReportPdfMapCollection pdfMaps = null;
        private CartesianJoinCollection cartesianJoins = null;
        private ReportServerEventCollection serverEvents = null;

        /// <summary>
        /// Loads from ds with the second LoadData argument true and caches the result;
        /// EntitiesNoSchema passes false instead.
        /// </summary>
        public override ReportEntityCollection Entities
        {
            get
            {
                if (entities == null)
                {
                    entities = new ReportEntityCollection(PageInfo);
                    entities.LoadData(ds, true);
                }
                return entities;
            }
            set { entities = value; }
        }

        /// <summary>
        /// This can be used to get the entities
        /// Without schema file
        /// </summary>
        public ReportEntityCollection EntitiesNoSchema
        {
            get
            {
                // Returns the cached collection when Entities has already been built; otherwise it
                // builds a new, uncached collection on every call, so a loop that reads it
                // repeatedly reloads from ds each time.
                if (entities != null) return entities;

                var returnEntities = new ReportEntityCollection(PageInfo);
                returnEntities.LoadData(ds,false);

                return returnEntities;
            }
        }

        /// <summary>
        /// For each report entity looks up the setup entity of the same name and appends its
        /// tenants in entity order; an entity missing from the setup throws with that entity's
        /// name.
        /// </summary>
        public  EntityTenantCollection Tenants
        {
            get
            {
                var returnResult = new EntityTenantCollection();
                foreach (var entity in Entities)
                {
                    var configSetting = PageInfo.SetupData.Entities.GetEntity(entity.Name);
                    if (configSetting == null)
                        throw new Exception("Unable to locate entity " + entity.Name);

                    foreach (var entityTenant in configSetting.Tenants)
                    {
                        returnResult.Add(entityTenant);
                    }
                }
                return returnResult;
            }

        }

        /// <summary>
        /// Loads from the "sort" table; InteractiveSorts reads the "interactive_sort" table of the
        /// same DataSet.
        /// </summary>
        public ReportSortCollection Sorts
        {
            get
            {
                if (sorts == null)
                {
                    sorts = new ReportSortCollection(PageInfo);
                    sorts.LoadData(ds, "sort");
                }
                return sorts;
            }
            set { sorts = value; }
        }

        /// <summary>
        /// Always builds a fresh copy from ds rather than using Sorts, so edits made to the cached
        /// Sorts are not reflected here.
        /// </summary>
        public ReportSortCollection VisibleSorts
        {
            get
            {
                var tmpSorts = new ReportSortCollection(PageInfo);
                tmpSorts.LoadData(ds, "sort");

                // A sort is removed when any one of its columns is not visible; stepping i back
                // before break makes the loop's increment revisit the same index. Example: sorts
                // [A, B, C] with B hidden removes index 1, i becomes 0, then 1, so C is checked
                // next.
                for (var i = 0; i < tmpSorts.Count; i++)
                {
                    foreach (var entityValue in tmpSorts[i].EntityColumns)
                    {
                        if (!entityValue.GetEntity().IsVisibleColumn(entityValue.Name, true, Entity.ColumnTypeFilter.All))
                        {
                            //Remove the sort
                            tmpSorts.RemoveAt(i);
                            i--;
                            break;
                        }
                    }
                }

                return tmpSorts;
            }
        }

        public ReportJoinCollection Joins
        {
            get
            {
                if (joins == null)
                {
                    joins = new ReportJoinCollection(PageInfo);
                    joins.LoadData(ds);
                }
                return joins;
            }
            set { joins = value; }
        }

        public CartesianJoinCollection CartesianJoins
        {
            get
            {
                if (cartesianJoins == null)
                {
                    cartesianJoins = new CartesianJoinCollection(PageInfo);
                    cartesianJoins.LoadData(ds);
                }
                return cartesianJoins;
            }
            set
            {
                cartesianJoins = value;
            }
        }

        /// <summary>
        /// Has no setter, so the cached cells change only through their own collection methods or
        /// ClearData.
        /// </summary>
        public ReportCellCollection Cells
        {
            get
            {
                if (cells == null)
                {
                    cells = new ReportCellCollection(PageInfo);
                    cells.LoadData(ds);
                }
                return cells;
            }
        }


        /// <summary>
        /// Fast lookback for cells based on Row, required for Html and Csv output
        /// which requires a single pass of the report.
        /// </summary>
        public IReadOnlyList<List<Cell>> CellsByRow
        {
            // Rebuilt on every read: one list per entry in the rows field, then each cell appended
            // to the list at its Row index. Example: 3 rows and cells on rows 0, 0 and 2 give
            // [[c1, c2], [], [c3]].
            get
            {
                // Simple implementation for Html and Csv output.
                var cellsbyRow = new List<List<Cell>>(
                    rows.Select(r => new List<Cell>())
                );

                foreach(var cell in Cells)
                {
                    // Reads the rows field directly, so Rows must have been read first; a cell
                    // whose Row is outside 0 to row count minus 1 throws
                    // ArgumentOutOfRangeException.
                    cellsbyRow[cell.Row].Add(cell);
                }

                return cellsbyRow;
            }
        }


        public ReportRowCollection Rows
        {
            get
            {
                if (rows == null)
                {
                    rows = new ReportRowCollection(PageInfo);
                    rows.LoadData(ds);
                }

                return rows;
            }
        }

        public ReportColumnCollection Columns
        {
            get
            {
                if (columns == null)
                {
                    columns = new ReportColumnCollection(PageInfo);
                    columns.LoadData(ds);
                }

                return columns;
            }
        }

        /// <summary>
        /// Set from row_range_limit on load, where a blank value becomes -1.
        /// </summary>
        public int RowRangeLimit { get; set; }

        public ReportFilterCollection Filters
        {
            get
            {
                if (filters == null)
                {
                    filters = new ReportFilterCollection(PageInfo);
                    filters.LoadData(ds);
                }
                return filters;
            }
            set { filters = value; }
        }

        /// <summary>
        /// Unlike the other collections this one is constructed without PageInfo; ValidateData
        /// passes PageInfo to its Validate instead.
        /// </summary>
        public ReportLevelParameterCollection Parameters
        {
            get
            {
                if (parameters == null)
                {
                    parameters = new ReportLevelParameterCollection();
                    parameters.LoadData(ds);
                }
                return parameters;
            }
            set { parameters = value; }
        }

        public ReportGroupFilterCollection GroupFilters
        {
            get
            {
                if (groupFilters == null)
                {
                    groupFilters = new ReportGroupFilterCollection(PageInfo);
                    groupFilters.LoadData(ds);
                }
                return groupFilters;
            }
            set { groupFilters = value; }
        }


        /// <summary>
        /// Works on a copy of ExecFilters, so removing hidden filters here never changes the
        /// filters used for execution.
        /// </summary>
        public ReportFilterCollection ExecVisibleFilters
        {
            get
            {
                var returnResult = new ReportFilterCollection(PageInfo);
                returnResult.Copy(ExecFilters);

                for (var i = 0; i < returnResult.Count; i++)
                {
                    var filter = returnResult[i];

                    var shouldRemove = false;
                    // One entity on which the filter's column is hidden is enough to drop the
                    // whole filter.
                    foreach (var entityName in filter.EntityNames)
                    {
                        var entity = EntitiesNoSchema.GetEntity(entityName,false,true);
                        if (!entity.IsVisibleColumn(filter.ColumnName, true, Entity.ColumnTypeFilter.Filters))
                        {
                            shouldRemove = true;
                            break;
                        }
                    }

                    if (!shouldRemove) continue;

                    returnResult.RemoveAt(i);
                    i--; // Incrementing before loop to get the next item 
                }

                return returnResult;
            }
        }

        // ReSharper disable once InconsistentNaming
        public ReportGroupFilterCollection GroupVisibleFilters
        {
            // Loads group filters fresh from ds rather than from the cached GroupFilters, so
            // unsaved edits to GroupFilters do not appear here.
            get
            {
                var returnResult = new ReportGroupFilterCollection(PageInfo);
                returnResult.LoadData(ds);

                for (var i = 0; i < returnResult.Count; i++)
                {
                    var filter = returnResult[i];

                    // ReSharper disable once InconsistentNaming
                    var e = EntitiesNoSchema.GetEntity(filter.EntityName,false,true);
                    // Filters over the entire data set are kept regardless of column visibility;
                    // other filters stay only when their group column is visible for filtering.
                    if (filter.IsEntireDataSet || e.IsVisibleColumn(filter.GroupColumnName, true, Entity.ColumnTypeFilter.Filters))
                        continue;

                    returnResult.RemoveAt(i);
                    i--;
                }

                return returnResult;
            }
        }

        public ReportTopNFilterCollection TopNItems
        {
            get
            {
                if (topNItems == null)
                {
                    topNItems = new ReportTopNFilterCollection(PageInfo);
                    topNItems.LoadData(ds);
                }
                return topNItems;
            }
            set { topNItems = value; }
        }

        /// <summary>
        /// Lazily copies the persisted filters; reading Filters forces its load from ds, and
        /// because that getter rebuilds on null the check passes and the copy then uses the
        /// now-populated field.
        /// </summary>
        public ReportFilterCollection ExecFilters
        {
            get
            {
                if (execFilters == null)
                {
                    execFilters = new ReportFilterCollection(PageInfo);
                    if (Filters != null)
                        execFilters.Copy(filters);
                }
                return execFilters;
            }
            set { execFilters = value; }
        }

        /// <summary>
        /// Copies only when the sorts field is already populated and does not trigger a load from
        /// ds, so if Sorts has not been read the result starts empty; CreateExecSorts replaces it
        /// with a full copy plus key sorts.
        /// </summary>
        public ReportSortCollection ExecSorts
        {
            get
            {
                if (execSorts == null)
                {
                    execSorts = new ReportSortCollection(PageInfo);
                    if (sorts != null)
                        execSorts.Copy(sorts);
                }
                return execSorts;
            }
        }

        public ReportSortCollection InteractiveSorts
        {
            get
            {
                if (interactiveSorts == null)
                {
                    interactiveSorts = new ReportSortCollection(PageInfo);
                    interactiveSorts.LoadData(ds, "interactive_sort");
                }
                return interactiveSorts;
            }
        }

        /// <summary>
        /// Built on demand from the current Rows and Cells; RecreateSections rebuilds it after
        /// those change.
        /// </summary>
        public ReportSectionCollection Sections
        {
            get
            {
                if (sections == null)
                    RecreateSections();
                return sections;
            }
        }

        /// <summary>
        /// Reading Rows and Cells here loads both from ds if they are not cached yet.
        /// </summary>
        public void RecreateSections()
        {
            sections = new ReportSectionCollection(PageInfo, Rows, Cells);
        }

        /// <summary>
        /// Runs the OnReportExecuteInit server event before any execution; a non-empty string
        /// result aborts with a user message carrying that text, while null or non-string results
        /// let execution continue.
        /// </summary>
        public void ReportExecuteInit()
        {
            // When "execute the report" this does fire.
            var returnResult = ServerEvents.Execute(ServerEventType.OnReportExecuteInit, null);
            var message = returnResult as string;
            if (!string.IsNullOrEmpty(message))
            {
                throw new WrUserMessage(message, WrUserMessageType.IdOrText, PageInfo);
            }
        }

        /// <summary>
        /// Sections are rebuilt first because SetExecutionReady prepares them with the cell
        /// variables, and passing false gives the full first-pass preparation.
        /// </summary>
        public void ReprocessAfterAlteration()
        {
            RecreateSections();
            SetExecutionReady(false);
        }

        private ReportSectionCollection sections;

        // ReSharper disable once InconsistentNaming
        private ReportFilterCollection execFilters = null;

        // ReSharper disable once InconsistentNaming
        private ReportSortCollection execSorts = null;

        // ReSharper disable once InconsistentNaming
        private ReportParameterCollection execParameters = null;

        /// <summary>
        /// Create the ExecSorts property, which is essentially a deep copy of the Sorts collection
        /// but including added sorts for key levels as required by Break processing on child entities.
        /// </summary>
        /// <returns></returns>
        public ReportSortCollection CreateExecSorts(bool hasChangedDynamicSort = false)
        {
            // Replaces any earlier exec sorts rather than adding to them, and records whether a
            // dynamic sort change triggered the rebuild.
            execSorts = new ReportSortCollection(PageInfo);
            execSorts.HasChangedDynamicSort = hasChangedDynamicSort;
            // Each persisted sort is copied into a new Sort object, so later edits to exec sorts
            // do not touch Sorts.
            foreach (Sort item in Sorts)
            {
                AddExecSort(new Sort(PageInfo, item), false);
            }
            foreach (var entity in Entities)
            {
                // Key columns are added only for entities that break in a section or in a group
                // filter, so break processing sees each entity's rows grouped by its keys.
                if (Sections.IsEntityBreak(entity.Name)
                    || GroupFilters.IsEntityBreak(entity.Name))
                {
                    foreach (var keyColumn in entity.KeyColumns)
                    {
                        AddExecSort(new Sort(PageInfo, keyColumn.FullKeyName, true), true);
                    }
                }
            }

            return execSorts;
        }

        /// <summary>
        /// Add a sort to the ExecSorts property collection. If it is a key sort then it is placed
        /// after the last key sort entity with the same name (Entity prefix).
        /// </summary>
        /// <param name="newSort"></param>
        /// <param name="isKeySort"></param>
        private void AddExecSort(Sort newSort, bool isKeySort)
        {
            // A sort whose SortText equals an existing one is dropped, so the first occurrence
            // keeps its position; this check runs before the key-sort placement.
            foreach (var oldSort in execSorts)
            {
                if (oldSort.SortText == newSort.SortText)    // This is an exact DUPLICATE
                    return;
            }

            if (!isKeySort)
            {
                execSorts.Add(newSort);
                return;
            }

            // Key sorts are placed by entity name, which formula sorts do not have in a usable
            // form, so a formula key sort is rejected outright.
            if (newSort.IsFormula)
                throw new Exception("Adding a new sort with isKeySort == true not supported for formula sorts");

            // Finds the last non-formula sort on the same entity and inserts after it. Example:
            // [Orders.Date, Customers.Name, Orders.Total] with key Orders.Id gives index 2, so it
            // goes to position 3; a second Orders key then lands after it at 4, keeping key order.
            var indx = -1;
            foreach (var oldSort in execSorts)
            {
                if (oldSort.IsFormula)
                    continue;   // Can't be a key sort

                if (oldSort.EntityNames[0] == newSort.EntityNames[0])
                    indx = execSorts.IndexOf(oldSort);
            }

            // With no sort on that entity yet the key sort is not added at all.
            if (indx == -1)
                return;

            execSorts.Insert(indx + 1, newSort);
        }
        
        /// <summary>
        /// Create the ExecFilters property, which is essentially a deep copy of the Filters collection.
        /// </summary>
        /// <returns></returns>
        public ReportFilterCollection CreateExecFilters(bool createGroup = false)
        {
            // Replaces any earlier exec filters with a fresh copy of the persisted filters.
            execFilters = new ReportFilterCollection(PageInfo);
            execFilters.Copy(Filters);

            // Add a group to FORCE pointy brackets so that any "OR"s put in by the User don't unintentionally
            // insert 1E1 or 3=4 "OR"s - because these are put in for filters which are not prompted - and
            // therefore INVISIBLE to the Users - they might not know that they have logical "OR"s in 
            // their filters.
            if (createGroup && execFilters.Count > 1)
            {
                // Wraps the whole list in one more group. Example: with 3 filters the first
                // GroupStartCnt goes from 0 to 1 and the last GroupEndCnt from 0 to 1; with a
                // single filter nothing is added.
                execFilters[0].GroupStartCnt++;
                execFilters[execFilters.Count - 1].GroupEndCnt++;
            }

            return execFilters;
        }

        public void CreateExecParameters()
        {
            // Gathers parameters from entities, cells, sorts, filters and widgets in that order,
            // adds dependent parameters, and only then merges the report-level parameters.
            execParameters = new ReportParameterCollection(PageInfo);
            Entities.GetParameters(execParameters);
            Cells.GetParameters(execParameters);
            Sorts.GetParameters(execParameters);
            Filters.GetParameters(execParameters);
            Widgets.GetParameters(execParameters);

            execParameters.AddDependentParameters();
            Parameters.GetParameters(execParameters);
        }

        /// <summary>
        /// Returns an empty collection until CreateExecParameters or the SerializedData setter
        /// fills it.
        /// </summary>
        public ReportParameterCollection ExecParameters
        {
            get
            {
                if (execParameters == null)
                    execParameters = new ReportParameterCollection(PageInfo);
                return execParameters;
            }
        }

        public ReportWidgetCollection Widgets
        {
            get
            {
                if(widgets == null)
                {
                    widgets = new ReportWidgetCollection(PageInfo);
                    widgets.LoadData(ds);
                }
                return widgets;
            }
            set
            {
                widgets = value;
            }
        }
        public ReportDynamicFilterCollection DynamicFilters
        {
            get
            {
                // Built by the collection's static Load from PageInfo and ds rather than by
                // constructor plus LoadData.
                if (dynamicFilters == null)
                    dynamicFilters = ReportDynamicFilterCollection.Load(PageInfo, ds);
                return dynamicFilters;
            }
            set { dynamicFilters = value; }
        }

        public ReportCrossTabCollection CrossTabs
        {
            get
            {
                // Needs the cells, so reading CrossTabs also loads Cells if they are not cached.
                if (crossTabs == null)
                    crossTabs = ReportCrossTabCollection.Load(PageInfo, Cells, ds);
                return crossTabs;
            }
        }

        public ReportPdfMapCollection PdfMaps
        {
            get
            {
                if (pdfMaps == null)
                {
                    pdfMaps = new ReportPdfMapCollection(PageInfo);
                    pdfMaps.LoadData(ds);
                }
                return pdfMaps;
            }
        }

        public override ReportServerEventCollection ServerEvents
        {
            get
            {
                if (serverEvents == null)
                {
                    serverEvents = new ReportServerEventCollection(PageInfo);
                    serverEvents.LoadData(ds);
                }
                return serverEvents;
            }
        }


        /// <summary>
        /// Captures the setup's entity collection reference on first read and keeps it afterwards.
        /// </summary>
        public EntityCollection AllEntities
        {
            get
            {
                if (allEntities == null)
                    allEntities = PageInfo.SetupData.Entities;
                return allEntities;
            }
        }

        public JoinCollection AllJoins
        {
            get
            {
                if (allJoins == null)
                    allJoins = PageInfo.SetupData.Joins;
                return allJoins;
            }
        }

        private ReportSortCollection interactiveSorts = null;

        /// <summary>
        /// Returns null when no custom option with that id exists.
        /// </summary>
        public string GetCustomOptionValue(string id)
        {
            var option = CustomOptionValues.GetCustomOptionValue(id);
            return option != null ? option.Value : null;
        }

        #region Load Methods

        /// <summary>
        /// Parses the XML text into a new DataSet and loads it; ReadXml throws on text that is not
        /// valid XML.
        /// </summary>
        internal static Report Load(PageInfo pageInfo,string reportName, bool isApi, string data)
        {
            Report report = new Report(pageInfo);
            // Name is set before the load because an API load may overwrite it from the name
            // column; origName is taken afterwards so it records the name actually in effect.
            report.Name = reportName;
            var dataSet = new DataSet();
            dataSet.ReadXml(new StringReader(data));
            report.LoadFromDataSet(dataSet, isApi);
            report.reportData.origName = report.reportData.name;
            return report;

        }

        /// <summary>
        /// True only when the output type and the template kind match: Excel with an xls, xlsx or
        /// xlsm template, Pdf with a pdf template, or Rtf or Word with an rtf, doc, docx or docm
        /// template. Example: Excel output with a pdf template is false.
        /// </summary>
        public bool IsTemplateOutput
        {
            get
            {
                if (ExecExportType == wrExportType.Excel
                    && (TemplateType == ReportTemplateType.Xls || TemplateType == ReportTemplateType.Xlsm || TemplateType == ReportTemplateType.Xlsx))
                    return true;

                if (ExecExportType == wrExportType.Pdf && TemplateType == ReportTemplateType.Pdf)
                    return true;

                return (ExecExportType == wrExportType.Rtf || ExecExportType == wrExportType.Word)
                    && (TemplateType == ReportTemplateType.Rtf || TemplateType == ReportTemplateType.Doc
                        || TemplateType == ReportTemplateType.Docx || TemplateType == ReportTemplateType.Docm);
            }
        }

        [Obsolete("api.Report.Load is deprecated, please use api.ReportObjectFactory.Load instead.")]
        public Report Load(string reportName)
        {
            // This instance is only cleared; the loaded report is the object returned by the
            // factory, or null when that object is not a Report.
            ClearData();
            return PageInfo.ReportObjectFactory.LoadFromRepository(reportName) as Report;
        }

        [Obsolete("api.Report.Load is deprecated, please use api.ReportObjectFactory.Load instead.")]
        public Report Load(string reportName, bool validate, bool isApi)
        {
            ClearData();
            if (isApi)
            {
                return PageInfo.ReportObjectFactory.LoadFromApi(reportName, validate) as Report;
            }

            return PageInfo.ReportObjectFactory.LoadFromRepository(reportName, validate) as Report;
        }
        /// <summary>
        /// Replaces this report's content with the deserialized DataSet and reloads without API
        /// columns.
        /// </summary>
        public bool LoadXml(string serializedDs, bool validate)
        {
            var serialize = new Serialize(PageInfo);
            DataSet ds = serialize.FromMemory(serializedDs);
            ClearData();
            LoadFromDataSet(ds, false);
            if (validate) Validate(false);
            // When validate is false the result reflects ValidationErrors as they already stand
            // rather than a new validation.
            return ValidationErrors.Count == 0;
        }

        /// <summary>
        /// Applies three rules in order, entity access, sort visibility and filter visibility, and
        /// the first failure logs a warning and returns false.
        /// </summary>
        protected override bool CanEdit()
        {
            // RULE: If any data objects are not allowed, then the report can not be opened
            foreach (var entity in EntitiesNoSchema)
            {
                // If the object is from a cloned ad-hoc-entity then check the ClonedFrom field for access
                var objectName = (!string.IsNullOrEmpty(entity.ClonedFrom) && entity.Affinity == ObjectAffinity.Report) ? entity.ClonedFrom : entity.Id;

                // Security grant
                var grantCustomSQL = PageInfo.SetupData.Roles.ActiveRole.Security.IncludeReportCustomSQLObjects;
                // A report-affinity entity with ObjectType "sql" is allowed when the active role
                // grants custom SQL or the general setup allows it; any other entity needs the
                // role's data-object permission. Because && binds tighter than ||, the condition
                // reads as (not SQL and not allowed) or (SQL and no grant and not allowed by
                // setup).
                var isSql = entity.Affinity == ObjectAffinity.Report && entity.ObjectType == "sql";
                if (!isSql && !PageInfo.SetupData.Roles.ActiveRole.Security.DataObjects.IsAllowed(objectName)
                    || isSql && !grantCustomSQL && !PageInfo.SetupData.General.IsAllowReportCustomSQLObjects)
                {
                    logger.WarnFormat("Access denied to edit report [{0}] due to data object [{1}] restriction", Name, entity.Name);
                    return false;
                }
            }
            // RULE: If any sort columns are not visible then the report cannot be opened
            foreach (var sort in Sorts)
            {
                // Null entity columns are skipped rather than treated as hidden.
                foreach (var entityColumn in sort.EntityColumns)
                {
                    if (entityColumn == null) continue;
                    var entity = entityColumn.GetEntity();
                    if (!entity.IsVisibleColumn(entityColumn.Name, true, Entity.ColumnTypeFilter.Sorts))
                    {
                        logger.WarnFormat("Access denied to edit report [{0}] due to sort [{1}] visibility restriction", Name, sort.SortText);
                        return false;
                    }
                }
            }

            // RULE: If any filter columns are not visible then the report cannot be opened
            foreach (var filter in Filters)
            {
                foreach (var entityName in filter.EntityNames)
                {
                    // ReSharper disable once InconsistentNaming
                    var e = EntitiesNoSchema.GetEntity(entityName,false,true);
                    // Entities that cannot be found are skipped for this rule.
                    if (e == null) continue;
                    if (!e.IsVisibleColumn(filter.ColumnName, true, Entity.ColumnTypeFilter.Filters))
                    {
                        logger.WarnFormat("Access denied to edit report [{0}] due to filter [{1}] visibility restriction", Name, filter.FilterText);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same entity access rule as CanEdit but never checks sorts, and checks filters
        /// only when they are prompted.
        /// </summary>
        protected override bool CanExecute()
        {
            // RULE: If any filter columns are not visible then the report cannot be executed since there is no way to 
            // supply a filter definition. As of 18.2.8 ExecAPI and web options the filter descriptor and other overrides
            // may allow access to ad-hoc filtering.
            foreach (var entity in EntitiesNoSchema)
            {
                // If the object is from a cloned ad-hoc-entity then check the ClonedFrom field for access
                var objectName = (!string.IsNullOrEmpty(entity.ClonedFrom) && entity.Affinity == ObjectAffinity.Report) ? entity.ClonedFrom : entity.Id;
                // Security grant
                var grantCustomSQL = PageInfo.SetupData.Roles.ActiveRole.Security.IncludeReportCustomSQLObjects;
                var isSql = entity.Affinity == ObjectAffinity.Report && entity.ObjectType == "sql";
                if (!isSql && !PageInfo.SetupData.Roles.ActiveRole.Security.DataObjects.IsAllowed(objectName)
                    || isSql && !grantCustomSQL && !PageInfo.SetupData.General.IsAllowReportCustomSQLObjects)
                {
                    logger.WarnFormat("Access denied to edit report [{0}] due to data object [{1}] restriction", Name, entity.Name);
                    return false;
                }
            }

            // Turns out that prompt ONLY filters can be applied when executing, if they are restricted
            // then that's what causes exception -not- if filter columns are not visible - because those
            // filters are not viewed.
            foreach (var filter in Filters)
            {
                foreach (var entityName in filter.EntityNames)
                {
                    // ReSharper disable once InconsistentNaming
                    var e = EntitiesNoSchema.GetEntity(entityName,false,true);
                    // Only prompted filters on a found entity can block execution; unprompted
                    // filters on hidden columns are allowed.
                    if (filter.Prompt && e != null && !e.IsVisibleColumn(filter.ColumnName, true,Entity.ColumnTypeFilter.Filters))
                    {
                        logger.WarnFormat("Access denied to edit report [{0}] due to filter [{1}] visibility restriction", Name, filter.FilterText);
                        return false;
                    }
                }
            }

            return true;
        }

        [Obsolete("api.Report.ApiLoadData is deprecated, please use api.ReportObjectFactory.LoadFromApi instead.")]
        public Report ApiLoadData(bool throwException = false)
        {
            // Loads by the current Name and returns a new object; this instance is left unchanged.
            return PageInfo.ReportObjectFactory.LoadFromApi(Name) as Report;
        }

        /// <summary>
        /// Build entities and joins so they populate the output dataset with custom data
        /// and joins. Should be called after first loading the dataset and after calling
        /// EntityUpdate methods
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public void ReloadEntities()
        {
            // Add the Entity Object if used
            if (ApiReportOptions != null && ApiReportOptions.HasEntityObject)
            {
                // The API entity is added to the setup entities before the check below, so a
                // report entity that refers to it is found.
                PageInfo.SetupData.AddEntityToCollection(ApiReportOptions.CreateEntity(PageInfo));
            }
            // Validate entities
            foreach (var entity in Entities)
            {
                // A missing entity is only logged as an error; loading continues.
                if (
                        PageInfo.SetupData.Entities.FirstOrDefault(x => x.Name == entity.Name)
                        == null)
                {
                    logger.Error("Could not find report entity " + entity.Name + " in SetupData.Entities");
                }
            }
        }

        /// <summary>
        /// Reads the whole main row into fields and keeps ds so the lazy collection getters can
        /// load from it later.
        /// </summary>
        private void LoadFromDataSet(DataSet ds,bool isApi)
        {
            logger.Debug("Loading Report From Dataset");
            
            // Collections built after this point, on their first read, load from this DataSet.
            this.ds = ds;

            // Empty tables are added for the optional sections so the later LoadData calls find a
            // table for each of them.
            if(!ds.Tables.Contains("row"))
                ds.Tables.Add("row");
            if(!ds.Tables.Contains("column"))
                ds.Tables.Add("column");
            if(!ds.Tables.Contains("chart"))
                ds.Tables.Add("chart");
            if(!ds.Tables.Contains("map"))
                ds.Tables.Add("map");
            if(!ds.Tables.Contains("crosstab"))
                ds.Tables.Add("crosstab");
            if(!ds.Tables.Contains("dynamicfilters"))
                ds.Tables.Add("dynamicfilters");
            if (!ds.Tables.Contains("pdfmap"))
                ds.Tables.Add("pdfmap");

            var main = ds.Tables["main"];
            // The main table must contain at least one row; row 0 is the only one read.
            DataRow mainRow = main.Rows[0];

            // Data Verification
            Utilities.VerifyColumnName(main, "version");
            Utilities.VerifyColumnName(main, "type");
            Utilities.VerifyColumnName(main, "theme");
            Utilities.VerifyColumnName(main, "report_tree_shortcut");
            Utilities.VerifyColumnName(main, "fit_page_width");
            Utilities.VerifyColumnName(main, "suppress_formatting");
            Utilities.VerifyColumnName(main, "page_size");
            Utilities.VerifyColumnName(main, "page_orientation");
            Utilities.VerifyColumnName(main, "include_setup_info");
            Utilities.VerifyColumnName(main, "description");
            Utilities.VerifyColumnName(main, "show_grid");
            Utilities.VerifyColumnName(main, "display_name");
            Utilities.VerifyColumnName(main, "pdf_template");
            Utilities.VerifyColumnName(main, "embedded_pdf_template");
            Utilities.VerifyColumnName(main, "simulate_pdf");
            Utilities.VerifyColumnName(main, "id");
            Utilities.VerifyColumnName(main, "document_password");
            Utilities.VerifyColumnName(main, "filter_description");
            Utilities.VerifyColumnName(main, "prevent_output");
            Utilities.VerifyColumnName(main, "filter_execution_window");
            Utilities.VerifyColumnName(main, "no_data_render_type");
            Utilities.VerifyColumnName(main, "show_interactive_sorts");
            Utilities.VerifyColumnName(main, "allow_column_hide");
            Utilities.VerifyColumnName(main, "custom_report_values_string");
            Utilities.VerifyColumnName(main, "template_name");
            Utilities.VerifyColumnName(main, "enable_cartesian_processing");
            Utilities.VerifyColumnName(main, "visualization_report");
            Utilities.VerifyColumnName(main, "show_html_toolbar");
            Utilities.VerifyColumnName(main, "groups_on_separate_worksheets");
            Utilities.VerifyColumnName(main, "excel_freeze_rows");
            Utilities.VerifyColumnName(main, "excel_freeze_columns");
            Utilities.VerifyColumnName(main, "excel_show_gridlines");
            Utilities.VerifyColumnName(main, "row_range_limit");
            Utilities.VerifyColumnName(main, "custom_entities");
            
            // Loads any entities that are serialized from the file.
            if (mainRow["custom_entities"] != DBNull.Value && !string.IsNullOrEmpty(mainRow["custom_entities"] as string))
            {
                logger.Debug("Loading Custom Entities from the report");

                var entityCollection = EntityCollection.LoadFromJson(
                    PageInfo,
                    (string) mainRow["custom_entities"]
                    );
                //We have to add these as ReportCustomEntities, so that they are not added to the config
                PageInfo.SetupData.Entities.AddReportEntities(entityCollection);
            }
            
            // Must be executed after loading the main entity  collection stuff so that
            // the runtime responses can be set in the EntityCollection.
            ApiReportOptions = new wrApiReportOptions();
            // Replaces any options copied from the setup by ClearData with the options stored in
            // this report.
            ApiReportOptions.LoadData(ds);
            ReloadEntities();

            #region Apply Api Options for API request only... Not for DataSon consumption
            // apply app setup API joins
            if (ApiReportOptions.Joins != null && ApiReportOptions.Joins.Count > 0)
            {
                // Reading Joins first loads the stored joins from ds, so the API joins are
                // appended to them.
                foreach (var joinItem in ApiReportOptions.Joins)
                {
                    Joins.Add(joinItem.ConvertToJoin(PageInfo));
                }
            }


            #endregion

            // These paging columns are present only when SaveToDataSet ran with
            // includeDbRowLimitCounter; int.Parse and bool.Parse throw on a blank value.
            if(main.Columns.Contains("dbrowlimitcounter"))
                DbRowLimitCounter = int.Parse(mainRow["dbrowlimitcounter"].ToString());
            
            if (main.Columns.Contains("rangestart"))
                RangeStart = int.Parse(mainRow["rangestart"].ToString());

            if (main.Columns.Contains("rangeend"))
                RangeEnd = int.Parse(mainRow["rangeend"].ToString());

            if (main.Columns.Contains("resumedatapull"))
                ResumeDataPull = bool.Parse(mainRow["resumedatapull"].ToString());

            if (main.Columns.Contains("currentloadedpages"))
                CurrentLoadedPages = int.Parse(mainRow["currentloadedpages"].ToString());

            // SaveToDataSet writes these flags with ToString, giving "True" or "False", which
            // bool.Parse accepts.
            if (main.Columns.Contains("suppressfiltersinterface"))
                SuppressFiltersInterface = bool.Parse(mainRow["suppressfiltersinterface"].ToString());

            if (main.Columns.Contains("suppresssortsinterface"))
                SuppressSortsInterface = bool.Parse(mainRow["suppresssortsinterface"].ToString());


            Utilities.VerifyColumnName(main, C_USE_CACHE_EXECUTION);
            if (main.Columns.Contains(C_USE_CACHE_EXECUTION) && mainRow[C_USE_CACHE_EXECUTION] != DBNull.Value)
                useCacheExecution = Convert.ToBoolean(mainRow[C_USE_CACHE_EXECUTION]);


            if (main.Columns.Contains("header_row"))
                headerRow = Convert.ToInt32(mainRow["header_row"]);

            // A blank id gets a new GUID, so two loads of the same id-less data end up with
            // different ids.
            Id = mainRow["id"].ToString() == "" ? Utilities.GetGuid() : mainRow["id"].ToString();

            // A blank version is accepted; any stored version above Version is rejected with a
            // user message.
            if (!string.IsNullOrWhiteSpace(mainRow["version"].ToString()) &&
                Convert.ToInt32(mainRow["version"]) > Version)
                throw new WrUserMessage("ReportErrorsUnSupportedVersion");


            // A blank type loads as Advanced; the name is parsed case-insensitively.
            ReportType = mainRow["type"].ToString() == "" ? wrReportType.Advanced : (wrReportType)Enum.Parse(typeof(wrReportType), mainRow["type"].ToString(), true);
            reportTheme = mainRow["theme"].ToString() == "" ? null : mainRow["theme"].ToString();
            sqlStmt = mainRow["sql_stmt"].ToString();
            showExecuteForm = Convert.ToBoolean(mainRow["show_execute_form"]);
            filterExecutionWindow = string.IsNullOrWhiteSpace(mainRow["filter_execution_window"].ToString()) ?wrFilterExecutionWindow.Default : (wrFilterExecutionWindow)Enum.Parse(typeof(wrFilterExecutionWindow), mainRow["filter_execution_window"].ToString());
            // Flags read with the "!= \"\" &&" pattern default to false when blank; the later
            // flags read with "== \"\" ||" default to true.
            fitToPageWidth = (mainRow["fit_page_width"].ToString() != "") && Convert.ToBoolean(mainRow["fit_page_width"]);
            suppressFormatting = (mainRow["suppress_formatting"].ToString() != "") && Convert.ToBoolean(mainRow["suppress_formatting"]);
            // The denial list is applied before ExportType is set; GetDenialsStr later consults
            // ExportType on save.
            SetAllowedFromStr(mainRow["prevent_output"].ToString());
            // The ExportType setter also copies output_mode into ExecExportType.
            ExportType = (wrExportType)Convert.ToInt32(mainRow["output_mode"]);
            reportTreeShortcut = TreeShortcut.Default;  // Override must set default or RUN or EXPORT
            if (!mainRow.IsNull("report_tree_shortcut")
                && mainRow["report_tree_shortcut"].ToString() != "")
                reportTreeShortcut = (TreeShortcut)Convert.ToInt32(mainRow["report_tree_shortcut"]);
            // A stored Html output mode is kept only as the execution type: ExportType becomes
            // Default while ExecExportType stays Html, so a later save writes Default.
            if (ExportType == wrExportType.Html)
            {
                ExportType = wrExportType.Default;
                ExecExportType = (wrExportType)Convert.ToInt32(mainRow["output_mode"]);
            }
            pageSize = mainRow["page_size"].ToString() == "" ?PageSizeLetter : mainRow["page_size"].ToString();
            pageOrientation = mainRow["page_orientation"].ToString() == "" ? Orientation.Portrait : mainRow["page_orientation"].ToString();
            includeSetupInfo = mainRow["include_setup_info"].ToString() == "" ? IncludeSetup.No : mainRow["include_setup_info"].ToString();
            Description = mainRow["description"].ToString();
            FilterDescription = mainRow["filter_description"].ToString();
            showGrid = (mainRow["show_grid"].ToString() != "") && Convert.ToBoolean(mainRow["show_grid"]);
            pdfTemplate = mainRow["pdf_template"].ToString();
            embeddedPdfTemplate = mainRow["embedded_pdf_template"].ToString();
            templateName = mainRow["template_name"].ToString();

            // A marker of "true" or "false" counts as no embedded template, so TemplateType falls
            // back to the file extension.
            if (embeddedPdfTemplate.ToLower() == "true" || embeddedPdfTemplate.ToLower() == "false")
                embeddedPdfTemplate = "";

            // A referenced template name without an extension is taken as a PDF. Example:
            // "Invoice" becomes "Invoice.pdf".
            if (string.IsNullOrEmpty(embeddedPdfTemplate) && !string.IsNullOrEmpty(pdfTemplate) &&
                !Path.HasExtension(pdfTemplate))
            {
                //Ensure pdf is always the template extension when it is not specified 
                pdfTemplate = Path.ChangeExtension(pdfTemplate, "pdf");
            }

            // Unlike fit_page_width above, a blank simulate_pdf loads as true.
            simulatePdf = (mainRow["simulate_pdf"].ToString() == "") || Convert.ToBoolean(mainRow["simulate_pdf"]);
            allowColumnHide = (mainRow["allow_column_hide"].ToString() == "") ||
                              Convert.ToBoolean(mainRow["allow_column_hide"]);
            showHtmlToolbar = string.IsNullOrEmpty(mainRow["show_html_toolbar"].ToString())
                ? wrUiManagedShowType.Default
                : (wrUiManagedShowType)Enum.Parse(typeof(wrUiManagedShowType), mainRow["show_html_toolbar"].ToString());
            noDataRenderType = string.IsNullOrWhiteSpace(mainRow["no_data_render_type"].ToString())
                ? ReportNoDataRenderType.ShowMessage
                : (ReportNoDataRenderType)
                    Enum.Parse(typeof(ReportNoDataRenderType), mainRow["no_data_render_type"].ToString(), true);
            showInteractiveSorts = (mainRow["show_interactive_sorts"].ToString() == "") || Convert.ToBoolean(mainRow["show_interactive_sorts"]);
            enableCartesianProcessing = string.IsNullOrWhiteSpace(mainRow["enable_cartesian_processing"].ToString())
                ? wrTrueFalseDefault.Default
                : (wrTrueFalseDefault)
                    Enum.Parse(typeof (wrTrueFalseDefault), mainRow["enable_cartesian_processing"].ToString());

            groupsOnSeparateWorksheets = (mainRow["groups_on_separate_worksheets"].ToString() != "") &&
                                         Convert.ToBoolean(mainRow["groups_on_separate_worksheets"]);
            IsVisualizationReport = (mainRow["visualization_report"].ToString() != "") && Convert.ToBoolean(mainRow["visualization_report"]);

            ExcelFreezeRows = (mainRow["excel_freeze_rows"].ToString() == "")
                ? 1
                : Convert.ToInt32(mainRow["excel_freeze_rows"]);
            ExcelFreezeColumns = (mainRow["excel_freeze_columns"].ToString() == "")
                ? 1
                : Convert.ToInt32(mainRow["excel_freeze_columns"]);
            ExcelShowGridLines = (mainRow["excel_show_gridlines"].ToString() == "") ||
                                 Convert.ToBoolean(mainRow["excel_show_gridlines"]);
            // -1 marks a blank stored limit.
            RowRangeLimit = (mainRow["row_range_limit"].ToString() == "") ? -1 : Convert.ToInt32(mainRow["row_range_limit"]);
            
            // API loads take name, window, status and export type from extra columns; the
            // ExportType set here also resets ExecExportType, overriding the Html split above.
            if (isApi)
            {
                Name = mainRow["name"].ToString();
                OpenNewWindow = Convert.ToBoolean(mainRow["open_window"]);
                ShowStatus = Convert.ToBoolean(mainRow["show_status"]);
                ExportType = Utilities.GetExportType(mainRow["export_type"].ToString());
            }
        }

        // ReSharper disable once InconsistentNaming
        public void CreateJoins()
        {
            // Add API Options
            if (Joins.Count == 0 && PageInfo.SetupData.ApiReportOptions.Joins != null && PageInfo.SetupData.ApiReportOptions.Joins.Count > 0)
            {
                // Setup API joins are added only when the report has no joins yet.
                foreach (var joinItem in PageInfo.SetupData.ApiReportOptions.Joins)
                {
                    Joins.Add(joinItem.ConvertToJoin(PageInfo));
                }
            }

            // Joins are built only with two or more entities; the Entities read in this condition
            // has populated the entities field used on the next line.
            if (Entities.Count > 1)
            {
                var buildJoins = entities.CreateJoins();    // I don't want any existing join data in functions called by the collection class. But here is where I want it to be included.
                IntegrateJoins(buildJoins);
            }

            // Since joins have changed report needs cartesian joins recalculated
            CartesianJoins.Validate(false);   // Setting full validation to false because at this point the report cells may not be available for validation.
        }

        // By this point all entities should have a primary-key.
        // This routine creates the necessary joins between all of the entities
        // if the joins do not already exist.
        public void IntegrateJoins(ReportJoinCollection buildJoins)
        {
            // The debug check is read once so the loops below skip building log text when debug
            // logging is off.
            var debug = logger.IsDebugEnabled;

            // Remove any joins that we don't have entities for
            var tempJoins = new ReportJoinCollection(PageInfo);

            // For each generated pair an existing join between the same two entities is reused and
            // removed from Joins, so the leftover pass below does not add it twice.
            foreach (var join in buildJoins)
            {
                var join2 = Joins.GetItem(join.EntityFromName,join.EntityToName,true);
                if (join2 != null)
                {
                    // Reuse the old join in pace of the new one
                    if(debug)
                        logger.Debug("Use Existing Join:" + join2);
                    Joins.Remove(join2);
                    tempJoins.Add(join2);
                }  
                else
                {
                    // Create new join
                    if (debug)
                        logger.Debug("New Join:" + join);
                    tempJoins.Add(join);
                }
            }

            // Add any leftover joins that weren't accessed. Will not contain new entity joins.
            foreach (var join in Joins)
            {
// ReSharper disable once InconsistentNaming
                var fromEntityExists = entities.GetEntity(join.EntityFromId,true) != null;
// ReSharper disable once InconsistentNaming
                var toEntityExists = entities.GetEntity(join.EntityToId,true) != null;

                if (fromEntityExists && toEntityExists)
                {
                    if (debug)
                        logger.Debug("Keep Existing Join:" + join);
                    tempJoins.Add(join);
                }
                else
                {
                    if (debug)
                        logger.Debug("Drop Existing Join:" + join);
                }
            }            

            // Replaces the join collection wholesale: reused or generated joins first, then kept
            // leftovers.
            Joins = tempJoins;
        }

        // ReSharper disable once UnusedMethodReturnValue.Global
        public CartesianJoinCollection CreateCartesianJoinCollection()
        {
            // Builds the cartesian pairs from the data collection and returns them; this report's
            // CartesianJoins is not changed here.
            var dataCollection = ExecuteDataBuilder.GetCartesianDataCollection(PageInfo, this);

            var returnResult = new CartesianJoinCollection(PageInfo);

            foreach (var item in dataCollection)
            {
                // ReSharper disable once InconsistentNaming
                // This is thing on current main data object
                string entityNameToUse = item.dataJoinEntityName;

                // Items without a join entity name contribute no pair.
                if (entityNameToUse == null)
                    continue;

                // Get is-many entity on the left side of collection

                string localNameValue = item.GetCartesianManyEntityName(entityNameToUse);
                
                // Get is-many entity on the right side of joined collection

                string joinedNameValue = item.joinData.GetCartesianManyEntityName(entityNameToUse);

                // Now insert pair into cartesian collection if cartesian
                if (localNameValue != null && joinedNameValue != null)
                {
                    // build as many-to-one
                    var addJoin = new CartesianJoin(entityNameToUse, localNameValue);

                    // Use existing if already in collection in opposite orientation
                    // ReSharper disable once InconsistentNaming
                    var cartesianJoin = PageInfo.Report.cartesianJoins.GetItem(addJoin);
                    // Looks for an existing entry in the cartesianJoins field of PageInfo.Report,
                    // which is not necessarily this report.
                    returnResult.Add(cartesianJoin ?? addJoin);

                    //  build as many-to-one
                    addJoin = new CartesianJoin(entityNameToUse, joinedNameValue);
                    cartesianJoin = PageInfo.Report.cartesianJoins.GetItem(addJoin);
                    returnResult.Add(cartesianJoin ?? addJoin);

                }
            }

            // Sort for consistency
            returnResult.Sort();
            // Sorting gives the same order for the same set of joins regardless of data collection
            // order.
            return returnResult;

        }

        // As decided by customer, the ApiSaveData should be deprecated and ReportObjectFactory.SaveToApi  should be called instead.
        [Obsolete("api.Report.ApiSaveData is deprecated, please use api.ReportObjectFactory.SaveToApi instead.")]
        public void ApiSaveData()
        {
            // Hands this report to the factory for API saving.
            PageInfo.ReportObjectFactory.SaveToApi(this);
        }

        /// <summary>
        /// Writes the full definition, with images and external templates embedded, to the debug
        /// folder as BaseName plus ".wr".
        /// </summary>
        public void DebugSaveData()
        {
            var ds = SaveToDataSet(true, true, false);
            ds.WriteXml(PageInfo.SetupData.DebugPath + BaseName + ".wr");
        }

        /// <summary>
        /// Same DataSet as DebugSaveData but returned instead of written to disk.
        /// </summary>
        public DataSet ReturnDebugSaveData()
        {
            return SaveToDataSet(true, true, false);
        }
        /// <summary>
        /// Always embeds images; embedExternals controls whether template file contents go inline,
        /// and serializeForApi adds the API-only columns.
        /// </summary>
        public override string SerializeData(bool serializeForApi, bool embedExternals = false)
        {
            return SaveToDataSet(true, embedExternals, serializeForApi).GetXml();
        }

        [Obsolete("api.Report.Save is deprecated, please use api.ReportObjectFactory.SaveToRepository instead.")]
        public void Save()
        {
            PageInfo.ReportObjectFactory.SaveToRepository(this);
        }

        // added for 16.0.1 to work around serialization issues for XML that was corrupted, so the correct form is saved.
        // ReSharper disable once UnusedMember.Global
        public override string GetXml()
        {
            // Same result as GetOuterXml.
            return GetOuterXml();
        }

        public override string GetOuterXml()
        {
            // GetInnerXml strips the root element of the DataSet XML; the schema DataSet is named
            // "report", so this puts back a root element of the same name.
            return "<report>" + GetInnerXml() + "</report>";
        }


        /// <summary>
        /// Starts from the embedded schema, fills a single main row and then lets each collection
        /// write its own tables; the optional flags control images, template embedding, API
        /// columns, grid tables, exec filters and paging columns.
        /// </summary>
        private DataSet SaveToDataSet(bool forceEmbeddedImages, bool embedExternals,bool isApi, bool includeGridData = true, bool includeExecutionData = false, bool includeDbRowLimitCounter = false)
        {
            var ds = GetReportSchema();
            var mainTable = ds.Tables["main"];
            var row = mainTable.NewRow();

            row["id"] = Id;
            row["version"] = Version;
            row["type"] = ReportType;

            // The theme is written only for Express reports; other types leave it empty and reload
            // with a null theme.
            if (ReportType == wrReportType.Express && !string.IsNullOrWhiteSpace(reportTheme))
            {
                row["theme"] = reportTheme;
            }
            
            row["sql_stmt"] = sqlStmt;
            row["show_execute_form"] = showExecuteForm;
            row["filter_execution_window"] = filterExecutionWindow;
            row["fit_page_width"] = fitToPageWidth;
            row["suppress_formatting"] = suppressFormatting;
            row["report_tree_shortcut"] = (int) reportTreeShortcut;
            // ExportType, not ExecExportType, is stored, so the Html execution type split on load
            // is not written back.
            row["output_mode"] = (int) ExportType;
            row["prevent_output"] = GetDenialsStr();
            row["page_size"] = pageSize;
            row["page_orientation"] = pageOrientation;
            row["include_setup_info"] = includeSetupInfo;
            row["description"] = Description;
            row["filter_description"] = FilterDescription;
            row["show_grid"] = showGrid;
            row["simulate_pdf"] = simulatePdf;
            row["allow_column_hide"] = allowColumnHide;
            row["groups_on_separate_worksheets"] = groupsOnSeparateWorksheets;

            // Default is left empty so a reload maps the blank value back to Default.
            row["show_html_toolbar"] = showHtmlToolbar == wrUiManagedShowType.Default
                ? null
                : Enum.GetName(typeof(wrUiManagedShowType), showHtmlToolbar);

            row["no_data_render_type"] = noDataRenderType;
            row["show_interactive_sorts"] = showInteractiveSorts;
            row["enable_cartesian_processing"] = enableCartesianProcessing;

            row["excel_freeze_rows"] = ExcelFreezeRows;
            row["excel_freeze_columns"] = ExcelFreezeColumns;
            row["excel_show_gridlines"] = ExcelShowGridLines;
            row["row_range_limit"] = RowRangeLimit;
            row["visualization_report"] = IsVisualizationReport;


            row[C_USE_CACHE_EXECUTION] = useCacheExecution;

            var pdfTemplateStr = pdfTemplate;
            var embeddedPdfTemplateStr = embeddedPdfTemplate;
            // Embedding happens only for a referenced template file with no existing embedded
            // marker; TemplateType then comes from the file extension.
            if (embedExternals && !string.IsNullOrEmpty(pdfTemplate) && string.IsNullOrEmpty(embeddedPdfTemplate))    // embed pdf/rtf/xls/xlsx/doc/docx as an embedded template
            {
                var template = ReportMgmtBase.GetObject(PageInfo).GetTemplate(pdfTemplate);
                // The original file name is kept in template_name so it is not lost once
                // pdf_template holds the content.
                row["template_name"] = pdfTemplateStr;
                switch (TemplateType)
                {                    
                    case ReportTemplateType.Pdf:
                    case ReportTemplateType.Xls:
                    case ReportTemplateType.Xlsx:
                    case ReportTemplateType.Doc:
                    case ReportTemplateType.Docx:
                    case ReportTemplateType.Docm:
                    case ReportTemplateType.Xlsm:
                        // Binary template kinds are stored as Base64 with a lowercase type word
                        // marker such as "docx", which TemplateType reads back.
                        pdfTemplateStr = Base64Encoding.Encode(template);
                        embeddedPdfTemplateStr = TemplateType.ToString().ToLower();
                        break;
                    case ReportTemplateType.Rtf:
                        // RTF templates are stored as UTF-8 text rather than Base64.
                        pdfTemplateStr = Encoding.UTF8.GetString(template);
                        embeddedPdfTemplateStr = TemplateType.ToString().ToLower();
                        break;
                }
            }

            row["pdf_template"] = pdfTemplateStr;
            row["embedded_pdf_template"] = embeddedPdfTemplateStr;

            // For API only
            if (isApi)
            {
                // Each call starts from a fresh schema DataSet, so adding these columns never
                // duplicates a column.
                mainTable.Columns.Add("name");  // These must only be added for the serialization to the API.
                mainTable.Columns.Add("open_window");
                mainTable.Columns.Add("show_status");
                mainTable.Columns.Add("export_type");
                row["name"] = Name;
                row["open_window"] = OpenNewWindow;
                row["show_status"] = ShowStatus;
                row["export_type"] = Utilities.GetExportTypeText(ExportType);
            }


            // The row is added before the collections save; later writes to row still land in the
            // table because the same DataRow object is updated.
            mainTable.Rows.Add(row);

            // Create Entities
            Entities.SaveData(ds);

            // Serialize Entities for user created entities, do not serialize any configuration entities
            var reportCustomEntities = new EntityCollection();
            // Only report-affinity entities are stored as JSON in custom_entities, which
            // LoadFromDataSet registers again on load.
            foreach (var entity in Entities)
            {
                if (entity.Affinity == ObjectAffinity.Report)
                {
                    reportCustomEntities.Add(entity, true);
                }
            }
            if (reportCustomEntities.EntityCount > 0)
            {
                row["custom_entities"] = reportCustomEntities.SaveToJson();
            }

            // Create Cells
            if (includeGridData)
            {
                // Grid tables are optional; the client-side data path leaves them out unless
                // asked.
                Cells.SaveData(ds, forceEmbeddedImages);
                Rows.SaveData(ds);
                Columns.SaveData(ds);
            }

            if (ApiReportOptions != null && ApiReportOptions.HasData)
                ApiReportOptions.SaveData(ds);

            row["suppressfiltersinterface"] = SuppressFiltersInterface.ToString();
            row["suppresssortsinterface"] = SuppressSortsInterface.ToString();
            
            // Create Joins
            Joins.SaveData(ds);
            CartesianJoins.SaveData(ds);

            // Create Filters
            Sorts.SaveData(ds, "sort");
            InteractiveSorts.SaveData(ds, "interactive_sort");
            // With includeExecutionData the runtime filters, including any extra group added by
            // CreateExecFilters, are saved in place of the persisted filters.
            if (includeExecutionData)
                ExecFilters.SaveData(ds);
            else
                Filters.SaveData(ds);

            // Parameter values are saved because they are not re-executed on load.
            if (Parameters != null)    // Parameter values are save and no re-executed so we don't want to override these
            {
                Parameters.SaveData(ds);
            }

            if (includeDbRowLimitCounter)
            {
                // Paging columns are added with explicit types only when requested;
                // LoadFromDataSet reads them only when they are present.
                mainTable.Columns.Add("dbrowlimitcounter", typeof(int));
                row["dbrowlimitcounter"] = DbRowLimitCounter;

                mainTable.Columns.Add("rangestart", typeof(int));
                row["rangestart"] = RangeStart;

                mainTable.Columns.Add("rangeend", typeof(int));
                row["rangeend"] = RangeEnd;

                mainTable.Columns.Add("resumedatapull", typeof(bool));
                row["resumedatapull"] = ResumeDataPull;

                mainTable.Columns.Add("currentloadedpages", typeof(int));
                row["currentloadedpages"] = CurrentLoadedPages;
            }
            TopNItems.SaveData(ds);
            GroupFilters.SaveData(ds);
            Widgets.SaveData(ds);
            // The cross tabs are saved with a null second argument.
            CrossTabs.Save(ds, null); // crosstab serialized columns contain formatting serialized directly from ReportColumnCollection
            DynamicFilters.Save(PageInfo, ds);
            PdfMaps.SaveData(ds);
            ServerEvents.SaveData(ds);
            
            // Custom Option Values
            CustomOptionValues.SaveData(ds);

            return ds;

        }

        public string GetInnerXml(bool includeExecutionData = false, bool includeDbRowLimitCounter = false)
        {
            // Always embeds images and external templates; the XmlDocument round trip is used only
            // to drop the root element.
            var ds = SaveToDataSet(true,true,false, true, includeExecutionData, includeDbRowLimitCounter);

            var doc = new XmlDocument();
            doc.LoadXml(ds.GetXml());

            return doc.DocumentElement.InnerXml;
        }

        #endregion

        // Obsolete Functions

        // As decided by customer, the Delete method should be deprecated and ReportObjectFactory.Delete should be called instead.
        #region Delete
        [Obsolete("api.Report.ApiSaveData is deprecated, please use api.ReportObjectFactory.SaveToApi instead.")]
        public void Delete(string name)
        {
            // Hands deletion of the named report to the factory.
            PageInfo.ReportObjectFactory.Delete(name);
        }


        #endregion

        // As decided by customer, the Rename method should be deprecated and ReportObjectFactory.Rename should be called instead.
        #region Rename
        [Obsolete("api.Report.Rename is deprecated, please use api.ReportObjectFactory.Rename instead.")]
        public void Rename(string newName, string origName = null)
        {
            // An explicit origName replaces the recorded original name before the factory performs
            // the rename.
            if (origName != null)
                reportData.origName = origName;
            PageInfo.ReportObjectFactory.Rename(this, newName);
        }

        #endregion

        // As decided by customer, the Copy method should be deprecated and ReportObjectFactory.Copy should be called instead.
        #region Copy
        [Obsolete("api.Report.Copy is deprecated, please use api.ReportObjectFactory.Copy instead.")]
        public void Copy(string name)
        {
            // Hands the copy to the factory with a null third argument.
            PageInfo.ReportObjectFactory.Copy(this, name, null);
        }
        #endregion

        #region Execute

        /// <summary>
        /// Runs the report to HTML with this report set as the factory's Active report, then
        /// restores the previous one.
        /// </summary>
        public string GetExecuteHtml()
        {
            var savedReport = PageInfo.ReportObjectFactory.Active;
            PageInfo.ReportObjectFactory.Active = this;

            string returnResult = null;

            // This is the same as BuildReport/ExecuteReport except that the result of execution
            // (httpResponse) is suppressed. Instead we are passing an API httpResponse object to GenerateReportOutput
            // which adds to it returning the HTML and KOnsole.Write()s to standard output.
            ReportExecuteInit();

            // Remote execution is used only when it is configured and the code is not already
            // running inside the scheduler service.
            if (PageInfo.SetupData.IsExecuteRemotelyActive
                && !PageInfo.IsSchedulerService)
            {
// ReSharper disable once InconsistentNaming
                var s = new ReportScheduler(PageInfo, true);            // RabbitMq config must be set for conn.RemoteExecuteReport to return content here!
                var httpResponse = s.SynchronousExecute(this, wrExportType.Html);
                // The remote path returns raw bytes, decoded here as UTF-8, and does not update
                // Exception or ExecuteReturnValue; only the local path copies them.
                returnResult = Encoding.UTF8.GetString(httpResponse);
            }
            else
            {
                var conn = new ExecuteReport(PageInfo, this, wrExportType.Html);
                returnResult = conn.GetExecuteHtml();
                Exception = conn.Exception;
                ExecuteReturnValue = conn.ExecuteReturnValue;
            }
            PageInfo.ReportObjectFactory.Active = savedReport;

            return returnResult;
        }

        /// <summary>
        /// Uses a local executor directly, without the Active swap or the init event used by the
        /// GetExecute* methods.
        /// </summary>
        public string GetReportGroupTreeJson()
        {
            var conn = new ExecuteReport(PageInfo, this, wrExportType.Html);
            return (conn.GetExecuteReportGroupTreeJson());
        }

        /// <summary>
        /// Same direct local execution as the group tree, returning widget data parcels.
        /// </summary>
        public List<ChartWidgetDataParcel> GetExecuteReportWidgetParcels()
        {
            var conn = new ExecuteReport(PageInfo, this, wrExportType.Html);
            return conn.GetExecuteReportWidgetParcels();
        }

        /// <summary>
        /// Same flow as GetExecuteHtml with JSON as the output type.
        /// </summary>
        public string GetExecuteJson()
        {
            var savedReport = PageInfo.ReportObjectFactory.Active;
            PageInfo.ReportObjectFactory.Active = this;

            string returnResult = null;

            // This is the same as BuildReport/ExecuteReport except that the result of execution
            // (httpResponse) is suppressed. Instead we are passing an API httpResponse object to GenerateReportOutput
            // which adds to it returning the HTML and KOnsole.Write()s to standard output.
            ReportExecuteInit();

            if (PageInfo.SetupData.IsExecuteRemotelyActive
                && !PageInfo.IsSchedulerService)
            {
// ReSharper disable once InconsistentNaming
                var s = new ReportScheduler(PageInfo, true);            // RabbitMq config must be set for conn.RemoteExecuteReport to return content here!
                var httpResponse = s.SynchronousExecute(this, wrExportType.Json);
                returnResult = Encoding.UTF8.GetString(httpResponse);
            }
            else
            {
                var conn = new ExecuteReport(PageInfo, this, wrExportType.Json);
                returnResult = conn.GetExecuteJson();
                Exception = conn.Exception;
                ExecuteReturnValue = conn.ExecuteReturnValue;
            }
            PageInfo.ReportObjectFactory.Active = savedReport;

            return returnResult;
        }

        /// <summary>
        /// Same flow as GetExecuteHtml with CSV as the output type.
        /// </summary>
        public string GetExecuteCsv()
        {
            var savedReport = PageInfo.ReportObjectFactory.Active;
            PageInfo.ReportObjectFactory.Active = this;

            string returnResult = null;

            // This is the same as BuildReport/ExecuteReport except that the result of execution
            // (httpResponse) is suppressed. Instead we are passing an API httpResponse object to GenerateReportOutput
            // which adds to it returning the HTML and KOnsole.Write()s to standard output.
            ReportExecuteInit();

            if (PageInfo.SetupData.IsExecuteRemotelyActive
                && !PageInfo.IsSchedulerService)
            {
// ReSharper disable once InconsistentNaming
                var s = new ReportScheduler(PageInfo, true);            // RabbitMq config must be set for conn.RemoteExecuteReport to return content here!
                var httpResponse = s.SynchronousExecute(this, wrExportType.Csv);
                returnResult = Encoding.UTF8.GetString(httpResponse);
            }
            else
            {
                var conn = new ExecuteReport(PageInfo, this, wrExportType.Csv);
                returnResult = conn.GetExecuteCsv();
                Exception = conn.Exception;
                ExecuteReturnValue = conn.ExecuteReturnValue;
            }
            PageInfo.ReportObjectFactory.Active = savedReport;

            return returnResult;
        }

        /// <summary>
        /// Runs with ExecExportType and returns the output bytes unchanged, so the caller receives
        /// binary formats as produced.
        /// </summary>
        public byte[] GetExecuteData()
        {
            var savedReport = PageInfo.ReportObjectFactory.Active;
            PageInfo.ReportObjectFactory.Active = this;
            byte[] returnResult = null;
            ReportExecuteInit();

            if (PageInfo.SetupData.IsExecuteRemotelyActive
                && !PageInfo.IsSchedulerService)
            {
// ReSharper disable once InconsistentNaming
                var s = new ReportScheduler(PageInfo, true);
                returnResult = s.SynchronousExecute(this, ExecExportType);
            }
            else
            {
                var conn = new ExecuteReport(PageInfo, this, ExecExportType);
                returnResult = conn.GetExecuteData();
                Exception = conn.Exception;
                ExecuteReturnValue = conn.ExecuteReturnValue;
            }

            PageInfo.ReportObjectFactory.Active = savedReport;
            return returnResult;
        }

        /// <summary>
        /// Set only by GetExecuteSql when statement generation completes.
        /// </summary>
        private string[] dataSources;
        public string[] DataSources { get { return dataSources;  } set { dataSources = value; } }
        /// <summary>
        /// Runs the executor in SQL generation mode instead of producing output.
        /// </summary>
        public string[] GetExecuteSql(bool isShowSQL = false)
        {
            var savedReport = PageInfo.ReportObjectFactory.Active;
            PageInfo.ReportObjectFactory.Active = this;
            ReportExecuteInit();
            var conn = new ExecuteReport(PageInfo, this, ExecExportType);
            conn.IsSqlGenerationExecution = true;
            conn.IsShowSQL = isShowSQL;

            conn.GetExecuteData();
            PageInfo.ReportObjectFactory.Active = savedReport;

            // Completion is reported through the executor's Exception: this exception type carries
            // the generated statements and their data sources.
            if (conn.Exception is WrAllSqlStatementsGeneratedException)
            {
                DataSources = ((WrAllSqlStatementsGeneratedException)conn.Exception).DataSources;
                return ((WrAllSqlStatementsGeneratedException)conn.Exception).SqlStatements;
            }
            // Any other exception is returned as its message when isShowSQL is set and thrown
            // otherwise.
            if (isShowSQL)
                return new[] { conn.Exception.Message };

            throw conn.Exception;
        }

        // ReSharper disable once InconsistentNaming
        public string[] GetExecuteColumns()
        {
            // Builds the data collection without an executor and uses the same collection for the
            // full, cartesian and multi-data-source views.
            var savedReport = PageInfo.ReportObjectFactory.Active;
            PageInfo.ReportObjectFactory.Active = this;

            //** Simply create the serialized data table, passing 'true' to forceLimitTo1stQualifyingColumn so edits can be performed **/
            var eDataCommon = new ExecuteDataCommon(PageInfo, this, null);
            var dataCollection = new ExecuteDataGenerate(eDataCommon, false, PageInfo);
            eDataCommon.DataCollectionFull = dataCollection.GenerateReportData(false, false);
            eDataCommon.DataCollectionCartesian = eDataCommon.DataCollectionFull;
            eDataCommon.DataCollectionMultiDataSource = eDataCommon.DataCollectionFull;
            var edataObject = new ExecuteDataObject(eDataCommon, PageInfo);

            // Takes the first data object, so the collection must contain at least one entry; its
            // column names are returned.
            var table = edataObject.GetDataObject(eDataCommon.DataCollectionFull[0]);

            PageInfo.ReportObjectFactory.Active = savedReport;
            return table.GetReportColumnNames();
        }

        private string GetImageFn(string htmlText)
        {
            htmlText = htmlText.ToLower();
            if (htmlText.IndexOf(PageInfo.SetupData.UrlScheme + ":") == -1) return null;

            var templateExtPos = htmlText.LastIndexOf(".");
            if (templateExtPos == -1) return null;

            // Moves forward to the first quote after the last dot; with no quote the scan stops at
            // the end of the text and the name runs to the last character.
            while ((templateExtPos = templateExtPos + 1) < htmlText.Length)
            {
                var nextChar = htmlText.Substring(templateExtPos, 1);
                if (nextChar == "'" || nextChar == "\"")
                    break;
            }
            templateExtPos = templateExtPos - 1;
            // A name with no slash before it yields null.
            var fileNameStart = htmlText.LastIndexOf("/", templateExtPos);
            if (fileNameStart == -1) return null;
            fileNameStart = fileNameStart + 1;
            return htmlText.Substring(fileNameStart, templateExtPos - fileNameStart + 1);
        }


        #endregion

        #region Utilities

        // Called when Report Designer creates a new report.
        public void ClearData()
        {
            // Each clear gives the report a new id.
            Id = Utilities.GetGuid();
            reportData.name = "";
            reportData.origName = "";

            headerRow = 0;
            sqlStmt = "";
            showExecuteForm = false;
            filterExecutionWindow = wrFilterExecutionWindow.Default;
            fitToPageWidth = false;
            suppressFormatting = false;
            reportTreeShortcut = TreeShortcut.Default;
            ExportType = wrExportType.Default;
            pageSize = PageSizeLetter;
            pageOrientation = Orientation.Portrait;
            includeSetupInfo = IncludeSetup.No;
            Description = "";
            FilterDescription = "";
            // The grid default comes from the general setup instead of a fixed value.
            showGrid = PageInfo.SetupData.General.IsShowGrid;
            pdfTemplate = "";
            embeddedPdfTemplate = "";
            simulatePdf = true;
            allowColumnHide = true;
            showHtmlToolbar = wrUiManagedShowType.Default;
            noDataRenderType = ReportNoDataRenderType.ShowMessage;
            showInteractiveSorts = true;
            enableCartesianProcessing = wrTrueFalseDefault.Default;

            // Data in memory
            if (ds != null)
                ds.Clear();

            // ds.Clear above keeps the tables but removes their rows, so collections rebuilt after
            // this point load empty.
            entities = null;
            sorts = null;
            joins = null;
            cartesianJoins = null;
            cells = null;
            rows = null;
            columns = null;
            filters = null;
            groupFilters = null;
            execFilters = null;
            execParameters = null;
            widgets = null;
            crossTabs = null;
            dynamicFilters = null;

            //Create default options for API
            ApiReportOptions = null;

            // API options are copied from the setup only when the setup has any; otherwise they
            // stay null.
            if (PageInfo.SetupData.ApiReportOptions.HasData)
            {
                ApiReportOptions = new wrApiReportOptions();
                PageInfo.SetupData.ApiReportOptions.Copy(ApiReportOptions);
            }

            // Suppress flags take the setup value only when one is set; otherwise they keep their
            // current values.
            if ((PageInfo.SetupData.SuppressFiltersInterface).HasValue)
            {
                SuppressFiltersInterface = (PageInfo.SetupData.SuppressFiltersInterface).Value;
            }

            if ((PageInfo.SetupData.SuppressSortsInterface).HasValue)
            {
                SuppressSortsInterface = (PageInfo.SetupData.SuppressSortsInterface).Value;
            }
        }

        protected override void ValidateData(bool removeAllStaleData)
        {
            // Rows are generated from cells before the collections validate, so older reports
            // without row data pass row validation.
            UpdateVersion();

            // Both descriptions go through script removal before the collections are validated.
            Description = Utilities.RemoveScriptAttacks(Description);
            FilterDescription = Utilities.RemoveScriptAttacks(FilterDescription);

            Cells.Validate(removeAllStaleData);
            Rows.Validate(removeAllStaleData);
            Columns.Validate(removeAllStaleData);
            Sorts.Validate(removeAllStaleData);
            Filters.Validate(removeAllStaleData);
            // Parameters validate against PageInfo rather than the stale-data flag.
            Parameters.Validate(PageInfo);
            TopNItems.Validate(removeAllStaleData);
            GroupFilters.Validate(removeAllStaleData); // misnomer, its validating that the group filters are valid for the report
            Entities.Validate(removeAllStaleData);
            Joins.Validate(removeAllStaleData);
            CartesianJoins.Validate(removeAllStaleData);
            Widgets.Validate(removeAllStaleData);
            CrossTabs.Validate();
            // Dynamic filters report into ValidationErrors directly.
            DynamicFilters.Validate(PageInfo, ValidationErrors);
            InteractiveSorts.Validate(removeAllStaleData);
            PdfMaps.Validate();
        }


        public void ValidateEtlData()
        {
            // Cells are validated for ETL only when the row check returns true.
            Columns.ValidateEtl();
            
            if (Rows.ValidateEtl(Columns))
                Cells.ValidateEtl();
        }

        /// <summary>
        /// Creates one row per cell row index when cells exist but no rows were stored. Example:
        /// LastRow 4 adds 5 rows; LastRow -1 means no cells and nothing is added.
        /// </summary>
        private void UpdateVersion()
        {
            // Updating old version rpt with new data element rows. Could use another upgrade technique.
            if (Cells.LastRow != -1 && Rows.Count == 0)
            {
                for (var i = 0; i <= Cells.LastRow; i++)
                {
                    var row = new Row(PageInfo);
                    // The section type is chosen from row.Index as it stands before the row is
                    // added, compared with headerRow.
                    row.SectionType = (row.Index < headerRow) ? "Page Header" : "Detail";
                    Rows.Add(row);
                }
            }
        }

        #endregion


        public Report.ReportData SerializedData
        {
            get
            {
                // Refreshes the three serialized strings, report without embedded images or
                // externals, exec filters and exec parameters, and returns reportData itself
                // rather than a copy.
                var serialize = new Serialize(PageInfo);
                reportData.serializedReport = serialize.ToMemory(SaveToDataSet(false, false, false));
                reportData.serializedExecuteFilters = serialize.ToMemory(ExecFilters.GetData());
                reportData.serializedExecuteParameters = serialize.ToMemory(ExecParameters.GetData());
                return reportData;
            }
            set
            {
                // Replaces reportData first, then loads the report, then overlays the saved exec
                // filters and parameters; ExecFilters lazily copies Filters before its LoadData
                // runs.
                reportData = value;
                var serialize = new Serialize(PageInfo);
                this.LoadFromDataSet(serialize.FromMemory(reportData.serializedReport), false);

                var ds = serialize.FromMemory(reportData.serializedExecuteFilters);
                ExecFilters.LoadData(ds);

                ds = serialize.FromMemory(reportData.serializedExecuteParameters);
                ExecParameters.LoadData(PageInfo, ds);
            }
        }

        /// <summary>
        /// Used by APP to save Report state client-side.  Before or after calling this, you
        /// need to  set Report state variables
        /// Required FIRST to set proper reportKey after a LoadFromDataSet
        /// </summary>
        /// <param name="includeGridData">This is optional because passing in the wrong one or both can break things</param>
        /// <returns></returns>
        public string GetClientSideData(bool includeGridData)
        {
            // Excludes images and external templates; the whole reportData, including any
            // serialized filters or parameters it still holds, goes into compressed JSON.
            reportData.serializedReport = Serialize.SerializeDataSet(SaveToDataSet(false, false, false, includeGridData));
            return CompressString.Compress(JsonConvert.SerializeObject(reportData));
        }

        public string GetClientSideData()
        {
            return GetClientSideData(false);
        }

        public void SetClientSideData(string data)
        {
            // Inverse of GetClientSideData: decompresses, restores reportData, then loads the
            // report from its serialized DataSet without API columns.
            reportData = (ReportData)JsonConvert.DeserializeObject(CompressString.Decompress(data), typeof(ReportData));
            this.LoadFromDataSet(Serialize.DeserializeDataSet(reportData.serializedReport), false);
        }

        public static DataSet GetReportSchema()
        {
            // The schema is read from an embedded resource and the DataSet is named "report",
            // which GetOuterXml relies on for its root element.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVo.Api.ReportSchema.xml");
            var ds = new DataSet("report");
            ds.ReadXmlSchema(stream);
            return ds;
        }

        // Placed here to support web site requirement of search descriptions in report folder show page
        // which is now also indexed to a B-tree (and therefore fast) search facility.
        public static string GetDescriptionSearchText(PageInfo pageInfo, string reportName)
        {
            
            // ReSharper disable once UnusedVariable
            // ReSharper disable once RedundantAssignment
            wrReportType? reportType;
            // Reads the stored XML directly instead of loading a Report; the reported type is not
            // used.
            var reportXml = ReportMgmtBase.GetObject(pageInfo )
                                      .GetReportXml(reportName, out reportType);

            DataSet ds = new DataSet();
            ds.ReadXml(new StringReader(reportXml));

            var mainTable = ds.Tables["main"];
            DataRow row = mainTable.Rows[0];

            // A missing column gives an empty part, and an empty filter description falls back to
            // a column named "FilterDescription".
            var descript = (mainTable.Columns.Contains("description")) ? row["description"].ToString() : "";
            var filterDescript = (mainTable.Columns.Contains("filter_description")) ? row["filter_description"].ToString() : "";

            if (filterDescript == "")
                filterDescript = (mainTable.Columns.Contains("FilterDescription")) ? row["FilterDescription"].ToString() : "";

            // The two parts are joined by one space even when either is empty, so a report with
            // only a description returns it with a trailing space.
            return string.Format("{0} {1}", descript, filterDescript);
        }
        
        public int ExecuteDataRowCount { get; set; }
        // Used for RWWebSvcV2 soap web service to cache execute data .dat file
// ReSharper disable once UnusedAutoPropertyAccessor.Global
        private bool useCacheExecution = false;
        /// <summary>
        /// Persisted in the use_cache_execution column and reset by ResetForCopy.
        /// </summary>
        public bool UseCacheExecution
        {
            get { return useCacheExecution; }
            set { useCacheExecution = value; }
        }

        /// <summary>
        /// Preload all recursive lists in collections so that their contents can be referenced by browsing
        /// levels.
        /// 
        /// In QuaneVo we would set these things in construction. Unfortunately we are still loading
        /// objects from an SQL DataSet manually. Until we can automate the load of an object prior to
        /// running recursive functions we need to manually process this step prior to generating a report.
        /// </summary>
        public void SetExecutionReady(bool secondTime = false)
        {
            // The first pass prepares columns, cells, sections, widgets and exec sorts; a second
            // pass redoes only cells and sections.
            if (!secondTime)
                Columns.SetExecutionReady();
            Cells.SetExecutionReady(secondTime);
            // Sections are prepared with the cells' variable collection, so cells must be prepared
            // first.
            Sections.SetExecutionReady(Cells.CellVariableCollection);

            if (!secondTime)
            {
                Widgets.SetExecutionReady();

                ExecSorts.SetExecutionReady();
            }
        }
        // Used for APP to remove previous execution values
        public void ResetExecution()
        {
            // Clears execution values from the persisted sorts and the cells only.
            Sorts.ResetExecution();
            Cells.ResetExecution();
        }

        public override void ResetForCopy()
        {
            // A copied report never inherits cache execution.
            useCacheExecution = false;
        }
    }
}
