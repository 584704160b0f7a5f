/*
 * Works out which FilterValueDataType a report formula returns, and expands formula columns into
 * their full text. GetExpectedReturnType parses the formula and inspects the root of its syntax
 * tree. A constant or variable is typed from its token, and an operator from its operands. A
 * catalogue function takes its listed return type, a name missing from the catalogue is looked up
 * among the user-defined functions in setup data, and a function listed as returning "value" is
 * typed from its branches. GetOperatorFunctionReturnType and GetIfStatementReturnType call each
 * other and themselves down nested calls, falling back to GetValueTokenType for leaf tokens. The
 * string overload first runs FlattenFormulaFilterText, so columns defined by formulas are typed
 * through their own formulas.
 */
using Infragistics.WebUI.CalcEngine;
using Infragistics.WebUI.UltraWebCalcManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Groups function catalogue entries with parameter details.
    /// </summary>
    public class FormulaFunctionAndParameterInfos
    {
        public List<FormulaFunctionInfo> FormulaInfos;
        public List<FormulaParameterInfo> ParameterInfos;
    }

    /// <summary>
    /// One catalogue entry; the type parser reads ReturnType, where "value" sends the lookup to the
    /// branch types and any other text goes through GetFunctionReturnType.
    /// </summary>
    public class FormulaFunctionInfo
    {
        public string Name;
        public string Category;
        public string Summary;
        public string Example;
        public string ExampleExplanation;
        public string ReturnType;
        public bool VariableArguments;
        public bool IsCustomAggregate;
        public List<FormulaFunctionArgumentInfo> Arguments;
    }

    public class FormulaFunctionArgumentInfo
    {
        public string Name;
        public bool Required;
        public string Description;
    }

    public class FormulaParameterInfo
    {
        public string Name;
        public string Value;
        public bool Prompting;
        public string DisplayValue;
    }


    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public class FormulaFunctionExclusionInfo
    {
        public List<string> CategoriesToExclude = new List<string>();
        public List<string> FunctionsToExclude = new List<string>();
    }

    public class FormulaDataTypeParser
    {
        /// <summary>
        /// A formula with a syntax error is typed as STRING without being parsed further.
        /// </summary>
        public static int GetExpectedReturnType(PageInfo pageInfo, CellFormula formula)
        {
            if (formula.HasSyntaxError)
            {
                return (int)FilterValueDataType.STRING;
            }
            FormulaParser formulaParser = formula.WrFormula.GetFormulaParser(null);
            string functionName = formulaParser.Ast.Root.Name;
            // Catalogue lookup for the root name; null here means the root is not a catalogue
            // function.
            FormulaFunctionInfo formulaInfoReturnType = pageInfo.FormulaFunctionInfos.FirstOrDefault(x => x.Name.ToLower() == functionName);
            var tokenList = formulaParser.TokenList;

            // If the root node's type is a value, it is just a constant value, so just return the type
            if (formulaParser.Ast.Root.Type == TreeNodeType.Value)
            {
                // For a lone constant or variable, the first token is the value itself.
                return GetValueTokenType(pageInfo, formula, (IUltraCalcValueToken)tokenList[0]);
            }

            // Operators are checked before the catalogue result, so an operator name is never
            // looked up as a user-defined function.
            if (IsOperatorFunction(functionName))
            {
                return GetOperatorFunctionReturnType(pageInfo, formulaParser.Ast.Root, formulaParser, formula, functionName);
            }

            if (formulaInfoReturnType == null) // is a UDF
            {
                // User-defined function names are matched ignoring case, and an unknown name falls
                // back to STRING.
                UdfFunction udfFunc = pageInfo.SetupData.Functions.FirstOrDefault(x => x.Name.ToLower() == functionName.ToLower());
                if(udfFunc == null)
                {
                    return (int)FilterValueDataType.STRING;
                }
                return GetFunctionReturnType(udfFunc.FilterReturnType);
            }
            else // is a function in the JSON
            {
                string functionReturnType = formulaInfoReturnType.ReturnType;
                int returnType = -1;
                // GetIfStatementReturnType handles if and switch and types any other function
                // listed this way as STRING.
                if (functionReturnType.ToLower() == "value") // This is an if statement or switch statement
                {
                    returnType = GetIfStatementReturnType(pageInfo, formulaParser.Ast.Root, formulaParser, functionName, formula);
                }
                else
                {
                    returnType = GetFunctionReturnType(functionReturnType);
                }
                return returnType;
            }
        }

        /// <summary>
        /// Operator node names the type parser understands; any other name is treated as a function
        /// or a value.
        /// </summary>
        public static bool IsOperatorFunction(string functionName)
        {
            return (functionName == "+" || functionName == "-" || functionName == "/" || functionName == "^" || functionName == "%"
                || functionName == "*" || functionName == "-()" || functionName == ">=" || functionName == ">" || functionName == "<=" | functionName == "<"
                || functionName == "=" || functionName == "!=" || functionName == "<>" || functionName == "&");
        }

        /// <summary>
        /// Arithmetic operators look at their operands in order and return DECIMAL at the first
        /// DECIMAL operand or STRING at the first STRING operand, whichever comes first. If neither
        /// appears the result is INT, even for operands such as dates or booleans. Example: in 2 *
        /// 3.5 the 2 is INT and 3.5 is DECIMAL, so DECIMAL; in 'a' + 1.5 the first operand decides
        /// and the result is STRING. Comparison operators always give BOOLEAN, and &amp; gives
        /// STRING.
        /// </summary>
        public static int GetOperatorFunctionReturnType(PageInfo pageInfo, TreeNode<string> node, FormulaParser formulaParser, CellFormula formulaObj, string operatorName)
        {
            List<FormulaFunctionInfo> formulaInfos = pageInfo.FormulaFunctionInfos;
            switch (operatorName)
            {
                case "-()":
                case "+":
                case "-":
                case "/":
                case "^":
                case "%":
                case "*":
                    {
                        var tokenList = formulaParser.TokenList;
                        foreach (TreeNode<string> child in node.Children)
                        {
                            int childReturnedType;
                            // Non-leaf operands are typed the same way as the root: nested
                            // operator, user-defined function, branch-typed function or catalogue
                            // return type.
                            if (child.Type != TreeNodeType.Value)// is a function in the JSON
                            {
                                FormulaFunctionInfo formulaInfo =  formulaInfos.FirstOrDefault(x => x.Name.ToLower() == child.Name);
                                string childReturnType = formulaInfo == null ? null : formulaInfo.ReturnType;
                                if (IsOperatorFunction(child.Name))
                                {
                                    childReturnedType = GetOperatorFunctionReturnType(pageInfo, child, formulaParser, formulaObj, child.Name);
                                }
                                else if (formulaInfo == null) // is a UDF
                                {
                                    UdfFunction udfFunc = pageInfo.SetupData.Functions.FirstOrDefault(x => x.Name.ToLower() == child.Name.ToLower());
                                    if (udfFunc != null)
                                    {
                                        childReturnedType = GetFunctionReturnType(udfFunc.FilterReturnType);
                                    }
                                    else
                                    {
                                        childReturnedType = (int)FilterValueDataType.STRING;
                                    }
                                }
                                else if (childReturnType == "value")
                                {
                                    childReturnedType = GetIfStatementReturnType(pageInfo, child, formulaParser, child.Name, formulaObj);
                                }
                                else
                                {
                                    childReturnedType = GetFunctionReturnType(childReturnType);
                                }
                            }
                            else // it's a data field or something
                            {
                                // Leaf operands are read from the token list at the node's own
                                // token index.
                                childReturnedType = GetValueTokenType(pageInfo, formulaObj, (IUltraCalcValueToken)tokenList[child.TokenIndex]);
                            }
                            if (childReturnedType == (int)FilterValueDataType.DECIMAL) { return (int)FilterValueDataType.DECIMAL; }
                            if (childReturnedType == (int)FilterValueDataType.STRING) { return (int)FilterValueDataType.STRING; }
                        }
                        return (int)FilterValueDataType.INT;
                    }
                case ">=":
                case ">":
                case "<=":
                case "<":
                case "=":
                case "!=":
                case "<>":
                    return (int)FilterValueDataType.BOOLEAN;
                case "&":
                    return (int)FilterValueDataType.STRING;
                default:
                    // Reached for any name not handled above, for example when the method is
                    // called directly with a function name.
                    throw new Exception("Unrecognized Operator Token: " + operatorName);
            }
        }

        /// <summary>
        /// Takes raw formula text, expands formula columns, builds a formula that may reference
        /// data fields and parameters, then types it as above.
        /// </summary>
        public static int GetExpectedReturnType(PageInfo pageInfo, string formulaText)
        {
            string newFormulaText = FormulaDataTypeParser.FlattenFormulaFilterText(pageInfo, formulaText);
            CellFormula formula = CellFormula.CreateFormula(pageInfo, newFormulaText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
            return GetExpectedReturnType(pageInfo, formula);
        }

        /// <summary>
        /// Types an if or switch node from its result branches. For if the first child, the
        /// condition, is dropped. For switch the first child is dropped and only children at even
        /// positions are kept, so of five remaining children the 1st, 3rd and 5th are used. Any
        /// other name gives STRING. The first branch sets the type; INT then DECIMAL widens to
        /// DECIMAL, DATE then DATETIME widens to DATETIME, reverse pairs keep the wider type, and
        /// any other difference returns MISMATCH at once. Example: if(c, 1, 2.5) gives DECIMAL;
        /// if(c, 1, 'x') gives MISMATCH.
        /// </summary>
        static int GetIfStatementReturnType(PageInfo pageInfo, TreeNode<string> node, FormulaParser formulaParser, string functionName, CellFormula formulaObj)
        {
            List<FormulaFunctionInfo> formulaInfos = pageInfo.FormulaFunctionInfos;
            int childReturnedType = -1;
            var tokenList = formulaParser.TokenList;
            var children = node.Children;
            if (functionName == "if")
            {
                children.RemoveAt(0); // remove conditional statement
            }
            else if (functionName == "switch")
            {
                children.RemoveAt(0); // remove conditional statement
                children = children.Where((x, i) => i % 2 == 0).ToList(); // remove odd, which are the switch comparison values
            }
            else { return (int)FilterValueDataType.STRING; }
            foreach (TreeNode<string> child in children)
            {
                int currentChildReturnType = -1;
                if (child.Type != TreeNodeType.Value)// is a function in the JSON
                {
                    FormulaFunctionInfo childFormulaInfo = formulaInfos.FirstOrDefault(x => x.Name.ToLower() == child.Name);
                    string childFormulaReturnType = childFormulaInfo == null ? null : childFormulaInfo.ReturnType;
                    if (IsOperatorFunction(child.Name))
                    {
                        currentChildReturnType = GetOperatorFunctionReturnType(pageInfo, child, formulaParser, formulaObj, child.Name);
                    }
                    else if (childFormulaInfo == null) // is a UDF
                    {
                        UdfFunction udfFunc = pageInfo.SetupData.Functions.FirstOrDefault(x => x.Name.ToLower() == child.Name.ToLower());
                        if(udfFunc != null)
                        {
                            currentChildReturnType = GetFunctionReturnType(udfFunc.FilterReturnType);
                        }
                        else
                        {
                            currentChildReturnType = (int)FilterValueDataType.STRING;
                        }
                    }
                    else if (childFormulaReturnType == "value")
                    {
                        currentChildReturnType = GetIfStatementReturnType(pageInfo, child, formulaParser, child.Name, formulaObj);
                    }
                    else
                    {
                        currentChildReturnType = GetFunctionReturnType(childFormulaReturnType);
                    }
                }
                else // it's a data field or something
                {
                    currentChildReturnType = GetValueTokenType(pageInfo, formulaObj, (IUltraCalcValueToken)tokenList[child.TokenIndex]);
                }
                // -1 marks that no branch has been typed yet, and it is also the result when no
                // branches remain.
                if (childReturnedType == -1)
                {
                    childReturnedType = currentChildReturnType;
                }
                else
                {
                    if (childReturnedType != currentChildReturnType)
                    {
                        if (childReturnedType == (int)FilterValueDataType.INT && currentChildReturnType == (int)FilterValueDataType.DECIMAL)
                        {
                            childReturnedType = (int)FilterValueDataType.DECIMAL;
                        }
                        else if (childReturnedType == (int)FilterValueDataType.DATE && currentChildReturnType == (int)FilterValueDataType.DATETIME)
                        {
                            childReturnedType = (int)FilterValueDataType.DATETIME;
                        }
                        else if (!(currentChildReturnType == (int)FilterValueDataType.INT && childReturnedType == (int)FilterValueDataType.DECIMAL) &&
                            !(currentChildReturnType == (int)FilterValueDataType.DATE && childReturnedType == (int)FilterValueDataType.DATETIME))
                        {
                            return (int)FilterValueDataType.MISMATCH;
                        }
                    }
                }
            }
            return childReturnedType;
        }

        /// <summary>
        /// Types a leaf token. The token text is first matched against the formula's variables, and
        /// parameters win over data fields; otherwise the literal's own type code decides. A Double
        /// or Decimal whose text parses as Int32 counts as INT: a Double 4.0 prints as 4 and gives
        /// INT, 4.5 gives DECIMAL, and 3000000000.0 gives DECIMAL because it is beyond Int32. Nulls
        /// and anything unlisted, such as strings, give STRING.
        /// </summary>
        public static int GetValueTokenType(PageInfo pageInfo, CellFormula formulaObj, IUltraCalcValueToken token)
        {
            UltraCalcValue tokenValue = token.Value;
            var tc = tokenValue.GetTypeCode();
            // is this either a data field or parameter?
            CellVariable variable = formulaObj.VariableCollection.Variables.FirstOrDefault(v => v.Token == tokenValue.Value.ToString());
            // A variable that is neither a parameter nor a data field falls through to the
            // type-code checks below.
            bool isDatasourceVariable = variable != null;
            bool isParameter = (variable != null) && variable as CellParameter != null;
            bool isDatafield = isDatasourceVariable && variable as CellDataField != null;
            if (isParameter)
            {
                return GetParameterDataType(pageInfo, variable.Name);
            }
            else if (isDatafield)
            {
                return GetDataFieldDataType(pageInfo, variable.Name);
            }
            else if (tc == TypeCode.Boolean)
            {
                return (int)FilterValueDataType.BOOLEAN;
            }
            else if (tc == TypeCode.DateTime)
            {
                return (int)FilterValueDataType.DATETIME;
            }
            else if (tokenValue.IsDBNull || tokenValue.IsNull)
            {
                return (int)FilterValueDataType.STRING;
            }
            else if (tc == TypeCode.Int16 || tc == TypeCode.Int32 || tc == TypeCode.Int64 || tc == TypeCode.UInt16 || tc == TypeCode.UInt32 || tc == TypeCode.UInt64)
            {
                return (int)FilterValueDataType.INT;
            }
            else if (tc == TypeCode.Double || tc == TypeCode.Decimal)
            {
                int anIntType = 0;
                if (Int32.TryParse(token.Value.Value.ToString(), out anIntType))
                {
                    return (int)FilterValueDataType.INT;
                }
                return (int)FilterValueDataType.DECIMAL;
            }
            else
            {
                return (int)FilterValueDataType.STRING;
            }
        }

        /// <summary>
        /// Maps catalogue and user-defined return type names, ignoring case; time, dbnull and null
        /// all become STRING, date stays DATE, and an unknown name throws.
        /// </summary>
        static int GetFunctionReturnType(string functionReturnType)
        {
            switch (functionReturnType.ToLower())
            {
                case "integer":
                    return (int)FilterValueDataType.INT;
                case "decimal":
                case "number":
                    return (int)FilterValueDataType.DECIMAL;
                case "boolean":
                    return (int)FilterValueDataType.BOOLEAN;
                case "time":
                case "string":
                    return (int)FilterValueDataType.STRING;
                case "date":
                    return (int)FilterValueDataType.DATE;
                case "datetime":
                    return (int)FilterValueDataType.DATETIME;
                case "image":
                    return (int)FilterValueDataType.IMAGE;
                case "dbnull":
                    return (int)FilterValueDataType.STRING;
                case "null":
                    return (int)FilterValueDataType.STRING;
                default:
                    throw new Exception("Unrecognized formula return type: " + functionReturnType);
            }
        }

        /// <summary>
        /// Removes every @ from the name before the lookup; an unknown parameter is typed as
        /// STRING, otherwise its stored DataType is returned unchanged.
        /// </summary>
        static int GetParameterDataType(PageInfo pageInfo, string variableName)
        {
            string parameterName = variableName.Replace("@", "");
            Parameter param = pageInfo.SetupData.Parameters.GetParameter(parameterName, true);
            if (param == null)
            {
                return (int)FilterValueDataType.STRING;
            }
            return param.DataType;
        }

        /// <summary>
        /// Removes every brace from the field name before the metadata lookup; missing metadata or
        /// an empty column type gives STRING.
        /// </summary>
        static int GetDataFieldDataType(PageInfo pageInfo, string dataFieldName)
        {
            string columnName = dataFieldName.Replace("{", "").Replace("}", "");
            EntityColumnMetadata col = pageInfo.SetupData.Entities.GetColumnMetaData(columnName, false);
            if (col == null || col.ColumnType == "")
            {
                return (int)FilterValueDataType.STRING;
            }
            switch (col.ColumnType.ToLower()) // datafield
            {
                case "string":
                    return (int)FilterValueDataType.STRING;
                // Both date and datetime columns map to DATETIME, while the catalogue's date maps
                // to DATE; image columns are STRING here but IMAGE in the catalogue mapping.
                case "date":
                case "datetime":
                    return (int)FilterValueDataType.DATETIME;
                case "time":
                    return (int)FilterValueDataType.TIME;
                case "int":
                    return (int)FilterValueDataType.INT;
                case "decimal":
                    return (int)FilterValueDataType.DECIMAL;
                case "float":
                    return (int)FilterValueDataType.DECIMAL;
                case "boolean":
                    return (int)FilterValueDataType.BOOLEAN;
                case "guid":
                    return (int)FilterValueDataType.STRING;
                case "currency":
                    return (int)FilterValueDataType.DECIMAL;
                case "image":
                    return (int)FilterValueDataType.STRING;
                default:
                    // Column types outside this list throw rather than defaulting.
                    throw new Exception("Unrecognized datatype return type: " + col.ColumnType);
            }
        }

        /// <summary>
        /// Replaces each reference to a formula column with that column's own formula text,
        /// recursively, so formula columns are swapped for the formulas behind them. seenColumns is
        /// shared through the recursion: a formula column is marked true while its text is being
        /// expanded and unmarked afterwards, and plain fields are recorded as false. Example: with
        /// A defined as {B}+1 and B as {A}*2, flattening {A} marks A, expands B, meets A again and
        /// throws.
        /// </summary>
        public static string FlattenFormulaFilterText(PageInfo pageInfo, string formulaText, Dictionary<string, bool> seenColumns = null) 
        {
            string newFormulaText = formulaText;

            if (seenColumns == null)
            {
                seenColumns = new Dictionary<string, bool>();
            }
            // Matches come from the text passed in, not from the growing result, so text already
            // substituted is not scanned again at this level.
            foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(formulaText))
            {
                string entColAlias = match.Value;
                EntityCollection entities = pageInfo.SetupData.Entities;
                bool isCircular = false;
                // Formula columns are stored as true while they are being expanded. Meeting one
                // again during its own expansion throws.
                if(seenColumns.ContainsKey(entColAlias) && seenColumns[entColAlias])
                {
                    throw new Exception("Circular formula detected in " + entColAlias);
                } 
                EntityColumnMetadata col = entities.GetColumnMetaData(entColAlias, false);
                if (col != null && col.ColumnSource == EntityColumnSource.LanvalinFormula)
                {
                    string columnText = "{" + entColAlias + "}";
                    // found formula field!

                    //parse and add to formula field to the objDictionary(assume it's a valid formula)
                    isCircular = true;
                    seenColumns.Add(entColAlias, isCircular);
                    string columnFormulaText = col.ColumnValue;
                    columnFormulaText = FlattenFormulaFilterText(pageInfo, columnFormulaText, seenColumns);
                    // Removing the mark lets the same formula column appear twice side by side, as
                    // in {B}+{B}, without counting as a cycle; the second match expands it again,
                    // though Replace has already changed every occurrence.
                    seenColumns.Remove(entColAlias);

                    //replace formula field with full formula text and recurse
                    newFormulaText = newFormulaText.Replace(columnText, columnFormulaText);

                }
                else if (!seenColumns.ContainsKey(entColAlias))
                {
                    seenColumns.Add(entColAlias, isCircular); // add flag to say that it was a regular datafield 
                }
            }
            return newFormulaText;
        }
        
    }
}
