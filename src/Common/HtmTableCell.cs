using System;
using System.IO;
using System.Web.UI;

namespace QuaneVo.Api.Common {
    /// <summary>
    /// A cell of an HtmTable, parsed from td/th markup or created for a column. Its settings live
    /// in the attributes and styles of HtmTableBase; values written by the column templates
    /// (data-checked, data-selidx, data-selval) come back through the parsed attributes.
    /// </summary>
    public class HtmTableCell : HtmTableBase {
        /// <summary>The row of the cell; null for a column header cell.</summary>
        public HtmTableRow Row;

        /// <summary>The column of the cell.</summary>
        public HtmTableColumn Column;

        /// <summary>True to render the cell as th.</summary>
        public bool IsHeader;

        /// <summary>A value for a custom template that is not text; rendered instead of Value.</summary>
        public object ObjectValue;

        /// <summary>
        /// Parses a cell from its markup (the part after "&lt;td "); the cell belongs to the next
        /// column of the row.
        /// </summary>
        public HtmTableCell(HtmTableRow row, HtmTableColumnCollection columns, string html) {
            this.Row = row;
            Parse(html);
            int index = row.Cells.Count;
            if (index < columns.Count) {
                this.Column = columns[index];
            }
        }

        /// <summary>
        /// An empty cell of the given column.
        /// </summary>
        public HtmTableCell(HtmTableRow row, HtmTableColumn column) {
            this.Row = row;
            this.Column = column;
            if (column != null && !string.IsNullOrEmpty(column.CellCssClass)) {
                this.CssClass = column.CellCssClass;
            }
        }

        /// <summary>Content of the cell (HTML).</summary>
        public string Text {
            get { return HtmlTableCell.InnerHtml; }
            set { HtmlTableCell.InnerHtml = value ?? ""; }
        }

        /// <summary>Value of the cell (data-value), or its text when none is set.</summary>
        public string Value {
            get { return GetAttributeValue("data-value", Text); }
            set { AddAttribute("data-value", value); }
        }

        /// <summary>Tooltip (title attribute).</summary>
        public string Tooltip {
            get { return Attributes["title"]; }
            set {
                if (string.IsNullOrEmpty(value)) {
                    RemoveAttribute("title");
                }
                else {
                    AddAttribute("title", value);
                }
            }
        }

        /// <summary>True when the cell's control is disabled.</summary>
        public bool IsDisabled {
            get { return Attributes["data-disabled"] == "1"; }
            set {
                if (value) {
                    AddAttribute("data-disabled", 1);
                }
                else {
                    RemoveAttribute("data-disabled");
                }
            }
        }

        /// <summary>State of a checkbox template.</summary>
        public bool Checked {
            get { return string.Equals(Attributes["data-checked"], "true", StringComparison.OrdinalIgnoreCase); }
            set { AddAttribute("data-checked", value.ToString().ToLower()); }
        }

        /// <summary>Selected value of a dropdown template, or null.</summary>
        public string SelectedValue {
            get { return Attributes["data-selval"]; }
            set { AddAttribute("data-selval", value); }
        }

        /// <summary>Selected index of a dropdown template; 0 when none is set.</summary>
        public int SelectedIndex {
            get { return GetAttributeIntValue("data-selidx", 0); }
            set { AddAttribute("data-selidx", value); }
        }

        /// <summary>Number of columns the cell spans; 1 when not set.</summary>
        public int ColSpan {
            get { return GetAttributeIntValue("colspan", 1); }
            set {
                if (value > 1) {
                    AddAttribute("colspan", value);
                }
                else {
                    RemoveAttribute("colspan");
                }
            }
        }

        /// <summary>
        /// The cell's markup: the column template's output when the column has one, otherwise
        /// the text, inside a td (th for a header cell) with the cell's attributes and style.
        /// </summary>
        public string Render() {
            string content = this.Text;
            if (this.Column != null && this.Column.Attributes["data-template"] != null) {
                content = this.Column.Template.Render(this);
            }

            string tag = this.IsHeader ? "th" : "td";
            using (StringWriter sw = new StringWriter()) {
                using (HtmlTextWriter writer = new HtmlTextWriter(sw)) {
                    // The style is one of the attributes, so Render writes it too.
                    writer.Write("<" + tag);
                    this.Attributes.Render(writer);
                    writer.Write(">" + content + "</" + tag + ">");
                }
                return sw.ToString();
            }
        }
    }
}
