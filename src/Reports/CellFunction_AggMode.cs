/*
 * Defines the aggmode cell function. It builds a mode CellAggMethod for the field in args[0] and
 * sets record level from an optional second argument or the setup default.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggMode : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggMode(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Calculate Mode", "Record Level" })
        { }

        public const string FuncName = "aggmode";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Mode(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // Only args[0] reaches the method as a field. The second argument, if present, is
                // just the record-level flag.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
