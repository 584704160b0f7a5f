using System.Xml;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// One entry of the language dictionary: the text (which may hold HTML) of an element id,
    /// with its optional tooltip and image.
    /// </summary>
    public class LanguageInfo
    {
        /// <summary>
        /// An entry holding only text.
        /// </summary>
        public LanguageInfo(string html)
        {
            Html = html;
        }

        /// <summary>
        /// An entry read from a language file element.
        /// </summary>
        /// <param name="html">Text or inner markup of the element</param>
        /// <param name="tooltip">tooltip attribute, or null</param>
        /// <param name="image">image attribute, or null</param>
        public LanguageInfo(string html, XmlAttribute tooltip, XmlAttribute image)
        {
            Html = html;
            Tooltip = tooltip?.Value;
            Image = image?.Value;
        }

        /// <summary>Text of the entry; may hold HTML.</summary>
        public string Html { get; set; }

        /// <summary>Tooltip text, or null.</summary>
        public string Tooltip { get; set; }

        /// <summary>Image of the entry, or null.</summary>
        public string Image { get; set; }

        /// <summary>
        /// Merges the same id read from a later language file: its non-empty text, and each
        /// attribute it has, replace the current ones.
        /// </summary>
        public void MergeData(string html, XmlAttribute tooltip, XmlAttribute image)
        {
            if (!string.IsNullOrEmpty(html))
            {
                Html = html;
            }
            if (tooltip != null)
            {
                Tooltip = tooltip.Value;
            }
            if (image != null)
            {
                Image = image.Value;
            }
        }

        /// <summary>
        /// The text of the entry.
        /// </summary>
        public override string ToString()
        {
            return Html;
        }
    }
}
