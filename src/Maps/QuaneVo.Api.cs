#pragma warning disable 1591

#region EnumGeoMapFormatting
namespace QuaneVo.Api.Maps
{
    public static class LastTierFormat
    {
        public const string Markers = "Markers";
        public const string Regions = "Regions";
    }

    /// <summary>
    /// These are const, so their text is copied into every compiled caller, and changing a value
    /// means rebuilding the callers.
    /// </summary>
    public static class MapDisplayFormat
    {
        public const string Default = "Default";
        public const string Currency = "Currency";
        public const string Percent = "Percent";
        public const string ScientificNotation = "ScientificNotation";
    }

    /// <summary>
    /// Holds the same strings as MapDisplayFormat, so values compare equal across the two classes
    /// only while both stay identical.
    /// </summary>
    public static class GoogleMapDisplayFormat
    {
        public const string Default = "Default";
        public const string Currency = "Currency";
        public const string Percent = "Percent";
        public const string ScientificNotation = "ScientificNotation";
    }

    /// <summary>
    /// Values follow declaration order from 0, so Sum is the default and reordering changes every
    /// stored number.
    /// </summary>
    public enum MapAggType { Sum, Avg, Count, DistinctCount, Min, Max };

    /// <summary>
    /// The first six members match MapAggType in name and order, so 0 to 5 mean the same in both
    /// and a cast between them holds for those values. None (6) has no MapAggType counterpart, and
    /// the default of this type is Sum, not None.
    /// </summary>
    public enum GoogleMapAggType { Sum, Avg, Count, DistinctCount, Min, Max, None };
    /// <summary>
    /// None is last, so an unset field of this type reads as Circles.
    /// </summary>
    public enum GoogleMapMarkerStyle { Circles, Images, Text, PinPoints, None };

    public enum GoogleMapMarkerSize { AggValue, Constant };
}
#endregion

#region Programmability
namespace QuaneVo.Api.Programmability
{
    #region Common classes

    public enum CodeLanguage
    {
        CSharp, JavaScript, VB
    }

    #endregion

    #region ActionEvents

    /// <summary>
    /// Forces the callers to indicate the Action Event which includes Client side Widgets events (OnExecuteReport, OnLoadWidget...) as well as 
    /// Server side events (OnSaveReport, OnDeleteReport).
    /// </summary>
    public enum ActionEventType
    {
        /// <summary>
        /// None is 0 and the explicit 1 starts the implicit run, so OnDuplicateReport lands on 14
        /// and the explicit 15 on OnSaveReportSuccess just continues it. A member added between
        /// them would also take 15, and since the compiler accepts duplicate enum values, two names
        /// would then compare equal.
        /// </summary>
        None,

        /// <summary>
        /// Occurs when a report saves on the server, this event is running on the server side.
        /// </summary>
        OnSaveReport = 1,

        /// <summary>
        /// Occurs after a data object has been added.
        /// </summary>
        OnAfterAddDataObject,

        /// <summary>
        /// Occurs before a data object is removed.
        /// </summary>
        OnBeforeRemoveDataObject,

        /// <summary>
        /// Occurs when an Parameter changes values.
        /// </summary>
        OnChangeParameterValue,

        /// <summary>
        /// Occurs when an Dashboard in browser get Resized.
        /// </summary>
        OnDashboardResize,

        /// <summary>
        /// Occurs when an API window closes.
        /// </summary>
        OnBeforeCloseApiWindow,

        /// <summary>
        /// Occurs when a user selects a Edit Report.
        /// </summary>
        OnEditReport,

        /// <summary>
        /// Occurs when a user selects a Report.
        /// </summary>
        OnSelectReport,

        /// <summary>
        /// Occurs when a user selects a Delete Report.
        /// </summary>
        OnDeleteReport,

        /// <summary>
        /// Occurs when a user selects a Rename Report.
        /// </summary>
        OnRenameReport,

        /// <summary>
        /// Occurs when a user selects a Execute Report.
        /// </summary>
        OnExecuteReport,

