// Stand-in for LanvalinPuppeteerRasterizer, the maker's widget renderer (a Chromium page driven
// through Puppeteer that draws a chart, gauge or map from its JSON parcel). That assembly is not
// available and a browser renderer is not rebuilt here: this stand-in has only the members
// QuaneVo.Api's PuppeteerWidgetRasterizer calls by reflection, and GetImage returns an image of the
// size asked for, framed, with the name of the widget's script class written in it, so exports
// that place widget images (PDF, RTF, Excel, self-contained HTML) get an image where each widget
// stands. wkhtmltoimage (the useWkHtmlToImage setting) draws no chart either: the client scripts are stand-ins.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace LanvalinPuppeteerRasterizer
{
    /// <summary>
    /// Renders widget parcels to bitmaps (stand-in: a framed placeholder of the asked size).
    /// </summary>
    public class PuppeteerRasterizer : IDisposable
    {
        private readonly string html;
        private readonly string chromePath;
        private readonly int maxPages;
        private readonly int maxWait;
        private bool disposed;

        /// <summary>
        /// Keeps the page HTML, the browser path, the page count and the wait time in milliseconds
        /// the renderer is created with; the stand-in starts no browser.
        /// </summary>
        public PuppeteerRasterizer(string html, string chromePath, int maxPages, int maxWait)
        {
            this.html = html;
            this.chromePath = chromePath;
            this.maxPages = maxPages;
            this.maxWait = maxWait;
        }

        /// <summary>
        /// Returns a bitmap of width x height pixels times zoom for the widget parcel given as JSON
        /// ({"Parcel":..., "JavascriptClassName":...}).
        /// </summary>
        public Bitmap GetImage(string parcelJson, int width, int height, double zoom)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(PuppeteerRasterizer));
            }

            int w = Math.Max(1, (int)Math.Round(width * zoom));
            int h = Math.Max(1, (int)Math.Round(height * zoom));
            Match match = Regex.Match(parcelJson ?? "", "\"JavascriptClassName\"\\s*:\\s*\"([^\"]*)\"");
            string label = match.Success ? match.Groups[1].Value : "Widget";

            Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.Gray, (float)Math.Max(1, zoom)))
            using (Font font = new Font(FontFamily.GenericSansSerif, (float)(10 * zoom), GraphicsUnit.Pixel))
            using (StringFormat format = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.Clear(Color.White);
                graphics.DrawRectangle(pen, 0, 0, w - 1, h - 1);
                graphics.DrawString(label, font, Brushes.DimGray, new RectangleF(0, 0, w, h), format);
            }
            return bitmap;
        }

        /// <summary>
        /// Ends the renderer; later GetImage calls throw.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }
    }
}
