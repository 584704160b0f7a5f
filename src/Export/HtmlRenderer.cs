using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// Writes the HTML of an exported report into a buffer that is taken out piece by piece with
    /// ToString(true). Class names the renderer writes (style selectors, table and cell classes)
    /// get a suffix of the renderer, so two reports on one page keep their styles apart.
    /// </summary>
    public class HtmlRenderer
    {
        private StringBuilder sb = new StringBuilder();
        private string suffix;

        /// <summary>
        /// Creates a renderer; when useUniqueNames is set, class names get a new 4 character suffix.
        /// </summary>
        public HtmlRenderer(bool useUniqueNames)
        {
            this.suffix = useUniqueNames ? Utilities.GetGuid().Substring(0, 4) : "";
        }

        /// <summary>
        /// Creates a renderer whose class names get the given suffix (that of a resumed export).
        /// </summary>
        public HtmlRenderer(string suffix)
        {
            this.suffix = suffix ?? "";
        }

        /// <summary>
        /// Returns the name with this renderer's suffix.
        /// </summary>
        public string GetUniqueName(string name)
        {
            return name + suffix;
        }

        /// <summary>
        /// Opens the style block.
        /// </summary>
        public void BeginStyles()
        {
            sb.Append("<style type=\"text/css\">");
        }

        /// <summary>
        /// Adds a rule for a class selector such as ".wrtbl"; the selector gets the suffix.
        /// </summary>
        public void AddStyle(string selector, string css)
        {
            sb.Append(GetUniqueName(selector)).Append("{").Append(css).Append("}");
        }

        /// <summary>
        /// Closes the style block, adding the given rules (as they are) first when not null.
        /// </summary>
        public void EndStyles(string extraCss)
        {
            if (extraCss != null)
            {
                sb.Append(extraCss);
            }
            sb.Append("</style>");
        }

        /// <summary>
        /// Opens a div with the given class, id and attributes; makeUnique gives each class the suffix.
        /// </summary>
        public void BeginDiv(string cssClass, string id, bool makeUnique, Dictionary<string, string> attributes)
        {
            sb.Append("<div");
            AppendAttribute("class", makeUnique ? GetUniqueClasses(cssClass) : cssClass);
            AppendAttribute("id", id);
            if (attributes != null)
            {
                foreach (KeyValuePair<string, string> attribute in attributes)
                {
                    AppendAttribute(attribute.Key, attribute.Value);
                }
            }
            sb.Append(">");
        }

        /// <summary>
        /// Closes a div.
        /// </summary>
        public void EndDiv()
        {
            sb.Append("</div>");
        }

        /// <summary>
        /// Opens a table with no cell spacing or padding; makeUnique gives each class the suffix.
        /// </summary>
        public void BeginTable(string cssClass, bool makeUnique)
        {
            sb.Append("<table cellspacing=\"0\" cellpadding=\"0\"");
            AppendAttribute("class", makeUnique ? GetUniqueClasses(cssClass) : cssClass);
            sb.Append(">");
        }

        /// <summary>
        /// Closes a table.
        /// </summary>
        public void EndTable()
        {
            sb.Append("</table>");
        }

        /// <summary>
        /// Opens the column group of a table.
        /// </summary>
        public void BeginColgroup()
        {
            sb.Append("<colgroup>");
        }

        /// <summary>
        /// Adds a column of the given width.
        /// </summary>
        public void AddColumn(Unit width)
        {
            sb.Append("<col style=\"width:").Append(width.ToString(CultureInfo.InvariantCulture)).Append("\">");
        }

        /// <summary>
        /// Closes the column group.
        /// </summary>
        public void EndColgroup()
        {
            sb.Append("</colgroup>");
        }

        /// <summary>
        /// Opens a row of the given height, with the attributes of row when it is not null.
        /// </summary>
        public void BeginRow(Unit height, HtmlTableRow row)
        {
            BeginRow(row, height);
        }

        /// <summary>
        /// Opens a row with the attributes of row when it is not null.
        /// </summary>
        public void BeginRow(HtmlTableRow row)
        {
            BeginRow(row, Unit.Empty);
        }

        private void BeginRow(HtmlTableRow row, Unit height)
        {
            row = row ?? new HtmlTableRow();
            // A row that is not visible is still written, hidden, so the client can open it.
            if (!row.Visible)
            {
                row.Style["display"] = "none";
            }
            if (!height.IsEmpty)
            {
                row.Style["height"] = height.ToString(CultureInfo.InvariantCulture);
            }
            sb.Append("<tr");
            AppendAttributes(row);
            sb.Append(">");
        }

        /// <summary>
        /// Closes a row.
        /// </summary>
        public void EndRow()
        {
            sb.Append("</tr>");
        }

        /// <summary>
        /// Opens a cell with the attributes of td (its classes get the suffix) and writes its inner HTML.
        /// </summary>
        public void BeginCell(HtmlTableCell td)
        {
            if (td.Attributes["class"] != null)
            {
                td.Attributes["class"] = GetUniqueClasses(td.Attributes["class"]);
            }
            sb.Append("<td");
            AppendAttributes(td);
            sb.Append(">");
            sb.Append(td.InnerHtml);
        }

        /// <summary>
        /// Closes a cell.
        /// </summary>
        public void EndCell()
        {
            sb.Append("</td>");
        }

        /// <summary>
        /// Adds HTML as it is.
        /// </summary>
        public void AddString(string html)
        {
            sb.Append(html);
        }

        /// <summary>
        /// Adds a hidden field holding a value for the client, under the given id.
        /// </summary>
        public void AddInfo(string name, object value)
        {
            sb.Append("<input type=\"hidden\"");
            AppendAttribute("id", name);
            AppendAttribute("value", Convert.ToString(value, CultureInfo.InvariantCulture));
            sb.Append(">");
        }

        /// <summary>
        /// Returns the HTML written so far; when clear is set the buffer starts empty again.
        /// </summary>
        public string ToString(bool clear)
        {
            string html = sb.ToString();
            if (clear)
            {
                sb.Clear();
            }
            return html;
        }

        /// <summary>
        /// Returns the HTML written so far, keeping it in the buffer.
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }

        private string GetUniqueClasses(string cssClass)
        {
            if (string.IsNullOrEmpty(cssClass))
            {
                return cssClass;
            }
            string[] names = cssClass.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = GetUniqueName(names[i]);
            }
            return string.Join(" ", names);
        }

        private void AppendAttribute(string name, string value)
        {
            if (value != null)
            {
                sb.Append(" ").Append(name).Append("=\"").Append(value).Append("\"");
            }
        }

        // The attribute values are written as the exporter set them (it encodes what needs it).
        // InnerHtml and InnerText are kept among a control's attributes; they are not attributes.
        private void AppendAttributes(HtmlControl control)
        {
            foreach (string name in control.Attributes.Keys)
            {
                if (!string.Equals(name, "innerhtml", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "innertext", StringComparison.OrdinalIgnoreCase))
                {
                    AppendAttribute(name, control.Attributes[name]);
                }
            }
        }
    }
}
