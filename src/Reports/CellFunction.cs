/*
 * Supplies report formula functions to the calc engine's user-defined function mechanism.
 * CreateFunctionList scans a formula's text for names followed by parentheses and builds one
 * CellFunction per distinct recognised name, falling back to the setup's user-defined functions.
 * ReplaceStaticFunctions rewrites newline() calls into a quoted literal. Each subclass passes its
 * name and argument limits to the base constructor; its Evaluate pops its arguments off the
 * engine's number stack, last argument first, and returns one value. Instances share the PageInfo
 * given at construction and read culture, language strings, filters and setup from it.
 */
using Infragistics.WebUI.CalcEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{

    /// <summary>
    /// Base for every report function: holds the shared PageInfo and reports the fixed name,
    /// argument limits and argument names given at construction to the calc engine. Subclasses
    /// supply only Evaluate.
    /// </summary>
    public abstract class CellFunction : UltraCalcUserDefinedFunction
    {
        /// <summary>
        /// Shared page context handed to each function by CreateFunctionList; subclasses read
        /// culture, language dictionary, report filters and setup data from it while evaluating.
        /// </summary>
        protected PageInfo pageInfo;
        private string name;
        private int minArgs;
        private int maxArgs;
        /// <summary>
        /// Returned by both ArgList and ArgDescriptors, so the same array serves as argument names
        /// and descriptions.
        /// </summary>
        private string[] argList;

        /// <summary>
        /// Matches only the word newline, case-insensitively and at a word boundary, immediately
        /// followed by an empty pair of parentheses; newline(x) or anewline() do not match.
        /// </summary>
        private static Regex StaticFuncRegex = new Regex(@"\b(?<statfunc>(newline))\(\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Returns the text with every newline() call replaced by the marker text wrapped in single
        /// quotes, so the call becomes a string literal in the formula; all other text is
        /// unchanged.
        /// </summary>
        public static string ReplaceStaticFunctions(PageInfo pageInfo, string text)
        {
            // The evaluator re-checks the captured name even though the pattern captures nothing
            // else, and returns the match unchanged for any other name.
            text = StaticFuncRegex.Replace(text, (match) => {
                if (match.Groups["statfunc"].Value.ToLower() == "newline")
                {
                    return "'!nl!'";
                }
                return match.Value;
            });

            
            return text;
        }

        /// <summary>
        /// Matches a word only when a parenthesised argument list follows it; the list sits inside
        /// a lookahead, so only the name is consumed and names nested inside the arguments are also
        /// found, e.g. bold(isnull(x)) yields bold and isnull. The BR balancing group tracks nested
        /// parentheses, and the five-second timeout bounds the backtracking that unbalanced input
        /// can cause.
        /// </summary>
        private static Regex FuncRegex = new Regex(@"\b\w+(?=\(((?<BR>\()|(?<-BR>\))|[^()]*)+\))", RegexOptions.IgnoreCase | RegexOptions.Compiled, new TimeSpan(0,0,5));
        /// <summary>
        /// Returns one function object per distinct recognised function name in the text. Names are
        /// lowercased, so BOLD( and bold( share one instance, and names that match neither a
        /// built-in nor a qualifying user-defined function are dropped without error.
        /// </summary>
        public static IList<CellFunction> CreateFunctionList(PageInfo pageInfo, string text)
        {
            try
            {
                IList<CellFunction> list = new List<CellFunction>();
                // Keyed by lowercase name, so a function called several times in a formula is
                // created once and the returned list has no duplicates.
                Dictionary<string, CellFunction> dict = new Dictionary<string, CellFunction>();
                foreach (Match match in FuncRegex.Matches(text))
                {
                    // Lowercasing here makes the switch below case-insensitive; every case label
                    // is lowercase.
                    string funcName = match.Value.ToLower();
                    if (!dict.ContainsKey(funcName))
                    {
                        switch (funcName)
                        {
                            case CellFunction_IsNull.FuncName: dict.Add(CellFunction_IsNull.FuncName, new CellFunction_IsNull(pageInfo)); break;
                            case CellFunction_Bold.FuncName: dict.Add(CellFunction_Bold.FuncName, new CellFunction_Bold(pageInfo)); break;
                            case CellFunction_Italic.FuncName: dict.Add(CellFunction_Italic.FuncName, new CellFunction_Italic(pageInfo)); break;
                            case CellFunction_Underline.FuncName: dict.Add(CellFunction_Underline.FuncName, new CellFunction_Underline(pageInfo)); break;
                            case CellFunction_Switch.FuncName: dict.Add(CellFunction_Switch.FuncName, new CellFunction_Switch(pageInfo)); break;
                            case CellFunction_Now.FuncName: dict.Add(CellFunction_Now.FuncName, new CellFunction_Now(pageInfo)); break;
                            case CellFunction_Today.FuncName: dict.Add(CellFunction_Today.FuncName, new CellFunction_Today(pageInfo)); break;
                            case CellFunction_DateTimeFormat1.FuncName: dict.Add(CellFunction_DateTimeFormat1.FuncName, new CellFunction_DateTimeFormat1(pageInfo)); break;
                            case CellFunction_TimeFormat1.FuncName: dict.Add(CellFunction_TimeFormat1.FuncName, new CellFunction_TimeFormat1(pageInfo)); break;
                            case CellFunction_GlobalDateTimeFormat.FuncName: dict.Add(CellFunction_GlobalDateTimeFormat.FuncName, new CellFunction_GlobalDateTimeFormat(pageInfo)); break;
                            case CellFunction_GlobalDateFormat.FuncName: dict.Add(CellFunction_GlobalDateFormat.FuncName, new CellFunction_GlobalDateFormat(pageInfo)); break;
                            case CellFunction_GlobalNumericFormat.FuncName: dict.Add(CellFunction_GlobalNumericFormat.FuncName, new CellFunction_GlobalNumericFormat(pageInfo)); break;
                            case CellFunction_FilterValue.FuncName: dict.Add(CellFunction_FilterValue.FuncName, new CellFunction_FilterValue(pageInfo)); break;
                            case CellFunction_LoadImage.FuncName: dict.Add(CellFunction_LoadImage.FuncName, new CellFunction_LoadImage(pageInfo)); break;
                            case CellFunction_LoadVideo.FuncName: dict.Add(CellFunction_LoadVideo.FuncName, new CellFunction_LoadVideo(pageInfo)); break;
                            case CellFunction_Hyperlink.FuncName: dict.Add(CellFunction_Hyperlink.FuncName, new CellFunction_Hyperlink(pageInfo)); break;
                            case CellFunction_ExcelFormula.FuncName: dict.Add(CellFunction_ExcelFormula.FuncName, new CellFunction_ExcelFormula(pageInfo)); break;
                            // These names are written as literals rather than class constants, so
                            // renaming one here changes the formula name it answers to.
                            case "striphtmltags": dict.Add("striphtmltags", new CellFunction_StripHtmlTags(pageInfo)); break;
                            case "cellvalue": dict.Add("cellvalue", new CellFunction_CellValue(pageInfo)); break;
                            case "getreportexecutehtml": dict.Add("getreportexecutehtml", new CellFunction_GetReportExecuteHtml(pageInfo)); break;
                            case "datarowcount": dict.Add("datarowcount", new CellFunction_DataRowCount(pageInfo)); break;
                            case "isnodataqualified": dict.Add("isnodataqualified", new CellFunction_IsNoDataQualified(pageInfo)); break;
                            case "pagenumber": dict.Add("pagenumber", new CellFunction_PageNumber(pageInfo)); break;
                            case "exporttype": dict.Add("exporttype", new CellFunction_ExportType(pageInfo)); break;
                            case "datecustomformat": dict.Add("datecustomformat", new CellFunction_DateCustomFormat(pageInfo)); break;
                            case "aggsum": dict.Add("aggsum", new CellFunction_AggSum(pageInfo)); break;
                            // The formula name runningsum maps to the AggRunningSum class, unlike
                            // the other agg-prefixed names.
                            case "runningsum": dict.Add("runningsum", new CellFunction_AggRunningSum(pageInfo)); break;
                            case "aggavg": dict.Add("aggavg", new CellFunction_AggAvg(pageInfo)); break;
                            case "aggmin": dict.Add("aggmin", new CellFunction_AggMin(pageInfo)); break;
                            case "aggmax": dict.Add("aggmax", new CellFunction_AggMax(pageInfo)); break;
                            case "aggcount": dict.Add("aggcount", new CellFunction_AggCount(pageInfo)); break;
                            case "aggdistinctcount": dict.Add("aggdistinctcount", new CellFunction_AggDistinctCount(pageInfo)); break;
                            case "aggvariance": dict.Add("aggvariance", new CellFunction_AggVariance(pageInfo)); break;
                            case "aggstandarddeviation": dict.Add("aggstandarddeviation", new CellFunction_AggStandardDeviation(pageInfo)); break;
                            case "aggmedian": dict.Add("aggmedian", new CellFunction_AggMedian(pageInfo)); break;
                            case "aggmode": dict.Add("aggmode", new CellFunction_AggMode(pageInfo)); break;
                            // Names not built in are looked up in the setup's user-defined
                            // functions, compared case-insensitively by lowercasing both sides.
                            default:
                                foreach (UdfFunction pageInfoUdfFunc in pageInfo.SetupData.Functions)
                                {
                                    if (pageInfoUdfFunc.Name.ToLower() == funcName)
                                    {
                                        // A function with the right name but another AvailableIn
                                        // value is skipped, so the search continues to later
                                        // entries with the same name.
                                        if (pageInfoUdfFunc.AvailableIn == UdfFunctionAvailableType.Formula || pageInfoUdfFunc.AvailableIn == UdfFunctionAvailableType.CustomAggregate)
                                        {
                                            dict.Add(funcName, new CellFunction_UDF(pageInfo, pageInfoUdfFunc));
                                            // Stops at the first qualifying function, so if
                                            // several share a lowercase name, the earliest in the
                                            // setup list is used.
                                            break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }

                // Copies the dictionary's values into the list the caller receives; the dictionary
                // itself is only used for de-duplication.
                foreach (CellFunction cellFunction in dict.Values)
                {
                    list.Add(cellFunction);
                }
                return list;
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout surfaces as a general exception with this user-facing message,
                // so callers see a formula parse error instead of a RegexMatchTimeoutException.
                throw new Exception("Formula Parse Error - Check for un-matched parentheses in function calls on the report.");
            }
        }

        /// <summary>
        /// minArgs and maxArgs bound how many arguments a call may pass; subclasses with optional
        /// arguments read the actual count from argumentCount in Evaluate.
        /// </summary>
        public CellFunction(PageInfo pageInfo, string name, int minArgs, int maxArgs, string[] argList)
        {
            this.pageInfo = pageInfo;
            this.name = name;
            this.minArgs = minArgs;
            this.maxArgs = maxArgs;
            this.argList = argList;
        }

        public override string Name
        {
            get { return name; }
        }

        public override int MinArgs
        {
            get { return minArgs; }
        }

        public override int MaxArgs
        {
            get { return maxArgs; }
        }

        public override string[] ArgList
        {
            get { return argList; }
        }
        public override string[] ArgDescriptors
        {
            get { return argList; }
        }

        /// <summary>
        /// Category and Description are both empty for every function.
        /// </summary>
        public override string Category
        {
            get { return ""; }
        }
        public override string Description
        {
            get { return ""; }
        }

        /// <summary>
        /// Full-string, case-insensitive match: true, TRUE, 1 and true() match, but yes or 2 do
        /// not.
        /// </summary>
        protected static Regex TrueArgRegex = new Regex(@"^(true|1|true\(\))$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Accepts the same true forms plus false, 0 and false(); any other text fails, which
        /// separates boolean-like arguments from other values.
        /// </summary>
        protected static Regex BooleanArgRegex = new Regex(@"^(true|1|true\(\)|false|false\(\)|0)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>
    /// Returns true when its single argument is null and false otherwise.
    /// </summary>
    public class CellFunction_IsNull : CellFunction
    {
        public const string FuncName = "isnull";
        public CellFunction_IsNull(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "text" })
        {
        }

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // Pop takes the only argument; IsNull reports whether the engine value holds no
                // data.
                bool isNull = numberStack.Pop().IsNull;
                return new UltraCalcValue(isNull);
            }
            catch (Exception e)
            {
                // Unlike its siblings, this function also logs the exception before returning its
                // message as the value.
                logger.Error("Exception in CellFunction_IsNull", e);
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_Bold : CellFunction
    {
        public const string FuncName = "bold";
        public CellFunction_Bold(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "text" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                UltraCalcValue value = numberStack.Pop();
                // Wraps the argument's text form in b tags; italic and underline below follow the
                // same pattern with i and u.
                return new UltraCalcValue(String.Format("<b>{0}</b>", value.ToString()));
            }
            catch (Exception e)
            {
                // On any failure the exception message becomes the cell's value instead of
                // propagating to the engine.
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_Italic : CellFunction
    {
        public const string FuncName = "italic";
        public CellFunction_Italic(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "text" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {   
                UltraCalcValue value = numberStack.Pop();
                return new UltraCalcValue(String.Format("<i>{0}</i>", value.ToString()));
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_Underline : CellFunction
    {
        public const string FuncName = "underline";
        public CellFunction_Underline(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "text" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {   
                UltraCalcValue value = numberStack.Pop();
                return new UltraCalcValue(String.Format("<u>{0}</u>", value.ToString()));
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    /// <summary>
    /// Picks a result by comparing a test value against condition/result pairs. Arguments are
    /// ordered test, default, then condition1, result1, condition2, result2 and so on.
    /// </summary>
    public class CellFunction_Switch : CellFunction
    {
        public const string FuncName = "switch";
        /// <summary>
        /// The upper limit of 1000 arguments allows up to 499 condition/result pairs after the test
        /// and default.
        /// </summary>
        public CellFunction_Switch(PageInfo pageInfo)
            : base(pageInfo, FuncName, 2, 1000, new string[] { "Returns a value which matches the particular condition" })
        {   
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            // An odd count cannot form whole pairs, so the language dictionary's invalid-switch
            // message is returned as HTML text and nothing is popped.
            if ((argumentCount % 2) != 0)
            {
                return new UltraCalcValue(pageInfo.LanguageDict.GetInfo("InvalidSwitchStatementMsg", false).Html);
            }            

            List<SwitchCondition> conditions = new List<SwitchCondition>();
            // Pops (argumentCount - 2) / 2 pairs from the top of the stack. Because the last
            // argument is on top, each pair's result is popped before its condition, and the pairs
            // arrive from last to first.
            for (int i = 2; i < argumentCount; i += 2)
            {
                conditions.Add(new SwitchCondition()
                {
                    value = numberStack.Pop(),
                    condition = numberStack.Pop()
                });
            }

            // After the pairs, the next pop is the second argument (default), then the first (test
            // value).
            UltraCalcValue val1 = numberStack.Pop();
            UltraCalcValue val2 = numberStack.Pop();
            // Walking the list backwards visits pairs in argument order. Example: switch(x,
            // "none", 1, "one", 2, "two") builds [(2,"two"), (1,"one")], so x = 1 is checked first
            // and returns "one"; x = 3 returns "none".
            for (int i = conditions.Count - 1; i >= 0; i--)
            {
                if (val2.IsSameValue(conditions[i].condition))
                {
                    return conditions[i].value;
                }
            }
            // No condition matched, or only the test and default were given, so the default is
            // returned.
            return val1;
        }

        private class SwitchCondition
        {
            public UltraCalcValue condition;
            public UltraCalcValue value;
        }
    }

    public class CellFunction_Today : CellFunction
    {
        public const string FuncName = "today";
        /// <summary>
        /// Captured once in the constructor, so every evaluation of this instance returns the same
        /// date even if the report runs past midnight.
        /// </summary>
        private DateTime today;
        public CellFunction_Today(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 1, new string[] { "Returns today's date" })
        {
            // DateTime.Now is converted to the client's time before storing, so the date reflects
            // the client's time zone rather than the server's.
            today = Utilities.ConvertToClientDateTime(pageInfo, DateTime.Now);
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // An optional argument chooses the format; with no argument nothing is popped and
                // the unformatted form is used.
                bool inFormattedFormat = (argumentCount > 0) ? numberStack.Pop().ToBoolean() : false;
                if (inFormattedFormat)
                {
                    // A true argument gives the page culture's short date pattern; otherwise the
                    // date's default ToString is used, which follows the current thread culture
                    // and includes a midnight time part.
                    return new UltraCalcValue(today.Date.ToString("d", pageInfo.CultureInfo.DateTimeFormat));
                }
                else
                {
                    return new UltraCalcValue(today.Date.ToString());
                }
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_Now : CellFunction
    {
        public const string FuncName = "now";
        /// <summary>
        /// Like today, fixed at construction in client time, so repeated evaluations of one
        /// instance return the same moment.
        /// </summary>
        private DateTime now;
        public CellFunction_Now(PageInfo pageInfo)
            : base(pageInfo, FuncName, 0, 1, new string[] { "Returns today's datetime" })
        {
            now = Utilities.ConvertToClientDateTime(pageInfo, DateTime.Now);
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                bool inFormattedFormat = (argumentCount > 0) ? numberStack.Pop().ToBoolean() : false;
                if (inFormattedFormat)
                {
                    // A true argument gives the page culture's full date/time pattern; the default
                    // branch uses a fixed invariant pattern with milliseconds, which does not
                    // change with culture.
                    return new UltraCalcValue(now.ToString("F", pageInfo.CultureInfo.DateTimeFormat));
                }
                else
                {
                    return new UltraCalcValue(now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_TimeFormat1 : CellFunction
    {
        public const string FuncName = "timeformat1";
        public CellFunction_TimeFormat1(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "date to format" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                // An empty argument yields an empty result without parsing.
                string dateTime = numberStack.Pop().ToString();

                string formattedDate = "";
                if (dateTime != "")
                {
                    var date = DateTime.Parse(dateTime);
                    // DateTime.Parse uses the current culture; the result is the twelve-hour time
                    // only, e.g. a value whose time is 14:05 gives 02:05 PM in an English culture.
                    // Unparseable text throws, and the catch returns the exception message.
                    formattedDate = date.ToString("hh:mm tt");
                }
                return new UltraCalcValue(formattedDate);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_DateTimeFormat1 : CellFunction
    {
        public const string FuncName = "datetimeformat1";
        public CellFunction_DateTimeFormat1(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "date to format" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                string dateTime = numberStack.Pop().ToString();
                string formattedDate = "";
                if (dateTime != "")
                {
                    // The date part is formatted by DataValue as a Date type, then the time is
                    // parsed separately and appended, so the argument must parse both ways.
                    var date = new DataValue(pageInfo, Constants.DataType.Date);
                    date.Value = dateTime;
                    DateTime time = DateTime.Parse(dateTime);
                    // The leading space in the pattern separates the appended time from the
                    // formatted date.
                    formattedDate = date.FormattedDataValue + time.ToString(" hh:mm tt");
                }
                return new UltraCalcValue(formattedDate);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_GlobalDateTimeFormat : CellFunction
    {
        public const string FuncName = "globaldatetimeformat";
        public CellFunction_GlobalDateTimeFormat(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "date to format" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                string dateTime = numberStack.Pop().ToString();
                string formattedDate = "";
                if (dateTime != "")
                {
                    // Same flow as globaldateformat below, but formatting through DataValue as the
                    // DateTime type, so any time part comes from DataValue's own formatting.
                    var dateVal = new DataValue(pageInfo, Constants.DataType.DateTime);
                    dateVal.Value = dateTime;
                    formattedDate = dateVal.FormattedDataValue;
                }
                return new UltraCalcValue(formattedDate);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_GlobalDateFormat : CellFunction
    {
        public const string FuncName = "globaldateformat";
        public CellFunction_GlobalDateFormat(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "date to format" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                string dateTime = numberStack.Pop().ToString();
                string formattedDate = "";
                if (dateTime != "")
                {
                    var dateVal = new DataValue(pageInfo, Constants.DataType.Date);
                    dateVal.Value = dateTime;
                    formattedDate = dateVal.FormattedDataValue;
                }
                return new UltraCalcValue(formattedDate);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_GlobalNumericFormat : CellFunction
    {
        public const string FuncName = "globalnumericformat";
        public CellFunction_GlobalNumericFormat(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "number to format" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                string number = numberStack.Pop().ToString();
                string formattedNumber = "";
                if (number != "")
                {
                    // When the helper reports failure, the raw input text is returned unchanged;
                    // on success its formatted output is returned.
                    if (!CellFormat.GetFormattedNumber(pageInfo, number, out formattedNumber))
                    {
                        return new UltraCalcValue(number);
                    }
                }
                return new UltraCalcValue(formattedNumber);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    public class CellFunction_FilterValue : CellFunction
    {
        public const string FuncName = "filtervalue";
        /// <summary>
        /// Accepts one to three arguments: a 1-based filter index, an optional 1-based value index
        /// and an optional flag selecting the calculated formatted value.
        /// </summary>
        public CellFunction_FilterValue(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 3, new string[] { "filter index", "value index" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                int filterIndex = 0;
                int valueIndex = 0;
                string value;
                // With two or three arguments a single filter value is returned; with one
                // argument, the else branch joins all of that filter's values.
                if (argumentCount == 2 || argumentCount == 3)
                {
                    // Arguments are popped last first: the optional flag, then the value index,
                    // then the filter index. Both indexes are shifted to 0-based, so
                    // filtervalue(2, 1) reads the first value of the second filter.
                    bool inWorkNotInWork = (argumentCount == 3) ? numberStack.Pop().ToBoolean() : false;
                    valueIndex = numberStack.Pop().ToInt() - 1;
                    filterIndex = numberStack.Pop().ToInt() - 1;
                    // Out-of-range indexes become readable messages returned as the cell's text
                    // instead of exceptions.
                    if (filterIndex < 0 || filterIndex >= pageInfo.Report.ExecFilters.Count)
                    {
                        value = "Filter index is out of range";
                    }
                    else if (valueIndex < 0 || valueIndex >= pageInfo.Report.ExecFilters[filterIndex].DataValues.Count)
                    {
                        value = "Filter value index is out of range";
                    }
                    else
                    {
                        // A true flag returns the value's calculated formatted form regardless of
                        // the filter's data type.
                        if (inWorkNotInWork)
                        {
                            value = pageInfo.Report.ExecFilters[filterIndex].DataValues[valueIndex].CalculatedFormattedValue;
                        }
                        else if (!inWorkNotInWork && pageInfo.Report.ExecFilters[filterIndex].DataType == Constants.DataType.Date)
                        {
                            // For date filters, the stored value is shaped by how the filter's
                            // column is typed: metadata on the filter's first entity decides,
                            // falling back to the global DateTimeTreatedAs setting, lowercased.
                            string dateSqlInWork = pageInfo.Report.ExecFilters[filterIndex].DataValues[valueIndex].StoredValue(true);

                            var dataValue = pageInfo.Report.ExecFilters[filterIndex].DataValues[valueIndex];
                            var filter = dataValue.GetFilter();
                            
                            string columnName = filter.ColumnName;
                            EntityColumnMetadata data;
                            // Reads Entities[0], so a filter with no entities throws here and the
                            // catch returns the exception message.
                            bool foundData = pageInfo.Report.ExecFilters[filterIndex].Entities[0].ColumnMetadatas.TryGetValue(columnName, out data);
                            string globalDateTimeTreatedAs = pageInfo.SetupData.General.DateTimeTreatedAs.ToString().ToLower();
                            string fieldType = (foundData) ? data.ColumnType : globalDateTimeTreatedAs;
                            switch(fieldType)
                            {
                                case "datetime":
                                    value = dateSqlInWork;
                                    break;
                                // A date-typed column keeps only the date part in yyyy-MM-dd form.
                                // TryParse's result is ignored, so unparseable text formats the
                                // default DateTime instead of failing.
                                case "date":
                                    DateTime dateValue;
                                    DateTime.TryParse(dateSqlInWork, out dateValue);
                                    value = dateValue.Date.ToString("yyyy-MM-dd");
                                    break;
                                // datetime and any unrecognised type both pass the stored value
                                // through unchanged.
                                default:
                                    value = dateSqlInWork;
                                    break;
                            }

                            return new UltraCalcValue(value);
                            
                        }
                        else 
                        {
                            value = pageInfo.Report.ExecFilters[filterIndex].DataValues[valueIndex].StoredValue(true);
                        }
                    }
                }
                else
                {
                    // One-argument form: only the filter index is on the stack.
                    valueIndex = 0;
                    filterIndex = numberStack.Pop().ToInt() - 1;
                    if (filterIndex < 0 || filterIndex >= pageInfo.Report.ExecFilters.Count)
                    {
                        value = "Filter index is out of range";
                    }
                    else
                    {
                        // Use all the values
                        Filter filter = pageInfo.Report.ExecFilters[filterIndex];
                        // If the filter's column is hidden in any of the filter's entities, the
                        // whole result is an empty string.
                        bool areAnyColumnsHidden = false;
                        foreach (string entityName in filter.EntityNames)
                        {
                            Entity ent = pageInfo.Report.EntitiesNoSchema.GetEntity(entityName, false, true);
                            if (!ent.IsVisibleColumn(filter.ColumnName, true, Entity.ColumnTypeFilter.Filters))
                            {
                                areAnyColumnsHidden = true;
                            }
                        }

                        if (areAnyColumnsHidden)
                        {
                            value = "";
                        }
                        else
                        {
                            // Joins every stored value with a comma and space, e.g. values A, B
                            // and C give "A, B, C"; a filter with no values gives an empty string.
                            System.Text.StringBuilder sbValues = new System.Text.StringBuilder("");
                            foreach (DataValue dataValue in filter.DataValues)
                            {
                                if (sbValues.Length > 0)
                                {
                                    sbValues.Append(", ");
                                }
                                sbValues.Append(dataValue.StoredValue(true)); 
                            }
                            value = sbValues.ToString();
                        }
                    }
                }
                return new UltraCalcValue(value);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    /// <summary>
    /// Carrier for loadimage's result, stored as the engine value's Value. hyperlink checks for
    /// this type to build an image link; ImageType stays at its enum default when no rule in
    /// loadimage applies.
    /// </summary>
    public class UdfLoadImageData
    {
        public string ImageTag;
        public UdfLoadImageType ImageType;
    };

    public class CellFunction_LoadImage : CellFunction
    {
        public const string FuncName = "loadimage";
        public CellFunction_LoadImage(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 1, new string[] { "image path" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                UdfLoadImageData data = new UdfLoadImageData();
                data.ImageTag = numberStack.Pop().ToString();
                // Classification order matters: an http or https prefix, even after leading
                // whitespace, wins over base64, and the configured prefix is applied only when
                // neither matches.
                if (HttpRegex.IsMatch(data.ImageTag))
                {
                    data.ImageType = UdfLoadImageType.Url;
                }
                else if (Base64Encoding.IsEncoded(data.ImageTag))
                {
                    // Base64-encoded text is marked as database image data; its tag keeps the
                    // encoded content.
                    data.ImageType = UdfLoadImageType.Db;
                }
                else if (!string.IsNullOrEmpty(pageInfo.SetupData.General.LoadImageFuncParamPrefix))
                {
                    // The configured prefix is joined to a relative tag and the URL check
                    // repeated, so a prefix that starts with http turns the combined path into a
                    // URL; otherwise the type stays unset.
                    data.ImageTag = Utilities.CombinePath(pageInfo.SetupData.General.LoadImageFuncParamPrefix, data.ImageTag);
                    if (HttpRegex.IsMatch(data.ImageTag))
                    {
                        data.ImageType = UdfLoadImageType.Url;
                    }
                }
                return new UltraCalcValue(data);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }

        private static Regex HttpRegex = new Regex(@"^\s*(http|https)://", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }


    /// <summary>
    /// Carrier for loadvideo's result: the video tag, whether it holds encoded database content,
    /// and the raw options text.
    /// </summary>
    class UdfLoadVideoData
    {
        public string VideoTag;
        public bool IsDbField = false;
        public string Options;

        /// <summary>
        /// Extracts a height from the options text, accepting height=240, height='240',
        /// height="240" or height: 240, case-insensitively; returns 0 when options are empty or no
        /// height is found.
        /// </summary>
        public int Height
        {
            get
            {
                if (string.IsNullOrEmpty(Options)) return 0;
                Match m = Regex.Match(Options, @"height\s*(?:=[\s'""]*(?<value>\d+)|:\s*(?<value>\d+))", RegexOptions.IgnoreCase);
                if (!m.Success) return 0;

                // The captured group holds only digits, so int.Parse fails only on numbers too
                // large for an int.
                return int.Parse(m.Groups["value"].Value);
            }
        }
    };

    public class CellFunction_LoadVideo : CellFunction
    {
        public const string FuncName = "loadvideo";
        public CellFunction_LoadVideo(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new string[] { "video path", "video params" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                UdfLoadVideoData data = new UdfLoadVideoData();

                // With two arguments the options are on top of the stack and must be popped before
                // the path.
                if (argumentCount == 2)
                {
                    data.Options = numberStack.Pop().ToString();
                }

                if (argumentCount >= 1)
                {
                    data.VideoTag = numberStack.Pop().ToString();
                }

                // Encoded content is flagged as a database field; otherwise the configured prefix,
                // if any, is joined to the path. Unlike loadimage, no URL check is made, so a
                // configured prefix is applied even to full URLs.
                if (Base64Encoding.IsEncoded(data.VideoTag))
                {
                    data.IsDbField = true;
                }
                else if (!string.IsNullOrEmpty(pageInfo.SetupData.General.LoadImageFuncParamPrefix))
                {
                    data.VideoTag = Utilities.CombinePath(pageInfo.SetupData.General.LoadImageFuncParamPrefix, data.VideoTag);
                }
                
                return new UltraCalcValue(data);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    /// <summary>
    /// Carrier for hyperlink's result: the target URL, the display text and, when the second
    /// argument came from loadimage, the image to show instead of text.
    /// </summary>
    class UdfHyperlinkData
    {
        public string Url;
        public string DisplayText;
        public UdfLoadImageData imageData;
    };

    public class CellFunction_Hyperlink : CellFunction
    {
        public const string FuncName = "hyperlink";
        public CellFunction_Hyperlink(PageInfo pageInfo)
            : base(pageInfo, FuncName, 1, 2, new string[] { "url, display text" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                UdfHyperlinkData data = new UdfHyperlinkData();
                // With two arguments the display value is on top of the stack, so it is popped
                // before the URL.
                if (argumentCount == 2)
                {
                    UltraCalcValue val2 = numberStack.Pop();
                    // A loadimage result as display argument makes an image link: the text is
                    // cleared and the image data is kept.
                    if (val2.Value is UdfLoadImageData)
                    {
                        data.DisplayText = "";
                        data.imageData = (UdfLoadImageData)val2.Value;
                    }
                    else
                    {
                        data.DisplayText = val2.ToString();
                    }
                    data.Url = numberStack.Pop().ToString().Trim();
                }
                else
                {
                    data.Url = numberStack.Pop().ToString().Trim();
                    data.DisplayText = data.Url;
                }
                if (data.Url.StartsWith("/") == false && Regex.IsMatch(data.Url, @"^\w+://") == false && data.Url.ToLower().StartsWith("mailto:") == false)
                {
                    data.Url = string.Format("http://{0}", data.Url);//used for the link navigation.
                }
                return new UltraCalcValue(data);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

    /// <summary>
    /// Carrier for excelformula's result, keeping the formula text in its own type so it can be
    /// told apart from ordinary text values.
    /// </summary>
    class UdfExcelFormula
    {
        public string FormulaText;

    }
    public class CellFunction_ExcelFormula : CellFunction
    {
        public const string FuncName = "excelformula";
        public CellFunction_ExcelFormula(PageInfo pageInfo) :
            base(pageInfo, FuncName, 1, 1, new string[] { "formula_text" })
        {
        }

        protected override UltraCalcValue Evaluate(UltraCalcNumberStack numberStack, int argumentCount)
        {
            try
            {
                UdfExcelFormula data = new UdfExcelFormula();
                data.FormulaText = numberStack.Pop().ToString();
                // Only one leading equals sign is removed: =SUM(A1:A3) becomes SUM(A1:A3), ==x
                // becomes =x, and empty text stays empty.
                if (data.FormulaText.Length > 0 && data.FormulaText[0] == '=')
                {
                    data.FormulaText = data.FormulaText.Substring(1);//remove the leading '=' if present.
                }
                return new UltraCalcValue(data);
            }
            catch (Exception e)
            {
                return new UltraCalcValue(e.Message);
            }
        }
    }

}
