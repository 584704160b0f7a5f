// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.DocIO): reads RTF into the
// document model and writes the model as RTF. Text, character formatting (font, size, bold, italic,
// underline, strike-through, colour), paragraph alignment, spacing and indents, tables, bookmarks and
// pictures added by the code are kept; pictures, headers and footers inside RTF templates are not read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Syncfusion.DocIO.DLS
{
    internal static class RtfFormat
    {
        /// <summary>Reads RTF bytes (UTF-8 text, or bytes in the file's code page) into the document.</summary>
        public static void Read(WordDocument document, byte[] data)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(data);
            }
            catch (DecoderFallbackException)
            {
                text = Encoding.GetEncoding(28591).GetString(data);
            }
            new RtfReader(document, text).Parse();
        }

        /// <summary>Writes the document as RTF.</summary>
        public static void Write(WordDocument document, Stream stream)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(new RtfWriter(document).Write());
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    internal class RtfReader
    {
        private enum Dest { Normal, Skip, FontTable, ColorTable, BookmarkStart, BookmarkEnd }

        private class CharState
        {
            public bool Bold, Italic, Strike;
            public string Underline;
            public int FontSize = 24;
            public int Font = -1;
            public int Color;
            public int Uc = 1;
            public Dest Dest = Dest.Normal;

            public CharState Clone()
            {
                return (CharState)MemberwiseClone();
            }
        }

        private static readonly HashSet<string> SkippedDestinations = new HashSet<string>
        {
            "stylesheet", "info", "pict", "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf",
            "object", "fldinst", "listtable", "listoverridetable", "rsidtbl", "revtbl", "themedata", "colorschememapping",
            "latentstyles", "datastore", "xmlnstbl", "pgdsctbl", "filetbl", "mmathPr", "nonshppict", "generator", "userprops",
            "pntext", "pntxta", "pntxtb", "footnote", "annotation", "shp", "shpgrp", "txbxcontent", "ftnsep", "ftnsepc", "aftnsep", "aftnsepc"
        };

        private readonly WordDocument document;
        private readonly string rtf;
        private int pos;
        private readonly Stack<CharState> stack = new Stack<CharState>();
        private CharState cs = new CharState();
        private readonly Dictionary<int, string> fonts = new Dictionary<int, string>();
        private readonly List<string> colors = new List<string>();
        private int defaultFont;
        private Encoding codePage = Encoding.GetEncoding(1252);
        private readonly StringBuilder destText = new StringBuilder();
        private int fontTableNumber;
        private int red, green, blue;
        private bool colorSet;
        private int skipChars;

        private string align;
        private int spaceBefore, spaceAfter, leftIndent, rightIndent, firstIndent;
        private bool inTable;

        private WParagraph paragraph;
        private readonly StringBuilder runText = new StringBuilder();
        private string runKey;
        private XElement runProperties;

        private readonly List<int> cellx = new List<int>();
        private int rowLeft;
        private bool rowBorders;
        private readonly List<Entity> cellItems = new List<Entity>();
        private readonly List<WTableCell> rowCells = new List<WTableCell>();
        private WTable table;

        private int? paperWidth, paperHeight, marginLeft, marginRight, marginTop, marginBottom;
        private bool landscape;

        public RtfReader(WordDocument document, string rtf)
        {
            this.document = document;
            this.rtf = rtf;
        }

        public void Parse()
        {
            while (pos < rtf.Length)
            {
                char c = rtf[pos++];
                switch (c)
                {
                    case '{':
                        stack.Push(cs.Clone());
                        break;
                    case '}':
                        EndGroup();
                        break;
                    case '\\':
                        ControlWord();
                        break;
                    case '\r':
                    case '\n':
                        break;
                    default:
                        Text(c);
                        break;
                }
            }
            FlushRun();
            if (paragraph != null && paragraph.ChildEntities.Count > 0)
            {
                EndParagraph(false);
            }
            if (rowCells.Count > 0)
            {
                EndRow();
            }
            if (document.Body.ChildEntities.Count == 0)
            {
                document.Body.ChildEntities.Add(new WParagraph());
            }
            if (paperWidth.HasValue || marginLeft.HasValue)
            {
                XElement sectPr = new XElement(Wml.W + "sectPr");
                if (paperWidth.HasValue && paperHeight.HasValue)
                {
                    XElement size = new XElement(Wml.W + "pgSz", new XAttribute(Wml.W + "w", paperWidth), new XAttribute(Wml.W + "h", paperHeight));
                    if (landscape)
                    {
                        size.Add(new XAttribute(Wml.W + "orient", "landscape"));
                    }
                    sectPr.Add(size);
                }
                sectPr.Add(new XElement(Wml.W + "pgMar",
                    new XAttribute(Wml.W + "top", marginTop ?? 1440), new XAttribute(Wml.W + "right", marginRight ?? 1800),
                    new XAttribute(Wml.W + "bottom", marginBottom ?? 1440), new XAttribute(Wml.W + "left", marginLeft ?? 1800),
                    new XAttribute(Wml.W + "header", 720), new XAttribute(Wml.W + "footer", 720), new XAttribute(Wml.W + "gutter", 0)));
                document.SectionProperties = sectPr;
            }
        }

        private void EndGroup()
        {
            Dest ending = cs.Dest;
            if (ending == Dest.BookmarkStart || ending == Dest.BookmarkEnd)
            {
                FlushRun();
                string name = destText.ToString().Trim();
                destText.Clear();
                if (name.Length > 0)
                {
                    CurrentParagraph().ChildEntities.Add(ending == Dest.BookmarkStart
                        ? (Entity)new BookmarkStart(null, name) : new BookmarkEnd(null, name));
                }
            }
            if (stack.Count > 0)
            {
                cs = stack.Pop();
            }
        }

        private void ControlWord()
        {
            if (pos >= rtf.Length)
            {
                return;
            }
            char c = rtf[pos];
            if (!char.IsLetter(c))
            {
                pos++;
                switch (c)
                {
                    case '\'':
                        int code = int.Parse(rtf.Substring(pos, 2), NumberStyles.HexNumber);
                        pos += 2;
                        Text(codePage.GetString(new[] { (byte)code })[0]);
                        break;
                    case '*':
                        ControlWordIgnorable();
                        break;
                    case '~':
                        Text('\u00A0');
                        break;
                    case '_':
                        Text('\u2011');
                        break;
                    case '-':
                        break;
                    case '\r':
                    case '\n':
                        Word("par", false, 0);
                        break;
                    default:
                        Text(c);
                        break;
                }
                return;
            }
            string word;
            bool hasParam;
            int param;
            ReadWord(out word, out hasParam, out param);
            Word(word, hasParam, param);
        }

        private void ReadWord(out string word, out bool hasParam, out int param)
        {
            int start = pos;
            while (pos < rtf.Length && char.IsLetter(rtf[pos]))
            {
                pos++;
            }
            word = rtf.Substring(start, pos - start);
            start = pos;
            if (pos < rtf.Length && rtf[pos] == '-')
            {
                pos++;
            }
            while (pos < rtf.Length && char.IsDigit(rtf[pos]))
            {
                pos++;
            }
            hasParam = pos > start;
            long value = 0;
            if (hasParam)
            {
                long.TryParse(rtf.Substring(start, pos - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
            }
            param = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value));
            if (pos < rtf.Length && rtf[pos] == ' ')
            {
                pos++;
            }
        }

        /// <summary>After \*: the destination is read when this reader knows it, else skipped.</summary>
        private void ControlWordIgnorable()
        {
            while (pos < rtf.Length && (rtf[pos] == '\r' || rtf[pos] == '\n' || rtf[pos] == ' '))
            {
                pos++;
            }
            if (pos < rtf.Length && rtf[pos] == '\\')
            {
                pos++;
                string word;
                bool hasParam;
                int param;
                ReadWord(out word, out hasParam, out param);
                if (word == "bkmkstart" || word == "bkmkend")
                {
                    Word(word, hasParam, param);
                    return;
                }
            }
            cs.Dest = Dest.Skip;
        }

        private void Word(string word, bool hasParam, int param)
        {
            if (cs.Dest == Dest.Skip)
            {
                return;
            }
            if (SkippedDestinations.Contains(word))
            {
                cs.Dest = Dest.Skip;
                return;
            }
            if (cs.Dest == Dest.FontTable)
            {
                if (word == "f")
                {
                    fontTableNumber = param;
                }
                return;
            }
            if (cs.Dest == Dest.ColorTable)
            {
                if (word == "red") { red = param; colorSet = true; }
                else if (word == "green") { green = param; colorSet = true; }
                else if (word == "blue") { blue = param; colorSet = true; }
                return;
            }
            if (skipChars > 0 && cs.Dest == Dest.Normal)
            {
                skipChars = 0;
            }
            switch (word)
            {
                case "fonttbl": cs.Dest = Dest.FontTable; destText.Clear(); break;
                case "colortbl": cs.Dest = Dest.ColorTable; red = green = blue = 0; colorSet = false; break;
                case "bkmkstart": cs.Dest = Dest.BookmarkStart; destText.Clear(); break;
                case "bkmkend": cs.Dest = Dest.BookmarkEnd; destText.Clear(); break;
                case "ansicpg":
                    try
                    {
                        codePage = Encoding.GetEncoding(param);
                    }
                    catch (Exception)
                    {
                        codePage = Encoding.GetEncoding(1252);
                    }
                    break;
                case "deff": defaultFont = param; break;
                case "uc": cs.Uc = param; break;
                case "u":
                    Text((char)(param < 0 ? param + 65536 : param));
                    skipChars = cs.Uc;
                    break;
                case "par": EndParagraph(false); break;
                case "pard":
                    align = null;
                    spaceBefore = spaceAfter = leftIndent = rightIndent = firstIndent = 0;
                    inTable = false;
                    break;
                case "plain":
                    CharState fresh = new CharState { Uc = cs.Uc, Dest = cs.Dest };
                    cs = fresh;
                    break;
                case "b": cs.Bold = !hasParam || param != 0; break;
                case "i": cs.Italic = !hasParam || param != 0; break;
                case "strike": cs.Strike = !hasParam || param != 0; break;
                case "ul": cs.Underline = !hasParam || param != 0 ? "single" : null; break;
                case "uldb": cs.Underline = "double"; break;
                case "ulnone": cs.Underline = null; break;
                case "fs": cs.FontSize = param; break;
                case "f": cs.Font = param; break;
                case "cf": cs.Color = param; break;
                case "ql": align = null; break;
                case "qc": align = "center"; break;
                case "qr": align = "right"; break;
                case "qj": align = "both"; break;
                case "sa": spaceAfter = param; break;
                case "sb": spaceBefore = param; break;
                case "li": leftIndent = param; break;
                case "ri": rightIndent = param; break;
                case "fi": firstIndent = param; break;
                case "line": Text('\n'); break;
                case "tab": Text('\t'); break;
                case "page":
                    FlushRun();
                    CurrentParagraph().ChildEntities.Add(new WTextRange(new XElement(Wml.W + "r",
                        new XElement(Wml.W + "br", new XAttribute(Wml.W + "type", "page")))));
                    break;
                case "emdash": Text('\u2014'); break;
                case "endash": Text('\u2013'); break;
                case "bullet": Text('\u2022'); break;
                case "lquote": Text('\u2018'); break;
                case "rquote": Text('\u2019'); break;
                case "ldblquote": Text('\u201C'); break;
                case "rdblquote": Text('\u201D'); break;
                case "intbl": inTable = true; break;
                case "trowd": cellx.Clear(); rowLeft = 0; rowBorders = false; break;
                case "trleft": rowLeft = param; break;
                case "cellx": cellx.Add(param); break;
                case "clbrdrt":
                case "clbrdrb":
                case "clbrdrl":
                case "clbrdrr":
                case "trbrdrt":
                case "trbrdrb":
                case "trbrdrl":
                case "trbrdrr":
                    rowBorders = true;
                    break;
                case "cell":
                case "nestcell":
                    EndParagraph(true);
                    WTableCell cell = new WTableCell();
                    foreach (Entity item in cellItems)
                    {
                        cell.ChildEntities.Add(item);
                    }
                    cellItems.Clear();
                    rowCells.Add(cell);
                    break;
                case "row":
                case "nestrow":
                    EndRow();
                    break;
                case "paperw": paperWidth = param; break;
                case "paperh": paperHeight = param; break;
                case "margl": marginLeft = param; break;
                case "margr": marginRight = param; break;
                case "margt": marginTop = param; break;
                case "margb": marginBottom = param; break;
                case "landscape": landscape = true; break;
            }
        }

        private void Text(char c)
        {
            if (skipChars > 0)
            {
                skipChars--;
                return;
            }
            switch (cs.Dest)
            {
                case Dest.Skip:
                    return;
                case Dest.FontTable:
                    if (c == ';')
                    {
                        fonts[fontTableNumber] = destText.ToString().Trim();
                        destText.Clear();
                    }
                    else
                    {
                        destText.Append(c);
                    }
                    return;
                case Dest.ColorTable:
                    if (c == ';')
                    {
                        colors.Add(colorSet ? string.Format("{0:X2}{1:X2}{2:X2}", red, green, blue) : null);
                        red = green = blue = 0;
                        colorSet = false;
                    }
                    return;
                case Dest.BookmarkStart:
                case Dest.BookmarkEnd:
                    destText.Append(c);
                    return;
            }
            string key = string.Join("|", cs.Bold, cs.Italic, cs.Strike, cs.Underline, cs.FontSize, cs.Font, cs.Color);
            if (key != runKey)
            {
                FlushRun();
                runKey = key;
                runProperties = RunProperties();
            }
            runText.Append(c);
        }

        private XElement RunProperties()
        {
            XElement rPr = new XElement(Wml.W + "rPr");
            string font;
            if (fonts.TryGetValue(cs.Font >= 0 ? cs.Font : defaultFont, out font) && font.Length > 0)
            {
                rPr.Add(new XElement(Wml.W + "rFonts", new XAttribute(Wml.W + "ascii", font), new XAttribute(Wml.W + "hAnsi", font), new XAttribute(Wml.W + "cs", font)));
            }
            if (cs.Bold)
            {
                rPr.Add(new XElement(Wml.W + "b"));
            }
            if (cs.Italic)
            {
                rPr.Add(new XElement(Wml.W + "i"));
            }
            if (cs.Strike)
            {
                rPr.Add(new XElement(Wml.W + "strike"));
            }
            if (cs.Color > 0 && cs.Color < colors.Count && colors[cs.Color] != null)
            {
                rPr.Add(new XElement(Wml.W + "color", new XAttribute(Wml.W + "val", colors[cs.Color])));
            }
            rPr.Add(new XElement(Wml.W + "sz", new XAttribute(Wml.W + "val", cs.FontSize)));
            if (cs.Underline != null)
            {
                rPr.Add(new XElement(Wml.W + "u", new XAttribute(Wml.W + "val", cs.Underline)));
            }
            return rPr;
        }

        private WParagraph CurrentParagraph()
        {
            if (paragraph == null)
            {
                paragraph = new WParagraph();
            }
            return paragraph;
        }

        private void FlushRun()
        {
            if (runText.Length > 0)
            {
                CurrentParagraph().ChildEntities.Add(WTextRange.Create(runText.ToString(), runProperties));
                runText.Clear();
            }
            runKey = null;
        }

        private void EndParagraph(bool endsCell)
        {
            FlushRun();
            WParagraph p = CurrentParagraph();
            paragraph = null;
            XElement pPr = new XElement(Wml.W + "pPr");
            if (spaceBefore != 0 || spaceAfter != 0)
            {
                pPr.Add(new XElement(Wml.W + "spacing", new XAttribute(Wml.W + "before", spaceBefore), new XAttribute(Wml.W + "after", spaceAfter)));
            }
            if (leftIndent != 0 || rightIndent != 0 || firstIndent != 0)
            {
                XElement ind = new XElement(Wml.W + "ind", new XAttribute(Wml.W + "left", leftIndent), new XAttribute(Wml.W + "right", rightIndent));
                ind.Add(firstIndent >= 0 ? new XAttribute(Wml.W + "firstLine", firstIndent) : new XAttribute(Wml.W + "hanging", -firstIndent));
                pPr.Add(ind);
            }
            if (align != null)
            {
                pPr.Add(new XElement(Wml.W + "jc", new XAttribute(Wml.W + "val", align)));
            }
            p.Properties = pPr.HasElements ? pPr : null;
            if (endsCell || inTable)
            {
                cellItems.Add(p);
            }
            else
            {
                table = null;
                document.Body.ChildEntities.Add(p);
            }
        }

        private void EndRow()
        {
            WTableRow row = new WTableRow();
            int left = rowLeft;
            for (int i = 0; i < rowCells.Count; i++)
            {
                WTableCell cell = rowCells[i];
                int width = i < cellx.Count ? Math.Max(1, cellx[i] - left) : 2000;
                left = i < cellx.Count ? cellx[i] : left + width;
                cell.Properties = new XElement(Wml.W + "tcPr", new XElement(Wml.W + "tcW", new XAttribute(Wml.W + "w", width), new XAttribute(Wml.W + "type", "dxa")));
                row.Cells.Add(cell);
            }
            rowCells.Clear();
            if (table == null)
            {
                table = new WTable();
                XElement tblPr = new XElement(Wml.W + "tblPr", new XElement(Wml.W + "tblW", new XAttribute(Wml.W + "w", 0), new XAttribute(Wml.W + "type", "auto")));
                if (rowBorders)
                {
                    XElement borders = new XElement(Wml.W + "tblBorders");
                    foreach (string edge in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
                    {
                        borders.Add(new XElement(Wml.W + edge, new XAttribute(Wml.W + "val", "single"), new XAttribute(Wml.W + "sz", 4),
                            new XAttribute(Wml.W + "space", 0), new XAttribute(Wml.W + "color", "auto")));
                    }
                    tblPr.Add(borders);
                }
                table.Properties = tblPr;
                document.Body.ChildEntities.Add(table);
            }
            table.Rows.Add(row);
        }
    }

    internal class RtfWriter
    {
        private readonly WordDocument document;
        private readonly List<string> fonts = new List<string> { "Times New Roman" };
        private readonly List<string> colors = new List<string>();
        private Dictionary<ParagraphItem, int> markers;
        private readonly StringBuilder sb = new StringBuilder();

        public RtfWriter(WordDocument document)
        {
            this.document = document;
        }

        public string Write()
        {
            markers = DocxFormat.PairMarkers(document.AllParagraphItems());
            foreach (WTextRange run in document.AllParagraphItems().OfType<WTextRange>())
            {
                XElement rPr = run.RunProperties;
                if (rPr == null)
                {
                    continue;
                }
                string font = Attr(rPr.Element(Wml.W + "rFonts"), "ascii");
                if (font != null && !fonts.Contains(font))
                {
                    fonts.Add(font);
                }
                string color = Attr(rPr.Element(Wml.W + "color"), "val");
                if (color != null && color.Length == 6 && !colors.Contains(color))
                {
                    colors.Add(color);
                }
            }
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl");
            for (int i = 0; i < fonts.Count; i++)
            {
                sb.Append(@"{\f").Append(i).Append(@"\fnil ").Append(Escape(fonts[i])).Append(";}");
            }
            sb.Append(@"}{\colortbl;");
            foreach (string color in colors)
            {
                int rgb = int.Parse(color, NumberStyles.HexNumber);
                sb.AppendFormat(@"\red{0}\green{1}\blue{2};", (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            }
            sb.Append("}\r\n");
            WritePage();
            WriteBody(document.Body, false);
            sb.Append("}\r\n");
            return sb.ToString();
        }

        private void WritePage()
        {
            XElement sectPr = document.SectionProperties;
            if (sectPr == null)
            {
                return;
            }
            XElement size = sectPr.Element(Wml.W + "pgSz");
            if (size != null)
            {
                sb.Append(@"\paperw").Append(Attr(size, "w")).Append(@"\paperh").Append(Attr(size, "h"));
                if (Attr(size, "orient") == "landscape")
                {
                    sb.Append(@"\landscape");
                }
            }
            XElement margins = sectPr.Element(Wml.W + "pgMar");
            if (margins != null)
            {
                sb.Append(@"\margl").Append(Attr(margins, "left")).Append(@"\margr").Append(Attr(margins, "right"))
                  .Append(@"\margt").Append(Attr(margins, "top")).Append(@"\margb").Append(Attr(margins, "bottom"));
            }
            sb.Append("\r\n");
        }

        private static string Attr(XElement element, string name)
        {
            return element == null ? null : (string)element.Attribute(Wml.W + name);
        }

        private void WriteBody(WTextBody body, bool inTable)
        {
            List<Entity> items = body.ChildEntities.ToList();
            for (int i = 0; i < items.Count; i++)
            {
                bool last = i == items.Count - 1;
                if (items[i] is WParagraph)
                {
                    WriteParagraph((WParagraph)items[i], inTable, inTable && last);
                }
                else if (items[i] is WTable)
                {
                    if (inTable)
                    {
                        foreach (ParagraphItem item in WordDocument.ItemsOf(WrapTable((WTable)items[i])))
                        {
                            WriteItem(item);
                        }
                        sb.Append(last ? "\\cell\r\n" : "\\par\r\n");
                    }
                    else
                    {
                        WriteTable((WTable)items[i]);
                    }
                }
                else if (items[i] is XmlBodyItem)
                {
                    foreach (XElement p in ((XmlBodyItem)items[i]).Element.Descendants(Wml.W + "p"))
                    {
                        sb.Append(@"\pard\plain");
                        if (inTable)
                        {
                            sb.Append(@"\intbl");
                        }
                        sb.Append(' ');
                        WriteText(string.Concat(p.Descendants(Wml.W + "t").Select(t => t.Value)));
                        sb.Append("\\par\r\n");
                    }
                    if (inTable && last)
                    {
                        sb.Append("\\pard\\intbl\\cell\r\n");
                    }
                }
            }
            if (inTable && items.Count == 0)
            {
                sb.Append("\\pard\\intbl\\cell\r\n");
            }
        }

        private static WTextBody WrapTable(WTable table)
        {
            WTextBody holder = new WTextBody();
            holder.ChildEntities.Add(table.Clone());
            return holder;
        }

        private void WriteTable(WTable table)
        {
            XElement tblBorders = table.Properties == null ? null : table.Properties.Element(Wml.W + "tblBorders");
            bool borders = tblBorders != null && tblBorders.Elements().Any(e => Attr(e, "val") != "nil" && Attr(e, "val") != "none")
                || (table.Properties != null && table.Properties.Element(Wml.W + "tblStyle") != null);
            foreach (Entity rowEntity in table.Rows)
            {
                WTableRow row = (WTableRow)rowEntity;
                sb.Append(@"\trowd\trgaph108\trleft0");
                int right = 0;
                foreach (Entity cellEntity in row.Cells)
                {
                    WTableCell cell = (WTableCell)cellEntity;
                    XElement cellBorders = cell.Properties == null ? null : cell.Properties.Element(Wml.W + "tcBorders");
                    if (borders || (cellBorders != null && cellBorders.HasElements))
                    {
                        sb.Append(@"\clbrdrt\brdrs\brdrw10\clbrdrl\brdrs\brdrw10\clbrdrb\brdrs\brdrw10\clbrdrr\brdrs\brdrw10");
                    }
                    right += DocxFormat.CellWidth(cell);
                    sb.Append(@"\cellx").Append(right);
                }
                sb.Append("\r\n");
                foreach (Entity cellEntity in row.Cells)
                {
                    WriteBody((WTableCell)cellEntity, true);
                }
                sb.Append("\\row\r\n");
            }
            sb.Append(@"\pard");
        }

        private void WriteParagraph(WParagraph paragraph, bool inTable, bool endsCell)
        {
            sb.Append(@"\pard\plain");
            if (inTable)
            {
                sb.Append(@"\intbl");
            }
            XElement pPr = paragraph.Properties;
            if (pPr != null)
            {
                string jc = Attr(pPr.Element(Wml.W + "jc"), "val");
                if (jc == "center")
                {
                    sb.Append(@"\qc");
                }
                else if (jc == "right" || jc == "end")
                {
                    sb.Append(@"\qr");
                }
                else if (jc == "both" || jc == "distribute")
                {
                    sb.Append(@"\qj");
                }
                XElement spacing = pPr.Element(Wml.W + "spacing");
                AppendNumber(@"\sb", Attr(spacing, "before"));
                AppendNumber(@"\sa", Attr(spacing, "after"));
                XElement ind = pPr.Element(Wml.W + "ind");
                AppendNumber(@"\li", Attr(ind, "left") ?? Attr(ind, "start"));
                AppendNumber(@"\ri", Attr(ind, "right") ?? Attr(ind, "end"));
                AppendNumber(@"\fi", Attr(ind, "firstLine"));
                string hanging = Attr(ind, "hanging");
                if (hanging != null)
                {
                    AppendNumber(@"\fi-", hanging);
                }
            }
            sb.Append(' ');
            foreach (Entity item in paragraph.ChildEntities)
            {
                WriteItem((ParagraphItem)item);
            }
            sb.Append(endsCell ? "\\cell\r\n" : "\\par\r\n");
        }

        private void AppendNumber(string word, string value)
        {
            int n;
            if (value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                sb.Append(word).Append(n);
            }
        }

        private void WriteItem(ParagraphItem item)
        {
            if (item is WTextRange)
            {
                WriteRun(((WTextRange)item).Run);
            }
            else if (item is BookmarkStart && markers.ContainsKey(item))
            {
                sb.Append(@"{\*\bkmkstart ").Append(Escape(((BookmarkStart)item).Name)).Append('}');
            }
            else if (item is BookmarkEnd && markers.ContainsKey(item))
            {
                sb.Append(@"{\*\bkmkend ").Append(Escape(((BookmarkEnd)item).Name)).Append('}');
            }
            else if (item is WPicture && ((WPicture)item).ImageBytes != null)
            {
                WPicture picture = (WPicture)item;
                sb.Append(@"{\pict").Append(picture.IsJpeg ? @"\jpegblip" : @"\pngblip")
                  .Append(@"\picw").Append(picture.PixelWidth).Append(@"\pich").Append(picture.PixelHeight)
                  .Append(@"\picwgoal").Append((int)Math.Round(picture.Width * 20)).Append(@"\pichgoal").Append((int)Math.Round(picture.Height * 20))
                  .Append("\r\n");
                byte[] bytes = picture.ImageBytes;
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                    if (i % 64 == 63)
                    {
                        sb.Append("\r\n");
                    }
                }
                sb.Append('}');
            }
            else if (item is XmlParagraphItem)
            {
                foreach (XElement run in ((XmlParagraphItem)item).Element.Descendants(Wml.W + "r"))
                {
                    WriteRun(run);
                }
            }
        }

        private void WriteRun(XElement run)
        {
            sb.Append('{');
            XElement rPr = run.Element(Wml.W + "rPr");
            if (rPr != null)
            {
                string font = Attr(rPr.Element(Wml.W + "rFonts"), "ascii");
                if (font != null)
                {
                    sb.Append(@"\f").Append(fonts.IndexOf(font));
                }
                if (IsOn(rPr.Element(Wml.W + "b")))
                {
                    sb.Append(@"\b");
                }
                if (IsOn(rPr.Element(Wml.W + "i")))
                {
                    sb.Append(@"\i");
                }
                if (IsOn(rPr.Element(Wml.W + "strike")))
                {
                    sb.Append(@"\strike");
                }
                string underline = Attr(rPr.Element(Wml.W + "u"), "val");
                if (underline == "double")
                {
                    sb.Append(@"\uldb");
                }
                else if (underline != null && underline != "none")
                {
                    sb.Append(@"\ul");
                }
                AppendNumber(@"\fs", Attr(rPr.Element(Wml.W + "sz"), "val"));
                string color = Attr(rPr.Element(Wml.W + "color"), "val");
                if (color != null && colors.Contains(color))
                {
                    sb.Append(@"\cf").Append(colors.IndexOf(color) + 1);
                }
            }
            sb.Append(' ');
            foreach (XElement child in run.Elements())
            {
                if (child.Name == Wml.W + "t")
                {
                    WriteText(child.Value);
                }
                else if (child.Name == Wml.W + "tab")
                {
                    sb.Append(@"\tab ");
                }
                else if (child.Name == Wml.W + "br" || child.Name == Wml.W + "cr")
                {
                    sb.Append(Attr(child, "type") == "page" ? @"\page " : @"\line ");
                }
            }
            sb.Append('}');
        }

        private static bool IsOn(XElement toggle)
        {
            if (toggle == null)
            {
                return false;
            }
            string val = Attr(toggle, "val");
            return val == null || (val != "0" && val != "false" && val != "off");
        }

        private void WriteText(string text)
        {
            sb.Append(Escape(text));
        }

        private static string Escape(string text)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                {
                    escaped.Append('\\').Append(c);
                }
                else if (c == '\t')
                {
                    escaped.Append(@"\tab ");
                }
                else if (c == '\n')
                {
                    escaped.Append(@"\line ");
                }
                else if (c > 127 || c < 32)
                {
                    escaped.Append(@"\u").Append((int)(short)c).Append('?');
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
    }
}
