/*
 * Describes one sort key, which is either plain entity.column text or a formula. A formula is text
 * starting with '=', or a column whose metadata marks it as a LanvalinFormula custom column, which
 * is wrapped as ={text}. Assigning SortText builds the CellFormula at once for '=' text, while
 * Formula and GetFormulaDataType build it on first use for custom columns. EntityNames,
 * ColumnNames, Entities and EntityColumns read either the plain text or the formula's data-field
 * variables. CanTranslateFormulaToSql decides whether the formula can run in the database, and
 * GetFormulaSqlString then renders it with SQL column names from GetSqlSortName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Infragistics.WebUI.UltraWebCalcManager;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Reports
{
	public class Sort
	{
		public const string StringMaxValue = "\xff\xff";
		public const string StringMinValue = "\0\0";
		public static System.Guid GuidMaxValue = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
		public static System.Guid GuidMinValue = new Guid();

		PageInfo pageInfo;
		/// <summary>
		/// origSortText keeps the text from before the first SetExecutionReady so ResetExecution
		/// can put it back.
		/// </summary>
		string sortText, origSortText;
		bool ascendingFlag;
		/// <summary>
		/// Null for plain column text; built by CreateFormula when needed.
		/// </summary>
		CellFormula formula;

		public Sort(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// Instantiates object inheriting properties of passed object
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="fromSort"></param>
		public Sort(PageInfo pageInfo, Sort fromSort)
		{
			this.pageInfo = pageInfo;
			this.SortText = fromSort.SortText;
			this.AscendingFlag = fromSort.AscendingFlag;
			this.Title = fromSort.Title;
		}

		public Sort(PageInfo pageInfo, string sortText, bool ascendingFlag = true)
		{
			this.pageInfo = pageInfo;
			this.SortText = sortText;
			this.ascendingFlag = ascendingFlag;
		}
		public string SortText
		{
			get { return sortText; }
			// The value must be non-null, since StartsWith is called on it before anything else.
			set
			{
				sortText = value;
				if (sortText.StartsWith("="))
				{
					CreateFormula();
				}
				else
					formula = null;
			}
		}

		public bool IsCustomColumn
		{
			get
			{
				// Formula text never reaches the metadata lookup; only column text can be a custom
				// column.
				if (this.SortText.StartsWith("=")) return false; //it is a formula, don't get the column
				EntityColumnMetadata col = this.pageInfo.SetupData.Entities.GetColumnMetaData(this.SortText);
				return col != null && col.ColumnSource == EntityColumnSource.LanvalinFormula;
			}
		}


		public void CreateFormula()
		{
			string returnValue = this.SortText;
			// For example, custom column text A.B becomes ={A.B}, so a custom column is compiled
			// as a one-field formula.
			if (this.IsCustomColumn)
				returnValue = "={" + this.SortText + "}";

			//should never be a cross tab context for sorting
			string flattenedFormulaText = FormulaDataTypeParser.FlattenFormulaFilterText(pageInfo, returnValue, null);
			// Only data fields and parameters are recognized as variables in sort formulas.
			formula = CellFormula.CreateFormula(pageInfo, flattenedFormulaText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
		}

		public string Title { get; set; }

		public string[] EntityNames
		{
			get
			{
				// Plain text yields exactly one entity name; a formula yields the distinct entity
				// names of its data-field variables, with braces stripped.
				if (IsFormula == false) return new string[] { Utilities.GetEntityName(SortText) };
				List<string> ret = new List<string>();
				foreach (CellVariable cellVar in Formula.VariableCollection.Variables)
				{
					if (cellVar is CellDataField)
					{
						string entityName = Utilities.GetEntityName(((CellDataField)cellVar).Name.Replace("{", "").Replace("}", "")); 
						if (!ret.Contains(entityName)) ret.Add(entityName);
					}
				}
				return ret.ToArray();
			}
		}
		public string[] ColumnNames
		{
			get
			{
				if (IsFormula == false) return new string[] { Utilities.GetColumnName(SortText) };
				List<string> ret = new List<string>();
				foreach (EntityColumn col in EntityColumns)
				{
					ret.Add(col.Name);
				}
				return ret.ToArray();
			}
		}
		public bool AscendingFlag
		{
			get { return ascendingFlag; }
			set { ascendingFlag = value; }
		}
		public wrSortDirection Direction
		{
			set { AscendingFlag = value == wrSortDirection.Ascending; }
		}
		public string OrderByName
		{
			get
			{
				if (ascendingFlag == false) return "Descending"; else return "Ascending";
			}
			set
			{
				// Any value other than exactly "Descending", including null, sets ascending.
				ascendingFlag = !(value == "Descending");
			}
		}
		public Entity[] Entities
		{
			get
			{
				// Each name is looked up in SetupData, so the array can be empty for a formula
				// with no data fields.
				if (IsFormula == false) return new Entity[] { pageInfo.SetupData.Entities.GetEntity(EntityNames[0]) };
				List<Entity> ret = new List<Entity>();
				foreach (string entityName in EntityNames)
				{
					ret.Add(pageInfo.SetupData.Entities.GetEntity(entityName));
				}
				return ret.ToArray();
			}
		}
		public EntityColumn[] EntityColumns
		{
			get
			{
				if (IsFormula == false) return new EntityColumn[] { pageInfo.SetupData.Entities.GetColumn(SortText) };
				List<EntityColumn> ret = new List<EntityColumn>();
				foreach (CellVariable cellVar in Formula.VariableCollection.Variables)
				{
					if (cellVar is CellDataField)
					{
						string sortTextAdd = ((CellDataField)cellVar).Name.Replace("{", "").Replace("}", "");
						EntityColumn col = pageInfo.SetupData.Entities.GetColumn(sortTextAdd);
						// Columns already listed are skipped, so a field used twice in the formula
						// appears once.
						if (!ret.Contains(col)) ret.Add(col);
					}
				}
				return ret.ToArray();
			}
		}

		/// <summary>
		/// True as soon as two of the sort's entities have different DataSourceId values; zero or
		/// one entity gives false.
		/// </summary>
		private bool IsMultiDataSourceSort()
		{
			bool isMultiple = false;
			int? cononicalDsId = null;
			foreach (var entity in this.Entities)
			{
				if (!cononicalDsId.HasValue)
					cononicalDsId = entity.DataSourceId;
				else if (cononicalDsId != entity.DataSourceId)
				{
					isMultiple = true;
					break;
				}
			}

			return isMultiple;
		}

		public bool CanTranslateFormulaToSql()
		{
			EntityColumnMetadata colMetaData = pageInfo.SetupData.Entities.GetColumnMetaData(this.sortText);
			// Requires database formula evaluation to be enabled and the sort to be a formula. It
			// also rejects a custom column whose metadata IsVisible is False.
			if (!(pageInfo.SetupData.General.EvaluateFormulasInDatabase
				 && this.IsFormula
				 && !(this.IsCustomColumn && colMetaData.IsVisible == ConditionalBoolean.False))
				 )
				 {
				return false;
			}

			if (this.IsMultiDataSourceSort()) return false; //WR doesn't support multi-ds queries.

			if (this.Entities.Length == 0) return false;
			// The connection of the first entity is used, which is why a sort spanning several
			// data sources is rejected before this point.
			DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, this.Entities[0]);
			return FormulaToSQL.CanTranslateFormulaToSQL(pageInfo, this.Formula, dataObject.DbConnect, this.SortText);
		}
		public string GetFormulaSqlString(DbConnect dbConnect, bool useEntityNames, bool useDbNames, bool isFilterDropdown, bool addDelimiters)
		{

			Dictionary<string, string[]> formulaDictionary = dbConnect.FormulaDictionary;
			FormulaParser parser = this.Formula.WrFormula.GetFormulaParser(formulaDictionary);

			var ast = parser.Ast;
			// Read before the rewrite so the Boolean wrapping at the end uses the formula's own
			// return type.
			int dataType = this.GetFormulaDataType();
			string formulaSql = parser.GetFormulaSql();
			foreach (CellVariable variable in this.Formula.VariableCollection.Variables)
			{
				// Each variable restores its own text in the generated SQL before data-field
				// references are replaced below.
				formulaSql = variable.UnTokenize(formulaSql);
			}

			string formulaStart = addDelimiters ? "\"" : "";
			string formulaEnd = addDelimiters ? "\"" : "";
			// Every {field} reference becomes the SQL name from GetSqlSortName, wrapped in double
			// quotes when addDelimiters is true.
			foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(formulaSql))
			{
				string formulaField = match.Value;
				string fullReplace = "{" + formulaField + "}";
				string sqlReplaceText = this.GetSqlSortName(formulaField, useEntityNames, useDbNames, dbConnect, isFilterDropdown);
				sqlReplaceText = formulaStart + sqlReplaceText + formulaEnd;
				formulaSql = formulaSql.Replace(fullReplace, sqlReplaceText);
			}

			formulaSql = FormulaToSQL.GetParameterValueForSQLConversion(this.pageInfo, formulaSql);
			formulaSql = FormulaToSQL.GetMonthNameSQLConversion(this.pageInfo, formulaSql);
			if (dataType == Constants.DataType.Boolean)
				formulaSql = String.Format(FormulaToSQL.BooleanSQLString, formulaSql);

			return formulaSql;
		}

		public int GetFormulaDataType()
		{
			if (this.formula == null)
			{
				this.CreateFormula();
			}
			return FormulaDataTypeParser.GetExpectedReturnType(this.pageInfo, this.formula);
		}

		public string GetSqlSortName(string sortText, bool useEntityNames, bool useDbNames, DbConnect dbConnect, bool isFilterDropdown = false)
		{
			// Only column text is accepted; formula text throws at once.
			if (sortText.StartsWith("="))
				throw new Exception("Error: GetSqlSortName is not intended for formulas.");

			string SqlSortName = "";
			EntityColumnMetadata columnMetaData = pageInfo.SetupData.Entities.GetColumnMetaData(sortText);
			if (columnMetaData != null)
			{
				if (columnMetaData.ColumnSource == EntityColumnSource.SqlFormula)
				{
					// A SqlFormula column contributes its stored SQL expression as it is, whatever
					// the flags say.
					return columnMetaData.ColumnValue;
				}
				else if (useDbNames && useEntityNames)
				{
					// With both flags set and metadata present, the alias comes from the column's
					// own entity and ActualName; a missing column throws.
					EntityColumn column = pageInfo.SetupData.Entities.GetColumn(sortText);
					if (column == null) throw new Exception("Error: Could not find EntityColumn for sort " + sortText);
					string entityName = QuaneVo.Api.Common.Utilities.GetEntityName(sortText);
					Entity entity = column == null ? this.Entities.FirstOrDefault(x => x.Name == entityName) : column.GetEntity();
					return entity.GetEntityAndColumnAliasName(column.ActualName, dbConnect.ColumnDelimiters, isFilterDropdown);
				}
			}

			// Without metadata, or when not both flags are set, the three branches give the
			// database column name, the text as it is, or an entity alias.
			if (!useEntityNames)
				SqlSortName = QuaneVo.Api.Common.Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(sortText, null, true, false));
			else if (!useDbNames)
				SqlSortName = sortText;
			else
			{
				string entityName = QuaneVo.Api.Common.Utilities
															 .GetEntityName(sortText);
				string columnName = QuaneVo.Api.Common.Utilities.GetColumnName(sortText);
				// The entity is looked up among this sort's own Entities, which come from SortText
				// rather than from the sortText argument.
				Entity entity = this.Entities.FirstOrDefault(x => x.Name == entityName);
				if (entity == null) throw new Exception("Error: Could not find entity for sort " + sortText);
				SqlSortName = entity.GetEntityAndColumnAliasName(columnName, dbConnect.ColumnDelimiters, isFilterDropdown);
			}
			return SqlSortName;
		}


		/// <summary>
		/// True for '=' text and for custom columns, which CreateFormula wraps as formulas.
		/// </summary>
		public bool IsFormula { get { return this.SortText.StartsWith("=") || this.IsCustomColumn; } }
		public CellFormula Formula
		{
			get
			{
				if (this.formula == null)
				{
					this.CreateFormula();
				}
				return this.formula;
			}
		}
		public CellDataField[] DataFieldsInFormula
		{
			get
			{
				List<CellDataField> cellDataFields = new List<CellDataField>();
				foreach (CellVariable variable in this.Formula.VariableCollection.Variables)
				{
					if (variable is CellDataField)
					{
						cellDataFields.Add((CellDataField)variable);

					}
				}
				return cellDataFields.ToArray();
			}
		}
		public void GetParameters(ReportParameterCollection parameters)
		{
			// Only formulas can embed parameters; plain column text adds nothing.
			if (!this.IsFormula) return;
			string[] paramIds = pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(this.SortText);
			foreach (string id in paramIds)
			{
				parameters.Add(id);
			}
		}
		public void SetExecutionReady()
		{
			// Saved only on the first call, so repeated preparation still restores the text from
			// before any rewrite.
			if (origSortText == null) origSortText = sortText;
			string attributeName = this.SortText;
			// Only column text passes through the sort and group-by replacement; all text passes
			// through the formula-field replacement.
			if (!this.SortText.StartsWith("=")) // Don't do this for formulas (this is dealt with at the parameter level)
			{
				attributeName = Entity.ReplaceSortAndGroupByValues(this.pageInfo, attributeName);
			}
			attributeName = Entity.ReplaceLanvalinFormulaFields(this.pageInfo, attributeName);
			// Assigned through the setter, so a result starting with '=' rebuilds the formula.
			this.SortText = attributeName;
		}
		public void ResetExecution()
		{
			// Writes the field directly, bypassing the setter, so the formula is not rebuilt here.
			if (this.origSortText != null) this.sortText = this.origSortText;
		}
		[Obsolete("Please use Sort.SortText")]
		public string Name { get { return this.sortText; } set { this.sortText = value; } }
		[Obsolete]
		public string SaveName { get { return pageInfo.GetIdFromMnemonic(this.SortText); } set { this.SortText = pageInfo.GetMnemonicFromId(value); } }
		[Obsolete]
		public string DbName { set { this.SortText = pageInfo.GetMnemonicFromId(value); } }
		/// <summary>
		/// Marked obsolete with error set, so any use fails to compile; the getters throw if
		/// reached another way.
		/// </summary>
		[Obsolete("Please use Sort.EntityNames", true)]
		public string EntityName { get { throw new NotImplementedException(); } }
		[Obsolete("Please use Sort.Entities", true)]
		public Entity Entity { get { throw new NotImplementedException(); } }
		[Obsolete("Please use Sort.ColumnNames", true)]
		public string ColumnName { get { throw new NotImplementedException(); } }
		[Obsolete("", true)]
		public string DataSetFilterName { get { throw new NotImplementedException(); } }
		[Obsolete("", true)]
		public int DataType { get { throw new NotImplementedException(); } }

	}
}
