/*
 * Runs one report and produces its output file. The constructors prepare the report's execution
 * parameters, filters, sorts and export type. Process wraps the run with server events, audit
 * rows, logging and optional debug log capture, and calls CreateDownloadFile. CreateDownloadFile
 * pulls data through GetExecutionData, GetIntermediateData and GetExecuteDataTable, may reshape it
 * through the TopN group tree, then hands it to the exporter for the export type and finishes the
 * ExportPackage. GetExecuteDataTable writes executeFilters, executeSorts and savedCellInfo, and
 * later steps read them, so a TopN pass needs an earlier standard pass. The helpers at the end run
 * synchronously and read the result back as HTML, JSON, CSV, widget parcels or raw bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using System.Linq;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Charts;
using System.Text.RegularExpressions;
using System.Web;

namespace QuaneVo.Api.Execute
{
	public class ExecuteReport : ActiveLocalExecution
	{
		/// <summary>
		/// The same logger name is given to the LogCapture in Process, so debug captures collect
		/// this logger's output.
		/// </summary>
		private static readonly Logger logger = QuaneVo.Api.Common.Log.GetLogger("Lanvalin Logger");
		/// <summary>
		/// Snapshot written into Custom by SaveCustomData; Process later fills
		/// ExecutionWidgetDataParcel on a successful visualization run by casting Custom to this
		/// type.
		/// </summary>
		public class ReportCustomData : ExecuteCustomData
		{
			public string ExecFilters { get; set; }
			public string ExecParameters { get; set; }
			public bool SimulatePdf { get; set; }
			public string IncludeSetupInfo { get; set; }
			public bool ClearDynamicFiltersOnReExecute { get; set; }
			/// <summary>
			/// Holds one entry per ExecSorts item, in collection order.
			/// </summary>
			public List<bool> OriginalSortAscending { get; set; }
			public object ExecutionWidgetDataParcel { get; set; }
		}
		/// <summary>
		/// Set by each GroupTreeExport call; GetExecuteReportGroupTreeJson reads it right after
		/// that call.
		/// </summary>
		public GroupTreeExporter groupTreeExporter;
		public bool IsSqlGenerationExecution;
		public bool IsShowSQL = false;
		/// <summary>
		/// executeFilters and executeSorts stay null until GetExecuteDataTable takes its
		/// existing-data branch, and that branch rebuilds both on every pass; CreateDownloadFile
		/// checks executeFilters for null before writing the no-data meta file.
		/// </summary>
		protected ExecuteFilters executeFilters;
		protected ExecuteSorts executeSorts;
		/// <summary>
		/// Maps cell Id to cell type. A standard (non-TopN) pass fills it and a TopN pass restores
		/// types from it, so it must be filled before any TopN pass.
		/// </summary>
		private Dictionary<int, CellType> savedCellInfo;
		/// <summary>
		/// Passed to JsonExporter; GetExecuteJson clears it before running.
		/// </summary>
		private bool useJsonPaging = true;
		#region Constructors

		/// <summary>
		/// sortChanged reaches CreateExecSorts; the other constructors leave it false.
		/// </summary>
		public ExecuteReport(PageInfo pageInfo, Guid guid, Report report, wrExportType exportType, bool createExecFilters = true, bool sortChanged = false)
			: base(pageInfo, guid, report, exportType)
		{
			Initialize(exportType, createExecFilters, sortChanged);
		}

		public ExecuteReport(PageInfo pageInfo, Report report, wrExportType exportType, bool createExecFilters = true)
			: base(pageInfo, Guid.NewGuid(), report, exportType)
		{
			Initialize(exportType, createExecFilters);
		}

		/// <summary>
		/// Rejects a report with no cells by throwing a user message. It then builds the exec
		/// parameters, optionally the exec filters, and the exec sorts, and records the export type
		/// on the report.
		/// </summary>
		private void Initialize(wrExportType exportType, bool createExecFiltes = true, bool sortChanged = false)
		{
			if (Report.Cells.Count == 0)
				throw WrUserMessage.GetMessage("ExecuteReportEmptyMsg", WrUserMessageType.Id);

			Report.CreateExecParameters();
			if (createExecFiltes)
				Report.CreateExecFilters(true);
			Report.CreateExecSorts(sortChanged);

			Report.ExecExportType = exportType;
		}

		/// <summary>
		/// Chains to the three-argument constructor so the exec collections exist before they are
		/// overridden from string forms. Null parameters or a null group string change nothing.
		/// </summary>
		public ExecuteReport(PageInfo pageInfo, Report report, wrExportType exportType, ParameterCollection parameters, string filterStr, string groupStr)
			: this(pageInfo, report, exportType)
		{
			SetExecParameters(parameters);
			SetExecFilters(filterStr);
			SetExecGroupFilters(groupStr);
		}

		/// <summary>
		/// The JS API filters are appended after SetExecFilters has run ExecuteValidate, so this
		/// constructor does not validate them. Only non-prompt ones are added.
		/// </summary>
		public ExecuteReport(PageInfo pageInfo, Report report, wrExportType exportType, ParameterCollection parameters, ReportFilterCollection filters, ReportFilterCollection newJsApiFilters = null)
			: this(pageInfo, report, exportType)
		{
			SetExecParameters(parameters);
			SetExecFilters(filters);
			if(newJsApiFilters != null)
				foreach (Filter f in newJsApiFilters)
					if (!f.Prompt)
						Report.ExecFilters.Add(f);
		}
		
		#endregion

		public Report Report
		{
			// Uses an "as" cast, so this is null when ReportObject is not a Report.
			get { return ReportObject as Report; }
		}

		public bool ClearDynamicFiltersOnReExecute { get; set; }

		private void SetExecParameters(ParameterCollection parameters)
		{
			if (parameters == null) return;
			Report.ExecParameters.SetFromCollection(parameters, true);
		}

		private void SetExecFilters(ReportFilterCollection filters)
		{
			if (filters == null) return;
			Report.ExecFilters.SetFromCollection(filters);
			Report.ExecFilters.ExecuteValidate();
		}

		/// <summary>
		/// Merges a user filter string into the exec filters. When every exec filter is promptable,
		/// the parsed set simply replaces them; a null or blank string gives an empty set.
		/// Otherwise each promptable filter is matched to the user filter whose ExecuteIdx equals
		/// its position, and is either swapped for it or dropped. Non-promptable filters stay where
		/// they are. User filters still carrying ExecuteIdx -1 are appended at the end.
		/// </summary>
		private void SetExecFilters(string filterStr)
		{ 
			ReportFilterCollection filterset = new ReportFilterCollection(pageInfo);
			if (!String.IsNullOrWhiteSpace(filterStr))
				filterset.SetFilters(filterStr, true);

			if (Report.ExecFilters.AllPromptable)
			{
				//Set execfilters the input filterset (if it's empty, clear all to the default stored values)
				Report.ExecFilters = filterset;
				Report.ExecFilters.ExecuteValidate();
				return;
			}

			// Counted before the loop changes the collection, so it reflects the original
			// promptable filters.
			int originalPromptableCount = Report.ExecFilters.FindAll(c => c.Prompt == true).Count();
			// First loop: update old filter instances to fit user changes (if any),
			// this REMOVES filter instances from the ExecFilters Collection.
			for (int i = Report.ExecFilters.Count - 1; i >= 0; i--)
			{
				Filter leftFilter = Report.ExecFilters[i];
				//Only loop through old promptable filters
				if (leftFilter.Prompt)
				{
					bool foundUserMatch = false;

					// Identify which user filter correlates to the current old filter
					for (int j = 0; j < filterset.Count; j++)
					{
						//If the old filter appears in the new user filters list, use the new filter values
						if (filterset[j].ExecuteIdx == i)
						{
							foundUserMatch = true;

							Report.ExecFilters.RemoveAt(i);
							Report.ExecFilters.Insert(i, filterset[j]);

							//Account for inside parentheses identification
							// - Disappearing parens have been handled in old filter instance reloop
							filterset[j].GroupStartCnt += leftFilter.GroupStartCnt;

							//Once we find and replace a user filter to an old filter,
							// automatically add the rest of the (..) contents
							int k = 1;
							// Pulls in the user filters that continue the matched filter's group.
							// The loop goes on while the last one taken has GroupWithNext set and
							// the next user filter is unassigned (ExecuteIdx -1). Each one taken
							// is tagged with i so the second loop skips it. Example: j=2, with
							// user filters 2 and 3 having GroupWithNext and 3 and 4 unassigned,
							// gives inserts at i+1 and i+2 and ends with k=3.
							while (filterset[j + k - 1].GroupWithNext && /* Always check user filter set bounds */ j + k < filterset.Count && filterset[j + k].ExecuteIdx == -1)
							{
								Report.ExecFilters.Insert(i + k, filterset[j + k]);
								filterset[j + k].ExecuteIdx = i;
								k++;
							}

							// When the replaced filter was the last originally promptable one and
							// Report.Filters has filters after it, the last filter of the inserted
							// chain takes over the old filter's GroupWithNext, AndFlag and
							// closing-paren count. This keeps the joint to the following filters.
							if (filterset[j].ExecuteIdx == originalPromptableCount - 1
								&& filterset[j].ExecuteIdx < Report.Filters.Count - 1)
							{
								filterset[j + k - 1].GroupWithNext = leftFilter.GroupWithNext;
								filterset[j + k - 1].AndFlag = leftFilter.AndFlag;
								filterset[j + k - 1].GroupEndCnt += leftFilter.GroupEndCnt;
							}

							//Always exit loop once the user matching filter is found
							break;
						}
					}
					if (!foundUserMatch)
					{
						//Account for disappearing parentheses
						int groupBalance = leftFilter.GroupStartCnt - leftFilter.GroupEndCnt;

						if (i > 0)
						{
							Filter prevFilter = Report.ExecFilters[i - 1];
							// The previous filter takes the dropped filter's AndFlag when it
							// linked into it and the chain ends there, or when the dropped filter
							// closed extra groups.
							if ((prevFilter.GroupWithNext && !leftFilter.GroupWithNext) || groupBalance < 0)
								Report.ExecFilters[i - 1].AndFlag = leftFilter.AndFlag;

							if (groupBalance < 0)
								prevFilter.GroupEndCnt -= groupBalance;

							prevFilter.GroupWithNext = false;
						}

						// Index i+1 here is the filter after the one about to be removed; after
						// RemoveAt it moves to index i.
						if (i < Report.ExecFilters.Count - 1 && groupBalance > 0)
							Report.ExecFilters[i + 1].GroupStartCnt += groupBalance;

						Report.ExecFilters.RemoveAt(i);
					}
				}
			}
			// Second loop: add new filters to the original filter collection
			foreach (Filter f in filterset)
				if (f.ExecuteIdx == -1)
					Report.ExecFilters.Add(f);

			Report.ExecFilters.ExecuteValidate();
		} 

		private void SetExecGroupFilters(string groupFilterStr)
		{
			// Only null leaves the group filters untouched; an empty string is still assigned.
			if (groupFilterStr == null) { return; }
			Report.GroupFilters.DelimitedString = groupFilterStr;
		}

		/// <summary>
		/// Base data is saved first, then Custom is replaced with a report snapshot holding the
		/// filter and parameter strings and the current sort directions.
		/// </summary>
		protected override void SaveCustomData()
		{
			base.SaveCustomData();
			ReportCustomData data = new ReportCustomData()
			{
				ExecFilters = Report.ExecFilters.DelimitedString,
				ExecParameters = Report.ExecParameters.ExecDelimitedString,
				SimulatePdf = Report.SimulatePdf,
				IncludeSetupInfo = Report.IncludeSetupInfo,
				ClearDynamicFiltersOnReExecute = ClearDynamicFiltersOnReExecute,
				OriginalSortAscending = new List<bool>()
			};
			foreach(Sort s in Report.ExecSorts)
			{
				data.OriginalSortAscending.Add(s.AscendingFlag);
            }
			this.Custom = data;
		}

		/// <summary>
		/// Empty always passes. For Csv, Excel, Html, Pdf and Rtf, both the report's own flag and
		/// the global setup flag must be true. Json and Etl are not checked. Because &amp;&amp;
		/// binds tighter than ||, each clause pairs one type with its two flags.
		/// </summary>
		private void ValidateExportTypeAllowed()
		{
			if (ExportType == wrExportType.Empty)
				return;
			else if (ExportType == wrExportType.Csv && (!ReportObject.AllowOutputCsv || !pageInfo.SetupData.General.AllowCsvOutput) ||
				ExportType == wrExportType.Excel && (!ReportObject.AllowOutputExcel || !pageInfo.SetupData.General.AllowExcelOutput) ||
				ExportType == wrExportType.Html && (!ReportObject.AllowOutputHtml || !pageInfo.SetupData.General.AllowHtmlOutput) ||
				ExportType == wrExportType.Pdf && (!ReportObject.AllowOutputPdf || !pageInfo.SetupData.General.AllowPdfOutput) ||
				ExportType == wrExportType.Rtf && (!ReportObject.AllowOutputRtf || !pageInfo.SetupData.General.AllowRtfOutput)
			)
				throw new Exception(string.Format("Output type \"{0}\" not allowed for report {1}", ExportType.ToString(), ReportObject.Name));

		}

		/// <summary>
		/// Drives one execution. It sets up the language dictionary and function mode, fires the
		/// start events, validates the export type, writes the begin audit row, then builds the
		/// output, either normally or inside a debug capture. The result picks the end phase and
		/// end event. Each exception kind maps to a return value, which is also stored in
		/// ExecuteReturnValue.
		/// </summary>
		protected override wrExecuteReturnValue Process()
		{
			using (new QuaneVo.Api.Common.PerfLog("ExecuteReport.Process", pageInfo, QuaneVo.Api.Common.PerfLog.Level.Info))
			{
				wrExecuteReturnValue ret = wrExecuteReturnValue.Success;

				try
				{
					// ETL output never includes setup info and renders the report even with no
					// data.
					if (Report.ExecExportType == wrExportType.Etl)
					{
						Report.IncludeSetupInfo = "No";
						Report.NoDataRenderType = QuaneVo.Api.Reports.Report.ReportNoDataRenderType.ShowReport;
					}
					// Prepare language dictionary to throw reverse translated messages, possible on this thread.
					if (pageInfo.LanguageDict == null)
					{
						pageInfo.LanguageDict = new LanguageDictionary(
							pageInfo.SetupData.General.LanguageFile,
							pageInfo.SetupData.RawData.configPath);
					}

					pageInfo.FunctionMode = FunctionMode.Execute;

					// Invoke Server Event
					string msg = Report.ServerEvents.Execute(ServerEventType.OnReportExecuteStart, null) as string;
					if (!string.IsNullOrWhiteSpace(msg))
						throw new WrUserMessage(msg, WrUserMessageType.IdOrText, pageInfo);

					ExternalInterface.ReportExecuteStart(pageInfo);

					// Either parameter may be missing; its value is then logged as null.
					Parameter userIdParm = pageInfo.SetupData.Parameters.GetParameter("userId", true);
					Parameter companyIdParm = pageInfo.SetupData.Parameters.GetParameter("companyId", true);
					this.ContextMsg = string.Format(
						"Name: {0}, UserId: {1}, CompanyId: {2}, Filters: {3}",
						Report.Name,
						userIdParm == null ? null : userIdParm.Value,
						companyIdParm == null ? null : companyIdParm.Value,
						Report.Filters.ToString()
					);
					logger.Info("ReportExecuteStart: " + this.ContextMsg);

					ValidateExportTypeAllowed();

					//Invoke System Event
					DateTime start = DateTime.Now;
					string executionGuid = Guid.NewGuid().ToString();
					// The begin row id is passed to the end audit call so the two entries pair up.
					// The end entry is written only when no exception escapes the steps before it.
					long rowid = Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.ExecutionBegins, executionGuid);

					// In either debug mode, Debug-level output of the named logger is captured
					// with the pattern above, and the capture is closed in finally even on
					// failure.
					if (pageInfo.SetupData.IsClientDebugging || pageInfo.SetupData.General.IsDebugging)
					{
						string pattern = "%date #%-3thread %-5level [%-8.8property{ReportId}][%-8.8property{SessionId}] - %message%newline";

						Common.LogCapture capture = new Common.LogCapture(log4net.Core.Level.Debug, "Lanvalin Logger", true, pattern);
						logger.Debug("Begin Create Debug Package");
						try
						{
							// Client debugging only builds the data table and writes no export
							// file. A null table gives NothingQualified; otherwise the captured
							// log goes to debug extraction.
							if (pageInfo.SetupData.IsClientDebugging)
							{
								Report.SetExecutionReady(false);

								if (GetExecuteDataTable() == null)
									ret = wrExecuteReturnValue.NothingQualified;
								else
									Debug.ProcessDebugExtraction(pageInfo, capture.GetLogData());
							}
							else if (pageInfo.SetupData.General.IsDebugging)
							{
								// Server debugging runs the normal export, then stores the
								// captured log as ExecutionLog.txt in the debug folder.
								ret = CreateDownloadFile(ExportType);
								Debug.AddFileToDebugFolder(pageInfo, "ExecutionLog.txt", capture.GetLogData());
							}
						}
						finally
						{
							capture.Close();
						}
					}
					else
						ret = CreateDownloadFile(ExportType);

					switch (ret)
					{
						case wrExecuteReturnValue.Success:
							if (!PageInfo.IsSchedulerService)
								IndicatePhaseSuccess();
							Report.DownloadFn = this.DownloadFn;
							Report.ServerEvents.Execute(ServerEventType.OnReportExecuteEnd, null, true);

							// For visualization reports, the first widget's parcel data is kept in
							// the custom data.
							if(Report.IsVisualizationReport == true)
								if(Report.Widgets.Count > 0)
									((ReportCustomData)Custom).ExecutionWidgetDataParcel = Report.Widgets[0].GetWidgetParcel(false).data;
							break;
						case wrExecuteReturnValue.NothingQualified:
							IndicatePhaseNothingQualified();
							Report.ServerEvents.Execute(ServerEventType.OnReportExecuteEnd, null, false);

							break;
						// Any other value from CreateDownloadFile is reported as an exception
						// phase; ret itself keeps that value.
						default:
							IndicatePhaseException(new Exception(string.Format("Unknown Execute return value: {0}", ret.ToString())));
							break;
					}
					logger.InfoFormat(
						"ReportExecuteEnd: Name: {0}, UserId: {1}, CompanyId: {2}, ExecuteTime: {3}",
						Report.Name,
						userIdParm == null ? null : userIdParm.Value,
						companyIdParm == null ? null : companyIdParm.Value,
						(DateTime.Now - start).ToString("mm'm:'ss's'", System.Globalization.CultureInfo.InvariantCulture)
					);
					Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.ExecutionEnds, executionGuid, rowid);
					CollectGarbage();
				}
				catch (WrUserCanceled)
				{
					Cancel();
					ret = wrExecuteReturnValue.Canceled;
				}
				catch (WrUserMessage e)
				{
					IndicatePhaseUserMessage(e);
					this.Exception = e;
					ret = wrExecuteReturnValue.ExceptionThrown;
				}
				catch (System.Threading.ThreadAbortException e)
				{
					// When the abort carries WrReportAbortInfo, only the phase is set from it and
					// ret keeps its current value.
					WrReportAbortInfo reportAbortInfo = e.ExceptionState as WrReportAbortInfo;
					if (reportAbortInfo != null)
					{
						Phase = reportAbortInfo.PostAbortPhase;
					}
					else
					{
						logger.Error(e.Message, e);
						Exception ex = new Exception("The execution thread has been aborted, probably due to report execution timeout.");
						IndicatePhaseException(ex);
						this.Exception = e;
						ret = wrExecuteReturnValue.ExceptionThrown;
					}
				}
				catch (Exception e)
				{
					logger.Error("Exception during report processing", e);
					IndicatePhaseException(e);
					this.Exception = e;
					ret = wrExecuteReturnValue.ExceptionThrown;
				}
				this.ExecuteReturnValue = ret;
				return ret;
			} // End of perfLog block
		}

		/// <summary>
		/// CreateDownloadFile creates it once, only when it is still null, so a subclass can preset
		/// it through the protected setter.
		/// </summary>
		public virtual BaseExportPackage ExportPackage { get; protected set; }

		/// <summary>
		/// The extension comes from the exportType argument, but the package class is chosen by the
		/// ExportType property. The extension is appended when the file's current extension differs
		/// from DownloadExt. A type not listed returns null.
		/// </summary>
		protected BaseExportPackage CreateExportPackage(wrExportType exportType, string downloadFn)
		{
			string ext = GetDownloadExt(exportType, Report.TemplateType, pageInfo);
			this.SetDownloadExt(ext);

			if (Path.GetExtension(downloadFn) != this.DownloadExt)
				downloadFn = downloadFn + this.DownloadExt;

			BaseExportPackage ret = null;
			switch (ExportType)
			{
				case (wrExportType.Html):
					ret = new HtmlExportPackage(downloadFn);
					break;
				case (wrExportType.Excel):
					// Excel and Word template types get merge packages that fill the template; all
					// others get plain packages.
					if (Report.TemplateType == Report.ReportTemplateType.Xls ||
						Report.TemplateType == Report.ReportTemplateType.Xlsx ||
						Report.TemplateType == Report.ReportTemplateType.Xlsm)
						ret = new ExcelMergeExportPackage(downloadFn);
					else
						ret = new ExcelExportPackage(downloadFn, Report.DocumentPassword, pageInfo.SetupData.General.ExcelExportTarget);
					break;
				case (wrExportType.Rtf):
					if (Report.TemplateType == Report.ReportTemplateType.Rtf ||
						Report.TemplateType == Report.ReportTemplateType.Doc ||
						Report.TemplateType == Report.ReportTemplateType.Docx ||
						Report.TemplateType == Report.ReportTemplateType.Docm)
						ret = new RtfMergeExportPackage(downloadFn, Report.TemplateType);
					else
						ret = new RtfExportPackage(downloadFn);
					break;
				case (wrExportType.Pdf):
					ret = new PdfExportPackage(downloadFn, Report.DocumentPassword, pageInfo.SetupData.General.AllowMD5OnFIPS);
					break;
				case (wrExportType.Csv):
					ret = new TextExportPackage(downloadFn);
					break;
				case (wrExportType.Empty):
					ret = new EmptyExportPackage(downloadFn);
					break;
				case (wrExportType.Json):
					ret = new JsonExportPackage(downloadFn);
					break;
				case (wrExportType.Etl):
					ret = new TextExportPackage(downloadFn);
					break;
			}
			return ret;
		}

		/// <summary>
		/// Returns NothingQualified when no data comes back. For Html and Json it first writes the
		/// no-data meta file, provided executeFilters exists. Otherwise it may reshape the data
		/// through the TopN group tree, runs the type's exporter, closes the package, copies files
		/// to cloud storage outside the scheduler service, and fires the export-success event.
		/// </summary>
		private wrExecuteReturnValue CreateDownloadFile(wrExportType exportType)
		{
			logger.Debug("Export: Begin " + exportType.ToString());

			var exData = GetExecutionData();
			if (exData == null)
			{
				if (exportType == wrExportType.Html || exportType == wrExportType.Json)
				{
					if (executeFilters != null)
						HtmlExporter.WriteNDQMetaFile(pageInfo, Report, executeFilters, new HtmlExportPackage(DownloadFn));
				}
				return wrExecuteReturnValue.NothingQualified;
			}

			// When a positive RangeEnd is set and the database row limit was met or exceeded,
			// every report footer row is suppressed.
			if (Report.RangeEnd > 0 && Report.Sections.HasReportFooter && Report.MetOrExceededDbRowLimit)
				foreach (var row in Report.Sections.ReportFooter.Rows)
					Report.Sections.ReportFooter.SuppressRow(row);

			if (this.ExportPackage == null)
				this.ExportPackage = CreateExportPackage(exportType, DownloadFn);
			pageInfo.Report.ExportType = exportType;


			// The TopN reshape runs only when the first TopN item has UseTopNItem set.
			if (pageInfo.Report.TopNItems.Count > 0 && pageInfo.Report.TopNItems[0].UseTopNItem == true)
			{
				logger.Debug("GroupTreeExport: Begin");
				exData = GroupTreeExport(exData);
				logger.Debug("GroupTreeExport: End");

				if (exData == null)
				{
					// At this point only Html writes the no-data meta file; Json does not.
					if (exportType == wrExportType.Html)
					{
						if (executeFilters != null)
							HtmlExporter.WriteNDQMetaFile(pageInfo, Report, executeFilters, new HtmlExportPackage(DownloadFn));
					}
					return wrExecuteReturnValue.NothingQualified;
				}
			}

			logger.Info(string.Format("Export: Start {0}", exportType));
			switch (exportType)
			{
				case (wrExportType.Html):
					HtmlExport(exData);
					break;
				case (wrExportType.Excel):
					ExcelDownload(exData);
					break;
				case (wrExportType.Rtf):
					RtfDownload(exData);
					break;
				case (wrExportType.Pdf):
					PdfDownload(exData);
					break;
				case (wrExportType.Csv):
					CsvDownload(exData);
					break;
				case (wrExportType.Empty):
					EmptyDownload(exData);
					break;
				case (wrExportType.Json):
					JsonDownload(exData);
					break;
				case (wrExportType.Etl):
					EtlDownload(exData);
					break;
			}
			ExportPackage.Break(); // Cannot have any streams open
			if (!PageInfo.IsSchedulerService)
			{
				// The temp file is stored for every type except Empty. After that, Html and Json
				// also save their extra files, and Etl adds nothing more.
				if (exportType != wrExportType.Empty)
					CloudStorageBase.StoreTempFile(pageInfo, DownloadFn);

				if (exportType == wrExportType.Etl) { }
				else if (exportType == wrExportType.Html)
					HtmlExporter.SaveFilesToCloud(pageInfo, this);
				else if (exportType == wrExportType.Json)
					JsonExporter.SaveFilesToCloud(pageInfo, this);
			}

			Report.ServerEvents.Execute(ServerEventType.OnAfterReportExportSuccess, null, DownloadFn, exportType);
			logger.Info(string.Format("Export: End {0}", exportType));

			return wrExecuteReturnValue.Success;
		}

		/// <summary>
		/// Returns the extension without a leading dot. For Excel and Rtf, a matching template type
		/// wins. Otherwise Excel follows the setup target, for example v2003 gives "xls" and any
		/// other target gives "xlsx", and Rtf gives "rtf". pageInfo is read only in the Excel case,
		/// and an unlisted type throws.
		/// </summary>
		public static string GetDownloadExt(wrExportType exportType, Reports.Report.ReportTemplateType templateType, PageInfo pageInfo)
		{
			switch (exportType)
			{
				case (wrExportType.Html):
					return "html";
				case (wrExportType.Excel):
					if (templateType != Report.ReportTemplateType.Invalid)
					{
						switch (templateType)
						{
							case Report.ReportTemplateType.Xls:
								return "xls";
							case Report.ReportTemplateType.Xlsx:
								return "xlsx";
							case Report.ReportTemplateType.Xlsm:
								return "xlsm";
						}
					}

					return pageInfo.SetupData.General.ExcelExportTarget == wrExcelExportTarget.v2003 ? "xls" : "xlsx";
				case (wrExportType.Rtf):
					if (templateType != Report.ReportTemplateType.Invalid)
					{
						switch (templateType)
						{
							case Report.ReportTemplateType.Doc:
                                return "doc";
							case Report.ReportTemplateType.Docx:
								return "docx";
							case Report.ReportTemplateType.Docm:
								return "docm";
						}
					}

					return "rtf";
				case (wrExportType.Pdf):
					return "pdf";
				case (wrExportType.Csv):
					return "csv";
				case (wrExportType.Empty):
					return "empty";
				case (wrExportType.Json):
					return "json";
				case (wrExportType.Etl):
					return "etl";
			}

			throw new Exception("Unrecognized export type");
		}

		/// <summary>
		/// The group tree exporter turns the current data into a list of row indices. The data
		/// table is rebuilt in TopN mode from those indices, and execution data is built again from
		/// it. A null result passes straight through to the caller.
		/// </summary>
		private ReportExecutionData GroupTreeExport(ReportExecutionData exData)
		{
			groupTreeExporter = new GroupTreeExporter(pageInfo);
			var rowList = groupTreeExporter.Export(exData, DataFn, executeFilters, executeSorts, pageInfo.Report.TopNItems.Count > 0 ? pageInfo.Report.TopNItems[0] : null);
			var exDt = GetExecuteDataTable(rowList, ExecuteDataTable.ExecuteDataMode.TopN);
			return GetExecutionData(exDt);
		}

		private void HtmlExport(ReportExecutionData exData)
		{
			logger.Debug("HtmlDownload: Begin");
			// The casts in these export methods assume CreateExportPackage built the package for
			// the same type; a mismatch throws InvalidCastException.
			new HtmlExporter(pageInfo, pageInfo.IsSelfContained, ReportObject.CurrentLoadedPages).Export((HtmlExportPackage)ExportPackage, this, exData, executeFilters);
			logger.Debug("HtmlDownload: End");
		}

		private void ExcelDownload(ReportExecutionData exData)
		{
			logger.Debug("ExcelDownload: Begin");
			if (Report.TemplateType == Report.ReportTemplateType.Xls ||
				Report.TemplateType == Report.ReportTemplateType.Xlsx ||
				Report.TemplateType == Report.ReportTemplateType.Xlsm)
				new ExcelMerger(pageInfo).Export((ExcelMergeExportPackage)ExportPackage, exData);
			else
				new ExcelExporter(pageInfo).Export((ExcelExportPackage)ExportPackage, exData);
			logger.Debug("ExcelDownload: End");
		}

		private void PdfDownload(ReportExecutionData exData)
		{
			logger.Debug("PdfDownload: Begin");
			// A Pdf template uses the merger; both branches write to the same PdfExportPackage.
			if (Report.TemplateType == Report.ReportTemplateType.Pdf)
				new PdfMerger(pageInfo).Export((PdfExportPackage)ExportPackage, exData);
			else
				new PdfExporter(pageInfo).Export((PdfExportPackage)ExportPackage, exData);
			logger.Debug("PdfDownload: End");
		}

		private void RtfDownload(ReportExecutionData exData)
		{
			logger.Debug("RtfDownload: Begin");
			if (Report.TemplateType == Report.ReportTemplateType.Rtf ||
				Report.TemplateType == Report.ReportTemplateType.Doc ||
				Report.TemplateType == Report.ReportTemplateType.Docx ||
				Report.TemplateType == Report.ReportTemplateType.Docm)
				new RtfMerger(pageInfo).Export(ExportPackage, exData);
			else
				new RtfExporter(pageInfo).Export((RtfExportPackage)ExportPackage, exData);
			logger.Debug("RtfDownload: End");
		}

		private void CsvDownload(ReportExecutionData exData)
		{
			logger.Debug("CsvDownload: Begin");
			new CsvExporter(pageInfo).Export((TextExportPackage)ExportPackage, exData);
			logger.Debug("CsvDownload: End");
		}

		/// <summary>
		/// Same steps as PdfDownload under a different log label.
		/// </summary>
		private void PrintDownload(ReportExecutionData exData)
		{
			logger.Debug("PrintDownload: Begin");
			if (Report.TemplateType == Report.ReportTemplateType.Pdf)
				new PdfMerger(pageInfo).Export((PdfExportPackage)ExportPackage, exData);
			else
				new PdfExporter(pageInfo).Export((PdfExportPackage)ExportPackage, exData);
			logger.Debug("PrintDownload: End");
		}

		private void EmptyDownload(ReportExecutionData exData)
		{
			logger.Debug("EmptyDownload: Begin");
			// The empty exporter also receives executeFilters, unlike the file exporters.
			new EmptyExporter(pageInfo).Export((EmptyExportPackage)ExportPackage, exData, executeFilters);
			logger.Debug("EmptyDownload: End");
		}

		private void JsonDownload(ReportExecutionData exData)
		{
			logger.Debug("JsonDownload: Begin");
			new JsonExporter(pageInfo).Export((JsonExportPackage)ExportPackage, exData, useJsonPaging, executeFilters);
			logger.Debug("JsonDownload: End");
		}

		private void EtlDownload(ReportExecutionData exData)
		{
			logger.Debug("EtlDownload: Begin");
			// Writes through the same TextExportPackage type that CSV uses.
			new EtlExporter(pageInfo).Export((TextExportPackage)ExportPackage, exData);
			logger.Debug("EtlDownload: End");
		}

		/// <summary>
		/// Returns null when the report has no entities or no data qualifies. When any dynamic
		/// filter is untagged or interactive sorts exist, the first intermediate result is
		/// disposed. The page header and footer section variables are cleared, and the data is read
		/// a second time from the same exDt.
		/// </summary>
		private ReportExecutionData GetExecutionData(ExecuteDataTable exDt = null)
		{
			Report.SetExecutionReady(false);
			if (Report.Entities.Count == 0) { return null; }

			var intData = GetIntermediateData(exDt);
			if (intData == null) { return null; }

			if (executeFilters.IsAnyUnTagged || Report.InteractiveSorts.Count > 0)
			{
				intData.Dispose();
				if (Report.Sections.PageFooter != null)
					Report.Sections.PageFooter.SectionVariableValueProvider.ClearSectionVariables();
				if (Report.Sections.PageHeader != null)
					Report.Sections.PageHeader.SectionVariableValueProvider.ClearSectionVariables();

				intData = GetIntermediateData(exDt);
				if (intData == null) { return null; }
			}

			return new ReportExecutionData(pageInfo, Report, intData, this);
		}

		/// <summary>
		/// Without a given table it builds one, in Resume mode when ResumeDataPull is set and
		/// Standard mode otherwise. It records the row count, and returns null when the section
		/// reports its no-data message.
		/// </summary>
		private ReportExecutionSection GetIntermediateData(ExecuteDataTable exDt = null)
		{
			ExecuteDataTable ed;

			if (exDt == null)
				ed = GetExecuteDataTable(null, ReportObject.ResumeDataPull ? ExecuteDataTable.ExecuteDataMode.Resume : ExecuteDataTable.ExecuteDataMode.Standard);
			else
				ed = exDt;

			if (ed == null) { return null; }
			Report.ExecuteDataRowCount = ed.RowCnt;

			ReportExecutionSection intData = new ReportExecutionSection(pageInfo, Report, ed, this);
			if (intData.Results == ReportExecutionSection.DataResults.NoDataMessage)
				return null;
			return intData;
		}

		/// <summary>
		/// Collects the non-blank SortBy values in column order. The sort index is the position in
		/// that list, not the column index. Example: columns A (no SortBy), B "x", C "y" with
		/// interactive sort "y" give list [x, y] and index 1, not 2. With duplicate SortBy text,
		/// the last match wins.
		/// </summary>
		protected List<string> GetColumnInformation(out int? columnSortIndex, out bool? columnSortAscending)
		{
			columnSortIndex = null;
			columnSortAscending = null;
			List<string> columnSortByList = new List<string>();
			for (int i = 0; i < Report.Columns.Count; i++)
			{
				Column c = Report.Columns[i];
				if (!String.IsNullOrWhiteSpace(c.SortBy))
				{
					columnSortByList.Add(c.SortBy);
					if (Report.InteractiveSorts.Count > 0 && c.SortBy == Report.InteractiveSorts[0].SortText)
					{
						columnSortIndex = columnSortByList.Count - 1;
						columnSortAscending = Report.InteractiveSorts[0].AscendingFlag;
					}
				}
			}
			return columnSortByList;
		}

		/// <summary>
		/// When data already exists and the mode is not Resume, this rebuilds sorts and filters and
		/// opens a table over DataFn. With a TopN row list, it also restores the saved cell types
		/// and rewrites the data. Otherwise it validates, builds the data, writes it when rows
		/// exist or the report should still render, and calls itself in Standard mode to open the
		/// result. It returns null when nothing is written.
		/// </summary>
		public virtual ExecuteDataTable GetExecuteDataTable(List<int> dataRowIndexList = null, ExecuteDataTable.ExecuteDataMode EDMode = ExecuteDataTable.ExecuteDataMode.Standard)
		{
			if (DataExists && EDMode != ExecuteDataTable.ExecuteDataMode.Resume)
			{
				int? columnSortIndex;
				bool? columnSortAscending;
				List<string> columnSortByList = GetColumnInformation(out columnSortIndex, out columnSortAscending);
				// True for any non-null list, even an empty one.
				bool TopNRowIndexList = dataRowIndexList == null ? false : true;

				this.executeSorts = new ExecuteSorts(pageInfo, Report.ExecSorts, DataIndexFn, columnSortByList, columnSortIndex, columnSortAscending);

				if (ExportType == wrExportType.Html || ExportType == wrExportType.Json || ExportType == wrExportType.Empty)
					this.executeFilters = new ExecuteFilters(pageInfo, Report.DynamicFilters, DataTagger);
				else// For non-lcoad back-ends, do not tag records for dynamic filters
					this.executeFilters = new ExecuteFilters(pageInfo, new Reports.ReportDynamicFilterCollection(), DataTagger);

				// Possibly we need to ReWrite the execution dataset index.  It was written in a state based upon
				//   the DataSortList, DataFn, and DataIndexFn of the previous execution. Since we are adding more
				//   data columns (sortBy's an additional index column), something has changed, and we must rewrite.
				if (TopNRowIndexList)
				{
					// Need to restore the Results cell type info. We changed it based upon the dataRowIndexList parameter.

					foreach (Cell c in Report.Cells)
					{
						CellType ct = savedCellInfo[c.Id];
						if (ct != c.Type)
							c.Type = ct;
					}

					logger.Debug("CreateExecuteDataTable Rewrite: Start");
					DataTable dt = new ExecuteDataBuilder(pageInfo, Report, this).Execute();
					ExecuteDataTable.WriteData(pageInfo, dt, DataFn, dataRowIndexList, EDMode);

					if (dt.Rows.Count > 0 || (Report.NoDataRenderType == Report.ReportNoDataRenderType.ShowReport && !Report.IsTemplateOutput))
					{
						// Writing index information after DT index is created, using the TopN rows.
						ExecuteDataTable.WriteData(pageInfo, dt, DataFn, dataRowIndexList, EDMode);
						logger.Debug("CreateExecuteDataTable Rewrite: End");
					}
				}
				else
				{
					// Dictionary.Add throws if two cells share an Id.
					savedCellInfo = new Dictionary<int, CellType>();
					foreach (Cell c in Report.Cells)
						savedCellInfo.Add(c.Id, c.Type);
				}

				return new ExecuteDataTable(pageInfo, DataFn, executeFilters, executeSorts, TopNRowIndexList);
			}

			logger.Debug("CreateExecuteDataTable: Start");

			// Fresh build path: the filters and the report are validated before the data builder
			// runs, with garbage collected before and after the build.
			Report.ExecFilters.Validate(false);
			Report.Validate(false);
			CollectGarbage();
			DataTable ddt = new ExecuteDataBuilder(pageInfo, Report, this).Execute();
			CollectGarbage();
			if (ddt.Rows.Count > 0 || (Report.NoDataRenderType == Report.ReportNoDataRenderType.ShowReport && !Report.IsTemplateOutput))
			{
				ExecuteDataTable.WriteData(pageInfo, ddt, DataFn, dataRowIndexList, EDMode);

				logger.Debug("CreateExecuteDataTable: End");
				// In Resume mode the index file is deleted before the table is reopened, and the
				// reopened table is then advanced to RangeStart.
				if (EDMode == ExecuteDataTable.ExecuteDataMode.Resume)
					File.Delete(DataIndexFn);
				// Runs in Standard mode so that, once DataExists holds, it takes the branch that
				// builds filters, sorts and the table object.
				var ed = GetExecuteDataTable(dataRowIndexList, ExecuteDataTable.ExecuteDataMode.Standard);
				if (EDMode == ExecuteDataTable.ExecuteDataMode.Resume)
					ed.FastForward(ReportObject.RangeStart);
				return ed;
			}
			logger.Debug("CreateExecuteDataTable: End");
			return null;
		}

		#region Test Executions

		/// <summary>
		/// Runs synchronously with IsSelfContained set and returns the generated HTML, or null when
		/// the run is not a success. The flag is reset only when ExecuteSync returns.
		/// </summary>
		public string GetExecuteHtml()
		{
			pageInfo.IsSelfContained = true;
			wrExecuteReturnValue execRetVal = ExecuteSync(true);
			pageInfo.IsSelfContained = false;

			if (execRetVal != wrExecuteReturnValue.Success)
				return null;
			else
				return HtmlExporter.GetHtml(pageInfo, this);
		}


		/// <summary>
		/// Finds every data-widgetdata attribute value in the HTML-decoded output. Each value is
		/// deserialized as a WidgetParcel, and its data is deserialized again as a
		/// ChartWidgetDataParcel. The "as" cast adds null for data that is not of that type.
		/// </summary>
		public List<ChartWidgetDataParcel> GetExecuteReportWidgetParcels()
		{
			wrExecuteReturnValue execRetVal = ExecuteSync(true);

			if (execRetVal != wrExecuteReturnValue.Success)
				return null;

			List<ChartWidgetDataParcel> parcels = new List<ChartWidgetDataParcel>();

			string html = HttpUtility.HtmlDecode(HtmlExporter.GetHtml(pageInfo, this));
			Regex widgetPattern = new Regex(@"(?<=data-widgetdata="")[\w{}\"":,.\-[\]\d#\s!$/]+(?="">)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
			foreach (Match widget in widgetPattern.Matches(html))
			{
				ChartWidgetDataParcel cwdp = Json.Deserialize(((WidgetParcel)Json.Deserialize(widget.Value, typeof(WidgetParcel))).data.ToString(), typeof(ChartWidgetDataParcel)) as ChartWidgetDataParcel;
				parcels.Add(cwdp);
			}

			return parcels;
		}

		#region Group Tree

		/// <summary>
		/// Builds execution data and sets the HTML export type on pageInfo.Report before the group
		/// tree runs. The tree JSON is read from the exporter that GroupTreeExport creates.
		/// </summary>
		public string GetExecuteReportGroupTreeJson()
		{
			ReportExecutionData reportExecData = GetExecutionData();
			pageInfo.Report.ExportType = wrExportType.Html;     //force drilldown
			GroupTreeExport(reportExecData);
            return groupTreeExporter.PrintTreeJson();
		}

		#endregion

		/// <summary>
		/// Forces JSON output without paging before the run; the paging flag stays off for later
		/// runs of this instance.
		/// </summary>
		public string GetExecuteJson()
		{
			this.ExportType = wrExportType.Json;
			useJsonPaging = false;
			wrExecuteReturnValue execRetVal = ExecuteSync(true);

			if (execRetVal != wrExecuteReturnValue.Success)
				return null;
			else
				return JsonExporter.GetJson(pageInfo, this);
		}

		/// <summary>
		/// Forces CSV output and runs self-contained; the result comes from the CSV exporter.
		/// </summary>
		public string GetExecuteCsv()
		{
			pageInfo.IsSelfContained = true;
			this.ExportType = wrExportType.Csv;
			wrExecuteReturnValue execRetVal = ExecuteSync(true);
			pageInfo.IsSelfContained = false;

			if (execRetVal != wrExecuteReturnValue.Success)
				return null;
			else
				return CsvExporter.GetCsv(pageInfo, this);
		}

		/// <summary>
		/// Returns null on failure or for the Empty type; otherwise returns the whole download file
		/// read into memory.
		/// </summary>
		public byte[] GetExecuteData()
		{
			pageInfo.IsSelfContained = true;
			wrExecuteReturnValue execRetVal = ExecuteSync(true);
			pageInfo.IsSelfContained = false;

			if (execRetVal != wrExecuteReturnValue.Success)
				return null;
			else if (this.ExportType == wrExportType.Empty)
				return null;
			else
				return File.ReadAllBytes(this.DownloadFn);
		}

		/// <summary>
		/// Runs self-contained and discards the return value.
		/// </summary>
		public void TestExecute()
		{
			pageInfo.IsSelfContained = true;
			ExecuteSync(true);
			pageInfo.IsSelfContained = false;
		}
		#endregion
	}
}
