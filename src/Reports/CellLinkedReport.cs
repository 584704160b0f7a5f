using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// The link of a cell to a linked report. Its value is the values of the "from" fields on the
	/// current row, joined by [wrFieldSeparator]; with a condition, the values of every row of the
	/// section instance that met the condition, each row's values joined the same way and the rows
	/// joined by |^|.
	/// </summary>
	public class CellLinkedReport : CellVariable
	{
		/// <summary>Joins the field values of one row.</summary>
		public const string FieldSeparator = "[wrFieldSeparator]";
		/// <summary>Joins the rows of a conditional link.</summary>
		public const string RowSeparator = "|^|";

		private List<string> fromNames;
		private List<string> toNames;
		private string condition;
		private CellFormula conditionFormula;
		private List<string> conditionalValues = new List<string>();
		private bool conditionalValuesRead;

		/// <summary>
		/// Creates the link of a cell to the linked report, passing the "from" fields' values to the "to" fields.
		/// </summary>
		public CellLinkedReport(PageInfo pageInfo, Cell cell, string linkedReportName, string token, List<string> fromNames, List<string> toNames, string udfData, string condition)
			: base(pageInfo, linkedReportName, token)
		{
			this.fromNames = fromNames ?? new List<string>();
			this.toNames = toNames ?? new List<string>();
			this.condition = condition;
		}

		/// <summary>
		/// The linked report's fields joined by [wrFieldSeparator], as ExecuteReportAsLinked reads them.
		/// </summary>
		public string LinkedFieldNameStr
		{
			get { return string.Join(FieldSeparator, toNames); }
		}

		/// <summary>
		/// True when only rows meeting a condition are linked.
		/// </summary>
		public bool HasCondition
		{
			get { return !string.IsNullOrWhiteSpace(condition); }
		}

		/// <summary>
		/// The tokenized condition formula text, starting with "=".
		/// </summary>
		public string Condition
		{
			get { return condition; }
		}

		/// <summary>
		/// Builds the condition formula from the variables of the cell's collection.
		/// </summary>
		public void CreateConditionFormula(CellVariableCollection variableCollection)
		{
			if (HasCondition)
			{
				string text = condition.StartsWith("=") ? condition.Substring(1) : condition;
				conditionFormula = new CellFormula(pageInfo, text, variableCollection);
			}
		}

		/// <summary>
		/// Adds the current row's field values when the row meets the condition. The first row after
		/// the values were read starts a new list.
		/// </summary>
		public void SetConditionalValues(ExecuteDataTable executeDt)
		{
			if (conditionFormula == null || conditionFormula.HasSyntaxError)
			{
				return;
			}
			if (conditionalValuesRead)
			{
				conditionalValues.Clear();
				conditionalValuesRead = false;
			}
			object result = conditionFormula.Evaluate(executeDt, true, true);
			bool isMet;
			if (result != null && bool.TryParse(result.ToString(), out isMet) && isMet)
			{
				string rowValues = GetRowValues(executeDt);
				if (!conditionalValues.Contains(rowValues))
				{
					conditionalValues.Add(rowValues);
				}
			}
		}

		private string GetRowValues(ExecuteDataTable executeDt)
		{
			return string.Join(FieldSeparator, fromNames.Select(f => executeDt.GetCurrentValue(f) ?? ""));
		}

		/// <summary>
		/// While data is read (an ExecuteDataTable), the link value of the current row or, with a
		/// condition, of the rows met so far; otherwise the value the provider holds for this variable.
		/// </summary>
		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			ExecuteDataTable executeDt = cellVariableDataProvider as ExecuteDataTable;
			if (executeDt == null)
			{
				return cellVariableDataProvider == null ? (convertNullToBlank ? "" : null) : cellVariableDataProvider.GetValue(this, convertNullToBlank);
			}
			if (HasCondition)
			{
				conditionalValuesRead = true;
				return string.Join(RowSeparator, conditionalValues);
			}
			return GetRowValues(executeDt);
		}

		/// <summary>
		/// The link value as GetValue gives it.
		/// </summary>
		public string GetValueString(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank)
		{
			return GetValue(cellVariableDataProvider, convertNullToBlank);
		}
	}
}
