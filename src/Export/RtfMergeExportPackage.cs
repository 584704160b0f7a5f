/*
 * Builds a Word document with Syncfusion DocIO and saves it to DownloadFn in the format matching
 * the report's template type. Templates added through AddTemplate stay open until Dispose has
 * saved the document, and are then closed; Open does no work.
 */
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using System;
using System.Collections.Generic;
using System.IO;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    public class RtfMergeExportPackage : BaseExportPackage, IDisposable
    {
        private FormatType formatType;

        public WordDocument Document { get; private set; }

        private IList<WordDocument> templates = new List<WordDocument>();

        public RtfMergeExportPackage(string downloadFn, Report.ReportTemplateType templateType)
            : base(downloadFn)
        {
            Document = new WordDocument();

            // Any other template type leaves formatType at its default value.
            switch (templateType)
            {
                case Report.ReportTemplateType.Rtf:
                    formatType = FormatType.Rtf;
                    break;
                case Report.ReportTemplateType.Doc:
                    formatType = FormatType.Doc;
                    break;
                case Report.ReportTemplateType.Docx:
                    formatType = FormatType.Docx;
                    break;
            }
        }

        public override bool Open()
        {
            return true;
        }

        public void AddTemplate(WordDocument template)
        {
            templates.Add(template);
        }

        public void CloseTemplates()
        {
            // Closes the templates in the order they were added; the list is not cleared, so they
            // stay in it after closing.
            foreach (WordDocument template in templates)
            {
                template.Close();
            }
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Once Document is null nothing is saved, so a second Dispose writes nothing.
            if (Document != null)
            {
                // Create truncates an existing file. Templates are closed only after
                // the document is saved, because saving may still need their content.
                using (FileStream fs = File.Open(DownloadFn, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Document.Save(fs, formatType);

                    CloseTemplates();

                    Document.Close();
                    Document = null;
                }
            }
        }
    }
}
