/*
 * Builds an evaluable formula from tokenized text and evaluates it against values supplied by an
 * ICellVariableValueProvider. The constructor collects the variables named in the text, replaces
 * static functions, wraps the result in an Infragistics wrFormula and registers custom functions
 * on it. Evaluate then pushes each variable's value into its token and runs the engine, or, for
 * Excel formulas, splices the values into the text instead. CreateFormula prepares raw text and
 * runs the parameter, data-field and aggregate builders over one shared collection before
 * constructing. The static converters swap column ids and aliases inside braces.
 */
using System;
using System.Collections.Generic;
using Infragistics.WebUI.UltraWebCalcManager;
using Infragistics.WebUI.CalcEngine;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFormula
    {
        public const string NewLineConstant = "!nl!";
        /// <summary>
        /// Evaluate and EvaluateAsExcelFormula return this marker as soon as any variable yields
        /// it, before any value is set or the formula runs.
        /// </summary>
        public const string SuppressField = "!sup!"; // signals that entire cell with this will be suppressed
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Set only by the constructor; when true, Evaluate skips the Infragistics engine and does
        /// plain text substitution.
        /// </summary>
        public bool IsExcelFormula { get; private set; }

        private wrFormula wrFormula;

        private CellVariableCollection variables;

        /// <summary>
        /// After construction this holds the text with static functions already replaced; Excel
        /// evaluation and error logging both use this form.
        /// </summary>
        string tokenizedText;

        public CellFormula(PageInfo pageInfo, string tokenizedText, CellVariableCollection cellVariableCollection, bool IsExcelFormula = false)
        {
            this.tokenizedText = tokenizedText;

            // pull out the variables used in this formula
            this.variables = cellVariableCollection.BuildCollection(tokenizedText, CellVariableCollectionFilter.All);
            // The variables above are collected from the text as passed in, before static
            // functions are replaced.
            this.IsExcelFormula = IsExcelFormula;

            this.tokenizedText = CellFunction.ReplaceStaticFunctions(pageInfo, this.tokenizedText);  // tokenizes database functions, date functions, etc.

            // fill in variables through custom functions also replacing some with new tokens of dbcolumns and parameters       
            IList<CellFunction> customFunctionList = CellFunction.CreateFunctionList(pageInfo, this.tokenizedText);

            // create the Infragistics formula - this needs tokenized text!

            this.wrFormula = new wrFormula(this.tokenizedText);


            foreach (CellFunction func in customFunctionList)
            {
                // Each custom function is cast and registered so the engine can call it when
                // Evaluate runs.
                this.wrFormula.RegisterFunction((UltraCalcUserDefinedFunction)func);
            }
        }

        public CellVariableCollection VariableCollection
        {
            get { return this.variables; }
        }


        public bool HasSyntaxError
        {
            get { return this.wrFormula.HasSyntaxError; }
        }

        public string SyntaxError
        {
            get { return this.wrFormula.SyntaxError; }
        }

        public wrFormula WrFormula
        {
            get { return wrFormula; }
        }

        public bool HasAggregateFunction
        {
            // False for an empty collection; true at the first CellAggFunction found.
            get
            {
                foreach (CellVariable cv in this.variables.Variables)
                {
                    if (cv is CellAggFunction)
                        return true;
                }
                return false;
            }
        }

        public List<CellVariable> GetVariables(CellVariableCollectionFilter includeFilter = CellVariableCollectionFilter.All)
        {
            List<CellVariable> returnList = new List<CellVariable>();
            foreach (var variable in this.variables.Variables)
            {
                // With All, every variable is kept; otherwise a variable is kept only if its type
                // matches a set flag, so DataField | Parameter keeps both kinds, and types with no
                // flag here appear only under All.
                if (includeFilter == CellVariableCollectionFilter.All || (variable is CellDataField && includeFilter.HasFlag(CellVariableCollectionFilter.DataField))
                    || (variable is CellAggFunction && includeFilter.HasFlag(CellVariableCollectionFilter.AggFunction)) || (variable is CellReference && includeFilter.HasFlag(CellVariableCollectionFilter.CellReference))
                    || (variable is WidgetCellReference && includeFilter.HasFlag(CellVariableCollectionFilter.WidgetCellReference)) || (variable is CellLinkedReport && includeFilter.HasFlag(CellVariableCollectionFilter.LinkedReport))
                    || (variable is CellParameter && includeFilter.HasFlag(CellVariableCollectionFilter.Parameter)))
                {
                    returnList.Add(variable);
                }
            }
            return returnList;
        }

        private string EvaluateAsExcelFormula(ICellVariableValueProvider cellVariableValueProvider, bool convertNullToBlank)
        {
            // Each variable's token, wrapped in single quotes, is replaced by its value, and "'="
            // is prefixed. With text "'T1'+1" and T1 giving "5", the result is "'=5+1".
            string returnValue = this.tokenizedText;
            foreach (var variable in this.variables.Variables)
            {
                string formulaValue = variable.GetValue(cellVariableValueProvider, convertNullToBlank);
                if (formulaValue == SuppressField)
                    return SuppressField;
                returnValue = returnValue.Replace("'" + variable.Token + "'", formulaValue);
            }
            return "'=" + returnValue;
        }

        public object Evaluate(ICellVariableValueProvider cellVariableValueProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
        {
            // The Excel path returns a string and never touches wrFormula.
            if (this.IsExcelFormula)
                return EvaluateAsExcelFormula(cellVariableValueProvider, convertNullToBlank);
            object returnValue;
            foreach (var variable in this.variables.Variables)
            {
                // The suppression check calls GetValue without allowHiddenColumns; the value set
                // on the token comes from a second call that passes it.
                if (variable.GetValue(cellVariableValueProvider, convertNullToBlank) == SuppressField)
                    return SuppressField;
                wrFormula.SetTokenValue(variable.Token, variable.GetValue(cellVariableValueProvider, convertNullToBlank, allowHiddenColumns));
            }

            try
            {
                returnValue = wrFormula.Evaluate();
            }
            catch (Exception e)
            {
                // The tokenized text is logged for context and the exception is rethrown with its
                // stack intact.
                logger.Error("Exception evaluating expression: " + this.tokenizedText, e);
                throw;
            }

            // With the default convertNullToBlank, a null engine result comes back as an empty
            // string.
            if (returnValue == null && convertNullToBlank)
                return string.Empty;
            else
                return returnValue;
        }

        //converts the {columnId} to {alias}
        public static string ConvertDbToAliasNames(PageInfo pageInfo, string formula)
        {
            var idList = EntityColumnsCollection.GetColumnNames(pageInfo, formula, isMnemonic: false);
            foreach (var id in idList)
            {
                // String.Replace swaps every occurrence. If an id "12" maps to mnemonic "Amount",
                // "{12}*2" becomes "{Amount}*2".
                formula = formula.Replace($"{{{id}}}", $"{{{pageInfo.GetMnemonicFromId(id)}}}");
            }
            return formula;
        }

        public static string ConvertDbToAliasNamesNoReport(PageInfo pageInfo, string formula)
        {
            // Same as ConvertDbToAliasNames, but the column names come from the page's setup
            // entities rather than the static collection.
            var idList = pageInfo.SetupData.Entities.GetColumnNames(pageInfo, formula, isMnemonic: false);
            foreach (var id in idList)
            {
                formula = formula.Replace($"{{{id}}}", $"{{{pageInfo.GetMnemonicFromId(id)}}}");
            }
            return formula;
        }

        public static string ConvertDbToAliasNamesNoReportUsingMetadata(PageInfo pageInfo, string formula)
        {
            // Both the name lookup and the id-to-mnemonic mapping here go through the metadata
            // variants.
            var idList = pageInfo.SetupData.Entities.GetColumnNamesUsingMetadata(pageInfo, formula, isMnemonic: false);
            foreach (var id in idList)
            {
                formula = formula.Replace($"{{{id}}}", $"{{{pageInfo.GetMnemonicFromIdUsingMetadata(id)}}}");
            }
            return formula;
        }

        //converts the {alias} to {columnId}
        public static string ConvertAliasToDbNames(PageInfo pageInfo, string formula)
        {
            // Reverse of ConvertDbToAliasNames: each alias found in braces is replaced by its
            // column id.
            var aliasList = EntityColumnsCollection.GetColumnNames(pageInfo, formula, isMnemonic: true);
            foreach (var alias in aliasList)
            {
                formula = formula.Replace($"{{{alias}}}", $"{{{pageInfo.GetIdFromMnemonic(alias)}}}");
            }
            return formula;
        }

        public static string ConvertAliasToDbNamesNoReport(PageInfo pageInfo, string formula)
        {
            var aliasList = pageInfo.SetupData.Entities.GetColumnNames(pageInfo, formula, isMnemonic: true);
            foreach (var alias in aliasList)
            {
                formula = formula.Replace($"{{{alias}}}", $"{{{pageInfo.GetIdFromMnemonic(alias)}}}");
            }
            return formula;
        }

        public static string ConvertAliasToDbNamesNoReportUsingMetadata(PageInfo pageInfo, string formula)
        {
            var aliasList = pageInfo.SetupData.Entities.GetColumnNamesUsingMetadata(pageInfo, formula, isMnemonic: true);
            foreach (var alias in aliasList)
            {
                formula = formula.Replace($"{{{alias}}}", $"{{{pageInfo.GetIdFromMnemonicUsingMetadata(alias)}}}");
            }
            return formula;
        }



        //to create and validate a formula, we should always prepare it(prepare text compresses blanks) and compress formula text
        public static CellFormula CreateFormula(PageInfo pageInfo, string formulaText, CellVariableCollectionFilter filter)
        {
            // Builders run in a fixed order: parameters, data fields, then aggregate functions,
            // each working on the text the previous one returned.
            formulaText = CellFormulaHelper.PrepareFormulaText(formulaText);
            var variableCollection = new CellVariableCollection(pageInfo);
            if (filter.HasFlag(CellVariableCollectionFilter.Parameter))
            {
                formulaText = AddFormulaVariables(formulaText, variableCollection, new CellParameterCollectionBuilder(pageInfo));
            }
            if (filter.HasFlag(CellVariableCollectionFilter.DataField))
            {
                formulaText = AddFormulaVariables(formulaText, variableCollection, new CellDataFieldCollectionBuilder(pageInfo));
            }
            if (filter.HasFlag(CellVariableCollectionFilter.AggFunction))
            {
                // The aggregate builder is also handed the shared collection, which by now holds
                // any parameter and data-field variables.
                formulaText = AddFormulaVariables(formulaText, variableCollection, new CellAggFunctionCollectionBuilder(pageInfo, variableCollection));
            }
            // The first character of the prepared text is dropped, and the constructor then
            // rebuilds the variable list from this collection with the All filter.
            return new CellFormula(pageInfo, formulaText.Substring(1), variableCollection);
        }

        static string AddFormulaVariables(string formulaText, CellVariableCollection variableCollection, CellVariableCollectionBuilder collectionBuilder)
        {
            // The builder returns rewritten text; FinalizeCollection runs before its variables are
            // merged into the shared collection.
            formulaText = collectionBuilder.AddVariablesFromText(formulaText, null);
            collectionBuilder.FinalizeCollection();
            variableCollection.AddAll(collectionBuilder);
            return formulaText;
        }

        public static bool IsSingleDataFieldFormulaFormat(string formulaText)
        {
            // Only the end is anchored: "={a}" and "x = {a}" match, while "={a}+1" and "={a}{b}"
            // do not.
            return Regex.IsMatch(formulaText, @"=\s*{[^}]+}$");
        }
    }
}
