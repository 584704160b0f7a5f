/*
 * Defines the exporttype formula function, which returns the name of the report's current export
 * type as text.
 */
using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_ExportType : CellFunction
    {
        // Constructor method
        public CellFunction_ExportType(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 0, new string[] { })
        { }

        public const string FuncName = "exporttype";

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // A new SessionInfo is built on every evaluation to read the export type, and the
                // enum value is returned by its name.
                SessionInfo sessionInfo = new SessionInfo(pageInfo);
                wrExportType exportType = sessionInfo.Report.ExportType; 
                return new UltraCalcValue(exportType.ToString());
            }
            catch (Exception ex)
            {
                // A failure to build the session or read the report returns the exception message.
                return new UltraCalcValue(ex.Message);
            }
        }
    }
}
