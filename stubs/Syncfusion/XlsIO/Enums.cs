// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO enums), handing on to NPOI.
namespace Syncfusion.XlsIO
{
    /// <summary>File format of new workbooks: 97-2003 gives .xls (HSSF), the others .xlsx (XSSF).</summary>
    public enum ExcelVersion { Excel97to2003, Excel2007, Excel2010, Excel2013, Excel2016 }

    /// <summary>How a workbook stream is read: the format is detected from its content.</summary>
    public enum ExcelOpenType { Automatic }

    /// <summary>Parse options the code passes when opening; NPOI reads every file the same way.</summary>
    public enum ExcelParseOptions { Default, TrimFormulaOnColorFormat, Ignore }

    /// <summary>Page orientation for printing.</summary>
    public enum ExcelPageOrientation { Portrait, Landscape }

    /// <summary>Paper sizes, valued as Excel's paper codes.</summary>
    public enum ExcelPaperSize { PaperLetter = 1, PaperTabloid = 3, PaperLegal = 5, PaperA4 = 9, PaperA5 = 11, PaperB5 = 13 }

    /// <summary>Horizontal alignment of a cell.</summary>
    public enum ExcelHAlign { HAlignGeneral, HAlignLeft, HAlignCenter, HAlignRight, HAlignJustify }

    /// <summary>Vertical alignment of a cell.</summary>
    public enum ExcelVAlign { VAlignTop, VAlignCenter, VAlignBottom }

    /// <summary>Border line styles.</summary>
    public enum ExcelLineStyle { None, Thin, Medium, Thick }

    /// <summary>Cell fill patterns.</summary>
    public enum ExcelPattern { None, Solid }

    /// <summary>Font underline kinds.</summary>
    public enum ExcelUnderline { None, Single, Double }

    /// <summary>Edges of a cell's border.</summary>
    public enum ExcelBordersIndex { EdgeLeft, EdgeTop, EdgeBottom, EdgeRight }

    /// <summary>Kinds of hyperlink.</summary>
    public enum ExcelHyperLinkType { Url }

    /// <summary>How a picture is stored: as given.</summary>
    public enum ExcelImageFormat { Original }
}
