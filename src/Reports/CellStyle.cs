/*
 * Holds the font, alignment, colour and border settings of one report cell, seeded from the page
 * setup defaults reached through PageInfo. Load builds a style from a DataRow, treating blank
 * columns as defaults, and Save writes back only values that differ from those defaults, so the
 * two depend on the same column names and the same idea of "default". BorderWidth, BorderColor,
 * ExcelUnderlineStyle, LineHeight and ExtendedName are computed from the stored fields.
 * LineHeight, SetValidStyle and ExtendedName query the font family returned by
 * Utilities.GetFontFamily for the current font name.
 */
#region namespace
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Data;

using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
#endregion

namespace QuaneVo.Api.Reports
{
  public class CellStyle
  {
    /// <summary>
    /// Mutable statics, read by the field initializers, Clear, Save and Load, so changing them
    /// affects every later construction, reset and save comparison.
    /// </summary>
    public static wrVerticalAlign DefaultVerticalAlign = wrVerticalAlign.Middle;
    public static wrHorizontalAlign DefaultHorizontalAlign = wrHorizontalAlign.Left;

    public enum UnderlineType
    {
      None = 0,
      Single = 1,
      Double = 2,
      Dotted = 3,
      Dashed = 4
    }

    #region private
    private PageInfo pageInfo;
    /// <summary>
    /// Column names shared by Save and Load; the DataRow's table must contain every one of them or
    /// indexing the row fails.
    /// </summary>
    private const string C_NAME = "font_name";
    private const string C_SIZE = "font_size";
    private const string C_BOLD = "font_bold_flag";
    private const string C_ITALIC = "font_italic_flag";
    private const string C_UNDERLINE = "font_underline_flag";
    private const string C_UNDERLINESTYLE = "font_underline_style";
    private const string C_VERT_ALIGN = "cell_vertical_align";
    private const string C_HORIZ_ALIGN = "cell_horizontal_align";
    private const string C_FOREGROUND = "foreground_color";
    private const string C_BACKGROUND = "background_color";
    private const string C_BORDERTOPWIDTH = "border_top_width";
    private const string C_BORDERBOTTOMWIDTH = "border_bottom_width";
    private const string C_BORDERLEFTWIDTH = "border_left_width";
    private const string C_BORDERRIGHTWIDTH = "border_right_width";
    private const string C_BORDERTOPCOLOR = "border_top_color";
    private const string C_BORDERBOTTOMCOLOR = "border_bottom_color";
    private const string C_BORDERLEFTCOLOR = "border_left_color";
    private const string C_BORDERRIGHTCOLOR = "border_right_color";

    private string name;
    private int size;
    private bool boldFlag;
    private bool italicFlag;
    private bool underlineFlag;
    private UnderlineType underlineType;
    private wrVerticalAlign verticalAlign = DefaultVerticalAlign;
    private wrHorizontalAlign horizontalAlign = DefaultHorizontalAlign;
    private string foregroundColor = "";
    private string backgroundColor = "";
    private int borderTopWidth;
    private int borderBottomWidth;
    private int borderLeftWidth;
    private int borderRightWidth;
    private string borderTopColor = "";
    private string borderBottomColor = "";
    private string borderLeftColor = "";
    private string borderRightColor = "";
    #endregion
 
    /// <summary>
    /// Only the font name and size come from the page setup; every other field keeps its
    /// initializer, and a null pageInfo fails on the first dereference.
    /// </summary>
    public CellStyle(PageInfo pageInfo)
    {
      this.pageInfo = pageInfo;
      name = this.pageInfo.SetupData.General.DefaultFont;
      size = this.pageInfo.SetupData.General.DefaultFontSize;
    }

    /// <summary>
    /// Restores the same state a fresh constructor produces, re-reading the setup defaults in case
    /// they differ from the ones used at construction.
    /// </summary>
    public void Clear()
    {
      name = pageInfo.SetupData.General.DefaultFont;
      size = pageInfo.SetupData.General.DefaultFontSize;
      boldFlag = false;
      italicFlag = false;
      underlineFlag = false;
      underlineType = UnderlineType.None;
      verticalAlign = DefaultVerticalAlign;
      horizontalAlign = DefaultHorizontalAlign;
      foregroundColor = "";
      backgroundColor = "";
      borderTopWidth = 0;
      borderBottomWidth = 0;
      borderLeftWidth = 0;
      borderRightWidth = 0;
      borderTopColor = "";
      borderBottomColor = "";
      borderLeftColor = "";
      borderRightColor = "";
    }

