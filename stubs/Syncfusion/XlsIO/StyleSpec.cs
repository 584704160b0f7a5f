// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO): the description of a
// cell style from which the matching NPOI style is made (one NPOI style per distinct description).
using System.Text;

namespace Syncfusion.XlsIO.Implementation
{
    /// <summary>
    /// Font settings of a style or rich text run.
    /// </summary>
    internal class FontSpec
    {
        public string Name = "Calibri";
        public double Size = 11;
        public bool Bold, Italic;
        public ExcelUnderline Underline;
        public int? Argb;

        public FontSpec Clone()
        {
            return (FontSpec)MemberwiseClone();
        }

        public string Key()
        {
            return Name + "|" + Size + "|" + Bold + "|" + Italic + "|" + Underline + "|" + Argb;
        }
    }

    /// <summary>
    /// Settings of a cell style.
    /// </summary>
    internal class StyleSpec
    {
        public FontSpec Font = new FontSpec();
        public int? FillArgb;
        public ExcelPattern Pattern;
        public bool Wrap;
        public ExcelHAlign HAlign = ExcelHAlign.HAlignGeneral;
        public ExcelVAlign VAlign = ExcelVAlign.VAlignBottom;
        public string NumberFormat = "General";
        public ExcelLineStyle[] BorderStyles = new ExcelLineStyle[4];
        public int?[] BorderArgbs = new int?[4];

        public StyleSpec Clone()
        {
            StyleSpec copy = (StyleSpec)MemberwiseClone();
            copy.Font = Font.Clone();
            copy.BorderStyles = (ExcelLineStyle[])BorderStyles.Clone();
            copy.BorderArgbs = (int?[])BorderArgbs.Clone();
            return copy;
        }

        public string Key()
        {
            StringBuilder sb = new StringBuilder(Font.Key());
            sb.Append('|').Append(FillArgb).Append('|').Append(Pattern).Append('|').Append(Wrap).Append('|').Append(HAlign)
              .Append('|').Append(VAlign).Append('|').Append(NumberFormat);
            for (int i = 0; i < 4; i++)
            {
                sb.Append('|').Append(BorderStyles[i]).Append(':').Append(BorderArgbs[i]);
            }
            return sb.ToString();
        }
    }
}
