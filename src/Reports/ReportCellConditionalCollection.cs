using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// The conditionals of a cell, applied in order when the cell is executed.
	/// </summary>
	public class ReportCellConditionalCollection : List<CellConditional>
	{
		/// <summary>
		/// Name of the relation from a cell row to its "conditional" rows.
		/// </summary>
		public const string CellRelationName = "cell_conditional";

		/// <summary>
		/// What the row and section must do after the conditionals of a cell were evaluated.
		/// </summary>
		public class EvaluateReturnData
		{
			/// <summary>The row is not written.</summary>
			public bool SuppressRow;
			/// <summary>The section instance is not written.</summary>
			public bool SuppressSection;
			/// <summary>A page break is set at the row.</summary>
			public bool PageBreak;
		}

		private PageInfo pageInfo;

		/// <summary>
		/// Creates an empty collection of the session.
		/// </summary>
		public ReportCellConditionalCollection(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// Reads the conditionals of a cell row; a data set without conditionals gives none.
		/// </summary>
		public void LoadData(DataRow cellRow)
		{
			Clear();
			if (!cellRow.Table.ChildRelations.Contains(CellRelationName))
			{
				return;
			}
			foreach (DataRow row in cellRow.GetChildRows(CellRelationName))
			{
				Add(CellConditional.Load(pageInfo, row));
			}
		}

		/// <summary>
		/// Writes the conditionals as rows of the "conditional" table under the cell's row.
		/// </summary>
		public void SaveData(DataRow cellRow, DataTable condTable)
		{
			foreach (CellConditional conditional in this)
			{
				conditional.SaveData(cellRow, condTable);
			}
		}

		/// <summary>
		/// Prepares every conditional for the variable builders.
		/// </summary>
		public void SetExecutionReady()
		{
			foreach (CellConditional conditional in this)
			{
				conditional.SetExecutionReady();
			}
		}

		/// <summary>
		/// Lets a variable builder tokenize the conditions and formula attributes.
		/// </summary>
		public void ProcessForBuildCollection(CellVariableCollectionBuilder.AddVariablesFromTextDelegate addVariablesFromText, Cell cell)
		{
			foreach (CellConditional conditional in this)
			{
				if (conditional.ExecuteFormula == null)
				{
					conditional.SetExecutionReady();
				}
				conditional.ExecuteFormula = addVariablesFromText(conditional.ExecuteFormula, cell);
				if (conditional.ExecuteAttribute != null)
				{
					conditional.ExecuteAttribute = addVariablesFromText(conditional.ExecuteAttribute, cell);
				}
			}
		}

		/// <summary>
		/// The tokenized conditions and formula attributes.
		/// </summary>
		public List<string> GetTokenizedFormulas()
		{
			List<string> formulas = new List<string>();
			foreach (CellConditional conditional in this)
			{
				if (conditional.ExecuteFormula != null)
				{
					formulas.Add(conditional.ExecuteFormula);
				}
				if (conditional.ExecuteAttribute != null)
				{
					formulas.Add(conditional.ExecuteAttribute);
				}
			}
			return formulas;
		}

		/// <summary>
		/// The conditions and formula attributes as designed.
		/// </summary>
		public List<string> GetUnTokenizedFormulas()
		{
			List<string> formulas = new List<string>();
			foreach (CellConditional conditional in this)
			{
				formulas.Add(conditional.Formula);
				if (conditional.Attribute != null && conditional.Attribute.ToString().StartsWith("="))
				{
					formulas.Add(conditional.Attribute.ToString());
				}
			}
			return formulas;
		}

		/// <summary>
		/// Builds the execution formulas of every conditional.
		/// </summary>
		public void CreateExecutionFormula(CellVariableCollection variableCollection)
		{
			foreach (CellConditional conditional in this)
			{
				conditional.CreateExecutionFormula(variableCollection);
			}
		}

		/// <summary>
		/// Evaluates the conditions on the provider's values. With applyFormatting, the true
		/// ChangeAttribute and ChangeText conditionals change the executed cell; otherwise the true
		/// SuppressCell conditionals empty it and the returned data tells which row, section and page
		/// actions hold.
		/// </summary>
		public EvaluateReturnData Evaluate(ICellVariableValueProvider cellVariableDataProvider, Cell executeCell, bool applyFormatting = false)
		{
			EvaluateReturnData data = new EvaluateReturnData();
			// CellValue() in a condition or attribute reads the executed cell.
			pageInfo.Report.Cells.CurrentExecuteCell = executeCell;
			foreach (CellConditional conditional in this)
			{
				if (!conditional.IsTrue(cellVariableDataProvider))
				{
					continue;
				}
				switch (conditional.Action)
				{
					case CellConditional.ActionTypes.ChangeAttribute:
						if (applyFormatting)
						{
							string color = conditional.GetAttributeValue(cellVariableDataProvider);
							if (!string.IsNullOrEmpty(color))
							{
								executeCell.ForegroundColor = Utilities.GetColorFromName(color, true);
							}
							if (conditional.Attribute2 != null && conditional.Attribute2.ToString() != "")
							{
								executeCell.BackgroundColor = Utilities.GetColorFromName(conditional.Attribute2.ToString(), true);
							}
						}
						break;
					case CellConditional.ActionTypes.ChangeText:
						if (applyFormatting)
						{
							executeCell.Text = conditional.GetAttributeValue(cellVariableDataProvider);
						}
						break;
					case CellConditional.ActionTypes.SuppressCell:
						if (!applyFormatting)
						{
							executeCell.Text = "";
						}
						break;
					case CellConditional.ActionTypes.SuppressRow:
						data.SuppressRow = true;
						break;
					case CellConditional.ActionTypes.SuppressSection:
						data.SuppressSection = true;
						break;
					case CellConditional.ActionTypes.PageBreak:
						data.PageBreak = true;
						break;
				}
			}
			pageInfo.Report.Cells.CurrentExecuteCell = null;
			return data;
		}
	}
}
