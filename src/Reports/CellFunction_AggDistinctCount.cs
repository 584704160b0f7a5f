/*
 * Defines the aggdistinctcount cell function. It takes a field, an optional record-level flag and
 * an optional include-nulls flag, and configures a distinct-count CellAggMethod from up to three
 * arguments.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggDistinctCount : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggDistinctCount(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 3, new[] { "Field to Count", "Record Level", "Include Nulls" })
        { }

        public const string FuncName = "aggdistinctcount";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            var method = new CellAggMethod_DistinctCount(this.pageInfo, new[] { args[0] }, variableCollection);
            // Any second argument sets the record-level flag, even when a third is present. This
            // differs from the two-argument functions, which test args.Length == MaxArgs.
            method.HasKeyFreeAggregate = args.Length > 1
                                             ? TrueArgRegex.IsMatch(args[1])
                                             : pageInfo.SetupData.General.IsAggregateRecordLevel;
            // With fewer than three arguments, IncludeNulls keeps whatever default
            // CellAggMethod_DistinctCount gives it.
            if (args.Length > 2)
            {
                method.IncludeNulls = TrueArgRegex.IsMatch(args[2]);
            }
            return method;
        }
    }
}
