/*
 * Describes one table column, using the HtmTableBase store for its settings: data-* attributes
 * (data-id, data-width, data-label, data-key, data-header, data-numbered, data-class,
 * data-resizable, data-draggable) plus an inline width style. A column is built either from a
 * width, taking ColId from the collection's current count, or by parsing its HTML. It owns an
 * HtmTableColumnTemplate that points back to it, and GetHeaderCell reaches the table's language
 * dictionary through Columns.
 */
using System;
using System.Web.UI.WebControls;

namespace QuaneVo.Api.Common {
    public class HtmTableColumn : HtmTableBase {
        public HtmTableColumnCollection Columns;
        public HtmTableColumnTemplate Template;

        public string Text;
        public string Id;

        public HtmTableColumn(HtmTableColumnCollection columns, Unit width) {
            this.Initialize(columns);
            this.Width = width;
            // ColId becomes the collection's count at construction, so it is 3 when three columns
            // already exist.
            this.ColId = columns.Count;
        }

        public HtmTableColumn(HtmTableColumnCollection columns, string html) {
            this.Initialize(columns);
            Parse(html);
        }

        private void Initialize(HtmTableColumnCollection columns) {
            this.Columns = columns;
            this.Template = new HtmTableColumnTemplate(this);
        }

        public string ImageName {
            // Write-only; replaces Text with an img tag whose src is Images/ followed by the value
            // and .gif.
            set { Text = string.Format("<img src=\"Images/{0}.gif\" runat=\"server\" style=\"vertical-align:middle;\" />", value); }
        }

        public Unit Width {
            // Reads the width style back; an unset width gives "", which parses to Unit.Empty.
            get { return Unit.Parse(GetStyleValue("width", Unit.Empty)); }
            set { 
                SetStyleValue("width", value, Unit.Empty); 
                // data-width keeps only the number without its unit, so 20px is stored as "20".
                if(value != Unit.Empty)
                    AddAttribute("data-width", value.Value); 
            }
        }

        public string CellCssClass {
            get { return GetAttributeValue("data-class", ""); }
        }

        public bool IsHeader {
            // Both RowHeader and Numbered columns count as headers.
            get { return this.ColumnType != HtmTableColumnType.Default; }
        }

        public int Index {
            get { return this.Columns.IndexOf(this); }
        }

        public string Label {
            get { return Attributes["data-label"]; }
            set {
                if (string.IsNullOrEmpty(value)) {
                    RemoveAttribute("data-label");
                }
                else {
                    AddAttribute("data-label", value);
                }
            }
        }

        public string Key {
            get { return Attributes["data-key"]; }
            set {
                if (string.IsNullOrEmpty(value)) {
                    RemoveAttribute("data-key");
                }
                else {
                    AddAttribute("data-key", value);
                }
            }
        }

        public HtmTableColumnType ColumnType {
            get {
                // data-numbered is checked first because Numbered columns also carry
                // data-header=1.
                if (Attributes["data-numbered"] == "1")
                    return HtmTableColumnType.Numbered;
                else if (Attributes["data-header"] == "1")
                    return HtmTableColumnType.RowHeader;
                else
                    return HtmTableColumnType.Default;
            }
            // Each type writes the whole combination of data-header, data-class and data-numbered,
            // so switching from Numbered to RowHeader removes the numbered flag, and Default
            // removes all three.
            set {
                switch (value) { 
                    case HtmTableColumnType.RowHeader:
                        AddAttribute("data-header", 1);
                        AddAttribute("data-class", "grRh");
                        RemoveAttribute("data-numbered");
                        break;
                    case HtmTableColumnType.Numbered:
                        AddAttribute("data-header", 1);
                        AddAttribute("data-class", "grNum");
                        AddAttribute("data-numbered", 1);
                        break;
                    default:
                        RemoveAttribute("data-header");
                        RemoveAttribute("data-class");
                        RemoveAttribute("data-numbered");
                        break;
                }
            }
        }

        public bool Resizable {
            get { return Attributes["data-resizable"] == "1"; }
            // True is stored as "1" and false removes the attribute, so the getter only has to
            // test for "1"; Draggable below works the same way.
            set {
                if (value) {
                    AddAttribute("data-resizable", 1);
                }
                else {
                    RemoveAttribute("data-resizable");
                }
            }
        }

        public bool Draggable {
            get { return Attributes["data-draggable"] == "1"; }
            set {
                if (value) {
                    AddAttribute("data-draggable", 1);
                }
                else {
                    RemoveAttribute("data-draggable");
                }
            }
        }

        public HtmTableCell GetHeaderCell(bool variableWidth) {
            HtmTableCell cell = new HtmTableCell(null, this);
            cell.IsHeader = true;
            // A language entry found by Id supplies both the header text and its tooltip; without
            // an Id, the column's own Text is used and no tooltip is set.
            if (!string.IsNullOrEmpty(this.Id)) {
                LanguageInfo info = Columns.Table.languageDict.GetInfo(Id, false);
                cell.Text = info.Html;
                cell.Tooltip = info.Tooltip;
            }
            else {
                cell.Text = this.Text;
            }
            cell.CssClass = this.HeaderCssClass;

            // A null Text counts as plain text; grCh replaces any HeaderCssClass set just above.
            if (!variableWidth && !Resizable && !(cell.Text ?? "").StartsWith("<")) {
                cell.AddAttribute("class", "grCh");
            }
            return cell;
        }
    }
}
