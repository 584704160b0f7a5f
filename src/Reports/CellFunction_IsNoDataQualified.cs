/*
 * Defines the isnodataqualified formula function, which reports as a boolean whether the report
 * produced no data rows.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_IsNoDataQualified : CellFunction
    {
        // Constructor method
        public CellFunction_IsNoDataQualified(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 0, new string[] { })
        { }

        public const string FuncName = "isnodataqualified";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // True exactly when ExecuteDataRowCount is zero, making this the boolean
                // counterpart of datarowcount.
                return new UltraCalcValue(pageInfo.Report.ExecuteDataRowCount == 0);
            }
            catch (Exception ex)
            {
                // Errors come back as text, not as false.
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
