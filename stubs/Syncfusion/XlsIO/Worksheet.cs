// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO): worksheet, page
// setup, pictures and hyperlinks, handing the work on to an NPOI sheet.
using System;
using System.Collections.Generic;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// Gives cells and blocks of cells of a sheet by 1-based row and column.
    /// </summary>
    public class RangeIndexer
    {
        private readonly Implementation.WorksheetImpl sheet;

        internal RangeIndexer(Implementation.WorksheetImpl sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>One cell.</summary>
        public IRange this[int row, int column]
        {
            get { return new Implementation.RangeImpl(sheet, row, column, row, column); }
        }

        /// <summary>The block from (row, column) to (lastRow, lastColumn).</summary>
        public IRange this[int row, int column, int lastRow, int lastColumn]
        {
            get { return new Implementation.RangeImpl(sheet, row, column, lastRow, lastColumn); }
        }
    }
}

namespace Syncfusion.XlsIO.Implementation
{
    /// <summary>A worksheet over an NPOI sheet.</summary>
    internal class WorksheetImpl : IWorksheet, IPageSetup, IPictures, IHyperLinks
    {
        private const double PointsPerPixel = 0.75;
        private readonly Dictionary<int, int> columnPixels = new Dictionary<int, int>();
        private IDrawing drawing;

        internal WorkbookImpl Workbook { get; private set; }
        internal ISheet Sheet { get; private set; }

        public WorksheetImpl(WorkbookImpl workbook, ISheet sheet)
        {
            Workbook = workbook;
            Sheet = sheet;
        }

        public string Name
        {
            get { return Sheet.SheetName; }
            set { Workbook.Book.SetSheetName(Workbook.Book.GetSheetIndex(Sheet), value); }
        }

        public IRange UsedRange
        {
            get
            {
                int firstRow = -1, lastRow = -1, firstCol = int.MaxValue, lastCol = -1;
                for (int r = Sheet.FirstRowNum; r <= Sheet.LastRowNum; r++)
                {
                    IRow row = Sheet.GetRow(r);
                    if (row == null || row.LastCellNum <= 0)
                    {
                        continue;
                    }
                    if (firstRow < 0)
                    {
                        firstRow = r;
                    }
                    lastRow = r;
                    firstCol = Math.Min(firstCol, row.FirstCellNum);
                    lastCol = Math.Max(lastCol, row.LastCellNum - 1);
                }
                if (firstRow < 0)
                {
                    return new RangeImpl(this, 1, 1, 0, 0);
                }
                return new RangeImpl(this, firstRow + 1, firstCol + 1, lastRow + 1, lastCol + 1);
            }
        }

        public IRange[] Rows
        {
            get { return UsedRange.Rows; }
        }

        public RangeIndexer Range
        {
            get { return new RangeIndexer(this); }
        }

        public IPageSetup PageSetup
        {
            get { return this; }
        }

        public bool IsGridLinesVisible
        {
            get { return Sheet.DisplayGridlines; }
            set { Sheet.DisplayGridlines = value; }
        }

        public IPictures Pictures
        {
            get { return this; }
        }

        public IHyperLinks HyperLinks
        {
            get { return this; }
        }

        public ExcelPageOrientation Orientation
        {
            get { return Sheet.PrintSetup.Landscape ? ExcelPageOrientation.Landscape : ExcelPageOrientation.Portrait; }
            set { Sheet.PrintSetup.Landscape = value == ExcelPageOrientation.Landscape; }
        }

        public ExcelPaperSize PaperSize
        {
            get { return (ExcelPaperSize)Sheet.PrintSetup.PaperSize; }
            set { Sheet.PrintSetup.PaperSize = (short)value; }
        }

        public int FitToPagesWide
        {
            get { return Sheet.PrintSetup.FitWidth; }
            set
            {
                Sheet.FitToPage = true;
                Sheet.PrintSetup.FitWidth = (short)value;
            }
        }

        public int FitToPagesTall
        {
            get { return Sheet.PrintSetup.FitHeight; }
            set
            {
                Sheet.FitToPage = true;
                Sheet.PrintSetup.FitHeight = (short)value;
            }
        }

