/*
 * Computes a tabulation's value by evaluating its source cell formula against the current row's
 * provider, with both evaluation flags off.
 */
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessDataValueExecute : ICrossTabProcessDataValue
	{
		private CellFormula formula;

		public CrossTabProcessDataValueExecute(CellFormula formula)
		{
			this.formula = formula;
		}

		public object GetValue(ICellVariableValueProvider valueProvider)
		{
			return this.formula.Evaluate(valueProvider, false, false);
		}
	}
}
