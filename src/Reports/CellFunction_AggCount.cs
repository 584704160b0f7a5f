/*
 * Defines the aggcount cell function, which counts a field's values per category. It returns a
 * counting CellAggMethod for args[0], with an optional record-level flag as the second argument.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggCount : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggCount(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field in Category to Count", "Record Level" })
        { }

        public const string FuncName = "aggcount";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            return new CellAggMethod_Count(this.pageInfo, new[] { args[0] }, variableCollection)
            {
                // Example: ("Id", "true") gives a record-level count if "true" matches
                // TrueArgRegex, while ("Id") takes IsAggregateRecordLevel from the setup data.
                HasKeyFreeAggregate = args.Length == this.MaxArgs
                                          ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                          : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
