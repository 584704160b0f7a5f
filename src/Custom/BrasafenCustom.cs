/*
 * Maps field rows into flat report columns and back again. BrasafenSourceField joins page, an
 * optional parent and the field with '>', sometimes adding a suffix tag. It registers schema rows
 * under those names and later copies source-row values into the matching transform-row columns.
 * BrasafenTransformField splits such a name back into its parts and picks the source column a
 * filter targets from the part count and the last tag. It then builds the SQL where clause that
 * selects the matching source rows. Both classes depend on SelsarelTransformConstants, so a change
 * to a tag or column name there affects both directions.
 */
using System;
using System.Data;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Custom
{
    /// <summary>
    /// Adds no behaviour of its own and only passes its message to ApplicationException.
    /// </summary>
    public class WrAggregationException : ApplicationException
    {
        public WrAggregationException(string msg) : base(msg) { }
    }

    /// <summary>
    /// The *ColTag values name source-row columns, the *Tag strings are suffix parts of generated
    /// column names, and FieldDelimChar joins those parts.
    /// </summary>
    class SelsarelTransformConstants
    {
        public const string PageNameColTag = "PAGE_NAME";
        public const string ParentNameColTag = "PARENT_FIELD_NAME";
        public const string CurrencyCodeColTag = "CURRENCY_CODE";
        public const string EffectiveDateColTag = "EFFECTIVE_DATE";
        public const string AmountInBaseColTag = "AMOUNT_IN_BASE";
        public const string HasCurrencyCodeColTag = "HAS_CURRENCY_CODE";
        public const char FieldDelimChar = '>';
        public const string EffectiveDateTag = "Effective Date";
        public const string CurrencyCodeTag = "Crncy";
        public const string AmountInBaseTag = "Amount in Base";
    }

    class BrasafenSourceField
    {
        /// <summary>
        /// These type codes go to EntityColumn.GetDataType for the generated currency-code and
        /// effective-date schema rows.
        /// </summary>
        private const int StringDataType = 0;
        private const int DateTimeDataType = 1;

        private PageInfo pageInfo;
        private Entity entity;
        /// <summary>
        /// Each AddSchemaRow or TransformValues call replaces these rows, so the name properties
        /// below always read the source row that was set last.
        /// </summary>
        private DataRow sourceDr;
        private DataRow schemaDr;
        private DataRow transformDr;

        public BrasafenSourceField(PageInfo pageInfo, Entity entity)
        {
            this.pageInfo = pageInfo;
            this.entity = entity;
        }

        /// <summary>
        /// With a parent, this adds PAGE&gt;PARENT&gt;FIELD and PAGE&gt;PARENT&gt;Effective Date,
        /// plus the Crncy and Amount in Base variants when HasCurrencyCode is set. Without a
        /// parent, it adds PAGE&gt;FIELD and, when HasCurrencyCode is set, PAGE&gt;FIELD&gt;Crncy.
        /// For example, page Summary, parent Loans and field Balance with a currency give
        /// Summary&gt;Loans&gt;Balance, Summary&gt;Loans&gt;Effective Date,
        /// Summary&gt;Loans&gt;Balance&gt;Crncy and Summary&gt;Loans&gt;Balance&gt;Amount in Base.
        /// </summary>
        public void AddSchemaRow(SchemaDict schemaDict, DataRow sourceDr, DataRow schemaDr)
        {
            this.sourceDr = sourceDr;
            this.schemaDr = schemaDr;
            // This is the field's own type code, reused so the Amount in Base column keeps the
            // field's type.
            var dataType = EntityColumn.GetDataType(schemaDr["data_type"].ToString());

            if (ParentName != DBNull.Value)
            {
                // Passing false renames the caller's schemaDr in place, so the first name always
                // takes over the original row.
                AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, ParentName, FieldName), false);
                AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, ParentName, SelsarelTransformConstants.EffectiveDateTag), DateTimeDataType, true);
                if (HasCurrencyCode)
                {
                    AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, ParentName, FieldName, SelsarelTransformConstants.CurrencyCodeTag), StringDataType, true);
                    AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, ParentName, FieldName, SelsarelTransformConstants.AmountInBaseTag), dataType, true);
                }
            }
            else
            {
                if (HasCurrencyCode)
                {
                    AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, FieldName), false);
                    AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, FieldName, SelsarelTransformConstants.CurrencyCodeTag), StringDataType, true);
                }
                else
                {
                    AddSchemaRowToDictionary(schemaDict, GetFieldName(PageName, FieldName), false);
                }
            }
        }

        /// <summary>
        /// Copies the main value from entity.Transform.ValueName. Currency code, base amount and
        /// effective date are copied only when the source row holds a value for them, and the
        /// effective date is copied only for fields with a parent.
        /// </summary>
        public void TransformValues(DataRow sourceDr, DataRow transformDr)
        {
            this.sourceDr = sourceDr;
            this.transformDr = transformDr;

            if (ParentName == DBNull.Value)
            {
                SetTransformValue(entity.Transform.ValueName, GetFieldName(PageName, FieldName));
                if (CurrencyCode != DBNull.Value) { SetTransformValue(SelsarelTransformConstants.CurrencyCodeColTag, GetFieldName(PageName, FieldName, SelsarelTransformConstants.CurrencyCodeTag)); }
                if (AmountInBase != DBNull.Value) { SetTransformValue(SelsarelTransformConstants.AmountInBaseColTag, GetFieldName(PageName, FieldName, SelsarelTransformConstants.AmountInBaseTag)); }
            }
            else
            {
                SetTransformValue(entity.Transform.ValueName, GetFieldName(PageName, ParentName, FieldName));
                if (CurrencyCode != DBNull.Value) { SetTransformValue(SelsarelTransformConstants.CurrencyCodeColTag, GetFieldName(PageName, ParentName, FieldName, SelsarelTransformConstants.CurrencyCodeTag)); }
                if (AmountInBase != DBNull.Value) { SetTransformValue(SelsarelTransformConstants.AmountInBaseColTag, GetFieldName(PageName, ParentName, FieldName, SelsarelTransformConstants.AmountInBaseTag)); }
                if (EffectiveDate != DBNull.Value) { SetTransformValue(SelsarelTransformConstants.EffectiveDateColTag, GetFieldName(PageName, ParentName, SelsarelTransformConstants.EffectiveDateTag)); }
            }
        }

        /// <summary>
        /// Writes only when the transform table has the column, so a name AddSchemaRow never
        /// registered is skipped without error, for example Amount in Base for a top-level field.
        /// </summary>
        private void SetTransformValue(string sourceColName, string transformColName)
        {
            if (transformDr.Table.Columns.Contains(transformColName)) { transformDr[transformColName] = sourceDr[sourceColName]; }
        }

        private void AddSchemaRowToDictionary(SchemaDict schemaDict, string fieldName, bool createNewRow)
        {
            AddSchemaRowToDictionary(schemaDict, fieldName, -1, createNewRow);
        }

        /// <summary>
        /// With createNewRow set, the current schemaDr is cloned and the field then points at the
        /// clone. A later clone therefore copies this row, including its new name and type. A
        /// dataType of -1 keeps the copied data_type.
        /// </summary>
        private void AddSchemaRowToDictionary(SchemaDict schemaDict, string fieldName, int dataType, bool createNewRow)
        {
            if (createNewRow)
            {
                var dr = schemaDr.Table.NewRow();
                dr.ItemArray = schemaDr.ItemArray;
                schemaDr = dr;
            }

            schemaDr["column_name"] = fieldName;
            schemaDr["actual_name"] = fieldName;
            if (dataType >= 0) { schemaDr["data_type"] = EntityColumn.GetDataType(dataType); }
            schemaDict.Add(schemaDr);
        }

        private object FieldName => sourceDr[entity.Transform.ColumnName];
        private object PageName { get { return sourceDr[SelsarelTransformConstants.PageNameColTag]; } }
        private object ParentName { get { return sourceDr[SelsarelTransformConstants.ParentNameColTag]; } }
        private object EffectiveDate { get { return sourceDr[SelsarelTransformConstants.EffectiveDateColTag]; } }
        private object CurrencyCode { get { return sourceDr[SelsarelTransformConstants.CurrencyCodeColTag]; } }
        private object AmountInBase { get { return sourceDr[SelsarelTransformConstants.AmountInBaseColTag]; } }
        /// <summary>
        /// Convert.ToBoolean needs HAS_CURRENCY_CODE to hold a value convertible to bool, such as a
        /// bool or a number.
        /// </summary>
        private bool HasCurrencyCode { get { return Convert.ToBoolean(sourceDr[SelsarelTransformConstants.HasCurrencyCodeColTag]); } }

        /// <summary>
        /// Adds the delimiter only once the builder has content. The foreach casts each part to
        /// string, so a non-string part, DBNull included, throws InvalidCastException. For example,
        /// ("Summary", "Balance", "Crncy") gives "Summary&gt;Balance&gt;Crncy".
        /// </summary>
        private string GetFieldName(params object[] fieldParts)
        { 
            var sb = new StringBuilder("");

            foreach (string s in fieldParts)
            {
                if (sb.Length > 0) { sb.Append(SelsarelTransformConstants.FieldDelimChar); }
                sb.Append(s);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Parses a report column name built by BrasafenSourceField back into page, parent and field,
    /// and picks the source column the filter applies to.
    /// </summary>
    class BrasafenTransformField
    {
        private PageInfo pageInfo;
        private DbConnect dbConnect;
        private Entity entity;
        private string pageName;
        private string parentName;
        private string fieldName;
        private bool isCurrencyCode;
        /// <summary>
        /// Set in the constructor to the transform value column, EFFECTIVE_DATE, CURRENCY_CODE or
        /// AMOUNT_IN_BASE.
        /// </summary>
        public string filterFieldName;

        public BrasafenTransformField(PageInfo pageInfo, Entity entity, DbConnect dbConnect, string columnName)
        {
            this.pageInfo = pageInfo;
            this.dbConnect = dbConnect;
            this.entity = entity;
            // The split must mirror GetFieldName. Two parts are PAGE>FIELD. Three parts are a
            // tagged PAGE>PARENT or PAGE>FIELD, or else PAGE>PARENT>FIELD. Four parts need a Crncy
            // or Amount in Base tag. Any other shape throws.
            var colParts = columnName.Split(SelsarelTransformConstants.FieldDelimChar);
            pageName = colParts[0];

            switch (colParts.Length)
            {
                case 2:
                    fieldName = colParts[1];
                    filterFieldName = entity.Transform.ValueName;
                    break;

                case 3:
                    if (colParts[2] == SelsarelTransformConstants.EffectiveDateTag)
                    {
                        // An effective date belongs to a parent, so fieldName stays null and
                        // IsTransformField is false.
                        parentName = colParts[1];
                        filterFieldName = SelsarelTransformConstants.EffectiveDateColTag;
                    }
                    else if (colParts[2] == SelsarelTransformConstants.CurrencyCodeTag)
                    {
                        fieldName = colParts[1];
                        isCurrencyCode = true;
                        filterFieldName = SelsarelTransformConstants.CurrencyCodeColTag;
                    }
                    else if (colParts[2] == SelsarelTransformConstants.AmountInBaseTag)
                    {
                        fieldName = colParts[1];
                        isCurrencyCode = true;
                        filterFieldName = SelsarelTransformConstants.AmountInBaseColTag;
                    }
                    else
                    {
                        parentName = colParts[1];
                        fieldName = colParts[2];
                        filterFieldName = entity.Transform.ValueName;
                    }
                    break;

                case 4:
                    if (colParts[3] == SelsarelTransformConstants.CurrencyCodeTag)
                    {
                        parentName = colParts[1];
                        fieldName = colParts[2];
                        isCurrencyCode = true;
                        filterFieldName = SelsarelTransformConstants.CurrencyCodeColTag;
                    }
                    else if (colParts[3] == SelsarelTransformConstants.AmountInBaseTag)
                    {
                        parentName = colParts[1];
                        fieldName = colParts[2];
                        isCurrencyCode = true;
                        filterFieldName = SelsarelTransformConstants.AmountInBaseColTag;
                    }
                    else
                    {
                        throw new Exception("Invalid transform column name: " + columnName);
                    }
                    break;

                default:
                    throw new Exception("Invalid transform column name: " + columnName);
            }
        }

        public bool IsTransformField { get { return fieldName != null; } }

        /// <summary>
        /// For example, Summary&gt;Loans&gt;Balance&gt;Crncy yields (page = 'Summary' and parent =
        /// 'Loans' and field = 'Balance' and CURRENCY_CODE is not null). The left-hand sides are
        /// mapped through GetDbFromMnemonic.
        /// </summary>
        public string GetWhereClause()
        {
            var sb = new StringBuilder("(");
            AddFilterExpression(sb, SelsarelTransformConstants.PageNameColTag, pageName);
            if (parentName != null) { AddFilterExpression(sb, SelsarelTransformConstants.ParentNameColTag, parentName); }
            if (fieldName != null) { AddFilterExpression(sb, entity.Transform.ColumnName, fieldName); }
            if (isCurrencyCode)
            { 
                // Unlike the other tests, this column is written by its constant name and is not
                // mapped through GetDbFromMnemonic.
                sb.Append(" and ");
                sb.Append(SelsarelTransformConstants.CurrencyCodeColTag);
                sb.Append(" is not null");
            }
            sb.Append(")");
            
            return sb.ToString();
        }

        private void AddFilterExpression(StringBuilder sb, string fieldName, string fieldValue)
        {
            // The opening '(' makes the length 1, so every test except the first gets a leading "
            // and ".
            if (sb.Length > 1) { sb.Append(" and "); }
            sb.Append(pageInfo.GetDbFromMnemonic(entity.Name + "." + fieldName, dbConnect.ColumnDelimiters, true, false));
            sb.Append(" = '");
            // Single quotes are doubled, so Q1's becomes 'Q1''s'. A null value leaves empty
            // quotes.
            sb.Append(fieldValue == null ? null : fieldValue.Replace("'", "''"));
            sb.Append("'");
        }

        /// <summary>
        /// Unlike the tag properties, this name is built without column delimiters.
        /// </summary>
        public string FilterFieldFullDbName { get { return pageInfo.GetDbFromMnemonic(FilterFieldFullMnemonicName, null, true, false); } }
        public string FilterFieldFullMnemonicName { get { return string.Format("{0}.{1}", entity.Name, filterFieldName); } }
        public string PageName { get { return pageName; } }
        public string FieldName { get { return fieldName; } }
        public string PageNameTag { get { return pageInfo.GetDbFromMnemonic(entity.Name + ".PAGE_NAME", dbConnect.ColumnDelimiters, true, false); } }
        public string FieldNameTag { get { return pageInfo.GetDbFromMnemonic(entity.Name + "." + entity.Transform.ColumnName, dbConnect.ColumnDelimiters, true, false); } }
    }
}
