/*
 * Defines the pagenumber formula function, which reads the pageNumber parameter from the session
 * and returns its value.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_PageNumber: CellFunction
    {
        // Constructor method
        public CellFunction_PageNumber(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 0, new string[] { })
        { }

        public const string FuncName = "pagenumber";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                SessionInfo sessionInfo = new SessionInfo(this.pageInfo);
                // The parameter's Value is returned as is, without conversion to a number. A
                // lookup that throws ends in the catch below.
                return new UltraCalcValue(sessionInfo.GetParameter("pageNumber").Value);
            }
            catch (Exception ex)
            {
                // The exception message becomes the result text.
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
