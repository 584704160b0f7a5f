/*
 * Defines the aggmax cell function, which takes one field plus an optional record-level flag. It
 * returns a maximum CellAggMethod rather than computing a value in Evaluate.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggMax : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggMax(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Get Max", "Record Level" })
        { }

        public const string FuncName = "aggmax";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Max(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // The second argument, when given, decides record level through TrueArgRegex.
                // Otherwise the setup-wide IsAggregateRecordLevel is used.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
