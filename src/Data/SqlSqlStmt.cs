using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    public class SqlSqlStmt : SqlObject
    {
        public SqlSqlStmt(PageInfo pageInfo, int dataSourceId)
            : base(pageInfo, dataSourceId)
        {
        }
        public SqlSqlStmt(PageInfo pageInfo, string dbType, string dataConnStr)
            : base(pageInfo, dbType, dataConnStr)
        {
        }

        //----------------------------------------------------------------------
        public override string ObjectType
        {
            get { return "sql"; }
        }

        //----------------------------------------------------------------------
        public override string TestSql(string sqlStmt)
        {
            // Stops at the first variant that fails. A null result means every variant passed,
            // including both IfExistReportDataObject branches when no entity is named.
            foreach (string s in GetSqlStmt(sqlStmt))
            {
                string err = DbConnect.TestSql(s);
                if (err != null)
                    return err;
            }
            return null;
        }

        //----------------------------------------------------------------------
        // Table name for an entity is a select statement.
        // It's the SQL query of the entity surrounded by parens, then a space, then the alias name for the entity
        // This will really become part of a larger SQL statement:
        //   SELECT <col list> FROM (SELECT ... FROM ... WHERE ...) AS e0
        //                          ^----------- table name -------------^ ^---alias --^     
        //
        // Another example:   SELECT <col list> FROM someTable AS e0
        // someTable is the table name
        // With the (... ) for a SELECT staetment, the creation looks like:
        //        (SELECT * FROM somtable WHERE cat = 'Printer') AS e0
        //        ^----------- table name ----------------------^ ^---alias --^     
        // NOTE: forSchema flag will skip the alias and not put parens around the table name
        public override string GetTableName(string entityName, bool forSchema = false, bool forFilterDropdown = false)
        {
            Entity e = GetEntity(entityName, false);
            // An entity name is passed, so macros resolve against the report and index 0 is the
            // only statement.
            string tableName = GetSqlStmt(e.GetEffectiveSqlStmt(forFilterDropdown), e.Name)[0] + Environment.NewLine;
            // Schema callers get the bare statement, without parentheses or alias.
            if (forSchema)
                return tableName;

            StringBuilder sb = new StringBuilder("(");
            sb.Append(tableName);
            sb.Append(") ");
            // Because the entity source here.sqlStmt is generic, we want to use how SQL thinks about the 
            // output alias names of the entitys------in this case always <entity name>__<flag>
            sb.Append(pageInfo.SetupData.Entities.GetDataObjectAliasName(entityName, false, forFilterDropdown));
            return sb.ToString();
        }

        //----------------------------------------------------------------------
        // Currently only an SQL command is supported
        // NOTE: we are using Oracle-style ":var1" syntax for the parameters- in other DBs MUST replace with implicit
        //       syntax by the time they get to the database.
        // NOTE: also supported:  &var1
        // NOTE: these may now come from interpreting the MACROs.
        // NOTE: currently an entity source can have only ONE sql stmt
        private StringCollection GetSqlStmt(string sqlStmt, string entityName = null)
        {
            sqlStmt = RemoveCarraigeReturns(sqlStmt);
            // Runs before the macros are scanned, so macros are matched against the text SetValues
            // returns.
            sqlStmt = pageInfo.SetupData.Parameters.SetValues(sqlStmt, true);

            // Create a new string collection to store static SQL plus any dynamic SQL
            StringCollection sqlStmtList = new StringCollection();
            // Add the original SQL to the new string
            sqlStmtList.Add(sqlStmt);

            // Now parse the macros.
            sqlStmt = Parse_IfExistReportDataObject(entityName, sqlStmt, sqlStmtList);
            Parse_IfExecuteMode(sqlStmt, sqlStmtList);
            return sqlStmtList;
        }

        //----------------------------------------------------------------------
        private string RemoveCarraigeReturns(string sqlStmt)
        {
            // Blank lines are dropped by RemoveEmptyEntries. Input made only of blank or "--"
            // lines becomes an empty string.
            string[] lines = sqlStmt.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder("");
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();
                // Only lines that start with "--" after trimming are removed.
                if (!lines[i].StartsWith("--")) // Leave out comments in the SQL
                {
                    // Joins the kept lines with single spaces into one line. A comment at the end
                    // of a line, outside quoted text, is cut off so it does not take in the lines
                    // joined after it.
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append(Regex.Replace(lines[i], @"^((?:'[^']*'|[^'-]|-(?!-))*)--.*$", "$1"));
                }
            }

            return sb.ToString();
        }

        //----------------------------------------------------------------------
        // SQL Statement macro: {{{IfExistReportDataObject("Sample Entity", "SQL stmt if true", "SQL stmt if false")
        // This will cause the original SQL statement to evaluate to either the "true" or "false" clauses
        // If the Entity is in the same report, the sql stmt from entity is used.
        private string Parse_IfExistReportDataObject(string entityName, string sqlStmt, StringCollection sqlStmtList)
        {
            // First find the macros and parse out the parameters:
            IList<SqlStmtMacro> macroList = GetMacros(sqlStmt, "IfExistReportDataObject", 3);

            foreach (SqlStmtMacro macro in macroList)
            {
                string dataObjectName = macro.Arguments[0];
                string trueStmt = macro.Arguments[1];
                string falseStmt = macro.Arguments[2];

                // if the entity is in the same report, use the "true" clause, otherwise the "false" clause
                if (entityName != null)
                {
                    // Without a current report, the lookup falls back to the active object
                    // factory's entities.
                    bool found = pageInfo.Report == null
                        ? pageInfo.ReportObjectFactory.Active.Entities.GetEntity(dataObjectName, true, true) != null
                        : pageInfo.Report.Entities.GetEntity(dataObjectName, true, true) != null;
                    // Rewrites index 0 in place, so each macro is applied on top of the previous
                    // ones. The list keeps a single statement.
                    AddSqlStmt(sqlStmtList, sqlStmtList[0].Replace(macro.Expression, found ? trueStmt : falseStmt));
                }
                else        // No entity given: keep both variants
                {
                    // With no entity, index 0 gets the true variant and index 1 the false variant.
                    // Later macros build both from the current index 0. For example, "A X" with X
                    // the macro gives ["A t", "A f"].
                    sqlStmt = sqlStmtList[0];
                    AddSqlStmt(sqlStmtList, sqlStmt.Replace(macro.Expression, trueStmt));
                    AddSqlStmt(sqlStmtList, sqlStmt.Replace(macro.Expression, falseStmt), 1);
                }
            }

            // Only returned so the next parser can find its macros. Replacements live in
            // sqlStmtList, not in this value.
            return sqlStmt;
        }

        //----------------------------------------------------------------------
        // DISABLED: this won't work currently as there are no columns to select from yet.
        private string Parse_InsertColumns(string sqlStmt, StringCollection sqlStmtList)
        {
            // First find the macros and parse out the parameters:
            IList<SqlStmtMacro> macroList = GetMacros(sqlStmt, "InsertColumns", -1);

            foreach (SqlStmtMacro macro in macroList)
            {
                if (pageInfo.FunctionMode == FunctionMode.Edit)
                {
                    StringBuilder sb = new StringBuilder("");
                    foreach (string arg in macro.Arguments)
                    {
                        if (sb.Length > 0) sb.Append(",");
                    }
                }
            }

            return sqlStmt;
        }

        //----------------------------------------------------------------------
        // SQL Statement macro: {{{IfExecuteMode("SQL stmt if executing", "SQL stmt to return if in Select mode")
        // This causes the SQL statement to return just the "select" statement when "Quick Reports" is executing the sql stmt
        // and the results are passed to the "View Select" command.
        // This tells the user what the select/column definition is from this point on to be able to see how the "*" is handled.
        // WARNING: careful with the [[:macro name:]] syntax: the : are parts of characters used in some regular expression functions.
        //          it works in this case, but be careful when building more complicated regex patterns that they are actually understood.
        private void Parse_IfExecuteMode(string sqlStmt, StringCollection sqlStmtList)
        {
            // First find the macros and parse out the parameters:
            IList<SqlStmtMacro> macroList = GetMacros(sqlStmt, "IfExecuteMode", 2);

            foreach (SqlStmtMacro macro in macroList)
            {
                string whenExecuting = macro.Arguments[0];
                string whenSelecting = macro.Arguments[1];

                // Every mode other than Edit selects the executing clause. Like the other macros,
                // this applies cumulatively to index 0 only.
                AddSqlStmt(sqlStmtList, sqlStmtList[0].Replace(macro.Expression, pageInfo.FunctionMode != FunctionMode.Edit ? whenExecuting : whenSelecting));
            }
        }

        //----------------------------------------------------------------------
        internal class SqlStmtMacro
        {
            public SqlStmtMacro(string expression)
            {
                Expression = expression;
            }
            /// <summary>
            /// Used as the Replace key. string.Replace swaps every occurrence, so a second
            /// identical macro finds nothing left to replace.
            /// </summary>
            public string Expression;
            public IList<string> Arguments = new List<string>();
        }

        //----------------------------------------------------------------------
        // SQL Statement macro: {{{IfExistReportDataObject("Sample Entity", "SQL stmt if true", "SQL stmt if false")
        // Given the SQL statement and the macro name, this function scans for the macros and parses out the expected parameters
        // if expectedParameters = -1, any number is ok, but there must be at least one
        private IList<SqlStmtMacro> GetMacros(string sqlStmt, string macroName, int expectedArguments)
        {
            IList<SqlStmtMacro> macros = new List<SqlStmtMacro>();

            // Match expression: {{{IfExistReportDataObject( <function parameters inside quote pairs> )
            string expr = string.Format(@"{0}\s*\((?<body>(?>\((?<depth>)|\)(?<-depth>)|""(\\""|[^""])*""|[^()""""]+)*(?(depth)(?!)))\)", macroName);
            // IgnoreCase lets the macro name match in any letter case.
            MatchCollection matches = Regex.Matches(sqlStmt, expr, RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                SqlStmtMacro macro = new SqlStmtMacro(match.Value);
                macros.Add(macro);
                StringBuilder sb = new StringBuilder("");
                bool lastCharacterIsEscape = false;
                bool insideQuotes = false;

                string body = match.Groups["body"].Value;
                for (int i = 0; i < body.Length; i++)
                {
                    char c = body[i];
                    if (insideQuotes)                // separate processing inside quotes
                    {
                        if (c == '"' && !lastCharacterIsEscape)
                        {
                            // A closing quote ends the argument even when nothing was between the
                            // quotes, so "" adds an empty argument.
                            macro.Arguments.Add(sb.ToString().Trim());
                            sb.Clear();
                            insideQuotes = false;
                        }
                        else
                        {
                            // The previous character was the backslash, so remove it. For example,
                            // "a \"b\"" yields the argument a "b".
                            if (c == '"') sb.Length--;        // Escaped quote: drop the escape character, keep the quote
                            sb.Append(c);
                            lastCharacterIsEscape = c == '\\';
                        }
                        continue;
                    }

                    // Parse the function parameters
                    if (c == '"')                // Start of a quoted string
                    {
                        insideQuotes = true;
                        continue;
                    }

                    // A comma right after a quoted argument finds sb empty and adds nothing, so
                    // only quoted text and nonblank unquoted text become arguments.
                    if (c == ',')                      // Parameter separator
                    {
                        if (sb.Length > 0)
                        {
                            macro.Arguments.Add(sb.ToString().Trim());
                            sb.Clear();
                        }
                    }
                    else if (c != ' ')
                        sb.Append(c);
                }

                // A non-negative count must match exactly, while -1 requires at least one
                // argument. An unterminated quote fails in either case.
                if (insideQuotes ||     // Unmatched quote detected
                    expectedArguments >= 0 && macro.Arguments.Count != expectedArguments ||       // The wrong number of parameters
                    (expectedArguments == -1 && macro.Arguments.Count == 0))
                    throw new Exception(string.Format("Error in SQL Statement macro: {0}; incorrect format", match.Value));
            }

            return macros;
        }

        //----------------------------------------------------------------------
        private string[] GetFunctionParams(string funcStr, int expectedParamCount)
        {
            // Greedy: takes everything from the first '(' to the last ')'.
            string param = Regex.Match(funcStr, @"(?<=\().*(?=\))").Value;    // Find parameter string- starts after first '(' chr and up to last ')' chr
            // A comma inside a quoted parameter also splits here, which changes the count checked
            // next.
            string[] paramList = param.Split(',');

            // Some validation of the data
            if (paramList.Length != expectedParamCount)
                throw new Exception("Function: " + funcStr + " has incorrect number of parameters");

            for (int i = 0; i < paramList.Length; i++)
            {
                paramList[i] = paramList[i].Trim();
                // An empty parameter, as in "f()", makes Substring throw
                // ArgumentOutOfRangeException before the quoting check runs.
                string firstChr = paramList[i].Substring(0, 1);
                string lastChr = paramList[i].Substring(paramList[i].Length - 1, 1);
                // Each parameter must open and close with the same quote character, either single
                // or double.
                if (firstChr.IndexOfAny(new char[] { '"', '\'' }) == -1 || lastChr.IndexOfAny(new char[] { '"', '\'' }) == -1
                    || firstChr != lastChr)
                    throw new Exception("Function paramter: " + paramList[i] + " not quoted properly");

                paramList[i] = paramList[i].Substring(1, paramList[i].Length - 2);   // Strip off the quotes
            }

            return paramList;
        }

        private void AddSqlStmt(StringCollection sqlStmtList, string sqlStmt, int idx = 0)
        {
            // An index inside the list overwrites that entry. Any other index appends, so idx 1 on
            // a one-item list adds the second entry.
            if (idx < sqlStmtList.Count)
                sqlStmtList[idx] = sqlStmt.Trim();
            else
                sqlStmtList.Add(sqlStmt.Trim());
        }

        private void ThrowFuncException1(string entityName, string func, string msg)
        {
            // With a null entity name, the message begins with "; Function Invalid".
            throw new Exception(
                (entityName != null ? "Error in SQL Data Object: " + entityName : "") +
                "; Function Invalid: " + func + "; " + msg);
        }
    }
}
