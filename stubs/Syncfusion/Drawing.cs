// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.Drawing): the colour and
// image types the XlsIO replacement takes; the work is handed on to NPOI and System.Drawing.
using System.IO;

namespace Syncfusion.Drawing
{
    /// <summary>
    /// An ARGB colour as the XlsIO replacement takes it.
    /// </summary>
    public struct Color
    {
        /// <summary>Alpha, red, green and blue parts.</summary>
        public byte A, R, G, B;

        /// <summary>
        /// Builds the colour from a packed 0xAARRGGBB value (as System.Drawing.Color.ToArgb gives).
        /// </summary>
        public static Color FromArgb(int argb)
        {
            return new Color { A = (byte)(argb >> 24), R = (byte)(argb >> 16), G = (byte)(argb >> 8), B = (byte)argb };
        }

        /// <summary>The packed 0xAARRGGBB value.</summary>
        public int ToArgb()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }
    }

    /// <summary>
    /// An image held as its encoded bytes, with its size in pixels.
    /// </summary>
    public class Image
    {
        /// <summary>The encoded image (PNG, JPEG, ...).</summary>
        public byte[] ImageData { get; private set; }

        /// <summary>Width in pixels.</summary>
        public int Width { get; private set; }

        /// <summary>Height in pixels.</summary>
        public int Height { get; private set; }

        /// <summary>
        /// Reads an image from the whole stream (read from its start), keeping its bytes and size.
        /// </summary>
        public static Image FromStream(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            byte[] data = copy.ToArray();
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(data)))
            {
                return new Image { ImageData = data, Width = img.Width, Height = img.Height };
            }
        }
    }
}
