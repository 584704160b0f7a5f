/*
 * Defines the aggmin cell function, which takes one field plus an optional record-level flag. It
 * produces a minimum CellAggMethod that the report evaluates outside the calc engine.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggMin : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggMin(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Get Min", "Record Level" })
        { }

        public const string FuncName = "aggmin";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Min(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // The record-level flag is args[1] tested with TrueArgRegex when both arguments
                // are present. Otherwise it falls back to IsAggregateRecordLevel.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
