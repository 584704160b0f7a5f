/*
 * Turns a string into a one-character flag plus payload: 1 followed by base64 of a 4-byte
 * uncompressed length and the gzip data, or 0 followed by the original text when compression would
 * not make it shorter. Decompress reads the flag to pick the path, so only strings produced by
 * Compress should be passed to it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace QuaneVo.Api.Common
{
	public class CompressString
	{
		public static string Compress(string uncompressedStr, bool alwaysCompress = false)
		{
			return GZip(uncompressedStr, alwaysCompress);
		}

		public static string Decompress(string compressedStr)
		{
			return UnGZip(compressedStr);
		}

		private static string GZip(string uncompressedStr, bool alwaysCompress)
		{
			if (uncompressedStr == null) { return null; }

			byte[] uncompressedBytes = System.Text.Encoding.UTF8.GetBytes(uncompressedStr);
			string retVal = null;
			using (System.IO.MemoryStream output = new System.IO.MemoryStream())
			{
				using (GZipStream gzipStream = new GZipStream(output, CompressionMode.Compress, true))
				{
					gzipStream.Write(uncompressedBytes, 0, uncompressedBytes.Length);
					// Closing flushes the gzip trailer into output; leaveOpen keeps output
					// readable afterwards.
					gzipStream.Close();
					output.Position = 0;
					byte[] compressedBytes = new byte[output.Length];
					output.Read(compressedBytes, 0, compressedBytes.Length);
					byte[] gzBuffer = new byte[compressedBytes.Length + 4];
					System.Buffer.BlockCopy(compressedBytes, 0, gzBuffer, 4, compressedBytes.Length);
					// store length of uncompressed data, so we know how big of a buffer we need to decompress the data
					System.Buffer.BlockCopy(BitConverter.GetBytes(uncompressedBytes.Length), 0, gzBuffer, 0, 4);

					retVal = Convert.ToBase64String(gzBuffer);
				}
			}

			// Lengths are compared in characters, so a short input such as abc, whose payload
			// encodes to over 30 characters, comes back as 0abc.
			return alwaysCompress || retVal.Length < uncompressedStr.Length
                ? string.Format("1{0}", retVal)
                : string.Format("0{0}", uncompressedStr);
        }

		private static string UnGZip(string str)
		{
			if (str == null) { return null; }

			if (str.StartsWith("0"))
			{
				return str.Substring(1);
			}

			str = str.Substring(1);

			byte[] gzBuffer = Convert.FromBase64String(str);
			using (System.IO.MemoryStream output = new System.IO.MemoryStream())
			{
				int dataLength = BitConverter.ToInt32(gzBuffer, 0);
				output.Write(gzBuffer, 4, gzBuffer.Length - 4);

				// The stored length sizes the buffer, and the read loop stops once it is full or
				// the stream ends.
				byte[] buffer = new byte[dataLength];

				output.Position = 0;

				using (GZipStream gzipStream = new GZipStream(output, CompressionMode.Decompress))
				{
					int totalRead = 0;
					int bytesRead;
					while (totalRead < buffer.Length && (bytesRead = gzipStream.Read(buffer, totalRead, buffer.Length - totalRead)) > 0)
					{
						totalRead += bytesRead;
					}
					gzipStream.Close();
					return System.Text.Encoding.UTF8.GetString(buffer);
				}
			}
		}
	}
}
