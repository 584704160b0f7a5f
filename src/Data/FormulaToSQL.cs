/*
 * Prepares report formulas for running as SQL. CanTranslateFormulaToSQL decides whether a formula
 * can be translated for the connected database, logging the reasons when it cannot. The other two
 * methods rewrite formula text: month-name arguments become their language-dictionary text, and
 * parameter placeholders become their current values.
 */
using System;
using System.Data.Common;
using System.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    public class FormulaToSQL
    {
        /// <summary>
        /// Format template that turns a SQL condition into a 1 or 0 value; string.Format with x
        /// &gt; 5 gives (CASE WHEN x &gt; 5 THEN 1 ELSE 0 END).
        /// </summary>
        public static string BooleanSQLString = "(CASE WHEN {0} THEN 1 ELSE 0 END)";

        public static bool CanTranslateFormulaToSQL(PageInfo pageInfo, CellFormula formula, DbConnect dbConnect, string formulaText)
        {
            Logger logger = Log.GetLogger("Lanvalin Logger");
            // Connections without a database configuration are reported as non-SQL sources and
            // never translate.
            if (dbConnect.HasDbConfig == false)
            {
                logger.WarnFormat("Cannot translate formula to SQL: Non-SQL data source detected");
                return false;
            }
            
            
            if (formula.HasSyntaxError)
            {
                logger.WarnFormat("Formula {0} has syntax error: {1}", formulaText, formula.SyntaxError);
                return false;
            }

            // Parsing against the connection's formula dictionary is what flags functions and
            // argument counts that this database cannot express.
            var f = formula.WrFormula.GetFormulaParser(dbConnect.FormulaDictionary);
            if (f.ContainsInvalidFunction)
            {
                string invalidFunctions = "";
                string uiFormulaText = formulaText;
                foreach( string s in f.InvalidFunctionList )
                {
                    invalidFunctions += s + ", ";
                }
                logger.WarnFormat("Formula {1} contains unrecognized tokens. The following functions could not be translated to SQL: {2}",dbConnect.DbType, uiFormulaText, invalidFunctions);
            }
            if (f.InvalidArgCount)
            {
                string invalidFunctions = "";
                string uiFormulaText = formulaText;
                foreach (string s in f.InvalidFunctionArgList)
                {
                    invalidFunctions += s + ", ";
                }
                logger.WarnFormat("Formula {1}: The following functions could not be translated to SQL due to a mismatched argument count: {2}", dbConnect.DbType, uiFormulaText, invalidFunctions);
            }
            // Both kinds of problem are logged before returning, and the formula counts as
            // translatable only when neither was found.
            return !f.ContainsInvalidFunction && !f.InvalidArgCount;
        }

        public static string GetMonthNameSQLConversion(PageInfo pageInfo, string formulaText)
        {
            string convertedFormulaText = formulaText;
            var regex = Infragistics.WebUI.UltraWebCalcManager.FormulaParser.MonthNameArgRegex;
            foreach(System.Text.RegularExpressions.Match match in regex.Matches(formulaText))
            {
                // The language dictionary is loaded on demand, and only when at least one
                // month-name argument is present.
                if (pageInfo.LanguageDict == null)
                {
                    pageInfo.LoadLanguageDict();
                }
                LanguageInfo languageInfo = pageInfo.LanguageDict.GetInfo(match.Value.Replace("'",""), false);
                // Quotes are stripped for the lookup and put back around the dictionary's Html
                // text; Replace changes every occurrence of the matched text.
                convertedFormulaText = convertedFormulaText.Replace(match.Value, "'" + languageInfo.Html + "'");
            }
            return convertedFormulaText;
        }

        public static string GetParameterValueForSQLConversion(PageInfo pageInfo, string formulaString)
        {
            string convertedFormulaString = formulaString;
            // The lookarounds leave the @ signs unconsumed, so in "@a@ + @b@" the text " + "
            // between two placeholders is matched as well; such text is replaced only if a visible
            // parameter by that name exists.
            System.Text.RegularExpressions.Regex tokenRx = new System.Text.RegularExpressions.Regex(@"(?<=@)[^@]+(?=@)");
            foreach (System.Text.RegularExpressions.Match match in tokenRx.Matches(formulaString))
            {
                var paramName = match.Value;
                Parameter parameter = pageInfo.SetupData.Parameters.GetParameter(paramName, true);
                if (parameter != null && !parameter.IsHidden)
                {
                    var paramText = "@" + paramName + "@";
                    // Prompted parameters other than booleans use their display value; all others
                    // use the raw value.
                    string paramValue = parameter.Prompt && parameter.DataType != (int)FilterValueDataType.BOOLEAN ? parameter.DisplayValue : parameter.Value;
                    if (parameter.DataType == (int)FilterValueDataType.STRING || parameter.DataType == (int)FilterValueDataType.DATE)
                    {
                        // STRING and DATE values are quoted with embedded quotes doubled, so it's
                        // becomes 'it''s' and a null value becomes ''; other types are inserted
                        // unquoted.
                        paramValue = "'" + (paramValue ?? "").Replace("'", "''") + "'";
                    }
                    convertedFormulaString = convertedFormulaString.Replace(paramText, paramValue);
                }
            }
            return convertedFormulaString;
        }

    }

}
