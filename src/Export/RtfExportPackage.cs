/*
 * RTF export over the shared iTextSharp Document: the constructor creates the file at DownloadFn
 * and binds an RtfWriter2 to it. Before the document closes, it is passed to
 * RtfExporter.WriteChapter.
 */
using iTextSharp.text.rtf;
using QuaneVo.Api.Common;
using System.IO;

namespace QuaneVo.Api.Export
{
    public class RtfExportPackage : PdfRtfBaseExportPackage
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        public RtfWriter2 Writer { get; private set; }

        public RtfExportPackage(string downloadFn)
            : base(downloadFn)
        {
            var fileStream = new FileStream(DownloadFn, FileMode.Create);
            logger.DebugFormat("CreateDocument: Fn={0}", DownloadFn);
            this.Writer = RtfWriter2.GetInstance(this.Document, fileStream);
        }

        protected override void FinalizeDocument(iTextSharp.text.Document document)
        {
            RtfExporter.WriteChapter(document);
        }

    }

}
