/*
 * Writes an HTML export to DownloadFn alongside a companion file with ".pg" appended, through two
 * public StreamWriters. Open creates or truncates both files, while OpenResume appends to existing
 * ones so an export can continue; Dispose flushes and closes each.
 */
using System;
using QuaneVo.Api.Common;
using System.IO;

namespace QuaneVo.Api.Export
{
    public class HtmlExportPackage : BaseExportPackage, IDisposable
    {
        public StreamWriter htmlFile;
        public string pageFn;
        public StreamWriter pageFile;
        public string metaFn;
        public HtmlExportPackage(string downloadFn)
            : base(downloadFn)
        {
            // Names are derived from DownloadFn, e.g. "out.html" gives "out.html.pg" and
            // "out.html.meta"; only the page file is opened by this class.
            pageFn = DownloadFn + ".pg";
            metaFn = DownloadFn + ".meta";
        }

        public override bool Open()
        {
            htmlFile = File.CreateText(DownloadFn);
            pageFile = File.CreateText(DownloadFn + ".pg");
            return true;
        }

        public override bool OpenResume()
        {
            htmlFile = File.AppendText(DownloadFn);
            pageFile = File.AppendText(DownloadFn + ".pg");
            return true;
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Each writer is nulled after closing, so a second Dispose does nothing.
            if (htmlFile != null)
            {
                htmlFile.Flush();
                htmlFile.Close();
                htmlFile = null;
            }
            if (pageFile != null)
            {
                pageFile.Flush();
                pageFile.Close();
                pageFile = null;
            }
        }
    }
}