        /// <summary>
        /// Occurs when a user selects a Double Click Report.
        /// </summary>
        OnDoubleClickReport,

        /// <summary>
        /// Occurs when a user selects a Right Click Report.
        /// </summary>
        OnRightClickReport,

        /// <summary>
        /// Occurs when a user selects a Duplicate Report.
        /// </summary>
        OnDuplicateReport,

        /// <summary>
        /// Occurs after a Report Has been Saved
        /// </summary>
        OnSaveReportSuccess = 15,

        /// <summary>
        /// Fixed at 16, one past OnSaveReportSuccess, so it keeps its value even if members above
        /// it move.
        /// </summary>
        ClassifyUserInputUrl = 16,
    }

    /// <summary>
    /// Only None (0) and OnDataCombined (1) are fixed. Every later member takes its value from its
    /// position, so inserting one shifts the values of all members after it.
    /// </summary>
    public enum ServerEventType
    {
        None,
        //
        // Summary:
        //     Occurs when all of the report cells has run it’s course on the server.
        OnDataCombined = 1,
        //
        // Summary:
        //     Occurs when a report fails validation.
        OnReportFailValidation,
        //
        // Summary:
        //     Occurs when the user chooses to execute a report.
        OnReportExecuteInit,
        //
        // Summary:
        //     Occurs when the report execution has started.
        OnReportExecuteStart,
        //
        // Summary:
        //     Occurs when the report execution has completed.
        OnReportExecuteEnd,
        //
        // Summary:
        //     Occurs when a Generic Web Service has completed execution.
        OnWebServiceExecuteEnd,
        //
        // Summary:
        //     Occurs when a widget sql statement has been constructed which would occur before
        //     query execution.
        OnExecuteSqlStatementConstructed,
        //
        // Summary:
        //     Occurs when the sql statement has been constructed which is used to retrieve
        //     filter members.
        OnFilterSqlStatementConstructed,
        //
        // Summary:
        //     Occurs when the sql statement has been constructed which is used to execute
        //     parameter formulas.
        OnParameterSqlStatementConstructed,
        //
        // Summary:
        //     Occurs when the user chooses ok link button in the filter lookup window (can
        //     be used when window type is iframe).
        OnOkFiltersDialog,
        //
        // Summary:
        //     Occurs when the user chooses ok link button in the parameters window (can be
        //     used when window type is iframe).
        OnOkParametersDialog,
        //
        // Summary:
        //     Occurs when the user Chooses to drill down a additional level, which brings
        //     a set of parameters representing the selected data.
        OnLoadReportParameters,
        //
        // Summary:
        //     Occurs when a scheduled report starts. This event will allow you to grab the
        //     schedule job that is executing for reports that are distributed via email.
        OnScheduledReportExecuteStart,
        //
        // Summary:
        //     Occurs when a scheduled report method has completed and returns the report package
        //     in the second parameter.
        OnScheduledReportComplete,
        //
        // Summary:
        //     Occurs when a scheduled report method has completed successfully but before
        //     email notifications, and the xml job status has been completed.
        OnScheduledReportExecuteSuccess,
        //
        // Summary:
        //     Occurs when config is about to be loaded.
        OnConfigLoadStart,
        //
        // Summary:
        //     Occurs when a config has completed loading.
        OnConfigLoadEnd,
        //
        // Summary:
        //     Occurs prior to renaming a folder.
        OnRenameFolderStart,
        //
        // Summary:
        //     Occurs after a folder has been renamed.
        OnRenameFolderEnd,
        //
        // Summary:
        //     Occurs when data fields have been retrieved and were not stored in the cache.
        //     At which point this event is raised to send the data fields back to the calling
        //     method.
        OnDataFieldsRetrieved,
        //
        // Summary:
        //     Occurs when a user's preference setting needs to be returned to the system.
        OnGetUserPreference,
        //
        // Summary:
        //     Occurs when a user's preference settings has been changed.
        OnSetUserPreference,
        //
        // Summary:
        //     Occurs right at the start of the SaveReport() method and can be used to bypass
        //     the default save & validation behavior.
        OnReportSaveStart,
        //
        // Summary:
        //     Occurs when a method experiences an error
        OnExceptionThrown,
        //
        // Summary:
        //     Occurs when a csv export is getting the value of a cell
        OnExportCsvCell,
        //
        // Summary:
        //     Occurs after a quanevo list return is compiled
        OnAfterLoadReportsList,
        //
        // Summary:
        //     Occurs after a ETL execution request has been handed off to the scheduler
        OnEtlExecuteStart,
        //
        // Summary:
        //     Occurs after a quanevo export is fully complete
        OnAfterReportExportSuccess,
    }

