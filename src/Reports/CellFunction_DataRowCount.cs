/*
 * Defines the datarowcount formula function, which takes no arguments and returns the report's
 * ExecuteDataRowCount.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_DataRowCount : CellFunction
    {
        // Constructor method
        public CellFunction_DataRowCount(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 0, new string[] { })
        { }

        public const string FuncName = "datarowcount";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // The count is read on each evaluation, so it reflects the report's state at that
                // moment.
                return new UltraCalcValue(pageInfo.Report.ExecuteDataRowCount);
            }
            catch (Exception ex)
            {
                // An exception is returned as its message text.
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
