/*
 * Lays out a PDF document and reports its sizes in pixels rather than points, so widths and page
 * dimensions computed for PDF can serve HTML output. One constructor also builds a table from the
 * report's column widths and records the resulting pixel widths; the other only sets page size and
 * orientation.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using QuaneVo.Api.Common;
using Utilities = QuaneVo.Api.Common.Utilities;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    public class HtmlExporterHelper : PdfExporter
    {
        public HtmlExporterHelper(PageInfo pageInfo, bool createTable,
            ReportExecutionData.ExportColumnWidthCollection columnWidths)
            : base(pageInfo)
        {
            exportPackage = new HtmlPdfHelperExportPackage();
            InitializeDocument();
            if (createTable == true)
            {
                this.htmlExporterTable = CreateTable(pageInfo.Report.SimulatePdf, columnWidths);
                this.columnWidths = new int[htmlExporterTable.AbsoluteWidths.Length];
                for (int i = 0; i < this.columnWidths.Length; ++i)
                {
                    this.columnWidths[i] = Utilities.PointsToPixels(htmlExporterTable.AbsoluteWidths[i]);
                    this.totalColumnWidth += this.columnWidths[i];
                    columnWidths[i].AdjustedWidth = this.columnWidths[i];
                }
            }
        }

        public HtmlExporterHelper(PageInfo pageInfo, string pageSize, string pageOrientation)
            : base(pageInfo)
        {
            exportPackage = new HtmlPdfHelperExportPackage();
            InitializeDocument(pageSize, pageOrientation);
        }

        /// <summary>
        /// Null, with a total of 0, unless the table was created.
        /// </summary>
        public int[] ColumnWidths
        {
            get
            {
                return this.columnWidths;
            }
        }

        public int TotalColumnWidth
        {
            get
            {
                return this.totalColumnWidth;
            }
        }

        /// <summary>
        /// These properties hide the point-valued base members instead of overriding them, so a
        /// reference typed as PdfExporter still returns points.
        /// </summary>
        public int DocumentHeight
        {
            get
            {
                return Utilities.PointsToPixels(base.DocumentHeight);
            }
        }

        public int DocumentWidth
        {
            get
            {
                return Utilities.PointsToPixels(base.DocumentWidth);
            }
        }
        
        public int Margin
        {
            get
            {
                return Utilities.PointsToPixels(base.Margin);
            }
        }

        public int PageBodyWidth
        {
            get
            {
                return Utilities.PointsToPixels(base.PageBodyWidth);
            }
        }

        private PdfPTable htmlExporterTable = null;
        private int[] columnWidths = null;
        private int totalColumnWidth = 0;
    }
}
