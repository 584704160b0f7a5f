/*
 * ReportObject is the abstract base for report definitions. Subclasses supply identity, output
 * permissions, entities, serialization and the CanEdit, CanExecute and ValidateData hooks. The
 * base builds on those to derive folder paths, the effective export type, access checks, and
 * whether a report can be fetched in ranges. Validate and ValidateEtl share one error list: each
 * clears it, lets subclass code fill it, then passes it to the OnReportFailValidation server
 * event, which may replace the outcome with a thrown WrUserMessage. ReportValidationError pairs an
 * error type with format arguments and renders them as localized HTML. Nearly every member reads
 * PageInfo.SetupData, so PageInfo must be set before they are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Enhanced view of report data
	/// </summary>
	public abstract class ReportObject
	{
		/// <summary>
		/// Shared by Validate, ValidateEtl and the ValidationErrors property; each validation pass
		/// clears it first, so after a pass it holds that pass's errors.
		/// </summary>
		private List<ReportValidationError> validationErrors = new List<ReportValidationError>();
		/// <summary>
		/// One static logger for all instances; the edit and execute checks use it to record folder
		/// denials.
		/// </summary>
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		/// <summary>
		/// Holds the requested export type until ExecExportType resolves it, and the resolved type
		/// afterwards; isExportTypeValidated tells which of the two it currently holds.
		/// </summary>
		private wrExportType execExportType;
		private bool isExportTypeValidated = false;

		/// <summary>
		/// These runtime counters and range bounds are kept out of XML serialization, and the three
		/// ints start at -1.
		/// </summary>
		[XmlIgnore]
		public int DbRowLimitCounter = -1;
		[XmlIgnore]
		public int RangeStart = -1;
        [XmlIgnore]
        public int RangeEnd = -1;
        private bool? isResumable = null;

        // Enable transformation of express view into express at last minute so users can still edit ev
        private bool transformedExpressView = false;

        [XmlIgnore]
        public bool TransformedExpressView
        {
            get
            {
                return transformedExpressView;
            }
            set
            {
                transformedExpressView = value;
            }
        }

        [XmlIgnore]
		public bool ResumeDataPull = false;
		[XmlIgnore]
		public int CurrentLoadedPages;
		[XmlIgnore]
		public bool MetOrExceededDbRowLimit = false;

		/// <summary>
		/// Returns false at once for anything that is not a Report. Otherwise it runs all its
		/// checks instead of stopping at the first failure, adding one reason per failed check to a
		/// buffer. That buffer is logged at Info level when any check fails, so one log entry lists
		/// every blocking reason.
		/// </summary>
		[XmlIgnore]
		public bool IsResumable
		{
			get
			{
                StringBuilder sb = new StringBuilder("Dynamic Range Limiting Disabled:" + Environment.NewLine);
                bool passedChecks = true;

				Report report = this as Report;
                if(report == null)
                {
                    sb.Append("\t- No report or incompatible report for sql range limiting." + Environment.NewLine);
                    passedChecks = false;
                    Logger.Instance("Lanvalin Logger").Info(sb.ToString());
                    return passedChecks;
                }

                // A report with no sorts, or with any formula sort, fails these two checks.
                if(report.Sorts.Count == 0)
                {
                    sb.Append("\t- No report sorts defined." + Environment.NewLine);
                    passedChecks = false;                    
                }

                if (report.Sorts.Any(s => s.IsFormula))
                {
                    sb.Append("\t- All sorts must be non-formula sorts.");
                    passedChecks = false;
                }

                if(!report.Sections.HasDetailSection)
				{
                    sb.Append("\t- The report does not contain a detail section." + Environment.NewLine);
                    passedChecks = false;
                    
                }
				// The loop stops at the first suppressed detail section, because one such section
				// is enough to fail the check.
				foreach(Section s in report.Sections)
				{
					if(s.IsDetail && s.IsSuppressed)
					{
                        sb.Append("\t- Report must contain an unsuppressed detail section.");
                        passedChecks = false;
                        break;
                    }
				}			
				// Crosstabs, interactive sorts and dynamic filters each make the report
				// non-resumable, whatever their count beyond zero.
				if(report.CrossTabs.Count > 0)
				{
                    sb.Append("\t- The report contains a crosstab." + Environment.NewLine);
                    passedChecks = false;
                }

				if(report.InteractiveSorts.Count > 0 || report.DynamicFilters.Count > 0)
				{
                    sb.Append("\t- The report contains interactive sorts or filters.");
                    passedChecks = false;
                }

				// Only the first Top N item is inspected; if that item has UseTopNItem false, the
				// check passes.
				if(report.TopNItems.Count > 0 && report.TopNItems[0].UseTopNItem)
				{
                    sb.Append("\t- Report cannot contain Top N filters");
                    passedChecks = false;
                }

                if (this.Entities.Count == 0)
                {
                    sb.Append("\t - Report does not contain any data objects");
                    passedChecks = false;
                }

                // When data sources are accessed remotely, a ReportScheduler built for this page
                // is asked whether the entities support range selection; otherwise every entity
                // must allow it through CanAllRangeSelect.
                if (!(PageInfo.IsAccessDataSourcesRemotely ? (new ReportScheduler(PageInfo, true)).GetCanReportEntitiesRangeSelect() : Entities.CanAllRangeSelect))
                {
                    sb.Append("\t - One or more data objects in use does not support range selection.");
                    passedChecks = false;
                }

                // Collects distinct DataSourceId values: two entities on sources 3 and 3 pass,
                // while entities on sources 3 and 5 fail.
                HashSet<int> dataSources = new HashSet<int>();                
                foreach (Entity e in Entities)
				{
                    dataSources.Add(e.DataSourceId);
                }

                if (dataSources.Count > 1)
                {
					sb.Append("\t - All data must come from a single source.");
                    passedChecks = false;
				}

                // Fails when a collapsible section holds any row that is currently collapsed; the
                // inner break stops at the first such row.
                foreach (Section s in report.Sections)
                {
                    if(s.IsCollapsible)
                    {
                        foreach(Row r in s.Rows)
                        {
                            if(r.IsCollapsed)
                            {
                                sb.Append("\t- Report cannot contain collapsible groups.");
                                passedChecks = false;
                                break;
                            }
                        }
                        if(!passedChecks)
                        {
                            break;
                        }
                    }
                }

                // Passing reports log nothing, so the buffered text is written only when at least
                // one reason was added.
                if (!passedChecks)
                {
                    Logger.Instance("Lanvalin Logger").Info(sb.ToString());
                }

                return passedChecks;
			}
		}

		/// <summary>The type of parent/child report relationship</summary>
		[XmlIgnore]
		public wrParentReportType ParentReportType { get; set; }
		/// <summary>The report object's parent id, if any</summary>
		[XmlIgnore]
		public string ParentId { get; set; }
		/// <summary>ServerEvents for this report</summary>
		[XmlIgnore]
		public virtual ReportServerEventCollection ServerEvents
		{
			// Each read constructs a new collection for the current PageInfo; subclasses may
			// override this property.
			get
			{
				return new ReportServerEventCollection(this.PageInfo);
			}
		}

		[XmlIgnore]
		public bool IsNew { get; set; }
		[XmlIgnore]
		public string FolderName
		{
			get
			{
				// Name uses backslashes as folder separators. For "Sales\Monthly\Q1" this returns
				// "Sales\Monthly". A name with no backslash returns null, which the access checks
				// below treat as not being in a folder.
				int index = Name.LastIndexOf('\\');
				if(index != -1)
				{
					return Name.Substring(0, Name.LastIndexOf('\\'));
				}
				else
				{
					return null;
				}
			}
		}
		[XmlIgnore]
		public string BaseName
		{
			get
			{
				// Returns the last backslash-separated segment, so "Sales\Monthly\Q1" gives "Q1";
				// a name without a backslash is returned whole.
				string[] ary = Name.Split('\\');
				return ary[ary.Length - 1];
			}
		}
		[XmlIgnore]
		public wrExportType ExecExportType
		{
			get
			{
				// The type is resolved on first read and cached until the setter stores a new
				// value and clears the flag.
				if(!isExportTypeValidated)
				{
					wrExportType type = execExportType;
					// A Default or disallowed request falls back to the setup's default output
					// type. If that is not allowed either, the first format that both the report
					// and the setup allow wins, in the order Html, Excel, Pdf, Rtf, Csv. Example:
					// the report requests Default and the setup default is Pdf, but the report
					// disallows Pdf while both sides allow Html, so the result is Html.
					if(type == wrExportType.Default || !IsExportTypeAllowed(type))
					{
						type = PageInfo.SetupData.General.DefaultOutputType;
					}
					if(!IsExportTypeAllowed(type))
					{
						if(AllowOutputHtml && PageInfo.SetupData.General.AllowHtmlOutput)
						{
							type = wrExportType.Html;
						}
						else if(AllowOutputExcel && PageInfo.SetupData.General.AllowExcelOutput)
						{
							type = wrExportType.Excel;
						}
						else if(AllowOutputPdf && PageInfo.SetupData.General.AllowPdfOutput)
						{
							type = wrExportType.Pdf;
						}
						else if(AllowOutputRtf && PageInfo.SetupData.General.AllowRtfOutput)
						{
							type = wrExportType.Rtf;
						}
						else if(AllowOutputCsv && PageInfo.SetupData.General.AllowCsvOutput)
						{
							type = wrExportType.Csv;
						}
						else
						{
							// Html is the last fallback whatever its permission flags.
							type = wrExportType.Html;
						}
					}
					isExportTypeValidated = true;
					execExportType = type;
				}
				return execExportType;
			}
			set
			{
				// Storing a value clears the cached resolution, so the next read checks the new
				// value against the current permissions.
				execExportType = value;
				isExportTypeValidated = false;
			}
		}
		#region Id
		[XmlIgnore]
		public abstract string Id
		{
			get;
			set;
		}
		#endregion
		#region ReportGuid
		/// <summary>
		/// Report Guid
		/// </summary>
		[XmlIgnore]
		public abstract Guid ReportId
		{
			get;
			set;
		}
		#endregion
		#region Name
		/// <summary>
		/// Report Name
		/// </summary>
		[XmlIgnore]
		public abstract string Name
		{
			get;
			set;
		}
		#endregion

        #region ReportType
        /// <summary>
        /// Report Type
        /// </summary>
        [XmlIgnore]
        public abstract wrReportType ReportType
        {
            get;
            set;
        }
        #endregion

        #region ExportType
        [XmlIgnore]
		public abstract wrExportType ExportType
		{
			get;
			set;
		}
		#endregion
		#region ReportTreeShortcut
		/// <summary>
		/// Report ReportTreeShortcut
		/// </summary>
		[XmlIgnore]
		public abstract Report.TreeShortcut ReportTreeShortcut
		{
			get;
			set;
		}
		#endregion
		#region Description
		/// <summary>
		/// Report Description
		/// </summary>
		[XmlIgnore]
		public abstract string Description
		{
			get;
			set;
		}
		#endregion
		#region FilterDescription
		/// <summary>
		/// Report FilterDescription
		/// </summary>
		[XmlIgnore]
		public abstract string FilterDescription
		{
			get;
			set;
		}
		#endregion
		#region AllowOutputHtml
		/// <summary>
		/// Report AllowOutputHtml
		/// </summary>
		[XmlIgnore]
		public abstract bool AllowOutputHtml
		{
			get;
			set;
		}
		#endregion
		#region AllowOutputPdf
		/// <summary>
		/// Report AllowOutputPdf
		/// </summary>
		[XmlIgnore]
		public abstract bool AllowOutputPdf
		{
			get;
			set;
		}
		#endregion
		#region AllowOutputCsv
		/// <summary>
		/// Report AllowOutputCsv
		/// </summary>
		[XmlIgnore]
		public abstract bool AllowOutputCsv
		{
			get;
			set;
		}
		#endregion
		#region AllowOutputExcel
		/// <summary>
		/// Report AllowOutputExcel
		/// </summary>
		[XmlIgnore]
		public abstract bool AllowOutputExcel
		{
			get;
			set;
		}
		#endregion
		#region AllowOutputRtf
		/// <summary>
		/// Report AllowOutputRtf
		/// </summary>
		[XmlIgnore]
		public abstract bool AllowOutputRtf
		{
			get;
			set;
		}
		#endregion
		#region Entities
		/// <summary>
		/// Report DataObjectsEntities
		/// </summary>
		[XmlIgnore]
		public abstract ReportEntityCollection Entities
		{
			get;
			set;
		}
		#endregion

        #region PageInfo
        /// <summary>
        /// Page and session context that nearly every check and lookup in this class reads.
        /// </summary>
        protected PageInfo PageInfo { get; set; }
		#endregion

		public abstract string GetXml();
		public abstract string GetOuterXml();

		/// <summary>
		/// Returns all widget types in the report.
		/// </summary>
		/// <returns>All widget types in the report.</returns>
		public abstract HashSet<Type> ContainsWidgetTypes();

		/// <summary>
		/// Will serialize data into XML.
		/// </summary>
		/// <param name="serializeForApi">Whether or not to serialize parameters or return empty list.</param>
		/// <param name="embedExternals">Whether or not to embed external images.</param>
		/// <returns></returns>
        public abstract string SerializeData(bool serializeForApi, bool embedExternals = false);

		protected abstract bool CanEdit();
		protected abstract bool CanExecute();
		/// <summary>
		/// Subclass hook that records problems into ValidationErrors. Validate judges the result
		/// only by the list's count afterwards, and passes removeAllStaleData through unchanged.
		/// </summary>
		protected abstract void ValidateData(bool removeAllStaleData);

		public virtual void ResetForCopy() { }

		public void Validate(bool removeAllStaleData = false)
		{
			// Clearing first stops errors from an earlier pass from reaching the server event
			// again.
			validationErrors.Clear();

			ValidateData(removeAllStaleData);

			// On failure the OnReportFailValidation server event receives the error list: a Report
			// uses its own events, and other objects use the setup-wide events. A non-null string
			// result is thrown as a WrUserMessage. A null result returns normally and leaves the
			// errors in ValidationErrors for the caller.
			if (validationErrors.Count > 0)
			{
				if (this is Report)
				{
					string transformedUserMessage = ((Report)this).ServerEvents.Execute(ServerEventType.OnReportFailValidation, null, this.ValidationErrors) as string;
					if (transformedUserMessage != null)
					{
						WrUserMessage transformedUserMessageEx = new WrUserMessage(transformedUserMessage, WrUserMessageType.IdOrText, (PageInfo)null);
						throw transformedUserMessageEx;
					}
				}
				else
				{
					string transformedUserMessage = PageInfo.SetupData.ServerEvents.Execute(ServerEventType.OnReportFailValidation, null, this.ValidationErrors) as string;
					if (transformedUserMessage != null)
					{
						WrUserMessage transformedUserMessageEx = new WrUserMessage(transformedUserMessage, WrUserMessageType.IdOrText, (PageInfo)null);
						throw transformedUserMessageEx;
					}
				}
			}
		}

		public void ValidateEtl(bool throwOnError = false, string appendLanguageId = null, bool isQuestion = false, bool errorOnPossibleDataTypeMismatch = true)
		{
			validationErrors.Clear();

			// The two preconditions are chained with else-if, so at most one of them is recorded.
			// Either one ends validation at once by throwing the first error's text, before data
			// checks run or the server event is consulted.
			if (PageInfo.SetupData.ReportDesignerMode != wrReportDesignerMode.Etl)
			{
				validationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlReportDesignerModeNotEtl));
			}
			else if (this.ReportType != wrReportType.Advanced || !(this is Report))
			{
				validationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlReportTypeNotAdvanced));
			}
			if(validationErrors.Count > 0)
			{
				throw new WrUserMessage(validationErrors[0].GetErrorHtml(this.PageInfo, null), WrUserMessageType.Text, (PageInfo)null);
			}

			// Data
			((Report)this).ValidateEtlData();

			// Check if we are throwing an error on data type mismatch
			if (!errorOnPossibleDataTypeMismatch)
			{
				// Remove the data type error
				validationErrors.RemoveAll(reportValidationError => reportValidationError.ReportErrorType == ReportValidationErrorType.EtlPossibleDataTypeError);
			}

			// Errors left after data validation go to the server event first, which may throw its
			// own message. Otherwise throwOnError decides whether the first error is thrown, with
			// the optional appendLanguageId text and the isQuestion flag on the message. Without
			// it, the errors stay in ValidationErrors.
			if (validationErrors.Count > 0)
			{

				string transformedUserMessage = ((Report)this).ServerEvents.Execute(ServerEventType.OnReportFailValidation, null, this.ValidationErrors) as string;
				if (transformedUserMessage != null)
				{
					WrUserMessage transformedUserMessageEx = new WrUserMessage(transformedUserMessage, WrUserMessageType.IdOrText, (PageInfo)null);
					throw transformedUserMessageEx;
				}
				if (throwOnError)
				{
					WrUserMessage wrUserMessage = new WrUserMessage(validationErrors[0].GetErrorHtml(this.PageInfo, appendLanguageId), WrUserMessageType.Text, (PageInfo)null);
					wrUserMessage.IsQuestion = isQuestion;
					throw wrUserMessage;
				}
			}
		}

		/// <summary>
		/// Gets the suggested ETL data type
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="cellText"></param>
		/// <returns></returns>
		public static string GetSuggestedETLDataType(PageInfo pageInfo, string cellText)
		{
			// Params
			Predicate<string> match = delegate (string s) { return s.IndexOf("Other", StringComparison.OrdinalIgnoreCase) >= 0; };
			// Keys are the ETL data type names this method returns; each value carries the
			// metadata default strings matched against.
			Dictionary<string, EtlDataType> metadataDefaults = pageInfo.SetupData.GetEtlTargetDbConnect().EtlDataTypes;

			// Default if not found
			string defaultDataType = null;
			// The fallback is the first entry, in dictionary enumeration order, with any metadata
			// default containing "Other" (ignoring case); it stays null when no entry has one.
			foreach (KeyValuePair<string, EtlDataType> metadataDefault in metadataDefaults)
			{
				if (metadataDefault.Value.MetadataDefaults.FindAll(match).Count > 0)
				{
					defaultDataType = metadataDefault.Key;
					break;
				}
			}

			// Suggest
			string suggestedDataType = null;

			// Check each one to see which one fits. The first one that fits is used
			if (!string.IsNullOrEmpty(cellText))
			{
				// Stays empty until a formula or column lookup fills it; null or empty cellText
				// skips the matching and goes straight to the fallback.
				string dataTypeString = "";

				// Is this an expression
				if (cellText.StartsWith("="))
				{
					// Create the CellFormula
					CellFormula cf = CellFormula.CreateFormula(pageInfo, cellText, CellVariableCollectionFilter.All);

					// Get the data type
					FormulaDataTypeParser fdtp = new FormulaDataTypeParser();
					// The parser's return type is mapped to an EntityColumn type code before
					// lookup: 4 is looked up as 6, 12 as 0 and 13 as 13. Any other value passes
					// through unchanged.
					int returnType = FormulaDataTypeParser.GetExpectedReturnType(pageInfo, cf);

					if (returnType == 4)
					{
						dataTypeString = EntityColumn.GetDataType(6);
					}
					else if (returnType == 12)
					{
						dataTypeString = EntityColumn.GetDataType(0);
					}
					else if (returnType == 13)
					{
						dataTypeString = EntityColumn.GetDataType(13);
					}
					else
					{
						dataTypeString = EntityColumn.GetDataType(returnType);
					}
				}
				else
				{
					//Need to pick up datatype from EntityColumn
					string columnName = cellText.Substring(cellText.IndexOf(".") + 1);
					// Non-formula text is read as entity.column: the part before the first dot
					// names the setup entity and the rest names the column, so "Orders.Total"
					// looks up column "Total" of entity "Orders".
					EntityColumn entityColumn = pageInfo.SetupData.Entities.GetEntity(
						cellText.Substring(0, cellText.IndexOf(".")), false, true).
						GetColumn(columnName);
					dataTypeString = entityColumn.DataTypeString;
				}

				// Loop through the metadata defaults
				foreach (KeyValuePair<string, EtlDataType> metadataDefault in metadataDefaults)
				{
					// The match is a case-insensitive substring test, so a data type string
					// matches any metadata default that contains it; the first entry in
					// enumeration order with such a default is suggested.
					Predicate<string> dataTypeMatch = delegate (string s) { return s.IndexOf(dataTypeString, StringComparison.OrdinalIgnoreCase) >= 0; };
					if (metadataDefault.Value.MetadataDefaults.FindAll(dataTypeMatch).Count > 0)
					{
						suggestedDataType = metadataDefault.Key;
						break;
					}
				}
			}

			// Return default if null or empty
			if (string.IsNullOrEmpty(suggestedDataType))
			{
				// Returns the "Other" fallback when no entry matched or cellText was empty, and
				// that fallback may itself be null.
				return defaultDataType;
			}
			else
			{
				return suggestedDataType;
			}
		}

       [XmlIgnore]
       public List<ReportValidationError> ValidationErrors
		{
			get { return validationErrors; }
		}

		protected ReportObject() { }

		/// <summary>
		/// Html, Excel, Pdf, Csv and Rtf need both the report's own flag and the setup's flag.
		/// Print follows the Pdf flags. Empty, Json and Etl are always allowed, while Default
		/// matches no clause, which is why ExecExportType replaces it.
		/// </summary>
		public bool IsExportTypeAllowed(wrExportType exportType)
		{
		   return (exportType == wrExportType.Html && AllowOutputHtml && PageInfo.SetupData.General.AllowHtmlOutput) || (exportType == wrExportType.Excel && AllowOutputExcel && PageInfo.SetupData.General.AllowExcelOutput)
				|| (exportType == wrExportType.Pdf && AllowOutputPdf && PageInfo.SetupData.General.AllowPdfOutput) || (exportType == wrExportType.Print && AllowOutputPdf && PageInfo.SetupData.General.AllowPdfOutput)
				|| (exportType == wrExportType.Csv && AllowOutputCsv && PageInfo.SetupData.General.AllowCsvOutput) || (exportType == wrExportType.Rtf && AllowOutputRtf && PageInfo.SetupData.General.AllowRtfOutput) || exportType == wrExportType.Empty
					|| exportType == wrExportType.Json || exportType == wrExportType.Etl;
		}

		[XmlIgnore]
		public bool IsEditAllowed
		{
			get
			{
                // A report inside a folder that the active role cannot view is denied first, and
                // the denial is logged; a report with no folder skips this check.
                if(FolderName != null && !PageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(FolderName).CanView)
                {
                    logger.WarnFormat("Access denied to edit report [{0}] due to folder [{1}] restriction", Name, FolderName);
                    return false;
                }
                // Editing also needs the setup to show the report's type when that type is
                // Advanced, Express, Dashboard, Chained or ExpressView. Only after that is the
                // subclass's CanEdit consulted.
                if((this.ReportType == wrReportType.Advanced && !PageInfo.SetupData.General.IsShowAdvancedReports) || (this.ReportType == wrReportType.Express && !PageInfo.SetupData.General.IsShowExpressReports)
					|| (this.ReportType == wrReportType.Dashboard && !PageInfo.SetupData.General.IsShowDashboardReports) ||
					this.ReportType == wrReportType.Chained && !PageInfo.SetupData.General.IsShowChainedReports || 
					this.ReportType == wrReportType.ExpressView && !PageInfo.SetupData.General.IsShowExpressViews)
				{
					return false;
				}
				return CanEdit();
			}
		}

		[XmlIgnore]
		public bool IsExecuteAllowed
		{
			get
			{
                // Execution uses the same folder view check, but not the report-type visibility
                // flags, before deferring to CanExecute.
                if (FolderName != null && !PageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(FolderName).CanView)
                {
                    logger.WarnFormat("Access denied to execute report [{0}] due to folder [{1}] restriction", Name, FolderName);
                    return false;
                }

                return CanExecute();
			}
		}

		[XmlIgnore]
		public bool IsReadOnly
		{
			get
			{
                // A report outside any folder is never read-only here. Inside a folder, the role's
                // ReadOnly attribute decides when set, and otherwise the report-management layer
                // decides for that folder.
                if (FolderName != null)
                {
                    if (PageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(FolderName).ReadOnly)
                    {
                        return true;
                    }
                    else
                    {
                        return ReportMgmt.ReportMgmtBase.GetObject(PageInfo, null).IsReadOnly(FolderName);
                    }
                }
                else
                {
                    return false;
                }
			}
		}
	}
	#region ReportValidationError

	/// <summary>
	/// Used to store validation errors
	/// </summary>
	public class ReportValidationError
	{
		//Variables
		public ReportValidationErrorType ReportErrorType;
		/// <summary>
		/// Format arguments for the localized message; the params constructor stores an empty
		/// array, not null, when no extra arguments are passed.
		/// </summary>
		public string[] Data;

		public ReportValidationError(ReportValidationErrorType reportErrorType, params string[] data)
		{
			this.ReportErrorType = reportErrorType;
			this.Data = data;
		}

        public string GetErrorHtml(PageInfo pageInfo, string appendLanguageId = null)
        {
            string key = null;
            // Maps each known error type to a language-dictionary key; an unmapped type returns a
            // plain, non-localized message naming the type instead of throwing.
            switch (ReportErrorType)
            {
                case ReportValidationErrorType.SortFormulaSyntaxError:
                    key = "ReportErrorsSortFormulaSynaxError";
                    break;
                case ReportValidationErrorType.FilterFormulaSyntaxError:
                    key = "ReportErrorsFilterFormulaSynaxError";
                    break;
                case ReportValidationErrorType.CellDataFieldNotFound:
                    key = "ReportErrorsCellError";
                    break;
                case ReportValidationErrorType.ChartDataFieldNotFound:
                    key = "ReportErrorsWidgetError1";
                    break;
                case ReportValidationErrorType.ChartCellIdNotFound:
                    key = "ReportErrorsWidgetError2";
                    break;
                case ReportValidationErrorType.CrossTabIdNotFound:
					key = "ReportErrorsCrossTabError1";
					break;
				case ReportValidationErrorType.CrossTabCellIdNotFound:
                    key = "ReportErrorsCrossTabError2";
                    break;
                case ReportValidationErrorType.DataObjectNotFound:
                    key = "ReportErrorsCategoryError";
                    break;
                case ReportValidationErrorType.FilterDataFieldNotFound:
                    key = "ReportErrorsFilterError";
                    break;
                case ReportValidationErrorType.JoinDataFieldNotFound:
                    key = "ReportErrorsJoinError1";
                    break;
                case ReportValidationErrorType.JoinDataObjectNotFound:
                    key = "ReportErrorsJoinError2";
                    break;
                case ReportValidationErrorType.JoinNotFound:
                    key = "ReportErrorsJoinError3";
                    break;
                case ReportValidationErrorType.MinMaxFilterDataFieldNotFound:
                    key = "ReportErrorsMinMaxFilterError";
                    break;
                case ReportValidationErrorType.RowGroupNameNotFound:
                    key = "ReportErrorsGroupError";
                    break;
                case ReportValidationErrorType.RowGroupFormulaNameNotFound:
                    key = "ReportErrorsGroupFormulaError";
                    break;
                case ReportValidationErrorType.SortDataFieldNotFound:
                    key = "ReportErrorsSortError";
                    break;
                case ReportValidationErrorType.LinkedDataFieldNotFound:
                    key = "ReportErrorsLinkedFieldError";
                    break;
                case ReportValidationErrorType.ColumnSortByFieldNotFound:
                    key = "ReportErrorsColumnSortByError";
                    break;
                case ReportValidationErrorType.ColumnSortByFormulaSyntaxError:
                    key = "ReportErrorsColumnSortByFormulaSyntaxError";
                    break;
                case ReportValidationErrorType.ChildReportNotFound:
                    key = "ReportErrorsChildReportNotFoundError";
                    break;
                case ReportValidationErrorType.ExpressViewColumnMissingField:
                    key = "ReportErrorsExpressViewColumnMissingField";
                    break;
                case ReportValidationErrorType.ExpressViewGroupMissingField:
                    key = "ReportErrorsExpressViewGroupMissingField";
                    break;
                case ReportValidationErrorType.ExpressViewFilterMissingField:
                    key = "ReportErrorsExpressViewFilterMissingField";
                    break;
                case ReportValidationErrorType.ExpressViewChartMissingField:
                    key = "ReportErrorsExpressViewChartMissingField";
                    break;
                case ReportValidationErrorType.EtlReportDesignerModeNotEtl:
                    key = "ReportErrorsEtlReportDesignerMode";
                    break;
                case ReportValidationErrorType.EtlReportTypeNotAdvanced:
                    key = "ReportErrorsEtlReportType";
                    break;
                case ReportValidationErrorType.EtlDataTypeNotSet:
                    key = "ReportErrorsEtlDataTypeNotSet";
                    break;
                case ReportValidationErrorType.EtlDataTypeNotFound:
                    key = "ReportErrorsEtlDataTypeNotFound";
                    break;
                case ReportValidationErrorType.EtlReportFormatInvalid:
                    key = "ReportErrorsEtlReportFormat";
                    break;
                case ReportValidationErrorType.EtlCellBlank:
                    key = "ReportErrorsEtlBlankCell";
                    break;
                case ReportValidationErrorType.EtlHeaderCellValueDuplicate:
                    key = "ReportErrorsEtlDuplicateHeaderCell";
                    break;
                case ReportValidationErrorType.EtlPossibleDataTypeError:
                    key = "ReportErrorsEtlPossibleDataTypeError";
                    break;
                case ReportValidationErrorType.EtlCellSpan:
                    key = "ReportErrorsEtlCellSpan";
                    break;
                case ReportValidationErrorType.ReportParameterNameUsed:
                    key = "ReportErrorsParameterError";
                    break;
                default:
                    return string.Format("ReportErrorType [{0}] not found.", ReportErrorType.ToString());
            }

            // The language dictionary is loaded on first use and then reused through pageInfo.
            if (pageInfo.LanguageDict == null)
                pageInfo.LoadLanguageDict();

            var html = pageInfo.LanguageDict.GetInfo(key).Html;

            // Data fills the {0}, {1} and later placeholders of the dictionary HTML in order; with
            // Data {"Orders.Total"}, a "{0}" placeholder becomes "Orders.Total".
            if (this.Data != null)
                html = string.Format(html, Data);

            // An optional second dictionary entry is appended after a double line break.
            if (appendLanguageId != null)
            {
                // Appending key including a break ("<br><br>")
                html = html + "<br><br>" + pageInfo.LanguageDict.GetInfo(appendLanguageId).Html;
            }

            return html;
        }
	}
	#endregion
}
