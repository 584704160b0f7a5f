/*
 * Defines the items a dashboard holds, in a form XmlSerializer can read and write: an abstract
 * base with position, size and style, and concrete items for an embedded visualization, a filter,
 * a URL, an image and text. The constructors set the same values named in the DefaultValue
 * attributes. XmlSerializer leaves out a member equal to its DefaultValue, and a read that lacks
 * that member keeps the constructor's value. Lazy getters hand out an empty style, list or array
 * instead of null. Filter text moves between a stored id form and a shown alias form, and image
 * bytes move to and from files under the temp path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Xml.Serialization;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Visualization;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Composite.Dashboard
{
    /// <summary>
    /// XmlInclude lets XmlSerializer write and read each listed subclass wherever a member is typed
    /// as Item; a new item subclass needs its own entry here to be serialized through the base
    /// type.
    /// </summary>
    [XmlInclude(typeof(EmbeddedVisualizationItem))]
    [XmlInclude(typeof(FilterItem))]
    [XmlInclude(typeof(UrlItem))]
    [XmlInclude(typeof(ImageItem))]
    [XmlInclude(typeof(TextItem))]
    public abstract class Item
    {
        private uint idField;
        public uint Id { get; set; }

        /// <summary>
        /// Position and size are unsigned, so they cannot hold negative values; a new item starts
        /// at 0,0 and is 100 by 100.
        /// </summary>
        private uint xField;
        public uint X { get { return xField; } set { xField = value; } }

        private uint yField;
        public uint Y { get { return yField; } set { yField = value; } }

        private uint heightField;
        public uint Height { get { return heightField; } set { heightField = value; } }

        private uint widthField;
        public uint Width { get { return widthField; } set { widthField = value; } }

        private Style styleField;
        /// <summary>
        /// The getter creates and keeps a default Style on first read, so callers never get null
        /// here, even after Style was set to null.
        /// </summary>
        public Style Style { get { return styleField ?? (styleField = new Style()); } set { styleField = value; } }

        // constructor
        public Item()
        {
            xField = 0;
            yField = 0;
            heightField = 100;
            widthField = 100;
        }
    }

    public class EmbeddedVisualizationItem : Item
    {
        private QuaneVo.Api.Visualization.Visualization visualizationField;
        public QuaneVo.Api.Visualization.Visualization Visualization { get; set; }

        private int reloadIntervalField;
        public int ReloadInterval { get; set; }

        private string nameField;
        public string Name { get; set; }
    }

    public class FilterItem : Item
    {
        /// <summary>
        /// Each value here matches its DefaultValue attribute below. Change both together, or
        /// XmlSerializer will leave out a value that a fresh object does not restore.
        /// </summary>
        public FilterItem()
        {
            typeField = wrFilterType.SingleChoice;
            textField = "";
            breakField = "";
            sortDirectionField = wrSortDirection.Ascending;
            fontNameField = "Arial";
            fontSizeField = 8;
            boldField = false;
            italicField = false;
            underlineField = false;
            foregroundColorField = "";
            filterStyleField = FilterStyle.Horizontal;
        }

        /// <summary>
        /// Both index lists are created empty on first read and kept, so callers can add to them
        /// through the getter without first assigning a list.
        /// </summary>
        private List<int> reportIndexField;
        public List<int> ReportIndex { get { return reportIndexField ?? (reportIndexField = new List<int>()); } set { reportIndexField = value; } }

        private List<int> embeddedVisualizationIndexField;
        public List<int> EmbeddedVisualizationIndex { get { return embeddedVisualizationIndexField ?? (embeddedVisualizationIndexField = new List<int>()); } set { embeddedVisualizationIndexField = value; } }

        private wrFilterType typeField;
        public wrFilterType Type { get { return typeField; } set { typeField = value; } }

        private string textField;
        public string Text { get { return textField; } set { textField = value; } }

        private string breakField;
        [DefaultValue("")]
        public string Break { get { return breakField; } set { breakField = value; } }

        private wrSortDirection sortDirectionField;
        public wrSortDirection SortDirection { get { return sortDirectionField; } set { sortDirectionField = value; } }

        private TextFormat formatField;
        public TextFormat Format { get; set; }

        private string fontNameField;
        [DefaultValue("Arial")]
        public string FontName { get { return fontNameField; } set { fontNameField = value; } }

        private int fontSizeField;
        [DefaultValue(8)]
        public int FontSize { get { return fontSizeField; } set { fontSizeField = value; } }

        private bool boldField;
        [DefaultValue(false)]
        public bool Bold { get { return boldField; } set { boldField = value; } }

        private bool italicField;
        [DefaultValue(false)]
        public bool Italic { get { return italicField; } set { italicField = value; } }

        private bool underlineField;
        [DefaultValue(false)]
        public bool Underline { get { return underlineField; } set { underlineField = value; } }

        private string foregroundColorField;
        [DefaultValue("")]
        public string ForegroundColor { get { return foregroundColorField; } set { foregroundColorField = value; } }

        private FilterStyle filterStyleField;
        [DefaultValue(FilterStyle.Horizontal)]
        public FilterStyle FilterStyle { get { return filterStyleField; } set { filterStyleField = value; } }

        /// <summary>
        /// Text and Break are stored in the id form. These getters convert to the alias form for
        /// display, and the setters below convert alias text from the user back to ids before
        /// storing.
        /// </summary>
        public string GetDisplayText(PageInfo pageInfo)
        {
            return Utilities.ConvertIdToAlias(pageInfo, Text);
        }

        public string GetDisplayBreak(PageInfo pageInfo)
        {
            return Utilities.ConvertIdToAlias(pageInfo, Break);
        }

        public void SetDisplayText(PageInfo pageInfo, string text)
        {
            Text = Utilities.ConvertAliasToId(pageInfo, text);
        }

        public void SetDisplayBreak(PageInfo pageInfo, string breakText)
        {
            Break = Utilities.ConvertAliasToId(pageInfo, breakText);
        }
    }

    public class UrlItem : Item
    {
        // constructor
        public UrlItem()
        {
            // An empty string rather than null, because XmlSerializer omits a null string and a
            // round trip would then give back null.
            urlField = "";
        }

        private string urlField;
        public string Url { get { return urlField; } set { urlField = value; } }
    }

    public class ImageItem : Item
    {
        private byte[] imageField;
        /// <summary>
        /// Reading Image on an item that never had one stores and returns an empty array, which
        /// GetImageUrl treats as no image.
        /// </summary>
        public byte[] Image { get { return imageField ?? (imageField = new byte[0]); } set { imageField = value; } }

        // example: /reports/WrImageResource.axd?f=1506287688.png+teE3U67yO3UlJ8rjfFeLPA.png&amp;m=dashboard
        private static Regex ImageRegex = new Regex(@".*?WrImageResource\.axd.+?f=(?<value>.+?)&", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Decodes the stored bytes as an image, saves it as a PNG named img_ plus a fresh guid
        /// under the temp path, and returns the src that Utilities builds for that file name. Each
        /// call writes a new file. An empty array returns an empty string without touching the
        /// disk, and bytes that are not a readable image make Image.FromStream throw.
        /// </summary>
        public string GetImageUrl(PageInfo pageInfo)
        {
            if (Image.Length == 0) return "";
            var img = System.Drawing.Image.FromStream(new MemoryStream(Image));
            var imgFileName = string.Format("img_{0}.png", Utilities.GetGuid());
            img.Save(pageInfo.SetupData.TempPath + imgFileName, ImageFormat.Png);
            return Utilities.GetImageSrc(pageInfo, imgFileName);
        }

        /// <summary>
        /// ImageRegex takes the text after f= up to the next ampersand in a WrImageResource URL,
        /// then decrypts it into a temp file name whose bytes become Image. If the f value has no
        /// ampersand after it, or there is any number of matches other than one, Image is set to an
        /// empty array instead.
        /// </summary>
        public void SaveImageFromUrl(PageInfo pageInfo, string url)
        {
            var matches = ImageRegex.Matches(url);
            if (matches.Count != 1)
            {
                Image = new byte[0];
                return;
            }
            // The captured value goes to DecryptData as it stands, and the decrypted name is
            // appended to the temp path. That file must still exist, or ReadAllBytes throws.
            var imgFileName = SymmetricCryptography.DecryptData(matches[0].Groups["value"].Value, true);
            Image = File.ReadAllBytes(pageInfo.SetupData.TempPath + imgFileName);
        }
    }

    public class TextItem : Item
    {
        private string textField;
        public string Text { get { return textField; } set { textField = value; } }

        private string fontNameField;
        [DefaultValue("Arial")]
        public string FontName { get { return fontNameField; } set { fontNameField = value; } }

        private int fontSizeField;
        [DefaultValue(8)]
        public int FontSize { get { return fontSizeField; } set { fontSizeField = value; } }

        private bool boldField;
        [DefaultValue(false)]
        public bool Bold { get { return boldField; } set { boldField = value; } }

        private bool italicField;
        [DefaultValue(false)]
        public bool Italic { get { return italicField; } set { italicField = value; } }

        private bool underlineField;
        [DefaultValue(false)]
        public bool Underline { get { return underlineField; } set { underlineField = value; } }

        private string foregroundColorField;
        [DefaultValue("")]
        public string ForegroundColor { get { return foregroundColorField; } set { foregroundColorField = value; } }

        public TextItem()
        {
            // Same defaults as the DefaultValue attributes above, kept equal for the same
            // serialization reason as in FilterItem.
            textField = "";
            fontNameField = "Arial";
            fontSizeField = 8;
            boldField = false;
            italicField = false;
            underlineField = false;
            foregroundColorField = "";
        }
    }
}
