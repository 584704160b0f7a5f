// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO): cell ranges, their
// styles, fonts, borders and rich text, handing the work on to NPOI cells and styles.
using System;
using System.Collections.Generic;
using System.Globalization;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Syncfusion.XlsIO.Interfaces;

namespace Syncfusion.XlsIO.Implementation
{
    /// <summary>
    /// A block of cells (1-based, inclusive). NPOI cells are made only when something is written.
    /// </summary>
    internal class RangeImpl : IRange
    {
        internal WorksheetImpl Sheet { get; private set; }
        internal int LastRow { get; private set; }

        public RangeImpl(WorksheetImpl sheet, int row, int column, int lastRow, int lastColumn)
        {
            Sheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }
        public int LastColumn { get; private set; }

        public IRange[] Cells
        {
            get
            {
                List<IRange> cells = new List<IRange>();
                for (int r = Row; r <= LastRow; r++)
                {
                    for (int c = Column; c <= LastColumn; c++)
                    {
                        cells.Add(new RangeImpl(Sheet, r, c, r, c));
                    }
                }
                return cells.ToArray();
            }
        }

        public IRange[] Rows
        {
            get
            {
                List<IRange> rows = new List<IRange>();
                for (int r = Row; r <= LastRow; r++)
                {
                    rows.Add(new RangeImpl(Sheet, r, Column, r, LastColumn));
                }
                return rows.ToArray();
            }
        }

        public IRange[] Columns
        {
            get
            {
                List<IRange> columns = new List<IRange>();
                for (int c = Column; c <= LastColumn; c++)
                {
                    columns.Add(new RangeImpl(Sheet, Row, c, LastRow, c));
                }
                return columns.ToArray();
            }
        }

        private ICell FirstCell
        {
            get { return Sheet.GetCell(Row, Column); }
        }

        private IEnumerable<ICell> CreateCells()
        {
            for (int r = Row; r <= LastRow; r++)
            {
                for (int c = Column; c <= LastColumn; c++)
                {
                    yield return Sheet.GetOrCreateCell(r, c);
                }
            }
        }

        public string Value
        {
            get
            {
                object value = Value2;
                if (value == null)
                {
                    return "";
                }
                if (value is double)
                {
                    return ((double)value).ToString(CultureInfo.CurrentCulture);
                }
                if (value is bool)
                {
                    return (bool)value ? "TRUE" : "FALSE";
                }
                return value.ToString();
            }
            set
            {
                double number;
                foreach (ICell cell in CreateCells())
                {
                    if (!string.IsNullOrEmpty(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                    {
                        cell.SetCellValue(number);
                    }
                    else
                    {
                        cell.SetCellValue(value);
                    }
                }
            }
        }

        public object Value2
        {
            get
            {
                ICell cell = FirstCell;
                if (cell == null)
                {
                    return null;
                }
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric:
                        if (DateUtil.IsCellDateFormatted(cell))
                        {
                            return DateUtil.GetJavaDate(cell.NumericCellValue);
                        }
                        return cell.NumericCellValue;
                    case CellType.String:
                        return cell.StringCellValue;
                    case CellType.Boolean:
                        return cell.BooleanCellValue;
                    default:
                        return null;
                }
            }
        }

        public string Text
        {
            get
            {
                ICell cell = FirstCell;
                if (cell == null)
                {
                    return "";
                }
                return cell.CellType == CellType.String ? cell.StringCellValue : DisplayText;
            }
            set
            {
                foreach (ICell cell in CreateCells())
                {
                    cell.SetCellValue(value);
                }
            }
        }

        public string DisplayText
        {
            get
            {
                ICell cell = FirstCell;
                return cell == null ? "" : new DataFormatter(CultureInfo.CurrentCulture).FormatCellValue(cell);
            }
        }

        public DateTime DateTime
        {
            set
            {
                foreach (ICell cell in CreateCells())
                {
                    cell.SetCellValue(value);
                }
            }
        }

        public string NumberFormat
        {
            get { return CellStyle.NumberFormat; }
            set { CellStyle.NumberFormat = value; }
        }

        public string Formula
        {
            get
            {
                ICell cell = FirstCell;
                return cell != null && cell.CellType == CellType.Formula ? "=" + cell.CellFormula : null;
            }
            set
            {
                string formula = value.StartsWith("=") ? value.Substring(1) : value;
                foreach (ICell cell in CreateCells())
                {
                    cell.SetCellFormula(formula);
                }
            }
        }

        public double RowHeight
        {
            get { return Sheet.GetRowHeightInPixels(Row) * 0.75; }
            set
            {
                for (int r = Row; r <= LastRow; r++)
                {
                    Sheet.GetOrCreateRow(r).HeightInPoints = (float)value;
                }
            }
        }

        public string CellStyleName
        {
            set
            {
                ICellStyle style = Sheet.Workbook.GetStyle(Sheet.Workbook.GetNamedStyle(value).Spec);
                foreach (ICell cell in CreateCells())
                {
                    cell.CellStyle = style;
                }
            }
        }

        public IRichTextString RichText
        {
            get { return new RichTextImpl(this); }
        }

        public IStyle CellStyle
        {
            get { return new CellStyleImpl(this); }
        }

        public void Merge()
        {
            if (LastRow > Row || LastColumn > Column)
            {
                Sheet.Sheet.AddMergedRegion(new CellRangeAddress(Row - 1, LastRow - 1, Column - 1, LastColumn - 1));
            }
        }

        public void FreezePanes()
        {
            if (Row > 1 || Column > 1)
            {
                Sheet.Sheet.CreateFreezePane(Column - 1, Row - 1);
            }
        }

        /// <summary>The style description of the first cell (the Normal style's when it has no cell).</summary>
        internal StyleSpec ReadSpec()
        {
            ICell cell = FirstCell;
            return cell == null ? Sheet.Workbook.GetNamedStyle("Normal").Spec.Clone() : Sheet.Workbook.SpecOf(cell.CellStyle);
        }

        /// <summary>Changes each cell's own style by the given changes.</summary>
        internal void ChangeSpec(IList<Action<StyleSpec>> changes)
        {
            foreach (ICell cell in CreateCells())
            {
                StyleSpec spec = Sheet.Workbook.SpecOf(cell.CellStyle);
                foreach (Action<StyleSpec> change in changes)
                {
                    change(spec);
                }
                cell.CellStyle = Sheet.Workbook.GetStyle(spec);
            }
        }
    }

