/*
 * Runs a chain of reports so that their output lands in one download file. Each report item is
 * loaded, converted to an advanced report if it is an ExpressView, and executed through
 * ExecuteReportAsChained, and the export package of the first run is handed to later runs. Without
 * collation the items simply run in order. With collation a first pass runs every item once with
 * no export and saves those executions, then a second pass reruns every item for each distinct
 * collate value taken from the first item. For a PDF export with page breaks, each run writes its
 * own numbered file and the files are merged at the end. Process updates Current and
 * CurrentReportNum as it goes, and GetStatus reads them to report progress.
 */
using System;
using System.Collections.Generic;
using System.IO;

using QuaneVo.Api.Common;
using QuaneVo.Api.Composite;
using QuaneVo.Api.Composite.Chained;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Execute
{
    /// <summary>
    /// Process drives the whole chain, and GetStatus reports the index of the running report
    /// against TotalReports, which the collated path rescales.
    /// </summary>
    public class ExecuteChained : ExecuteComposite
    {
        /// <summary>
        /// Set only by the constructor that takes an IExecution, which also adopts that execution's
        /// embedded ids so plain runs can find saved inner executions by position.
        /// </summary>
        public IExecution BaseExecute { get; private set; }
        /// <summary>
        /// The cast gives null if the base holds something other than a ChainedReport; every
        /// constructor takes a ChainedReport, and Process relies on this being non-null.
        /// </summary>
        private ChainedReport ChainedReport { get { return ReportObject as ChainedReport; } }
        private string UdfData;
        /// <summary>
        /// Written into the ParentId of every loaded child report so each child refers back to this
        /// chain.
        /// </summary>
        private string ReportId;

        // ----- Status Information -----

        [Serializable]
        public class ChainedExecuteStatusData : ExecuteStatusData
        {
            /// <summary>
            /// Total runs as held in TotalReports; for a collated chain this is the number of
            /// collate values times the number of items.
            /// </summary>
            public int totalReports;
            /// <summary>
            /// Runs finished so far, copied from CurrentReportNum.
            /// </summary>
            public int currReport;
        }

        private ExecuteReportAsChained Current { get; set; } // The current report being executed
        /// <summary>
        /// Advanced once after each run finishes and reset to 0 at the start of each pass;
        /// GetStatus turns it into a percent of TotalReports.
        /// </summary>
        private int CurrentReportNum { get; set; }
        /// <summary>
        /// Starts as the item count; the collated second pass resets it to values times items, e.g.
        /// 5 values and 3 items gives 15.
        /// </summary>
        private int TotalReports { get; set; }

        // --------------------------------

        public ExecuteChained(PageInfo pageInfo, ChainedReport report, wrExportType exportType, string udfData, string reportId)
            : base(pageInfo, report, exportType)
        {
            // Progress starts counted in items, one run per item.
            this.TotalReports = report.ReportItems.Count;
            this.UdfData = udfData;
            this.ReportId = reportId;            
        }

        /// <summary>
        /// Same as the first constructor, except that the execution id is supplied by the caller
        /// and passed through to the base.
        /// </summary>
        public ExecuteChained(PageInfo pageInfo, ChainedReport report, wrExportType exportType, string udfData, string reportId, Guid guid)
            : base(pageInfo, report, exportType, guid)
        {
            this.TotalReports = report.ReportItems.Count;
            this.UdfData = udfData;
            this.ReportId = reportId;
        }

        /// <summary>
        /// Builds a chain run on top of an earlier execution: the earlier run's embedded ids are
        /// adopted, and this run gets a fresh id of its own.
        /// </summary>
        public ExecuteChained(PageInfo pageInfo, ChainedReport report, wrExportType exportType, string udfData, string reportId, IExecution execution)
            : base(pageInfo, report, exportType)
        {
            this.BaseExecute = execution;
            // With these ids present, the plain path looks up the saved inner execution for each
            // item by index instead of creating and saving a new one.
            this.embeddedExecutionIds = BaseExecute.EmbeddedExecutionIds;
            this.Id = Guid.NewGuid();
            this.TotalReports = report.ReportItems.Count;
            this.UdfData = udfData;
            this.ReportId = reportId;

            this.ExportType = exportType;
        }

        /// <summary>
        /// Runs the chain synchronously and returns the finished file's bytes; any result other
        /// than Success, NothingQualified included, gives null.
        /// </summary>
        public byte[] GetExecuteData()
        {
            // Blocks until Process has finished, so DownloadFn is fully written before it is read.
            wrExecuteReturnValue toReturn = ExecuteSync();
            if (toReturn != wrExecuteReturnValue.Success)
                return null;

            // Reads the whole download file into memory at once.
            return System.IO.File.ReadAllBytes(DownloadFn);
        }

        /// <summary>
        /// Returns ExceptionThrown as soon as any run fails, NothingQualified when no run
        /// succeeded, and otherwise Success after the PDF files are merged and the download is
        /// stored; a report that cannot be loaded throws out of Process instead of returning.
        /// </summary>
        protected override wrExecuteReturnValue Process()
        {
            // Set by any run that returns Success; if every run has no data it stays false and
            // Process ends with NothingQualified.
            bool hasSuccess = false;

            // Page breaks split the output only for PDF; pdfFiles collects one entry per run for
            // the merge at the end.
            bool isPdfPageBreak = false;
            List<ChainedPdfFilesToMerge> pdfFiles = new List<ChainedPdfFilesToMerge>();
            if (ExportType == wrExportType.Pdf && ChainedReport.PageBreak)
            {
                isPdfPageBreak = true;
                // The extension is forced to pdf because the per-run file names are built from
                // DownloadExt.
                SetDownloadExt("pdf");
            }

            // The chain's download name is set on the chain report before any child runs.
            ChainedReport.DownloadFn = DownloadFn;

            // Collated mode interleaves the items: for each collate value, every item runs in
            // turn, filtered to that value.
            if (ChainedReport.Collate)
            {
                pageInfo.SetupData.General.IsAggregateAndGroupInDatabase = false;   // Do not allow aggregation in database for collated chained

                // Indexed by item position; the second pass uses these ids to fetch each item's
                // first-pass execution.
                Guid[] embeddedCollateIds = new Guid[ChainedReport.ReportItems.Count];
                Dictionary<string, string[]> fieldValues = new Dictionary<string, string[]>();

                // The collate column names both the field whose distinct values drive the second
                // pass and the field of the hidden filter added to every run.
                string CollateColumn = ChainedReport.CollateColumn;
                // With no collate column there is nothing to split by, so Process stops with a
                // user message.
                if (CollateColumn == null)
                {
                    IndicatePhaseUserMessage(new WrUserMessage("CollatedChainedMissingCommonSort", WrUserMessageType.Id, pageInfo));
                    return wrExecuteReturnValue.ExceptionThrown;
                }

                CurrentReportNum = 0;
                // First pass: each item runs once with no export, which saves its execution and,
                // for item 0, yields the collate values.
                while (CurrentReportNum < ChainedReport.ReportItems.Count)
                {
                    ReportItem item = ChainedReport.ReportItems[CurrentReportNum];

                    ReportObject reportObject;
                    // Items with no embedded XML load from the repository by name; embedded items
                    // load from XML as advanced reports.
                    if (string.IsNullOrEmpty(item.EmbeddedReport))
                    {
                        reportObject = pageInfo.ReportObjectFactory.LoadFromRepository(item.Report, item.UdfData, true);
                    }
                    else
                    {
                        reportObject = pageInfo.ReportObjectFactory.LoadFromXml(item.EmbeddedReport, wrReportType.Advanced, item.Report, true, false);
                    }

                    // This throw sits outside any try, so it leaves Process as an exception rather
                    // than a phase message.
                    if (reportObject == null)
                        throw new WrUserMessage("ReportNotFoundMsg", WrUserMessageType.Id, pageInfo, ChainedReport.ReportItems[CurrentReportNum].Report);

                    // An Empty export type means this run only gathers data and writes nothing to
                    // the download file.
                    reportObject.ExecExportType = wrExportType.Empty;

                    reportObject.ParentId = ReportId;

                    Report report = null;
                    // ExpressViews are converted first; flattenGroups is true only for Excel or
                    // CSV, so a PDF export never flattens and keeps the view's own group colour
                    // setting.
                    if (reportObject.ReportType == wrReportType.ExpressView)
                    {
                        ExpressView.ExpressView ev = reportObject as ExpressView.ExpressView;
                        bool flattenGroups = (ev.ExportSettings.FlattenGroupsInExcelAndCsv && (ExportType == wrExportType.Excel || ExportType == wrExportType.Csv));
                        bool useGroupColors = ev.ExportSettings.UseGroupColors;
                        if (ExportType == wrExportType.Excel || ExportType == wrExportType.Csv)
                        {
                            // Note: Flattened groups take precedence over styling the cells in Excel,
                            // and only one is allowed at a time.
                            if (ev.ExportSettings.FlattenGroupsInExcelAndCsv || !ev.ExportSettings.StyleCellsInExcel)
                                useGroupColors = false;
                        }
                        // The converter options are the same on all three paths: totals text, page
                        // header and column headers are included, and sections are padded with
                        // blank rows only when groups are not flattened.
                        report = ExpressView.ExpressViewConverter.ConvertToAdvancedReport(pageInfo, ev, new ExpressView.ExpressViewConverterOptions()
                        {
                            IncludeAllAggTypes = false,
                            IncludePageHeader = true,
                            IncludeTotalsText = true,
                            FlattenGroups = flattenGroups,
                            IncludeColumnHeaderText = true,
                            PadSectionsWithBlankRows = !flattenGroups,
                            UseGroupColors = useGroupColors
                        }, true);

                        // Conversion produces a new report, so the view's name and id are copied
                        // onto it.
                        report.Name = ev.Name;
                        report.Id = ev.Id;
                    }
                    else
                    {
                        report = reportObject as Report;
                    }
                    report.ParentReport = ChainedReport;

                    // The chain's password replaces a child's password only when the chain sets
                    // one.
                    if (!string.IsNullOrEmpty(ChainedReport.DocumentPassword))
                    {
                        report.DocumentPassword = ChainedReport.DocumentPassword;
                    }

                    BaseExportPackage pkg = null;
                    // No package is passed on this pass; the last flag is true only for the final
                    // item, e.g. item index 2 of 3 items.
                    Current = new ExecuteReportAsChained(pageInfo, report, wrExportType.Empty, pkg, DownloadFn, CurrentReportNum == ChainedReport.ReportItems.Count - 1);
                    // Adding the id to EmbeddedExecutionIds ties the child run to this chain's
                    // execution.
                    EmbeddedExecutionIds.Add(Current.Id);

                    Prepare(Current, ChainedReport.ReportItems[CurrentReportNum]);

                    // One failed child ends the whole chain; its exception is reported as a user
                    // message when it is one, otherwise as an error.
                    if (Current.ExecuteSync() == wrExecuteReturnValue.ExceptionThrown)
                    {
                        if (Current.Exception is WrUserMessage)
                            IndicatePhaseUserMessage((WrUserMessage)Current.Exception);
                        else
                            IndicatePhaseException(Current.Exception);

                        // Clearing Current before returning makes GetStatus fall back to this
                        // execution's own status.
                        Current = null;

                        return wrExecuteReturnValue.ExceptionThrown;
                    }

                    // Store Execute Id for when we are running again
                    embeddedCollateIds[CurrentReportNum] = Current.Id;
                    // Saving lets ExecutionManager return this run by its id during the second
                    // pass.
                    Current.Save(pageInfo);

                    // Collect the distinct values for the collated column. Do this using
                    // the first report in the chain.
                    if (CurrentReportNum == 0)
                        fieldValues[CollateColumn] = Current.GetUniqueColumnData(CollateColumn);

                    // Between runs Current is null, so GetStatus reports this execution's own
                    // phase.
                    Current = null;

                    CurrentReportNum++;
                }

                // This chain's execution is saved once the first pass has finished and before the
                // second pass starts.
                LocalExecution outerExecute = new LocalExecution(this);
                outerExecute.Save(pageInfo);

                #region Execute Each Report and Pass the Existing Excel File to the Next One

                CurrentReportNum = 0;
                // From here progress counts every value and item pair, and CurrentReportNum rises
                // once per pair.
                TotalReports = fieldValues[CollateColumn].Length * ChainedReport.ReportItems.Count;
                // The first run of the second pass supplies this package, and later runs append to
                // it.
                BaseExportPackage previousPackageToPass = null;

                // Values form the outer loop and items the inner loop, so output is grouped by
                // value: values A and B with items X and Y run X(A), Y(A), X(B), Y(B).
                for (int i = 0; i < fieldValues[CollateColumn].Length; i++)
                {
                    string collateValue = fieldValues[CollateColumn][i];

                    for (int j = 0; j < ChainedReport.ReportItems.Count; j++)
                    {
                        ReportItem item = ChainedReport.ReportItems[j];

                        // Each report is loaded again for every value, so the hidden filter added
                        // below starts from a freshly loaded report each time.
                        ReportObject reportObject;
                        if (string.IsNullOrEmpty(item.EmbeddedReport))
                        {
                            reportObject = pageInfo.ReportObjectFactory.LoadFromRepository(item.Report, item.UdfData, true);
                        }
                        else
                        {
                            reportObject = pageInfo.ReportObjectFactory.LoadFromXml(item.EmbeddedReport, wrReportType.Advanced, item.Report, true, false);
                        }

                        if (reportObject == null)
                            throw new WrUserMessage("ReportNotFoundMsg", WrUserMessageType.Id, pageInfo, ChainedReport.ReportItems[j].Report);

                        // Unlike the first pass, the export type is left as loaded; the run below
                        // is given the chain's export type.
                        reportObject.ParentId = ReportId;

                        Report report = null;
                        if (reportObject.ReportType == wrReportType.ExpressView)
                        {
                            ExpressView.ExpressView ev = reportObject as ExpressView.ExpressView;
                            bool flattenGroups = (ev.ExportSettings.FlattenGroupsInExcelAndCsv && (ExportType == wrExportType.Excel || ExportType == wrExportType.Csv));
                            bool useGroupColors = ev.ExportSettings.UseGroupColors;
                            if (ExportType == wrExportType.Excel || ExportType == wrExportType.Csv)
                            {
                                // Note: Flattened groups take precedence over styling the cells in Excel,
                                // and only one is allowed at a time.
                                if (ev.ExportSettings.FlattenGroupsInExcelAndCsv || !ev.ExportSettings.StyleCellsInExcel)
                                    useGroupColors = false;
                            }
                            report = ExpressView.ExpressViewConverter.ConvertToAdvancedReport(pageInfo, ev, new ExpressView.ExpressViewConverterOptions()
                            {
                                IncludeAllAggTypes = false,
                                IncludePageHeader = true,
                                IncludeTotalsText = true,
                                FlattenGroups = flattenGroups,
                                IncludeColumnHeaderText = true,
                                PadSectionsWithBlankRows = !flattenGroups,
                                UseGroupColors = useGroupColors
                            }, true);

                            report.Name = ev.Name;
                            report.Id = ev.Id;
                        }
                        else
                        {
                            report = reportObject as Report;
                        }

                        // The password is applied again because the report object here is a fresh
                        // load.
                        if (!string.IsNullOrEmpty(ChainedReport.DocumentPassword))
                        {
                            report.DocumentPassword = ChainedReport.DocumentPassword;
                        }

                        // Set No Data behavior.
                        if (ChainedReport.Main.ReportNoDataAction == ReportNoDataRenderAction.Show)
                            report.NoDataRenderType = Report.ReportNoDataRenderType.ShowReport;
                        else
                            report.NoDataRenderType = Report.ReportNoDataRenderType.ShowMessage;

                        // Add a hidden filter that matches the collated field with the value it will filter by.
                        report.DynamicFilters.Add(new ReportSingleChoiceDynamicFilter()
                        {
                            Title = CollateColumn,
                            Text = CollateColumn,
                            SortDirection = wrSortDirection.Ascending,
                            Operation = wrFilterOperator.EqualTo,
                            Values = new List<string>() { collateValue },
                            ShouldDisplay = false
                        });

                        // Any exception from building, preparing or running the child is caught
                        // below and becomes a phase message.
                        try
                        {
                            // The saved first-pass execution of item j is handed to the chained
                            // run as its inner execution.
                            LocalExecution innerExecute = ExecutionManager.GetExecution(pageInfo, embeddedCollateIds[j]) as LocalExecution; // KEY! Pass the inner execution
                            // Only the last item for the last collate value counts as last, e.g.
                            // with 2 values and 3 items only i = 1 and j = 2.
                            bool lastReport = j == ChainedReport.ReportItems.Count - 1 && i == fieldValues[CollateColumn].Length - 1;
                            string currentDownloadFn = DownloadFn;
                            if (isPdfPageBreak)
                            {
                                // Append _[num] to filename
                                previousPackageToPass = null;
                                // Resetting the package makes each run start its own PDF; files
                                // are numbered by the count so far, e.g. out.pdf becomes
                                // out_0.pdf, then out_1.pdf.
                                currentDownloadFn = string.Format("{0}_{1}{2}", DownloadFnNoExtension, pdfFiles.Count, DownloadExt);
                            }
                            Current = new ExecuteReportAsChained(pageInfo, report, ExportType, previousPackageToPass, currentDownloadFn, lastReport, innerExecute);

                            // The shared package is told whether the chain wants page breaks
                            // between outputs.
                            if (previousPackageToPass != null)
                                previousPackageToPass.BreakPageOnChained = ChainedReport.PageBreak;

                            // Add a hidden parameter that will be past to any subreports, even nested ones. The
                            // subreports can then apply it to sections they want to be distinct by.
                            ParameterValue collateParam = null;
                            // The item's own parameter list is changed in place, so its
                            // CollateFilter value is overwritten for each collate value rather
                            // than added twice.
                            foreach (ParameterValue pv in item.ParameterValues)
                            {
                                if (pv.Name == "CollateFilter")
                                {
                                    collateParam = pv;
                                    break;
                                }
                            }
                            if (collateParam != null)
                                collateParam.Value = collateValue;
                            else
                                item.ParameterValues.Add(new ParameterValue()
                                {
                                    Name = "CollateFilter",
                                    Value = collateValue
                                });
                            // Prepare reads parameters and filters from the item, which now
                            // carries the current collate value.
                            Prepare(Current, item);

                            // The result is kept because the PDF entry below needs to know whether
                            // the run had no data.
                            var execResult = Current.ExecuteSync();
                            // NothingQualified calls Break on the shared package when one exists;
                            // Success marks the chain as having data, and any other result changes
                            // neither.
                            switch (execResult)
                            {
                                case wrExecuteReturnValue.ExceptionThrown:
                                {
                                    if (Current.Exception is WrUserMessage)
                                        IndicatePhaseUserMessage((WrUserMessage)Current.Exception);
                                    else
                                        IndicatePhaseException(Current.Exception);

                                    Current = null;
                                    return wrExecuteReturnValue.ExceptionThrown;
                                }
                                case wrExecuteReturnValue.NothingQualified:
                                {
                                    if (previousPackageToPass != null)
                                        previousPackageToPass.Break();
                                    break;
                                }
                                case wrExecuteReturnValue.Success:
                                    hasSuccess = true;
                                    break;
                            }

                            // A run with no data that shows only a message is flagged Skip for the
                            // merge.
                            if (isPdfPageBreak)
                                pdfFiles.Add(new ChainedPdfFilesToMerge(currentDownloadFn, execResult == wrExecuteReturnValue.NothingQualified && report.NoDataRenderType == Report.ReportNoDataRenderType.ShowMessage));
                        }
                        catch (Exception e)
                        {
                            // Exceptions thrown while building or running the child take the same
                            // reporting path as a failed ExecuteSync.
                            if (e is WrUserMessage)
                                IndicatePhaseUserMessage((WrUserMessage)e);
                            else
                                IndicatePhaseException(e);

                            Current = null;
                            return wrExecuteReturnValue.ExceptionThrown;
                        }

                        // The first run's package becomes the shared one; in PDF page-break mode
                        // it is reset before every run, so every run's package is taken here.
                        if (previousPackageToPass == null)
                        {
                            previousPackageToPass = Current.ExportPackage;
                            // Use export type for downloadable export type, e.g for sending through the email.
                            DownloadExt = Current.DownloadExt;
                        }

                        // If it is pdf page break, dispose this package and create a new one.
                        if (Current.ExportPackage is PdfExportPackage && isPdfPageBreak)
                        {
                            ((PdfExportPackage)(Current.ExportPackage)).Dispose();
                            ((PdfExportPackage)(Current.ExportPackage)).CloseWriter();
                        }

                        Current = null;

                        // Counted only after a run completes without error, so GetStatus never
                        // shows a run as done while it is still in progress.
                        CurrentReportNum++;
                    }
                }

                #endregion
            }
            else // It is not collated, just run the reports one after another
            {
                // Null until the first run creates a package, which later runs then receive.
                BaseExportPackage package = null;

                //Set up
                CurrentReportNum = 0;
                // Plain path: one run per item, in list order.
                while (CurrentReportNum < ChainedReport.ReportItems.Count)
                {
                    ReportItem item = ChainedReport.ReportItems[CurrentReportNum];

                    ReportObject reportObject;
                    wrReportType rt = wrReportType.Advanced;
                    // The item's type text chooses how embedded XML is read, and Advanced is used
                    // when it is null; Enum.Parse throws if the text names no member of
                    // wrReportType.
                    if (item.ReportType != null)
                        rt = (wrReportType)Enum.Parse(typeof(wrReportType), item.ReportType);
                    if (string.IsNullOrEmpty(item.EmbeddedReport))
                    {
                        reportObject = pageInfo.ReportObjectFactory.LoadFromRepository(item.Report, item.UdfData, true);
                    }
                    else
                    {
                        reportObject = pageInfo.ReportObjectFactory.LoadFromXml(item.EmbeddedReport, rt, item.Report, true, false);
                    }

                    if (reportObject == null)
                        throw new WrUserMessage("ReportNotFoundMsg", WrUserMessageType.Id, pageInfo, ChainedReport.ReportItems[CurrentReportNum].Report);

                    // Child reports record this chain as their parent.
                    reportObject.ParentId = ReportId;

                    Report report = null;
                    if (reportObject.ReportType == wrReportType.ExpressView)
                    {
                        ExpressView.ExpressView ev = reportObject as ExpressView.ExpressView;
                        bool flattenGroups = (ev.ExportSettings.FlattenGroupsInExcelAndCsv && (ExportType == wrExportType.Excel || ExportType == wrExportType.Csv));
                        bool useGroupColors = ev.ExportSettings.UseGroupColors;
                        if (ExportType == wrExportType.Excel || ExportType == wrExportType.Csv)
                        {
                            // Note: Flattened groups take precedence over styling the cells in Excel,
                            // and only one is allowed at a time.
                            if (ev.ExportSettings.FlattenGroupsInExcelAndCsv || !ev.ExportSettings.StyleCellsInExcel)
                                useGroupColors = false;
                        }
                        // Only this path scales the ExpressView's column widths for the export
                        // type before conversion.
                        ExpressView.ExpressView.ScaleColumnWidthsForExport(Utilities.GetExportTypeText(ExportType), ev);
                        report = ExpressView.ExpressViewConverter.ConvertToAdvancedReport(pageInfo, ev, new ExpressView.ExpressViewConverterOptions()
                        {
                            IncludeAllAggTypes = false,
                            IncludePageHeader = true,
                            IncludeTotalsText = true,
                            FlattenGroups = flattenGroups,
                            IncludeColumnHeaderText = true,
                            PadSectionsWithBlankRows = !flattenGroups,
                            UseGroupColors = useGroupColors
                        }, true);

                        report.Name = ev.Name;
                        report.Id = ev.Id;
                    }
                    else
                    {
                        report = reportObject as Report;
                    }

                    // Any object that is neither a Report nor an ExpressView leaves report null
                    // and stops the chain with this message.
                    if (report == null)
                        throw new WrUserMessage("DashboardCannotBeIncludedMsg");
                    // The child is linked to the chain report before it runs.
                    report.ParentReport = ChainedReport;

                    if (!string.IsNullOrEmpty(ChainedReport.DocumentPassword))
                    {
                        report.DocumentPassword = ChainedReport.DocumentPassword;
                    }

                    // Set No Data behavior.
                    if (ChainedReport.Main.ReportNoDataAction == ReportNoDataRenderAction.Show)
                        report.NoDataRenderType = Report.ReportNoDataRenderType.ShowReport;
                    else
                        report.NoDataRenderType = Report.ReportNoDataRenderType.ShowMessage;

                    // From here on, any failure becomes a phase message and ExceptionThrown
                    // instead of propagating.
                    try
                    {
                        LocalExecution innerExecute = null;
                        // A saved id exists at this index only when this execution was built from
                        // an earlier one or a previous run added it; otherwise innerExecute stays
                        // null.
                        if (CurrentReportNum < EmbeddedExecutionIds.Count)
                            innerExecute = (ExecutionManager.GetExecution(pageInfo, EmbeddedExecutionIds[CurrentReportNum]) as LocalExecution); // KEY! Pass the inner execution
                        string currentDownloadFn = DownloadFn;
                        if (isPdfPageBreak)
                        {
                            // Append _[num] to filename
                            package = null;
                            currentDownloadFn = string.Format("{0}_{1}{2}", DownloadFnNoExtension, pdfFiles.Count, DownloadExt);
                        }
                        // The last flag is true only for the final item, e.g. CurrentReportNum 2
                        // when there are 3 items.
                        Current = new ExecuteReportAsChained(pageInfo, report, ExportType, package, currentDownloadFn, CurrentReportNum == ChainedReport.ReportItems.Count - 1, innerExecute);

                        // For a new child run, its id is recorded and both this execution and the
                        // child are saved, so a later run built on this one can find the child at
                        // the same index.
                        if (innerExecute == null)
                        {
                            EmbeddedExecutionIds.Add(Current.Id);

                            LocalExecution outerExecute = new LocalExecution(this);
                            outerExecute.Save(pageInfo);

                            LocalExecution innerSaveExecute = new LocalExecution(Current);
                            innerSaveExecute.Save(pageInfo);
                        }

                        // When a package is passed, it is told whether the chain wants page
                        // breaks.
                        if (package != null)
                            package.BreakPageOnChained = ChainedReport.PageBreak;
                        
                        // Prepare applies the item's parameter and filter values to the child
                        // before it runs.
                        Prepare(Current, ChainedReport.ReportItems[CurrentReportNum]);

                        // The result is kept for the PDF skip flag below.
                        var execResult = Current.ExecuteSync();
                        switch (execResult)
                        {
                            case wrExecuteReturnValue.ExceptionThrown:
                            {
                                if (Current.Exception is WrUserMessage)
                                    IndicatePhaseUserMessage((WrUserMessage)Current.Exception);
                                else
                                    IndicatePhaseException(Current.Exception);

                                Current = null;
                                return wrExecuteReturnValue.ExceptionThrown;
                            }
                            // A run with no data calls Break on the package passed in, when there
                            // is one.
                            case wrExecuteReturnValue.NothingQualified:
                            {
                                if (package != null)
                                    package.Break();
                                break;
                            }
                            case wrExecuteReturnValue.Success:
                                hasSuccess = true;
                                break;
                        }

                        // In page-break mode each run adds its own file entry, including runs that
                        // had no data.
                        if (isPdfPageBreak)
                            pdfFiles.Add(new ChainedPdfFilesToMerge(currentDownloadFn, execResult == wrExecuteReturnValue.NothingQualified && report.NoDataRenderType == Report.ReportNoDataRenderType.ShowMessage));

                    }
                    catch (Exception e)
                    {
                        // Errors raised before or during the run are reported in the same way as a
                        // failed ExecuteSync.
                        if (e is WrUserMessage)
                            IndicatePhaseUserMessage((WrUserMessage)e);
                        else
                            IndicatePhaseException(e);

                        Current = null;
                        return wrExecuteReturnValue.ExceptionThrown;
                    }

                    // The first package becomes the shared one, and its extension becomes the
                    // download extension.
                    if (package == null)
                    {
                        package = Current.ExportPackage;
                        // Use export type for downloadable export type, e.g for sending through the email.
                        DownloadExt = Current.DownloadExt;
                    }

                    // If it is pdf page break, dispose this package and create a new one.
                    if (Current.ExportPackage is PdfExportPackage && isPdfPageBreak)
                    {
                        ((PdfExportPackage)(Current.ExportPackage)).Dispose();
                        ((PdfExportPackage)(Current.ExportPackage)).CloseWriter();
                    }

                    // Current is cleared so GetStatus reads this execution's own status until the
                    // next run starts.
                    Current = null;

                    CurrentReportNum++;
                }
            }

            // Reached only when no run failed; if none returned Success either, the chain as a
            // whole has nothing to show.
            if (!hasSuccess)
            {
                IndicatePhaseNothingQualified();
                return wrExecuteReturnValue.NothingQualified;
            }

            // Split PDFs are joined into DownloadFn; with zero files nothing is moved or merged.
            if (isPdfPageBreak)
            {
                if (pdfFiles.Count == 1)
                {
                    // A single file only needs renaming to the download name.
                    File.Move(pdfFiles[0].Name, DownloadFn);
                }
                else if (pdfFiles.Count > 1)
                {
                    // Several files are merged into DownloadFn with the chain's password, using
                    // the FIPS setting from setup.
                    PdfExportPackage.MergeMultipleFiles(pdfFiles, DownloadFn, ChainedReport.DocumentPassword, pageInfo.SetupData.General.AllowMD5OnFIPS);

                    // The per-run files are deleted after the merge, leaving only DownloadFn.
                    foreach (ChainedPdfFilesToMerge file in pdfFiles)
                    {
                        File.Delete(file.Name);
                    }
                }
            }

            // An Empty export writes no file, so only real exports are stored as temporary files.
            if (ExportType != wrExportType.Empty)
            {
                CloudStorage.CloudStorageBase.StoreTempFile(pageInfo, DownloadFn, CloudStorage.CloudStoragePathType.None);
            }

            // Success is reported only after the merge and storage steps have finished.
            IndicatePhaseSuccess();
            return wrExecuteReturnValue.Success;
        }

        /// <summary>
        /// Describes one per-run PDF: its file name and whether that run had no data and showed
        /// only a message.
        /// </summary>
        public class ChainedPdfFilesToMerge
        {
            public string Name;
            public bool Skip;

            public ChainedPdfFilesToMerge(string name, bool skip)
            {
                this.Name = name;
                this.Skip = skip;
            }
        }
        
        /// <summary>
        /// Phase, page count and message come from the running child when there is one, otherwise
        /// from this execution; isExecuting is always true.
        /// </summary>
        public override ExecuteStatusData GetStatus()
        {
            ExecuteStatusData subdata;

            if (Current != null)
                subdata = Current.GetStatus();
            else
                subdata = base.GetStatus();

            // Integer percent over runs finished, e.g. 7 of 15 gives 700 / 15 = 46.
            int percent = (CurrentReportNum * 100) / TotalReports;

            return new ChainedExecuteStatusData()
            {
                currReport = CurrentReportNum,
                totalReports = TotalReports,
                phase = subdata.phase,
                percent = percent,
                numPages = subdata.numPages,
                msg = subdata.msg,
                isExecuting = true
            };
        }
    }
}
