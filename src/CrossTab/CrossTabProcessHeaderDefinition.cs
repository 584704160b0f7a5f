/*
 * Pairs a report header with the definition of the next header level, and creates data header
 * nodes for its values.
 */
using System;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	abstract class CrossTabProcessHeaderDefinition
	{
		private CrossTabProcessHeaderDefinition child;
		private ReportCrossTabHeader header;

		public CrossTabProcessHeaderDefinition(ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child)
		{
			this.header = header;
			this.child = child;
		}

		public ReportCrossTabHeader Header
		{
			get
			{
				return this.header;
			}
		}

		public abstract Object GetValue(ICellVariableValueProvider cellVariableDataProvider);

		public CrossTabDataHeaderNode NewChildDataHeaderNode(String value)
		{
			// Totals are requested only when a child level exists and the header's total placement
			// is not None, so the last level never gets them.
			return new CrossTabDataHeaderNode(value, this.child, this.child != null ? this.header.TotalPlacement != ReportCrossTab.TotalPlacement.None : false);
		}
	}
}
