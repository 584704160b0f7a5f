/*
 * Holds a tabulation method and a value processor for each tabulation, in the order AddTabulation
 * is called; the subclass builds each processor. Both lists use one shared index per tabulation,
 * which GetDataValueProcessor and NewDataDataNode rely on. SetTabulationSwitch is a per-row hook.
 * In this base class it does nothing, and GetDataValueProcessor returns the processor
 * unconditionally.
 */
using System.Collections.Generic;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	abstract class CrossTabProcessDataDefinition
	{
		private List<ReportCrossTabTabulation.TabulationMethod> tabulationMethods = new List<ReportCrossTabTabulation.TabulationMethod>();
		private List<ICrossTabProcessDataValue> valueProcessors = new List<ICrossTabProcessDataValue>();

		public void AddTabulation(ReportCrossTabTabulation tabulation)
		{
			this.tabulationMethods.Add(this.CreateTabulationMethod(tabulation));
			this.valueProcessors.Add(this.CreateDataValueProcessor(tabulation));
		}

		public int NumberOfTabulations
		{
			get
			{
				return this.tabulationMethods.Count;
			}
		}

		public CrossTabDataDataNode NewDataDataNode()
		{
			return new CrossTabDataDataNode(this.tabulationMethods);
		}

		public virtual void SetTabulationSwitch(ICellVariableValueProvider valueProvider)
		{
		}

		public virtual ICrossTabProcessDataValue GetDataValueProcessor(int tabulationIndex)
		{
			return this.valueProcessors[tabulationIndex];
		}

		protected virtual ReportCrossTabTabulation.TabulationMethod CreateTabulationMethod(ReportCrossTabTabulation tabulation)
		{
			return tabulation.Method;
		}

		protected abstract ICrossTabProcessDataValue CreateDataValueProcessor(ReportCrossTabTabulation tabulation);
	}
}
