/*
 * Writes plain text to DownloadFn through a UTF-8 StreamWriter. Open creates the file with
 * FileMode.CreateNew, so it throws if the file already exists, and returns false if the package is
 * already open. IncludeBOM must be set before Open because the encoding is fixed there.
 */
using System;
using System.IO;
using System.Text;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class TextExportPackage : BaseExportPackage, IDisposable
    {
        public StreamWriter Writer { get; private set; }

        public TextExportPackage(string downloadFn)
            : base(downloadFn)
        {
        }

        public override bool Open()
        {
            if (Writer != null)
            {
                return false;
            }

            FileStream fs = new FileStream(DownloadFn, FileMode.CreateNew, FileAccess.Write, FileShare.None, Utilities.FileStreamBufferSize);
            Writer = new StreamWriter(fs, new UTF8Encoding(IncludeBOM), Utilities.FileStreamBufferSize);

            return true;
        }

        protected override void DisposePackage()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (Writer != null)
            {
                Writer.Close();
                Writer = null;
            }
        }

    }

}
