/*
 * Defines the aggmedian cell function. It wraps the field in args[0] in a median CellAggMethod and
 * sets record level from an optional second argument or the setup default.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggMedian : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggMedian(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Calculate Median", "Record Level" })
        { }

        public const string FuncName = "aggmedian";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Median(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // Two arguments: the flag is true only if args[1] matches TrueArgRegex. One
                // argument: the setup data decides.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
