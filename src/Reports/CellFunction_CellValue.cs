/*
 * Defines the cellvalue formula function, which returns the value of the cell currently being
 * executed. Failures come back as text rather than exceptions.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_CellValue : CellFunction
    {
        // Constructor method
        public CellFunction_CellValue(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 0, new string[] { }) { }

        public const string FuncName = "cellvalue";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // Outside cell execution there is no current cell, so a localized message naming
                // CellValue is returned as the result.
                if (pageInfo.Report.Cells.CurrentExecuteCell == null)
                    return new UltraCalcValue(String.Format(pageInfo.LanguageDict.GetInfo("InvalidFormulaFunctionContextMsg", false).Html, "CellValue"));

                return new UltraCalcValue(pageInfo.Report.Cells.CurrentExecuteCell.Value);
            }
            catch (Exception ex)
            {
                // Any error becomes the function's text result instead of propagating to the calc
                // engine.
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
