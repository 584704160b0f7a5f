/*
 * Holds one Syncfusion XlsIO workbook being built for export and writes it to DownloadFn when
 * disposed. Open creates the engine, sets the default file version from the chosen target and the
 * open password, and trims the new workbook to a single worksheet. Callers then fill sheets
 * through Worksheet, RowNum, WorksheetNum and the two dictionaries. Dispose saves, closes and
 * releases the engine, and Break reaches it through DisposePackage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Syncfusion.XlsIO;
using QuaneVo.Api.Common;
using System.IO;

namespace QuaneVo.Api.Export
{
    public class ExcelExportPackage : BaseExportPackage, IDisposable
    {
        public ExcelEngine Engine { get; private set; }

        public IApplication Application { get; private set; }

        public IWorkbook Workbook { get; private set; }

        public IWorksheet Worksheet { get; set; }

        public int RowNum { get; set; }

        public int WorksheetNum { get; set; }

        /// <summary>
        /// An ordered dictionary, so entries keep their insertion order; this class only creates it
        /// and leaves its contents to callers.
        /// </summary>
        public IOrderedDictionary StylesDict = new OrderedDictionary();
        public Dictionary<string, int> WorksheetNameCounts = new Dictionary<string, int>();

        private string password;

        private wrExcelExportTarget target;

        public ExcelExportPackage(string downloadFn, string password, wrExcelExportTarget target)
            : base(downloadFn)
        {
            this.password = password;
            this.target = target;
        }

        public override bool Open()
        {
            // A second Open on the same package returns false and leaves the existing workbook
            // untouched.
            if (Engine != null)
            {
                return false;
            }

            Engine = new ExcelEngine();
            Application = Engine.Excel;
            // A target value not listed here leaves the library's default version in place.
            switch (target)
            {
                case wrExcelExportTarget.v2003:
                    Application.DefaultVersion = ExcelVersion.Excel97to2003;
                    break;
                case wrExcelExportTarget.v2007:
                    Application.DefaultVersion = ExcelVersion.Excel2007;
                    break;
                case wrExcelExportTarget.v2010:
                    Application.DefaultVersion = ExcelVersion.Excel2010;
                    break;
                case wrExcelExportTarget.v2013:
                    Application.DefaultVersion = ExcelVersion.Excel2013;
                    break;
                case wrExcelExportTarget.v2016:
                    Application.DefaultVersion = ExcelVersion.Excel2016;
                    break;
            }
            Workbook = Application.Workbooks.Create();

            if (!String.IsNullOrEmpty(password))
            {
                Workbook.PasswordToOpen = password;
            }

            // Removes sheets from the end until only the first remains.
            while (Workbook.Worksheets.Count > 1)
            {
                Workbook.Worksheets.Remove(Workbook.Worksheets.Count - 1);
            }

            // RowNum restarts at zero on each successful Open.
            RowNum = 0;

            return true;
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Skipped when Open was never called or Dispose already ran, so a repeated Dispose
            // writes no file.
            if (Workbook != null)
            {                
              // Create truncates an existing file. The workbook is saved before the
              // engine is disposed, because disposing the engine first would leave nothing to
              // save.
              using (FileStream fs = File.Open(DownloadFn, FileMode.Create, FileAccess.Write, FileShare.None))
              {
                Workbook.SaveAs(fs);
                Workbook.Close(true);
                Workbook = null;
              }
            }
      
            if (Engine != null)
            {
                Engine.Dispose();
                Engine = null;
            }
        }
    }
}
