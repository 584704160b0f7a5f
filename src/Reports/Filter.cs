using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using Infragistics.WebUI.UltraWebCalcManager;
using System.Linq;
using System.Text;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	///	Handles a single report filter.
	/// </summary>
	public class Filter
	{
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
		private const string LikeWildcard = "%";

		private QuaneVo.Api.Common.PageInfo pageInfo;
		private string filterText;
		private string title = "";
		private wrFilterOperator foperator;
		private bool promptFlag;
		private bool andFlag = true;
		private bool groupWithNext;
		private int groupStartCnt;
		private int groupEndCnt;
		private int executeIdx = -1;
		private int dataType = -1;
		private int id = QuaneVo.Api.Common.Utilities.GetGuidInt();
		private CellFormula formula;
		
		private DataValueCollection dataValueCollection = new QuaneVo.Api.Common.DataValueCollection();

		private int reportFilterIndex = -1;

		// Index of the main report in the index of reports for the report session. This is used for report embedding functionality.
		private int parentReportIndex = -1;

		public Filter(QuaneVo.Api.Common.PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		public Filter(QuaneVo.Api.Common.PageInfo pageInfo, string filterText)
		{
			this.pageInfo = pageInfo;
			this.filterText = filterText;
		}

		public Filter(QuaneVo.Api.Common.PageInfo pageInfo, int dataType)
		{
			this.pageInfo = pageInfo;
			this.DataType = dataType;
		}

		public Filter(QuaneVo.Api.Common.PageInfo pageInfo, Type dataType)
		{
			this.pageInfo = pageInfo;

			// Only DateTime becomes Date; every other type, including numbers, is treated as
			// Character.
			if (dataType == Type.GetType("System.DateTime"))
				this.DataType = QuaneVo.Api.Common.Constants.DataType.Date;
			else
				this.DataType = QuaneVo.Api.Common.Constants.DataType.Character;
		}

		public Filter(QuaneVo.Api.Common.PageInfo pageInfo, Filter fromFilter)
		{
			this.pageInfo = pageInfo;

			filterText = fromFilter.filterText;
			title = fromFilter.title;
			foperator = fromFilter.foperator;
			foreach (DataValue value in fromFilter.DataValues)
				DataValues.Add(value);
			promptFlag = fromFilter.promptFlag;
			andFlag = fromFilter.andFlag;
			groupWithNext = fromFilter.groupWithNext;
			groupStartCnt = fromFilter.groupStartCnt;
			groupEndCnt = fromFilter.groupEndCnt;
			// A copy keeps the source's Id, so the two filters compare as the same filter by Id.
			// The DataValue objects are shared, not cloned.
			id = fromFilter.id;
			dataType = fromFilter.dataType;
			reportFilterIndex = fromFilter.reportFilterIndex;
		}

		/// <summary>
		/// Converts a SerializableFilter to a Filter object.
		/// Wraps an input SerializableFilter with a new found Filter.
		/// </summary>
		/// <param name="pageInfo">PageInfo object.</param>
		/// <param name="fromFilter">SerializableFilter to base new Filter on.</param>
		public Filter(QuaneVo.Api.Common.PageInfo pageInfo, SerializableFilter fromFilter)
		{
			this.pageInfo = pageInfo;

			// A serialized filter with no FilterText falls back to its Name; this changes the
			// passed object as well.
			if (string.IsNullOrEmpty(fromFilter.FilterText) && !string.IsNullOrEmpty(fromFilter.Name))
				fromFilter.FilterText = fromFilter.Name;

			filterText = fromFilter.FilterText;
			foperator = fromFilter.Operator;
			title = fromFilter.Title;
			// Values are added before the operator-based limit is checked again. The operator is
			// already set above, so Between keeps two values and One Of keeps all of them.
			foreach (string value in fromFilter.Values)
				AddValue(value);
			promptFlag = fromFilter.PromptFlag;
			andFlag = fromFilter.AndFlag;
			groupWithNext = fromFilter.GroupWithNextFlag;
			groupStartCnt = fromFilter.GroupStartCnt;
			groupEndCnt = fromFilter.GroupEndCnt;
		}

        [Obsolete("Please use Filter.FilterText", true)]
		public string Name
		{
			get { return filterText; }
			set { filterText = value; }
		}

		/// <summary>
		/// Retrieves the Filter Title.
		/// </summary>
		public string Title
		{
			get
			{
				if (title == null) title = "";
				return title;
			}
			set { title = value; }
		}

		/// <summary>
		/// Returns the filter's FilterText
		/// </summary>
		public string FilterText
		{
			get { return filterText; }
			set { filterText = value; }
		}

		/// <summary>
		/// Returns Database column or filter options.
		/// </summary>
		public string DbName
		{
			get { return pageInfo.GetDbFromMnemonic(this.FilterText); }
			set { this.FilterText = pageInfo.GetMnemonicFromId(value); }
		}

		/// <summary>
		/// Returns the data type for this filter.
		/// Use Constants.DataType to translate to a meaningful value.
		/// </summary>
		public int DataType
		{
			get
			{
				// Formula filters recompute their type on every read, which overwrites any value
				// set through the setter. Column filters look the type up once, while it is still
				// -1, and fall back to Character when the column is not found.
				if (IsFormula) //i.e. Formula filter or custom column filter
					dataType = GetFormulaDataType();
				else if (dataType == -1)
				{
					EntityColumn column = this.pageInfo.Report.Entities.EntityColumns.GetColumn(FilterText);
					dataType = column == null ? QuaneVo.Api.Common.Constants.DataType.Character : column.FormatDataType;
				}
				return dataType;
			}
			set { dataType = value; }
		}

		public CellFormula Formula
		{
			get
			{
				if (formula == null)
					CreateFormula();
				return formula;
			}
		}

		public int Id
		{
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// Used to denote which filter position this filter is on in the report.
		/// </summary>
		public int ReportFilterIndex
		{
			get { return reportFilterIndex; }
			set { reportFilterIndex = value; }
		}

		/// <summary>
		/// Used to denote which parent report that this filter belongs to for report embedding functionality.
		/// </summary>
		public int ParentReportIndex
		{
			get { return parentReportIndex; }
			set { parentReportIndex = value; }
		}

		/// <summary>
		/// Returns the name of the report's entity (dataset) for this filter. Null if formula.
		/// </summary>
        [Obsolete("Please use Filter.EntityNames", true)]
		public string EntityName
		{
			get { return QuaneVo.Api.Common.Utilities.GetEntityName(FilterText); }
		}

		/// <summary>
		///  Returns an array containing the names of the report's entities (datasets) for this filter.
		/// </summary>
		public string[] EntityNames
		{
			get
			{
				if (!FilterText.StartsWith("="))
					return new string[] { QuaneVo.Api.Common.Utilities.GetEntityName(FilterText) };

				List<string> entityCollection = new List<string>();
				foreach (CellVariable variable in Formula.VariableCollection.Variables)
				{
					if (variable is CellDataField)
					{
						// Field names inside a formula are wrapped in braces; they are removed
						// before the entity lookup, and duplicates are skipped.
						string entityName = QuaneVo.Api.Common.Utilities.GetEntityName(((CellDataField)variable).Name.Replace("{", "").Replace("}", ""));
						if (!entityCollection.Contains(entityName))
							entityCollection.Add(entityName);
					}
				}
				return entityCollection.ToArray();
			}
		}

		/// <summary>
		/// Returns true if the filter contains the specified entity
		/// </summary>
		public bool ContainsEntity(string entityName)
		{
			foreach (string name in EntityNames)
			{
				if (name == entityName)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true if this is a formula filter, either an actual formula, or a filter on a formula column.
		/// </summary>
		public bool IsFormula
		{
			get { return FilterText.StartsWith("=") || IsCustomColumn; }
		}
	
		/// <summary>
		/// Returns true if the filter is a formula on multiple datasets where the datasources are different
		/// </summary>
		public bool IsMultiDatasourceFormulaFilter
		{
			get
			{
				bool isMultiDatasourceFormulaFilter = false;
				int? firstDataSourceId = null;

				if (!IsFormula)
					return false;
				
				foreach (Entity reportEntity in Entities)
				{
					if (!firstDataSourceId.HasValue)
						firstDataSourceId = reportEntity.DataSourceId;
					else
						if (firstDataSourceId != reportEntity.DataSourceId) {
							isMultiDatasourceFormulaFilter = true;
							break;
						}
				}

				return isMultiDatasourceFormulaFilter;
			}
		}

		/// <summary>
		/// Returns true if this filter references a custom column.
		/// </summary>
		public bool IsCustomColumn
		{
			// A non-formula filter whose column is defined as a formula counts as a formula.
			// CreateFormula then wraps it as ={column}.
			get { return !FilterText.StartsWith("=") && EntityColumns.Length > 0 && EntityColumns[0].IsLanvalinFormula; }
		}
		
		/// <summary>
		/// Returns true if the filter is a formula with a contains or starts with operator.
		/// </summary>
		public bool IsStringFormula
		{
			get
			{
				return IsFormula && (Operator == wrFilterOperator.Contains || 
					Operator == wrFilterOperator.NotContains || 
					Operator == wrFilterOperator.StartsWith || 
					Operator == wrFilterOperator.NotStartsWith);
			}
		}

		/// <summary>
		/// Returns the array of entity columns referenced by the filter.
		/// Only for non-data transforms - will return an empty array for data transforms. 
		/// </summary>
		public EntityColumn[] EntityColumns
		{
			get
			{
				if (!FilterText.StartsWith("="))
				{
					EntityColumn column = pageInfo.SetupData.Entities.GetColumn(FilterText, false);
					if (column != null)
						return new EntityColumn[] { column };
					else
						return new EntityColumn[0];
				}

				List<EntityColumn> entityColumnCollection = new List<EntityColumn>();
				foreach (CellVariable variable in Formula.VariableCollection.Variables)
				{
					if (variable is CellDataField)
					{
						string name = ((CellDataField)variable).Name.Replace("{", "").Replace("}", "");
						EntityColumn column = pageInfo.SetupData.Entities.GetColumn(name, false);
						if (column != null && !entityColumnCollection.Contains(column))
							entityColumnCollection.Add(column);
					}
				}
				return entityColumnCollection.ToArray();
			}
		}

		/// <summary>
		/// Returns the name of the filter's column. Null if formula.
		/// </summary>
		public string ColumnName
		{
			get { return QuaneVo.Api.Common.Utilities.GetColumnName(FilterText); }
		}

		/// <summary>
		/// Returns the id of the column or the full formula
		/// </summary>
		public string SaveName
		{
			get
			{
				if (FilterText.StartsWith("="))
					return FilterText;
				else
					return pageInfo.GetIdFromMnemonic(FilterText);
			}
			set
			{
				if (value.StartsWith("="))
					FilterText = value;
				else
					FilterText = pageInfo.GetMnemonicFromId(value);
			}
		}

		public static string FilterUIOperatorText(wrFilterOperator foperator)
		{
			switch (foperator)
			{
				case wrFilterOperator.EqualTo:
					return "et";
				case wrFilterOperator.NotEqualTo:
					return "net";
				case wrFilterOperator.LessThan:
					return "lt";
				case wrFilterOperator.GreaterThan:
					return "gt";
				case wrFilterOperator.LessThanOrEqualTo:
					return "lte";
				case wrFilterOperator.GreaterThanOrEqualTo:
					return "gte";
				case wrFilterOperator.StartsWith:
					return "sw";
				case wrFilterOperator.NotStartsWith:
					return "nsw";
				case wrFilterOperator.EndsWith:
					return "ew";
				case wrFilterOperator.NotEndsWith:
					return "new";
				case wrFilterOperator.Contains:
					return "ct";
				case wrFilterOperator.NotContains:
					return "nct";
				case wrFilterOperator.Between:
					return "bt";
				case wrFilterOperator.NotBetween:
					return "nbt";
				case wrFilterOperator.OneOf:
					return "oo";
				case wrFilterOperator.NotOneOf:
					return "noo";
				default:
					return "et";
			}
		}

		public static string FilterOperatorText(wrFilterOperator foperator)
		{
			switch (foperator)
			{
				case wrFilterOperator.EqualTo:
					return "=";
				case wrFilterOperator.NotEqualTo:
					return "<>";
				case wrFilterOperator.LessThan:
					return "<";
				case wrFilterOperator.GreaterThan:
					return ">";
				case wrFilterOperator.LessThanOrEqualTo:
					return "<=";
				case wrFilterOperator.GreaterThanOrEqualTo:
					return ">=";
				case wrFilterOperator.StartsWith:
					return "sw";
				case wrFilterOperator.NotStartsWith:
					return "nsw";
				case wrFilterOperator.EndsWith:
					return "ew";
				case wrFilterOperator.NotEndsWith:
					return "new";
				case wrFilterOperator.Contains:
					return "ct";
				case wrFilterOperator.NotContains:
					return "nct";
				case wrFilterOperator.Between:
					return "bt";
				case wrFilterOperator.NotBetween:
					return "nbt";
				case wrFilterOperator.OneOf:
					return "oo";
				case wrFilterOperator.NotOneOf:
					return "noo";
				default:
					return "=";
			}
		}

		public static wrFilterOperator FilterOperatorEnum(string operatorText)
		{
			switch (operatorText)
			{
				case "=":
				case "et":
					return wrFilterOperator.EqualTo;
				case "<>":
				case "net":
					return wrFilterOperator.NotEqualTo;
				case "<":
				case "lt":
					return wrFilterOperator.LessThan;
				case ">":
				case "gt":
					return wrFilterOperator.GreaterThan;
				case "<=":
				case "lte":
					return wrFilterOperator.LessThanOrEqualTo;
				case ">=":
				case "gte":
					return wrFilterOperator.GreaterThanOrEqualTo;
				case "sw":
					return wrFilterOperator.StartsWith;
				case "nsw":
					return wrFilterOperator.NotStartsWith;
				case "ew":
					return wrFilterOperator.EndsWith;
				case "new":
					return wrFilterOperator.NotEndsWith;
				case "ct":
					return wrFilterOperator.Contains;
				case "nct":
					return wrFilterOperator.NotContains;
				case "bt":
					return wrFilterOperator.Between;
				case "nbt":
					return wrFilterOperator.NotBetween;
				case "oo":
					return wrFilterOperator.OneOf;
				case "noo":
					return wrFilterOperator.NotOneOf;
				default:
					return wrFilterOperator.EqualTo;
			}
		}

		/// <summary>
		/// Gets and sets the filter operator using the OperatorText enumeration
		/// </summary>
		public string OperatorText
		{
			get { return FilterOperatorText(foperator); }
			set { foperator = FilterOperatorEnum(value); }
		}

		/// <summary>
		/// Gets the filter operator using the UIOperatorText enumeration
		/// </summary>
		internal string UIOperatorText
		{
			get { return FilterUIOperatorText(foperator); }
			set { foperator = FilterOperatorEnum(value); }
		}

		/// <summary>
		/// Gets and sets the filter operator using the wrFilterOperator enumeration
		/// </summary>
		public wrFilterOperator Operator
		{
			get { return foperator; }
			set { foperator = value; }
		}

		public bool IsLikeOperatorType
		{
			get
			{
				return (foperator == wrFilterOperator.StartsWith 
						|| foperator == wrFilterOperator.NotStartsWith 
						|| foperator == wrFilterOperator.EndsWith 
						|| foperator == wrFilterOperator.NotEndsWith
						|| foperator == wrFilterOperator.Contains
						|| foperator == wrFilterOperator.NotContains);
			}
		}

		/// <summary>
		/// Returns a list of filter values.
		/// </summary>
		public DataValueCollection DataValues
		{
			get { return dataValueCollection; }
			set { dataValueCollection = value; }
		}

		/// <summary>
		/// Returns or sets the filter's 1st value.
		/// </summary>
		public string Value
		{
			get { return GetValue(0); }
			set { ValueStr = value; }
		}

		private string GetValue(int idx)
		{
			if (idx >= DataValues.Count)
				return "";
			return DataValues[idx].Value;
		}

		/// <summary>
		/// Returns or sets all filter values separated by the "|~|" delimiter.
		/// </summary>
		public string ValueStr
		{
			get { return GetValueStr(DataValue.ValueType.Value); }
			set
			{
				SetValueStr(value, DataValue.ValueType.Value);
				// A formula filter rebuilds its formula after its values change, since parameters
				// in the values can affect it.
				if (IsFormula) //protect against empty values when it's actually the name of a formula
					CreateFormula();
			}
		}
		
		/// <summary>
		/// Returns or sets all formatted (pretty) filter values separated by the "|~|" delimiter.
		/// </summary>
		public string FormattedValueStr
		{
			get { return GetValueStr(DataValue.ValueType.FormattedValue); }
			set { SetValueStr(value, DataValue.ValueType.FormattedValue); }
		}

		public string FilterGridValue(DataValue.ValueType valueType)
		{
			return GetValueStr(valueType);
		}

		public void SetFilterGridValue(string value)
		{
			SetValueStr(value, DataValue.ValueType.Value);
		}

		/// <summary>
		/// Returns value string array
		/// </summary>
		public List<string> ValueArray(DataValue.ValueType valueType)
		{
			var valueArray = new List<string>();

			for (int i = 0; i < DataValues.Count; i++)
			{
				DataValue dataValue = DataValues[i];
				switch (valueType)
				{
					case DataValue.ValueType.Value:
						valueArray.Add(dataValue.Value);
						break;
					case DataValue.ValueType.FormattedValue:
						valueArray.Add(dataValue.FormattedDataValue);
						break;
					case DataValue.ValueType.UIDesignValue:
					case DataValue.ValueType.UIExecuteFormattedValue:
						Parameter parameter = FilterParameter;
						if (parameter != null)
						{
							// A single-parameter value shows the parameter instead of the stored
							// text; Boolean parameters use their saved value rather than the
							// display text.
							if (parameter.DataType == QuaneVo.Api.Common.Constants.DataType.Boolean)
								valueArray.Add(parameter.SaveValue);
							else
								valueArray.Add(parameter.DisplayValue);
						}
						else
							valueArray.Add(dataValue.StoredValue(true));
						break;
					case DataValue.ValueType.ExecuteValue:
						parameter = FilterParameter;
						if (parameter != null)
						{
							if (parameter.DataType == QuaneVo.Api.Common.Constants.DataType.Boolean)
								valueArray.Add(parameter.SaveValue);
							else
								valueArray.Add(parameter.DisplayValue);
						}
						else
						{
							string value = dataValue.Value;
							// A value starting with "=" is evaluated and given in a fixed ISO-like
							// date format rather than the raw formula text.
							if (value.StartsWith("="))
								value = dataValue.GetActualValue("yyyy-MM-dd HH:mm:ss.fff", false);
							valueArray.Add(value);
						}
						break;
					default:
						throw new Exception("Filter.GetValueStr: Invalid valueType: " + valueType.ToString());
				}
			}

			return valueArray;
		}

		private string GetValueStr(DataValue.ValueType valueType)
		{
			List<string> valueArray = ValueArray(valueType);
			string data = "";
			// Assumes ValueArray returns one entry per value; values are joined with "|~|", e.g.
			// "a|~|b".
			for (int i = 0; i < DataValues.Count; i++)
			{
				if (i > 0)
					data += "|~|";
				data += valueArray[i];
			}
			return data;
		}

		private void SetValueStr(string value, DataValue.ValueType valueType)
		{
			// Replaces every value. An empty string still yields whatever SplitString returns for
			// it, so a filter can hold one empty value.
			DataValues.Clear();
			foreach (string valueSplit in QuaneVo.Api.Common.Utilities.SplitString(value, "|~|"))
				AddValue(valueSplit, valueType);
		}

		/// <summary>
		/// Adds a value to the filter
		/// </summary>
		/// <param name="value">The filter value to add</param>
		/// <returns>True if the value was added, false if it wasn't added because it would exceed the max value limit.</returns>
		public bool AddValue(string value)
		{
			return AddValue(value, DataValue.ValueType.Value);
		}

		private bool AddValue(string value, DataValue.ValueType valueType)
		{
			int topValueLimit = 1;
			switch (Operator)
			{
				case wrFilterOperator.Between:
				case wrFilterOperator.NotBetween:
					topValueLimit = 2;
					break;
				case wrFilterOperator.OneOf:
				case wrFilterOperator.NotOneOf:
					topValueLimit = int.MaxValue;
					break;
			}

			// The value count is capped by the current operator: one value normally, two for
			// Between and unlimited for One Of. Extra values are ignored and false is returned.
			// Set the operator before adding values; the SerializableFilter constructor does so.
			if (DataValues.Count >= topValueLimit)
				return false;

			DataValue dataValue = new DataValue(pageInfo, this);
			
			switch (valueType)
			{
				case DataValue.ValueType.Value:
					dataValue.Value = value;
					break;
				case DataValue.ValueType.FormattedValue:
					dataValue.FormattedDataValue = value;
					break;
				case DataValue.ValueType.UIDesignValue:
					dataValue.SetUIValue(value);
					break;
			}
			DataValues.Add(dataValue);

			// Upper-bound style operators (> and <=) and the second Between value get AddMaxTime,
			// so date comparisons reach the end of that day. This is set after the value is added,
			// so it depends on the operator at add time.
			if (Operator == wrFilterOperator.GreaterThan || Operator == wrFilterOperator.LessThanOrEqualTo || (IsBetweenOperator && DataValues.Count == 2))
				dataValue.AddMaxTime = true;
			return true;
		}

		/// <summary>
		/// Returns true if settings of filter-values are incorrect, otherwise false.
		/// </summary>
		public bool IsValueError
		{
			get
			{
				foreach (DataValue dataValue in DataValues)
				{
					if (dataValue.IsValueError)
						return true;
				}
				return false;
			}
		}

		private bool IsTransform
		{
			get
			{
				if (Entities.Count == 0) return false;
				foreach (Entity entity in Entities)
				{
					if (!entity.IsTransformColumn(FilterText)) return false;
				}
				return true;
			}
		}

		private bool IsMultiDataSourceFilter()
		{
			bool isMultiDataSource = false;
			int? firstDataSourceId = null;

			foreach (Entity filterEntity in Entities)
			{
				if (!firstDataSourceId.HasValue)
					firstDataSourceId = filterEntity.DataSourceId;
				else
					if (firstDataSourceId != filterEntity.DataSourceId)
						isMultiDataSource = true;
			}

			return isMultiDataSource;
		}

		public void CreateFormula()
		{
			if (IsFormula)
			{
                string formulaText = FilterText;
                if (IsCustomColumn)
                    formulaText = "={" + FilterText + "}";

                // The text is flattened before parsing; only data fields and parameters are
                // collected as variables.
                string flattenedText = FormulaDataTypeParser.FlattenFormulaFilterText(pageInfo, formulaText);
                formula = CellFormula.CreateFormula(pageInfo, flattenedText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
			}
			else
				formula = null;
		}
		
		/// <summary>
		/// It will be true, only if the filter is formula and can be translated into database query and
		/// the "Evaluate Formulas in the database" setup data entry is true
		/// </summary>
		/// <returns></returns>
		public bool CanTranslateFormulaToSql() 
		{	
			EntityColumnMetadata columnMetaData = pageInfo.SetupData.Entities.GetColumnMetaData(FilterText, false);
			// Filters run in the database only when the setup allows it, and a custom column must
			// be filterable and visible. GetColumnMetaData is assumed non-null for custom columns.
			if (!pageInfo.SetupData.General.EvaluateFormulasInDatabase || !IsFormula || (IsCustomColumn &&
				(columnMetaData.IsFilterable == FilterableType.None || columnMetaData.IsVisible == ConditionalBoolean.False)))      
				return false;			
		
			if (IsMultiDataSourceFilter())
				return false;

			if (Entities.Count == 0)
				return false;

			// Translation is checked against the first entity's connection. This holds because a
			// multi-source formula was rejected above.
			DataObjectBase sampleDataObject = DataObjectBase.GetDataObject(pageInfo, Entities[0], false);

			return FormulaToSQL.CanTranslateFormulaToSQL(pageInfo, Formula, sampleDataObject.DbConnect, filterText);
		}
		
		public string ValueErrorMsg
		{
			get
			{
				string msg = "";
				if (IsValueError)
				{
					switch (this.DataType)
					{
						case QuaneVo.Api.Common.Constants.DataType.Boolean:
							msg = "Filter value for [" + filterText + "] must be True or False";
							break;
						case QuaneVo.Api.Common.Constants.DataType.Date:
							msg = "Filter value for [" + filterText + "] must be a valid date";
							break;
						case QuaneVo.Api.Common.Constants.DataType.DateTime:
							msg = "Filter value for [" + filterText + "] must be a valid DateTime";
							break;
						case QuaneVo.Api.Common.Constants.DataType.Time:
							msg = "Filter value for [" + filterText + "] must be a valid time";
							break;
						case QuaneVo.Api.Common.Constants.DataType.Integer:
							msg = "Filter value for [" + filterText + "] must be numeric";
							break;
						case QuaneVo.Api.Common.Constants.DataType.FixedDecimal:
							msg = "Filter value for [" + filterText + "] must be numeric";
							break;
						case QuaneVo.Api.Common.Constants.DataType.Float:
							msg = "Filter value for [" + filterText + "] must be numeric";
							break;
						case QuaneVo.Api.Common.Constants.DataType.Decimal:
							msg = "Filter value for [" + filterText + "] must be numeric";
							break;
					}
				}
				return msg;
			}
		}

		public string GetFormulaSqlString(DbConnect dbConnect, bool useEntityNames, bool useDbNames,
			bool isDataSetFilter, bool useColumnDelimiters, bool isFilterDropdown)
		{
			Dictionary<string, String[]> functionStateDict = dbConnect.FormulaDictionary;
			// Uses the Formula property, which creates the formula on first use.
			FormulaParser fp = Formula.WrFormula.GetFormulaParser(functionStateDict);
			FormulaParserAst fastTree = fp.Ast;
			int returnType = GetFormulaDataType();
			string sqlFormula = fp.GetFormulaSql();

			// Variables are untokenized first so field placeholders appear in braces; each is then
			// replaced with its SQL column name.
			foreach (CellVariable variable in Formula.VariableCollection.Variables)
			{
				sqlFormula = variable.UnTokenize(sqlFormula);
			}

			MatchCollection fieldMatches = EntityColumnsCollection.DataFieldRegex.Matches(sqlFormula);

			foreach (Match fieldMatch in fieldMatches)
			{
				//get values without brackets ({}) to search SQL Dictionary[#] column
				string searchValue = fieldMatch.Value;
				string oldColumnnPlaceholderValue = ("{" + searchValue + "}");
				string newColumnPlaceholderValue = GetSqlFilterName(searchValue, useEntityNames, useDbNames,
					isDataSetFilter, useColumnDelimiters, isFilterDropdown, dbConnect);
				sqlFormula = sqlFormula.Replace(oldColumnnPlaceholderValue, newColumnPlaceholderValue);
			}
			//Replace Parameter names in Filters with Parameter Value which are passed in layout xml
			sqlFormula = FormulaToSQL.GetParameterValueForSQLConversion(pageInfo, sqlFormula);
			//Replace MonthNames in Filters with Equivalent Month Number which are passed in layout xmml
			sqlFormula = FormulaToSQL.GetMonthNameSQLConversion(pageInfo, sqlFormula);

			// Boolean formulas are wrapped so they can sit in a WHERE clause as a comparison.
			if (returnType == QuaneVo.Api.Common.Constants.DataType.Boolean)
				sqlFormula = string.Format(FormulaToSQL.BooleanSQLString, sqlFormula);

			return sqlFormula;
		}
		
		public int GetFormulaDataType()
		{
			if (formula == null)
				CreateFormula();
			// A formula with a syntax error is treated as Character rather than failing.
			if (formula.HasSyntaxError)
				return QuaneVo.Api.Common.Constants.DataType.Character;
			return FormulaDataTypeParser.GetExpectedReturnType(pageInfo, formula);
		}

		/// <summary>
		/// Returns SQL compare string
		/// </summary>
		/// <returns>SQL compare string.</returns>
		public string GetSqlCompareString(bool useEntityNames, bool useDbNames, bool isDataSetFilter,
			bool useColumnDelimiters, bool isFilterDropdown, DbConnect dbConnect, ReportDataColumnCollection reportDataColumns = null,
			bool setColumnAlias = false, bool addSchema = false)
		{
			string name = "";

			//Translate the left hand (column name or value) of the filter.
			if (!IsFormula)
			{
				name = GetSqlFilterName(this.FilterText, useEntityNames, useDbNames, isDataSetFilter,
					useColumnDelimiters, isFilterDropdown, dbConnect);
			}
			else
			{
				name = GetFormulaSqlString(dbConnect, useEntityNames, useDbNames, isDataSetFilter,
					useColumnDelimiters, isFilterDropdown);
			}
			
			//Special case filtering a derived column between two values must turn into two filters.
			//Example: Date() between '2010-01-01' and '2011-01-01'
			//Date() must be calulated sperately using both values because the column is not in the database.
			if (isDataSetFilter && IsBetweenOperator)
			{
				Filter filter1 = new Filter(pageInfo);
				filter1.FilterText = this.FilterText;
				filter1.Value = GetValue(0);
				filter1.Operator = this.Operator == wrFilterOperator.Between ? wrFilterOperator.GreaterThanOrEqualTo : wrFilterOperator.LessThan;
				string compare1 = filter1.GetSqlCompareString(useEntityNames, useDbNames, isDataSetFilter,
					useColumnDelimiters, isFilterDropdown, dbConnect, reportDataColumns);

				Filter filter2 = new Filter(pageInfo);
				filter2.FilterText = this.FilterText;
				filter2.Value = GetValue(1);
				filter2.Operator = this.Operator == wrFilterOperator.Between ? wrFilterOperator.LessThanOrEqualTo : wrFilterOperator.GreaterThan;
				// The upper bound gets AddMaxTime so a date-only end value includes the whole day.
				filter2.DataValues[0].AddMaxTime = true;
				string compare2 = filter2.GetSqlCompareString(useEntityNames, useDbNames, isDataSetFilter,
					useColumnDelimiters, isFilterDropdown, dbConnect, reportDataColumns);

				return "(" + compare1 + (this.Operator == wrFilterOperator.Between ? " and " : " or ") + compare2 + ")";
			}

			//Get the SQL filter comparison value
			string compareValue;
			string escapeCharacter;
			(compareValue, escapeCharacter) = GetSqlCompareValue(true, isDataSetFilter, dbConnect);
				
			wrReportFilterSearchMode searchMode = IsLikeOperator ? wrReportFilterSearchMode.Contains : wrReportFilterSearchMode.Equals;

			//Transforms are special, they must alwats manage the comparison
			string compareString;
			// Transform columns that are filtered in the database must build their own comparison,
			// so the transform receives the column name and the finished comparison.
			if (!isDataSetFilter && IsTransform)
			{
				DataTransform transformObj = DataTransform.GetObject(pageInfo, EntityNames[0]);
				string transformName = transformObj.GetTransformFilterName(this.ColumnName, dbConnect, reportDataColumns);
				string transformComparison = GetFilterComparison(transformName, compareValue, dbConnect, isDataSetFilter, searchMode, isFilterDropdown);
				compareString = transformObj.GetFilterCompareString(this.FilterText, transformComparison, dbConnect, reportDataColumns, isFilterDropdown);
			}
			else
				compareString = GetFilterComparison(name, compareValue, dbConnect, isDataSetFilter, searchMode, isFilterDropdown);

			// The ESCAPE clause is appended only for database LIKE filters. Dataset filters escape
			// with brackets and need none.
			if (IsLikeOperator && escapeCharacter != null && !isDataSetFilter)
				compareString = compareString + escapeCharacter;

			return compareString;
		}

		private string GetSqlFilterName(string filterText, bool useEntityNames, bool useDbNames, bool isDataSetFilter, bool useColumnDelimiters, bool isFilterDropdown, DbConnect dbConnect)
		{
			string filterName = "";
			if (isDataSetFilter)
			{
				// Dataset filters use bracketed entity and column names; see GetDataSetFilterName.
				filterName = useDbNames ? pageInfo.GetDbFromMnemonic(filterText, forFilterDropdown: isFilterDropdown) : filterText;
				filterName = GetDataSetFilterName(filterName, useEntityNames);
			}
			else
			{
				//FilterName with DbName may have formula columns filter
				EntityColumnMetadata columnMetaData = pageInfo.SetupData.Entities.GetColumnMetaData(filterText, false);

				// SQL formula columns are filtered on their expression unless the setup has them
				// aggregated in the database.
				if (columnMetaData != null && columnMetaData.ColumnSource == EntityColumnSource.SqlFormula && !columnMetaData.SqlFormulaSetForAggsInDB)
				{
					filterName = columnMetaData.ColumnValue;
				}
				else
				{
					if (useEntityNames)
					{
						EntityColumn entityColumn = pageInfo.SetupData.Entities.GetColumn(filterText, false);
						// When the column is not found, the entity is looked up by the entity part
						// of the filter text.
						Entity entity = entityColumn != null ? entityColumn.GetEntity() : pageInfo.SetupData.Entities.GetEntity(QuaneVo.Api.Common.Utilities.GetEntityName(filterText), false, true);
						string name = entityColumn != null ? entityColumn.ActualName : this.ColumnName;
						filterName = entity.GetEntityAndColumnAliasName(name, dbConnect.ColumnDelimiters, isFilterDropdown);
						// Date columns may need a connection-specific wrapper in the WHERE clause.
						if (useDbNames && QuaneVo.Api.Common.Constants.DataType.IsDate(this.DataType))
							filterName = dbConnect.GetWhereColumnName(filterName);
					}
					else if (useColumnDelimiters)
					{
						filterName = dbConnect.ColumnDelimiters[0].ToString() + QuaneVo.Api.Common.Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(filterText, forFilterDropdown: isFilterDropdown)) + dbConnect.ColumnDelimiters[1].ToString();
					}
					else
					{
						filterName = QuaneVo.Api.Common.Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(filterText, forFilterDropdown: isFilterDropdown));
					}
				}
			}
			return filterName;
		}
			
		private string GetFilterComparison(string filterName, string sqlValue, DbConnect dbConnect, bool isDataSetFilter, wrReportFilterSearchMode searchMode, bool isFilterDropdown)
		{
			// Both "{null}" and an empty non-LIKE value become a null test instead of a
			// comparison. IsNullOperator makes =, < and <= test IS NULL, and the other operators
			// test the opposite.
			if (sqlValue != "{null}" && (sqlValue != GetSqlDelimitedValue("", true) || IsLikeOperator))
			{
				string filterComparison = $"{filterName} {this.SqlOperatorText} {sqlValue}";

				//Dropdown contains searches use the database's own LIKE format when it has one
				if (isFilterDropdown && searchMode == wrReportFilterSearchMode.Contains && !string.IsNullOrEmpty(dbConnect.GetLikeOperatorString()))
					filterComparison = string.Format(dbConnect.GetLikeOperatorString(), filterName, sqlValue);

				//Special case empty string with one of
				if (sqlValue == "('')" && this.Operator == wrFilterOperator.OneOf)
				{
					filterComparison = "0=1";
				}
				//Special case empty string with not one of
				else if (sqlValue == "('')" && this.Operator == wrFilterOperator.NotOneOf)
				{
					filterComparison = "1=1";
				}
				//This is a special case where filtering on say a concatenation
				//of numbers (in the database this is a varchar) will fail if the user
				//chooses a contains search
				//if the filter is a formula and the dataType is a varchar and the search
				//mode is contains then convert the filter to a string and apply contains search
				else if ((this.DataType == 7 || searchMode == wrReportFilterSearchMode.Contains) && isDataSetFilter)
					filterComparison = string.Format("convert({0},'System.String') {1} {2}", filterName, SqlOperatorText, sqlValue);

				// When the setup asks for it, <> and Not One Of also keep null rows, because SQL
				// drops NULL from negative comparisons.
				if (pageInfo.SetupData.General.IsIncludeNotFilterNullValues && IsNotNullComparisonOperator)
					filterComparison = string.Format("({0} OR {1})", filterComparison, dbConnect.GetNullWhereClause(filterName, -1, true));

				return filterComparison;
			}
				
			// This passes the raw dataType field, not the DataType property. A formula type that
			// has not been computed yet can still be -1 here.
			return dbConnect.GetNullWhereClause(filterName, dataType, IsNullOperator);
		}

		private bool IsNullOperator
		{
			get
			{
				return (this.Operator == wrFilterOperator.EqualTo || this.Operator == wrFilterOperator.LessThan || this.Operator == wrFilterOperator.LessThanOrEqualTo);
			}
		}

		private string SqlOperatorText
		{
			get
			{
				switch (foperator)
				{
					case wrFilterOperator.StartsWith:
					case wrFilterOperator.EndsWith:
					case wrFilterOperator.Contains:
						return "LIKE";
					case wrFilterOperator.NotStartsWith:
					case wrFilterOperator.NotEndsWith:
					case wrFilterOperator.NotContains:
						return "NOT LIKE";
					case wrFilterOperator.Between:
						return "BETWEEN";
					case wrFilterOperator.NotBetween:
						return "NOT BETWEEN";
					case wrFilterOperator.OneOf:
						return "IN";
					case wrFilterOperator.NotOneOf:
						return "NOT IN";
					default:
						return OperatorText;
				}
			}
		}


		/// <summary>
		/// Returns SQL compare string
		/// </summary>
		/// <returns></returns>
		public (string compareString, string escapeCharacter) GetSqlCompareValue(bool addDelimiters, bool isDataSetFilter = true, DbConnect dbConnect = null)
		{
			string dateFormat = "";
			string compareString = "";
			//LIKE operator requires ESCAPE character to support wild card search for '_' and '%'
			//Only required for Non-Dataset filter
			string escapeCharacter = null;

			// Column filters use the date format of their entity's data object, or the transform's
			// format when every entity treats this column as a transform. Formula filters use the
			// passed connection's format, or a fixed ISO-like default.
			if (IsFormula == false)
			{
				// Assumes a non-formula filter resolves to at least one entity; Entities[0] throws
				// otherwise.
				Entity entity = Entities[0];
				DataObjectBase dataObj = DataObjectBase.GetDataObject(pageInfo, entity.DataSourceId, entity.ObjectType);
				dataObj.BaseDataObjectName = this.EntityNames[0];
				dateFormat = dataObj.DateFormat;

				//Transforms are a special case that use a different date format
				if (IsTransform)
				{
					string entityName = EntityNames[0];
					DataTransform transformObj = DataTransform.GetObject(pageInfo, entityName);
					dateFormat = transformObj.GetSqlDateTimeFormat(this.DataType, dateFormat);
				}
			}
			else if (dbConnect != null)
			{
				dateFormat = dbConnect.DateFormat;
			}
			else
			{
				dateFormat = "yyyy-MM-dd HH:mm:ss.fff";
			}

			//Between requires two values
			int size = IsBetweenOperator && DataValues.Count < 2 ? 2 : DataValues.Count;
			string[] compareValues = new string[size];
			for (int i = 0; i < size; i++)
				compareValues[i] = "";

			// Without a connection passed in, one is taken from the first entity. This is skipped
			// for a formula spanning several data sources or with no entities, so dbConnect can
			// stay null below.
			if (dbConnect == null)
				//Get the database that the filter is connected to
				if (!IsFormula || (!IsMultiDataSourceFilter() && Entities.Count > 0))
				{
					Entity entity = Entities[0];
					dbConnect = DataObjectBase.GetDataObject(pageInfo, entity.DataSourceId, entity.ObjectType).DbConnect;
				}

			for (int i = 0; i < DataValues.Count; i++)
			{
				DataValue dataValue = DataValues[i];
				try
				{
					compareValues[i] = dataValue.GetSqlDataValue(dateFormat, dbConnect, isDataSetFilter);
					// addDelimiters is a single flag shared by all values. Once any non-empty
					// value is a date or number, every later value is emitted without quotes too.
					if (compareValues[i] != "" && (QuaneVo.Api.Common.Constants.DataType.IsDate(this.DataType) || QuaneVo.Api.Common.Constants.DataType.IsNumeric(this.DataType)))
						addDelimiters = false;
					else if (compareValues[i] != "" && this.DataType == QuaneVo.Api.Common.Constants.DataType.Boolean)
					{
						// Boolean literals are quoted only if the connection asks for it. With no
						// connection they are left bare.
						if (dbConnect != null)
							addDelimiters = dbConnect.AddDelimitersForBitLiterals;
						else
							addDelimiters = false;
					}
				}
				catch (WrInvalidValue)
				{
					// An invalid value is logged and rethrown as a user-facing message, so callers
					// get WrUserMessage instead of WrInvalidValue.
					logger.Error("Execute Invalid Filter Value");
					throw new WrUserMessage("ExecuteInvalidFilterValueMsg", WrUserMessageType.Id, pageInfo);
				}
			}

			Regex escapeRegex;

			if (dbConnect != null)
				escapeRegex = dbConnect.LikeOperatorSpecialCharacterRegex;
			else
				escapeRegex = new Regex(@"([\*%\[\]])");

			//Get the compare string
			string escapeString = null;
			bool isEscapeRequired = false;

			// Each value has single quotes doubled unless the filter is a date type; e.g. O'Brien
			// becomes O''Brien. This runs before LIKE escaping, so the escape character is chosen
			// from the already quoted text.
			for (int i = 0; i < compareValues.Length; i++)
			{
				//Replace escaped quotes with actual quotes
				if (!QuaneVo.Api.Common.Constants.DataType.IsDate(this.DataType))
					compareValues[i] = compareValues[i].Replace("'", "''");

				//Process "LIKE" operator filters
				if (IsLikeOperator)
				{
					//get single string of all filter inputs
					string inputValues = string.Concat(compareValues);

					//get an escape character that is not present in any of the inputs
					char likeOperatorEscapeChar = GetLikeOperatorEscapeCharacter(inputValues);


					// isEscapeRequired is overwritten for every value, so after the loop it
					// reflects only the last value. The escape clause is dropped below when that
					// last value needed no escaping.
					isEscapeRequired = escapeRegex.IsMatch(compareValues[i]);
					if (isEscapeRequired)
					{
						// Dataset (in-memory) filters escape a wildcard by wrapping it in
						// brackets, e.g. 50% becomes 50[%]. Database filters prefix it with the
						// chosen escape character instead, e.g. 50!%, and the ESCAPE clause is
						// added by the caller.
						if (isDataSetFilter) //DataSet Filter
							compareValues[i] = escapeRegex.Replace(compareValues[i], String.Format("{0}$1{1}", '[', ']'));
						else //Non-DataSet Filter
							compareValues[i] = escapeRegex.Replace(compareValues[i], String.Format("{0}$1", likeOperatorEscapeChar));
					}

					escapeString = String.Format(" ESCAPE '{0}'", likeOperatorEscapeChar);
				}
			}

			switch (foperator)
			{
				case wrFilterOperator.StartsWith:
				case wrFilterOperator.NotStartsWith:
					// An empty value gets no wildcard and gives '' instead of '%'.
					// GetFilterComparison still lets '' through for LIKE operators, so the WHERE
					// becomes LIKE '' rather than matching everything.
					compareString = compareValues[0] != "" ? GetSqlDelimitedValue(compareValues[0] + LikeWildcard, true, isDataSetFilter, dbConnect) : GetSqlDelimitedValue(compareValues[0], true, isDataSetFilter, dbConnect);
					break;
				case wrFilterOperator.EndsWith:
				case wrFilterOperator.NotEndsWith:
					compareString = compareValues[0] != "" ? GetSqlDelimitedValue(LikeWildcard + compareValues[0], true, isDataSetFilter, dbConnect) : GetSqlDelimitedValue(compareValues[0], true, isDataSetFilter, dbConnect);
					break;
				case wrFilterOperator.Contains:
				case wrFilterOperator.NotContains:
					compareString = compareValues[0] != "" ? GetSqlDelimitedValue(LikeWildcard + compareValues[0] + LikeWildcard, true, isDataSetFilter, dbConnect) : GetSqlDelimitedValue(compareValues[0], true, isDataSetFilter, dbConnect);
					break;
				case wrFilterOperator.Between:
				case wrFilterOperator.NotBetween:
					// Between always reads two slots. The array is padded to two entries earlier,
					// so a missing second value becomes '' instead of an index error.
					compareString = GetSqlDelimitedValue(compareValues[0], addDelimiters, isDataSetFilter, dbConnect) + " AND " + GetSqlDelimitedValue(compareValues[1], addDelimiters, isDataSetFilter, dbConnect);
					break;
				case wrFilterOperator.OneOf:
				case wrFilterOperator.NotOneOf:
					compareString = "(";
					for (int i = 0; i < compareValues.Length; i++)
					{
						if (i > 0) compareString += ",";
						compareString += GetSqlDelimitedValue(compareValues[i], addDelimiters, isDataSetFilter, dbConnect);
					}
					compareString += ")";
					break;
				default: // EqualsTo, NotEqualTo, GreaterThan, LessThan etc
					compareString = GetSqlDelimitedValue(compareValues[0], addDelimiters, isDataSetFilter, dbConnect);
					break;
			}
			
			//To ensure any subsequent call doesn't use obsolete escape string
			if (!isEscapeRequired)
				escapeString = null;

			return (compareString, escapeString);
		}

		private char GetLikeOperatorEscapeCharacter(string inputString)
		{
			//Set the preference order below to any character that's worthy of being an escape character
			HashSet<char> preferredEscapeCharacters = new HashSet<char>() { '!', ':', '=', '+', '#',
													'?', '*', '&', '~', '?', '(', ')', '{', '}' };

			//Start iterating over preferred escape characters
			foreach (char escapeChar in preferredEscapeCharacters)
			{
				//Return escape character if character is not present in input string
				if (!inputString.Contains(escapeChar))
				{ return escapeChar; }
			}

			//Fall back to digits and letters
			List<char> fallbackEscapeCharacters = new List<char>();

			string upperCase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

			List<char> numbers = "0123456789".ToList<char>();
			List<char> upperCaseLetters = upperCase.ToList<char>();
			List<char> lowerCaseLetters = upperCase.ToLower().ToList<char>();

			fallbackEscapeCharacters.AddRange(numbers);
			fallbackEscapeCharacters.AddRange(upperCaseLetters);
			fallbackEscapeCharacters.AddRange(lowerCaseLetters);

			//Remove duplicates and start iterating
			foreach (char escapeChar in (new HashSet<char>(fallbackEscapeCharacters)).ToList<char>())
			{
				//Return escape character if character is not present in input string
				if (!inputString.Contains(escapeChar))
				{ return escapeChar; }
			}

			//Expecting that an escape character will always be found
			throw new Exception("No open character found to escape like operator");
		}

		/// <summary>
		/// Returns value with single quotes around it, prefixed with N for non-ASCII character values where the database requires it. If empty string, returns ''.
		/// </summary>
		private string GetSqlDelimitedValue(string value, bool addDelimiters, bool isDataSetFilter = true, DbConnect dbConnect = null)
		{
			// An empty value is always '' even when delimiters are off, so numeric and date
			// comparisons against empty still produce valid SQL.
			if (value == "") return "''";
			bool appendN = false;
			// If isDataSetFilter is set false or 
			// addDelimiters is set false or 
			// currentString is null or 
			// dbConnection is not here or 
			// dbWrapper is not (Sqlserver or SQLite) or 
			// dataType is not Character 
			// then skip appending N to currentString

			if((isDataSetFilter is false & addDelimiters is true) && string.IsNullOrWhiteSpace(value) is false && dbConnect != null && dbConnect.AddNToFilterValue && this.DataType == QuaneVo.Api.Common.Constants.DataType.Character)
			{
				//Determine if input consists of NCHAR/NVARCHAR through its bytecount
				appendN = Encoding.UTF8.GetByteCount(value) > value.Length;
			}
			if (addDelimiters == false)
				return value;

			return $"{(appendN ? "N" : "")}'{value}'";
		}

		private bool IsLikeOperator
		{
			get
			{
				return (foperator == wrFilterOperator.StartsWith || foperator == wrFilterOperator.NotStartsWith || foperator == wrFilterOperator.EndsWith || foperator == wrFilterOperator.NotEndsWith || foperator == wrFilterOperator.Contains || foperator == wrFilterOperator.NotContains);
			}
		}

		private bool IsBetweenOperator
		{
			get
			{
				return (foperator == wrFilterOperator.Between || foperator == wrFilterOperator.NotBetween);
			}
		}

		private bool IsNotNullComparisonOperator
		{
			get
			{
				return (foperator == wrFilterOperator.NotEqualTo || foperator == wrFilterOperator.NotOneOf);
			}
		}

		/// <summary>
		/// Returns true if filter requires user input.
		/// </summary>
		public bool Prompt
		{
			get { return promptFlag; }
			set { promptFlag = value; }
		}

		/// <summary>
		/// Returns true if the filter will use a prompt because it's a single parameter filter with Prompt settings turned on
		/// </summary>
		public bool ParameterPrompt
		{
			get
			{
				// Only a filter holding exactly one value that is a single parameter reference
				// counts as a parameter filter.
				if (this.DataValues.Count == 1)
				{
					Match match = ParameterCollection.SingleParamRegex.Match(this.Value);
					if (match.Success)
					{
						Parameter param = pageInfo.SetupData.Parameters.GetParameter(match.Groups["name"].Value, true);
						if (param != null && param.Prompt)
							return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Returns the parameter if the filter is a single parameter
		/// </summary>
		public Parameter FilterParameter
		{
			get
			{
				if (this.DataValues.Count == 1)
				{
					Match match = ParameterCollection.SingleParamRegex.Match(this.Value);
					if (match.Success)
					{
						Parameter param = pageInfo.SetupData.Parameters.GetParameter(match.Groups["name"].Value, true);
						if (param != null)
							return param;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Returns true if filter is grouped with another in an SQL statement.
		/// </summary>
		public bool AndFlag
		{
			get { return andFlag; }
			set { andFlag = value; }
		}

		/// <summary>
		/// Returns AndFlag string ("and" or "or").
		/// </summary>
		public string AndOrValue
		{
			get { return andFlag ? "and" : "or"; }
			// Any text other than "or", including null, means AND.
			set { andFlag = value != "or"; }
		}

		public bool GroupWithNext
		{
			get { return groupWithNext; }
			set { groupWithNext = value; }
		}

		public int GroupStartCnt
		{
			get { return groupStartCnt; }
			set { groupStartCnt = value; }
		}

		public int GroupEndCnt
		{
			get { return groupEndCnt; }
			set { groupEndCnt = value; }
		}

		public wrFilterAndOrWithNext AndOrWithNext
		{
			set { AndFlag = (value == wrFilterAndOrWithNext.And); }
		}

		/// <summary>
		/// Returns the execution order index of filter.
		/// </summary>
		public int ExecuteIdx
		{
			get { return executeIdx; }
			set { executeIdx = value; }
		}

        [Obsolete("Please use Filter.Entities", true)]
        public Entity Entity
        {
            get { return pageInfo.SetupData.Entities.GetEntity(EntityName, false, true); }
        }

		public List<Entity> Entities
		{
			get
			{
				List<Entity> entities = new List<Entity>();

				foreach (string entityName in EntityNames)
				{
					Entity entity = pageInfo.SetupData.Entities.GetEntity(entityName, false, true);
					if (!entities.Contains(entity))
						entities.Add(entity);
				}

				return entities;
			}
		}

		public List<int> GetEntityDataSourceIds()
		{
			List<int> dataSourceIds = new List<int>();

			foreach (Entity entity in Entities)
				dataSourceIds.Add(entity.DataSourceId);

			return dataSourceIds;
		}
		
		/// <summary>
		/// Returns true if all entities can connect via the current joins.
		/// </summary>
		public bool IsSqlJoinable(ReportJoinCollection joins)
		{
			foreach (Entity entity in Entities)
			{
				if (!entity.IsSqlJoinable(joins))
					return false;
			}
			return true;
		}
		
		/// <summary>
		/// Returns operator string for use in UI.
		/// </summary>
		public string DisplayOperatorText
		{
			get
			{
				return QuaneVo.Api.Common.EnumExtensions.DisplayText(foperator, pageInfo);
			}
		}

		/// <summary>
		/// Returns comma separated filter values for use in UI.
		/// </summary>
		public string DisplayValue
		{
			get
			{
				switch (foperator)
				{
					case wrFilterOperator.Between:
					case wrFilterOperator.NotBetween:
						// A Between with fewer than two values shows nothing rather than half a
						// range.
						if (DataValues.Count < 2) return "";
						return DataValues[0].DisplayValue + " and " + DataValues[1].DisplayValue;
					case wrFilterOperator.OneOf:
					case wrFilterOperator.NotOneOf:
						if (DataValues.Count < 1) return "";
						string valueString = "(";
						for (int i = 0; i < DataValues.Count; i++)
						{
							if (i > 0)
								valueString += ", ";
							valueString += DataValues[i].DisplayValue;
						}
						valueString += ")";
						return valueString;
					default:
						if (DataValues.Count < 1) return "";
						return DataValues[0].DisplayValue;
				}
			}
		}

		public static string GetDataSetFilterName(string filterName, bool useEntityName)
		{
			// Example: entity.col gives [entity].[col] if the dataset delimiters are square
			// brackets; the entity part is left out when useEntityName is false.
			string fileNameString = DbConnect.DataSetColumnDelimiters[0].ToString() + QuaneVo.Api.Common.Utilities.GetEntityName(filterName) + DbConnect.DataSetColumnDelimiters[1].ToString();
			string columnNameString = DbConnect.DataSetColumnDelimiters[0].ToString() + QuaneVo.Api.Common.Utilities.GetColumnName(filterName) + DbConnect.DataSetColumnDelimiters[1].ToString();
			return (useEntityName ? fileNameString + "." : "") + columnNameString;
		}

		public void GetParameters(ReportParameterCollection parameters)
		{
			// Collects parameter ids used in both the filter text and the values; duplicates are
			// left to the collection.
			foreach(string paramId in pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(FilterText))
			{
				parameters.Add(paramId);
			}

			foreach (string paramId in pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(ValueStr))
			{
				parameters.Add(paramId);
			}
		}
	}
}
