// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO): engine, application
// and workbook, handing the work on to NPOI (HSSFWorkbook for .xls, XSSFWorkbook for .xlsx/.xlsm).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
using Syncfusion.XlsIO.Implementation;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// Entry point: gives the application that creates and opens workbooks.
    /// </summary>
    public class ExcelEngine : IDisposable
    {
        private ApplicationImpl excel = new ApplicationImpl();

        /// <summary>The application.</summary>
        public IApplication Excel
        {
            get { return excel; }
        }

        /// <summary>Closes the workbooks the application still holds open.</summary>
        public void Dispose()
        {
            foreach (WorkbookImpl workbook in excel.OpenWorkbooks.ToArray())
            {
                workbook.Close();
            }
        }
    }
}

namespace Syncfusion.XlsIO.Implementation
{
    internal class ApplicationImpl : IApplication, IWorkbooks
    {
        internal readonly List<WorkbookImpl> OpenWorkbooks = new List<WorkbookImpl>();

        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2016;

        public IWorkbooks Workbooks
        {
            get { return this; }
        }

        public IWorkbook Create()
        {
            NPOI.SS.UserModel.IWorkbook book = DefaultVersion == ExcelVersion.Excel97to2003
                ? (NPOI.SS.UserModel.IWorkbook)new HSSFWorkbook()
                : new XSSFWorkbook();
            book.CreateSheet("Sheet1");
            return Track(new WorkbookImpl(this, book));
        }

        public IWorkbook Open(Stream stream, ExcelOpenType openType)
        {
            return Track(new WorkbookImpl(this, WorkbookFactory.Create(stream)));
        }

        public IWorkbook Open(Stream stream, ExcelOpenType openType, ExcelParseOptions options)
        {
            return Open(stream, openType);
        }

        private WorkbookImpl Track(WorkbookImpl workbook)
        {
            OpenWorkbooks.Add(workbook);
            return workbook;
        }
    }

    /// <summary>
    /// A workbook over an NPOI workbook. Cell styles are described by StyleSpec and turned into one NPOI
    /// style per distinct description.
    /// </summary>
    public class WorkbookImpl : IWorkbook, IWorksheets, IStyles, INames
    {
        private readonly ApplicationImpl application;
        private readonly Dictionary<string, ICellStyle> styleCache = new Dictionary<string, ICellStyle>();
        private readonly Dictionary<short, StyleSpec> specByIndex = new Dictionary<short, StyleSpec>();
        private readonly Dictionary<string, NPOI.SS.UserModel.IFont> fontCache = new Dictionary<string, NPOI.SS.UserModel.IFont>();
        private readonly Dictionary<string, StyleImpl> namedStyles = new Dictionary<string, StyleImpl>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, short> paletteIndex = new Dictionary<int, short>();
        private readonly List<WorksheetImpl> sheets = new List<WorksheetImpl>();
        private short nextPaletteSlot = 63;

        internal NPOI.SS.UserModel.IWorkbook Book { get; private set; }

        internal bool IsXls
        {
            get { return Book is HSSFWorkbook; }
        }

        internal WorkbookImpl(ApplicationImpl application, NPOI.SS.UserModel.IWorkbook book)
        {
            this.application = application;
            Book = book;
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                sheets.Add(new WorksheetImpl(this, book.GetSheetAt(i)));
            }
            StyleSpec normal = SpecOf(book.GetCellStyleAt(0));
            namedStyles["Normal"] = new StyleImpl(this, "Normal", normal);
        }

        /// <summary>Password the saved file is encrypted with.</summary>
        public string PasswordToOpen { get; set; }

        /// <summary>Kept for the callers; NPOI leaves unknown names in formulas to Excel.</summary>
        public bool ThrowOnUnknownNames { get; set; }

        /// <summary>The worksheets.</summary>
        public IWorksheets Worksheets
        {
            get { return this; }
        }

        /// <summary>Named styles.</summary>
        public IStyles Styles
        {
            get { return this; }
        }

        /// <summary>Defined names.</summary>
        public INames Names
        {
            get { return this; }
        }