    /// <summary>
    /// A style read from and written to a StyleSpec.
    /// </summary>
    public abstract class SpecStyle : IStyle
    {
        internal abstract StyleSpec Read();

        internal abstract void Change(Action<StyleSpec> change);

        /// <summary>The font.</summary>
        public IFont Font
        {
            get { return new FontImpl(() => Read().Font, change => Change(s => change(s.Font))); }
        }

        /// <summary>Fill colour; setting it gives a solid fill.</summary>
        public Syncfusion.Drawing.Color Color
        {
            get { return Syncfusion.Drawing.Color.FromArgb(Read().FillArgb ?? -1); }
            set
            {
                Change(s =>
                {
                    s.FillArgb = value.ToArgb();
                    s.Pattern = ExcelPattern.Solid;
                });
            }
        }

        /// <summary>Fill pattern.</summary>
        public ExcelPattern FillPattern
        {
            get { return Read().Pattern; }
            set { Change(s => s.Pattern = value); }
        }

        /// <summary>Whether text wraps.</summary>
        public bool WrapText
        {
            get { return Read().Wrap; }
            set { Change(s => s.Wrap = value); }
        }

        /// <summary>Horizontal alignment.</summary>
        public ExcelHAlign HorizontalAlignment
        {
            get { return Read().HAlign; }
            set { Change(s => s.HAlign = value); }
        }

        /// <summary>Vertical alignment.</summary>
        public ExcelVAlign VerticalAlignment
        {
            get { return Read().VAlign; }
            set { Change(s => s.VAlign = value); }
        }

        /// <summary>Number format.</summary>
        public string NumberFormat
        {
            get { return Read().NumberFormat; }
            set { Change(s => s.NumberFormat = value); }
        }

        /// <summary>Border edges.</summary>
        public IBorders Borders
        {
            get { return new BordersImpl(this); }
        }
    }

    /// <summary>
    /// The style of a range. Between BeginUpdate and EndUpdate changes are collected and then applied at once.
    /// </summary>
    internal class CellStyleImpl : SpecStyle, IOptimizedUpdate
    {
        private readonly RangeImpl range;
        private List<Action<StyleSpec>> pending;

        public CellStyleImpl(RangeImpl range)
        {
            this.range = range;
        }

        internal override StyleSpec Read()
        {
            StyleSpec spec = range.ReadSpec();
            if (pending != null)
            {
                pending.ForEach(change => change(spec));
            }
            return spec;
        }

        internal override void Change(Action<StyleSpec> change)
        {
            if (pending != null)
            {
                pending.Add(change);
            }
            else
            {
                range.ChangeSpec(new[] { change });
            }
        }

        public void BeginUpdate()
        {
            pending = new List<Action<StyleSpec>>();
        }

        public void EndUpdate()
        {
            List<Action<StyleSpec>> changes = pending;
            pending = null;
            if (changes != null && changes.Count > 0)
            {
                range.ChangeSpec(changes);
            }
        }
    }

