/*
 * Adapts the generic data transform to one entity whose rows carry a page name, a parent field
 * name and currency data. Schema rows and per-row values are handed to a new BrasafenSourceField
 * on each call. Column naming and SQL filter text come from a BrasafenTransformField built for
 * each column name. GetTransformFieldsWhereClause gathers the distinct page names and field names
 * from the report's columns and filters and turns them into two IN lists joined by "and".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Custom
{
	public class BrasafenDataTransform : DataTransform
	{
		public BrasafenDataTransform(PageInfo pageInfo, string entityName)
			: base(pageInfo, entityName)
		{

		}
		/// <summary>
		/// The leading comma lets this text follow the base column list; HAS_CURRENCY_CODE is 1
		/// when CURRENCY_CODE is not null and 0 otherwise.
		/// </summary>
		protected override string CustomSchemaColumnString => ",PAGE_NAME,PARENT_FIELD_NAME,case when CURRENCY_CODE is not null then 1 else 0 end as HAS_CURRENCY_CODE";
		/// <summary>
		/// Sorting by page and then parent field keeps all schema rows of one page together.
		/// </summary>
		protected override string CustomSchemaSortString => " order by PAGE_NAME,PARENT_FIELD_NAME";
		/// <summary>
		/// A fresh BrasafenSourceField is made for each row, so this class keeps no state between
		/// rows.
		/// </summary>
		protected override void AddSchemaRow(SchemaDict schemaDict, DataRow sourceDr, DataRow schemaDr)
		{
			BrasafenSourceField brasafenSourceField = new BrasafenSourceField(pageInfo, entity);
			brasafenSourceField.AddSchemaRow(schemaDict, sourceDr, schemaDr);
		}
		/// <summary>
		/// Five extra columns are added, in this order, to the SQL column list.
		/// </summary>
		protected override void AddSqlCustomColumns(List<QuaneVo.Api.Common.DataColumn> colList)
		{
			AddSqlColumn(colList, "PAGE_NAME");
			AddSqlColumn(colList, "PARENT_FIELD_NAME");
			AddSqlColumn(colList, "EFFECTIVE_DATE");
			AddSqlColumn(colList, "CURRENCY_CODE");
			AddSqlColumn(colList, "AMOUNT_IN_BASE");
		}

		public override string GetTransformTableColumnMnemonicName(string colName)
		{
			BrasafenTransformField brasafenTransformField = new BrasafenTransformField(pageInfo, entity, null, colName);
			return brasafenTransformField.FilterFieldFullMnemonicName;
		}

		/// <summary>
		/// Each page name and each field name keeps the first transform field seen for it. Example:
		/// A (page P1, field F1), B (P1, F2) and C (P2, F1) give "PageTag in ('P1','P2') and
		/// FieldTag in ('F1','F2')". With no transform columns or filters the result is "".
		/// </summary>
		public override string GetTransformFieldsWhereClause(ReportDataColumnCollection dataColumns, ReportFilterCollection reportFilters, DbConnect dbConnect)
		{
			Dictionary<string, BrasafenTransformField> pageNameDict = new Dictionary<string, BrasafenTransformField>();
			Dictionary<string, BrasafenTransformField> fieldNameDict = new Dictionary<string, BrasafenTransformField>();
			foreach (QuaneVo.Api.Common.DataColumn dataColumn in dataColumns)
			{
				// Key and join columns and non-transform columns add nothing to the lists.
				if (dataColumn.IsKeyOrJoin || !entity.IsTransformColumn(dataColumn.Name))
				{
					continue;
				}
				BrasafenTransformField transformField = new BrasafenTransformField(pageInfo, entity, dbConnect, dataColumn.ColumnName);
				if (!transformField.IsTransformField)
				{
					continue;
				}
				if (!pageNameDict.ContainsKey(transformField.PageName))
				{
					pageNameDict.Add(transformField.PageName, transformField);
				}
				// the transform field label (i.e. "(Adjusted) Root,Property/Plant and Equipment...") may
				// be used by more than one page.  The transform name handles multiple-used transform fields.
				if (!fieldNameDict.ContainsKey(transformField.FieldName))
				{
					fieldNameDict.Add(transformField.FieldName, transformField);
				}
			}
			// A filter is tested by its FilterText but its transform field is built from its
			// ColumnName.
			foreach (QuaneVo.Api.Reports.Filter reportFilter in reportFilters)
			{
				if (!entity.IsTransformColumn(reportFilter.FilterText))
				{
					continue;
				}
				BrasafenTransformField transformField = new BrasafenTransformField(pageInfo, entity, dbConnect, reportFilter.ColumnName);
				if (!transformField.IsTransformField)
				{
					continue;
				}
				if (!pageNameDict.ContainsKey(transformField.PageName))
				{
					pageNameDict.Add(transformField.PageName, transformField);
				}
				if (!fieldNameDict.ContainsKey(transformField.FieldName))
				{
					fieldNameDict.Add(transformField.FieldName, transformField);
				}
			}
			StringBuilder whereClause = new StringBuilder("");
			// Both dictionaries are filled together, so a non-empty page list always comes with a
			// non-empty field list.
			if (pageNameDict.Count > 0)
			{
				bool isFirst = true;
				foreach (var pageNameKVP in pageNameDict)
				{
					BrasafenTransformField transformField = pageNameKVP.Value;
					if (isFirst)
					{
						// The tag of the first entry names the column for the whole IN list.
						whereClause.Append(transformField.PageNameTag);
						whereClause.Append(" in (");
						isFirst = false;
					}
					else
					{
						whereClause.Append(",");
					}
					whereClause.Append("'");
					// Single quotes are doubled to keep the SQL literal intact, e.g. O'Neil
					// becomes 'O''Neil'.
					whereClause.Append(transformField.PageName?.Replace("'", "''"));
					whereClause.Append("'");
				}
				whereClause.Append(") and ");
				isFirst = true;
				foreach (var fieldNameKVP in fieldNameDict)
				{
					BrasafenTransformField transformField = fieldNameKVP.Value;
					if (isFirst)
					{
						whereClause.Append(transformField.FieldNameTag);
						whereClause.Append(" in (");
						isFirst = false;
					}
					else
					{
						whereClause.Append(",");
					}
					whereClause.Append("'");
					whereClause.Append(transformField.FieldName?.Replace("'", "''"));
					whereClause.Append("'");
				}
				whereClause.Append(")");
			}
			return whereClause.ToString();
		}

		public override string GetFilterCompareString(string filterName,
			string filterComparison, DbConnect dbConnect, ReportDataColumnCollection reportDataColumns,
			bool isFilterDropdown)
		{
			// The name is normalized before the column lookup and before the transform field is
			// built.
			filterName = Utilities.GetColumnName(filterName);
			// Key and join columns get no transform comparison.
			if (reportDataColumns.GetDataColumn(filterName).IsKeyOrJoin)
				return "";
			BrasafenTransformField transformField = new BrasafenTransformField(pageInfo, entity, dbConnect, filterName);
			StringBuilder filterCompareString = new StringBuilder("");
			// A dropdown filter gets the field's where clause and the comparison directly.
			// Otherwise the first key column is matched with a subquery, e.g. "KEY IN (select KEY
			// from TABLE where <field clause> and <comparison>)".
			if (isFilterDropdown)
			{
				filterCompareString.Append(transformField.GetWhereClause());
				filterCompareString.Append(" and ");
				filterCompareString.Append(filterComparison);
			}
			else
			{
				filterCompareString.Append(pageInfo.GetDbFromMnemonic(entity.KeyColumns[0].FullKeyName, null, true));
				filterCompareString.Append(" IN (select ");
				filterCompareString.Append(pageInfo.GetDbFromMnemonic(entity.KeyColumns[0].FullKeyName, null, true));
				filterCompareString.Append(" from ");
				DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, entity.DataSourceId,
					entity.ObjectType, true);
				filterCompareString.Append(dataObject.GetTableName(entity.Name));
				filterCompareString.Append(" where ");
				filterCompareString.Append(transformField.GetWhereClause());
				filterCompareString.Append(" and ");
				filterCompareString.Append(filterComparison);
				filterCompareString.Append(")");
			}
			return filterCompareString.ToString();
		}

		public override string GetTransformFilterName(string filterName, DbConnect dbConnect,
			ReportDataColumnCollection reportDataColumns)
		{
			// Key and join columns keep their given name; other names become the field's full
			// database name.
			if (reportDataColumns.GetDataColumn(filterName).IsKeyOrJoin)
				return filterName;
			BrasafenTransformField transformField = new BrasafenTransformField(pageInfo, entity, dbConnect, filterName);
			return transformField.FilterFieldFullDbName;
		}

		protected override void TransformValues(DataRow sourceDr, DataRow transformDr)
		{
			BrasafenSourceField brasafenSourceField = new BrasafenSourceField(pageInfo, entity);
			brasafenSourceField.TransformValues(sourceDr, transformDr);
		}

		public override string GetSqlDateTimeFormat(int dataType, string defaultFormat)
		{
			// Type code 1 gets a date-only format; any other type uses the caller's default.
			if (dataType == 1)
				return "yyyy-MM-dd";
			return defaultFormat;
		}
	}
}
