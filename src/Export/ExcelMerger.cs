/*
 * Fills a worksheet from report data. The non-blank cells of the first sheet's first row name the
 * fields, and each BaseMerger flush writes one row of values beneath that header. Because the page
 * count is one, every field sits on page 0 and a "page" is a spreadsheet row. GetFields opens a
 * template separately only to list its field names.
 */
using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Reports;
using Syncfusion.XlsIO;
using System.IO;

namespace QuaneVo.Api.Export
{
    public class ExcelFieldData : FieldData
    {
        /// <summary>
        /// 1-based column of the header cell whose text matches the field name; stays 0 when no
        /// cell matches.
        /// </summary>
        public int colNum;
    }

    public class ExcelMerger : BaseMerger
    {
        public ExcelMerger(PageInfo pageInfo)
            : base(pageInfo)
        {
        }

        protected override void Initialize(BaseExportPackage package)
        {
            try
            {
                this.exportPackage = (ExcelMergeExportPackage) package;
                this.exportPackage.SetTemplate(GetReportTemplate(pageInfo, null));
                this.exportPackage.Open();
                // The fields are read from the opened workbook, so Open must come first.
                InitializeData(ExtractFields(pageInfo, exportPackage.Workbook));
            }
            catch (Exception ex)
            {
                // Any failure, including a user message, is rethrown as a plain Exception that
                // carries only the message text.
                throw new Exception("Error in ExcelMerger.Initialize: " + ex.Message);
            }
        }

        protected override void Finalize(bool exceptionThrown)
        {
            if (exceptionThrown == true)
            {
                return;
            }

            // When no row was written, one row is still written from the current values, with
            // nulls written as empty strings.
            if (this.pageRendered == false)
            {
                this.RenderPage(0);
            }

            // A workbook name equal to the first sheet's name is stretched down to the last
            // written row, keeping its start cell and last column; for example, A1:D1 with rowNum
            // 5 becomes A1:D5.
            if (exportPackage.Workbook.Names[exportPackage.Workbook.Worksheets[0].Name] != null)
            {
                IRange range = exportPackage.Workbook.Names[exportPackage.Workbook.Worksheets[0].Name].RefersToRange;
                exportPackage.Workbook.Names[exportPackage.Workbook.Worksheets[0].Name].RefersToRange =
                    exportPackage.Workbook.Worksheets[0].Range[range.Row, range.Column, this.rowNum, range.LastColumn];
            }
            if (exportPackage.Workbook.Worksheets.Count > 1)
                exportPackage.Workbook.ActiveSheetIndex = 1;
        }

        protected override int GetPageCount()
        {
            return 1;
        }

        /// <summary>
        /// A given templateName wins. Otherwise, an empty EmbeddedPdfTemplate means the template is
        /// fetched by the PdfTemplate name, and a non-empty one means PdfTemplate itself is
        /// Base64-decoded.
        /// </summary>
        private static byte[] GetReportTemplate(PageInfo pageInfo, string templateName)
        {
            ReportMgmtBase reportMgmt = ReportMgmtBase.GetObject(pageInfo, null);
            if (templateName != null)
            {
                return reportMgmt.GetTemplate(templateName);
            }
            if (String.IsNullOrEmpty(pageInfo.Report.EmbeddedPdfTemplate))
            {
                return reportMgmt.GetTemplate(pageInfo.Report.PdfTemplate);
            }
            return Base64Encoding.Decode(pageInfo.Report.PdfTemplate);
        }

        protected override FieldData GetFieldData(PdfMap pdfMap)
        {
            ExcelFieldData fieldData = new ExcelFieldData();
            fieldData.pdfMap = pdfMap;
            fieldData.pageIdx = 0;

            IRange headerRow = exportPackage.Workbook.Worksheets[0].Rows[0];
            for (int i = 0; i < headerRow.Cells.Length; ++i)
            {
                IRange cell = headerRow.Cells[i];
                if (cell.Value != null && cell.Value == pdfMap.FieldName)
                {
                    // Ranges are 1-based, so a name in the third header cell (i = 2) gives colNum
                    // 3.
                    fieldData.colNum = i + 1;
                    break;
                }                
            }
            // Never returns null, so InitializeData drops no map here.
            return fieldData;
        }

        protected override void RenderPage(int pageIdx)
        {
            // rowNum starts at the header row (1) and is raised before writing, so the first flush
            // lands on row 2; pageIdx is ignored.
            ++this.rowNum;
            foreach (ExcelFieldData fieldData in this.fieldDataArray)
            {
                exportPackage.Workbook.Worksheets[0].Range[this.rowNum, 
                    fieldData.colNum].Value = fieldData.pdfMap.CellValue == null ? "" : fieldData.pdfMap.CellValue;
            }
            this.pageRendered = true;
        }

        protected override void PopulateField(PdfMap pdfMap, int pageIdx, string value)
        {
            // The !nl! marker in cell text becomes a line break inside the Excel cell.
            if (value.IndexOf("!nl!") != -1)
            {
                value = value.Replace("!nl!", "\n");
            }
            InitializeField(pdfMap, pageIdx, value);
        }

        private static ReportPdfMapCollection ExtractFields(PageInfo pageInfo, IWorkbook workbook)
        {
            ReportPdfMapCollection pdfMaps = new ReportPdfMapCollection(pageInfo);

            // Each non-blank header cell becomes an Excel map named by its untrimmed value, which
            // GetFieldData compares exactly.
            foreach (IRange cell in workbook.Worksheets[0].Rows[0].Cells)
            {
                if (cell.Value != null && cell.Value.Trim() != "")
                {
                    PdfMap pdfMap = new PdfMap(PdfMapType.Excel);
                    pdfMap.FieldName = cell.Value;
                    pdfMaps.Add(pdfMap);
                }
            }
            pdfMaps.Sort();
            return pdfMaps;
        }

        public static ReportPdfMapCollection GetFields(PageInfo pageInfo, string templateName)
        {
            ExcelEngine excelEngine = null;
            IWorkbook workbook = null;
            try
            {
                excelEngine = new ExcelEngine();
                IApplication application = excelEngine.Excel;
                try
                {
                    // A template that fails with the default parse options is read again with
                    // ExcelParseOptions.Ignore; a second failure propagates.
                    workbook = application.Workbooks.Open(new MemoryStream(
                    GetReportTemplate(pageInfo, templateName)), ExcelOpenType.Automatic, ExcelParseOptions.Default);
                }
                catch
                {
                    workbook = application.Workbooks.Open(new MemoryStream(
                    GetReportTemplate(pageInfo, templateName)), ExcelOpenType.Automatic, ExcelParseOptions.Ignore);
                }
                
                return ExtractFields(pageInfo, workbook);
            }
            finally
            {
                // The workbook and engine are released even when parsing throws; the returned maps
                // are built before this runs.
                if (workbook != null)
                {
                    workbook.Close();
                }
                if (excelEngine != null)
                {
                    excelEngine.Dispose();
                }
            }
        }

        private ExcelMergeExportPackage exportPackage;
        private int rowNum = 1;
    }
}
