/*
 * Represents one table row. Its own attributes come from the opening tag through
 * HtmTableBase.Parse, and each th and td element becomes an HtmTableCell in Cells. The row reaches
 * the table and its columns through the owning HtmTableRowCollection.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;

namespace QuaneVo.Api.Common {
    public class HtmTableRow : HtmTableBase {
        public HtmTableRowCollection Rows;
        public HtmTableCellCollection Cells;

        private bool hidden;

        public HtmTableRow(HtmTableRowCollection rows) {
            this.Initialize(rows);
        }

        public HtmTableRow(HtmTableRowCollection rows, string html) {
            this.Initialize(rows);
            // Takes everything up to the first "<td " or "<th ", or the whole string, so Parse
            // sees the row's opening tag first.
            Match match = Regex.Match(html, "^.*?(<td |<th |$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if(match.Success)
                Parse(match.Value);
            // All th cells are added before any td cells, whatever their order in the markup.
            ParseCells(html, true);
            ParseCells(html, false);
        }

        private void Initialize(HtmTableRowCollection rows) {
            this.Rows = rows;
            this.Cells = new HtmTableCellCollection(this);
        }

        private void ParseCells(string html, bool isHeader) {
            // Requires whitespace or the closing bracket after the tag name, so a bare <td>
            // without attributes is matched too.
            string cellRegex = String.Format("(?:(?<=<{0}\\s)|(?<=<{0})(?=>))[^>]*>.*?(?=</{0}>)", isHeader? "th": "td");
            // Each fragment runs from just after the tag name to just before the closing tag, so
            // <td class="a">x</td> gives class="a">x and <td>x</td> gives >x.
            foreach (Match match in Regex.Matches(html, cellRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                HtmTableCell cell = new HtmTableCell(this, this.Rows.Table.Columns, match.Value);
                this.Cells.Add(cell);
            }
        }

        public bool IsHeader {
            get { return Attributes["data-header"] == "1"; }
        }

        public Unit Height {
            get { return Unit.Parse(GetStyleValue("height", Unit.Empty)); }
            set { SetStyleValue("height", value, Unit.Empty); }
        }

        public int Index {
            get { return this.Rows.IndexOf(this); }
        }

        public bool Hidden {
            // Once the table is parsed, Hidden is read from a display:none style; before that the
            // field written by the setter decides, and the setter never touches the style.
            get { return this.Rows.Table.parsed? GetStyleValue("display", "") == "none": this.hidden; }
            set { this.hidden = value; }
        }
    }
}
