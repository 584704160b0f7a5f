/*
 * Defines the runningsum cell function, a running total built on the plain sum method. Its second
 * argument can be either a reset field or a record-level flag, and the chosen reset field is
 * exposed through FieldToReset.
 */
using Infragistics.WebUI.CalcEngine;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_AggRunningSum : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_AggRunningSum(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 3, new[] { "Field to Sum", "Field to Reset", "Record Level" })
        { }

        public const string FuncName = "runningsum";
        /// <summary>
        /// Cleared and set again on each GetCellAggMethod call, so it reflects the arguments of the
        /// most recent call.
        /// </summary>
        private string fieldToReset;

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            // The reset field is not passed to the sum method; callers read it from FieldToReset.
            var method = new CellAggMethod_Sum(this.pageInfo, new[] { args[0] }, variableCollection);

            fieldToReset = null;
            if (args.Length > 1)
            {
                // With two arguments, a value that matches BooleanArgRegex is the record-level
                // flag and anything else is the reset field. With three arguments, the second is
                // always the reset field.
                if (args.Length == 3 ||
                    !(CellFunction.BooleanArgRegex.IsMatch(args[1])))
                {
                    fieldToReset = args[1];
                }
            }
            // Example: ("Amount", "true") has no reset field and is record level if "true" matches
            // TrueArgRegex. ("Amount", "Region") resets on Region and uses the setup default.
            // ("Amount", "Region", "true") reads the flag from the last argument.
            method.HasKeyFreeAggregate = args.Length == 3 ||
                                         (args.Length == 2 && CellFunction.BooleanArgRegex.IsMatch(args[1]))
                                             ? CellFunction.TrueArgRegex.IsMatch(args[args.Length - 1])
                                             : pageInfo.SetupData.General.IsAggregateRecordLevel;

            return method;
        }

        public string FieldToReset
        {
            get { return fieldToReset; }
        }
    }
}
