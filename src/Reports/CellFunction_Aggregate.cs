using System;
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
    public abstract class CellFunction_Aggregate : CellFunction
    {
        // Constructor method
        public CellFunction_Aggregate(PageInfo pageInfo, string funcName, int minArgs, int maxArgs, string[] argList)
            : base(pageInfo, funcName, minArgs, maxArgs, argList)
        { }

        /// <summary>
        /// Evaluate agg cell functions and throw NotImplementedException so that
        /// derived classes will call the override GetCellAggMethod instead
        /// </summary>
        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            // Aggregates are not evaluated through the calc stack; callers must build a
            // CellAggMethod through GetCellAggMethod instead.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only args[0] is the field in the built-in aggregates; later args are flags such as
        /// record level.
        /// </summary>
        public abstract CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection);
    }
}