        /// <summary>Index of the sheet shown first.</summary>
        public int ActiveSheetIndex
        {
            get { return Book.ActiveSheetIndex; }
            set
            {
                Book.SetActiveSheet(value);
                Book.FirstVisibleTab = 0;
            }
        }

        /// <summary>A font for rich text, starting as the Normal style's font.</summary>
        public IFont CreateFont()
        {
            FontSpec spec = namedStyles["Normal"].Spec.Font.Clone();
            return new FontImpl(() => spec, change => change(spec));
        }

        /// <summary>Writes the workbook, encrypted when PasswordToOpen is set.</summary>
        public void SaveAs(Stream stream)
        {
            if (string.IsNullOrEmpty(PasswordToOpen))
            {
                Book.Write(stream, true);
            }
            else
            {
                MemoryStream plain = new MemoryStream();
                Book.Write(plain, true);
                if (IsXls)
                {
                    WorkbookEncryption.WriteEncryptedXls(plain.ToArray(), PasswordToOpen, stream);
                }
                else
                {
                    WorkbookEncryption.WriteEncryptedPackage(plain.ToArray(), PasswordToOpen, stream);
                }
            }
            stream.Flush();
        }

        /// <summary>Closes the workbook.</summary>
        public void Close()
        {
            application.OpenWorkbooks.Remove(this);
            Book.Close();
        }

        /// <summary>Closes the workbook; saving is done by SaveAs.</summary>
        public void Close(bool saveChanges)
        {
            Close();
        }

        IWorksheet IWorksheets.this[int index]
        {
            get { return sheets[index]; }
        }

        int IWorksheets.Count
        {
            get { return sheets.Count; }
        }

        IWorksheet IWorksheets.Create()
        {
            WorksheetImpl sheet = new WorksheetImpl(this, Book.CreateSheet("Sheet" + (sheets.Count + 1)));
            sheets.Add(sheet);
            return sheet;
        }

