/*
 * Defines the striphtmltags formula function, which takes one text argument and removes anything
 * that looks like an HTML tag.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_StripHtmlTags: CellFunction
    {
        // Constructor method
        public CellFunction_StripHtmlTags(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new[] { "text" })
        { }

        public const string FuncName = "striphtmltags";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                var text = numberStack.Pop().ToString();
                // The lazy match removes each span from "<" to the first following ">", across
                // newlines too. For example, "<b>Hi</b>" gives "Hi", while a lone "<" with no ">"
                // is kept.
                string result = Regex.Replace(text, "<(.|\\n)*?>", string.Empty);
                return new UltraCalcValue(result);
            }
            catch (Exception ex)
            {
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
