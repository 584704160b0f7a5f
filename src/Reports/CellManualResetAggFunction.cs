using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Aggregate that clears itself when a chosen field's value or an entity's break changes, set
	/// by the reset argument of the formula.
	/// </summary>
	public class CellManualResetAggFunction : CellAggFunction
	{
		private Entity entityBreak;
		private ExecuteBreakField fieldBreak;
		private string errorMsg;

		public CellManualResetAggFunction(PageInfo pageInfo, string name, string token, CellAggMethod method, string cellTextFragment, string resetParam, CellVariableCollection variables)
			: base(pageInfo, name, token, method, cellTextFragment)
		{
			// We want to resolve the reset param - if it's a field name we need to reset if the value of the field changes,
			// if it's an entity name, we need to reset if this entity's breaks change
			string invalidFieldName = null;
			if (!string.IsNullOrWhiteSpace(resetParam))
			{
				// Check for tokenized case
				if (resetParam.StartsWith("'"))
				{
					// Strips the surrounding quotes, so "'tok'" becomes the token "tok"; assumes
					// the argument is at least two characters long.
					resetParam = resetParam.Substring(1, resetParam.Length - 2);
					CellVariable break_var = variables.GetByToken(resetParam);
					// A token that resolves to a non-field variable is ignored, leaving both
					// breaks null so the aggregate never resets.
					if (break_var != null && break_var is CellDataField) // Need the second check because the variable returned might not actually match the resetParam.
					{
						// The field variable's name is bracketed, so "{foo.bar}" becomes "foo.bar"
						// before the column lookup.
						resetParam = break_var.Name.Substring(1, break_var.Name.Length - 2);
						if (pageInfo.Report.Entities.EntityColumns.DoesColumnExist(resetParam))
						{
							fieldBreak = new ExecuteBreakField(pageInfo, resetParam, false);
						}
						else
						{
							invalidFieldName = resetParam;
						}
					}
				}
				// Check for entity reset case
				else if (resetParam.StartsWith("{"))
				{
					// Strips the braces, so "{Orders}" becomes the entity name "Orders".
					resetParam = resetParam.Substring(1, resetParam.Length - 2);
					entityBreak = pageInfo.Report.Entities.GetEntity(resetParam);
					if (entityBreak == null)
					{
						invalidFieldName = resetParam;
					}
				}
				// Someone forgot to tokenize their bracketed or unbracketed field name, for instance by going { {foo.bar} } instead of {'{foo.bar}'}
				else
				{
					invalidFieldName = resetParam;
				}
			}

			// Calculate an error string in case there was an invalid field
			if (invalidFieldName != null)
			{
				// Built once here so that every GetValue call returns the same message instead of
				// an aggregate value.
				errorMsg = string.Format(pageInfo.LanguageDict.GetInfo("InvalidDataFieldMsg").Html, invalidFieldName);
			}
		}

		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			if (errorMsg != null)
			{
				return errorMsg;
			}
			// Hidden columns are always refused here, whatever the caller passed for
			// allowHiddenColumns.
			return base.GetValue(cellVariableDataProvider, convertNullToBlank, false);
		}

		public void ClearAggregateIfBreak(ExecuteDataTable executeDt)
		{
			// The purpose of this method is to clear the aggregate if we are past a "reset by" break.  Note that
			// it does not add any values to an existing aggregate (they are added externally later).
			if (executeDt.HasPreviousRow)
			{
				// Either break kind can trigger the reset; when both are null, the aggregate only
				// ever accumulates.
				if ((entityBreak != null && entityBreak.IsExecuteValueBreak(executeDt)) ||
					(fieldBreak != null && fieldBreak.IsBreak(executeDt, false)))
				{
					ClearAggregate();
				}
			}
		}
	}
}
