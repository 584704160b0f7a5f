/*
 * Execute-time definitions that evaluate real formulas. While the header definitions are created,
 * it gathers every entity the header formulas read and hands that set to the data definition.
 * Header formulas may only use data fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessDefinitionExecute : CrossTabProcessDefinition
	{
		/// <summary>
		/// Filled during the base constructor. This works because C# runs field initialisers before
		/// the base constructor.
		/// </summary>
		private HashSet<Entity> entities = new HashSet<Entity>();

		public CrossTabProcessDefinitionExecute(PageInfo pageInfo, ReportCrossTab crossTab) : base(pageInfo, crossTab)
		{
		}

		protected override CrossTabProcessHeaderDefinition CreateHeaderDefinition(PageInfo pageInfo, ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child)
		{
			foreach (CellVariable var in header.SourceCell.Formula.VariableCollection.Variables)
			{
				if (var is CellDataField)
				{
					Entity entity = ((CellDataField)var).Entity;

					if (!this.entities.Contains(entity))
					{
						this.entities.Add(entity);
					}
				}
				else
				{
					throw new Exception("non-datafield variable in CrossTab");
				}
			}

			return new CrossTabProcessHeaderDefinitionExecute(header, child);
		}

		protected override CrossTabProcessDataDefinition CreateDataDefinition(PageInfo pageInfo)
		{
			return new CrossTabProcessDataDefinitionExecute(this.entities);
		}
	}
}
