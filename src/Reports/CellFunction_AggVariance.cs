/*
 * Defines the aggvariance cell function. It builds a variance CellAggMethod for one field, and its
 * optional second argument chooses the population form and is also tested as the record-level
 * flag.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggVariance : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggVariance(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Calculate Variance", "Record Level" })
        { }

        public const string FuncName = "aggvariance";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            var isPopulation = false;
            if (args.Length > 1)
            {
                // The match is case-insensitive and trimmed, so "POPULATION" sets isPopulation
                // while any other text leaves it false.
                isPopulation = args[1].ToLower().Trim() == "population";
            }
            return new CellAggMethod_Variance(this.pageInfo, new[] { args[0] }, variableCollection, isPopulation)
            {
                // MaxArgs is two, so args[1] feeds both the population test above and this
                // TrueArgRegex test.
                HasKeyFreeAggregate =
                    args.Length == this.MaxArgs
                        ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                        : pageInfo.SetupData.General.IsAggregateRecordLevel
            };
        }
    }
}
