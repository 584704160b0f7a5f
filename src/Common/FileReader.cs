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
            int endLen;
            var line = ReadLineWithEnding(out endLen);
            if (line != null)
            {
                // FilePosition is the start of the line just returned; e.g. lines "ab" and "c"
                // give 0, then 4 with CRLF endings.
                filePos += prevLineLen;
                // Counts each line as UTF-8 bytes plus the bytes of its actual line ending.
                prevLineLen = Encoding.UTF8.GetBytes(line).Length + endLen;
            }
            return line;
        }

        private string ReadLineWithEnding(out int endLen)
        {
            endLen = 0;
            var sb = new StringBuilder();
            int ch;
            while ((ch = streamReader.Read()) != -1)
            {
                if (ch == '\n')
                {
                    endLen = 1;
                    return sb.ToString();
                }
                if (ch == '\r')
                {
                    endLen = 1;
                    if (streamReader.Peek() == '\n')
                    {
                        streamReader.Read();
                        endLen = 2;
                    }
                    return sb.ToString();
                }
                sb.Append((char)ch);
            }
            return sb.Length == 0 ? null : sb.ToString();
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
