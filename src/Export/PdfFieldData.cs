/*
 * Extends field data with what a PDF form field needs to be drawn and filled: its widget
 * rectangles, font, colours, alignment, border, rotation, character limit, option flags and choice
 * lists.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace QuaneVo.Api.Export
{
    public class PdfFieldData : FieldData
    {
        public PdfFieldType fieldType;
        public Rectangle[] rectangles;
        public BaseFont baseFont;
        public float fontSize;
        public float ascent;
        public BaseColor textColor;
        public BaseColor backColor;
        public int alignment;
        public float borderWidth;
        public float rotation;
        public int maxCharCount;
        public int options;
        public string[] choices;
        public string[] choiceExports;
        public int choiceSelection;
    }
}
