/*
 * Writes a report as plain text, one output line per cell row. Export opens the package, adding a
 * BOM for CSV when setup asks for it. It then writes the page header, optional setup info at the
 * top, the body through executionData.WriteReport calling back into Process, setup info at the
 * bottom, and the footer, and records one page. FillCells skips hidden columns, and the subclass
 * formats each cell through AddTextToLine.
 */
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    public abstract class TextBaseExporter : IExporter
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		protected PageInfo pageInfo;
        protected TextExportPackage exportPackage;
		private ReportExecutionData executionData;

		private int rowCntTot = 0;
        /// <summary>
        /// Indexed by source column, and loaded in Export before any FillCells call, so Process
        /// only works during Export.
        /// </summary>
        private bool[] hiddenCellArray;

		protected abstract void AddTextToLine(StringBuilder sb, Cell cell, bool includeStyleInfo, int outputColumnNbr);

        public TextBaseExporter(PageInfo pageInfo)
        {
        	this.pageInfo = pageInfo;
        }

        public bool Export(TextExportPackage exportPackage, ReportExecutionData executionData)
        {
            this.executionData = executionData;
            this.exportPackage = exportPackage;

            if (pageInfo.Report.ExportType == wrExportType.Csv && pageInfo.SetupData.General.WriteBOMtoCsv == true)
            {
                this.exportPackage.IncludeBOM = true;
            }

            exportPackage.Open();

            hiddenCellArray = executionData.GetHiddenCellsArray();

            FillCells(this.executionData.GetPageHeader(1, true), false);

            if (pageInfo.Report.IncludeSetupInfo == "Top")
            {
                FillCells(this.executionData.GetSetupInfo(), true);
            }

            logger.Debug("Report Start");

            this.executionData.WriteReport(this);

            logger.Debug("Report Complete");

            if (pageInfo.Report.IncludeSetupInfo == "Bottom")
            {
                FillCells(this.executionData.GetSetupInfo(), true);
            }

            FillCells(this.executionData.GetPageFooter(1, true), false);

            this.executionData.SetNumPages(1);

            return true;
        }

        public void Process(ExecuteCellCollection cells, Section section)
        {
            FillCells(cells, false);
        }

		public void Process(ExecuteCellCollection cells)
		{
			FillCells(cells, false);
		}

		protected void FillCells(ExecuteCellCollection dataCells, bool includeStyleInfo)
		{
			if (dataCells.RowCnt == 0)
				return;

			int rowCnt = dataCells.RowCnt;
			int colCnt = dataCells.ColCnt;

			rowCntTot += rowCnt;

			StringBuilder strBuild = new StringBuilder("");

			for (int i = 0; i < rowCnt; i++)
			{
				strBuild.Length = 0;

                // Counts visible columns only. With columns 0 to 3 and column 1 hidden, columns 0,
                // 2 and 3 get numbers 0, 1 and 2.
                int outputColumnNbr = 0;

				for (int j = 0; j < colCnt; j++)
				{
					if (hiddenCellArray[j])
					{
						continue;
					}

					Cell cell = dataCells.GetCell(i, j);
                    AddTextToLine(strBuild, cell, includeStyleInfo, outputColumnNbr);
                    outputColumnNbr++;
				}

                exportPackage.Writer.WriteLine(strBuild.ToString());
            }
		}
	}
}
