/*
 * Wraps a user-defined function as a formula function that can also act as an aggregate. The
 * constructor prepares either an invokable method or compiled program code once, and Evaluate pops
 * the arguments, runs whichever was prepared and turns a JScript date result into a DateTime.
 * GetCellAggMethod hands the function to CellAggMethod_UDF when it is used as an aggregate.
 */
using System.Linq;
using System;
using Infragistics.WebUI.CalcEngine;
using Microsoft.JScript;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Reports
{
    public class CellFunction_UDF : CellFunction_Aggregate
    {
        // Constructor method
        public CellFunction_UDF(PageInfo pageInfo, UdfFunction function)
            : base(pageInfo, function.Name, function.MinArguments, function.MaxArguments, null)
        {
            // Setup happens once per instance. An invoke-style function looks up a MethodObject by
            // ConnStr; any other compiles ProgramCode after setup parameter values are substituted
            // into it.
            this.function = function;
            try
            {
                if (this.function.IsInvoke)
                {
                    method = MethodObject.GetMethod(this.pageInfo, this.function.ConnStr);
                }
                else
                {
                    compiler = CompilerBase.GetCompiler(pageInfo, function.Language,
                                                        pageInfo.SetupData.Parameters.SetValues(function.ProgramCode, true),
                                                        function.IsCustomAggregate, function.References.ToArray(),
                                                        function.Namespaces.ToArray(), false);
                }
            }
            catch (Exception e)
            {
                // The error is kept rather than thrown, so construction succeeds and the failure
                // shows up at every evaluation.
                exception = e;
            }
        }

        private CompilerBase compiler;
        private MethodObject method;
        private UdfFunction function;
        private Exception exception;

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // Rethrowing the stored setup error sends control to the catch, so each call
                // returns that error's message as its value.
                if (exception != null)
                {
                    throw (exception);
                }
                var args = new object[argumentCount];
                // The last argument sits on top of the stack, so filling from the end keeps call
                // order. For example, f(1,2,3) pops 3 into args[2] first.
                for (var i = argumentCount - 1; i >= 0; i--)
                {
                    args[i] = numberStack.Pop().Value;
                }
                object result;
                if (function.IsInvoke)
                {
                    // Only the member prepared for this IsInvoke value in the constructor is used
                    // here.
                    result = method.Invoke(function.MethodName, args, true);
                }
                else
                {
                    result = compiler.Evaluate(args, true);
                }
                // The type is matched by name: Mono has no Microsoft.JScript, so the
                // conversion stays in a method of its own that only a JScript date reaches.
                if (result != null && result.GetType().FullName == "Microsoft.JScript.DateObject")
                {
                    result = FromJScriptDate(result);
                }
                return new UltraCalcValue(result);
            }
            catch (Exception ex)
            {
                return new UltraCalcValue(ex.Message);
            }
        }

        private static DateTime FromJScriptDate(object result)
        {
            // The JScript date number is scaled by 10000 and shifted by a fixed tick offset to
            // build the DateTime ticks. The result has DateTimeKind.Unspecified.
            var secs = Microsoft.JScript.Convert.ToNumber((DateObject)result) * 10000;
            return new DateTime((long)secs + 621355968000000000L);
        }

        public override CellAggMethod GetCellAggMethod(PageInfo pageInfo, string[] args,
                                                       CellVariableCollection variableCollection)
        {
            // When every allowed argument is supplied, the last one is the record-level flag and
            // is dropped from the fields passed to CellAggMethod_UDF.
            var isKeyFree = args.Length == this.MaxArgs;
            // Unlike the built-in aggregates, the setup default is ORed in, so a true
            // IsAggregateRecordLevel makes the aggregate record level even when the flag argument
            // is false.
            return new CellAggMethod_UDF(this.pageInfo, (isKeyFree)? args.Take(args.Length - 1).ToArray() : args, variableCollection, function)
                       {
                           HasKeyFreeAggregate =
                               (isKeyFree && TrueArgRegex.IsMatch(args[this.MaxArgs - 1])) ||
                               pageInfo.SetupData.General.IsAggregateRecordLevel
                       };
        }
    }
}
