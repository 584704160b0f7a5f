/*
 * Defines the getreportexecutehtml formula function. It takes one report name and returns that
 * report's executed HTML from SessionInfo as the formula result.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_GetReportExecuteHtml: CellFunction
    {
        // Constructor method
        public CellFunction_GetReportExecuteHtml(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { })
        { }

        public const string FuncName = "getreportexecutehtml";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // The single argument is converted to text and used as the report name.
                string reportName = numberStack.Pop().ToString();
                SessionInfo sessionInfo = new SessionInfo(this.pageInfo);
                // A new SessionInfo is created on each call. Errors it raises are returned as
                // message text by the catch.
                return new UltraCalcValue(sessionInfo.GetReportExecuteHtml(reportName));
            }
            catch (Exception ex)
            {
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
