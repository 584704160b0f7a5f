/*
 * Loads an Excel template from bytes into a Syncfusion workbook for merging and saves the result
 * to DownloadFn when disposed. SetTemplate must be called before Open, which parses the bytes;
 * Dispose saves, closes and releases the engine.
 */
using System;
using Syncfusion.XlsIO;
using QuaneVo.Api.Common;
using System.IO;

namespace QuaneVo.Api.Export
{
    public class ExcelMergeExportPackage : BaseExportPackage, IDisposable
    {
        private byte[] template;

        public ExcelEngine Engine { get; private set; }

        public IApplication Application { get; private set; }

        public IWorkbook Workbook { get; private set; }

        public ExcelMergeExportPackage(string downloadFn)
            : base(downloadFn)
        {
        }

        public void SetTemplate(byte[] template)
        {
            this.template = template;
        }

        public override bool Open()
        {
            // Returns false if already opened, keeping the current workbook.
            if (Engine != null)
            {
                return false;
            }

            Engine = new ExcelEngine();
            Application = Engine.Excel;

            // If parsing with default options throws, the template is parsed again with
            // TrimFormulaOnColorFormat; an error on that second try propagates to the caller.
            try
            {
                Workbook = Application.Workbooks.Open(new MemoryStream(template), ExcelOpenType.Automatic, ExcelParseOptions.Default);
            }
            catch
            {
                Workbook = Application.Workbooks.Open(new MemoryStream(template), ExcelOpenType.Automatic, ExcelParseOptions.TrimFormulaOnColorFormat);
            }

            return true;
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (Workbook != null)
            {
                // Create truncates an existing file, so a shorter save leaves none of its old
                // trailing bytes in place.
                using (FileStream fs = File.Open(DownloadFn, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Workbook.SaveAs(fs);
                    Workbook.Close(true);
                    Workbook = null;
                }
            }

            // Runs even when no workbook was opened, so the engine alone is still released.
            if (Engine != null)
            {
                Engine.Dispose();
                Engine = null;
            }
        }
    }

}
