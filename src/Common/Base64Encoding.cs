using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Drawing.Imaging;
using System.Threading;
using System.Web;

namespace QuaneVo.Api.Common
{
	/// <summary>
	/// Summary description for Base64Encoding.
	/// </summary>
	public class Base64Encoding
	{
        /// <summary>
        /// Initializes instances of this class.
        /// </summary>
        public Base64Encoding()
		{
		}

        /// <summary>
        /// Determines whether the specified base64 string is encoded.
        /// </summary>
        /// <param name="base64String">The string to check.</param>
        /// <returns>True if the given string is encoded as base64 and False otherwise.</returns>
        public static bool IsEncoded(string base64String)
        {        
            // Any decoding failure, including a null input, is reported as false rather than
            // thrown.
            try
            {
                Decode(base64String);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Encodes the specified array to a base64 string.
        /// </summary>
        /// <param name="inArray">The array of bytes to encode.</param>
        /// <returns>The base64 string of the encoded array.</returns>
        public static string Encode(byte[] inArray)	
		{	
			return Convert.ToBase64String(inArray); 
		}

        /// <summary>
        /// Decodes a base64 string to an array.
        /// </summary>
        /// <param name="inString">The string to decode.</param>
        /// <returns>The decoded array.</returns>
        public static byte[] Decode(string inString)	
		{	
			return Convert.FromBase64String(inString); 
		}

        /// <summary>
        /// Encodes a file to base64 string.
        /// </summary>
        /// <param name="fn">The path to the file to encode.</param>
        /// <returns>The base64 encoded string.</returns>
        public static string EncodeFromFile(string fn)
		{
			byte[] ba = File.ReadAllBytes(fn);

			return Encode(ba);
		}

        /// <summary>
        /// Decodes base64 string and writes the decoded data to file.
        /// </summary>
        /// <param name="fn">The path to the file to write to.</param>
        /// <param name="inString">The base64 string to decode.</param>
		public static void DecodeToFile(string fn, string inString)
		{
			byte[] ba = Decode(inString);

			File.WriteAllBytes(fn, ba);
		}
		
		/// <summary>
		/// Creates an image for embedding into a single file
		/// </summary>
		public static string CreateEmbeddedImage(string imageFn)
		{
			Image image = CreateImageFromFile(imageFn);
			byte[] b = GetByteArrayFromImage(image);
			// The image is released once its bytes are taken, which frees the file lock taken by
			// Image.FromFile.
			image.Dispose();

            return Convert.ToBase64String(b);
		}

        /// <summary>
        /// Create a file from an embedded image
        /// </summary>
        /// <param name="pageInfo">PageInfo object</param>
        /// <param name="base64String">base64-encoded image string</param>
        /// <param name="imageName">optional, use this name for the new file</param>
        /// <returns>Full path to the saved file</returns>
        public static string CreateHtmlFileImage(PageInfo pageInfo, string base64String, string imageName = null)
        {
            // check if we are creating a temp image that we've already made
            string existingFileName = existingTempImage.GetValue(base64String);
            // The cache maps image data to a file name for 300 seconds, so repeated identical
            // images reuse one file.
            if (!string.IsNullOrEmpty(existingFileName))
            {
                // When a different name is requested, a copy under that name is written, but the
                // cached file is still returned if it exists.
                if(existingFileName != imageName && !string.IsNullOrEmpty(imageName))
                {
                    CreateHtmlFileImageWithCache(pageInfo, base64String, imageName);
                }
                // now check that the file is actually in the system
                if(System.IO.File.Exists(Path.Combine(pageInfo.SetupData.TempPath, existingFileName)))
                {
                    return existingFileName;
                }
            }
            return CreateHtmlFileImageWithCache(pageInfo, base64String, imageName);
        }

        private static TimedCache<string> existingTempImage = new TimedCache<string>();

        private static string CreateHtmlFileImageWithCache(PageInfo pageInfo, string base64String, string baseFn = null)
        {
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64String)))
            {
                Image image = Image.FromStream(ms);
                ImageFormat imgFmt = image.RawFormat;

                if (string.IsNullOrWhiteSpace(baseFn))
                {
                    baseFn = genUniqueTempImageFile(pageInfo, imgFmt);
                }
                // Plain concatenation, so TempPath must already end with a directory separator.
                string fn = pageInfo.SetupData.TempPath + baseFn;

                string filename = Path.GetFileName(fn);
                // A named mutex keyed by file name serializes writes of the same file across
                // threads and processes; a wait of 10 seconds that times out throws.
                using (System.Threading.Mutex globalMutex = new System.Threading.Mutex(false, filename))
                {
                    bool acquiredMutex = globalMutex.WaitOne(10000);
                    if (acquiredMutex)
                    {
                        try
                        {
                            using (FileStream file = Utilities.TryOpenFile(fn, FileMode.Create, FileAccess.Write, 5, 100))
                            {
                                image.Save(file, imgFmt);
                            }

                            // The image is only disposed on the success path.
                            image.Dispose();

                            QuaneVo.Api.CloudStorage.CloudStorageBase.StoreTempFile(pageInfo,
                                baseFn,
                                CloudStorage.CloudStoragePathType.TempPath);

                            // Recorded only after the file is saved and stored, so a failed save
                            // leaves no cache entry.
                            existingTempImage.AddValue(base64String, baseFn, 300);
                        }
                        finally
                        {
                            globalMutex.ReleaseMutex();
                        }
                    }
                    else
                    {
                        throw new Exception("Could not aquire image file save mutex");
                    }
                }
            }

            return baseFn;
        }

		public static string genUniqueTempImageFile(PageInfo pageInfo, ImageFormat fmt)
		{
			int tmpCnt = 0;
			int tmpCntMax = 10;
			string uniqueFn;
			string extFn;	// file extension
			// Only these five raw formats are accepted; any other format throws before a name is
			// generated.
			if(fmt.Guid == ImageFormat.Gif.Guid)       {extFn = ".gif";} 
			else if(fmt.Guid == ImageFormat.Jpeg.Guid) {extFn = ".jpg";} 
			else if(fmt.Guid == ImageFormat.Tiff.Guid) {extFn = ".tif";} 
			else if(fmt.Guid == ImageFormat.Bmp.Guid)  {extFn = ".bmp";} 
			else if(fmt.Guid == ImageFormat.Png.Guid)  {extFn = ".png";} 
			else
			{
				throw new Exception("unknown file format for embedded image");
			}
			
			// Up to 10 attempts to find an unused name; after the tenth, the last name is returned
			// even if it exists.
			do
			{
				uniqueFn = string.Format(@"img_{0}{1}", Utilities.GetGuid(), extFn);
				tmpCnt++;
			}
			while(File.Exists(Path.Combine(pageInfo.SetupData.TempPath, uniqueFn)) && tmpCnt < tmpCntMax);
			return uniqueFn;
		}
		
		/// <summary>
		/// Create an image from a base64 string
		/// </summary>
		public static Image CreateImageFromBase64String(string base64String)
		{
			// The stream is not disposed because GDI+ needs it to stay open for the lifetime of
			// the Image.
			return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64String)));
		}

		// create Image from file
		public static Image CreateImageFromFile(string imageFn)
		{
			return Image.FromFile(imageFn);
		}
		
		public static byte[] GetByteArrayFromImage(Image image)
		{
			// Uses the Image type converter, which produces the image in a serialized byte format.
			return (byte[])TypeDescriptor.GetConverter(typeof(Image)).ConvertTo(image, typeof(byte[]));
		}
	}
}
