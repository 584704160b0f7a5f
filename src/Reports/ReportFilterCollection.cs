/*
 * Holds a report's filters as an ordered list and moves them between three forms: rows of a
 * DataSet's "filter" and "values" tables, a pipe-delimited string, and a readable summary. Every
 * Filter created here gets the same PageInfo, which gives access to the report, its entities and
 * setup data. Loading fills any missing columns before reading rows, and it can turn older
 * begin/end group flags into GroupWithNext. Saving first trims redundant outer parentheses. The
 * static dropdown helpers rebuild a temporary collection from delimited strings, keep only the
 * filters before the chosen one, and return distinct values for that filter's column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Reports {
	public class ReportFilterCollection : List<Filter> {
		/// <summary>
		/// Passed to every Filter this collection creates or copies, so all of them resolve against
		/// the same report.
		/// </summary>
		private PageInfo pageInfo;
		/// <summary>
		/// Set by ValidateData and read by LoadData. It is true only for tables that have
		/// begin_group_flag but no group_with_next_flag.
		/// </summary>
		private bool isNeedUpdateGrouping = false;

		public ReportFilterCollection(PageInfo pageInfo) {
			this.pageInfo = pageInfo;
		}

		#region load/save

		/// <summary>
		/// A null DataSet leaves the list unchanged. Otherwise the list is cleared, and it stays
		/// empty if there is no "filter" table.
		/// </summary>
		public void LoadData(DataSet ds) {
			if (ds == null) return;

			Clear();

			DataTable dt = ds.Tables["filter"];

			if (dt != null) {
				ValidateData(dt);

				bool groupingOpen = false;
				// Post-decremented on each row, so it reaches zero on the last row. With 3 rows
				// the test sees 2, 1, 0, which forces AndFlag true on the third filter only.
				int activeFilterCount = dt.Rows.Count - 1;

				foreach (DataRow dr in dt.Rows) {
					Filter filter = new Filter(pageInfo);
					filter.SaveName = dr["filter_name"].ToString();
					filter.OperatorText = dr["operator"].ToString();
					filter.Title = dr["filter_title"].ToString();

					if (dt.Columns.Contains("value")) {
						// Rewrites "||" to "|~|" inside the caller's DataRow before the value is
						// read, so the source DataSet is changed as well.
						dr["value"] = dr["value"].ToString().Replace("||", "|~|");
						filter.ValueStr = dr["value"].ToString();
					} else {
						// With no "value" column, values come from child rows found through the
						// "filter_values" relation.
						foreach (DataRow dr1 in dr.GetChildRows("filter_values")) {
							filter.AddValue(dr1["value"].ToString());
						}
					}

					// An empty prompt_flag reads as false. An empty and_flag reads as true, which
					// is the case for every row when ValidateData has just added that column.
					filter.Prompt = !string.IsNullOrEmpty(dr["prompt_flag"].ToString()) && Convert.ToBoolean(dr["prompt_flag"]);
					filter.AndFlag = string.IsNullOrEmpty(dr["and_flag"].ToString()) || Convert.ToBoolean(dr["and_flag"]);

					if (activeFilterCount-- == 0)
						filter.AndFlag = true;

					filter.GroupWithNext = !string.IsNullOrEmpty(dr["group_with_next_flag"].ToString()) && Convert.ToBoolean(dr["group_with_next_flag"]);
					// Empty group counts (also columns just added by ValidateData) read as zero.
					filter.GroupStartCnt = dr["group_start_cnt"].ToString() == "" ? 0 : Convert.ToInt32(dr["group_start_cnt"]);
					filter.GroupEndCnt = dr["group_end_cnt"].ToString() == "" ? 0 : Convert.ToInt32(dr["group_end_cnt"]);
					Utilities.VerifyColumnName(dt, "filter_ref_id");
					// Rows with no filter_ref_id get an id from Utilities.GetGuidInt instead.
					filter.Id = dr["filter_ref_id"].ToString() == "" ? Utilities.GetGuidInt() : Convert.ToInt32(dr["filter_ref_id"]);

					// The last row has nothing to group with, so its GroupWithNext is cleared.
					if (filter.GroupWithNext && dt.Rows.IndexOf(dr) == (dt.Rows.Count - 1))
						filter.GroupWithNext = false;

					// Legacy flags: a begin row and every following row with neither flag get
					// GroupWithNext true, and an end row closes the run. Rows begin, none, end
					// give true, true, false.
					if (isNeedUpdateGrouping) {

						var beginGroupFlag = !string.IsNullOrEmpty(dr["begin_group_flag"].ToString()) && Convert.ToBoolean(dr["begin_group_flag"]);
						var endGroupFlag = !string.IsNullOrEmpty(dr["end_group_flag"].ToString()) && Convert.ToBoolean(dr["end_group_flag"]);

						if (beginGroupFlag) {
							filter.GroupWithNext = true;
							groupingOpen = true;
						}

						if (endGroupFlag) {
							filter.GroupWithNext = false;
							groupingOpen = false;
						}

						if (!beginGroupFlag && !endGroupFlag)
							filter.GroupWithNext = groupingOpen;
					}

					// Set before Add, so it equals the filter's position in the list.
					filter.ReportFilterIndex = Count;

					Add(filter);
				}
			}
		}

		/// <summary>
		/// Formula filters are compiled first. A syntax error records a validation error and marks
		/// the filter for removal. A data field missing from the setup entities does the same.
		/// Other filters must match a report entity column by FilterText.
		/// </summary>
		public void Validate(bool removeStaleData) {
			List<Filter> filtersToRemove = new List<Filter>();

			foreach (Filter filter in this) {
				if (filter.IsFormula) {
					filter.CreateFormula();

					if (filter.Formula.HasSyntaxError) {
						pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.FilterFormulaSyntaxError, new string[] { filter.FilterText }));
						filtersToRemove.Add(filter);
						// Skips the ValueStr cleanup for a filter that is already marked for
						// removal.
						continue;

					} else {
						foreach (CellVariable v in filter.Formula.VariableCollection.Variables) {
							if (v is CellDataField) {
								// Curly braces are stripped from the variable name before it is
								// looked up.
								string name = ((CellDataField)v).Name.Replace("{", "").Replace("}", "");
								EntityColumn column = pageInfo.SetupData.Entities.GetColumn(name, false);

								if (column == null) {
									pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.FilterDataFieldNotFound, new string[] { name }));
									filtersToRemove.Add(filter);
								}
							}
						}
					}

				} else {
					if (pageInfo.Report.Entities.EntityColumns.GetColumn(filter.FilterText, null) == null) {
						pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.FilterDataFieldNotFound, new string[] { filter.FilterText }));
						filtersToRemove.Add(filter);
					}
				}

				filter.ValueStr = Utilities.RemoveScriptAttacks(filter.ValueStr);
			}

			// Removal waits until after the foreach, because removing from a List while
			// enumerating it throws InvalidOperationException.
			foreach (Filter filter in filtersToRemove)
				Remove(filter);
		}

		private void ValidateData(DataTable dt) {
			if (dt.Columns.IndexOf("and_flag") == -1)
				dt.Columns.Add("and_flag");

			// Computed before group_with_next_flag is added below; once that column is added, the
			// legacy case could no longer be detected.
			isNeedUpdateGrouping = dt.Columns.IndexOf("group_with_next_flag") == -1 && dt.Columns.IndexOf("begin_group_flag") != -1;

			if (dt.Columns.IndexOf("group_with_next_flag") == -1)
				dt.Columns.Add("group_with_next_flag");

			if (dt.Columns.IndexOf("group_start_cnt") == -1)
				dt.Columns.Add("group_start_cnt");

			if (dt.Columns.IndexOf("group_end_cnt") == -1)
				dt.Columns.Add("group_end_cnt");

			if (dt.Columns.IndexOf("filter_title") == -1)
				dt.Columns.Add("filter_title");
		}
		#endregion

		#region Properties

		/// <summary>
		/// True if at least one filter prompts; false for an empty list.
		/// </summary>
		public bool Prompt {
			get {
				foreach (Filter filter in this)
					if (filter.Prompt)
						return true;

				return false;
			}
		}

		/// <summary>
		/// True for an empty list.
		/// </summary>
		public bool AllPromptable {
			get {

				foreach (Filter filter in this)
					if (!filter.Prompt)
						return false;

				return true;
			}
		}

		/// <summary>
		/// For queries with Cartesian data we combine filter statements into query that may
		/// contain excess parenthesis. When the whole statement is wrapped in parenthesis that
		/// only open on the first statement and close on the last one, they are redundant;
		/// this will remove such extra parenthesis
		/// </summary>
		private void RemoveExtraParenthesis() {
			// Example with three filters, start counts [1,0,0] and end counts [0,0,1]: the balance
			// first hits zero at i=2, the last index, so one pair is removed. The next pass breaks
			// at i=0 and stops. For "(a) or (b)" the balance hits zero at i=0, so nothing is
			// removed.
			int cnt = this.Count;

			//Nothing to unparenthesis if no statements or just one
			if (cnt == 0)
				return;
			else if (cnt == 1) {
				// A single filter needs no grouping, so all of its parentheses are dropped.
				this[0].GroupStartCnt = 0;
				this[0].GroupEndCnt = 0;
				return;
			}

			bool parenFound = false;

			do {
				parenFound = false;

				//Make sure grouping is at smallest level
				int i = 0;
				int openParenCnt = 0;

				// Stops at the first filter where the running balance returns to zero. Only if
				// that is the last filter does one pair wrap the whole list.
				for (; i < cnt; i++) {
					//Count the number of parenthesis accumulating by adding open parenthesis
					//and removing close parenthesis
					openParenCnt += this[i].GroupStartCnt;
					openParenCnt -= this[i].GroupEndCnt;

					//In the case where statement parenthesis is balanced and there are open parens
					//remaining we have found extra parenthesis
					if (openParenCnt == 0)
						break;
				}

				//In the case where we have found extra parentesis
				if (i == cnt - 1 && this[0].GroupStartCnt > 0 && this[cnt - 1].GroupEndCnt > 0) {
					//remove starting and ending parenthesis
					--this[0].GroupStartCnt;
					--this[cnt - 1].GroupEndCnt;

					//keep looking in case we still have more parens to remove
					parenFound = true;
				}

			} while (parenFound == true);
		}

		public bool ContainsFormulaFilters() {
			foreach (Filter filter in this)
				if (filter.IsFormula)
					return true;

			return false;
		}

		/// <summary>
		/// True when a formula filter cannot be turned into SQL. With Cartesian data, any formula
		/// filter also returns true and logs a warning. An empty list returns false.
		/// </summary>
		public bool HasNonSqlFilters(bool hasCartesianData = false) {
			foreach (Filter filter in this) {
				if (filter.IsFormula && !filter.CanTranslateFormulaToSql()) 
					return true;
				if (filter.IsFormula && hasCartesianData) {
					Log.GetLogger("Lanvalin Logger").Warn("Report has Cartesian Data and formula filters. Doing in memory filtering after data combined");
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Are all filters multi-datasource non-sql filters?
		/// </summary>
		public bool HasMultiDataSourceFilters(DbConnect dbConnect) {
			// True only if every filter is a multi-datasource formula filter, so an empty list
			// returns true.
			foreach (Filter filter in this) {
				if (!filter.IsMultiDatasourceFormulaFilter)
					return false;
			}

			return true;
		}

		#endregion

		#region validation
		/// <summary>
		/// Needs "filter" and "values" tables in the DataSet. Redundant parentheses are removed
		/// from this collection's own filters before any row is written.
		/// </summary>
		public void SaveData(DataSet ds) {
			DataTable filterDataTable = ds.Tables["filter"];
			DataTable valueDataTable = ds.Tables["values"];

			RemoveExtraParenthesis();
			ValidateData(filterDataTable);

			// IndexOf gives each filter's list position, which is stored as order_num.
			foreach (Filter filter in this.ToList()) {
				DataRow filterDataRow = filterDataTable.NewRow();
				filterDataRow["filter_name"] = filter.SaveName;
				filterDataRow["filter_title"] = filter.Title;
				filterDataRow["order_num"] = this.IndexOf(filter);
				filterDataRow["operator"] = filter.OperatorText;
				filterDataRow["prompt_flag"] = filter.Prompt;
				filterDataRow["and_flag"] = filter.AndFlag;
				filterDataRow["group_with_next_flag"] = filter.GroupWithNext;

				// Zero counts are left unset. LoadData reads the empty cell back as zero.
				if (filter.GroupStartCnt > 0)
					filterDataRow["group_start_cnt"] = filter.GroupStartCnt;

				if (filter.GroupEndCnt > 0)
					filterDataRow["group_end_cnt"] = filter.GroupEndCnt;

				Utilities.VerifyColumnName(filterDataTable, "filter_ref_id");
				filterDataRow["filter_ref_id"] = filter.Id;

				filterDataTable.Rows.Add(filterDataRow);

				foreach (DataValue dv in filter.DataValues) {
					DataRow valueDataRow = valueDataTable.NewRow();
					// Each value row is linked to its filter row, so LoadData can later find it
					// through GetChildRows.
					valueDataTable.Rows.Add(valueDataRow);
					valueDataRow["value"] = Utilities.RemoveScriptAttacks(dv.StoredValue(false));
					valueDataRow.SetParentRow(filterDataRow);
				}
			}
		}

		/// <summary>
		/// Fills a fresh report schema, so the rows written here are the only ones in the result.
		/// </summary>
		public DataSet GetData() {
			DataSet ds = Report.GetReportSchema();
			SaveData(ds);
			return ds;
		}

		/// <summary>
		/// Replaces the contents with new Filter objects built from the source filters but bound to
		/// this collection's pageInfo.
		/// </summary>
		public void Copy(ReportFilterCollection filtersFrom) {
			Clear();

			foreach (Filter f in filtersFrom) {
				Add(new Filter(pageInfo, f));
			}
		}

		public Filter NewFilter() {
			Filter filter = new Filter(pageInfo);
			Add(filter);
			return filter;
		}

		public bool HasFormulaSyntaxErrors() {
			foreach (Filter filter in this) {
				if (filter.IsFormula && filter.Formula.HasSyntaxError)
					return true;
			}

			return false;
		}

		/// <summary>
		/// RemoveAt(i--) keeps the loop on the element that slides into the removed slot. Removing
		/// at i=2 sets i to 1, and the increment returns it to 2.
		/// </summary>
		public void ExecuteValidate() {

			for (int i = 0; i < this.Count; i++) {
				Filter filter = this[i];
				bool isValid = true;

				foreach (string entityName in filter.EntityNames) {
					if (pageInfo.Report.Entities.GetEntity(entityName, false, true) == null)
						isValid = false;
				}

				if (!isValid)
					RemoveAt(i--);
			}

			//If last filter has GroupWithNext = true, expression builder gets an exception.
			if (this.Count > 0)
				this[this.Count - 1].GroupWithNext = false;
		}

		/// <summary>
		/// Matches on FilterText, not SaveName.
		/// </summary>
		public bool Contains(string filterName) {
			foreach (Filter filter in this)
				if (filter.FilterText == filterName)
					return true;

			return false;
		}
		#endregion
		#region transfer
		public string ExecDelimitedString { get { return GetDelimitedString(true); } }

		//used solely by GetReportResponseInfo, where the 
		//dropdowns could have changed.
		public void SetFromCollection(ReportFilterCollection filterValues) {
			foreach (Filter filter in this) {
				if (filter.Prompt) {
					foreach (Filter filter2 in filterValues) {
						if (filter.Id == filter2.Id) {
							filter.Operator = filter2.Operator;
							filter.DataValues = filter2.DataValues;
						}
					}
				}
			}
		}

		public string DelimitedString {
			get { return GetDelimitedString(false); }
			set { SetFilters(value, false); }
		}

		/// <summary>
		/// Filters are separated by "|*{*}*|" and fields by "|^|": text, operator, value, title,
		/// and-flag, group-with-next, start count, end count, then an optional execute index. Each
		/// filter needs at least eight fields, and bad booleans or integers throw. Example:
		/// "Name|^|=|^|Bob|^|Name|^|True|^|False|^|0|^|0".
		/// </summary>
		public void SetFilters(string filtersStr, bool isFormatted, bool prompt = false) {
			Clear();

			if (String.IsNullOrEmpty(filtersStr))
				return;

			string[] filters = Utilities.SplitString(filtersStr, "|*{*}*|");

			foreach (string f in filters) {
				string[] pair = Utilities.SplitString(f, "|^|");

				Filter filter = new Filter(pageInfo);
				filter.FilterText = pair[0];
				filter.UIOperatorText = pair[1];
				if (isFormatted)
					filter.FormattedValueStr = pair[2];
				else
					filter.ValueStr = pair[2];
				filter.Title = pair[3];
				filter.AndFlag = Boolean.Parse(pair[4]);
				filter.GroupWithNext = Boolean.Parse(pair[5]);
				filter.GroupStartCnt = Int32.Parse(pair[6]);
				filter.GroupEndCnt = Int32.Parse(pair[7]);
				if(pair.Length > 8 && !string.IsNullOrWhiteSpace(pair[8]))
					filter.ExecuteIdx = int.Parse(pair[8]);

				filter.Prompt = prompt;

				Add(filter);
			}
		}

		/// <summary>
		/// An index of -1 updates every filter with that name. Any other index updates only the
		/// filter at that position, and only if its name matches. A null isPrompting ignores the
		/// Prompt state.
		/// </summary>
		public void SetFilter(int reportFilterIndex, string name, wrFilterOperator op, DataValueCollection values, bool AddFilterWhenMissing = false, bool? isPrompting = null) {
			bool foundIdx = false;

			//turns out SetRdlReportPrompts rarely gets index so we can not fairly treat all prompts
			//like a function using index. report filter index of -1 will assume no index is passed

			if (reportFilterIndex != -1) {
				if (this.Count > reportFilterIndex && this[reportFilterIndex].FilterText == name) {
					if (isPrompting == null || this[reportFilterIndex].Prompt == isPrompting) {
						Filter filter = this[reportFilterIndex];

						filter.Operator = op;
						filter.DataValues = values;
						foundIdx = true;
					}
				}
			} else {
				foreach (Filter filter in this) {
					if (filter.FilterText == name) {
						if (isPrompting == null || filter.Prompt == isPrompting) {
							filter.Operator = op;
							filter.DataValues = values;
							foundIdx = true;
						}
					}
				}
			}

			// The appended filter has only its text, operator and values set.
			if (!foundIdx && AddFilterWhenMissing) {
				Filter newFilter = new Filter(pageInfo);
				newFilter.FilterText = name;
				newFilter.Operator = op;
				newFilter.DataValues = values;

				Add(newFilter);
			}
		}

		public List<Filter> GetFormulaFilters() {
			List<Filter> filters = new List<Filter>();

			foreach (Filter filter in this)
				if (filter.IsFormula)
					filters.Add(filter);

			return filters;
		}

		/// <summary>
		/// With isExecute false every filter is written. With isExecute true only prompting filters
		/// are written, each with its DataType as a ninth field. The filter separator appears only
		/// between entries.
		/// </summary>
		private string GetDelimitedString(bool isExecute) {
			StringBuilder sb = new StringBuilder("");

			foreach (Filter filter in this) {
				if (isExecute == false || filter.Prompt == true) {
					if (sb.Length > 0)
						sb.Append("|*{*}*|");

					sb.Append(filter.FilterText);
					sb.AppendFormat("{0}{1}", "|^|", filter.UIOperatorText);
					sb.AppendFormat("{0}{1}", "|^|", filter.ValueStr);
					sb.AppendFormat("{0}{1}", "|^|", filter.Title);
					sb.AppendFormat("{0}{1}", "|^|", filter.AndFlag);
					sb.AppendFormat("{0}{1}", "|^|", filter.GroupWithNext);
					sb.AppendFormat("{0}{1}", "|^|", filter.GroupStartCnt);
					sb.AppendFormat("{0}{1}", "|^|", filter.GroupEndCnt);

					if (isExecute)
						sb.AppendFormat("{0}{1}", "|^|", filter.DataType);
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Values are split on "|~|" and assigned by position. There must be at least Count
		/// entries, and each must parse as an integer. Null or empty input changes nothing.
		/// </summary>
		public string DataTypeDelimitedString {
			set {
				if (String.IsNullOrEmpty(value))
					return;

				string[] parsed = Utilities.SplitString(value, "|~|");

				for (int i = 0; i < this.Count; i++)
					this[i].DataType = Int32.Parse(parsed[i]);
			}

		}
		#endregion

		/// <summary>
		/// Keeps positions 0 through index. With Count 5 and index 2, positions 3 and 4 are
		/// removed.
		/// </summary>
		public void RemoveAllAfter(int index) {
			index++;

			if (index < Count)
				RemoveRange(index, Count - index);
		}
		/// <summary>
		/// Removes the first index filters; zero or a negative index does nothing.
		/// </summary>
		public void RemoveAllBefore(int index) {
			if (index > 0)
				RemoveRange(0, index);
		}

		/// <summary>
		/// This gets the entities for the filter, which is 
		/// used in Entities.GetDropDownEntities
		/// </summary>
		public ReportEntityCollection GetEntities() {
			// Entities are deduplicated by name, and the first one seen is kept.
			ReportEntityCollection entities = new ReportEntityCollection(pageInfo);

			foreach (Filter filter in this) {
				foreach (Entity e in filter.Entities)
					if (entities.GetEntity(e.Name, false, true) == null)
						entities.Add(e);
			}

			return entities;
		}

		public void GetParameters(ReportParameterCollection parameters) {
			foreach (Filter filter in this) {
				filter.GetParameters(parameters);
			}
		}
		/// <summary>
		/// used for the reportstatus job
		/// </summary>
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			bool groupingOpen = false;

			for (int i = 0; i < this.Count; i++) {
				Filter filter = this[i];

				if (filter.GroupWithNext && !groupingOpen)
					sb.Append("(");

				for (int j = 0; j < filter.GroupStartCnt; j++)
					sb.Append("(");

				sb.AppendFormat("{0} {1} {2}", filter.FilterText, GetSummaryOperatorText(filter), filter.DisplayValue);

				if (!filter.GroupWithNext) {
					if (groupingOpen)
						sb.Append(")");
				}

				for (int j = 0; j < filter.GroupEndCnt; j++)
					sb.Append(")");

				if (i + 1 < Count)
					sb.AppendFormat(" {0} ", filter.AndFlag ? "and" : "or");

				groupingOpen = filter.GroupWithNext;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Any operator not listed falls back to "=".
		/// </summary>
		private static string GetSummaryOperatorText(Filter filter) {
			switch (filter.Operator) {
				case wrFilterOperator.EqualTo: return "=";
				case wrFilterOperator.NotEqualTo: return "<>";
				case wrFilterOperator.LessThan: return "<";
				case wrFilterOperator.GreaterThan: return ">";
				case wrFilterOperator.LessThanOrEqualTo: return "<=";
				case wrFilterOperator.GreaterThanOrEqualTo: return ">=";
				case wrFilterOperator.StartsWith: return "starts with";
				case wrFilterOperator.NotStartsWith: return "does not start with";
				case wrFilterOperator.EndsWith: return "ends with";
				case wrFilterOperator.NotEndsWith: return "does not end with";
				case wrFilterOperator.Contains: return "contains";
				case wrFilterOperator.NotContains: return "does not contain";
				case wrFilterOperator.Between: return "is between";
				case wrFilterOperator.NotBetween: return "is not between";
				case wrFilterOperator.OneOf: return "is one of";
				case wrFilterOperator.NotOneOf: return "is not one of";
				default:
					return "=";
			}
		}

		public class EditCtrlValue {
			public string Title;
			public string Value = "";
		}

		public class EditCtrlDropDownReturnValue {
			public bool? EnableInfiniteScroll;
			public List<EditCtrlValue> EditCtrlValues;

			public EditCtrlDropDownReturnValue(List<EditCtrlValue> editCtrlValues, bool? enableInfiniteScroll) {
				EnableInfiniteScroll = enableInfiniteScroll;
				EditCtrlValues = editCtrlValues;
			}
		}

		/// <summary>
		/// Rebuilds the filters from the strings, and dropdownIdx must be a valid position. Only
		/// filters before the chosen one constrain the query, and the chosen filter itself is
		/// removed. Values come through ReportScheduler when data sources are accessed remotely, or
		/// from a local data object otherwise.
		/// </summary>
		public static EditCtrlDropDownReturnValue GetDropdownValues(PageInfo pageInfo, string filterDelimitedString, string dataTypeDelimitedString, int dropdownIdx, string editValue, DropDownValueSearchDirection ddOptionSearchDirection, bool sqlGenerationOnly = false, wrReportFilterSearchMode searchMode = wrReportFilterSearchMode.StartsWith) {
			ReportFilterCollection tempFilters = new ReportFilterCollection(pageInfo);
			tempFilters.DelimitedString = filterDelimitedString;
			tempFilters.DataTypeDelimitedString = dataTypeDelimitedString;

			Filter filter = tempFilters[dropdownIdx];

			// A boolean formula that cannot be turned into SQL gets a fixed localized False/True
			// list without a query.
			if (filter.DataType == Constants.DataType.Boolean && filter.IsFormula && !filter.CanTranslateFormulaToSql()) {
				return new EditCtrlDropDownReturnValue(new List<EditCtrlValue> {
					new EditCtrlValue { Value = "0", Title = LanguageDictionary.GetLanguageInfo("False", false).Html },
					new EditCtrlValue { Value = "1", Title = LanguageDictionary.GetLanguageInfo("True", false).Html }
				}, true);
			}

			// A formula filter with no entities uses the report's first entity.
			Entity entity = filter.IsFormula && filter.Entities.Count == 0 ? pageInfo.Report.Entities[0] : filter.Entities[0];
			tempFilters.RemoveAllAfter(dropdownIdx);

			//If the ods is configured for filterdropdown, passes those parameters.
			bool? enableInfiniteScroll = !string.IsNullOrEmpty(pageInfo.SetupData.General.CallTypeParamName) &&
										 !string.IsNullOrEmpty(pageInfo.SetupData.General.ColumnParamName) &&
										 !string.IsNullOrEmpty(pageInfo.SetupData.General.SortParamName) &&
										 !string.IsNullOrEmpty(pageInfo.SetupData.General.FilterParamName);

			bool? isEntityProcedure = entity.ObjectType == "procedure" ? enableInfiniteScroll : null;

			string columnName = filter.FilterText;
			int dataType = filter.DataType;

			//Removes itself from the filter collection so the dropdown doesn't filter against self.
			//So the dropdown datatype parameter isn't sent twice. Once as col_type and again as the Action[] params.
			tempFilters.Remove(filter);

			// If any filters have a guid value, we need to validate the value before running the filter dropdown.
			foreach (Filter f in tempFilters) {
				if (f.DataType == Constants.DataType.Guid) {
					foreach (DataValue dv in f.DataValues) {
						// Like-type operators and empty values are skipped. Any other value that
						// does not match the 8-4-4-4-12 hex pattern stops the request with a user
						// message.
						if (!f.IsLikeOperatorType && !string.IsNullOrEmpty(dv.Value) && !System.Text.RegularExpressions.Regex.IsMatch(dv.Value, "^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {

							throw new WrUserMessage("InvalidFilterGuidValueMsg", new string[] { dv.Value });
						}
					}
				}
			}

			DataTable dt;
			if (pageInfo.IsAccessDataSourcesRemotely) {
				ReportScheduler reportScheduler = new ReportScheduler(pageInfo, true);
				dt = reportScheduler.GetFilterDropdownData(columnName, editValue, dataType, tempFilters, ddOptionSearchDirection, null);

			} else {
				DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, entity, false, true);
				dataObject.IsSqlGenerationOnly = sqlGenerationOnly;
				dataObject.IsFilterDropdownObject = entity.HasFilterData;
				dataObject.Filters.Copy(tempFilters);

				dt = dataObject.GetDropdownData(columnName, editValue, dataType, ddOptionSearchDirection, searchMode);
			}

			HashSet<string> valueTracker = new HashSet<string>();

			List<EditCtrlValue> values = new List<EditCtrlValue>();
			// Column 0 is the value and column 1 the title. A repeated value keeps only its first
			// row.
			foreach (DataRow dr in dt.Rows) {
				string value = dr[0].ToString();

				if (!valueTracker.Contains(value)) {
					string title = dr[1].ToString();

					// Boolean titles are replaced: "0" or "false" in any case becomes the
					// localized False, and anything else becomes True.
					if (filter.DataType == Constants.DataType.Boolean)
						title = (value == "0" || value.Equals("false", StringComparison.CurrentCultureIgnoreCase) ? LanguageDictionary.GetLanguageInfo("False", false).Html : LanguageDictionary.GetLanguageInfo("True", false).Html);

					valueTracker.Add(value);
					values.Add(new EditCtrlValue { Value = value, Title = title });
				}
			}

			return new EditCtrlDropDownReturnValue(values, isEntityProcedure);

		}
		/// <summary>
		/// Runs the dropdown path in SQL-generation-only mode and reads the statements from
		/// WrAllSqlStatementsGeneratedException, replacing CRLF with spaces in place. If no such
		/// exception is thrown, an empty array is returned.
		/// </summary>
		public static string[] GetDropdownSql(PageInfo pageInfo, string filterDelimitedString, string dataTypeDelimitedString, int dropdownIdx, DropDownValueSearchDirection ddOptionSearchDirection) {

			try {

				GetDropdownValues(pageInfo, filterDelimitedString, dataTypeDelimitedString, dropdownIdx, "", ddOptionSearchDirection, true);

			} catch (WrAllSqlStatementsGeneratedException exc) {

				for (int i = 0; i < exc.SqlStatements.Length; i++)
					exc.SqlStatements[i] = exc.SqlStatements[i].Replace("\r\n", " ");

				return exc.SqlStatements;
			}

			return new string[0];
		}
	}
}
