/*
 * Measures the pixel size of text in a given font at 96 DPI, optionally wrapped to a box width,
 * after stripping HTML tags. Strings of up to 32000 characters are measured with GDI+
 * MeasureString on a Graphics made from a one-pixel bitmap; longer ones go through TextRenderer.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Common {
    public class MeasureText {
        private Graphics graphics;

        private readonly Regex htmlTagsRemovalRegex = new Regex(@"<(.|\n)*?>", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5));
        
        CharacterRange[] characterRanges = { new CharacterRange(0, 0) };
        StringFormat stringFormat = new StringFormat(StringFormat.GenericDefault);
        /// <summary>
        /// These fields are reset by each GetDimensions call instead of being created per call, so
        /// they are shared between calls.
        /// </summary>
        RectangleF rect = new RectangleF(0, 0, 0, 2147483647);

        // ctor
        public MeasureText() {
            Bitmap dummyImage = new Bitmap(1, 1);
            dummyImage.SetResolution(96, 96);
            graphics = Graphics.FromImage(dummyImage);
        }

        public int GetHeight(string text, Font font, int boxWidth = int.MaxValue, bool wrap = false) {
            return GetDimensions(text, font, boxWidth, wrap).Height;
        }
        public int GetWidth(string text, Font font, int boxWidth = int.MaxValue, bool wrap = false) {
            return GetDimensions(text, font, boxWidth, wrap).Width;
        }

        public Size GetDimensions(string text, Font font, int boxWidth = int.MaxValue, bool wrap = false) {

            if (String.IsNullOrWhiteSpace(text)) {
                // GDIPlus returns a 0 height for an empty string when measuring. Set an explicit height.
                text = "i";
            }

            rect.Width = boxWidth;
            rect.Height = 2147483647;
            // Without wrap, NoWrap keeps the text on one line, so the width covers its full
            // length.
            stringFormat.FormatFlags = wrap ? 0 : StringFormatFlags.NoWrap;
            characterRanges[0].Length = text.Length;
            stringFormat.SetMeasurableCharacterRanges(characterRanges);

            try {
                text = htmlTagsRemovalRegex.Replace(text, "");
            }
            catch (RegexMatchTimeoutException) {
                // A tag pattern that runs past the five-second regex timeout is reported as an
                // HTML syntax problem.
                throw new Exception("Parse error - Please check any HTML tags used in the report for syntax.");
            }

            if (text.Length <= 32000) {
                SizeF size = graphics.MeasureString(text, font, boxWidth, stringFormat);
                // Fractional sizes are truncated, so 12.9 pixels becomes 12.
                return new Size((int)size.Width, (int)size.Height);
            }

            return TextRenderer.MeasureText(text, font, new Size(boxWidth, int.MaxValue), wrap ? TextFormatFlags.WordBreak : TextFormatFlags.Default);
        }
    }
}
