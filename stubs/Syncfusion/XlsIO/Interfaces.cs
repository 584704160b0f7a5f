// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO interfaces); the classes
// in Workbook.cs, Worksheet.cs and Range.cs hand the work on to NPOI (HSSF for .xls, XSSF for .xlsx/.xlsm).
using System;
using System.Collections;
using System.IO;

namespace Syncfusion.XlsIO
{
    /// <summary>The spreadsheet application: default file version and the workbooks.</summary>
    public interface IApplication
    {
        /// <summary>Version new workbooks are created in.</summary>
        ExcelVersion DefaultVersion { get; set; }
        /// <summary>Creates and opens workbooks.</summary>
        IWorkbooks Workbooks { get; }
    }

    /// <summary>Creates and opens workbooks.</summary>
    public interface IWorkbooks
    {
        /// <summary>A new workbook with one worksheet, in the application's default version.</summary>
        IWorkbook Create();
        /// <summary>Reads a workbook (xls or xlsx/xlsm) from a stream.</summary>
        IWorkbook Open(Stream stream, ExcelOpenType openType);
        /// <summary>Reads a workbook (xls or xlsx/xlsm) from a stream.</summary>
        IWorkbook Open(Stream stream, ExcelOpenType openType, ExcelParseOptions options);
    }

    /// <summary>A workbook.</summary>
    public interface IWorkbook
    {
        /// <summary>Password the saved file is encrypted with; null or empty for none.</summary>
        string PasswordToOpen { get; set; }
        /// <summary>The worksheets.</summary>
        IWorksheets Worksheets { get; }
        /// <summary>Whether unknown names in formulas raise errors (kept; NPOI resolves names on its own).</summary>
        bool ThrowOnUnknownNames { get; set; }
        /// <summary>Named cell styles.</summary>
        IStyles Styles { get; }
        /// <summary>Defined names.</summary>
        INames Names { get; }
        /// <summary>Index of the sheet shown when the file opens.</summary>
        int ActiveSheetIndex { get; set; }
        /// <summary>A new font for rich text runs.</summary>
        IFont CreateFont();
        /// <summary>Writes the workbook to the stream.</summary>
        void SaveAs(Stream stream);
        /// <summary>Closes the workbook.</summary>
        void Close();
        /// <summary>Closes the workbook (saving is done by SaveAs).</summary>
        void Close(bool saveChanges);
    }

    /// <summary>The worksheets of a workbook.</summary>
    public interface IWorksheets : IEnumerable
    {
        /// <summary>The sheet at a 0-based index.</summary>
        IWorksheet this[int index] { get; }
        /// <summary>Number of sheets.</summary>
        int Count { get; }
        /// <summary>Adds a sheet at the end.</summary>
        IWorksheet Create();
        /// <summary>Removes the sheet at a 0-based index.</summary>
        void Remove(int index);
    }

    /// <summary>A worksheet. Rows and columns count from 1.</summary>
    public interface IWorksheet
    {
        /// <summary>The sheet name.</summary>
        string Name { get; set; }
        /// <summary>The rows of the used range (empty for an empty sheet).</summary>
        IRange[] Rows { get; }
        /// <summary>The range from the first to the last used cell.</summary>
        IRange UsedRange { get; }
        /// <summary>Cells and blocks of cells by 1-based row and column.</summary>
        RangeIndexer Range { get; }
        /// <summary>Print settings.</summary>
        IPageSetup PageSetup { get; }
        /// <summary>Whether grid lines show.</summary>
        bool IsGridLinesVisible { get; set; }
        /// <summary>The pictures on the sheet.</summary>
        IPictures Pictures { get; }
        /// <summary>The hyperlinks on the sheet.</summary>
        IHyperLinks HyperLinks { get; }
        /// <summary>Sets a column's width in pixels.</summary>
        void SetColumnWidthInPixels(int column, int pixels);
        /// <summary>A column's width in pixels.</summary>
        int GetColumnWidthInPixels(int column);
        /// <summary>Sets a row's height in pixels.</summary>
        void SetRowHeightInPixels(int row, int pixels);
        /// <summary>A row's height in pixels.</summary>
        int GetRowHeightInPixels(int row);
        /// <summary>Sets a row's height to fit its text.</summary>
        void AutofitRow(int row);
        /// <summary>Puts a number in a cell.</summary>
        void SetNumber(int row, int column, double value);
        /// <summary>Removes this sheet from its workbook.</summary>
        void Remove();
    }

    /// <summary>Print settings of a sheet.</summary>
    public interface IPageSetup
    {
        /// <summary>Portrait or landscape.</summary>
        ExcelPageOrientation Orientation { get; set; }
        /// <summary>Paper size.</summary>
        ExcelPaperSize PaperSize { get; set; }
        /// <summary>Pages across to fit the sheet to (0 = not fitted).</summary>
        int FitToPagesWide { get; set; }
        /// <summary>Pages down to fit the sheet to (0 = as many as needed).</summary>
        int FitToPagesTall { get; set; }
    }

