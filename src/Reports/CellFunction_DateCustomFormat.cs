/*
 * Defines the datecustomformat formula function, which formats a date value as text. It takes an
 * optional format string that defaults to a short month/day/year pattern.
 */
using System;
using System.Globalization;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_DateCustomFormat : CellFunction
    {
        // Constructor method
        public CellFunction_DateCustomFormat(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new string[] { "Date value", "Date Format" })
        { }

        public const string FuncName = "datecustomformat";
        private const string DefaultShortDateFormat = "MM/dd/yy";


        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // The calc engine pushes arguments in order, so the format, given last, is popped
                // first. It is popped only when two arguments were passed.
                var dateFormat = (argumentCount < 2) ? DefaultShortDateFormat : numberStack.Pop().ToString();
                // Convert.ToDateTime parses the text with the current culture, so an unparseable
                // value lands in the catch and its message is returned.
                var date = Convert.ToDateTime(numberStack.Pop().ToString());
                // The invariant culture keeps month names and separators fixed whatever the server
                // culture is.
                return new UltraCalcValue(date.ToString(dateFormat, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