    /// <summary>
    /// Copies every style field but keeps this instance's own pageInfo, so later defaulting of Name
    /// or Size uses this instance's setup.
    /// </summary>
    public void CloneStyle(CellStyle style)
    {
      name = style.name;
      size = style.size;
      boldFlag = style.boldFlag;
      italicFlag = style.italicFlag;
      underlineFlag = style.underlineFlag;
      underlineType = style.underlineType;
      verticalAlign = style.verticalAlign;
      horizontalAlign = style.horizontalAlign;
      foregroundColor = style.foregroundColor;
      backgroundColor = style.backgroundColor;
      borderTopWidth = style.borderTopWidth;
      borderBottomWidth = style.borderBottomWidth;
      borderLeftWidth = style.borderLeftWidth;
      borderRightWidth = style.borderRightWidth;
      borderTopColor = style.borderTopColor;
      borderBottomColor = style.borderBottomColor;
      borderLeftColor = style.borderLeftColor;
      borderRightColor = style.borderRightColor;
    }

    /// <summary>
    /// Backslash-space pairs become plain spaces, e.g. "Times\ New\ Roman" becomes "Times New
    /// Roman"; an empty result falls back to the setup default font.
    /// </summary>
    public string Name { get { return name; } set { value = value.Replace("\\ ", " "); name = value != "" ? value : pageInfo.SetupData.General.DefaultFont; } }
    /// <summary>
    /// Zero means "use the setup default size"; any other value, negative included, is stored as
    /// given.
    /// </summary>
    public int Size { get { return size; } set { size = value != 0 ? value : pageInfo.SetupData.General.DefaultFontSize; } }
    public bool Bold { get { return boldFlag; } set { boldFlag = value; } }
    public bool Italic { get { return italicFlag; } set { italicFlag = value; } }
    /// <summary>
    /// Turning underline on keeps an already chosen underline type and only promotes None to
    /// Single; turning it off resets the type to None.
    /// </summary>
    public bool Underline { get { return underlineFlag; } set { underlineFlag = value; underlineType = !underlineFlag ? UnderlineType.None : underlineType == UnderlineType.None ? UnderlineType.Single : underlineType; } }
    public Syncfusion.XlsIO.ExcelUnderline ExcelUnderlineStyle 
    {
      get
      {
        // Dotted and Dashed have no case here and fall through to None, as does any style while
        // Underline is off.
        switch (UnderlineStyle)
        {
          case UnderlineType.Single: return Syncfusion.XlsIO.ExcelUnderline.Single;
          case UnderlineType.Double: return Syncfusion.XlsIO.ExcelUnderline.Double;
          default: return Syncfusion.XlsIO.ExcelUnderline.None;
        }
      }
    }
    /// <summary>
    /// The setter stores the type without touching the flag, and the getter masks it to None while
    /// the flag is off, so a type set alone stays hidden until Underline is true.
    /// </summary>
    public UnderlineType UnderlineStyle { get { return !Underline ? UnderlineType.None : underlineType; } set { underlineType = value; } }
    public wrVerticalAlign VerticalAlign { get { return verticalAlign; } set { verticalAlign = value; } }
    public wrHorizontalAlign HorizontalAlign { get { return horizontalAlign; } set { horizontalAlign = value; } }
    public string ForegroundColor { get { return foregroundColor; } set { foregroundColor = value; } }
    public string BackgroundColor { get { return backgroundColor; } set { backgroundColor = value; } }
    /// <summary>
    /// False for an empty colour and for white written either as "white" or "#ffffff", compared
    /// case-insensitively.
    /// </summary>
    public bool SaveableBackgroundColor { get { return backgroundColor != "" && backgroundColor.ToLower() != "white" && backgroundColor.ToLower() != "#ffffff"; } }
    public int BorderTopWidth { get { return borderTopWidth; } set { borderTopWidth = value; } }
    public int BorderBottomWidth { get { return borderBottomWidth; } set { borderBottomWidth = value; } }
    public int BorderLeftWidth { get { return borderLeftWidth; } set { borderLeftWidth = value; } }
    public int BorderRightWidth { get { return borderRightWidth; } set { borderRightWidth = value; } }
    public string BorderTopColor { get { return borderTopColor; } set { borderTopColor = value; } }
    public string BorderBottomColor { get { return borderBottomColor; } set { borderBottomColor = value; } }
    public string BorderLeftColor { get { return borderLeftColor; } set { borderLeftColor = value; } }
    public string BorderRightColor { get { return borderRightColor; } set { borderRightColor = value; } }
    public int BorderWidth 
    {
      get
      {
        // Returns the shared width only when all four sides agree and are positive, e.g. 1,1,1,1
        // gives 1 while 1,1,1,2 or 0,0,0,0 gives 0.
        if (borderTopWidth > 0 && borderTopWidth == borderBottomWidth && borderTopWidth == borderLeftWidth && borderTopWidth == borderRightWidth)
          return borderTopWidth;
        else
          return 0;
      }
    }
    public string BorderColor
    {
      get
      {
        // Same rule as BorderWidth for colours: empty unless all four sides hold the same
        // non-empty string, compared case-sensitively.
        if (borderTopColor != "" && borderTopColor == borderBottomColor && borderTopColor == borderLeftColor && borderTopColor == borderRightColor)
          return borderTopColor;
        else
          return "";
      }
    }