    /// <summary>A cell or block of cells.</summary>
    public interface IRange
    {
        /// <summary>First row (1-based).</summary>
        int Row { get; }
        /// <summary>First column (1-based).</summary>
        int Column { get; }
        /// <summary>Last column (1-based).</summary>
        int LastColumn { get; }
        /// <summary>Each cell of the range, row by row.</summary>
        IRange[] Cells { get; }
        /// <summary>Each row of the range.</summary>
        IRange[] Rows { get; }
        /// <summary>Each column of the range.</summary>
        IRange[] Columns { get; }
        /// <summary>The first cell's value as text ("" when blank); setting stores a number when the text is one.</summary>
        string Value { get; set; }
        /// <summary>The first cell's value as double, DateTime, bool or string; null when blank.</summary>
        object Value2 { get; }
        /// <summary>The first cell's text; setting stores it as text.</summary>
        string Text { get; set; }
        /// <summary>The first cell's value as formatted for display.</summary>
        string DisplayText { get; }
        /// <summary>Stores a date in the cells.</summary>
        DateTime DateTime { set; }
        /// <summary>Number format of the cells.</summary>
        string NumberFormat { get; set; }
        /// <summary>Formula of the first cell (with or without a leading '=').</summary>
        string Formula { get; set; }
        /// <summary>Height of the first row in points.</summary>
        double RowHeight { get; set; }
        /// <summary>Name of the named style applied to the cells.</summary>
        string CellStyleName { set; }
        /// <summary>The first cell's rich text.</summary>
        IRichTextString RichText { get; }
        /// <summary>Style of the cells.</summary>
        IStyle CellStyle { get; }
        /// <summary>Merges the cells into one.</summary>
        void Merge();
        /// <summary>Freezes the rows above and the columns left of the first cell.</summary>
        void FreezePanes();
    }

    /// <summary>A cell style (named, or the style of a range).</summary>
    public interface IStyle
    {
        /// <summary>The font.</summary>
        IFont Font { get; }
        /// <summary>Fill colour (sets a solid fill).</summary>
        Syncfusion.Drawing.Color Color { get; set; }
        /// <summary>Fill pattern.</summary>
        ExcelPattern FillPattern { get; set; }
        /// <summary>Whether text wraps.</summary>
        bool WrapText { get; set; }
        /// <summary>Horizontal alignment.</summary>
        ExcelHAlign HorizontalAlignment { get; set; }
        /// <summary>Vertical alignment.</summary>
        ExcelVAlign VerticalAlignment { get; set; }
        /// <summary>Number format.</summary>
        string NumberFormat { get; set; }
        /// <summary>The border edges.</summary>
        IBorders Borders { get; }
    }

    /// <summary>The edges of a style's border.</summary>
    public interface IBorders
    {
        /// <summary>One edge.</summary>
        IBorder this[ExcelBordersIndex index] { get; }
    }

    /// <summary>One border edge.</summary>
    public interface IBorder
    {
        /// <summary>Line style.</summary>
        ExcelLineStyle LineStyle { get; set; }
        /// <summary>Line colour.</summary>
        Syncfusion.Drawing.Color ColorRGB { get; set; }
    }

    /// <summary>A font.</summary>
    public interface IFont
    {
        /// <summary>Colour.</summary>
        Syncfusion.Drawing.Color RGBColor { get; set; }
        /// <summary>Face name.</summary>
        string FontName { get; set; }
        /// <summary>Size in points.</summary>
        double Size { get; set; }
        /// <summary>Bold.</summary>
        bool Bold { get; set; }
        /// <summary>Italic.</summary>
        bool Italic { get; set; }
        /// <summary>Underline.</summary>
        ExcelUnderline Underline { get; set; }
    }

    /// <summary>Rich text of a cell.</summary>
    public interface IRichTextString
    {
        /// <summary>Applies a font to the characters from start to end, both included.</summary>
        void SetFont(int start, int end, IFont font);
    }

    /// <summary>Named styles of a workbook.</summary>
    public interface IStyles
    {
        /// <summary>The style of that name, or null.</summary>
        IStyle this[string name] { get; }
        /// <summary>Registers a style under a name.</summary>
        IStyle Add(string name, IStyle style);
    }

    /// <summary>Defined names of a workbook.</summary>
    public interface INames
    {
        /// <summary>The name, or null.</summary>
        IName this[string name] { get; }
    }

    /// <summary>A defined name.</summary>
    public interface IName
    {
        /// <summary>The block of cells the name refers to.</summary>
        IRange RefersToRange { get; set; }
    }

    /// <summary>The pictures of a sheet.</summary>
    public interface IPictures
    {
        /// <summary>Puts a picture with its top-left corner at a cell, at its own size.</summary>
        IPictureShape AddPicture(int row, int column, Syncfusion.Drawing.Image image, ExcelImageFormat format);
    }

    /// <summary>A picture on a sheet; position and size in pixels from the sheet's top-left corner.</summary>
    public interface IPictureShape
    {
        /// <summary>Width in pixels.</summary>
        int Width { get; set; }
        /// <summary>Height in pixels.</summary>
        int Height { get; set; }
        /// <summary>Left edge in pixels.</summary>
        int Left { get; set; }
        /// <summary>Top edge in pixels.</summary>
        int Top { get; set; }
    }

    /// <summary>The hyperlinks of a sheet.</summary>
    public interface IHyperLinks
    {
        /// <summary>Adds a hyperlink to a cell.</summary>
        IHyperLink Add(IRange range);
    }

    /// <summary>A hyperlink in a cell.</summary>
    public interface IHyperLink
    {
        /// <summary>Kind of link.</summary>
        ExcelHyperLinkType Type { get; set; }
        /// <summary>Target address.</summary>
        string Address { get; set; }
        /// <summary>Text the cell shows.</summary>
        string TextToDisplay { get; set; }
    }
}

namespace Syncfusion.XlsIO.Interfaces
{
    /// <summary>Groups several style changes so they are applied once.</summary>
    public interface IOptimizedUpdate
    {
        /// <summary>Starts collecting changes.</summary>
        void BeginUpdate();
        /// <summary>Applies the collected changes.</summary>
        void EndUpdate();
    }
}
