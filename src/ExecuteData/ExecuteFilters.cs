/*
 * Turns a report's dynamic filters into tests applied to each row of an execute data table. The
 * collection builds one field per filter through CreateFilter. CreateFilter compiles the filter
 * text into a formula and picks an aggregate or a static field, depending on whether the formula
 * aggregates. For each row, Filter runs every field and ANDs the results, and each field also
 * gathers the values it sees for display. IsMatch holds the shared comparison rules for ranges and
 * value lists by format, and Finalize gives each field a last pass over the table.
 */
using System;
using System.Collections.Generic;

namespace QuaneVo.Api.ExecuteData
{
	using Common;
	using Reports;

	public class ExecuteFilters : List<ExecuteFilterField>
	{
		private DataTagger dataTagger;

		/// <summary>
		/// With no filters the list stays empty and dataTagger is not kept, so Filter returns true
		/// for every row. Each filter's Text is rewritten in place before its field is built.
		/// </summary>
		public ExecuteFilters(PageInfo pageInfo, ReportDynamicFilterCollection filters, DataTagger dataTagger)
		{
			if (filters.Count == 0)
			{
				return;
			}
			this.dataTagger = dataTagger;
			for (int i = 0; i < filters.Count; i++)
			{
				filters[i].Text = Entity.ReplaceLanvalinFormulaFields(pageInfo, filters[i].Text);
				Add(ExecuteFilterField.CreateFilter(pageInfo, filters[i], this.dataTagger));
			}
		}

		public bool Filter(ExecuteDataTable executeDt, Int64 filePos)
		{
			// ret is passed into each field as addToDisplay, so a field adds its value to the
			// display set only while every field before it passed the row; all fields are still
			// evaluated. Example: with fields A, B and C, if A fails then B and C run with false
			// and the row is rejected.
			bool ret = true;
			foreach (var filter in this)
			{
				ret &= filter.Filter(ret, executeDt, filePos);
			}
			return ret;
		}

		public void Finalize(ExecuteDataTable executeDt)
		{
			foreach (var filter in this)
			{
				filter.Finalize(executeDt);
			}
		}

		/// <summary>
		/// True when any field flags itself as untagged; isUnTagged is set only by subclasses.
		/// </summary>
		public bool IsAnyUnTagged
		{
			get
			{
				foreach (var filter in this)
				{
					if (filter.IsUnTagged)
					{
						return true;
					}
				}
				return false;
			}
		}
	}

	public abstract class ExecuteFilterField
	{
		protected Reports.ReportDynamicFilter filter;
		public string FilterId { get; private set; }
		protected List<string> values;
		public List<string> Values { get { return values; } }
		private bool isRange;
		protected CellFormula formula;
		public string FormatType
		{
			get
			{
				if (filter.Format != null)
				{
					return filter.Format.Type;
				}
				return "General";
			}
		}
		/// <summary>
		/// Distinct values this field has seen on rows that passed the filters before it; exposed
		/// as DisplayTexts.
		/// </summary>
		protected HashSet<string> filterValuesDisplay = new HashSet<string>();
		public HashSet<string> DisplayTexts { get { return filterValuesDisplay; } }
		protected bool isUnTagged;
		public bool IsUnTagged { get { return isUnTagged; } }

		public abstract bool Filter(bool addToDisplay, ExecuteDataTable executeDt, Int64 filePosition);

		public abstract void Finalize(ExecuteDataTable executeDt);

		public int DataType { get; private set; }

		public ExecuteFilterField(Reports.ReportDynamicFilter filter)
		{
			this.filter = filter;
		}

		public static ExecuteFilterField CreateFilter(PageInfo pageInfo, Reports.ReportDynamicFilter filter, DataTagger tagger)
		{
			ExecuteFilterField filterField;
			// Plain column text is wrapped into a formula, so Region becomes ={Region}; text that
			// starts with = is used as it is.
			CellFormula formula = CellFormula.CreateFormula(
				pageInfo,
				filter.Text.StartsWith("=") ? filter.Text : "={" + filter.Text + "}",
				CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.AggFunction | CellVariableCollectionFilter.Parameter);
			if (formula.HasAggregateFunction)
			{
				filterField = new AggregateExecuteFilterField(pageInfo, filter, tagger);
			}
			else
			{
				filterField = new StaticExecuteFilterField(filter);
			}
			filterField.FilterId = filter.Id;
			filterField.formula = formula;

			filterField.values = filter.Values;
			// A range needs a range slider, or a docked filter using Between, and exactly two
			// values; otherwise the values are matched one by one.
			filterField.isRange = (((filter is ReportRangeSliderDynamicFilter) || (filter is ReportDockedDynamicFilter && filter.Operation == wrFilterOperator.Between)) && filter.Values.Count == 2);

			// Formula text takes the formula's expected return type. Plain text takes the column's
			// format data type, so the column must exist in the setup entities.
			filterField.DataType = filter.Text.StartsWith("=")
				? Data.FormulaDataTypeParser.GetExpectedReturnType(pageInfo, formula)
				: pageInfo.SetupData.Entities.GetColumn(filter.Text, false).FormatDataType;

			return filterField;
		}