    /// <summary>
    /// default(UserActionType) is None (0), not Click.
    /// </summary>
    public enum UserActionType
    {
        None,
        //
        // Summary:
        //     Occurs when a widget loads or refreshes.
        Load,
        //
        // Summary:
        //     Occurs when a user clicks on a widget object (Defaut Value).
        Click
    }
    #endregion
}
#endregion

#region Reports
namespace QuaneVo.Api.Reports
{
    using System;

    #region Commonly used Classes

    public enum CellType
    {
        Text,
        Data,
        Formula,
        Widget,
        Image,
        TempImage,
        EmbeddedImage,
        Video,
        Hyperlink,
        ExcelFormula,
    }

    /// <summary>
    /// Each member is a single bit, combined with |. All is 255, bits 1 through 128, so it already
    /// includes the unused bits 64 and 128, and a flag of 256 or more would fall outside it.
    /// </summary>
    [Flags]
    public enum CellVariableCollectionFilter
    {
        DataField = 1,
        AggFunction = 2,
        CellReference = 4,
        LinkedReport = 8,
        Parameter = 16,
        WidgetCellReference = 32,
        All = 255,
    }

    public delegate void CellVariableEventHandler(CellVariable sender);

    public interface ICellVariableValueProvider
    {
        /// <summary>
        /// The default of true is fixed into each call site at compile time, not read from the
        /// implementation.
        /// </summary>
        string GetValue(CellVariable variable, bool convertNullToBlank = true);
    }

    public enum EntityColumnSource
    {
        Data,
        LanvalinFormula,
        SqlFormula
    }

    public enum EntityColumnType
    {
        Normal,
        Aggregate
    }

    public enum JoinComparison
    {
        EQ,
        NE,
        LT,
        GT,
        LE,
        GE,
        IN
    }

    public enum JoinConjunction
    {
        AND,
        OR
    }

    public enum JoinExpressionType
    {
        Column,
        Constant,
        SubQuery,
        Expression
    }

    public enum JoinType
    {
        Inner,
        LeftOuter,
        RightOuter,
        FullOuter
    }


    public enum UdfLoadImageType
    {
        Path,
        Db,
        Url
    }

    #endregion

    #region PdfMapping

    public enum PdfMapDataType
    {
        Text,
        Image,
        Other
    }

    public enum PdfMapOptionType
    {
        NotMapped,
        CellMapped,
        LeaveAlone
    }

    public enum PdfMapType
    {
        Neutral,
        Pdf,
        Rtf,
        Excel
    }

    #endregion

    #region Validate Classes

    public enum ReportValidationErrorType
    {
        ColumnSortByFormulaSyntaxError,
        SortFormulaSyntaxError,
        FilterFormulaSyntaxError,
        DataObjectNotFound,
        SortDataFieldNotFound,
        FilterDataFieldNotFound,
        LinkedDataFieldNotFound,
        MinMaxFilterDataFieldNotFound,
        JoinDataObjectNotFound,
        JoinNotFound,
        JoinDataFieldNotFound,
        ChartDataFieldNotFound,
        MapDataFieldNotFound,
        CellDataFieldNotFound,
        RowGroupNameNotFound,
        RowGroupFormulaNameNotFound,
        ChartCellIdNotFound,
        MapCellIdNotFound,
        MergedCellsAcrossSections,
        CrossTabIdNotFound,
        CrossTabCellIdNotFound,
        ColumnSortByFieldNotFound,
        ChildReportNotFound,
        ExpressViewColumnMissingEntity,
        ExpressViewColumnMissingField,
        ExpressViewGroupMissingField,
        ExpressViewFilterMissingField,
        ExpressViewChartMissingField,
        EtlReportDesignerModeNotEtl,
        EtlReportTypeNotAdvanced,
        EtlDataTypeNotSet,
        EtlDataTypeNotFound,
        EtlReportFormatInvalid,
        EtlCellBlank,
        EtlHeaderCellValueDuplicate,
        EtlPossibleDataTypeError,
        EtlCellSpan,

