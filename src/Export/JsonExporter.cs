using System.Collections.Generic;
using System.IO;
using System.Text;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// Writes the executed report as JSON: each section with its rows of cells (hidden columns left
    /// out). With chunking the sections are grouped in chunks whose byte offsets go to the ".pg"
    /// file; the ".meta" file holds the dynamic filters, as for the web page.
    /// </summary>
    public class JsonExporter : IExporter
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Rows written in one chunk; a section is never split between chunks.
        /// </summary>
        private const int ChunkRowCount = 1000;

        protected PageInfo pageInfo;
        private JsonExportPackage exportPackage;
        private bool[] hiddenCellArray;
        private int chunkRowCnt = 0;
        private int chunkCnt = 0;

        public JsonExporter(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Writes the report through the package; the package writes the last chunk and closes the
        /// files when it is disposed.
        /// </summary>
        public bool Export(JsonExportPackage exportPackage, ReportExecutionData executionData, bool useChunking, ExecuteFilters executeFilters)
        {
            this.exportPackage = exportPackage;
            exportPackage.useChunking = useChunking;
            exportPackage.CurrentExportPage = new ExecutedReportChunk();
            exportPackage.Open();

            hiddenCellArray = executionData.GetHiddenCellsArray();

            logger.Debug("Report Start");
            executionData.WriteReport(this);
            logger.Debug("Report Complete");

            executionData.SetNumPages(chunkCnt + (exportPackage.CurrentExportPage.Sections.Count > 0 ? 1 : 0));

            HtmlExporter.MetaData metaData = new HtmlExporter.MetaData();
            if (executeFilters != null)
                metaData.DynamicFilters = HtmlExporter.GetDynamicFilters(pageInfo.Report, executeFilters);
            metaData.Render(exportPackage);

            return true;
        }

        public void Process(ExecuteCellCollection cells)
        {
            AddSection(new ExecutedReportDetailSection(), cells);
        }

        public void Process(ExecuteCellCollection cells, Section section)
        {
            switch (section.Type)
            {
                case Section.SectionType.ReportHeader:
                    AddSection(new ExecutedReportReportHeaderSection(), cells);
                    break;
                case Section.SectionType.GroupHeader:
                    AddSection(new ExecutedReportGroupHeaderSection() { GroupBreakName = section.GroupBreakName, InstanceId = section.CurrentGroupNum }, cells);
                    break;
                case Section.SectionType.GroupFooter:
                    AddSection(new ExecutedReportGroupFooterSection() { GroupBreakName = section.GroupBreakName, InstanceId = section.CurrentGroupNum }, cells);
                    break;
                case Section.SectionType.ReportFooter:
                    AddSection(new ExecutedReportReportFooterSection(), cells);
                    break;
                default:
                    AddSection(new ExecutedReportDetailSection(), cells);
                    break;
            }
        }

        private void AddSection(ExecutedReportSection executedSection, ExecuteCellCollection cells)
        {
            // A section left empty (suppressed) is not written.
            if (cells.RowCnt == 0)
                return;

            for (int i = 0; i < cells.RowCnt; i++)
            {
                ExecutedReportRow row = new ExecutedReportRow();
                for (int j = 0; j < cells.ColCnt; j++)
                {
                    if (hiddenCellArray[j])
                        continue;

                    row.Cells.Add(GetExecutedCell(cells.GetCell(i, j)));
                }
                executedSection.Rows.Add(row);
            }

            exportPackage.CurrentExportPage.Sections.Add(executedSection);
            chunkRowCnt += cells.RowCnt;

            if (chunkRowCnt >= ChunkRowCount)
            {
                exportPackage.WriteCurrentExportPage();
                exportPackage.CurrentExportPage = new ExecutedReportChunk();
                chunkRowCnt = 0;
                chunkCnt++;
            }
        }

        private static ExecutedReportCell GetExecutedCell(Cell cell)
        {
            ExecutedReportCell executedCell;
            if (cell.Type == CellType.Hyperlink && cell.ExecuteFormulaData is UdfHyperlinkData)
                executedCell = new ExecutedReportHyperlinkCell() { Url = ((UdfHyperlinkData)cell.ExecuteFormulaData).Url };
            else
                executedCell = new ExecutedReportCell();

            // Text whose markup does not parse is kept as it is, as in the CSV export.
            string text = BaseExporter.GetStyledPhrase(cell.RichText) == null ? cell.RichText : cell.Text;
            executedCell.Text = text.Replace("!nl!", "\n");
            executedCell.Type = cell.Type.ToString();
            return executedCell;
        }

        /// <summary>
        /// Returns the whole JSON file of the execution.
        /// </summary>
        public static string GetJson(PageInfo pageInfo, IExecution execution)
        {
            string dlFn = execution.DownloadFn;
            if (!PageInfo.IsSchedulerService)
            {
                CloudStorageBase.RetrieveTempFile(pageInfo, dlFn, CloudStoragePathType.None, false);
            }
            return File.ReadAllText(dlFn, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the chunks startChunkNum to endChunkNum (from 1; -1 for just the first) as a JSON
        /// array, read at the offsets of the ".pg" file; null when the first is not there.
        /// </summary>
        public static string GetJson(PageInfo pageInfo, IExecution execution, int startChunkNum, int endChunkNum = -1)
        {
            if (startChunkNum < 1) return null;
            if (endChunkNum == -1) endChunkNum = startChunkNum;

            string dlFn = execution.DownloadFn;
            string pageFn = GetPageFn(execution);
            if (!PageInfo.IsSchedulerService)
            {
                CloudStorageBase.RetrieveTempFile(pageInfo, dlFn, CloudStoragePathType.None, false);
                CloudStorageBase.RetrieveTempFile(pageInfo, pageFn, CloudStoragePathType.None, false);
            }
            if (!File.Exists(dlFn) || !File.Exists(pageFn)) return null;

            string[] lines = File.ReadAllLines(pageFn);
            if (lines.Length < startChunkNum) return null;

            List<string> chunks = new List<string>();
            using (FileStream fsDl = new FileStream(dlFn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                for (int i = startChunkNum; i <= endChunkNum && i <= lines.Length; i++)
                {
                    string[] offsets = lines[i - 1].Split(',');
                    fsDl.Position = long.Parse(offsets[0]);
                    byte[] buffer = new byte[int.Parse(offsets[1])];
                    int count = fsDl.Read(buffer, 0, buffer.Length);
                    chunks.Add(Encoding.UTF8.GetString(buffer, 0, count));
                }
            }
            return "[" + string.Join(",", chunks) + "]";
        }

        /// <summary>
        /// Stores the ".pg" and ".meta" files of the execution in cloud storage.
        /// </summary>
        public static void SaveFilesToCloud(PageInfo pageInfo, IExecution execution)
        {
            CloudStorageBase.StoreTempFile(pageInfo, GetPageFn(execution), CloudStoragePathType.None);
            CloudStorageBase.StoreTempFile(pageInfo, execution.DownloadFn + ".meta", CloudStoragePathType.None);
        }

        private static string GetPageFn(IExecution execution)
        {
            return execution.DownloadFn + ".pg";
        }
    }
}