    public  string LineHeight
    {
      get
      {
        // The style flags are combined so the metrics match the face that will actually be drawn.
        System.Drawing.FontStyle fontStyle = FontStyle.Regular;
        if (Bold) fontStyle = fontStyle | FontStyle.Bold;
        if (Italic) fontStyle = fontStyle | FontStyle.Italic;
        if (Underline) fontStyle = fontStyle | FontStyle.Underline;
        FontFamily fontFamily = Utilities.GetFontFamily(pageInfo, name);
        // Line spacing divided by em height, always with four decimals and a dot, e.g. a spacing
        // of 2400 over an em height of 2000 gives "1.2000".
        return ((double)fontFamily.GetLineSpacing(fontStyle) / (double)fontFamily.GetEmHeight(fontStyle)).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Uses the raw fields, not the property getters, so the underline flag is tested directly
    /// rather than through UnderlineStyle.
    /// </summary>
    public void SetValidStyle()
    {
      System.Drawing.FontStyle fontStyle = FontStyle.Regular;
      if (boldFlag) fontStyle = fontStyle | FontStyle.Bold;
      if (italicFlag) fontStyle = fontStyle | FontStyle.Italic;
      if (underlineFlag) fontStyle = fontStyle | FontStyle.Underline;
      FontFamily fontFamily = Utilities.GetFontFamily(pageInfo, name);
      // When the requested combination is missing, adding Bold, then Italic, then Underline is
      // tried, and only the first one that works is switched on; if none works the flags stay
      // unchanged. For a family that only has a bold face, a regular request turns boldFlag on.
      if (!fontFamily.IsStyleAvailable(fontStyle))
      {
        if (fontFamily.IsStyleAvailable(fontStyle | FontStyle.Bold))
          boldFlag = true;
        else if(fontFamily.IsStyleAvailable(fontStyle | FontStyle.Italic))
          italicFlag = true;      
        else if(fontFamily.IsStyleAvailable(fontStyle | FontStyle.Underline))
          underlineFlag = true;      
      }
    }

    public string ExtendedName
    {
      get
      {
        FontFamily fontFamily = Utilities.GetFontFamily(pageInfo, name);
        // A family with a regular face keeps its plain name; otherwise the first available face
        // among Bold, Italic and Bold Italic is appended, e.g. a name X with only an italic face
        // becomes "X Italic".
        if (fontFamily.IsStyleAvailable(FontStyle.Regular))
          return name;
        else
        {
          string styleName = null;
          if (fontFamily.IsStyleAvailable(FontStyle.Bold))
            styleName = "Bold";
          else if (fontFamily.IsStyleAvailable(FontStyle.Italic))
            styleName = "Italic";
          else if (fontFamily.IsStyleAvailable(FontStyle.Bold | FontStyle.Italic))
            styleName = "Bold Italic";
          if (styleName != null)
            return string.Format("{0} {1}", name, styleName);
          else
            return name;
        }
      }
    }

    /// <summary>
    /// Columns for values equal to their defaults are not assigned, so they keep whatever the row
    /// already held; name and size are always written.
    /// </summary>
    public void Save(DataRow styleDr)
    {
      if (HorizontalAlign != DefaultHorizontalAlign)
        styleDr[C_HORIZ_ALIGN] = HorizontalAlign;
      if (VerticalAlign != DefaultVerticalAlign)
        styleDr[C_VERT_ALIGN] = VerticalAlign;
      styleDr[C_NAME] = Name;
      styleDr[C_SIZE] = Size;
      if (Bold)
        styleDr[C_BOLD] = Bold;
      if (Italic)
        styleDr[C_ITALIC] = Italic;
      if (Underline)
      {
        styleDr[C_UNDERLINE] = Underline;
        // The underline type is stored by its enum name, e.g. "Double", which Load parses back
        // case-insensitively.
        styleDr[C_UNDERLINESTYLE] = UnderlineStyle.ToString();
      }
      // A side is saved only as a width and colour pair; a width without a colour, or a colour
      // without a width, is dropped.
      if (BorderTopWidth > 0 && BorderTopColor != "")
      {
        styleDr[C_BORDERTOPWIDTH] = BorderTopWidth;
        styleDr[C_BORDERTOPCOLOR] = BorderTopColor;
      }
      if (BorderBottomWidth > 0 && BorderBottomColor != "")
      {
        styleDr[C_BORDERBOTTOMWIDTH] = BorderBottomWidth;
        styleDr[C_BORDERBOTTOMCOLOR] = BorderBottomColor;
      }
      if (BorderLeftWidth > 0 && BorderLeftColor != "")
      {
        styleDr[C_BORDERLEFTWIDTH] = BorderLeftWidth;
        styleDr[C_BORDERLEFTCOLOR] = BorderLeftColor;
      }
      if (BorderRightWidth > 0 && BorderRightColor != "")
      {
        styleDr[C_BORDERRIGHTWIDTH] = BorderRightWidth;
        styleDr[C_BORDERRIGHTCOLOR] = BorderRightColor;
      }
      if (ForegroundColor != "")
        styleDr[C_FOREGROUND] = ForegroundColor;
      // Any non-empty background is written here, including white, regardless of
      // SaveableBackgroundColor.
      if (BackgroundColor != "")
        styleDr[C_BACKGROUND] = BackgroundColor;
    }

    /// <summary>
    /// Reading a DBNull column through ToString gives an empty string, which every line below
    /// treats as "use the default".
    /// </summary>
    public static CellStyle Load(PageInfo pageInfo, DataRow styleDr)
    {
      CellStyle style = new CellStyle(pageInfo);

      // An unknown alignment name makes Enum.Parse throw, and a non-numeric size or width makes
      // Convert.ToInt32 throw, so a malformed row aborts the whole load.
      style.HorizontalAlign = styleDr[C_HORIZ_ALIGN].ToString() == "" ? DefaultHorizontalAlign : (wrHorizontalAlign)Enum.Parse(typeof(wrHorizontalAlign), styleDr[C_HORIZ_ALIGN].ToString(), true);
      style.VerticalAlign = styleDr[C_VERT_ALIGN].ToString() == "" ? DefaultVerticalAlign : (wrVerticalAlign)Enum.Parse(typeof(wrVerticalAlign), styleDr[C_VERT_ALIGN].ToString(), true);
      // Goes through the Name setter, so an empty column yields the setup default font and
      // backslash-space pairs are turned into spaces.
      style.Name = styleDr[C_NAME].ToString();
      style.Size = styleDr[C_SIZE].ToString() == "" ? pageInfo.SetupData.General.DefaultFontSize : Convert.ToInt32(styleDr[C_SIZE]);
      style.Bold = styleDr[C_BOLD].ToString() == "" ? false : Convert.ToBoolean(styleDr[C_BOLD]);
      style.Italic = styleDr[C_ITALIC].ToString() == "" ? false : Convert.ToBoolean(styleDr[C_ITALIC]);
      // Underline is assigned before UnderlineStyle so that a blank style column can fall back to
      // the Single type the Underline setter just chose.
      style.Underline = styleDr[C_UNDERLINE].ToString() == "" ? false : Convert.ToBoolean(styleDr[C_UNDERLINE]);
      // A stored style with a blank or false underline flag is still kept, but UnderlineStyle
      // returns None until Underline is turned on.
      style.UnderlineStyle = styleDr[C_UNDERLINESTYLE].ToString() == "" ? style.UnderlineStyle : (UnderlineType)Enum.Parse(typeof(UnderlineType), styleDr[C_UNDERLINESTYLE].ToString(), true);
      // Colours are taken as raw strings with no validation; blank columns give empty strings,
      // which Save and the border checks read as "not set".
      style.ForegroundColor = styleDr[C_FOREGROUND].ToString();
      style.BackgroundColor = styleDr[C_BACKGROUND].ToString();
      style.BorderTopWidth = styleDr[C_BORDERTOPWIDTH].ToString() == "" ? 0 : Convert.ToInt32(styleDr[C_BORDERTOPWIDTH]);
      style.BorderBottomWidth = styleDr[C_BORDERBOTTOMWIDTH].ToString() == "" ? 0 : Convert.ToInt32(styleDr[C_BORDERBOTTOMWIDTH]);
      style.BorderLeftWidth = styleDr[C_BORDERLEFTWIDTH].ToString() == "" ? 0 : Convert.ToInt32(styleDr[C_BORDERLEFTWIDTH]);
      style.BorderRightWidth = styleDr[C_BORDERRIGHTWIDTH].ToString() == "" ? 0 : Convert.ToInt32(styleDr[C_BORDERRIGHTWIDTH]);
      style.BorderTopColor = styleDr[C_BORDERTOPCOLOR].ToString();
      style.BorderBottomColor = styleDr[C_BORDERBOTTOMCOLOR].ToString();
      style.BorderLeftColor = styleDr[C_BORDERLEFTCOLOR].ToString();
      style.BorderRightColor = styleDr[C_BORDERRIGHTCOLOR].ToString();
      return style;
    }
  }
}
