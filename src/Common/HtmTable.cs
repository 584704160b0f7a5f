using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;

namespace QuaneVo.Api.Common {
    /// <summary>
    /// An HTML grid: columns (from col tags), an optional header row and data rows, read from
    /// table markup with Parse and written back with Render. Column and button texts come from
    /// the language dictionary.
    /// </summary>
    public class HtmTable : HtmTableBase {
        /// <summary>Columns, header columns included.</summary>
        public HtmTableColumnCollection Columns;

        /// <summary>Data rows.</summary>
        public HtmTableRowCollection Rows;

        /// <summary>Dictionary for column headers and button tooltips.</summary>
        public LanguageDictionary languageDict;

        /// <summary>True once the table has been read from markup.</summary>
        public bool parsed;

        /// <summary>True when the first visible row of the markup is the header row.</summary>
        public bool HasHeader;

        /// <summary>Height in pixels of rows added by AddNewRow; negative leaves it unset.</summary>
        public int DefaultRowHeight = -1;

        /// <summary>
        /// An empty table using the given dictionary.
        /// </summary>
        public HtmTable(LanguageDictionary languageDict) {
            this.languageDict = languageDict;
            this.Columns = new HtmTableColumnCollection(this);
            this.Rows = new HtmTableRowCollection(this);
        }

        /// <summary>The header row, or null.</summary>
        public HtmTableRow HeaderRow { get; private set; }

        /// <summary>
        /// Makes the row the header row; it is kept apart from Rows.
        /// </summary>
        public void SetHeaderRow(HtmTableRow row) {
            row.AddAttribute("data-header", 1);
            this.HeaderRow = row;
        }

        /// <summary>
        /// Reads the table attributes, the col tags and the rows of the markup; rows hidden with
        /// display:none are left out.
        /// </summary>
        public void Parse(string html) {
            this.parsed = true;
            Match tableTag = Regex.Match(html, "(?<=<table\\s)[^>]*>", RegexOptions.IgnoreCase);
            if (tableTag.Success) {
                base.Parse(tableTag.Value);
                // Only the tag's attributes belong to the table; its content is in the rows.
                this.HtmlTableCell.InnerHtml = "";
            }
            Match colgroup = Regex.Match(html, "<colgroup.*?</colgroup>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            this.Columns.Parse(colgroup.Success ? colgroup.Value : html);
            this.Rows.Parse(html);
        }

        /// <summary>
        /// Writes the table: its col tags, the header row (or the columns' header cells when the
        /// table has a header but no header row was read) and the rows that are not hidden.
        /// </summary>
        public string Render(bool variableWidth) {
            using (StringWriter sw = new StringWriter()) {
                using (HtmlTextWriter writer = new HtmlTextWriter(sw)) {
                    writer.Write("<table");
                    this.Attributes.Render(writer);
                    writer.Write("><colgroup>");
                    foreach (HtmTableColumn column in this.Columns) {
                        writer.Write("<col");
                        column.Attributes.Render(writer);
                        writer.Write(" />");
                    }
                    writer.Write("</colgroup>");
                    if (this.HeaderRow != null) {
                        RenderRow(writer, this.HeaderRow);
                    }
                    else if (this.HasHeader) {
                        writer.Write("<tr data-header=\"1\">");
                        foreach (HtmTableColumn column in this.Columns) {
                            writer.Write(column.GetHeaderCell(variableWidth).Render());
                        }
                        writer.Write("</tr>");
                    }
                    foreach (HtmTableRow row in this.Rows) {
                        if (!row.Hidden) {
                            RenderRow(writer, row);
                        }
                    }
                    writer.Write("</table>");
                }
                return sw.ToString();
            }
        }

        private static void RenderRow(HtmlTextWriter writer, HtmTableRow row) {
            writer.Write("<tr");
            row.Attributes.Render(writer);
            writer.Write(">");
            foreach (HtmTableCell cell in row.Cells) {
                writer.Write(cell.Render());
            }
            writer.Write("</tr>");
        }
    }
}
