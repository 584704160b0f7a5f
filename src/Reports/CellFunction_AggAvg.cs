/*
 * Defines the aggavg cell function, which takes a field and an optional record-level flag. It
 * builds an averaging CellAggMethod for the field instead of evaluating through the calc engine.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggAvg : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggAvg(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Average", "Record Level" })
        { }

        public const string FuncName = "aggavg";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Avg(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // The flag is read only when both arguments are given (MaxArgs is two) and must
                // match TrueArgRegex. With one argument, the report's setup default applies.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