		/// <summary>
		/// Returns whether the row's value passes the filter; an empty value list passes
		/// everything.
		/// </summary>
		protected bool IsMatch(string currentValue)
		{
			if (this.values.Count == 0)
			{
				return true;
			}

			var format = this.FormatType;

			if (this.isRange)
			{
				// The bounds follow the filter's sort direction: ascending reads values[0] as min,
				// otherwise values[1]. Example: a Number range [20, 10] that is not ascending,
				// with current value 15, gives min 10 and max 20, so the row matches.
				var minStr = ((int)this.filter.SortDirection == (int)wrSortDirection.Ascending) ? values[0] : values[1];
				var maxStr = ((int)this.filter.SortDirection == (int)wrSortDirection.Ascending) ? values[1] : values[0];

				switch (format)
				{
					case "Date":
					{
						// An empty bound opens that side of the range by falling back to the
						// type's minimum or maximum.
						if (String.IsNullOrEmpty(minStr)) minStr = DateTime.MinValue.ToString();
						if (String.IsNullOrEmpty(maxStr)) maxStr = DateTime.MaxValue.ToString();

						DateTime min, max, curr;
						if (DateTime.TryParse(minStr, out min) && DateTime.TryParse(maxStr, out max) && DateTime.TryParse(currentValue, out curr))
						{
							return (min <= curr && curr <= max);
						}
						// If any of the three values fails to parse, control falls to the string
						// comparison below, which now uses the replaced bounds.
						break;
					}
					case "Number":
					{
						if (String.IsNullOrEmpty(minStr)) minStr = Decimal.MinValue.ToString();
						if (String.IsNullOrEmpty(maxStr)) maxStr = Decimal.MaxValue.ToString();

						decimal min, max, curr;
						if (Decimal.TryParse(minStr, out min) && Decimal.TryParse(maxStr, out max) && Decimal.TryParse(currentValue, out curr))
						{
							return (min <= curr && curr <= max);
						}
						break;
					}
					case "General":
					{
						// General tries a date range only for data types that are not numeric,
						// then tries a decimal range. The copies leave minStr and maxStr unchanged
						// for the string fallback.
						if (!Constants.DataType.IsNumeric(this.DataType) && DateTime.TryParse(currentValue, out DateTime curr))
						{
							var minS = minStr;
							var maxS = maxStr;

							if (String.IsNullOrEmpty(minS)) minS = DateTime.MinValue.ToString();
							if (String.IsNullOrEmpty(maxS)) maxS = DateTime.MaxValue.ToString();

							if (DateTime.TryParse(minS, out DateTime min) && DateTime.TryParse(maxS, out DateTime max))
							{
								return (min <= curr && curr <= max);
							}
						}

						if (Decimal.TryParse(currentValue, out decimal dec))
						{
							var minS = minStr;
							var maxS = maxStr;

							if (String.IsNullOrEmpty(minS)) minS = Decimal.MinValue.ToString();
							if (String.IsNullOrEmpty(maxS)) maxS = Decimal.MaxValue.ToString();

							if (Decimal.TryParse(minS, out decimal mind) && Decimal.TryParse(maxS, out decimal maxd))
							{
								return (mind <= dec && dec <= maxd);
							}
						}

						break;
					}
				}

				// String fallback: an empty bound is open, and the value must sort between min and
				// max under culture-sensitive String.Compare.
				return ((String.IsNullOrEmpty(minStr) || (String.Compare(minStr, currentValue) <= 0)) && (String.IsNullOrEmpty(maxStr) || (String.Compare(maxStr, currentValue) >= 0)));
			}
			else
			{
				// The row matches as soon as any single value passes the operator. Example:
				// NotEqualTo with values a and b matches a current value of a, because a differs
				// from b.
				foreach (var value in values)
				{
					switch (format)
					{
						case "Date":
						{
							if (DateTime.TryParse(value, out DateTime v1) && DateTime.TryParse(currentValue, out DateTime v2) && IsDateMatch(v1, v2))
								return true;
							break;
						}
						case "Number":
						{
							if (Decimal.TryParse(value, out decimal v1) && Decimal.TryParse(currentValue, out decimal v2) && IsDecimalMatch(v1, v2))
								return true;
							break;
						}
						case "Text":
						{
							if (IsTextMatch(currentValue, value))
								return true;
							break;
						}
						case "General":
						{
							// Once both sides parse as dates, or else as decimals, that comparison
							// alone decides this value and the text check is skipped.
							if (!Constants.DataType.IsNumeric(this.DataType) && Constants.DataType.IsDate(this.DataType) && DateTime.TryParse(value, out DateTime v1) && DateTime.TryParse(currentValue, out DateTime v2))
							{
								if (IsDateMatch(v1, v2))
								{
									return true;
								}
								break;
							}
							else if (Decimal.TryParse(value, out decimal vd1) && Decimal.TryParse(currentValue, out decimal vd2))
							{
								if (IsDecimalMatch(vd1, vd2))
								{
									return true;
								}
								break;
							}
							// For DataType 13 and a filter value of 0 or 1, the current value
							// becomes 0 when it reads false (ignoring case) and 1 otherwise.
							if ((value == "0" || value == "1") && this.DataType == 13)
							{
								currentValue = currentValue.Equals("false", StringComparison.CurrentCultureIgnoreCase) ? "0" : "1";
							}
							if (IsTextMatch(currentValue, value))
							{
								return true;
							}
							break;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Compares the row value value2 against the filter value value1 using the filter's
		/// operator; for example, GreaterThan passes when the row date is later. Operators not
		/// listed here return false.
		/// </summary>
		private bool IsDateMatch(DateTime value1, DateTime value2)
		{
			switch (this.filter.Operation)
			{
				case wrFilterOperator.EqualTo:
				case wrFilterOperator.OneOf:
				{
					if (value2.CompareTo(value1) == 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.NotEqualTo:
				{
					if (value2.CompareTo(value1) != 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.GreaterThan:
				{
					if (value2.CompareTo(value1) > 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.GreaterThanOrEqualTo:
				{
					if (value2.CompareTo(value1) >= 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.LessThan:
				{
					if (value2.CompareTo(value1) < 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.LessThanOrEqualTo:
				{
					if (value2.CompareTo(value1) <= 0)
					{
						return true;
					}
					break;
				}

			}
			return false;
		}

		/// <summary>
		/// Same operator rules as IsDateMatch, with value2 as the row value and value1 as the
		/// filter value.
		/// </summary>
		private bool IsDecimalMatch(decimal value1, decimal value2)
		{
			switch (this.filter.Operation)
			{
				case wrFilterOperator.EqualTo:
				case wrFilterOperator.OneOf:
				{
					if (value2.CompareTo(value1) == 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.NotEqualTo:
				{
					if (value2.CompareTo(value1) != 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.GreaterThan:
				{
					if (value2.CompareTo(value1) > 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.GreaterThanOrEqualTo:
				{
					if (value2.CompareTo(value1) >= 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.LessThan:
				{
					if (value2.CompareTo(value1) < 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.LessThanOrEqualTo:
				{
					if (value2.CompareTo(value1) <= 0)
					{
						return true;
					}
					break;
				}

			}
			return false;
		}

		/// <summary>
		/// The argument order is the reverse of the two helpers above: value1 is the row value and
		/// value2 is the filter value.
		/// </summary>
		private bool IsTextMatch(string value1, string value2)
		{
			switch (this.filter.Operation)
			{
				case wrFilterOperator.EqualTo:
				case wrFilterOperator.OneOf:
				{
					if (String.Compare(value1, value2) == 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.NotEqualTo:
				{
					if (String.Compare(value1, value2) != 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.GreaterThan:
				{
					if (String.Compare(value1, value2) > 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.GreaterThanOrEqualTo:
				{
					if (String.Compare(value1, value2) >= 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.LessThan:
				{
					if (String.Compare(value1, value2) < 0)
					{
						return true;
					}
					break;
				}
				case wrFilterOperator.LessThanOrEqualTo:
				{
					if (String.Compare(value1, value2) <= 0)
					{
						return true;
					}
					break;
				}

			}
			return false;
		}
	}

	public class StaticExecuteFilterField : ExecuteFilterField
	{
		public StaticExecuteFilterField(Reports.ReportDynamicFilter filter) : base(filter)
		{
		}

		public override bool Filter(bool addToDisplay, ExecuteDataTable executeDt, Int64 filePosition)
		{
			// The formula is evaluated on the current row, and the text passes through a Utilities
			// call before it is stored for display or matched. A row that this field later rejects
			// still adds its value to the display set.
			string currentValue = formula.Evaluate(executeDt, true, false).ToString();
			currentValue = Utilities.RemoveScriptAttacks(currentValue);
			if (addToDisplay)
			{
				if (!filterValuesDisplay.Contains(currentValue))
				{
					filterValuesDisplay.Add(currentValue);
				}
			}
			if (values.Count == 0)
			{
				return true;
			}
			return IsMatch(currentValue);
		}

		/// <summary>
		/// Static fields need no pass over the whole table.
		/// </summary>
		public override void Finalize(ExecuteDataTable executeDt) { }
	}
}
