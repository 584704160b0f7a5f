using System;
using System.Collections.Generic;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
	public class CellLinkedReportCollectionBuilder : CellVariableCollectionBuilder
	{
		CellVariableCollection variableCollection;

		public CellLinkedReportCollectionBuilder(PageInfo pageInfo, CellVariableCollection variableCollection)
			: base(pageInfo, "ltok!:")
		{
			this.variableCollection = variableCollection;
		}

		/// <summary>
		/// Linked report data comes from the cell itself, not from its text, so no text is
		/// rewritten.
		/// </summary>
		public override void AddVariablesAndPrepare(Cell cell)
		{
			// AddVariablesFromText is expecting cell text which we don't have so we call it with null, knowing it will return null.
			this.AddVariablesFromText(null, cell);
		}

		public override string AddVariablesFromText(string text, Cell cell = null)
		{
			// Any information for column structure that we need should be gathered here and added to CellLinkedReport
			// For performance reasons, we don't validate all fields in the LinkedReportData now - we do that when generating the report link.

			if (!cell.LinkedReportData.HasData) // linked report is not set for this cell
			{
				return null;
			}

			// Get the entities for the cell text so we can build the linked report.
			IList<Entity> cellTextEntities = null;

			ExecuteBreakField footerBreakField = null;
			// Exactly one of a row footer, section footer, and any other cell should be defined
			Section section = this.pageInfo.Report.Sections.GetSection(cell.Row);
			if (cell.Type == CellType.Widget)
			{
				Chart chart = this.pageInfo.Report.Widgets.GetById(cell.WidgetId) as Chart;
				if (chart == null)
				{
					throw new Exception("Can only have linked report on chart widget");
				}
				if (chart.DataMethod == ChartDataMethod.PointsInCells)
				{
					return null;
				}
				// Only the first data cell of the chart decides the link's fields.
				Cell dataCell = this.pageInfo.Report.Cells.GetCellById(chart.DataCellIds[0]);
				if (dataCell == null)
				{
					return null;
				}
				Row row = this.pageInfo.Report.Rows.GetRow(dataCell.Row);
				if (row.IsGroupFooter)
				{
					footerBreakField = new ExecuteBreakField(pageInfo, row.GroupBreakName, true);
				}
				else if (row.IsDetailSection)
				{
					cellTextEntities = this.pageInfo.Report.Cells.GetCellById(chart.DataCellIds[0]).Entities;
				}
				else
				{
					return null;
				}
			}
			else
			{
				IList<Entity> entitiesFromCellText = this.GetEntitiesFromCellText(cell.ExecuteText, variableCollection);
				bool containsAggFunctions = CellAggFunctionCollectionBuilder.ContainsAggFunctions(pageInfo, cell, true);
				// The non-short-circuit "|" binds tighter than "&&", so any aggregate function in
				// the cell takes this branch.
				if (section.IsReportFooter && entitiesFromCellText.Count == 0|containsAggFunctions)
				{
					// Do Nothing
				}
				else if (section.IsFooterGroup && cell.SumFlag|containsAggFunctions)
				{
					footerBreakField = new ExecuteBreakField(this.pageInfo, section.GroupBreakName, true);
				}
				else if (section.IsFooterGroup || section.IsHeaderGroup)
				{
					// Formula sections, text without fields, or text using only the break entity
					// link by the group break fields.
					if (section.IsFormula || entitiesFromCellText.Count == 0 ||
					    (entitiesFromCellText.Count == 1 && entitiesFromCellText[0].Name == section.GroupBreakEntityName))
					{
						footerBreakField = new ExecuteBreakField(this.pageInfo, section.GroupBreakName, true);
					}
					else
					{
						cellTextEntities = entitiesFromCellText;
					}
				}
				else if (entitiesFromCellText.Count > 0)
				{
					cellTextEntities = entitiesFromCellText;
				}
				else
				{
					cellTextEntities = this.GetEntitiesFromSection(this.pageInfo.Report.Sections.GetSection(cell.Row));
				}
				// With no entities found, fields in the link condition take over and replace any
				// footer break.
				if (cellTextEntities == null && cell.LinkedReportData.HasLinkedReportCondition)
				{
					IList<Entity> entitiesFromLinkedReportCondition = GetEntitiesFromCellText(cell.LinkedReportData.ExecuteLinkedReportCondition, variableCollection);
					if (entitiesFromLinkedReportCondition.Count > 0)
					{
						cellTextEntities = entitiesFromLinkedReportCondition;
						footerBreakField = null;
					}
				}
			}

			// Handle any row cross reference name change attributes
			List<string> fromNames;
			List<string> toNames;
			// Report footers link without field mappings unless the cell is a widget.
			if (!section.IsReportFooter || (cell != null && cell.WidgetId != -1))
			{
				if (cell.LinkedReportData.HasSpecficFields)
				{
					fromNames = cell.LinkedReportData.LinkedReportFields.GetFromFieldNames();
					toNames = cell.LinkedReportData.LinkedReportFields.GetToFieldNames();
				}
				else
				{
					if (footerBreakField != null)
					{
						fromNames = new List<string>();
						fromNames.AddRange(footerBreakField.BreakFields);
					}
					else if (cellTextEntities != null)
					{
						fromNames = this.GetKeyFieldsFromEntities(cellTextEntities);
					}
					else
					{
						fromNames = new List<string>();
					}
					// With no explicit mapping, each field maps to a field of the same name in the
					// linked report.
					toNames = fromNames;
				}
			}
			else
			{
				// Report footer
				toNames = new List<string>();
				fromNames = new List<string>();
			}

			// Add the linked report variable
			CellLinkedReport newVariable = new CellLinkedReport(
				pageInfo, 
				cell, 
				cell.LinkedReportData.LinkedReportName, 
				UniqueToken, 
				fromNames, toNames, 
				cell.LinkedReportData.LinkedReportUdfData, 
				cell.LinkedReportData.ExecuteLinkedReportCondition
				);
			Add(newVariable);
			cell.LinkedReportVariable = newVariable;

			return null;
		}

		private List<string> GetKeyFieldsFromEntities(IList<Entity> entities)
		{
			List<string> keyFields = new List<string>();
			foreach (Entity entity in entities)
			{
				foreach (KeyColumn keyColumn in entity.KeyColumns)
				{
					keyFields.Add(keyColumn.FullKeyName);

				}
			}
			return keyFields;
		}

		public override void FinalizeCollection()
		{
			// Don't need to do anything here
		}

		private IList<Entity> GetEntitiesFromCellText(string cellText, CellVariableCollection variableCollection)
		{
			// Build a unique list of entities from the cell text
			CellVariableCollection collection = this.variableCollection.BuildCollection(cellText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.AggFunction);
			IList<Entity> entities = new List<Entity>();
			foreach (CellVariable variable in collection.Variables)
			{
				if (variable is CellDataField)
				{
					CellDataField dataField = ((CellDataField)variable);
					if (!entities.Contains(dataField.Entity))
					{
						entities.Add(dataField.Entity);
					}
				}
				else if (variable is CellAggFunction)
				{
					foreach (Entity entity in ((CellAggFunction)variable).Entities)
					{
						if (!entities.Contains(entity))
						{
							entities.Add(entity);
						}
					}
				}
				else
				{
					// Only data fields and aggregates pass the filter, so any other type is
					// unexpected here.
					throw new Exception(string.Format("Unknown linked report variable: {0}", variable.GetType()));
				}
			}
			return entities;
		}

		private IList<Entity> GetEntitiesFromSection(Section section)
		{
			if (section != null)
			{
				return section.Entities;
			}
			return null;
		}
	}
}