        public void SetColumnWidthInPixels(int column, int pixels)
        {
            columnPixels[column] = pixels;
            // Excel shows a width of n characters as 7n + 5 pixels with its default font.
            double chars = Math.Max(0, (pixels - 5) / 7.0);
            Sheet.SetColumnWidth(column - 1, Math.Min(255 * 256, (int)Math.Round((chars + 5 / 7.0) * 256)));
        }

        public int GetColumnWidthInPixels(int column)
        {
            int pixels;
            if (columnPixels.TryGetValue(column, out pixels))
            {
                return pixels;
            }
            return (int)Math.Round(Sheet.GetColumnWidth(column - 1) / 256.0 * 7);
        }

        public void SetRowHeightInPixels(int row, int pixels)
        {
            GetOrCreateRow(row).HeightInPoints = (float)(pixels * PointsPerPixel);
        }

        public int GetRowHeightInPixels(int row)
        {
            IRow r = Sheet.GetRow(row - 1);
            float points = r == null ? Sheet.DefaultRowHeightInPoints : r.HeightInPoints;
            return (int)Math.Round(points / PointsPerPixel);
        }

        /// <summary>
        /// Sets the row's height from its text: per cell, the lines its text takes (line breaks, and wrapping
        /// in the column width when the cell wraps) times the line height of its font.
        /// </summary>
        public void AutofitRow(int row)
        {
            IRow r = Sheet.GetRow(row - 1);
            if (r == null)
            {
                return;
            }
            double height = 0;
            foreach (ICell cell in r.Cells)
            {
                if (IsInMergedRegion(cell))
                {
                    continue;
                }
                string text = cell.CellType == CellType.String ? cell.StringCellValue : new DataFormatter().FormatCellValue(cell);
                NPOI.SS.UserModel.IFont font = cell.CellStyle.GetFont(Workbook.Book);
                double size = font.FontHeightInPoints;
                double charPixels = size * 0.6 / PointsPerPixel;
                int widthPixels = GetColumnWidthInPixels(cell.ColumnIndex + 1);
                int lines = 0;
                foreach (string part in text.Split('\n'))
                {
                    lines += cell.CellStyle.WrapText && widthPixels > 0
                        ? Math.Max(1, (int)Math.Ceiling(part.Length * charPixels / widthPixels))
                        : 1;
                }
                height = Math.Max(height, lines * size * 1.3);
            }
            r.HeightInPoints = (float)Math.Max(height, Sheet.DefaultRowHeightInPoints);
        }

        private bool IsInMergedRegion(ICell cell)
        {
            for (int i = 0; i < Sheet.NumMergedRegions; i++)
            {
                CellRangeAddress region = Sheet.GetMergedRegion(i);
                if (region.NumberOfCells > 1 && region.IsInRange(cell.RowIndex, cell.ColumnIndex))
                {
                    return true;
                }
            }
            return false;
        }

        public void SetNumber(int row, int column, double value)
        {
            GetOrCreateCell(row, column).SetCellValue(value);
        }

        public void Remove()
        {
            Workbook.RemoveSheet(this);
        }

        internal IRow GetOrCreateRow(int row)
        {
            return Sheet.GetRow(row - 1) ?? Sheet.CreateRow(row - 1);
        }

        internal ICell GetCell(int row, int column)
        {
            IRow r = Sheet.GetRow(row - 1);
            return r == null ? null : r.GetCell(column - 1);
        }

        internal ICell GetOrCreateCell(int row, int column)
        {
            IRow r = GetOrCreateRow(row);
            return r.GetCell(column - 1) ?? r.CreateCell(column - 1);
        }

        /// <summary>Left edge of a column in pixels from the sheet's left.</summary>
        internal int ColumnLeft(int column)
        {
            int left = 0;
            for (int c = 1; c < column; c++)
            {
                left += GetColumnWidthInPixels(c);
            }
            return left;
        }

        /// <summary>Top edge of a row in pixels from the sheet's top.</summary>
        internal int RowTop(int row)
        {
            int top = 0;
            for (int r = 1; r < row; r++)
            {
                top += GetRowHeightInPixels(r);
            }
            return top;
        }

