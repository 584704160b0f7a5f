/*
 * Streams report pages to DownloadFn as JSON and, when chunking, logs each page's byte offset and
 * length in a ".pg" file. With useChunking set, the output is {"Chunks":[...]} with one serialized
 * page per element; otherwise the sections of all pages merge into one flat array. Set useChunking
 * before Open, since Open and Dispose both choose brackets by it. Callers fill CurrentExportPage
 * and call WriteCurrentExportPage; Dispose writes any pending sections, closes the brackets and
 * closes both files.
 */
using System;
using System.Text;
using QuaneVo.Api.Common;
using System.IO;

namespace QuaneVo.Api.Export
{
    public class JsonExportPackage : BaseExportPackage, IDisposable
    {
        public StreamWriter writer;

        public StreamWriter pageFileWriter;

        public string metaFn;

        public bool useChunking;

        public ExecutedReportChunk CurrentExportPage;

        /// <summary>
        /// Decides whether a comma separator is needed before the next page.
        /// </summary>
        private bool hasWrittenFirstPage = false;

        public JsonExportPackage(string downloadFn)
            : base(downloadFn)
        {
            metaFn = DownloadFn + ".meta";
        }

        public override bool Open()
        {
            writer = File.CreateText(DownloadFn);
            pageFileWriter = File.CreateText(DownloadFn + ".pg");

            if (useChunking)
            {
                writer.WriteLine("{\"Chunks\":[");
            }
            else
            {
                writer.Write("[");
            }

            writer.Flush();

            return true;
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (CurrentExportPage.Sections.Count > 0)
            {
                WriteCurrentExportPage();
            }

            if (useChunking)
            {
                writer.Write(Environment.NewLine + "]}");
            }
            else
            {
                writer.Write("]");
            }

            writer.Close();
            pageFileWriter.Close();
        }

        public void WriteCurrentExportPage()
        {
            if (hasWrittenFirstPage == true)
            {
                writer.WriteLine(",");
                writer.Flush();
            }

            string json;
            if (useChunking)
            {
                json = Json.Serialize(CurrentExportPage, false, Json.Encoding.None);
            }
            else
            {
                json = Json.Serialize(CurrentExportPage.Sections, false, Json.Encoding.None);
                // Strips the outer brackets of the serialized array, e.g. "[{a},{b}]" becomes
                // "{a},{b}", so each page's sections join the single array opened in Open.
                json = json.Substring(1, json.Length - 2);
            }

            // Read after the separator is flushed, so the offset marks the first byte of this
            // page's JSON.
            long beginOffset = writer.BaseStream.Length;

            writer.Write(json);
            writer.Flush();

            hasWrittenFirstPage = true;

            if (useChunking)
            {
                long endOffset = writer.BaseStream.Length;
                // Example: a page starting at byte 12 that ends the file at byte 300 is logged as
                // "12,288".
                long length = endOffset - beginOffset;

                pageFileWriter.WriteLine(beginOffset.ToString() + "," + length.ToString());
                pageFileWriter.Flush();
            }
        }
    }
}