        /// <summary>
        /// None is not zero. The 37 errors above take 0 to 36, so None is 37 and
        /// ReportParameterNameUsed is 38, and default(ReportValidationErrorType) is
        /// ColumnSortByFormulaSyntaxError. Inserting a member above None shifts both of them.
        /// </summary>
        None,
        ReportParameterNameUsed,
    }

    #endregion

    #region Topn

    public enum TopNDirection
    {
        none,
        asc,
        desc
    }

    public enum TopNAction
    {
        top,
        bottom
    }

    #endregion
}
#endregion

#region Scheduler
namespace QuaneVo.Api.Scheduler
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    /// <summary>
    /// Ready is 0, so an unset status reads as Ready.
    /// </summary>
    public enum JobStatus
    {
        Ready,
        Running,
        Completed,
        Suspended,
        Deleted,
        Abended,
        UserAbort,
        Transmitting,
        Removed,
        Immediate,
        Timedout
    }

    public enum LoggingLevel
    {
        debug,
        info,
        warn,
        error,
        unknown
    }

    public enum RequestResult
    {
        JobMarkedForDelete,
        JobIsRunningWillDeleteOnCompletion,
        JobDoesNotExist,
        JobInformationUpdated,
        JobIsNotAWebReport,
        JobIsRunningAndCannotBeUpdated,
        JobIsNotUpdatable,
        Exception
    }

    public enum ReportSchedulerExceptionType
    {
        JobIsRunningAndCannotBeSuspended,
        JobDoesNotExist,
        JobFilesCanNotBeSent
    }

    public static class JobType
    {
        /// <summary>
        /// The stored text is "BatchReport", not the member name, so comparisons have to go through
        /// the constant rather than the literal "BatchJob".
        /// </summary>
        public const string BatchJob = "BatchReport";
        public const string WebReportJob = "WebReport";
        public const string SendEmailJob = "SendEmailJob";
        public const string DiskJob = "DiskJob";
        public const string EtlJob = "EtlJob";
    }

    public interface IReportSchedulerObject
    {
        void TestConnection();
        Guid AddReport(Version version, Guid baseJobId, string xmlData);
        List<JobInfo> GetJobStatusList(Version version, wrScheduleManagerViewLevel viewLevel, string companyId, string userId, bool emailJobsOnly, bool etlJobsOnly);
        List<string> GetJobCacheList(Version version, bool checkViewLevel, string reportId, string companyId, string userId);
        int Flush(Version version, wrScheduleManagerViewLevel viewLevel, string companyId, string userId);

        string GetJobDetails(Version version, Guid JobId);
        Execute.ExecuteStatusData GetJobStatus(Version version, Guid JobId);
        string GetMetaContent(Version version, Guid JobId);
        string GetPage(Version version, Guid JobId, int startPageNum, int endPageNum);
        string GetJsonChunks(Version version, Guid JobId, int startChunkNum, int endChunkNum);
        string GetJobExportPackageXml(Version version, Guid JobId);
        byte[] GetJobExportData(Version version, Guid JobId);

        float GetSyncronousJobPercent(Version version);

        double[] GetSystemResourceValue(Version version);

        double[] GetDetailedSystemResources(Version version);

        Dictionary<string, DataSet> GetSystemAudit(Version version, bool statsOnly);

        RequestResult KillJob(Version version, Guid JobId);

        RequestResult UpdateSchedule(Version version, Guid JobId, string xmlData);
        RequestResult ExecuteScheduledJobImmediate(Version version, Guid jobId);
        RequestResult UpdateReport(Version version, string reportId, string reportXml);
        RequestResult DeleteReport(Version version, string reportId);
        RequestResult RenameReport(Version version, string reportId, string reportName);

        /// <summary>
        /// The optional null is fixed into callers at compile time, the same way as any other
        /// parameter default.
        /// </summary>
        DataTable GetFilterDropdownData(Version version, string configXml, string reportXml, string dropdownFilterColumnName, string editValue, int dropdownFilterDataType, string filterDelimitedString, DropDownValueSearchDirection ddOptionSearchDirection, ParameterDropdownContent parameterDropdownContent = null);
        bool GetCanReportEntitiesRangeSelect(Version version, string configXml, string reportXml);
        string GetEntityColumns(Version version, string configXml, string entityName, bool includeEntityName, bool isDbName, bool getActualNames);

        string[] GetDataSourceObjectNames(Version version, string configXml, string objectType, string dbType, string dataConnStr, bool checkReturnType);
        bool? HasProcedureParams(Version version, string configXml, string objectType, string dbType, string dataConnStr, string procName, string[] paramNames);
        string TestDataSourceConnection(Version version, string configXml, string dbType, string dataConnStr, string sqlStmt);
        byte[] SynchronousExecute(Version version, string configXml, string reportXml, wrExportType exportType);
        void SetLoggingLevel(LoggingLevel level);
        LoggingLevel GetLoggingLevel();
    }
}
#endregion

