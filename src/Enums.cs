using System;

namespace QuaneVo.Api
{
	public enum wrApiAction
	{
		Default,
		Home,
		ExecuteReport,
		EditReport,
		NewAdvancedReport,
		NewCrossTabReport,
		NewExpressReport,
		NewDashboardReport,
		NewExpressView,
		ScheduleReport,
		ScheduledReportsManager,
		NewEtlDesign,
		EditEtlDesign
	}

	public enum wrReportDesignerMode
	{
		Normal,
		Etl,
	}

	public enum wrReportFilterSearchMode
	{
		StartsWith,
		Contains,
		Equals
	}

	/// <summary>
	/// Controls fine-tune rendering of the tree in the express field panel. All - enabled for all users, AnyPath - 
	/// enabled for adhoc builders and those with at least one path to a field, Direct - enabled for adhoc builders
	/// and those with at least one entity associated with current settings.
	/// </summary>
	public enum DataFieldsDisplay
	{
		All,
		AnyPath,
		Direct
	}

	public enum wrSortDirection
	{
		/// <summary>
		/// Sort order increasing
		/// </summary>
		Ascending,
		/// <summary>
		/// Sort order decreasing
		/// </summary>
		Descending
	}

	public enum wrParentReportType
	{
		None,
		Dashboard,
		Chained
	}

	public enum wrFilterAndOrWithNext
	{
		And,
		Or
	}

	public enum wrFilterExecutionWindow
	{
		Standard,
		Simple,
		SimpleWithOperator,
		Custom,
		Default,
		NoValue
	}

	public enum wrFilterOperator
	{
		EqualTo,
		NotEqualTo,
		LessThan,
		LessThanOrEqualTo,
		GreaterThan,
		GreaterThanOrEqualTo,
		StartsWith,
		NotStartsWith,
		EndsWith,
		NotEndsWith,
		Contains,
		NotContains,
		Between,
		NotBetween,
		OneOf,
		NotOneOf,
		NotEmpty
	}

	/// <summary>
	/// Explicit values 1 to 3 rise with scope from User to All; keep them as they are wherever the
	/// numbers are stored.
	/// </summary>
	public enum wrScheduleManagerViewLevel { User = 1, Company = 2, All = 3 }

	public enum wrTrueFalseDefault { True, False, Default }

	public enum wrTutorialAvailability { Enabled, EnabledOff, Disabled };

	public enum wrExecuteReturnValue { Success, ReportLoadErrors, NothingQualified, ExceptionThrown, Canceled };

	public enum wrFilterType
	{
		SingleChoice,
		MultiChoice,
		RangeSlider,
		SingleSlider,
		Docked
	}

	/// <summary>
	/// dock bar
	/// </summary>
	public enum wrDockLocation { Left, Right };

	public enum wrGroupFilterOperator { Minimum, Maximum };

	public enum wrExpressViewJoinAlgorithm { Legacy, Standard }

	public enum wrSchemaAccessType { Default, Datasource, Metadata };

	/// <summary>
	/// Default, Print and Empty sit among the file formats, so not every member stands for an
	/// actual output format.
	/// </summary>
	public enum wrExportType { Html, Excel, Pdf, Rtf, Csv, Word, Default, Print, Empty, Json, Etl, HtmlLocal, None }

	/// <summary>
    /// Excel export options
    /// </summary>
    public enum wrExcelExportTarget { v2003, v2007, v2010, v2013, v2016 }

	public enum DefaultBoolean
	{
		Default,
		True,
		False
	}

	/// <summary>
	/// Explicit values 1 to 3 rise with scope from User to Global.
	/// </summary>
	public enum wrCacheVisibility { User = 1, Company = 2, Global = 3 }

	/// <summary>
	/// None is 0, so an unset field means no temp cloud service. GetCloudServiceType maps the text
	/// "type" parameter onto these members.
	/// </summary>
	public enum wrCloudServiceType { None, WebService, Assembly, Azure, S3, Session }

	public enum wrReportType
	{
		Advanced,
		[Obsolete("wrReportType.Standard is deprecated; please use the equivalent wrReportType.Advanced")]
		Standard = Advanced,
		/// <summary>
		/// Express comes directly after Advanced in value, because Standard adds no new number.
		/// </summary>
		Express,
		Dashboard,
		Chained,
		Visualization,
		ExpressView,
	}

	public enum wrHorizontalAlign
	{
		Left,
		Center,
		Right,
		Justify
	}

	public enum wrVerticalAlign
	{
		Top,
		Middle,
		Bottom
	}

	public enum wrUiManagedShowType
	{
		Auto,
		Always,
		Never,
		Default
	}

	public enum wrDataFieldsSearchMode
	{
		Disabled,
		OnSubmit,
		AsYouType
	}

	public enum wrDateTimeTreatedAs { Date, Time, DateTime }

	/// <summary>
	/// Specifies how user preferences (wrUserPreferences) will be stored. ExternalInterface 
	/// will result in a SetPreference call being made (asynchronously) for each change in the preferences.
	/// </summary>
	public enum wrUserPreferenceStorage { Cookie, ExternalInterface, ServerEvent, None }

	public enum wrSchedulerJobType { Report, Batch, Cache, ETL, Alert };

	public enum wrLinkedReportDisplay
	{
		Cursor,			// default
		ScreenCenter,
		NewTab
	}

	public enum DataType
	{
		String = Common.Constants.DataType.Character,
		Date = Common.Constants.DataType.Date,
		DateTime = Common.Constants.DataType.DateTime,
		Time = Common.Constants.DataType.Time,
		Integer = Common.Constants.DataType.Integer,
		Decimal = Common.Constants.DataType.Decimal,
		Float = Common.Constants.DataType.Float,
		Bit = Common.Constants.DataType.Bit,
		Guid = Common.Constants.DataType.Guid,
		Image = Common.Constants.DataType.Image,
		Currency = Common.Constants.DataType.Currency,
		Boolean = Common.Constants.DataType.Boolean,
		Numeric = Common.Constants.DataType.Numeric,
		AmbiguousFormula = Common.Constants.DataType.AmbiguousFormula
	}

	/// <summary>
	/// Direction to search for dropdown value list in the filter dropdown list in QuaneVo
	/// </summary>
	public enum DropDownValueSearchDirection
	{
		Before,
		After
	}

	public enum ObjectAffinity
	{
		Global,
		Report,
		Hide
	}

	public enum TextFormatType
	{
		General,
		Number,
		Date,
		Text
	}
}
