/*
 * Pivots a "transform" entity, whose rows each hold one attribute name and one value, into one row
 * per key, with one column per attribute. It does this either in memory (ApplyTransform) or as a
 * grouped SQL query (GetTransformToSqlObjectSqlStmt). GetEntityColumns reads the distinct
 * attribute names from the database and, through CreateSchemaTable and SchemaDict, turns them into
 * a sorted column schema. Other methods rewrite report columns, filters, sorts and where clauses
 * so they address the name and value columns instead of the pivoted columns. Virtual members let a
 * subclass, chosen by GetObject, add columns, sorting or schema rows.
 */
using System;
using System.Data;
using System.Text;
using QuaneVo.Api.Common;
using System.Collections.Generic;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Roles;
using QuaneVo.Api.Custom;
using DataColumn = QuaneVo.Api.Common.DataColumn;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Every member works against the entity resolved in the constructor, so one instance serves
    /// exactly one transform entity.
    /// </summary>
    public class DataTransform
    {
        protected PageInfo pageInfo;
        protected Entity entity;
        /// <summary>
        /// Lazily filled cache of column name to database data type, built on first read of
        /// ColumnDataTypes and kept for the life of the instance.
        /// </summary>
        protected Dictionary<string, string> columnDataTypes;        
      

        #region Methods

        public DataTransform(PageInfo pageInfo, string entityName)
        {
            this.pageInfo = pageInfo;
            entity = this.pageInfo.SetupData.Entities.GetEntity(entityName, false, true);
        }

        /// <summary>
        /// Issues a SELECT DISTINCT of the attribute-name column (plus the data type column when
        /// configured) against dbName, restricted to non-null names, tenant values and the active
        /// role's row filter, and returns the result reshaped by CreateSchemaTable.
        /// </summary>
        public DataTable GetEntityColumns(string dbName, DbConnect dbConnect)
        {
            DataColumn dataColumn = new DataColumn(pageInfo, entity.Transform.FullColumnName);
            string tableColumnDbName = dataColumn.GetDbName(dbConnect.ColumnDelimiters, false, false);
            StringBuilder sqlSb = new StringBuilder("SELECT distinct ");
            sqlSb.Append(tableColumnDbName);
            // When a data type column is configured, each distinct row carries a type, so
            // CreateSchemaTable can read it through Transform.GetDataType.
            if (entity.Transform.DataTypeName != null)
            {
                sqlSb.Append(",");
                sqlSb.Append(dbConnect.ColumnDelimiters[0]);
                sqlSb.Append(entity.Transform.DataTypeName);
                sqlSb.Append(dbConnect.ColumnDelimiters[1]);
            }
            // Appended straight after the column list with no separator, so an override must start
            // with its own comma.
            sqlSb.Append(CustomSchemaColumnString);
            sqlSb.Append(" FROM ");
            sqlSb.Append(dbName);
            sqlSb.Append(" WHERE ");
            sqlSb.Append(dbConnect.GetNullWhereClause(tableColumnDbName, 0, false));

            // Each tenant adds an equality test on its entity's column; a tenant with no parameter
            // value is matched against the empty string rather than being skipped.
            foreach (EntityTenant tenant in entity.Tenants)
            {
                // Single quotes in the value are doubled so the literal stays inside its quotes,
                // e.g. O'Neil becomes 'O''Neil'.
                if (tenant.ParamValue != null)
                {
                    string filterSql = string.Format("{0}{1}{2}.{3}{4}{5} = '{6}'",
                                                        dbConnect.EntityDelimiters[0], this.pageInfo.GetDbFromMnemonic(tenant.EntityName, null, true, false),
                                                        dbConnect.EntityDelimiters[1], dbConnect.ColumnDelimiters[0], tenant.ColumnName, dbConnect.ColumnDelimiters[1],
                                                        tenant.ParamValue.ToString().Replace("'", "''"));
                    sqlSb.Append(" AND ");
                    sqlSb.Append(filterSql);
                }
                else
                {
                    string filterSql = string.Format("{0}{1}{2}.{3}{4}{5} = ''",
                                                        dbConnect.EntityDelimiters[0], this.pageInfo.GetDbFromMnemonic(tenant.EntityName, null, true, false),
                                                        dbConnect.EntityDelimiters[1], dbConnect.ColumnDelimiters[0], tenant.ColumnName, dbConnect.ColumnDelimiters[1]);

                    sqlSb.Append(" AND ");
                    sqlSb.Append(filterSql);
                }
            }

            // The active role's row filter for this entity is appended as SQL in parentheses.
            DataObjectRow dataObjectRow = pageInfo.SetupData.Roles.ActiveRole.Security.DataObjectRows.GetDataObjectRow(entity.DbName);
            if (dataObjectRow != null)
            {
                sqlSb.Append(" AND (");
                sqlSb.Append(dataObjectRow.FilterString);
                sqlSb.Append(")");
            }

            // Appended after the whole WHERE clause, so an override must include its own leading
            // space and ORDER BY keyword.
            sqlSb.Append(CustomSchemaSortString);
            DataSet ds = dbConnect.Execute(sqlSb.ToString(), null, DataObjectCallType.Schema, null);

            // Only the first result table is used.
            return CreateSchemaTable(ds.Tables[0]);
        }
        
        /// <summary>
        /// Collects the columns the source query must fetch for ApplyTransform: the report's key
        /// and join columns, then the non-transform columns, the name and value columns, the
        /// optional data type column, and any subclass additions, each name at most once.
        /// </summary>
        public List<DataColumn> GetExecuteColumns(ReportDataColumnCollection dataColumns)
        {
            List<DataColumn> sqlColumns = new List<DataColumn>();

            foreach (DataColumn dataColumn in dataColumns)
            {
                // Non-key report columns are pivoted attributes that do not exist in the source
                // table, so they are left out here.
                if (dataColumn.IsKeyOrJoin)
                    sqlColumns.Add(dataColumn);
            }

            foreach (NonTransformColumn column in entity.Transform.NonTransformColumns.Items)
            {
                AddSqlColumn(sqlColumns, column.FullColumnName);
            }

            AddSqlColumn(sqlColumns, entity.Transform.FullColumnName);
            AddSqlColumn(sqlColumns, entity.Transform.FullValueName);
            if (entity.Transform.DataTypeName != null)
                AddSqlColumn(sqlColumns, entity.Transform.DataTypeName);

            AddSqlCustomColumns(sqlColumns);

            return sqlColumns;
        }

        /// <summary>
        /// Adds colName unless an equal column is already in the list; a name containing a dot,
        /// e.g. "Orders.Status", is compared with each column's Name, while a plain "Status" is
        /// compared with its ColumnName.
        /// </summary>
        protected void AddSqlColumn(List<DataColumn> colList, string colName)
        {
            bool includeEntityName = colName.IndexOf('.') != -1;
			
            foreach (DataColumn dataColumn in colList)
            {
                if ((includeEntityName ? dataColumn.Name : dataColumn.ColumnName) == colName)
                    return; // duplicate
            }

            colList.Add(new DataColumn(pageInfo, colName));
        }

        /// <summary>
        /// Builds "&lt;name column&gt; in ('A','B')" listing the report columns that are pivoted
        /// attributes, meaning not key or join, not filtered and not non-transform; it returns an
        /// empty string when none qualify.
        /// </summary>
        public virtual string GetTransformFieldsWhereClause(ReportDataColumnCollection dataColumns, ReportFilterCollection reportFilters, DbConnect dbConnect)
        {
            StringBuilder whereClause = new StringBuilder("");

            foreach (DataColumn dataColumn in dataColumns)
            {
                string colName = Utilities.GetColumnName(dataColumn.DbName);
                // Filtered columns are excluded here because GetFilterCompareString already ties
                // each filter to its own attribute name.
                if (!dataColumn.IsKeyOrJoin && !reportFilters.Contains(dataColumn.ColumnName) && !entity.Transform.NonTransformColumns.Contains(colName))
                {
                    if (whereClause.Length == 0)
                    {
                        // The left-hand side and "in (" are written only before the first value,
                        // so later values only need a leading comma.
                        whereClause.Append(pageInfo.GetDbFromMnemonic(entity.Transform.FullColumnName, dbConnect.ColumnDelimiters, true, false));
                        whereClause.Append(" in (");
                    }
                    else
                        whereClause.Append(",");

                    whereClause.Append("'");
                    whereClause.Append(colName.Replace("'", "''"));
                    whereClause.Append("'");
                }
            }

            // The parenthesis is closed only when at least one value was written, so an empty
            // result stays empty.
            if (whereClause.Length > 0)
                whereClause.Append(")");

            return whereClause.ToString();
        }

        /// <summary>
        /// Get sort for transform entities based on key columns.
        /// Use dbNames except for joins with diff names then use entity.actualname
        /// </summary> 
        /// <param name="useEntityNames">Use entityname.columnname</param>
        /// <param name="useDbNames">Use dbname.columnname or entityname.columnname</param>
        /// <param name="addDelimiters">Add delimiters</param>
        /// <returns></returns>
        public string GetSortString(bool useEntityNames, bool useDbNames, bool addDelimiters, 
                                                     DbConnect dbConnect)
        {
            // Delimiters here are always double quotes, whatever dbConnect uses elsewhere.
            string startDelim = addDelimiters ? "\"" : "";
            string endDelim = addDelimiters ? "\"" : "";

            string sortString = "";
            foreach (KeyColumn keyColumn in entity.KeyColumns)
            {
                string keyName;
                // Chooses the plain key name, the entity-qualified key name, or its database name
                // with dbConnect's delimiters, in that order of the flags.
                if (!useEntityNames)
                    keyName = keyColumn.KeyName;
                else if (!useDbNames)
                    keyName = keyColumn.FullKeyName;
                else  
                    keyName = pageInfo.GetDbFromMnemonic(keyColumn.FullKeyName, dbConnect.ColumnDelimiters, true, false);

                // Keys in order, each ascending: keys id and line give "id ASC,line ASC".
                sortString += (sortString != "" ? "," : "") + startDelim + keyName + endDelim + " ASC";
            }

            // An entity without key columns yields null, not an empty string.
            return !string.IsNullOrEmpty(sortString) ? sortString : null;
        }

        /// <summary>
        /// Turns a filter on a pivoted attribute into a test on the value column that also requires
        /// the name column to equal that attribute's actual name, giving "&lt;name column&gt; =
        /// 'Color' and &lt;filterComparison&gt;"; key and join filters return an empty string so
        /// the caller keeps its original SQL.
        /// </summary>
        public virtual string GetFilterCompareString(string filterName, string filterComparison, DbConnect dbConnect,
                                                     ReportDataColumnCollection reportDataColumns, bool isFilterDropdown)
        {
            string filterColName = Utilities.GetColumnName(filterName);

            // if the filter is for a key or join column, don't modify the filter sql
            if (reportDataColumns.Contains(filterName) && reportDataColumns.GetDataColumn(filterColName).IsKeyOrJoin)
                return "";

            EntityColumn entityColumn = pageInfo.SetupData.Entities.GetColumn(filterName, false);

            return pageInfo.GetDbFromMnemonic(entity.Transform.FullColumnName, dbConnect.ColumnDelimiters, true, false)
                                        + " = '" + entityColumn.ActualName.Replace("'", "''") + "' and " + filterComparison;
        }

        /// <summary>
        /// A filter on a key or join column keeps its own name; any other filter is redirected to
        /// the database name of the value column, since pivoted attributes have no column of their
        /// own.
        /// </summary>
        public virtual string GetTransformFilterName(string filterName, DbConnect dbConnect, ReportDataColumnCollection reportDataColumns)
        {
            if (reportDataColumns.Contains(filterName) && reportDataColumns.GetDataColumn(filterName).IsKeyOrJoin)
                return filterName;
            else
                return pageInfo.GetDbFromMnemonic(entity.Transform.FullValueName, dbConnect.ColumnDelimiters, true, false);
        }

        /// <summary>
        /// Builds the pivoted table in memory from a source query that holds key, non-transform,
        /// name and value columns, then sorts it and renames its columns for the rest of the
        /// application.
        /// </summary>
        public DataSet ApplyTransform(ReportDataColumnCollection dataColumns, ReportSortCollection sorts, DataSet sourceDs)
        {
            DataTable sourceDt = sourceDs.Tables[0];
            foreach (System.Data.DataColumn dataColumn in sourceDt.Columns)
            {
                // Source column names are reduced through Utilities.GetColumnName so lookups below
                // can use the unqualified names that the key and transform definitions carry.
                dataColumn.ColumnName = Utilities.GetColumnName(dataColumn.ColumnName);
            }

            DataTable resultsDt = new DataTable(sourceDt.TableName);

            // create the columns
            foreach (QuaneVo.Api.Common.DataColumn dataColumn in dataColumns)
            {
                // Result columns are first named from each report column's DbName, so
                // TransformValues can match them against attribute names read from the data.
                System.Data.DataColumn resultsCol = resultsDt.Columns.Add(Utilities.GetColumnName(dataColumn.DbName));
                if (dataColumn.IsKeyOrJoin)
                {
                    // Key and join columns take their type from the source table; pivoted columns
                    // take it from the entity definition, since the source value column holds
                    // every attribute in one type.
                    resultsCol.DataType = sourceDt.Columns[dataColumn.ColumnName].DataType;
                }
                else
                {
                    // use the data type from the transform dictionary
                    EntityColumn entityCol = entity.GetColumn(dataColumn.ColumnName);
                    resultsCol.DataType = entityCol.ColumnDataType; 
                }
            }

            // Non-transform columns missing from the report are still added, so
            // AddTransformDataRow can copy them; a name with no entity column definition is
            // skipped.
            foreach (NonTransformColumn col in entity.Transform.NonTransformColumns.Items)
            {
                if (!resultsDt.Columns.Contains(col.ColumnName))
                {
                    // use the data type from the transform dictionary
                    EntityColumn entityCol = entity.GetColumn(col.ColumnName);
                    if (entityCol != null)
                    {
                        resultsDt.Columns.Add(col.ColumnName);
                        resultsDt.Columns[col.ColumnName].DataType = entityCol.ColumnDataType;
                    }
                }
            }

            // An empty source produces an empty table with the columns already defined, and no
            // sorting is done.
            if (sourceDt.Rows.Count > 0)
            {
                // The first result row is created before the loop; the loop then compares row 0
                // with itself, finds no new key and only applies its value.
                DataRow newTransformDr = AddTransformDataRow(resultsDt, sourceDt.Rows[0]);

                // process each source data row
                foreach (DataRow sourceDr in sourceDt.Rows)
                {
                    // if new key then create new transform data row
                    if (IsNewTransformKey(entity.KeyColumns, sourceDr, newTransformDr))
                        newTransformDr = AddTransformDataRow(resultsDt, sourceDr);

                    // get the original value and set the transform value accordingly
                    TransformValues(sourceDr, newTransformDr);
                }

                // sort the data set
                if (sorts.Count > 0)
                {
                    // Formula sorts are skipped and the others use the first entity column's
                    // actual name; e.g. Region ascending then Total descending gives "Region
                    // ASC,Total DESC".
                    string sortStr = "";
                    foreach (QuaneVo.Api.Reports.Sort sort in sorts)
                    {
                        // if the sort field is a key or join then include it, else ignore it.
                        // It won't have the correct mnenomic to find the column.
                        if (!sort.IsFormula)
                        {
                            sortStr += (sortStr != "" ? "," : "") +
                                        (sort.EntityColumns[0].ActualName + (sort.AscendingFlag ? " ASC" : " DESC"));
                        }
                    }

                    // DataView sorting leaves the table unchanged, so ToTable is needed to produce
                    // a new table in the sorted order.
                    DataView dv = resultsDt.DefaultView;
                    dv.Sort = sortStr;
                    resultsDt = dv.ToTable();
                }
            }

            // use the data column name instead of the db name to make it friendly for the rest of the app
            foreach (QuaneVo.Api.Common.DataColumn dataColumn in dataColumns)
            {
                // Renamed only after sorting, because the sort string uses the actual names that
                // the columns still carry at that point.
                resultsDt.Columns[Utilities.GetColumnName(dataColumn.DbName)].ColumnName = dataColumn.Name;
            }

            foreach (NonTransformColumn col in entity.Transform.NonTransformColumns.Items)
            {
                if (resultsDt.Columns.Contains(col.ColumnName))
                {
                    // Non-transform columns get their entity-qualified full name, matching the
                    // naming of report columns.
                    resultsDt.Columns[col.ColumnName].ColumnName = col.FullColumnName;
                }
            }

            return new DataSet(sourceDs.DataSetName)
            {
                Tables = { resultsDt }
            };

        }

        /// <summary>
        /// Adds a row to the result table at once and seeds it with the source row's key values and
        /// any non-transform values, so IsNewTransformKey can compare later source rows against it.
        /// </summary>
        private DataRow AddTransformDataRow(DataTable transformDt, DataRow sourceDr)
        {
            DataRow transformDr = transformDt.NewRow();
            transformDt.Rows.Add(transformDr);
						
            // copy keyvalues from source
            foreach (KeyColumn keyColumn in entity.KeyColumns)
            {
                transformDr[keyColumn.KeyName] = sourceDr[keyColumn.KeyName];
            }
            
            // copy non-transform values from source
            foreach (NonTransformColumn col in entity.Transform.NonTransformColumns.Items)
            {
                if (transformDr.Table.Columns.Contains(col.ColumnName))
                {
                    transformDr[col.ColumnName] = sourceDr[col.ColumnName];
                }       
            }

            return transformDr;
        }

        /// <summary>
        /// Returns true as soon as any key value differs; with no key columns it always returns
        /// false, so all source rows fold into one result row.
        /// </summary>
        private bool IsNewTransformKey(KeyColumnCollection keyColumns, DataRow sourceDr, DataRow transformDr)
        {
            foreach (KeyColumn keyColumn in keyColumns)
            {
                // Only the last result row is compared, so rows with equal keys must arrive next
                // to each other; if a key reappears after another key, a second result row is
                // created.
                if (!sourceDr[keyColumn.KeyName].Equals(transformDr[keyColumn.KeyName]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the attribute name from the source row and stores the value under the result
        /// column of that name, e.g. name "Color" and value "Red" set Color to "Red"; an attribute
        /// with no matching column is ignored.
        /// </summary>
        protected virtual void TransformValues(DataRow sourceDr, DataRow transformDr)
        {
            string transformCol = sourceDr[entity.Transform.ColumnName].ToString();

            if (transformDr.Table.Columns.Contains(transformCol))
            {
                transformDr[transformCol] = sourceDr[entity.Transform.ValueName];
            }
        }

        /// <summary>
        /// Builds a sorted schema table from the distinct attribute rows, then adds non-transform
        /// and key columns for names not already present.
        /// </summary>
        private DataTable CreateSchemaTable(DataTable sourceDt)
        {
            SchemaDict schemaDict = new SchemaDict();

            // Only the table structure is reused here; rows are created against it but are added
            // only at the end, from the dictionary.
            DataTable schemaDt = DataObjectBase.GetEntityColumnsSchema();

            foreach (DataRow sourceDr in sourceDt.Rows)
            {
                // Rows are created without being registered, and AddSchemaRow decides whether each
                // one enters the dictionary; data_length is read only when the query returned that
                // column, otherwise 0.
                DataRow schemaDr = CreateSchemaRow(schemaDict, schemaDt, sourceDr[entity.Transform.ColumnName].ToString(),
                                                                        entity.Transform.GetDataType(sourceDr), 
                                                                        sourceDt.Columns.Contains("data_length") ? Convert.ToInt32(sourceDr["data_length"]) : 0, false);
                AddSchemaRow(schemaDict, sourceDr, schemaDr);
            }

            // add the non-transform schemas
            foreach (NonTransformColumn nonTransformCol in entity.Transform.NonTransformColumns.Items)
            {
                // Registered directly; CreateSchemaRow returns null for a name already present, so
                // an attribute row of the same name is kept instead.
                CreateSchemaRow(schemaDict, schemaDt, nonTransformCol.ColumnName, 
                                    EntityColumn.GetDataType(nonTransformCol.DataType), 0, true);
            }

            // add the key schema
            foreach (KeyColumn keyColumn in entity.KeyColumns)
            {
                // Keys have no recorded type and are given the type returned for code 0.
                CreateSchemaRow(schemaDict, schemaDt, keyColumn.KeyName, EntityColumn.GetDataType(0), 0, true);
            }

            // add the schemas to the schema dt
            foreach (DataRow dr in schemaDict.Items)
            {
                // Only rows that reached the dictionary become part of the table.
                schemaDt.Rows.Add(dr);
            }

            // sort the schema dt
            DataView dv = schemaDt.DefaultView;
            dv.Sort = "column_name";
            return dv.ToTable();
        }

        /// <summary>
        /// Creates a schema row with name, type and length, both name fields set to colName and
        /// precision and scale 0; it returns null when the name already exists.
        /// </summary>
        private DataRow CreateSchemaRow(SchemaDict schemaDict, DataTable schemaDt, string colName, string dataType, int dataLength, bool addToDictionary)
        {
            if (schemaDict.ContainsKey(colName))
                return null;

            DataRow schemaDr = schemaDt.NewRow();
            schemaDr["column_name"] = colName;
            schemaDr["actual_name"] = colName;
            schemaDr["data_type"] = dataType;
            schemaDr["data_length"] = dataLength;
            schemaDr["numeric_precision"] = 0;
            schemaDr["numeric_scale"] = 0;

            // Callers that pass false must register the row themselves, or it is dropped.
            if (addToDictionary)
                schemaDict.Add(schemaDr);

            return schemaDr;
        }

        /// <summary>
        /// Produces a pivot query: one row per key via GROUP BY, with each requested attribute
        /// taken as max(case when name = 'attr' then value end), so other attributes contribute
        /// NULL and max picks the one matching value.
        /// </summary>
        public string GetTransformToSqlObjectSqlStmt(ReportDataColumnCollection dataColumns, ReportFilterCollection filters, DbConnect dbConnect)
        {
            // Only report columns that the entity reports as transform columns become pivoted
            // expressions and IN-list entries.
            ReportDataColumnCollection transformColumns = new ReportDataColumnCollection();
            foreach (DataColumn dataColumn in dataColumns)
            {
                if (entity.IsTransformColumn(dataColumn.Name))
                    transformColumns.Add(dataColumn);
            }

            StringBuilder sbSql = new StringBuilder("select ");

            bool hasPrev = false;
            // include non-transform values
            foreach (NonTransformColumn nonTransformColumn in entity.Transform.NonTransformColumns.Items)
            {
                // Non-transform columns that are also keys are selected plainly with the keys; the
                // rest are wrapped in max() so they are valid next to the GROUP BY.
                if (!entity.KeyColumns.Contains(nonTransformColumn.FullColumnName))
                {
                    if (hasPrev)
                        sbSql.Append(",");

                    DataColumn col = new DataColumn(pageInfo, nonTransformColumn.FullColumnName);
                    sbSql.AppendFormat("max({0}) {0}", col.GetDelimitedName(dbConnect.ColumnDelimiters));
                    hasPrev = true;
                }
            }
			
            // add keys
            foreach (KeyColumn keyColumn in entity.KeyColumns)
            {
                if (hasPrev)
                    sbSql.Append(",");

                DataColumn col = new DataColumn(pageInfo, keyColumn.FullKeyName);
                sbSql.Append(col.GetDelimitedName(dbConnect.ColumnDelimiters));
                hasPrev = true;
            }

            // add transform columns 
            foreach (DataColumn dataColumn in transformColumns)
            {
                if (hasPrev)
                    sbSql.Append(",");

                // The delimited names are built with a trailing space, which also separates them
                // from the following SQL text.
                string transformCol = string.Format("{0}{1}{2} ", dbConnect.ColumnDelimiters[0], entity.Transform.ColumnName, dbConnect.ColumnDelimiters[1]);
                string transformColValue = string.Format("{0}{1}{2} ", dbConnect.ColumnDelimiters[0], entity.Transform.ValueName, dbConnect.ColumnDelimiters[1]);
                string transformColValueWithoutDelimi = entity.Transform.ValueName; 
                string colAlias = string.Format("{0}{1}{2} ", dbConnect.ColumnDelimiters[0], dataColumn.DbColumnName, dbConnect.ColumnDelimiters[1]);

                // The type comes from the entity's column metadata, falling back to
                // ColumnDataTypes, then is normalized through GetDataType and GetSqlDataType; an
                // empty result means no cast.
                string colType = entity.ColumnMetadatas.GetMetadata(dataColumn.DbColumnName, false)?.ColumnType ?? "";

                if (string.IsNullOrEmpty(colType))
                {
                    if (ColumnDataTypes.ContainsKey(dataColumn.DbColumnName))
                    {
                        colType = ColumnDataTypes[dataColumn.DbColumnName];
                    }
                }

                colType = EntityColumn.GetSqlDataType(EntityColumn.GetDataType(colType));
                if (string.IsNullOrEmpty(colType))
                {
                    // Without a known SQL type the value is returned as stored, e.g. max(case when
                    // "attr" = 'Color' then "val" end) "Color".
                    sbSql.AppendFormat("max(case when {0} = '{1}' then {2} end) {3}", transformCol, dataColumn.DbColumnName.Replace("'", "''"), transformColValue, colAlias);
                }
                else if (colType.ToLower() != "date" && colType.ToLower() != "datetime")
                {
                    // Types other than date and datetime are cast inside the case, e.g. cast("val"
                    // as int), so max() compares typed values.
                    sbSql.AppendFormat("max(case when {0} = '{1}' then cast({2} as {3}) end) {4}", 
                                             transformCol, dataColumn.DbColumnName.Replace("'", "''"), transformColValue, colType, colAlias);
                }
                else
                {
                    // Date attributes pass the undelimited value column and the metadata date
                    // format, which may be empty, to dbConnect's format pattern in place of a
                    // cast.
                    string dateFormatString = dbConnect.DateFormatMethodString;
                    string dateFormat = entity.ColumnMetadatas.GetMetadata(dataColumn.DbColumnName, false)?.DateFormat ?? "";
                    string formattedValue = string.Format(dateFormatString, transformColValueWithoutDelimi, dateFormat);

                    sbSql.AppendFormat("max(case when {0} = '{1}' then {2} end) {3}", transformCol, 
                                            dataColumn.DbColumnName.Replace("'", "''"), formattedValue, colAlias);
                }

                hasPrev = true;
            }

            // A SQL-defined entity is wrapped as a subquery aliased by its DbName; otherwise the
            // table is named with its schema and delimiters.
            if (entity.ObjectType == "sql")
            {
                sbSql.AppendFormat(" from ({0}) {1}", entity.SqlStmt, entity.DbName);
            }
            else
            {
                sbSql.AppendFormat(" from {0}{1}{2}{3}", entity.GetEffectiveSchema(false, true), 
                                                     dbConnect.EntityDelimiters[0], entity.DbName, dbConnect.EntityDelimiters[1]);
            }
            
            bool hasWhere = false;
            // Restricting to the requested attribute names keeps rows for other attributes out of
            // the aggregation.
            if (transformColumns.Count > 0)
            {
                // use the colnames from the report data dictionary
                sbSql.AppendFormat(" where {0}{1}{2} in (", dbConnect.ColumnDelimiters[0], entity.Transform.ColumnName, dbConnect.ColumnDelimiters[1]);
                foreach (DataColumn dataColumn in transformColumns)
                {
                    if (hasWhere)
                        sbSql.Append(",");

                    sbSql.AppendFormat("'{0}'", dataColumn.DbColumnName.Replace("'", "''"));
                    hasWhere = true;
                }

                sbSql.Append(")");
            }

            // Tenant tests are collected separately and then added inside one set of parentheses,
            // joined to the rest with " and " or " where " depending on hasWhere.
            bool hasWhereFilterTenants = false;
            StringBuilder whereFilterTenants = new StringBuilder("");
            foreach (EntityTenant tenant in entity.Tenants)
            {
                // A null parameter value matches the empty string, the same rule as in
                // GetEntityColumns.
                if (tenant.ParamValue != null)
                {
                    if (hasWhereFilterTenants)
                        whereFilterTenants.Append(" and ");

                    whereFilterTenants.AppendFormat("{0}{1}{2} = '{3}'", dbConnect.ColumnDelimiters[0], tenant.ColumnName, dbConnect.ColumnDelimiters[1], tenant.ParamValue.ToString().Replace("'", "''"));
                    hasWhereFilterTenants = true;
                }
                else
                {
                    if (hasWhereFilterTenants)
                        whereFilterTenants.Append(" and ");

                    whereFilterTenants.AppendFormat("{0}{1}{2} = ''", dbConnect.ColumnDelimiters[0], tenant.ColumnName, dbConnect.ColumnDelimiters[1]);
                    hasWhereFilterTenants = true;
                }
            }

            if (hasWhereFilterTenants)
            {
                sbSql.Append(hasWhere ? " and " : " where ");
                sbSql.AppendFormat("({0})", whereFilterTenants.ToString());
                hasWhere = true;
            }

            // append where clause for data filter
            DataObjectRow dataObjectRow = pageInfo.SetupData.Roles.ActiveRole.Security.DataObjectRows.GetDataObjectRow(entity.DbName);
            // The role filter is wrapped in parentheses so any OR inside it cannot mix with the
            // other conditions.
            if (dataObjectRow != null)
            {
                sbSql.Append(hasWhere ? " and " : " where ");
                sbSql.AppendFormat("({0})", dataObjectRow.FilterString);
                hasWhere = true;
            }

			// add group by, include keys
            hasPrev = false;			
			// Grouping uses the same key list as the SELECT, which yields one output row per key
			// combination.
			sbSql.Append(" group by ");
            foreach (KeyColumn keyColumn in entity.KeyColumns)
            {
                if (hasPrev)
                    sbSql.Append(",");

                DataColumn col = new DataColumn(pageInfo, keyColumn.FullKeyName);
                sbSql.Append(col.GetDelimitedName(dbConnect.ColumnDelimiters));
                hasPrev = true;
            }

            return sbSql.ToString();
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Loaded once from the entity's data object, mapping each column_name to its data_type and
        /// skipping empty types; a repeated column_name makes Dictionary.Add throw.
        /// </summary>
        public virtual Dictionary<string, string> ColumnDataTypes
        {
            get
            {
                if (columnDataTypes == null)
                {
                    var metaDataObject = DataObjectBase.GetDataObject(pageInfo,
                                                entity.DataSourceId, entity.ObjectType, true);
                    metaDataObject.BaseDataObjectName = entity.Name;
                    var columns = metaDataObject.GetEntityColumnsBase(entity.Name, false, false, false);
                    var columnDataTypesTemp = new Dictionary<string, string>();
                    foreach (DataRow dr in columns.Rows)
                    {
                        if (!string.IsNullOrEmpty(dr["data_type"].ToString()))
                        {
                            columnDataTypesTemp.Add(dr["column_name"].ToString(), dr["data_type"].ToString());
                        }
                    }
                    columnDataTypes = columnDataTypesTemp;
                }
                return columnDataTypes;
            }
        }

        /// <summary>
        /// Hook for extra columns in the GetEntityColumns query; empty by default.
        /// </summary>
        protected virtual string CustomSchemaColumnString
        {
            get
            {
                return "";
            }
        }

        protected virtual string CustomSchemaSortString
        {
            get
            {
                return "";
            }
        }

        #endregion Properties

        #region Protected Methods

        /// <summary>
        /// Hook deciding whether an attribute schema row is kept; the default keeps every row.
        /// </summary>
        protected virtual void AddSchemaRow(SchemaDict schemaDict, DataRow sourceDr, DataRow schemaDr)
        {
            schemaDict.Add(schemaDr);
        }

        /// <summary>
        /// Hook for extra source-query columns; subclasses should add through AddSqlColumn to keep
        /// names unique.
        /// </summary>
        protected virtual void AddSqlCustomColumns(List<DataColumn> colList)
        {

        }

        #endregion Protected Methods

        #region Standard Methods

        /// <summary>
        /// Every attribute maps to the value column mnemonic; colName is not used.
        /// </summary>
        public virtual string GetTransformTableColumnMnemonicName(string colName)
        {
            return entity.Transform.FullValueName;
        }

		public virtual string GetSqlDateTimeFormat(int dataType, string defaultFormat)
		{
			return defaultFormat;
		}
		
        #endregion Standard Methods

        #region Static Methods

        /// <summary>
        /// A null entity name yields false before any lookup.
        /// </summary>
        public static bool IsTransform(PageInfo pageInfo, string entityName)
        {
            if (entityName == null)
                return false;

            return pageInfo.SetupData.Entities.GetEntity(entityName, false, true).IsTransform;
        }

        /// <summary>
        /// Returns a subclass when the configured custom code, compared case-insensitively, matches
        /// a fixed value; otherwise it returns the base implementation.
        /// </summary>
        public static DataTransform GetObject(PageInfo pageInfo, string entityName)
        {
            if (pageInfo.SetupData.General.CustomCode.ToLower() == "brasafen")
            {
                return new BrasafenDataTransform(pageInfo, entityName);
            }

            return new DataTransform(pageInfo, entityName);
        }

        #endregion Static Methods
    }
}
