/*
 * Defines the aggsum cell function, which takes a field plus an optional record-level flag. It
 * returns a sum CellAggMethod built from args[0].
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggSum : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggSum(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Sum", "Record Level" })
        { }

        public const string FuncName = "aggsum";

        private string fieldToReset;
        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Sum(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // The flag is taken from args[1] via TrueArgRegex when two arguments are given.
                // With one argument, IsAggregateRecordLevel from the setup data applies.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
