/*
 * Renders the editable or clickable content of a column's cells. HtmTableColumnTemplate keeps the
 * chosen template type for its column and one instance of each renderer. Setting the type marks
 * the column with data-template and, for the row action buttons, fixes its key, width and data-img
 * flag. Render dispatches to the renderer for the current type, which builds an HTML string from
 * the cell's state and, for the row buttons and the dropdown, from text in the language dictionary
 * reached through cell.Column.Columns.Table. Each renderer object is shared by every cell of its
 * column, so state held on it is overwritten on each Render call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaneVo.Api.Common {
    public class HtmTableColumnTemplate {
        private HtmTableColumn column;
        /// <summary>
        /// Holds the type set through TemplateType; Render returns "" while it is None.
        /// </summary>
        private HtmlTableColumnTemplateType templateType;

        /// <summary>
        /// One renderer per template type is created up front; Render uses only the one that
        /// matches TemplateType, and callers configure it directly, through Dropdown.Items or
        /// Custom.UserControl.
        /// </summary>
        public HtmlTableColumnTemplateDropdown Dropdown = new HtmlTableColumnTemplateDropdown();
        public HtmlTableColumnTemplateButton Button = new HtmlTableColumnTemplateButton();
        public HtmlTableColumnTemplateCheckbox Checkbox = new HtmlTableColumnTemplateCheckbox();
        public HtmlTableColumnTemplateRowDeleteButton RowDeleteButton = new HtmlTableColumnTemplateRowDeleteButton();
        public HtmlTableColumnTemplateRowUpButton RowUpButton = new HtmlTableColumnTemplateRowUpButton();
        public HtmlTableColumnTemplateRowDownButton RowDownButton = new HtmlTableColumnTemplateRowDownButton();
        public HtmlTableColumnTemplateRowMoveButton RowMoveButton = new HtmlTableColumnTemplateRowMoveButton();
        public HtmlTableColumnTemplateRowEditButton RowEditButton = new HtmlTableColumnTemplateRowEditButton();
        public HtmlTableColumnTemplateCustom Custom = new HtmlTableColumnTemplateCustom();
        public HtmlTableColumnTemplateTextInput TextInput = new HtmlTableColumnTemplateTextInput();

        public HtmTableColumnTemplate(HtmTableColumn column) {
            this.column = column;
        }

        public HtmlTableColumnTemplateType TemplateType {
            get { return this.templateType; }
            set {
                this.templateType = value;
                // Every assignment, None included, sets data-template to 1.
                this.column.AddAttribute("data-template", 1);

                switch (this.templateType) {
                    // The row action types set the column key, a fixed width (10 for move, 20 for
                    // the others, in pixels through the int-to-Unit conversion) and data-img=1;
                    // Button sets only data-img, and the other types change nothing else.
                    case HtmlTableColumnTemplateType.RowDeleteButton:
                        this.column.Key = "delete";
                        this.column.Width = (Unit)20;
                        this.column.Attributes["data-img"] = "1";
                        break;
                    case HtmlTableColumnTemplateType.RowUpButton:
                        this.column.Key = "up";
                        this.column.Width = (Unit)20;
                        this.column.Attributes["data-img"] = "1";
                        break;
                    case HtmlTableColumnTemplateType.RowDownButton:
                        this.column.Key = "down";
                        this.column.Width = (Unit)20;
                        this.column.Attributes["data-img"] = "1";
                        break;
                    case HtmlTableColumnTemplateType.RowMoveButton:
                        this.column.Key = "move";
                        this.column.Width = (Unit)10;
                        this.column.Attributes["data-img"] = "1";
                        break;
                    case HtmlTableColumnTemplateType.RowEditButton:
                        this.column.Key = "edit";
                        this.column.Width = (Unit)20;
                        this.column.Attributes["data-img"] = "1";
                        break;
                    case HtmlTableColumnTemplateType.Button:
                        this.column.Attributes["data-img"] = "1";
                        break;
                }
            }
        }

        public bool NoFocus {
            // False is stored as 0 rather than removing the attribute.
            set { column.AddAttribute("data-template-nofocus", value ? 1 : 0); }
        }

        public string Render(HtmTableCell cell) {
            // Every built-in template except None and Custom gives the cell the class string "grCt
            // wrCenter" before its renderer runs.
            if(this.TemplateType != HtmlTableColumnTemplateType.None && this.TemplateType != HtmlTableColumnTemplateType.Custom) {
                cell.CssClass = "grCt wrCenter";
            }

            switch (this.TemplateType) {
                case HtmlTableColumnTemplateType.None:
                    return "";
                case HtmlTableColumnTemplateType.Dropdown:
                    return this.Dropdown.Render(cell);
                case HtmlTableColumnTemplateType.Button:
                    return this.Button.Render(cell);
                case HtmlTableColumnTemplateType.Checkbox:
                    return this.Checkbox.Render(cell);
                case HtmlTableColumnTemplateType.RowDeleteButton:
                    return this.RowDeleteButton.Render(cell);
                case HtmlTableColumnTemplateType.RowUpButton:
                    return this.RowUpButton.Render(cell);
                case HtmlTableColumnTemplateType.RowDownButton:
                    return this.RowDownButton.Render(cell);
                case HtmlTableColumnTemplateType.RowMoveButton:
                    return this.RowMoveButton.Render(cell);
                case HtmlTableColumnTemplateType.RowEditButton:
                    return this.RowEditButton.Render(cell);
                case HtmlTableColumnTemplateType.Custom:
                    return this.Custom.Render(cell);
                case HtmlTableColumnTemplateType.TextInput:
                    return this.TextInput.Render(cell);
                default:
                    return "";
            }
        }
    }

    public class HtmlTableColumnTemplateDropdown {
        public IList<HtmlTableColumnTemplateDropdownItem> Items = new List<HtmlTableColumnTemplateDropdownItem>();
        private int selectedIndex = 0;
        private string selectedValue = "";

        public string Render(HtmTableCell cell) {
            this.selectedIndex = 0;
            this.selectedValue = "";
            foreach (HtmlTableColumnTemplateDropdownItem item in this.Items) {
                // Items without Text take their text and tooltip from the language dictionary by
                // Id, and the result is written back to the shared item, so later cells reuse it
                // without another lookup.
                if(item.Text == null) {
                    LanguageInfo info = cell.Column.Columns.Table.languageDict.GetInfo(item.Id, false);
                    item.Text = info.Html;
                    item.Tooltip = info.Tooltip;
                }

                // Value falls back to the text, so an item built from text alone uses it as its
                // value.
                if(item.Value == null) {
                    item.Value = item.Text;
                }

                // When the cell has a SelectedValue the match is by value, otherwise by position
                // in Items, where optgroup markers count too; the loop does not stop, so with
                // duplicate values the last item wins. With items A, B, C and SelectedValue "B"
                // the result is index 1 and value "B"; with SelectedValue null and SelectedIndex 2
                // it is index 2 and value "C".
                if((cell.SelectedValue != null && item.Value == cell.SelectedValue)
                    || (cell.SelectedValue == null && cell.SelectedIndex == this.Items.IndexOf(item))
                ) {
                    // When nothing matches, the defaults set at the start of this Render stay,
                    // since these fields live on the column template, not the cell.
                    this.selectedIndex = this.Items.IndexOf(item);
                    this.selectedValue = item.Value;
                }
            }

            StringBuilder sb = new StringBuilder("");
            // The opening select tag is written here; the closing tag is appended after the items.
            sb.AppendFormat("<select id=\"{0}_DD\" class=\"grDD\" data-selidx=\"{1}\" data-selval=\"{2}\" onchange=\"this.setAttribute('data-selidx', this.selectedIndex); this.setAttribute('data-selval', Utilities.HtmlAttributeEncode(this.options[this.selectedIndex].value));\">", cell.Column.Id, this.selectedIndex, HttpUtility.HtmlAttributeEncode(this.selectedValue));
            foreach (HtmlTableColumnTemplateDropdownItem item in this.Items) {
                switch(item.Type) {
                    case HtmlTableColumnTemplateDropdownItemType.Option:
                        // Only the item at selectedIndex gets selected="selected"; the value is
                        // attribute-encoded, and the tooltip becomes a title only when it is not
                        // blank.
                        sb.AppendFormat(
                            "<option value=\"{0}\"{1}{2}>{3}</option>",
                            HttpUtility.HtmlAttributeEncode(item.Value),
                            this.Items.IndexOf(item) == this.selectedIndex ? " selected=\"selected\"" : "",
                            string.IsNullOrWhiteSpace(item.Tooltip)? "": string.Format(" title=\"{0}\"", item.Tooltip),
                            item.Text
                        );
                        break;
                    // BeginOptGroup and EndOptGroup items wrap the options between them in an
                    // optgroup labeled with the item's Text; any other type writes nothing.
                    case HtmlTableColumnTemplateDropdownItemType.BeginOptGroup:
                        sb.AppendFormat("<optgroup label=\"{0}\">", item.Text);
                        break;
                    case HtmlTableColumnTemplateDropdownItemType.EndOptGroup:
                        sb.Append("</optgroup>");
                        break;
                }
            }
            sb.Append("</select>");

            return sb.ToString();
        }
    }

    public class HtmlTableColumnTemplateDropdownItem {
        public string Id;
        public string Text;
        public string Value;
        public string Tooltip;
        public HtmlTableColumnTemplateDropdownItemType Type;

        /// <summary>
        /// With no arguments this creates an EndOptGroup marker; the id-and-value overload below
        /// leaves Text null, so Dropdown.Render looks it up by Id.
        /// </summary>
        public HtmlTableColumnTemplateDropdownItem(HtmlTableColumnTemplateDropdownItemType type = HtmlTableColumnTemplateDropdownItemType.EndOptGroup) {
            this.Type = type;
        }

        /// <summary>
        /// Also used for group labels, e.g. new HtmlTableColumnTemplateDropdownItem("Group",
        /// HtmlTableColumnTemplateDropdownItemType.BeginOptGroup).
        /// </summary>
        public HtmlTableColumnTemplateDropdownItem(string text, HtmlTableColumnTemplateDropdownItemType type = HtmlTableColumnTemplateDropdownItemType.Option) {
            this.Text = text;
            this.Type = type;
        }

        public HtmlTableColumnTemplateDropdownItem(string id, string value, HtmlTableColumnTemplateDropdownItemType type = HtmlTableColumnTemplateDropdownItemType.Option) {
            this.Id = id;
            this.Value = value;
            this.Type = type;
        }

        public HtmlTableColumnTemplateDropdownItem(string id, string text, string value, HtmlTableColumnTemplateDropdownItemType type = HtmlTableColumnTemplateDropdownItemType.Option) {
            this.Id = id;
            this.Text = text;
            this.Value = value;
            this.Type = type;
        }
    }

    public class HtmlTableColumnTemplateButton {
        public string Id;
        public string ImageName;
        /// <summary>
        /// Inserted verbatim between single quotes as the second argument of the client-side
        /// BtnClickBySender call.
        /// </summary>
        public string Key = "";

        public string Render(HtmTableCell cell) {
            // An ImageName with a dot keeps the part before it, one without is used as it is,
            // e.g. "save.png" and "save" both give "grsave"; a null ImageName throws. Disabled
            // buttons get no tooltip.
            string htmlValue = String.Format("<button runat=\"server\" class=\"wrImageOnlyButton gr{0} grBtn{1}\" type=\"button\" title=\"{2}\" onclick=\"Utilities.GetGridObject(this).Row.BtnClickBySender(this,'{3}');\"{4} />", (ImageName.Contains(".") ? ImageName.Substring(0, ImageName.IndexOf(".")) : ImageName), cell.IsDisabled ? " grBtnDsbd" : "", String.IsNullOrWhiteSpace(Id) || cell.IsDisabled ? "" : cell.Column.Columns.Table.languageDict.GetInfo(Id, false).Tooltip, this.Key, cell.IsDisabled ? " data-disabled=\"1\"" : "");
            // cell.Tooltip is cleared once the markup is built, so anything that reads the cell
            // after Render finds no tooltip.
            cell.Tooltip = null;
            return htmlValue;
        }
    }

    public class HtmlTableColumnTemplateCheckbox {
        /// <summary>
        /// data-checked starts as the lowercase bool, "true" or "false", and the inline onclick
        /// updates it as the box is toggled; the id is the column Id plus _CB.
        /// </summary>
        public string Render(HtmTableCell cell) {
            return string.Format(
                "<input id=\"{0}_CB\" type=\"checkbox\" alt=\"\" class=\"grCb\"{1} data-checked=\"{2}\" onclick=\"this.setAttribute('data-checked', this.checked)\" />",
                cell.Column.Id,
                cell.Checked ? " checked=\"checked\"": "",
                cell.Checked.ToString().ToLower()
            );
        }
    }

    public class HtmlTableColumnTemplateRowDeleteButton {
        public string Render(HtmTableCell cell) {
            // A tooltip already on the cell overrides the dictionary's GridDeleteRowBtn text and
            // is then cleared from the cell; disabled cells get grBtnDsbd and data-disabled=1.
            string htmlValue = String.Format(
                "<button runat=\"server\" alt=\"\" class=\"wrImageOnlyButton grBtn{0} grDeleteItem\" type=\"button\" title=\"{1}\" onclick=\"Utilities.GetGridObject(this).Row.DeleteBySender(this);\"{2} />",
                cell.IsDisabled ? " grBtnDsbd" : "",
                string.IsNullOrEmpty(cell.Tooltip) ? cell.Column.Columns.Table.languageDict.GetInfo("GridDeleteRowBtn", false).Tooltip: cell.Tooltip,
                cell.IsDisabled ? " data-disabled=\"1\"" : ""
            );
            cell.Tooltip = null;
            return htmlValue;
        }
    }

    public class HtmlTableColumnTemplateRowUpButton {
        public string Render(HtmTableCell cell) {
            // Unlike the delete and edit buttons, the up, down and move buttons ignore IsDisabled
            // and any cell tooltip, and always take their title from the language dictionary.
            string htmlValue = String.Format("<button runat=\"server\" alt=\"\" class=\"wrImageOnlyButton grBtn grMoveGridRowUp\" type=\"button\" title=\"{0}\" onclick=\"Utilities.GetGridObject(this).Row.UpBySender(this);\" />", cell.Column.Columns.Table.languageDict.GetInfo("GridMoveRowUpBtn", false).Tooltip);
            cell.Tooltip = null;
            return htmlValue;
        }
    }

    public class HtmlTableColumnTemplateRowDownButton {
        public string Render(HtmTableCell cell) {
            string htmlValue = String.Format("<button runat=\"server\" alt=\"\" class=\"wrImageOnlyButton grBtn grMoveGridRowDown\" type=\"button\" title=\"{0}\" onclick=\"Utilities.GetGridObject(this).Row.DownBySender(this);\" />", cell.Column.Columns.Table.languageDict.GetInfo("GridMoveRowDownBtn", false).Tooltip);
            cell.Tooltip = null;
            return htmlValue;
        }
    }

    public class HtmlTableColumnTemplateRowMoveButton {
        public string Render(HtmTableCell cell) {
            // Fires on mousedown and passes the browser event along, unlike the click-based
            // buttons.
            string htmlValue = String.Format("<button runat=\"server\" alt=\"\" class=\"wrImageOnlyButton grBtn grMoveGridRow\" type=\"button\" title=\"{0}\" onmousedown=\"Utilities.GetGridObject(this).Row.MoveBySender(event, this);\" />", cell.Column.Columns.Table.languageDict.GetInfo("GridMoveRowUpDownBtn", false).Tooltip);
            cell.Tooltip = null;
            return htmlValue;
        }
    }

    public class HtmlTableColumnTemplateRowEditButton {
        public string Render(HtmTableCell cell) {
            // Same tooltip override and disabled handling as the delete button, but the click goes
            // to BtnClickBySender with the key 'edit'.
            string htmlValue = String.Format(
                "<button runat=\"server\" alt=\"\" class=\"wrImageOnlyButton grBtn{0} grRowEdit\" type=\"button\" title=\"{1}\" onclick=\"Utilities.GetGridObject(this).Row.BtnClickBySender(this, 'edit');\"{2} />",
                cell.IsDisabled ? " grBtnDsbd" : "",
                string.IsNullOrEmpty(cell.Tooltip) ? cell.Column.Columns.Table.languageDict.GetInfo("GridEditRowBtn", false).Tooltip : cell.Tooltip,
                cell.IsDisabled ? " data-disabled=\"1\"" : ""
            );
            cell.Tooltip = null;
            return htmlValue;
        }
    }

    public class HtmlTableColumnTemplateCustom {
        public CustomUserControl UserControl;

        public string Render(HtmTableCell cell) {
            // ObjectValue takes precedence, and Value is copied only when ObjectValue is null; the
            // one UserControl serves every cell of the column, so it is set again before each
            // Render.
            if (cell.ObjectValue != null) {
                this.UserControl.ObjectValue = cell.ObjectValue;
            }
            else {
                this.UserControl.Value = cell.Value;
            }

            return this.UserControl.Render();
        }
    }

    public class HtmlTableColumnTemplateTextInput {
        public string Render(HtmTableCell cell) {
            // Convert.ToString turns a null Value into "", and the result is attribute-encoded, so
            // quotes in the value stay inside the value attribute.
            return string.Format("<input type=\"text\" value = \"{0}\" class=\"grTextInput\"></input>", HttpUtility.HtmlAttributeEncode(Convert.ToString(cell.Value)));
        }
    }
}