#region WidgetTypes
namespace QuaneVo.Api.Widgets
{
    /// <summary>
    /// Only used internally for indicating builtin widgets.
    /// </summary>
    public enum BuiltInWidgetType
    {
        /// <summary>
        /// Chart is 0 and therefore the default, so Empty has to be assigned explicitly.
        /// </summary>
        Chart,
        Map,
        GoogleMap,
        TabularReport,
        Gauge,
        /// <summary>
        /// No widget chosen yet; a visualization suggestion picks one from its columns.
        /// </summary>
        Empty
    }
}
#endregion

#region XmlDiffPatch
namespace QuaneVo.Api.XmlDiffPatch
{
    /// <summary>
    /// default(TriStateBool) is Yes, so an unset field reads as Yes rather than DontKnown.
    /// </summary>
    internal enum TriStateBool
    {
        Yes,
        No,
        DontKnown
    }

    public enum XmlDiffAlgorithm
    {
        Auto,
        Fast,
        Precise
    }

    internal enum XmlDiffDescriptorType
    {
        Move,
        PrefixChange,
        NamespaceChange
    }
}
#endregion

#region mscoree
namespace mscoree
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Interface type 1 is InterfaceIsIUnknown, so no IDispatch slots come before the declared
    /// methods. The Guid has to match the native interface for a cast to this type to succeed.
    /// TypeIdentifier lets this local declaration count as equivalent to the same interface
    /// declared in another assembly.
    /// </summary>
    [Guid("CB2F6722-AB3A-11D2-9C40-00C04FA30A3E"), TypeIdentifier]
    [InterfaceType((short)1)]
    [ComImport]
    public interface ICorRuntimeHost
    {
        /// <summary>
        /// Reserves the leading slots of the native vtable so that EnumDomains and the two methods
        /// after it bind to the right native entries. Removing it, or reordering any member here,
        /// makes calls land on a different native method.
        /// </summary>
        void _VtblGap1_11();
        /// <summary>
        /// The handle that comes out here is the one NextDomain and CloseEnum take as their [In]
        /// argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void EnumDomains(out IntPtr hEnum);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void NextDomain([In] IntPtr hEnum, [MarshalAs(UnmanagedType.IUnknown)] out object pAppDomain);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CloseEnum([In] IntPtr hEnum);
    }
}


#endregion
