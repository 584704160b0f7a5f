/*
 * Runs a report over an ExecuteDataTable in two passes. The constructor reads the rows forward and
 * decides, per row, which group headers, details, footers and subreports break. It writes each
 * emitted section as one line of an intermediate file, then reopens that file for reading. Callers
 * pull sections back in order through NextSection, which resolves each line to its Section and
 * loads the saved values and cell references into it. Page header and footer lines are skipped in
 * what is returned, but they still update their values as they are passed. Progress runs from 0 to
 * 50 percent over rows while writing and from 50 to 100 percent over lines while reading.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.CrossTab;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Common;
using static QuaneVo.Api.Common.Log;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// Assembles sections, detail lines, and subreports into an intermediate file.
    /// This file will later be read to create the appropriate output type.
    /// </summary>
    public class ReportExecutionSection
    {
        private static readonly Logger logger = GetLogger("Lanvalin Logger");

        //
        // Public Constants and Enums
        public enum DataResults { Data, NoDataReport, NoDataMessage }

        /// <summary>
        /// Bit flags that tell ProcessDataRow what to do with one row; CalcAggs alone is used for
        /// rows that only feed aggregates, and ProcessAll is 2|4|8, which leaves CalcAggs out.
        /// </summary>
        [Flags]
        private enum ProcessOptions { None = 0, CalcAggs = 1, ProcessHeaders = 2, ProcessDetail = 4, ProcessFooters = 8, ProcessAll = 14 }

        //
        // Instance fields
        private ExecuteDataTable executeDt;
        private PageInfo pageInfo = null;
        private Report report = null;
        /// <summary>
        /// Running count of rows read forward, written as the last field of every line; it is not
        /// executeDt.RowId, and rewinding with SetDataPosition does not change it.
        /// </summary>
        private int dtRow = -1;
        private StreamReader reader;
        private ActiveLocalExecution execution;
        /// <summary>
        /// True only when the page header has variables and so is written into the file; otherwise
        /// its cell references are saved once in the constructor and loaded back after writing.
        /// </summary>
        private bool writePageHeader = false;
        private bool writePageFooter = false;
        /// <summary>
        /// currSection counts lines read back and numSections counts lines written; their ratio
        /// drives the second half of the progress bar.
        /// </summary>
        private int currSection;
        private int numSections;
        private CrossTabExecute crossTabExecute;
        private DataResults dataResults;
        /// <summary>
        /// Line held back by a peek so that the next read returns it again.
        /// </summary>
        private string peekedLine = null;

        /// <param name="pageInfo">PageInfo or null only in Self-Sustained Mode</param>
        public ReportExecutionSection(PageInfo pageInfo, Report report, ExecuteDataTable executeDt, ActiveLocalExecution execution)
        {
            this.pageInfo = pageInfo;
            this.report = report;
            this.execution = execution;
            this.execution.IndicatePhaseWriteOutput();
            this.executeDt = executeDt;
            crossTabExecute = new CrossTabExecute(this.pageInfo, this.report.CrossTabs);

            Section pageHeader = this.report.Sections.PageHeader;
            if (pageHeader != null)
            {
                // Only page sections with variables go into the file; for the others, cell
                // references are saved now, before the first row is read, and loaded back at the
                // end of the constructor.
                writePageHeader = pageHeader.SectionVariableValueProvider.HasVariables;
                if (!writePageHeader)
                {
                    SaveCellReferences(pageHeader);
                }
            }
            else
            {
                writePageHeader = false;
            }

            Section pageFooter = this.report.Sections.PageFooter;
            if (pageFooter != null)
            {
                writePageFooter = pageFooter.SectionVariableValueProvider.HasVariables;
                if (!writePageFooter)
                {
                    SaveCellReferences(pageFooter);
                }
            }
            else
            {
                writePageFooter = false;
            }

            // The first row is read before anything is written. With no rows and ShowMessage, no file
            // is written and reader stays null, so NextSection is only usable when Results is not
            // NoDataMessage.
            bool dataExists = SetFirstDataRow();
            if (!dataExists && (this.report.NoDataRenderType == Report.ReportNoDataRenderType.ShowMessage))
            {
                dataResults = DataResults.NoDataMessage;
                logger.Warn("Export: No Data");
                this.executeDt.Dispose();
                return;
            }

            // Report header, body and report footer are written in that order; with no rows the
            // header and footer are still written and Results becomes NoDataReport.
            using (StreamWriter writer = new StreamWriter(execution.IntermediateFn))
            {
                WriteReportHeader(writer);

                if (dataExists)
                {
                    WriteReport(writer, this.report.Sections);
                }
                else
                {
                    dataResults = DataResults.NoDataReport;
                }

                WriteReportFooter(writer);
                writer.Flush();
            }

            // The data table is needed only while writing; from here on, reading uses the file and
            // the sections.
            this.executeDt.Dispose();
            this.executeDt = null;

            // Caches filled by the cell references during writing are cleared before the file is
            // read back.
            foreach (CellVariable cellVariable in this.report.Cells.CellVariableCollection.Variables)
            {
                if (cellVariable is CellReference)
                {
                    ((CellReference)cellVariable).ClearCache();
                }
                else if (cellVariable is WidgetCellReference)
                {
                    ((WidgetCellReference)cellVariable).ClearCache();
                }
            }

            // Read as UTF-8, which matches the default encoding of the StreamWriter used to write
            // the file.
            reader = new StreamReader(execution.IntermediateFn, Encoding.UTF8);
            if (writePageHeader)
            {
                // Cell references for page headers are saved with the section.
                // Load form section to cell references.
                NextSectionInReportData();
            }
            else if (this.report.Sections.PageHeader != null)
            {
                LoadCellReferences(this.report.Sections.PageHeader);
            }
            if (writePageFooter)
            {
                // Cell references for page footers are saved with the section.
                // Load form section to cell references.
                NextSectionInReportData();
            }
            else if (this.report.Sections.PageFooter != null)
            {
                LoadCellReferences(this.report.Sections.PageFooter);
            }
        }

        /// <summary>
        /// Data unless the constructor found no rows: NoDataReport when a file holding only report
        /// header and footer was written, and NoDataMessage when nothing was written.
        /// </summary>
        public DataResults Results
        {
            get { return dataResults; }
        }

        public CrossTabExecute CrossTabExecute
        {
            get { return crossTabExecute; }
        }

        /// <summary>
        /// Advances to the next section in the report and format data. Stops enumeration at the end of intermediate file.
        /// </summary>
        /// <returns>null at end of the file</returns>
        public Section NextSection()
        {
            Section section;

            // Page header and footer lines are parsed and loaded like any other line, which
            // refreshes their values for later output, but they are never returned to the caller.
            do
            {
                section = NextSectionInReportData();
            } while (section != null && (section.IsPageHeader || section.IsPageFooter));

            // Reaching the end of the file disposes the reader.
            if (section == null)
            {
                Dispose();
            }

            return section;
        }

        /// <summary>
        /// Looks at the very next line without consuming it. The peeked section is still parsed and
        /// its values and cell references are loaded. A page header or footer line counts as not
        /// detail.
        /// </summary>
        public bool IsNextSectionDetail()
        {
            Section section = NextSectionInReportData(peek: true);

            if (section == null)
            {
                return false;
            }

            return section.Type == Section.SectionType.Detail;
        }

        /// <summary>
        /// Does nothing when the constructor ended with NoDataMessage, since no reader was opened.
        /// </summary>
        public void Dispose()
        {
            if (reader == null)
            {
                return;
            }

            reader.Dispose();
            reader.Close();
        }

        private Section NextSectionInReportData(bool peek = false)
        {
            string line;

            // A line held back by a peek is returned before the file is read again, and a peeking
            // read stores its line there once more.
            if (!string.IsNullOrEmpty(peekedLine))
            {
                line = peekedLine;
                peekedLine = null;
            }
            else
            {
                line = reader.ReadLine();
            }

            if (peek)
            {
                peekedLine = line;
            }

            if (line == null)
            {
                return null;
            }

            // Layout is the section path, then one field per section variable, then the row
            // counter, all separated by |~|; for example 2,1|~|East|~|140|~|57 names section 1
            // inside section 2's subsections, with two values and row counter 57.
            string[] lineParts = Utilities.SplitString(line, "|~|");

            string[] allIdxIds = lineParts[0].Split(',');
            ReportSectionCollection secs = report.Sections;
            Section section = secs[Int32.Parse(allIdxIds[0])];
            // Each index descends one level: the section found supplies the collection searched by
            // the next index, so the result is the innermost section.
            foreach (string idx in allIdxIds)
            {
                section = secs[Int32.Parse(idx)];
                secs = section.Sections;
            }

            // The trailing field is the dtRow value at write time, not executeDt.RowId.
            section.DataTableRowIndex = Int32.Parse(lineParts.Last());

            // Variable values start at index 1 and are read in variable order, so the trailing row
            // field is not read as a value.
            section.SectionVariableValueProvider.LoadValuesFromArray(lineParts, 1);
            LoadCellReferences(section);
            SetSectionProcessed();
            return section;
        }

        /// <summary>
        /// A report header or footer is preceded by a page header/footer write, which adds a line
        /// only if the page values changed.
        /// </summary>
        private void WriteReportHeader(StreamWriter writer)
        {
            if (report.Sections.ReportHeader != null)
            {
                WritePageHeaderFooter(writer);
                WriteReportSection(writer, report.Sections.ReportHeader);
            }
        }

        private void WriteReportFooter(StreamWriter writer)
        {
            if (report.Sections.ReportFooter != null)
            {
                WritePageHeaderFooter(writer);
                WriteReportSection(writer, report.Sections.ReportFooter);
            }
        }

        /// <summary>
        /// Called before every row and before the report header and footer; a page section's
        /// provider returns no values unless one changed since the last write, so repeated calls
        /// add lines only on change.
        /// </summary>
        private void WritePageHeaderFooter(StreamWriter writer)
        {
            if (writePageHeader)
            {
                WriteReportSection(writer, report.Sections.PageHeader);
            }
            
            if (writePageFooter)
            {
                WriteReportSection(writer, report.Sections.PageFooter);
            }
        }


        /// <param name="sections">Changes with subreports or header/footer groups</param>
        private void WriteReport(StreamWriter writer, ReportSectionCollection sections)
        {
            // Drives rows for one section collection until IsReportBreak reports a break for it or
            // the data runs out. When a subreport in a row reads ahead, the rows it used are only
            // aggregated here, and footers run on the last of them. With row ids 10 to 13, rows 11
            // and 12 get CalcAggs only, and row 13 gets CalcAggs plus footers.
            do
            {
                // Checked once per row, so a suspended execution pauses between rows.
                SuspendThread.WaitUntilUnsuspended();
                long fromToRowId = 0;
                if (!sections.IsSubReport)
                {
                    // Normally this loop is controlled by outside
                    // though in subreport context the control must be here
                    fromToRowId = ProcessDataRow(writer, ProcessOptions.CalcAggs | ProcessOptions.ProcessHeaders | ProcessOptions.ProcessDetail | ProcessOptions.ProcessFooters, sections);
                }
                else
                {
                    // Inside a subreport, footers are left out of the first pass; the parent
                    // writes the subreport footer after the nested WriteReport returns.
                    fromToRowId = ProcessDataRow(writer, ProcessOptions.CalcAggs | ProcessOptions.ProcessHeaders | ProcessOptions.ProcessDetail, sections);
                }

                if (fromToRowId != executeDt.RowId)
                {
                    while (SetNextDataRow() && fromToRowId > executeDt.RowId)
                    {
                        ProcessDataRow(writer, ProcessOptions.CalcAggs, sections);
                    }
                    ProcessDataRow(writer, ProcessOptions.CalcAggs | ProcessOptions.ProcessFooters, sections);
                }
            }
            while (!sections.IsReportBreak(executeDt) && SetNextDataRow());
        }

        /// <summary>
        /// Handles one data row across every section of the collection. Returns the highest row id
        /// reached, which exceeds the starting row only when a nested subreport read ahead.
        /// </summary>
        private long ProcessDataRow(StreamWriter writer, ProcessOptions options, ReportSectionCollection sections)
        {
            long fromRowId = executeDt.RowId;
            long toRowId = fromRowId;
            bool first = true;

            WritePageHeaderFooter(writer);

            foreach (Section section in sections)
            {
                // Only the first header group met in this collection is flagged, because first
                // turns false only on a match.
                if (first && report.GroupsOnSeparateWorksheets && section.IsHeaderGroup &&
                    report.ExecExportType == wrExportType.Excel)
                {
                    // Only works for Excel because other formats look different enough that we wouldnt want to show them like this
                    // By default, if the export mode is anything but excel you get the default behavior that doesnt add page breaks
                    // Only with Excel do you get pages
                    first = false;
                    section.GroupsOnSeparateWorksheets = true;
                }

                // Sections of the kinds named in options that break at this row are primed for
                // cell-reference saving before aggregates are updated; unlike the writing step
                // below, this also covers page and report headers and footers.
                if (((options & ProcessOptions.ProcessDetail) == ProcessOptions.ProcessDetail && section.IsDetail) ||
                    ((options & ProcessOptions.ProcessHeaders) == ProcessOptions.ProcessHeaders && (section.IsHeaderGroup || section.IsPageHeader || section.IsReportHeader)) ||
                    ((options & ProcessOptions.ProcessFooters) == ProcessOptions.ProcessFooters && (section.IsFooterSectionType || section.IsPageFooter)))
                {
                    if (section.IsBreak(executeDt, section.GroupsOnSeparateWorksheets))
                    {
                        PrimeSaveCellReferences(section);
                    }
                }

                // HasAggregated is or-ed, so it stays true once any row fed an aggregate, until
                // the subreport code resets it.
                if ((options & ProcessOptions.CalcAggs) == ProcessOptions.CalcAggs)
                {
                    section.HasAggregated |= section.SectionVariableValueProvider.UpdateAggregates(executeDt);

                    if (section.HasCrossTab)
                    {
                        crossTabExecute.Process(section.CrossTabId, executeDt);
                    }
                }

                
                    // Page and report headers and footers are never written from here;
                    // WritePageHeaderFooter, WriteReportHeader and WriteReportFooter handle them.
                    if (!section.IsPageHeader && !section.IsPageFooter && !section.IsReportHeader && !section.IsReportFooter)
                    {

                        if (((options & ProcessOptions.ProcessDetail) == ProcessOptions.ProcessDetail && (section.IsDetail || section.IsSubreport)) ||
                            ((options & ProcessOptions.ProcessHeaders) == ProcessOptions.ProcessHeaders && section.IsHeaderGroup) ||
                            ((options & ProcessOptions.ProcessFooters) == ProcessOptions.ProcessFooters && section.IsFooterGroup))
                        {
                            if (section.IsBreak(executeDt, false))
                            {
                                if (section.IsSubreport)
                                {
                                    // If a subreport holds more than one footer group, the last
                                    // one enumerated is used.
                                    Section footerForSubreport = null;

                                    // loop to find the subreport footer
                                    foreach (Section s in section.Sections)
                                    {
                                        if (s.IsFooterGroup)
                                        {
                                            footerForSubreport = s;
                                        }
                                    }

                                    // Per-instance state is reset before the nested run, so the
                                    // footer decision below reflects only this instance.
                                    section.Sections.DetailWritten = false;
                                    if (footerForSubreport != null)
                                    {
                                        footerForSubreport.HasAggregated = false;
                                    }
                                    // this is subreport, and header probably wasn't written
                                    section.Sections.WriteQueue.Clear();

                                    if (!section.HasCrossTab && section.HasWidget)
                                    {
                                        WriteReportSection(writer, section, saveCellReferences: false);
                                    }

                                    WriteReport(writer, section.Sections); // changes the current data row to the last row ID of the subreport

                                    SaveSubReportWidgetValues(section); // saves widget values for every instance of the subreport

                                    // Remembers the farthest row any subreport reached, then
                                    // rewinds so the remaining sections see this row again.
                                    if (executeDt.RowId > toRowId)
                                    {
                                        toRowId = executeDt.RowId;
                                    }

                                    SetDataPosition(fromRowId);

                                    if (footerForSubreport != null)
                                    {
                                        // The footer is written only when the instance produced
                                        // detail, aggregated something, or carries a cross tab or
                                        // widget; queued headers are flushed first so they precede
                                        // it.
                                        if (section.Sections.DetailWritten || footerForSubreport.HasAggregated || footerForSubreport.HasCrossTab ||
                                            (!footerForSubreport.HasCrossTab && footerForSubreport.HasWidget))
                                        {
                                            while (section.Sections.WriteQueue.Count > 0)
                                            {
                                                WriteReportSection(writer, section.Sections.WriteQueue.Dequeue());
                                            }
                                            WriteReportSection(writer, footerForSubreport);
                                        }
                                    }
                                }
                                else if (fromRowId == toRowId || section.IsDetail) // row is part of the sub report and controlled elsewhere
                                {
                                    // This branch runs for detail sections, and for group sections
                                    // only while no subreport in this pass has read ahead of the
                                    // starting row.
                                    if (sections.IsSubReport && section.IsHeaderGroup)
                                    {
                                        // Queue unneeded headers for subreports, header is written only when subreport is not empty
                                        sections.WriteQueue.Enqueue(section);
                                    }
                                    else
                                    {
                                        // Marks the instance as having detail and flushes the
                                        // queued headers in queue order before writing the detail
                                        // itself.
                                        if (sections.IsSubReport && section.IsDetail)
                                        {
                                            sections.DetailWritten = true;
                                            while (sections.WriteQueue.Count > 0)
                                            {
                                                WriteReportSection(writer, sections.WriteQueue.Dequeue());
                                            }
                                        }
                                        WriteReportSection(writer, section);
                                    }
                                }
                            }
                        }
                    }
                
            }
            return toRowId;

        }

        /// <summary>
        /// Runs once per subreport instance after its nested rows are written, passing false where
        /// SaveCellReferences passes true.
        /// </summary>
        private void SaveSubReportWidgetValues(Section section)
        {
            foreach (CellVariable cellVar in report.Cells.CellVariableCollection.Variables)
            {
                if (cellVar is WidgetCellReference)
                {
                    ((WidgetCellReference)cellVar).ProcessSectionForSave(section, executeDt,false);
                }
            }
        }

        /// <summary>
        /// Writes one line for the section at the current row unless its provider reports no
        /// change, which happens for an unchanged page section. Only written lines save cell
        /// references and count toward numSections. Aggregates that reset per section are told of
        /// the break even when nothing was written.
        /// </summary>
        private void WriteReportSection(StreamWriter writer, Section section, bool saveCellReferences = true)
        {
            string sectionPrefixIds = (section.SectionPrepend + section.SectionIdx);
            
            if (section.HasCrossTab)
            {
                ReportCrossTab rpCrossTab = report.CrossTabs.GetItem(section.CrossTabId);
                if (rpCrossTab != null)
                {
                    crossTabExecute.Save(rpCrossTab);
                }
            }

            section.SectionVariableValueProvider.LoadValuesFromDataRow(executeDt);
            string[] keyValues = section.SectionVariableValueProvider.SaveValuesIntoArray(executeDt);

            if (keyValues != null)
            {
                // Example: prefix 3 with values A and 5 at dtRow 7 gives 3|~|A|~|5|~|7.
                StringBuilder line = new StringBuilder();
                line.Append(sectionPrefixIds);
                foreach (string keyValue in keyValues)
                {
                    line.Append("|~|");
                    line.Append(keyValue);
                }

                line.Append("|~|");
                line.Append(dtRow);
                
                
                // Carriage returns are dropped and line feeds become !nl!, so each record stays on
                // a single line for ReadLine.
                line.Replace("\r", "");
                line.Replace("\n", "!nl!");

                writer.WriteLine(line.ToString());

                if (saveCellReferences)
                {
                    SaveCellReferences(section);
                }

                numSections++;
            }

            section.SectionVariableValueProvider.ClearAggregatesForSectionBreak();
        }

        // Primes sections that are changing, it should be set before report processing
        private void PrimeSaveCellReferences(Section section)
        {
            // Plain cell references are primed for every section, widget references only for
            // sections that are not page or report headers or footers.
            bool isPageSection = section.IsPageFooter || section.IsPageHeader || section.IsReportFooter || section.IsReportHeader;

            foreach (CellVariable cellVariable in report.Cells.CellVariableCollection.Variables)
            {
                if (cellVariable is CellReference)
                {
                    ((CellReference)cellVariable).PrimeSectionForSave(section, executeDt);
                }
                else if (!isPageSection && cellVariable is WidgetCellReference)
                {
                    ((WidgetCellReference)cellVariable).PrimeSectionForSave(section, executeDt);
                }
            }
        }

        private void SaveCellReferences(Section section)
        {
            // If section is valid, save the values of the cell references
            foreach (CellVariable cellVariable in report.Cells.CellVariableCollection.Variables)
            {
                if (cellVariable is CellReference)
                {
                    ((CellReference)cellVariable).ProcessSectionForSave(section, executeDt);
                }
                else if (cellVariable is WidgetCellReference)
                {
                    ((WidgetCellReference)cellVariable).ProcessSectionForSave(section, executeDt, true);
                }

            }
        }

        /// <summary>
        /// Used on the read side, both for each line read back and for page sections that were not
        /// written to the file.
        /// </summary>
        private void LoadCellReferences(Section section)
        {
            // Load cell references from section
            foreach (CellVariable cellVariable in report.Cells.CellVariableCollection.Variables)
            {
                // If we are loading an actual cell reference (not a datafield)
                // Configure the cellReference for this section
                if (cellVariable is CellReference)
                {
                    ((CellReference)cellVariable).ProcessSectionForRead(section);
                }
                else if (cellVariable is WidgetCellReference)
                {
                    ((WidgetCellReference)cellVariable).ProcessSectionForRead(section);
                }

            }
        }

        /// <summary>
        /// Starts the row counter at 0 and returns false when the table has no rows.
        /// </summary>
        private bool SetFirstDataRow()
        {
            dtRow = 0;
            SetRowsProcessed();
            return executeDt.ReadNext();
        }

        private bool SetNextDataRow()
        {
            dtRow++;
            SetRowsProcessed();
            return executeDt.ReadNext();
        }

        /// <summary>
        /// Skips the re-read when the table already sits on the requested row.
        /// </summary>
        private bool SetDataPosition(long dataPos)
        {
            if (executeDt.RowId == dataPos && executeDt.HasCurrentRow)
            {
                return true;
            }
            return executeDt.Read(dataPos);
        }

        /// <summary>
        /// The percent that is set in this function is what is mapped to the progress bar.
        /// </summary>
        private void SetRowsProcessed()
        {
            // Maps row progress to 0 to 50: with 200 rows, dtRow 40 gives 40*50/200 = 10, and an
            // empty table or a counter past the end gives 50.
            execution.SetPercentage((executeDt.RowCnt == 0 || dtRow >= executeDt.RowCnt) ? 50 : (dtRow * 50 / executeDt.RowCnt));
        }

        /// <summary>
        /// The percent that is set in this function is what is mapped to the progress bar.
        /// </summary>
        private void SetSectionProcessed()
        {
            currSection++;
            // Maps line progress to 50 to 100: with 8 lines written, the second read gives 50 +
            // 2*50/8 = 62. currSection is at least 1 after the increment, so numSections 0 takes
            // the 50 branch and never divides by zero.
            execution.SetPercentage(50 + ((currSection > numSections) ? 50 : (currSection * 50 / numSections)));
        }
    }
}
