/*
 * Creates a PDF export bound to DownloadFn through iTextSharp, optionally password-encrypted, and
 * merges PDF files into one. The constructor already creates the file and attaches a PdfWriter to
 * the inherited Document, so the file exists before Open. CloseWriter closes the writer and then
 * the stream. MergeMultipleFiles copies every page of each non-skipped input, in list order, into
 * a new output file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using iTextSharp.text;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Common;
using System.IO;

namespace QuaneVo.Api.Export
{
    using NodaTime.Text;

    public class PdfExportPackage : PdfRtfBaseExportPackage
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private FileStream fileStream;

        public PdfWriter Writer { get; private set; }

        private string password;

        public PdfExportPackage(string downloadFn, string password, bool useFIPS = false) : base(downloadFn)
        {
            this.password = password;

            logger.DebugFormat("CreateDocument: Fn={0}", DownloadFn);

            // FileMode.Create truncates an existing file of the same name.
            this.fileStream = new FileStream(DownloadFn, FileMode.Create);

            this.Writer = PdfWriter.GetInstance(this.Document, this.fileStream);

            // The same password is set as both user and owner password; AES is used when useFIPS
            // is true, otherwise the standard 128-bit scheme.
            if (!string.IsNullOrEmpty(password))
            {
                this.Writer.SetEncryption(DocWriter.GetIsoBytes(password), DocWriter.GetIsoBytes(password), 2052, useFIPS ? PdfWriter.ENCRYPTION_AES_128 : PdfWriter.STANDARD_ENCRYPTION_128);
            }
        }

        public void CloseWriter()
        {
            this.Writer.Close();
            this.fileStream.Close();
        }

        /// <summary>
        /// filesystem based merge function of pdfs
        /// </summary>
        /// <param name="filesToMerge"></param>
        /// <param name="outputFile"></param>
        /// <param name="password"></param>
        /// <param name="useFIPS"></param>
        public static void MergeMultipleFiles(List<Execute.ExecuteChained.ChainedPdfFilesToMerge> filesToMerge, string outputFile, string password = null, bool useFIPS = false)
        {
            Document document = new Document();
            
            FileStream fileStream = new FileStream(outputFile, FileMode.Create);
            PdfWriter Writer = new PdfCopy(document, fileStream);
            
            // Encryption is set before document.Open, which iText requires.
            if (!string.IsNullOrEmpty(password))
            {
                Writer.SetEncryption(DocWriter.GetIsoBytes(password), DocWriter.GetIsoBytes(password), 2052, useFIPS ? PdfWriter.ENCRYPTION_AES_128 : PdfWriter.STANDARD_ENCRYPTION_128);
            }

            document.Open();
            
            // Null when there is no password, so inputs are opened without one; otherwise every
            // input must open with the merge password.
            byte[] passwordBytes = string.IsNullOrEmpty(password) ? null : System.Text.Encoding.ASCII.GetBytes(password);
            
            foreach (Execute.ExecuteChained.ChainedPdfFilesToMerge file in filesToMerge)
            {
                if (!file.Skip)
                {
                    PdfReader reader = new PdfReader(file.Name, passwordBytes);
                    
                    int n = reader.NumberOfPages;
                    // iText page numbers start at 1, so the loop runs from 1 through NumberOfPages
                    // inclusive.
                    for (int page = 1; page <= n; page++)
                    {
                        PdfImportedPage importedPage = Writer.GetImportedPage(reader, page);

                        (Writer as PdfCopy).AddPage(importedPage);
                    }

                    // Writes out and releases what the copier still holds from this reader before
                    // the reader is closed.
                    Writer.FreeReader(reader);
                    reader.Close();
                }
            }

            Writer.Close();
            fileStream.Close();
        }
    }
}