        void IWorksheets.Remove(int index)
        {
            RemoveSheet(sheets[index]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return sheets.ToArray().GetEnumerator();
        }

        internal void RemoveSheet(WorksheetImpl sheet)
        {
            Book.RemoveSheetAt(Book.GetSheetIndex(sheet.Sheet));
            sheets.Remove(sheet);
        }

        IStyle IStyles.this[string name]
        {
            get
            {
                StyleImpl style;
                return namedStyles.TryGetValue(name, out style) ? style : null;
            }
        }

        IStyle IStyles.Add(string name, IStyle style)
        {
            StyleImpl named = style as StyleImpl ?? new StyleImpl(this, name, ((SpecStyle)style).Read());
            namedStyles[name] = named;
            return named;
        }

        internal StyleImpl GetNamedStyle(string name)
        {
            return namedStyles[name];
        }

        IName INames.this[string name]
        {
            get
            {
                NPOI.SS.UserModel.IName name1 = Book.GetName(name);
                return name1 == null ? null : new NameImpl(this, name1);
            }
        }

        internal WorksheetImpl SheetByName(string name)
        {
            return sheets.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The NPOI style for a description, made once per distinct description.</summary>
        internal ICellStyle GetStyle(StyleSpec spec)
        {
            string key = spec.Key();
            ICellStyle style;
            if (styleCache.TryGetValue(key, out style))
            {
                return style;
            }
            style = Book.CreateCellStyle();
            style.SetFont(GetFont(spec.Font));
            style.DataFormat = Book.CreateDataFormat().GetFormat(spec.NumberFormat);
            style.WrapText = spec.Wrap;
            style.Alignment = ToNpoi(spec.HAlign);
            style.VerticalAlignment = spec.VAlign == ExcelVAlign.VAlignTop ? VerticalAlignment.Top
                                    : spec.VAlign == ExcelVAlign.VAlignCenter ? VerticalAlignment.Center
                                    : VerticalAlignment.Bottom;
            if (spec.Pattern == ExcelPattern.Solid && spec.FillArgb.HasValue)
            {
                style.FillPattern = FillPattern.SolidForeground;
                if (IsXls)
                {
                    style.FillForegroundColor = PaletteIndex(spec.FillArgb.Value);
                }
                else
                {
                    ((XSSFCellStyle)style).SetFillForegroundColor(ToXssf(spec.FillArgb.Value));
                }
            }
            for (int i = 0; i < 4; i++)
            {
                SetBorder(style, (ExcelBordersIndex)i, spec.BorderStyles[i], spec.BorderArgbs[i]);
            }
            styleCache[key] = style;
            specByIndex[style.Index] = spec.Clone();
            return style;
        }

        private void SetBorder(ICellStyle style, ExcelBordersIndex edge, ExcelLineStyle lineStyle, int? argb)
        {
            BorderStyle border = lineStyle == ExcelLineStyle.Thick ? BorderStyle.Thick
                               : lineStyle == ExcelLineStyle.Medium ? BorderStyle.Medium
                               : lineStyle == ExcelLineStyle.Thin ? BorderStyle.Thin
                               : BorderStyle.None;
            short colorIndex = IsXls && argb.HasValue ? PaletteIndex(argb.Value) : IndexedColors.Black.Index;
            switch (edge)
            {
                case ExcelBordersIndex.EdgeLeft:
                    style.BorderLeft = border;
                    style.LeftBorderColor = colorIndex;
                    break;
                case ExcelBordersIndex.EdgeTop:
                    style.BorderTop = border;
                    style.TopBorderColor = colorIndex;
                    break;
                case ExcelBordersIndex.EdgeBottom:
                    style.BorderBottom = border;
                    style.BottomBorderColor = colorIndex;
                    break;
                case ExcelBordersIndex.EdgeRight:
                    style.BorderRight = border;
                    style.RightBorderColor = colorIndex;
                    break;
            }
            if (!IsXls && argb.HasValue && border != BorderStyle.None)
            {
                BorderSide side = edge == ExcelBordersIndex.EdgeLeft ? BorderSide.LEFT
                                : edge == ExcelBordersIndex.EdgeTop ? BorderSide.TOP
                                : edge == ExcelBordersIndex.EdgeBottom ? BorderSide.BOTTOM
                                : BorderSide.RIGHT;
                ((XSSFCellStyle)style).SetBorderColor(side, ToXssf(argb.Value));
            }
        }

        /// <summary>The NPOI font for a description, made once per distinct description.</summary>
        internal NPOI.SS.UserModel.IFont GetFont(FontSpec spec)
        {
            string key = spec.Key();
            NPOI.SS.UserModel.IFont font;
            if (fontCache.TryGetValue(key, out font))
            {
                return font;
            }
            font = Book.CreateFont();
            font.FontName = spec.Name;
            font.FontHeightInPoints = spec.Size;
            font.IsBold = spec.Bold;
            font.IsItalic = spec.Italic;
            font.Underline = spec.Underline == ExcelUnderline.Single ? FontUnderlineType.Single
                           : spec.Underline == ExcelUnderline.Double ? FontUnderlineType.Double
                           : FontUnderlineType.None;
            if (spec.Argb.HasValue)
            {
                if (IsXls)
                {
                    font.Color = PaletteIndex(spec.Argb.Value);
                }
                else
                {
                    ((XSSFFont)font).SetColor(ToXssf(spec.Argb.Value));
                }
            }
            fontCache[key] = font;
            return font;
        }

        /// <summary>The description of an NPOI style: the one it was made from, else read from its settings.</summary>
        internal StyleSpec SpecOf(ICellStyle style)
        {
            StyleSpec spec;
            if (specByIndex.TryGetValue(style.Index, out spec))
            {
                return spec.Clone();
            }
            spec = new StyleSpec();
            NPOI.SS.UserModel.IFont font = style.GetFont(Book);
            spec.Font.Name = font.FontName;
            spec.Font.Size = font.FontHeightInPoints;
            spec.Font.Bold = font.IsBold;
            spec.Font.Italic = font.IsItalic;
            spec.Font.Underline = font.Underline == FontUnderlineType.Double ? ExcelUnderline.Double
                                : font.Underline == FontUnderlineType.None ? ExcelUnderline.None
                                : ExcelUnderline.Single;
            spec.NumberFormat = style.GetDataFormatString() ?? "General";
            spec.Wrap = style.WrapText;
            spec.HAlign = style.Alignment == HorizontalAlignment.Left ? ExcelHAlign.HAlignLeft
                        : style.Alignment == HorizontalAlignment.Center ? ExcelHAlign.HAlignCenter
                        : style.Alignment == HorizontalAlignment.Right ? ExcelHAlign.HAlignRight
                        : style.Alignment == HorizontalAlignment.Justify ? ExcelHAlign.HAlignJustify
                        : ExcelHAlign.HAlignGeneral;
            spec.VAlign = style.VerticalAlignment == VerticalAlignment.Top ? ExcelVAlign.VAlignTop
                        : style.VerticalAlignment == VerticalAlignment.Center ? ExcelVAlign.VAlignCenter
                        : ExcelVAlign.VAlignBottom;
            return spec;
        }

        private static HorizontalAlignment ToNpoi(ExcelHAlign align)
        {
            switch (align)
            {
                case ExcelHAlign.HAlignLeft: return HorizontalAlignment.Left;
                case ExcelHAlign.HAlignCenter: return HorizontalAlignment.Center;
                case ExcelHAlign.HAlignRight: return HorizontalAlignment.Right;
                case ExcelHAlign.HAlignJustify: return HorizontalAlignment.Justify;
                default: return HorizontalAlignment.General;
            }
        }

        private static XSSFColor ToXssf(int argb)
        {
            XSSFColor color = new XSSFColor();
            color.SetRgb(new byte[] { (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb });
            return color;
        }

        /// <summary>
        /// The .xls palette index of a colour: an exact palette match, else a palette slot (from 63 down)
        /// redefined to it, else the nearest palette colour once the slots run out.
        /// </summary>
        private short PaletteIndex(int argb)
        {
            short index;
            if (paletteIndex.TryGetValue(argb, out index))
            {
                return index;
            }
            HSSFPalette palette = ((HSSFWorkbook)Book).GetCustomPalette();
            byte r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
            HSSFColor found = palette.FindColor(r, g, b);
            if (found != null)
            {
                index = found.Indexed;
            }
            else if (nextPaletteSlot >= 16)
            {
                index = nextPaletteSlot--;
                palette.SetColorAtIndex(index, r, g, b);
            }
            else
            {
                index = palette.FindSimilarColor(r, g, b).Indexed;
            }
            paletteIndex[argb] = index;
            return index;
        }
    }

    /// <summary>A defined name.</summary>
    internal class NameImpl : IName
    {
        private readonly WorkbookImpl workbook;
        private readonly NPOI.SS.UserModel.IName name;

        public NameImpl(WorkbookImpl workbook, NPOI.SS.UserModel.IName name)
        {
            this.workbook = workbook;
            this.name = name;
        }

        public IRange RefersToRange
        {
            get
            {
                AreaReference area = new AreaReference(name.RefersToFormula, workbook.IsXls ? NPOI.SS.SpreadsheetVersion.EXCEL97 : NPOI.SS.SpreadsheetVersion.EXCEL2007);
                CellReference first = area.FirstCell, last = area.LastCell;
                WorksheetImpl sheet = workbook.SheetByName(first.SheetName ?? name.SheetName);
                return new RangeImpl(sheet, first.Row + 1, first.Col + 1, last.Row + 1, last.Col + 1);
            }
            set
            {
                RangeImpl range = (RangeImpl)value;
                CellReference first = new CellReference(range.Sheet.Name, range.Row - 1, range.Column - 1, true, true);
                CellReference last = new CellReference(range.Sheet.Name, range.LastRow - 1, range.LastColumn - 1, true, true);
                name.RefersToFormula = first.FormatAsString() + ":" + last.FormatAsString().Substring(last.FormatAsString().IndexOf('!') + 1);
            }
        }
    }
}
