using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A conditional of a cell: when its formula is true for the row, its action applies (change the
	/// colors or the text of the cell, suppress the cell, row or section, or break the page).
	/// </summary>
	public class CellConditional
	{
		/// <summary>
		/// What a conditional does when its formula is true.
		/// </summary>
		public enum ActionTypes
		{
			/// <summary>Attribute is the font color and Attribute2, if set, the background color.</summary>
			ChangeAttribute,
			/// <summary>Attribute is the new text, or a formula ("=...") giving it.</summary>
			ChangeText,
			/// <summary>The cell is shown empty.</summary>
			SuppressCell,
			SuppressRow,
			SuppressSection,
			PageBreak
		}

		private PageInfo pageInfo;
		private CellFormula formula;
		private CellFormula attributeFormula;

		/// <summary>
		/// Creates an empty conditional of the session.
		/// </summary>
		public CellConditional(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// The condition as designed, e.g. "={Orders.Amount} > 100".
		/// </summary>
		public string Formula { get; set; } = "";

		/// <summary>
		/// What the conditional does when its formula is true.
		/// </summary>
		public ActionTypes Action { get; set; }

		/// <summary>
		/// The action's value: a color or a text (a text starting with "=" is a formula).
		/// </summary>
		public object Attribute { get; set; }

		/// <summary>
		/// The action's second value (the background color of ChangeAttribute).
		/// </summary>
		public object Attribute2 { get; set; }

		/// <summary>
		/// The condition prepared and tokenized for execution, starting with "=".
		/// </summary>
		public string ExecuteFormula { get; set; }

		/// <summary>
		/// The attribute prepared and tokenized for execution when it is a formula, otherwise null.
		/// </summary>
		public string ExecuteAttribute { get; set; }

		private bool IsAttributeFormula
		{
			get { return Attribute != null && Attribute.ToString().StartsWith("="); }
		}

		/// <summary>
		/// Prepares the condition (and a formula attribute) for the variable builders.
		/// </summary>
		public void SetExecutionReady()
		{
			string text = (Formula ?? "").StartsWith("=") ? Formula : "=" + Formula;
			ExecuteFormula = CellFormulaHelper.PrepareFormulaText(Entity.ReplaceLanvalinFormulaFields(pageInfo, text));
			ExecuteAttribute = IsAttributeFormula
				? CellFormulaHelper.PrepareFormulaText(Entity.ReplaceLanvalinFormulaFields(pageInfo, Attribute.ToString()))
				: null;
		}

		/// <summary>
		/// Builds the execution formulas from the tokenized texts and the report's variables.
		/// </summary>
		public void CreateExecutionFormula(CellVariableCollection variableCollection)
		{
			if (string.IsNullOrEmpty(ExecuteFormula))
			{
				SetExecutionReady();
			}
			formula = new CellFormula(pageInfo, ExecuteFormula.Substring(1), variableCollection);
			attributeFormula = ExecuteAttribute != null ? new CellFormula(pageInfo, ExecuteAttribute.Substring(1), variableCollection) : null;
		}

		/// <summary>
		/// Drops the execution state, so the next execution prepares the conditional again.
		/// </summary>
		public void ResetExecution()
		{
			formula = null;
			attributeFormula = null;
			ExecuteFormula = null;
			ExecuteAttribute = null;
		}

		/// <summary>
		/// True when the condition holds for the values of the provider; false without an execution
		/// formula or with a syntax error.
		/// </summary>
		public bool IsTrue(ICellVariableValueProvider cellVariableDataProvider)
		{
			if (formula == null || formula.HasSyntaxError)
			{
				return false;
			}
			object result = formula.Evaluate(cellVariableDataProvider);
			bool isTrue;
			return result != null && bool.TryParse(result.ToString(), out isTrue) && isTrue;
		}

		/// <summary>
		/// The attribute's value: a formula attribute evaluated on the provider, otherwise its text.
		/// </summary>
		public string GetAttributeValue(ICellVariableValueProvider cellVariableDataProvider)
		{
			if (attributeFormula != null)
			{
				object value = attributeFormula.Evaluate(cellVariableDataProvider);
				return value == null ? "" : value.ToString();
			}
			return Attribute == null ? "" : Attribute.ToString();
		}

		/// <summary>
		/// The token and value of each variable of the condition, read through the provider.
		/// </summary>
		public IEnumerable<ValueTuple<string, string>> GetTokensAndValues(ICellVariableValueProvider cellVariableDataProvider)
		{
			var list = new List<ValueTuple<string, string>>();
			if (formula != null)
			{
				foreach (CellVariable variable in formula.VariableCollection.Variables)
				{
					list.Add(new ValueTuple<string, string>(variable.Token, variable.GetValue(cellVariableDataProvider)));
				}
			}
			if (attributeFormula != null)
			{
				foreach (CellVariable variable in attributeFormula.VariableCollection.Variables)
				{
					list.Add(new ValueTuple<string, string>(variable.Token, variable.GetValue(cellVariableDataProvider)));
				}
			}
			return list;
		}

		/// <summary>
		/// Reads a conditional from a row of the "conditional" table; the action may be stored by
		/// name or number.
		/// </summary>
		public static CellConditional Load(PageInfo pageInfo, DataRow row)
		{
			CellConditional conditional = new CellConditional(pageInfo);
			conditional.Formula = row["formula"].ToString();
			ActionTypes action;
			conditional.Action = Enum.TryParse(row["action"].ToString(), true, out action) ? action : ActionTypes.ChangeAttribute;
			conditional.Attribute = row["attribute"] == DBNull.Value ? null : row["attribute"];
			conditional.Attribute2 = row["attribute2"] == DBNull.Value ? null : row["attribute2"];
			return conditional;
		}

		/// <summary>
		/// Writes the conditional as a row of the "conditional" table under the cell's row.
		/// </summary>
		public void SaveData(DataRow cellRow, DataTable condTable)
		{
			DataRow row = condTable.NewRow();
			row["formula"] = Formula;
			row["action"] = Action.ToString();
			if (Attribute != null)
			{
				row["attribute"] = Attribute.ToString();
			}
			if (Attribute2 != null)
			{
				row["attribute2"] = Attribute2.ToString();
			}
			condTable.Rows.Add(row);
			row.SetParentRow(cellRow);
		}
	}
}
