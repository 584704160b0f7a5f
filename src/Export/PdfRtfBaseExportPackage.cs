/*
 * Shared base for the iTextSharp packages: it creates one Document, opens it at most once and, on
 * Dispose, gives subclasses a FinalizeDocument hook before closing it.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public abstract class PdfRtfBaseExportPackage : BaseExportPackage, IDisposable
    {
        private bool isOpen;

        public iTextSharp.text.Document Document { get; private set; }

        public PdfRtfBaseExportPackage(string downloadFn)
            : base(downloadFn)
        {
            Document = new iTextSharp.text.Document();
        }

        /// <summary>
        /// Only the first call opens the Document and returns true; later calls return false.
        /// </summary>
        public override bool Open()
        {
            if (!isOpen)
            {
                Document.Open();
                isOpen = true;
                return true;
            }

            return false;
        }

        public bool IsOpen
        {
            get { return isOpen; }
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Document is cleared first, so the property reads null after Dispose and a second
            // Dispose does nothing.
            var cachedDocument = Document;
            Document = null;

            // Checks the Document's own open state rather than isOpen, so a document that was
            // never opened is neither finalized nor closed.
            if (cachedDocument != null && cachedDocument.IsOpen())
            {
                FinalizeDocument(cachedDocument);
                cachedDocument.Close();
            }
        }

        /// <summary>
        /// Allow deriving class to execute any actions before closing document.
        /// 
        /// This has to do with rtf which is buffered.
        /// </summary>
        /// <param name="document"></param>
        protected virtual void FinalizeDocument(iTextSharp.text.Document document)
        { }


    }

}
