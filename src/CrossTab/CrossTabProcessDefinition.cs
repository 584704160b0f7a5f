/*
 * Turns a report cross tab into processing definitions: a chain of row header definitions, a chain
 * of column header definitions, and one data definition that holds every tabulation. Subclasses
 * decide through the two factory methods how headers and data are evaluated. The base constructor
 * calls those methods, so they run before any subclass constructor body.
 */
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	abstract class CrossTabProcessDefinition
	{
		protected List<CrossTabProcessHeaderDefinition> columnDefs;
		protected List<CrossTabProcessHeaderDefinition> rowDefs;
		protected CrossTabProcessDataDefinition dataDef;


		public CrossTabProcessDefinition(PageInfo pageInfo, ReportCrossTab crossTab)
		{
			this.columnDefs = new List<CrossTabProcessHeaderDefinition>();
			this.rowDefs = new List<CrossTabProcessHeaderDefinition>();

			if (crossTab.RowHeaders.Count > 0)
			{
				CrossTabProcessHeaderDefinition child = null;

				// Built from the last header backward so that each definition receives the next
				// level as its child, and inserting at 0 keeps report order. Headers A, B, C give
				// C with no child, B with child C, A with child B, and the list A, B, C.
				for (int index = crossTab.RowHeaders.Count - 1; index >= 0; index--)
				{
					CrossTabProcessHeaderDefinition def = this.CreateHeaderDefinition(pageInfo, crossTab.RowHeaders[index], child);

					this.rowDefs.Insert(0, def);

					child = def;
				}
			}

			if (crossTab.ColumnHeaders.Count > 0)
			{
				CrossTabProcessHeaderDefinition child = null;

				for (int index = crossTab.ColumnHeaders.Count - 1; index >= 0; index--)
				{
					CrossTabProcessHeaderDefinition def = this.CreateHeaderDefinition(pageInfo, crossTab.ColumnHeaders[index], child);

					this.columnDefs.Insert(0, def);

					child = def;
				}
			}

			// Created after all header definitions, so a subclass can pass it whatever header
			// creation collected.
			this.dataDef = this.CreateDataDefinition(pageInfo);

			foreach (ReportCrossTabTabulation tabulation in crossTab.Tabulations)
			{
				this.dataDef.AddTabulation(tabulation);
			}
		}

		public List<CrossTabProcessHeaderDefinition> ColumnDefinitions
		{
			get
			{
				return this.columnDefs;
			}
		}

		public List<CrossTabProcessHeaderDefinition> RowDefinitions
		{
			get
			{
				return this.rowDefs;
			}
		}

		public CrossTabProcessDataDefinition DataDefinition
		{
			get
			{
				return this.dataDef;
			}
		}

		protected abstract CrossTabProcessHeaderDefinition CreateHeaderDefinition(PageInfo pageInfo, ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child);

		protected abstract CrossTabProcessDataDefinition CreateDataDefinition(PageInfo pageInfo);
	}
}
