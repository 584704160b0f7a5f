using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using Xunit;

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// Reports with a template (the sample templates of config/reports) export through PdfMerger,
    /// RtfMerger and ExcelMerger; GetFields lists a template's fields; PdfExportPackage joins PDFs.
    /// </summary>
    public class TemplateTests
    {
        /// <summary>
        /// A report over Orders (order id and amount in its detail row, sorted by order id) whose
        /// template is the named file of the report folder, embedded in the report as the report's
        /// save path embeds it (RTF as its text, other types in Base64); each template field named in
        /// <paramref name="maps"/> takes the cell of that column: 0 order id, 1 amount with two
        /// decimals, 2 a formula (added when a field takes it): 1 when the amount is over 500, else 0.
        /// </summary>
        private static Report OrdersReport(PageInfo pageInfo, string template, params (string Field, int Col, bool Edit)[] maps)
        {
            var report = new Report(pageInfo);
            pageInfo.ReportObjectFactory.Active = report;
            report.Entities.Add(pageInfo.SetupData.Entities.GetEntity("orders", true, false).Clone());
            report.Rows.Add(new Row(pageInfo) { SectionType = "Detail" });
            var fields = new List<string> { "Orders.Order Id", "Orders.Amount" };
            if (maps.Any(m => m.Col == 2))
            {
                fields.Add("=IF({Orders.Amount}>500,1,0)");
            }
            for (int i = 0; i < fields.Count; i++)
            {
                report.Columns.Add(new Column(pageInfo) { Width = 100 });
                report.Cells.Add(new Cell(pageInfo) { Type = i < 2 ? CellType.Data : CellType.Formula, Text = fields[i], Row = 0, Col = i });
            }
            report.Cells[1].Format.Type = "Number";
            report.Cells[1].Format.DecimalPlaces = 2;
            report.Sorts.Add(new Sort(pageInfo, "Orders.Order Id"));
            byte[] bytes = File.ReadAllBytes(Path.Combine(pageInfo.SetupData.ReportPath, template));
            report.EmbeddedPdfTemplate = Path.GetExtension(template).Substring(1);
            report.PdfTemplate = report.EmbeddedPdfTemplate == "rtf" ? Encoding.UTF8.GetString(bytes) : Convert.ToBase64String(bytes);
            foreach (var map in maps)
            {
                report.PdfMaps.Add(new PdfMap { FieldName = map.Field, CellId = report.Cells[map.Col].Id, AllowEdit = map.Edit });
            }
            return report;
        }

        /// <summary>Executes the report to the export type and returns the download file's path.</summary>
        private static string Run(PageInfo pageInfo, Report report, wrExportType exportType)
        {
            var execution = new ExecuteReport(pageInfo, report, exportType);
            var result = ExecutionManager.ExecuteSync(pageInfo, execution, false);
            Assert.True(result == wrExecuteReturnValue.Success, result + ": " + execution.Exception);
            return execution.DownloadFn;
        }

        /// <summary>The page's own content stream (drawn text shows as "(text)Tj").</summary>
        private static string PageText(PdfReader reader, int page)
        {
            return Encoding.GetEncoding(1252).GetString(reader.GetPageContent(page));
        }

        [Fact]
        public void PdfFormTakesOneFlattenedPagePerRecordWithEditableFieldsRebuilt()
        {
            var pageInfo = TestConfig.Load();
            var report = OrdersReport(pageInfo, "orders-form.pdf", ("OrderId", 0, false), ("Amount", 1, true));

            var reader = new PdfReader(Run(pageInfo, report, wrExportType.Pdf));

            Assert.Equal(7, reader.NumberOfPages);
            Assert.Contains("(101)", PageText(reader, 1));
            Assert.Contains("(107)", PageText(reader, 7));
            // The form is flattened (the order id is drawn on the page); the editable amount is a
            // field again, one per page.
            Assert.Equal(Enumerable.Range(1, 7).Select(i => "Amount_" + i), reader.AcroFields.Fields.Keys.Cast<string>().OrderBy(k => k));
            Assert.Equal("250.00", reader.AcroFields.GetField("Amount_1"));
            Assert.Equal("18.75", reader.AcroFields.GetField("Amount_7"));
        }

        [Fact]
        public void PdfMultilineFieldOneCharacterWideTakesTheValueOneCharacterPerLine()
        {
            var pageInfo = TestConfig.Load();
            using (var stream = new FileStream(Path.Combine(pageInfo.SetupData.ReportPath, "narrow-form.pdf"), FileMode.Create))
            {
                var document = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(200, 200));
                PdfWriter writer = PdfWriter.GetInstance(document, stream);
                document.Open();
                writer.AddAnnotation(new TextField(writer, new iTextSharp.text.Rectangle(50, 20, 58, 180), "OrderId") { Options = BaseField.MULTILINE, FontSize = 10 }.GetTextField());
                document.Add(new iTextSharp.text.Paragraph(" "));
                document.Close();
            }
            var report = OrdersReport(pageInfo, "narrow-form.pdf", ("OrderId", 0, false));
            // The template is taken from the report folder rather than embedded.
            report.EmbeddedPdfTemplate = "";
            report.PdfTemplate = "narrow-form.pdf";

            var reader = new PdfReader(Run(pageInfo, report, wrExportType.Pdf));

            Assert.Equal(7, reader.NumberOfPages);
            Assert.Equal(new[] { "(1)", "(0)", "(1)" }, Regex.Matches(PageText(reader, 1), @"\(\d\)").Cast<Match>().Select(m => m.Value));
        }

        [Fact]
        public void WordTemplateFillsBookmarksPerRecordAndKeepsOnlyTrueKeepIfContent()
        {
            var pageInfo = TestConfig.Load();
            var report = OrdersReport(pageInfo, "orders-letter.docx", ("OrderId", 0, false), ("Amount", 1, false), ("KeepIfLarge", 2, false));

            string fn = Run(pageInfo, report, wrExportType.Rtf);

            Assert.EndsWith(".docx", fn);
            List<string> lines;
            using (var stream = File.OpenRead(fn))
            {
                lines = new XWPFDocument(stream).Paragraphs.Select(p => p.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            }
            // One copy of the template per record (page breaks between); 103 (1,200.00) is the only
            // order over 500, so only its copy keeps "Large order".
            Assert.Equal(8, lines.Count);
            Assert.Equal("Order 101 amount 250.00", lines[0]);
            Assert.Equal("Order 103 amount 1,200.00", lines[2]);
            Assert.Equal("Large order", lines[3]);
            Assert.Equal("Order 107 amount 18.75", lines[7]);

            // A binary Word 97-2003 template is refused with a message.
            report.PdfTemplate = Convert.ToBase64String(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            report.EmbeddedPdfTemplate = "doc";
            var execution = new ExecuteReport(pageInfo, report, wrExportType.Rtf);
            Assert.Equal(wrExecuteReturnValue.ExceptionThrown, ExecutionManager.ExecuteSync(pageInfo, execution, false));
            Assert.Contains("(.doc) files cannot be read", execution.Exception.Message);
        }

        [Fact]
        public void RtfTemplateRepeatsItsBlockWhileTheRepeatValueStaysTheSame()
        {
            var pageInfo = TestConfig.Load();
            File.WriteAllText(Path.Combine(pageInfo.SetupData.ReportPath, "repeat.rtf"), @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}" +
                @"\pard Large {\*\bkmkstart Large}x{\*\bkmkend Large}\par" + "\n" +
                @"\pard {\*\bkmkstart RepeatForEachLarge}Order {\*\bkmkstart OrderId}o{\*\bkmkend OrderId}{\*\bkmkend RepeatForEachLarge}\par" + "\n}");
            var report = OrdersReport(pageInfo, "repeat.rtf", ("Large", 2, false), ("RepeatForEachLarge", 2, false), ("OrderId", 0, false));

            string fn = Run(pageInfo, report, wrExportType.Rtf);

            Assert.EndsWith(".rtf", fn);
            string text = Regex.Replace(File.ReadAllText(fn), @"\\[a-z]+-?\d* ?|[{}]", "");
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Large") || l.StartsWith("Order"));
            // Orders 101-102 are not large, 103 is, 104-107 are not: three runs, one copy of the
            // template each.
            Assert.Equal(new[] { "Large 0", "Order 101", "Order 102", "Large 1", "Order 103", "Large 0", "Order 104", "Order 105", "Order 106", "Order 107" }, lines);
        }

        [Fact]
        public void ExcelTemplateTakesOneRowPerRecordUnderItsHeaderNames()
        {
            // The sample report "Orders List" names its template, orders-list.xlsx, beside it.
            var pageInfo = TestConfig.Load();
            var report = (Report)pageInfo.ReportObjectFactory.LoadFromRepository("Orders List", null);

            string fn = Run(pageInfo, report, wrExportType.Excel);

            Assert.EndsWith(".xlsx", fn);
            using (var stream = File.OpenRead(fn))
            {
                var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                Assert.Equal("OrderId", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal(7, sheet.LastRowNum);
                Assert.Equal(101, sheet.GetRow(1).GetCell(0).NumericCellValue);
                Assert.Equal(250, sheet.GetRow(1).GetCell(1).NumericCellValue);
                Assert.Equal(107, sheet.GetRow(7).GetCell(0).NumericCellValue);
                Assert.Equal(18.75, sheet.GetRow(7).GetCell(1).NumericCellValue);
            }
        }

        [Fact]
        public void GetFieldsListsTheFieldsOfEachTemplateKind()
        {
            var pageInfo = TestConfig.Load();

            Assert.Equal(new[] { "Amount", "OrderId" }, PdfMerger.GetFields(pageInfo, "orders-form.pdf").Select(m => m.FieldName));
            Assert.Equal(new[] { "Amount", "KeepIfLarge", "OrderId" }, RtfMerger.GetFields(pageInfo, "orders-letter.docx").Select(m => m.FieldName));
            Assert.Equal(new[] { "Amount", "OrderId" }, ExcelMerger.GetFields(pageInfo, "orders-list.xlsx").Select(m => m.FieldName));
        }

        [Fact]
        public void MergeMultipleFilesJoinsPdfsUnderThePasswordAndLeavesSkippedOnesOut()
        {
            var pageInfo = TestConfig.Load();
            var report = OrdersReport(pageInfo, "orders-form.pdf", ("OrderId", 0, false));
            report.DocumentPassword = "pw";
            string first = Run(pageInfo, report, wrExportType.Pdf);
            string second = Path.Combine(Path.GetDirectoryName(first), "second.pdf");
            File.Copy(first, second);
            string merged = Path.Combine(Path.GetDirectoryName(first), "merged.pdf");

            PdfExportPackage.MergeMultipleFiles(new List<ExecuteChained.ChainedPdfFilesToMerge>
            {
                new ExecuteChained.ChainedPdfFilesToMerge(first, false),
                new ExecuteChained.ChainedPdfFilesToMerge(first, true),
                new ExecuteChained.ChainedPdfFilesToMerge(second, false),
            }, merged, "pw");

            Assert.Throws<BadPasswordException>(() => new PdfReader(merged));
            var reader = new PdfReader(merged, Encoding.ASCII.GetBytes("pw"));
            Assert.Equal(14, reader.NumberOfPages);
            Assert.Contains("(107)", PageText(reader, 14));
        }
    }
}
