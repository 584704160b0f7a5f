/*
 * Holds a table element's attributes and inline styles in a wrapped HtmlTableCell, and fills them
 * by parsing an HTML fragment that starts with its opening tag. Parse reads quoted key-value pairs
 * and splits a style attribute into single declarations. Border declarations go through
 * SetBorderStyle, which expands them into per-side width and color entries, and GetColorValue
 * turns rgb() colors into hex. A second pass picks up unquoted attributes, and everything after
 * the first '>' becomes InnerHtml. The color pattern the border code needs is built lazily on the
 * first Parse call, and the public getters and setters work on the same HtmlTableCell, so parsed
 * values and values set in code share one collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace QuaneVo.Api.Common {
    public class HtmTableBase {
        /// <summary>
        /// Regex alternation built by CreateColorMatchString; it is null until the first Parse, and
        /// SetBorderStyle relies on Parse having filled it.
        /// </summary>
        private string colorMatchStr = null;
        /// <summary>
        /// Backing store for every attribute, every style and the inner HTML; the Attributes and
        /// Style properties below expose its collections directly.
        /// </summary>
        public HtmlTableCell HtmlTableCell = new HtmlTableCell();

        public HtmTableBase() {
            HtmlTableCell.Attributes.Clear();
            HtmlTableCell.Style.Clear();
        }

        /// <summary>
        /// Builds one alternation of hex colors with 3 to 6 digits, rgb(r, g, b) with whitespace
        /// allowed only after the commas, and every KnownColor name whose numeric enum value is
        /// greater than Transparent; SetBorderStyle applies it case-insensitively.
        /// </summary>
        private void CreateColorMatchString() {
            StringBuilder sb = new StringBuilder("#[0-9a-f]{3,6}|rgb\\(\\d+,\\s*\\d+,\\s*\\d+\\)");

            foreach (string colorName in Enum.GetNames(typeof(KnownColor))) {
                if ((int)Enum.Parse(typeof(KnownColor), colorName) > (int)KnownColor.Transparent) {
                    sb.Append("|");
                    sb.Append(colorName);
                }
            }

            this.colorMatchStr = sb.ToString();
        }

        public void Parse(string html) {
            if (this.colorMatchStr == null) {
                this.CreateColorMatchString();
            }

            // Matches key="..." or key='...' and allows backslash-escaped characters inside the
            // value; both alternatives fill the same named group value, so <td class="a b"
            // title='x'> yields class → "a b" and title → "x".
            string keyValueRegex = "(?<key>[\\w-]+?)=(\"(?<value>[^\"\\\\]*(?:\\\\.[^\"\\\\]*)*)\"|'(?<value>[^'\\\\]*(?:\\\\.[^'\\\\]*)*)')";
            foreach (Match match in Regex.Matches(html, keyValueRegex, RegexOptions.IgnoreCase)) {
                // Keys are lowercased so that the comparison with "style" below ignores how the
                // markup capitalized them.
                string key = match.Groups["key"].Value.ToLower();
                string value = match.Groups["value"].Value;
                if (!string.IsNullOrWhiteSpace(value)) {
                    value = value.Trim();
                }

                if (key == "style") {
                    // Only pairs whose key starts before the end of the opening tag count, so
                    // pairs found inside the cell content are skipped; GetInnerHtmlStartPos is
                    // recomputed for each match.
                    if (match.Groups["key"].Index < GetInnerHtmlStartPos(html)) {
                        value = value.Replace("&-quot;", "");
                        // Empty pieces from a trailing ';' are dropped, so "width:10px;color:red;"
                        // gives exactly two declarations.
                        string[] styleKeyValues = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string styleKeyValue in styleKeyValues) {
                            string[] styleKeyValuePair = styleKeyValue.Split(new char[] { ':' });
                            string styleKey = styleKeyValuePair[0].Trim().ToLower();
                            string styleValue = styleKeyValuePair[1].Trim();

                            // Sends "border" and keys with a single hyphen, such as "border-top"
                            // or "border-width", to SetBorderStyle; "border-top-width" has a
                            // second hyphen, so it falls through to the branches below.
                            if (styleKey == "border" || Regex.IsMatch(styleKey, "border-[^-]*$")) {
                                SetBorderStyle(styleKey, styleValue);
                            }
                            else if (styleKey.IndexOf("color") != -1) {
                                HtmlTableCell.Style.Add(styleKey, GetColorValue(styleValue));
                            }
                            else {
                                HtmlTableCell.Style.Add(styleKey, styleValue);
                            }
                        }
                    }
                }
                else if (match.Groups["key"].Index < GetInnerHtmlStartPos(html)) {
                    // Outside style, &-quot; becomes a double quote and &-gt; becomes '>'; inside
                    // style, &-quot; is simply removed.
                    value = value.Replace("&-quot;", "\"").Replace("&-gt;", ">");
                    HtmlTableCell.Attributes.Add(key, value);
                }
            }

            // The pass for unquoted values takes the opening tag up to GetInnerHtmlStartPos and
            // replaces every quoted pair with a space so it cannot match again; it then scans for
            // key=value ending at whitespace, '>' or the end. For <td colspan=2 class="x"> the
            // stripped tag is "<td colspan=2  ", and only colspan → "2" is added.
            string intValueRegex = "([\\w-]+?)=([^'\"].*?)([>\\s]|$)";
            string openTag = Regex.Replace(html.Substring(0, GetInnerHtmlStartPos(html)), keyValueRegex, " ", RegexOptions.IgnoreCase);
            foreach (Match match in Regex.Matches(openTag, intValueRegex, RegexOptions.IgnoreCase)) {
                string key = match.Groups[1].Value.ToLower();
                string value = match.Groups[2].Value;
                HtmlTableCell.Attributes.Add(key, value);
            }

            // The lookbehind starts the match right after the first '>' in the string, and
            // Singleline lets it run across newlines to the end of the string; the same escape
            // restoring as for attributes follows.
            Match matchInnerHtml = Regex.Match(html, "(?<=.*?>).*", RegexOptions.Singleline);
            HtmlTableCell.InnerHtml = matchInnerHtml.Value.Replace("&-quot;", "\"").Replace("&-gt;", ">");
        }

        /// <summary>
        /// Toggles a flag on each '"' and returns the index of the first '&gt;' outside a
        /// double-quoted stretch; single quotes are not tracked. With no such '&gt;', it returns
        /// the length, so the whole fragment counts as opening tag. For &lt;td title="a&gt;b"&gt;x
        /// the '&gt;' inside the quotes is skipped and the one after the closing quote is returned.
        /// </summary>
        private int GetInnerHtmlStartPos(string html) {
            char[] chars = html.ToCharArray();
            bool valueDQuote = false;
            for (int i = 0; i < chars.Length; i++) {
                switch (chars[i]) {
                    case '"':
                        valueDQuote = !valueDQuote;
                        break;
                    case '>':
                        if (!valueDQuote)
                            return i;
                        break;
                }
            }
            return chars.Length;
        }

        private void SetBorderStyle(string styleKey, string styleValue) {
            // Widths are recognized only as digits followed by px, so em values or keywords such
            // as thin are not matched.
            MatchCollection widthMatches = Regex.Matches(styleValue, @"\d+px", RegexOptions.IgnoreCase);
            MatchCollection colorMatches = Regex.Matches(styleValue, this.colorMatchStr, RegexOptions.IgnoreCase);
            // Nothing is written when the value has neither a px width nor a color, so
            // border-style:solid or border:none is dropped.
            if (widthMatches.Count == 0 && colorMatches.Count == 0)
                return;

            switch (styleKey) {
                case "border":
                    // The shorthand needs both a width and a color, so "border:1px solid" alone
                    // sets nothing.
                    if (widthMatches.Count > 0 && colorMatches.Count > 0) {
                        this.SetBorderWidthAll(widthMatches);
                        this.SetBorderColorAll(colorMatches);
                    }
                    break;
                case "border-width":
                    if (widthMatches.Count > 0) {
                        this.SetBorderWidthAll(widthMatches);
                    }
                    break;
                case "border-color":
                    if (colorMatches.Count > 0) {
                        this.SetBorderColorAll(colorMatches);
                    }
                    break;
                // Single-side keys such as border-top take only the first width and the first
                // color, so border-top:2px dashed #f00 gives border-top-width 2px and
                // border-top-color #f00.
                default:
                    if (widthMatches.Count > 0 && colorMatches.Count > 0) {
                        HtmlTableCell.Style.Add(styleKey + "-width", widthMatches[0].Value);
                        HtmlTableCell.Style.Add(styleKey + "-color", this.GetColorValue(colorMatches[0].Value));
                    }
                    break;
            }
        }

        /// <summary>
        /// GetBorderStyleValues spreads the one to four width matches over the four sides by CSS
        /// shorthand rules.
        /// </summary>
        private void SetBorderWidthAll(MatchCollection widthMatches) {
            string top;
            string bottom;
            string left;
            string right;
            this.GetBorderStyleValues(widthMatches, out top, out bottom, out left, out right);

            HtmlTableCell.Style.Add("border-top-width", top);
            HtmlTableCell.Style.Add("border-bottom-width", bottom);
            HtmlTableCell.Style.Add("border-left-width", left);
            HtmlTableCell.Style.Add("border-right-width", right);
        }

        /// <summary>
        /// Same spreading as for widths; each side then goes through GetColorValue, so rgb()
        /// becomes hex and an empty side stays "".
        /// </summary>
        private void SetBorderColorAll(MatchCollection colorMatches) {
            string top;
            string bottom;
            string left;
            string right;
            this.GetBorderStyleValues(colorMatches, out top, out bottom, out left, out right);

            HtmlTableCell.Style.Add("border-top-color", this.GetColorValue(top));
            HtmlTableCell.Style.Add("border-bottom-color", this.GetColorValue(bottom));
            HtmlTableCell.Style.Add("border-left-color", this.GetColorValue(left));
            HtmlTableCell.Style.Add("border-right-color", this.GetColorValue(right));
        }

        /// <summary>
        /// Reads matches in CSS order top, right, bottom, left. One value goes to all sides, two to
        /// top/bottom and left/right, and three to top, left/right and bottom. With 1px 2px 3px
        /// 4px: top 1px, right 2px, bottom 3px, left 4px. With more than four matches only top is
        /// set and the other sides stay "". matches[0] is read unconditionally, so callers pass at
        /// least one match.
        /// </summary>
        private void GetBorderStyleValues(MatchCollection matches, out string top, out string bottom, out string left, out string right) {
            top = matches[0].Value;
            bottom = "";
            left = "";
            right = "";

            switch (matches.Count) {
                case 1:
                    bottom = matches[0].Value;
                    left = matches[0].Value;
                    right = matches[0].Value;
                    break;
                case 2:
                    bottom = matches[0].Value;
                    left = matches[1].Value;
                    right = matches[1].Value;
                    break;
                case 3:
                    bottom = matches[2].Value;
                    left = matches[1].Value;
                    right = matches[1].Value;
                    break;
                case 4:
                    bottom = matches[2].Value;
                    left = matches[3].Value;
                    right = matches[1].Value;
                    break;
            }
        }

        /// <summary>
        /// Returns "" for null or empty input, leaves #hex and named colors unchanged, and converts
        /// strings starting with rgb, ignoring case.
        /// </summary>
        private string GetColorValue(string htmlColor) {
            if (string.IsNullOrEmpty(htmlColor))
                return "";

            if (htmlColor.StartsWith("#"))
                return htmlColor;

            if (htmlColor.ToLower().StartsWith("rgb"))
                return RGBtoHexColor(htmlColor);

            return htmlColor;
        }

        /// <summary>
        /// Only a whole-string rgb(r, g, b) is converted; rgb(255, 0, 0) hands "255", "0" and "0"
        /// to Utilities.RGBtoHexColor. Anything else, such as rgba(...), is returned unchanged.
        /// </summary>
        private string RGBtoHexColor(string rgbValue) {
            Match match = Regex.Match(rgbValue, @"^rgb\((\d+),\s*(\d+),\s*(\d+)\)$", RegexOptions.IgnoreCase);
            if (!match.Success || match.Groups.Count != 4)
                return rgbValue;

            return Utilities.RGBtoHexColor(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
        }

        public AttributeCollection Attributes {
            get { return HtmlTableCell.Attributes; }
        }

        public CssStyleCollection Style {
            get { return HtmlTableCell.Style; }
        }

        /// <summary>
        /// A null value removes the key instead of storing it; otherwise the value's ToString
        /// replaces an existing entry or is added as a new one.
        /// </summary>
        public void AddAttribute(string key, object value) {
            if(value == null) {
                RemoveAttribute(key);
                return;
            }

            if (Attributes[key] != null) {
                Attributes[key] = value.ToString();
            }
            else {
                Attributes.Add(key, value.ToString());
            }
        }

        public void RemoveAttribute(string key) {
            if (Attributes[key] != null) {
                Attributes.Remove(key);
            }
        }

        /// <summary>
        /// Same replace-or-add as AddAttribute, but on the inline style collection; the value is
        /// stored as its ToString form.
        /// </summary>
        public void AddStyleAttribute(string key, object value) {
            if (Style[key] != null) {
                Style[key] = value.ToString();
            }
            else {
                Style.Add(key, value.ToString());
            }
        }

        public void RemoveStyleAttribute(string key) {
            if (Style[key] != null) {
                Style.Remove(key);
            }
        }

        /// <summary>
        /// Backed by the data-id attribute; reading it when data-id is missing or not an integer
        /// makes int.Parse throw.
        /// </summary>
        public int ColId {
            get { return int.Parse(Attributes["data-id"]); }
            set { AddAttribute("data-id", value); }
        }

        public virtual string HeaderCssClass { get; set; }

        /// <summary>
        /// Setting null or empty leaves the current class in place rather than clearing it.
        /// </summary>
        public virtual string CssClass {
            get { return Attributes["class"]; }
            set {
                if(!string.IsNullOrEmpty(value)) {
                    AddAttribute("class", value);
                }
            }
        }

        public string GetAttributeValue(string key, string defaultValue) {
            return (Attributes[key] == null)? defaultValue: Attributes[key];
        }

        /// <summary>
        /// An absent key yields the default; a present value must parse, or int.Parse and
        /// bool.Parse throw. bool.Parse takes "true" or "false" in any case, not "1".
        /// </summary>
        public int GetAttributeIntValue(string key, int defaultValue) {
            return (Attributes[key] == null)? defaultValue: int.Parse(Attributes[key]);
        }

        public bool GetAttributeBoolValue(string key, bool defaultValue) {
            return (Attributes[key] == null) ? defaultValue : bool.Parse(Attributes[key]);
        }

        /// <summary>
        /// Stores the value only when its string form differs from defaultValue's; equal or null
        /// values remove the key, so defaults never appear in the markup. Unit.Empty prints as "",
        /// so setting Width to Unit.Empty removes the width style. defaultValue must not be null,
        /// because its ToString is called.
        /// </summary>
        public void SetStyleValue(string key, object value, object defaultValue) {
            if(value != null && string.Compare(value.ToString(), defaultValue.ToString()) != 0) {
                AddStyleAttribute(key, value);
            }
            else {
                RemoveStyleAttribute(key);
            }
        }

        /// <summary>
        /// Same default-removal for integers, written as a Unit: 5 with UnitType.Pixel is stored as
        /// 5px.
        /// </summary>
        public void SetStyleIntValue(string key, int value, int defaultValue, UnitType unitType) {
            if (value != defaultValue) {
                AddStyleAttribute(key, new Unit(value, unitType));
            }
            else {
                RemoveStyleAttribute(key);
            }
        }

        /// <summary>
        /// defaultValue is converted with ToString, so GetStyleValue("width", Unit.Empty) gives ""
        /// when width is unset.
        /// </summary>
        public string GetStyleValue(string key, object defaultValue) {
            return (Style[key] == null) ? defaultValue.ToString() : Style[key];
        }

        /// <summary>
        /// Unit.Parse reads values like "12px", and the double is truncated to int, so "12.7px"
        /// gives 12.
        /// </summary>
        public int GetStyleIntValue(string key, int defaultValue) {
            return (Style[key] == null) ? defaultValue : (int)Unit.Parse(Style[key]).Value;
        }
    }
}
