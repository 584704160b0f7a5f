/*
 * Finds aggregate function calls (the built-in names plus the page's custom aggregates) in cell
 * formulas or text and turns each one into a CellAggFunction entry in this collection, returning
 * the text with each call tokenized. The regex is rebuilt from pageInfo's function names on each
 * request, and the compiled result is shared across instances through a static cache keyed by the
 * name alternation. AddVariablesFromText is the main path: it matches calls and rejects nested
 * aggregates. It then parses each call with wrFormula, rebuilds the argument expressions from the
 * parse tree and asks the matched CellFunction_Aggregate for its method. The static helpers map
 * between aggregate names and CellAggFunction.AggMethod values, and test formulas for aggregate
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Infragistics.WebUI.CalcEngine;
using Infragistics.WebUI.UltraWebCalcManager;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellAggFunctionCollectionBuilder : CellVariableCollectionBuilder
    {
        private const string FuncAggSum = "aggsum";
        private const string FuncAggAvg = "aggavg";
        private const string FuncAggMin = "aggmin";
        private const string FuncAggMax = "aggmax";
        private const string FuncAggCnt = "aggcount";
        private const string FuncAggDCnt = "aggdistinctcount";
        private const string FuncRunSum = "runningsum";
        private const string FuncSum = "sum";
        private const string FuncAvg = "avg";
        private const string FuncMin = "min";
        private const string FuncMax = "max";
        private const string FuncCnt = "count";
        private const string FuncDCnt = "distinctcount";
        private const string FuncAggVariance = "aggvariance";
        private const string FuncAggStandardDeviation = "aggstandarddeviation";
        private const string FuncAggMedian = "aggmedian";
        private const string FuncAggMode = "aggmode";

        /// <summary>
        /// Every built-in name, in lower case. GetFuncNames joins these into the regex alternation
        /// and GetFunctionDictionary uses them as keys, so a name added here reaches both. It gets
        /// an AggMethod in GetMethodFromTextAndVerifyAgg and GetAggMethodText only if those
        /// switches also get a case for it.
        /// </summary>
        private static readonly string[] builtInFunctionNames = {
            FuncAggSum, FuncAggAvg, FuncAggMin, FuncAggMax, FuncAggCnt, FuncAggDCnt, FuncRunSum,
            FuncSum, FuncAvg, FuncMin, FuncMax, FuncCnt, FuncDCnt,
            FuncAggVariance, FuncAggStandardDeviation, FuncAggMedian, FuncAggMode
        };
        /// <summary>
        /// Filled on first use by GetFunctionDictionary from this builder's pageInfo and then
        /// reused for the builder's lifetime, so custom aggregates added later are not seen by this
        /// instance.
        /// </summary>
        private Dictionary<String, string[]> aggFunctionDictionary;
        private CellVariableCollection variableCollection;

        /// <summary>
        /// Keyed by the full "(name|name|...)" string, so pages whose custom aggregate lists differ
        /// get separate compiled regexes, while pages with the same list share one.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, Regex> aggFunctionRegexCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, Regex>();
        /// <summary>
        /// Builds "(aggsum|aggavg|...|aggmode" followed by each custom aggregate name in lower
        /// case, closed with ")"; the result is both the regex alternation and the cache key.
        /// </summary>
        private static string GetFuncNames(PageInfo pageInfo)
        {
            var functionNameList = "(" + string.Join("|", builtInFunctionNames);
            // Add user-defined aggregate functions
            foreach (var udf in pageInfo.SetupData.Functions.ToList().FindAll(f => f.IsCustomAggregate))
            {
                functionNameList += "|" + udf.Name.ToLower();
            }
            functionNameList += ")";
            return functionNameList;
        }
        /// <summary>
        /// The string[] values are always empty; the dictionary is passed to GetFormulaParser in
        /// AddVariablesFromText. A custom aggregate whose lower-cased name equals a built-in name
        /// or another custom name makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private Dictionary<string, string[]> GetFunctionDictionary()
        {
            if (aggFunctionDictionary == null)
            {
                aggFunctionDictionary = new Dictionary<string, string[]>();
                foreach (var function in builtInFunctionNames)
                {
                    aggFunctionDictionary.Add(function, new string[0]);
                }
                // Add user-defined aggregate functions
                foreach (var udf in pageInfo.SetupData.Functions.ToList().FindAll(f => f.IsCustomAggregate))
                {
                    aggFunctionDictionary.Add(udf.Name.ToLower(), new string[0]);
                }
            }
            return aggFunctionDictionary;
        }
        /// <summary>
        /// The aggfunc group captures the name and aggdata captures the argument text. The
        /// balancing group BR pushes on each "(" and pops on each ")", and a pop on an empty stack
        /// fails, so aggdata stops at the ")" that closes the call. Example: in "aggsum(max(a,b)) +
        /// aggsum(c)" the first match has aggdata "max(a,b)" and the second has "c". IgnoreCase
        /// lets "AggSum(" match too, and a one-second timeout bounds each match.
        /// </summary>
        public static Regex GetAggFuncRegex(PageInfo pageInfo)
        {
            var functionNameList = GetFuncNames(pageInfo);

            Regex exp;
            if (!aggFunctionRegexCache.TryGetValue(functionNameList, out exp))
            {
                exp = new Regex(@"\b(?<aggfunc>" + functionNameList + 
                                @")\s*\((?<aggdata>((?<BR>\()|(?<-BR>\))|[^()]*)+)\)", 
                                RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
                // If two threads build the same key at once, both compile, TryAdd keeps the first,
                // and the other caller still returns its own usable instance.
                aggFunctionRegexCache.TryAdd(functionNameList, exp);
            }
            return exp;
        }

        /// <summary>
        /// Returns the method of the first aggregate call whose argument text equals aggCheck,
        /// ignoring case. The short names (sum, avg, ...) and custom aggregates have no case in the
        /// switch, so their matches are passed over. None comes back when nothing qualifies, and
        /// runningsum reports Sum.
        /// </summary>
        public static CellAggFunction.AggMethod GetMethodFromTextAndVerifyAgg(string text, string aggCheck, PageInfo pageInfo)
        {
            var matchList = AggFunctionParser.Matches(pageInfo, text);
            foreach (AggFunctionMatch match in matchList)
            {
                string matchFunc = match.FuncName.ToLower();
                if (String.Compare(match.Data, aggCheck, true) != 0)
                    continue;

                switch (matchFunc)
                {
                    case FuncAggAvg:
                        return CellAggFunction.AggMethod.Average;
                    case FuncAggMax:
                        return CellAggFunction.AggMethod.Max;
                    case FuncAggMin:
                        return CellAggFunction.AggMethod.Min;
                    case FuncAggSum:
                    case FuncRunSum:
                        return CellAggFunction.AggMethod.Sum;
                    case FuncAggCnt:
                        return CellAggFunction.AggMethod.Count;
                    case FuncAggDCnt:
                        return CellAggFunction.AggMethod.DistinctCount;
                    case FuncAggVariance:
                        return CellAggFunction.AggMethod.Variance;
                    case FuncAggStandardDeviation:
                        return CellAggFunction.AggMethod.StandardDeviation;
                    case FuncAggMedian:
                        return CellAggFunction.AggMethod.Median;
                    case FuncAggMode:
                        return CellAggFunction.AggMethod.Mode;
                }
            }
            return CellAggFunction.AggMethod.None;
        }

        /// <summary>
        /// Cells that are not formulas never count. With excludeMinMax, only aggmax and aggmin are
        /// skipped; the short min and max names still return true.
        /// </summary>
        public static bool ContainsAggFunctions(PageInfo pageInfo, Cell cell, Boolean excludeMinMax = false)
        {
            if (!cell.IsFormula)
                return false;
            
            var matchList = AggFunctionParser.Matches(pageInfo, cell.Text);
            foreach (AggFunctionMatch match in matchList)
            {
                string matchFunc = match.FuncName.ToLower();
                if (excludeMinMax && (matchFunc == FuncAggMax || matchFunc == FuncAggMin))
                    continue;

                return true;
            }
            return false;
        }

        /// <summary>
        /// The base builder gets pageInfo and the "atok!:" string. variableCollection is kept for
        /// GetCellAggMethod and for running-sum resets.
        /// </summary>
        public CellAggFunctionCollectionBuilder(PageInfo pageInfo, CellVariableCollection variableCollection)
            :
            base(pageInfo, "atok!:")
        {
            this.variableCollection = variableCollection;
        }

        /// <summary>
        /// When a cell is given, cellText collects the cell's own aggregate calls, so the nth call
        /// found in text can be paired with the nth source text. Calls whose GetCellAggMethod
        /// returns null are left as written in the returned text.
        /// </summary>
        public override string AddVariablesFromText(string text, Cell cell = null)
        {
            List<String> cellText = null;
            
            if (cell != null)
            {
                cellText = new List<string>();
                // A cell that is both a data cell and an autosum cell contributes its whole text
                // as the single source entry.
                if (cell.DataFlag && cell.SumFlag)
                {
                    cellText.Add(cell.Text);
                }
                else
                {
                    var inner = cell.Text;
                    if (cell.SumFlag)
                    {
                        if (string.IsNullOrEmpty(inner) && string.IsNullOrEmpty(text))
                            return "";
                        // Substring(1) drops the first character, so "=a+b" becomes
                        // "=aggsum(a+b)".
                        inner = "=" + FuncAggSum + "(" + inner.Substring(1) + ")";
                    }
                    // Any failure while matching the inner text is reported as the
                    // FormulaParseError user message, carrying that text.
                    try
                    {
                        var matchList = AggFunctionParser.Matches(pageInfo, inner);
                        foreach (var match in matchList)  // Leave aggregates in their original inner function
                        {
                            cellText.Add(match.Value);
                        }
                    }
                    catch (Exception)
                    {
                        throw new WrUserMessage("FormulaParseError", WrUserMessageType.Id, pageInfo, inner);
                    }
                }
            }
            // index counts the matches in text, so cellText[index] is the source text of the call
            // with the same position.
            int index = -1;
            var newValue = text;

            var matches = AggFunctionParser.Matches(pageInfo, text);
            foreach (AggFunctionMatch match in matches)
            {
                index++;
                string dataString = match.Data;
                // An aggregate call inside another aggregate's arguments is rejected; for example,
                // "aggsum(aggmax(x))" throws here.
                if (AggFunctionParser.IsMatch(pageInfo, dataString))
                {
                    if (cell == null)
                    {
                        // We must be in text, so this is a report-level aggfunc, which is currently disallowed.  We don't
                        // need to display a message in a cell
                        throw new WrUserMessage(pageInfo.LanguageDict.GetInfo("ExecuteAggInAggGenericMsg").Html);
                    }
                    throw new WrUserMessage(string.Format(pageInfo.LanguageDict.GetInfo("ExecuteAggInAggCellMsg").Html, cell.RefString));
                }

                // The short names (sum, avg, min, max, count, distinctcount) have no function of
                // their own: they run as the aggregate of the same name with the agg prefix.
                var aggCall = new[] { FuncSum, FuncAvg, FuncMin, FuncMax, FuncCnt, FuncDCnt }.Contains(match.FuncName.ToLower()) ? "agg" + match.Value : match.Value;
                // For example, "sum(x)" is parsed as "aggsum(x)", while match.Value keeps the
                // original text for tokenizing.
                var formula = new wrFormula(aggCall);
                // The same function list is registered on the formula and searched below for the
                // root function.
                var registeredFunctions = CellFunction.CreateFunctionList(pageInfo, aggCall);
                foreach (var function in registeredFunctions)
                {
                    formula.RegisterFunction(function);
                }
                if (formula.HasSyntaxError)
                {
                    // Syntax errors are reported with the offending call text as a prefix.
                    throw new WrUserMessage(match.Value + ": " + formula.SyntaxError);
                }
                var formulaParser = formula.GetFormulaParser(GetFunctionDictionary());
                // The root node names the called function (in lower case; a custom aggregate keeps
                // its own case); a function that is not a CellFunction_Aggregate gives null here
                // and the next lines throw.
                var aggFunction = registeredFunctions.ToList().Find(f => string.Equals(f.Name, formulaParser.Ast.Root.Name, StringComparison.OrdinalIgnoreCase)) as CellFunction_Aggregate;
                // Each top-level argument is turned back into expression text; for example, a tree
                // for x*2 becomes "(x* 2)".
                var formulaArgs = formulaParser.Ast.Root.Children.Select(c => GetFormulaArgExpressions(c)).ToArray();
                var cellAggMethod = aggFunction.GetCellAggMethod(pageInfo, formulaArgs, this.variableCollection);

                // A null method means this call produces no aggregate entry.
                if (cellAggMethod != null)
                {
                    // Autosum cells accept only methods that can aggregate data; otherwise
                    // ExecuteInvalidAutoSumInCellMsg names the cell.
                    if (cell != null && cell.SumFlag && !cellAggMethod.CanAggregateData)
                    {
                        throw new WrUserMessage(string.Format(pageInfo.LanguageDict.GetInfo("ExecuteInvalidAutoSumInCellMsg").Html, cell.RefString));
                    }
                    // Null when no cell was given or when the cell held fewer calls than text.
                    var sourceCellText = cellText == null || cellText.Count <= index ? null : cellText[index];
                    CellAggFunction cellAggFunction;
                    // Running sums reset on the field the function names and use
                    // variableCollection; every other aggregate resets by section.
                    if (aggFunction is CellFunction_AggRunningSum)
                    {
                        cellAggFunction = new CellManualResetAggFunction(this.pageInfo, match.Value, UniqueToken, cellAggMethod, sourceCellText, ((CellFunction_AggRunningSum)aggFunction).FieldToReset, this.variableCollection);
                    }
                    else
                    {
                        cellAggFunction = new CellSectionResetAggFunction(this.pageInfo, match.Value, UniqueToken, cellAggMethod, sourceCellText);
                    }
                    this.Add(cellAggFunction);
                    // Each entry tokenizes the running newValue, so replacements from earlier
                    // matches are kept.
                    newValue = cellAggFunction.Tokenize(newValue);

                    // True when any argument is exactly "#REF!".
                    if (formulaArgs.Contains(@"#REF!"))
                    {
                        // If we are applying aggregates to Ref! cells, we want to set
                        // the cell text to Ref! so that the report does not crash
                        // when we see what the aggregates of text cells are.  Known limit:
                        // if we're using #REF! in a formula other than an aggregate,
                        // the error does not display.
                        if (cell != null)
                            cell.Type = CellType.Text;
                        newValue = "#REF!";
                    }
                }
            }
            return newValue;
        }

        /// <summary>
        /// Tokens become their names and a single-child "-" or "-()" becomes "-(x)". Other
        /// operators join their children with the operator followed by a space inside parentheses,
        /// so a + b gives "(a+ b)", and function nodes give "name(a, b)". For example, f(x, -y)
        /// gives "f(x, -(y))".
        /// </summary>
        private static string GetFormulaArgExpressions(TreeNode<string> root)
        {
            if (root.Type == TreeNodeType.Token)
                return root.Name;
            
            if (Data.FormulaDataTypeParser.IsOperatorFunction(root.Name))
            {
                if (root.Name == "-" || root.Name == "-()")
                {
                    if (root.Children.Count == 1)
                        return "-(" + GetFormulaArgExpressions(root.Children[0]) + ")";
                }
            
                return "(" + string.Join(root.Name + ' ', root.Children.Select(c => GetFormulaArgExpressions(c))) + ")";
            }
            else
            {
                return root.Name + "(" + string.Join(", ", root.Children.Select(c => GetFormulaArgExpressions(c))) + ")";            
            }
        }
        /// <summary>
        /// Nothing is left to do when the collection is finished; every entry is added as
        /// AddVariablesFromText parses it.
        /// </summary>
        public override void FinalizeCollection()
        {

        }

        /// <summary>
        /// Maps the other way from GetMethodFromTextAndVerifyAgg and always gives the agg-prefixed
        /// name (Sum gives aggsum, never runningsum). None, or any value not listed, throws.
        /// </summary>
        public static string GetAggMethodText(CellAggFunction.AggMethod aggMethod)
        {
            switch (aggMethod)
            {
                case CellAggFunction.AggMethod.Average:
                    return FuncAggAvg;
                case CellAggFunction.AggMethod.Count:
                    return FuncAggCnt;
                case CellAggFunction.AggMethod.DistinctCount:
                    return FuncAggDCnt;
                case CellAggFunction.AggMethod.Max:
                    return FuncAggMax;
                case CellAggFunction.AggMethod.Min:
                    return FuncAggMin;
                case CellAggFunction.AggMethod.Sum:
                    return FuncAggSum;
                case CellAggFunction.AggMethod.Variance:
                    return FuncAggVariance;
                case CellAggFunction.AggMethod.StandardDeviation:
                    return FuncAggStandardDeviation;
                case CellAggFunction.AggMethod.Median:
                    return FuncAggMedian;
                case CellAggFunction.AggMethod.Mode:
                    return FuncAggMode;
                default:
                    throw new Exception("Unsupported agg method type: " + aggMethod.ToString());
            }
        }
    }
}
