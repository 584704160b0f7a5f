/*
 * Defines the aggstandarddeviation cell function, which builds a standard-deviation CellAggMethod
 * for one field. Its optional second argument both selects the population form and is tested as
 * the record-level flag.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggStandardDeviation : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggStandardDeviation(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new[] { "Field to Calculate Standard Deviation", "Record Level" })
        { }

        public const string FuncName = "aggstandarddeviation";

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            var isPopulation = false;
            if (args.Length > 1)
            {
                // Matching ignores case and surrounding spaces, so " Population " counts, and any
                // other value leaves isPopulation false.
                isPopulation = args[1].ToLower().Trim() == "population";
            }
            return
                new CellAggMethod_StandardDeviation(this.pageInfo, new[] { args[0] }, variableCollection, isPopulation)
                {
                    // MaxArgs is two, so the same args[1] also decides record level. "population"
                    // gives record level only if it also matches TrueArgRegex.
                    HasKeyFreeAggregate = args.Length == this.MaxArgs
                                              ? TrueArgRegex.IsMatch(args[this.MaxArgs - 1])
                                              : pageInfo.SetupData.General.IsAggregateRecordLevel
                };
        }
    }
}
