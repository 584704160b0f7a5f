/*
 * Evaluates a header's source formula for each row. Any exception becomes the text "ERROR: " plus
 * its message, so the failure shows up as a header value instead of stopping processing.
 */
using System;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessHeaderDefinitionExecute : CrossTabProcessHeaderDefinition
	{
		private CellFormula formula;

		public CrossTabProcessHeaderDefinitionExecute(ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child)
			: base(header, child)
		{
			this.formula = header.SourceCell.Formula;
		}

		public override object GetValue(ICellVariableValueProvider cellVariableDataProvider)
		{
			try
			{
				return this.formula.Evaluate(cellVariableDataProvider, true, false);
			}
			catch (Exception ex)
			{
				return String.Format("ERROR: {0}", ex.Message);
			}
		}
	}
}