    /// <summary>
    /// A named style. Its settings take effect on the cells it is applied to (CellStyleName) from then on.
    /// </summary>
    public class StyleImpl : SpecStyle, IOptimizedUpdate
    {
        private int updateDepth;

        internal StyleSpec Spec { get; private set; }

        /// <summary>The style's name.</summary>
        public string Name { get; private set; }

        /// <summary>A new style named name, starting as a copy of baseStyle.</summary>
        public StyleImpl(WorkbookImpl workbook, string name, StyleImpl baseStyle)
            : this(workbook, name, baseStyle == null ? new StyleSpec() : baseStyle.Spec.Clone())
        {
        }

        internal StyleImpl(WorkbookImpl workbook, string name, StyleSpec spec)
        {
            Name = name;
            Spec = spec;
        }

        internal override StyleSpec Read()
        {
            return Spec;
        }

        internal override void Change(Action<StyleSpec> change)
        {
            change(Spec);
        }

        /// <summary>Opens a group of changes (the style is applied to cells only by name, so no work is deferred).</summary>
        public void BeginUpdate()
        {
            updateDepth++;
        }

        /// <summary>Closes a group of changes.</summary>
        public void EndUpdate()
        {
            updateDepth = Math.Max(0, updateDepth - 1);
        }
    }

    /// <summary>A font read from and written to a FontSpec.</summary>
    internal class FontImpl : IFont
    {
        private readonly Func<FontSpec> read;
        private readonly Action<Action<FontSpec>> change;

        public FontImpl(Func<FontSpec> read, Action<Action<FontSpec>> change)
        {
            this.read = read;
            this.change = change;
        }

        internal FontSpec Spec
        {
            get { return read(); }
        }

        public Syncfusion.Drawing.Color RGBColor
        {
            get { return Syncfusion.Drawing.Color.FromArgb(read().Argb ?? unchecked((int)0xFF000000)); }
            set { change(f => f.Argb = value.ToArgb()); }
        }

        public string FontName
        {
            get { return read().Name; }
            set { change(f => f.Name = value); }
        }

        public double Size
        {
            get { return read().Size; }
            set { change(f => f.Size = value); }
        }

        public bool Bold
        {
            get { return read().Bold; }
            set { change(f => f.Bold = value); }
        }

        public bool Italic
        {
            get { return read().Italic; }
            set { change(f => f.Italic = value); }
        }

        public ExcelUnderline Underline
        {
            get { return read().Underline; }
            set { change(f => f.Underline = value); }
        }
    }

    /// <summary>The border edges of a style.</summary>
    internal class BordersImpl : IBorders
    {
        private readonly SpecStyle style;

        public BordersImpl(SpecStyle style)
        {
            this.style = style;
        }

        public IBorder this[ExcelBordersIndex index]
        {
            get { return new BorderImpl(style, (int)index); }
        }
    }

    /// <summary>One border edge of a style.</summary>
    internal class BorderImpl : IBorder
    {
        private readonly SpecStyle style;
        private readonly int edge;

        public BorderImpl(SpecStyle style, int edge)
        {
            this.style = style;
            this.edge = edge;
        }

        public ExcelLineStyle LineStyle
        {
            get { return style.Read().BorderStyles[edge]; }
            set { style.Change(s => s.BorderStyles[edge] = value); }
        }

        public Syncfusion.Drawing.Color ColorRGB
        {
            get { return Syncfusion.Drawing.Color.FromArgb(style.Read().BorderArgbs[edge] ?? unchecked((int)0xFF000000)); }
            set { style.Change(s => s.BorderArgbs[edge] = value.ToArgb()); }
        }
    }

    /// <summary>Rich text of a cell: fonts applied to character runs of its text.</summary>
    internal class RichTextImpl : IRichTextString
    {
        private readonly RangeImpl range;

        public RichTextImpl(RangeImpl range)
        {
            this.range = range;
        }

        public void SetFont(int start, int end, IFont font)
        {
            ICell cell = range.Sheet.GetOrCreateCell(range.Row, range.Column);
            NPOI.SS.UserModel.IRichTextString text = cell.CellType == CellType.String
                ? cell.RichStringCellValue
                : range.Sheet.Workbook.Book.GetCreationHelper().CreateRichTextString(range.Text);
            int length = text.String.Length;
            int last = Math.Min(end, length - 1);
            if (start < 0 || start > last)
            {
                return;
            }
            text.ApplyFont(start, last + 1, range.Sheet.Workbook.GetFont(((FontImpl)font).Spec));
            cell.SetCellValue(text);
        }
    }
}