        public IPictureShape AddPicture(int row, int column, Syncfusion.Drawing.Image image, ExcelImageFormat format)
        {
            if (drawing == null)
            {
                drawing = Sheet.CreateDrawingPatriarch();
            }
            PictureType type = image.ImageData.Length > 2 && image.ImageData[0] == 0xFF && image.ImageData[1] == 0xD8
                ? PictureType.JPEG : PictureType.PNG;
            int pictureIndex = Workbook.Book.AddPicture(image.ImageData, type);
            return new PictureShapeImpl(this, drawing, pictureIndex, ColumnLeft(column), RowTop(row), image.Width, image.Height);
        }

        public IHyperLink Add(IRange range)
        {
            return new HyperLinkImpl(this, (RangeImpl)range);
        }
    }

    /// <summary>
    /// A picture; its NPOI anchor is placed again whenever its position or size changes.
    /// </summary>
    internal class PictureShapeImpl : IPictureShape
    {
        private readonly WorksheetImpl sheet;
        private readonly IClientAnchor anchor;
        private int left, top, width, height;

        public PictureShapeImpl(WorksheetImpl sheet, IDrawing drawing, int pictureIndex, int left, int top, int width, int height)
        {
            this.sheet = sheet;
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
            anchor = sheet.Workbook.Book.GetCreationHelper().CreateClientAnchor();
            anchor.AnchorType = AnchorType.MoveDontResize;
            Place();
            drawing.CreatePicture(anchor, pictureIndex);
        }

        public int Width { get { return width; } set { width = value; Place(); } }
        public int Height { get { return height; } set { height = value; Place(); } }
        public int Left { get { return left; } set { left = value; Place(); } }
        public int Top { get { return top; } set { top = value; Place(); } }

        private void Place()
        {
            int col, dx, row, dy;
            FindColumn(left, out col, out dx);
            anchor.Col1 = col;
            anchor.Dx1 = dx;
            FindColumn(left + width, out col, out dx);
            anchor.Col2 = col;
            anchor.Dx2 = dx;
            FindRow(top, out row, out dy);
            anchor.Row1 = row;
            anchor.Dy1 = dy;
            FindRow(top + height, out row, out dy);
            anchor.Row2 = row;
            anchor.Dy2 = dy;
        }

        private void FindColumn(int x, out int col, out int dx)
        {
            int c = 1;
            int w = sheet.GetColumnWidthInPixels(c);
            while (x >= w && w > 0)
            {
                x -= w;
                c++;
                w = sheet.GetColumnWidthInPixels(c);
            }
            col = c - 1;
            dx = sheet.Workbook.IsXls ? (w > 0 ? Math.Min(1023, x * 1024 / w) : 0) : x * NPOI.Util.Units.EMU_PER_PIXEL;
        }

        private void FindRow(int y, out int row, out int dy)
        {
            int r = 1;
            int h = sheet.GetRowHeightInPixels(r);
            while (y >= h && h > 0)
            {
                y -= h;
                r++;
                h = sheet.GetRowHeightInPixels(r);
            }
            row = r - 1;
            dy = sheet.Workbook.IsXls ? (h > 0 ? Math.Min(255, y * 256 / h) : 0) : y * NPOI.Util.Units.EMU_PER_PIXEL;
        }
    }

    /// <summary>A hyperlink in a cell; made in NPOI once its address is set.</summary>
    internal class HyperLinkImpl : IHyperLink
    {
        private readonly WorksheetImpl sheet;
        private readonly RangeImpl range;
        private IHyperlink link;
        private string textToDisplay;

        public HyperLinkImpl(WorksheetImpl sheet, RangeImpl range)
        {
            this.sheet = sheet;
            this.range = range;
        }

        public ExcelHyperLinkType Type { get; set; }

        public string Address
        {
            get { return link == null ? null : link.Address; }
            set
            {
                ICell cell = sheet.GetOrCreateCell(range.Row, range.Column);
                if (link == null)
                {
                    link = sheet.Workbook.Book.GetCreationHelper().CreateHyperlink(HyperlinkType.Url);
                    link.Address = value;
                    cell.Hyperlink = link;
                }
                else
                {
                    link.Address = value;
                }
                if (textToDisplay == null)
                {
                    cell.SetCellValue(value);
                }
            }
        }

        public string TextToDisplay
        {
            get { return textToDisplay; }
            set
            {
                textToDisplay = value;
                sheet.GetOrCreateCell(range.Row, range.Column).SetCellValue(value);
            }
        }
    }
}
