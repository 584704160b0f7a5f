using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVo.Api.Common
{
    public class FileReader
    {
        public FileReader(string fn)
        {
            // ReadWrite sharing lets other programs keep writing.
            streamReader = new StreamReader(File.Open(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        ~FileReader()
        {
            Dispose();
        }

        /// <summary>
        /// The current position in the file (offset from the beginning).
        /// Do not change unless you know what you are doing!
        /// </summary>
        public long FilePosition
        {
            get
            {
                return filePos;
            }
            set
            {
                streamReader.BaseStream.Position = value;
                // Drops text buffered from the old offset.
                streamReader.DiscardBufferedData();

                filePos = value;
                prevLineLen = 0;
            }
        }

        static byte[] CRLF_bytes = Encoding.UTF8.GetBytes("\r\n");

        public string ReadNext()
        {
            var line = streamReader.ReadLine();
            if (line != null)
            {
                // FilePosition is the start of the line just returned; e.g. lines "ab" and "c"
                // give 0, then 4.
                filePos += prevLineLen;
                // Counts each line as UTF-8 bytes plus a two-byte CRLF ending.
                prevLineLen = Encoding.UTF8.GetBytes(line).Length + CRLF_bytes.Length;
            }
            return line;
        }

        public void Dispose()
        {
            var sr = streamReader;
            streamReader = null;
            if (sr != null)
            {
                sr.Close();
            }
        }

        long filePos;
        int prevLineLen;
        StreamReader streamReader;
    }
}
