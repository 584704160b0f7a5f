// Replacement for the RaptorDB key-value store (RaptorDB<T>), which no package registry serves.
// It keeps only what QuaneVo.Api's DataTagger calls: open a store on a file, Set and Get string
// values by key, and Shutdown. Values are appended to one file as length-prefixed UTF-8 records;
// an in-memory index maps each key to its latest record, and reopening the file rebuilds the
// index, so stored values survive a Shutdown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RaptorDB
{
    /// <summary>
    /// A file-backed store of string values by key. Set appends a record; Get returns the value
    /// most recently set for the key.
    /// </summary>
    /// <typeparam name="T">The key type; keys are stored as their invariant-culture text.</typeparam>
    public class RaptorDB<T> where T : IConvertible
    {
        private readonly object sync = new object();
        private readonly Dictionary<T, long> index = new Dictionary<T, long>();
        private FileStream file;

        /// <summary>
        /// Opens the store kept in the given file, creating the file when it does not exist.
        /// </summary>
        /// <param name="fileName">The file that holds the records.</param>
        /// <param name="allowDuplicateKeys">When true, setting a key again keeps the earlier
        /// records in the file; when false, the file is compacted on Shutdown so that only the
        /// latest record of each key remains. Get returns the latest value either way.</param>
        public RaptorDB(string fileName, bool allowDuplicateKeys)
        {
            FileName = fileName;
            AllowDuplicateKeys = allowDuplicateKeys;
            file = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            LoadIndex();
        }

        /// <summary>The file that holds the records.</summary>
        public string FileName { get; private set; }

        /// <summary>Whether earlier records of a key are kept in the file.</summary>
        public bool AllowDuplicateKeys { get; private set; }

        /// <summary>
        /// Stores the value under the key, replacing what Get returns for it.
        /// </summary>
        public void Set(T key, string value)
        {
            lock (sync)
            {
                CheckOpen();
                file.Seek(0, SeekOrigin.End);
                index[key] = WriteRecord(file, key, value);
                file.Flush();
            }
        }

        /// <summary>
        /// Gets the value last stored under the key; false when the key was never set.
        /// </summary>
        public bool Get(T key, out string value)
        {
            lock (sync)
            {
                CheckOpen();
                long position;
                if (!index.TryGetValue(key, out position))
                {
                    value = null;
                    return false;
                }

                file.Seek(position, SeekOrigin.Begin);
                value = ReadString(file);
                return true;
            }
        }

        /// <summary>
        /// Writes everything to disk and closes the file; the store cannot be used afterwards.
        /// </summary>
        public void Shutdown()
        {
            lock (sync)
            {
                if (file == null)
                {
                    return;
                }

                if (!AllowDuplicateKeys)
                {
                    Compact();
                }

                file.Flush();
                file.Dispose();
                file = null;
            }
        }

        private void CheckOpen()
        {
            if (file == null)
            {
                throw new ObjectDisposedException(FileName, "The store has been shut down.");
            }
        }

        /// <summary>
        /// Reads every record from the start of the file. A record cut short (the writer stopped
        /// mid-way) ends the scan and is cut off the file.
        /// </summary>
        private void LoadIndex()
        {
            file.Seek(0, SeekOrigin.Begin);
            long goodEnd = 0;
            while (file.Position < file.Length)
            {
                try
                {
                    T key = ParseKey(ReadString(file));
                    long valuePosition = file.Position;
                    ReadString(file);
                    index[key] = valuePosition;
                    goodEnd = file.Position;
                }
                catch (EndOfStreamException)
                {
                    file.SetLength(goodEnd);
                    break;
                }
            }
        }

        /// <summary>
        /// Rewrites the file with only the latest record of each key.
        /// </summary>
        private void Compact()
        {
            string tempName = FileName + ".compact";
            Dictionary<T, long> newIndex = new Dictionary<T, long>();
            using (FileStream temp = new FileStream(tempName, FileMode.Create, FileAccess.Write))
            {
                foreach (KeyValuePair<T, long> entry in index)
                {
                    file.Seek(entry.Value, SeekOrigin.Begin);
                    newIndex[entry.Key] = WriteRecord(temp, entry.Key, ReadString(file));
                }
            }

            file.Dispose();
            File.Delete(FileName);
            File.Move(tempName, FileName);
            file = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            index.Clear();
            foreach (KeyValuePair<T, long> entry in newIndex)
            {
                index[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Appends key and value at the stream's position and returns where the value starts.
        /// </summary>
        private static long WriteRecord(Stream stream, T key, string value)
        {
            WriteString(stream, key.ToString(CultureInfo.InvariantCulture));
            long valuePosition = stream.Position;
            WriteString(stream, value);
            return valuePosition;
        }

        private static T ParseKey(string text)
        {
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes a length (-1 for null) followed by the UTF-8 bytes.
        /// </summary>
        private static void WriteString(Stream stream, string text)
        {
            byte[] bytes = text == null ? new byte[0] : Encoding.UTF8.GetBytes(text);
            byte[] length = BitConverter.GetBytes(text == null ? -1 : bytes.Length);
            stream.Write(length, 0, length.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadString(Stream stream)
        {
            byte[] lengthBytes = ReadBytes(stream, 4);
            int length = BitConverter.ToInt32(lengthBytes, 0);
            if (length < 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(ReadBytes(stream, length));
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }
    }
}
