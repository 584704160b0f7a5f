using System.Collections.Generic;
using Infragistics.WebUI.CalcEngine;
using Infragistics.WebUI.UltraWebCalcManager;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// One formula of the formula engine: parsed from tokenized text (without '='), given the values of
    /// its quoted tokens, then evaluated with the registered cell functions.
    /// </summary>
    public class wrFormula
    {
        private readonly string formulaText;
        private readonly UltraCalcFormula formula;

        /// <summary>
        /// Parses the formula text; a syntax error is kept and reported by HasSyntaxError.
        /// </summary>
        public wrFormula(string formulaText)
        {
            this.formulaText = formulaText;
            this.formula = new UltraCalcFormula(formulaText);
        }

        /// <summary>
        /// Makes a function callable by its name in this formula.
        /// </summary>
        public void RegisterFunction(UltraCalcUserDefinedFunction function)
        {
            formula.RegisterFunction(function);
        }

        /// <summary>
        /// True when the text does not parse or names an unknown function or a wrong argument count.
        /// </summary>
        public bool HasSyntaxError
        {
            get { return formula.HasSyntaxError; }
        }

        /// <summary>
        /// Text of the syntax error, or null.
        /// </summary>
        public string SyntaxError
        {
            get { return formula.SyntaxError; }
        }

        /// <summary>
        /// Sets the value that the quoted token 'token' stands for in later evaluations.
        /// </summary>
        public void SetTokenValue(string token, string value)
        {
            formula.SetTokenValue(token, value);
        }

        /// <summary>
        /// Evaluates the formula: the result value (string, double, bool, DateTime, a function's own
        /// object or null), or an UltraCalcErrorValue when evaluation fails.
        /// </summary>
        public object Evaluate()
        {
            UltraCalcValue value = formula.Evaluate();
            return value.IsError ? value.ToErrorValue() : value.Value;
        }

        /// <summary>
        /// A fresh parse of this formula for type inference and SQL translation with the given
        /// function dictionary (null: no SQL checks).
        /// </summary>
        public FormulaParser GetFormulaParser(Dictionary<string, string[]> functionDictionary)
        {
            return new FormulaParser(formulaText, functionDictionary);
        }
    }
}
