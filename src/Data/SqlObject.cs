using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;
using System.Text;
using System.Text.RegularExpressions;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Programmability;
using System;
using DataColumn = QuaneVo.Api.Common.DataColumn;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Builds report and dropdown queries as SQL text from the configured entities, joins, filters,
    /// sorts and row range, then runs them through the DbConnect chosen by the data source type.
    /// </summary>
    public class SqlObject : DataObjectBase
    {
        protected DbConnect sqlConnect;
        protected List<DataColumn> columnList;
        protected List<string> groupByList;

        public SqlObject(PageInfo pageInfo, int dataSourceId)
            : base(pageInfo, dataSourceId)
        {
            // The connection object is created by the constructor, so DbConnect is set before any
            // query, schema or key method is called.
            CreateConnectionObject(DataSource.DbType, DataSource.DataConnStr);
        }

        public SqlObject(PageInfo pageInfo, string dbType, string dataConnStr)
            : base(pageInfo, dbType, dataConnStr)
        {
            CreateConnectionObject(dbType, dataConnStr);
        }

        /// <summary>
        /// Creates a DbConnect object
        /// </summary>
        /// <param name="dbType">The type of DB connection</param>
        /// <param name="dataConnStr">The DB connection string</param>
        private void CreateConnectionObject(string dbType, string dataConnStr)
        {
            DbConnect = DbConnect.CreateObject(pageInfo, dbType, dataConnStr, DataSource.OdbcDelim);
        }

        /// <summary>
        /// Executes the SQL statement generated for the report.
        /// </summary>
        /// <returns>The report data as a table.</returns>
        public override DataSet Execute(ActiveLocalExecution execution = null, bool sortAndFilter = false, bool hasCartesianData = false)
        {
            // Generate column list for SELECT clause
            CreateSQLColumnList();

            // Construct SQL from this object
            string sql = ConstructSqlStmt(hasCartesianData);

            // Prior to SQL to be executed, pass one last chance to inspect the SQL before it is sent to the data source
            ServerEventType serverEventType = ServerEventType.OnExecuteSqlStatementConstructed;
            // A parameter dropdown is also a filter dropdown, so the parameter case is checked
            // separately and takes precedence over the filter event.
            if (IsFilterDropdown && !IsParameterDropdown)
            {
                serverEventType = ServerEventType.OnFilterSqlStatementConstructed;
            }
            else if (IsParameterDropdown)
            {
                serverEventType = ServerEventType.OnParameterSqlStatementConstructed;
            }

            // The server event may replace the SQL text; whatever string it returns is the
            // statement that gets run.
            sql = pageInfo.Report.ServerEvents.Execute(serverEventType, sql, new object[] { sql, this }) as string;

            /*
             * If we're to return the list of SQL statements that would be run instead of any data,
             * don't call the execute and instead call the exception
             * 
             * If this is called from MDI, the call would have gone through a different path. 
             * This occurs when the .dsp/.rpx/.ldp is loaded up in the browser
             */

            // This instructs the caller to break out of the processing path and send back to user
            if (IsSqlGenerationOnly)
            {

                // Use the Lanvalin exception handling as that will route the exception to an XML format
                throw new WrAllSqlStatementsGeneratedException(new string[] { sql });
            }

            // Execute SQL
            var ds = DataCloudService.IsInvokeSql(pageInfo) ?
                                DataCloudService.InvokeSql(pageInfo, DataSource, sql) :
                            DbConnect.Execute(sql, execution, DataObjectCallType.Schema, null);

            // Only the first result table is used; renaming below assumes its columns come back in
            // the same order as columnList.
            DataTable dt = ds.Tables[0];

            // Sort results in memory if transform and then filtered or entity is marked for in-memory filter and sort
            if (sortAndFilter)
            {
                // The in-memory sort and filter path skips the column renaming.
                ds = SortAndFilter(ds);
            }
            else
            {
                // Change column names to entity/column names
                for (int i = 0; i < columnList.Count; i++)
                {
                    // Columns are positional (c0, c1, ...) in the SELECT, so index i here matches
                    // columnList[i]; the schema name wins over the plain name when present.
                    dt.Columns[i].ColumnName = (columnList[i].ColumnSchemaName != null) ? columnList[i].ColumnSchemaName : columnList[i].Name;
                }
            }

            // Write debug data
            if (!IsFilterDropdown)
            {
                // Debug data is written before any transform, so it shows the raw query result.
                WriteDebugData(ds);
            }

            // Apply transform if needed
            if (IsTransform)
            {
                ds = ApplyTransform(ds);
            }

            return ds;
        }

        /// <summary>
        /// Gets table or view names (with optional schema names).
        /// </summary>
        /// <param name="checkReturnType">When true only include data objects that are populated with columns. When 
        /// false include data objects even if they have no columns.</param>
        /// <returns>List of table or view names, optionally preceeded by schema name.</returns>
        public override string[] GetObjectNames(bool checkReturnType = true, bool useSchemaName = true)
        {
            // Stays null only if the lookup throws; the catch then replaces it with a one-element
            // error array.
            string[] names = null;

            try
            {
                DataTable table = DbConnect.GetObjectNames(ObjectType);
                if (table == null)
                {
                    // A null schema table gives an empty list rather than an error.
                    return new string[] { };
                }

                // If the UseSchemaName bool is true, append a prefix with the schema name to the data
                string schemaColumnName = DbConnect.GetSchemaColumnName(ObjectType);

                names = new string[table.Rows.Count];
                int index = -1;

                foreach (DataRow row in table.Rows)
                {
                    // The prefix is added only when the provider reports a schema column and the
                    // row has a non-empty value, e.g. "dbo" and "Orders" give "dbo.Orders".
                    string schemaPrefix = schemaColumnName != null && !string.IsNullOrEmpty(row[schemaColumnName].ToString()) ? row[schemaColumnName].ToString() + "." : "";

                    names[++index] = useSchemaName ? schemaPrefix + row["name"].ToString() : row["name"].ToString();
                }
            }
            catch (Exception e)
            {
                // If something went wrong (bad odbc string, lack of permissions, etc) set
                // SQL string to return a single field containing the error message
                names = new string[1];
                // The error text is returned as a name, so callers get one entry starting with
                // "_error_:" instead of an exception.
                names[0] = "_error_:" + e.Message;
            }

            // Sorting happens after both paths, so the single error entry is also passed through
            // it.
            System.Array.Sort(names);

            return names;
        }

        /// <summary>
        /// Renders one side of a join condition: a qualified, delimited column, or a parenthesised
        /// formula for expressions, constants and subqueries.
        /// </summary>
        private string GetExpression(KeyColumn keyColumn, JoinExpressionType expressionType)
        {
            StringBuilder expression = new StringBuilder();
            switch (expressionType)
            {
                case JoinExpressionType.Column:
                    expression.Append(pageInfo.SetupData.Entities.GetDataObjectNameForSql(keyColumn.EntityName, DbConnect.EntityDelimiters, false, true, IsFilterDropdown));
                    expression.Append('.');
                    DataColumn column = new DataColumn(pageInfo, keyColumn.FullKeyName, true);
                    expression.Append(column.GetDelimitedName(DbConnect.ColumnDelimiters));
                    break;
                case JoinExpressionType.Expression:
                    // Key names for non-column sides carry the leading '+' formula mark;
                    // GetDbFormulaText strips it, and returns null for unmarked text.
                    expression.Append("(" + GetDbFormulaText(keyColumn.KeyName) + ")");
                    break;
                case JoinExpressionType.Constant:
                case JoinExpressionType.SubQuery:
                    expression.Append("(" + GetDbFormulaText(keyColumn.KeyName) + ")");
                    break;
            }

            return expression.ToString();
        }

        /// <summary>
        /// Constructs the SQL statment for a report.
        /// </summary>
        /// <param name="hasCartesianData">True if has cartesian data.</param>
        /// <param name="prettyPrint">Builds a prettified version of the sql statement if true</param>
        /// <returns>SQL statment.</returns>
        public virtual string ConstructSqlStmt(bool hasCartesianData, bool prettyPrint = false)
        {
            // Some databases put the row limit before SELECT, some right after it and some at the
            // end, so each position asks DbConnect for its own phrase and appends it only when
            // non-empty.
            StringBuilder sqlBuild = new StringBuilder(DbConnect.GetInitialRowLimitSQLPhrase(IsFilterDropdown));
            sqlBuild.Append("SELECT ");

            string top1RowLimitSQLPhrase = DbConnect.GetTop1RowLimitSQLPhrase(IsFilterDropdown);
            if (!String.IsNullOrEmpty(top1RowLimitSQLPhrase))
            {
                sqlBuild.Append(" " + top1RowLimitSQLPhrase);
            }

            // Check for filter dropdown, add distinct
            if (IsFilterDropdown)
            {
                // Dropdowns list each value once, so DISTINCT follows any leading limit phrase
                // that a database needs before it.
                sqlBuild.Append("DISTINCT ");
            }

            string top2RowLimitSQLPhrase = DbConnect.GetTop2RowLimitSQLPhrase(IsFilterDropdown);
            if (!String.IsNullOrEmpty(top2RowLimitSQLPhrase))
            {
                sqlBuild.Append(top2RowLimitSQLPhrase + " ");
            }

            // Add entity.column(s) to SELECT clause
            if (prettyPrint)
            {
                sqlBuild.Append(Environment.NewLine);
                sqlBuild.Append("\t");
            }
            foreach (DataColumn column in columnList)
            {
                // IndexOf returns the first match, so a column object listed twice would get the
                // earlier index for both its comma and its alias.
                if (columnList.IndexOf(column) > 0)
                {
                    sqlBuild.Append(",");

                    if (prettyPrint)
                    {
                        sqlBuild.Append(Environment.NewLine);
                        sqlBuild.Append("\t");
                    }
                }

                if (IsDbFormula(column.ColumnName))
                {
                    // A leading '+' marks raw database SQL; it is written as-is without the entity
                    // prefix.
                    sqlBuild.Append(GetDbFormulaText(column.ColumnName)); // Strip first character
                }
                else if (column.IsFormula)
                {
                    sqlBuild.Append(DataColumn.GetFormulaSqlString(pageInfo, column.Formula, DbConnect, IsFilterDropdown));
                }
                else
                {
                    // Transformed data has no entity table to qualify against, so only the
                    // delimited column name is written.
                    if (IsTransform == false)
                    {
                        sqlBuild.Append(pageInfo.SetupData.Entities.GetDataObjectNameForSql(column.EntityNames[0], DbConnect.EntityDelimiters, false, true, IsFilterDropdown));
                        sqlBuild.Append('.');
                    }
                    sqlBuild.Append(column.GetDelimitedName(DbConnect.ColumnDelimiters));
                }
                // Every output column is aliased by position, e.g. the third column becomes "c2";
                // Execute relies on this order to rename them.
                sqlBuild.Append(" AS c");
                sqlBuild.Append(columnList.IndexOf(column));
            }

            sqlBuild.Append(Environment.NewLine);
            sqlBuild.Append("FROM ");

            // Add initial dictionary value to hashset
            // Passed into GetSqlStmtTableName to keep track of which entities have been added
            var addedEntities = new HashSet<string>();

            // Add table name
            sqlBuild.Append(GetSqlStmtTableName(BaseDataObjectName, true, pageInfo.SetupData.Entities.ShouldAlias(BaseDataObjectName, false, IsFilterDropdown), addedEntities));

            // Adds the join information
            foreach (var join in Joins)
            {
                if (prettyPrint)
                {
                    sqlBuild.Append(Environment.NewLine);
                }
                else
                {
                    sqlBuild.Append(" ");
                }
                sqlBuild.Append(join.JoinText);

                sqlBuild.Append(" ");
                sqlBuild.Append(GetSqlStmtTableName(join.EntityToName, true, pageInfo.SetupData.Entities.ShouldAlias(join.EntityToName, false, IsFilterDropdown), addedEntities));

                sqlBuild.Append(" ON (");
                if (prettyPrint)
                {
                    sqlBuild.Append(Environment.NewLine);
                    sqlBuild.Append("\t");
                }
                {
                    string conjunction = string.Empty;
                    // Each join column has a nesting Level; parentheses are opened or closed to
                    // move from the current depth to that level, and any still open are closed
                    // after the loop.
                    int level = 0;
                    foreach (var column in join.JoinColumns)
                    {

                        // Brackets are closed before the conjunction and opened after it, so "a
                        // AND (b OR c)" comes out with the AND outside the group.
                        while (column.Level < level)
                        {
                            sqlBuild.Append(")");
                            level--;
                        }

                        sqlBuild.Append(conjunction);

                        while (column.Level > level)
                        {
                            sqlBuild.Append("(");
                            level++;
                        }

                        sqlBuild.Append(GetExpression(column.FromColumn, column.FromColumn.ExpressionType));

                        sqlBuild.Append(" " + JoinColumn.GetJoinComparisonOperator(column.Comparison) + " ");

                        sqlBuild.Append(GetExpression(column.ToColumn, column.ToColumn.ExpressionType));

                        // The conjunction of this column is written before the next one, so the
                        // last column's conjunction is never emitted.
                        conjunction = string.Format(" {0} ", column.Conjunction);
                    }
                    while (level-- > 0)
                    {
                        sqlBuild.Append(")");
                    }

                    if (prettyPrint)
                    {
                        sqlBuild.Append(Environment.NewLine);
                    }

                    sqlBuild.Append(")");
                }
            }

            // Add filters
            string filters = null;
            // A null result means no WHERE clause at all; an empty string would still emit "WHERE
            // ".
            filters = GetFilterString(true, true, false, false, SetColumnAlias, AddSchemaToColumnNames, hasCartesianData);
            if (filters != null)
            {
                sqlBuild.Append(Environment.NewLine);
                sqlBuild.Append("WHERE ");
                if (prettyPrint)
                {
                    sqlBuild.Append(Environment.NewLine);
                    sqlBuild.Append("\t");
                }
                sqlBuild.Append(filters);
            }

            if (groupByList != null && groupByList.Count > 0)
            {
                sqlBuild.Append(Environment.NewLine);
                sqlBuild.Append("GROUP BY ");
                if (prettyPrint)
                {
                    sqlBuild.Append(Environment.NewLine);
                    sqlBuild.Append("\t");
                }

                foreach (var groupBy in groupByList)
                {
                    if (groupByList.IndexOf(groupBy) > 0)
                    {
                        sqlBuild.Append(",");

                        if (prettyPrint)
                        {
                            sqlBuild.Append(Environment.NewLine);
                            sqlBuild.Append("\t");
                        }
                    }

                    // With aggregates, grouping keys come from SqlAggregateHelper through
                    // CreateSQLColumnList.
                    sqlBuild.Append(GetSQLFieldString(groupBy));
                }
            }

            // Apply sorts if any
            string sortString = GetSortString(true, true, false, SetColumnAlias, AddSchemaToColumnNames, true, IsFilterDropdown);
            if (sortString != null)
            {
                sqlBuild.Append(Environment.NewLine);
                sqlBuild.Append("ORDER BY ");
                if (prettyPrint)
                {
                    sqlBuild.Append(Environment.NewLine);
                    sqlBuild.Append("\t");
                }
                sqlBuild.Append(sortString);
            }

            var tailClause = DbConnect.GetBottomRowLimitSQLPhrase(IsFilterDropdown);

            // Low limit of sql statement    
            if (!String.IsNullOrEmpty(tailClause))
            {
                sqlBuild.Append(" " + tailClause);
            }

            /* If row range selection is enabled (report/DP area setting) we need to extract the relevant sql for the requested rows
              Must be done with a wrapper operation, as we need all the data to calculate the sort which is done in the query)
             */
            if (pageInfo.Report.RangeStart != -1 && pageInfo.Report.RangeEnd != -1)
            {
                // The whole statement, including ORDER BY, is wrapped so row numbers follow the
                // sort; the sort string is passed so the wrapper can number rows in that order.
                return DbConnect.AddRowRangeSql(sqlBuild.ToString(), sortString, pageInfo.Report.RangeStart, pageInfo.Report.RangeEnd);
            }

            return sqlBuild.ToString();
        }

        /// <summary>
        /// See abstract class definition
        /// </summary>
        public override bool CanRangeSelect
        {
            get
            {

                if (DbConnect != null)
                {
                    // Range selection needs a row trim method from the database driver; without a
                    // connection it is off.
                    if (DbConnect.RowRangeMethod == DbConnect.WrRowRangeSqlMethod.None)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// See abstract class definition
        /// </summary>
        public override bool CanRowLimit
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Creates a list of DataColumns that includes key columns to support aggregates where the base column is not visible
        /// </summary>
        public void CreateSQLColumnList()
        {
            // Must run before ConstructSqlStmt, which reads columnList and groupByList.
            var aggregateHelper = new SqlAggregateHelper(pageInfo, this);

            // If query can be done with aggregates, use that
            if (!aggregateHelper.CreateAggregateSQLColumnList(ref columnList, ref groupByList))
            {
                // If not, just create a list of all columns used in query
                columnList = GetAllColumns();
            }
        }

        /// <summary>
        /// Returns true if the SqlObject allows for aggregates in the database
        /// </summary>
        /// <returns>boolean indicating if the SqlObject allows for aggregates in the database</returns>
        public bool CanAggregateInDatabase()
        {
            var aggregateHelper = new SqlAggregateHelper(pageInfo, this);
            return aggregateHelper.CanConstructAggregateSqlStmt();
        }


        /// <summary>
        /// Gets the SQL object name from an entity (resolves against schema/db/owner).
        /// </summary>
        /// <param name="entityName">Entity name.</param>
        /// <param name="addSchema">When true add schema to table name (if applicable).</param>
        /// <param name="addAlias">When true add an alias to the table name (if applicable).</param>
        /// <param name="addedEntities">A set of entity names to keep track of entities added to a build query, used to not add multiple aliases to the same entity.</param>
        /// <returns>SQL database object name.</returns>
        protected string GetSqlStmtTableName(string entityName, bool addSchema, bool addAlias, HashSet<string> addedEntities)
        {
            // Builds the FROM entry for one entity: optional schema, delimited name, any function
            // argument list and an alias when needed.
            var entity = pageInfo.SetupData.Entities.GetEntity(entityName, false, true);
            var dataObject = DataObjectBase.GetDataObject(pageInfo, entity, true, IsFilterDropdown);

            // Add schema (if defined)
            var objectType = entity.GetEffectiveObjectType(IsFilterDropdown);
            bool isSql = (objectType == "sql");
            bool isTable = (objectType == "table" || objectType == "view" || objectType == "function");
            // SQL-type entities are inline statements, so no schema prefix is added to them.
            string schema = (addSchema && !isSql) ? entity.GetEffectiveSchema(IsFilterDropdown, false) : "";

            // Add object (enclosed in colDelim if not SQL)
            string tableName = dataObject.GetTableName(entityName, false, IsFilterDropdown);

            // if function, there are many possibilities
            // 1) tables.function (no params)
            // 2) tables.function()
            // 3) tables.function(param, param2)
            string trailing = "";

            // 1) A list of functions with no parameters are returned by getall datasource request
            // And these datasources are plugged into an entity as a table
            // We can identify these table entities by looking at the columndelimiter - if it is a space, it is
            // This is pretty shaky and may change in the future
            if (isTable && DbConnect.EntityDelimiters[0] == ' ')
            {
                isTable = false;
            }
            else if (objectType == "function")
            {
                // look for paranthesis and split them apart at that point if they are there
                int parenLocation = tableName.IndexOf('(');
                if (parenLocation != -1)
                {
                    // leaving white space like this will not be pretty when printed (2 spaces), but is important not to lose info
                    trailing = tableName.Substring(parenLocation);
                    tableName = tableName.Substring(0, parenLocation);
                }
            }

            // Don't add alias if table name contains white space (user entered source sql) and don't double alias entites
            var entityAlias = addAlias && entity.ObjectType != "sql"
                    && entity.FilterObjectType != "sql";

            // A repeated entity is always aliased, even when it is SQL or addAlias is false.
            if (addedEntities.Contains(entityName))
            {
                entityAlias = true;
            }
            else
            {
                addedEntities.Add(entityName);
            }

            string leftDelim = isTable ? DbConnect.EntityDelimiters[0].ToString() : "";
            string rightDelim = isTable ? DbConnect.EntityDelimiters[1].ToString() : "";

            tableName = leftDelim + tableName + rightDelim;


            // Fix schema
            if (!String.IsNullOrEmpty(schema))
            {
                // if schema name has special characters or numbers as the first letter, delimit it
                if (Regex.IsMatch(schema, @"\W|^\d"))
                {
                    schema = leftDelim + schema + rightDelim + ".";
                }
                else
                {
                    schema = schema + ".";
                }
            }

            var fromClause = schema + tableName + trailing;

            if (entityAlias)
            {
                fromClause = fromClause + " " + pageInfo.SetupData.Entities.GetDataObjectAliasName(entity.Name, false);
            }

            return fromClause;
        }

        /// <summary>
        /// See base class definition
        /// </summary>
        public override DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames = false)
        {
            // if isDbName is true entityName is the database name, but there might not be an entity associated to the db name
            var entity = GetEntity(entityName, isDbName);
            // Unlike the procedure version, a missing entity raises a descriptive error here.
            if (entity == null)
            {
                throw new Exception(string.Format("SqlObject.GetEntityColumn: Unable to locate entity {0} [isDbname:{1}]", entityName, isDbName));
            }

            // If is xml transform, the xml won't exist until we apply transform, so we must do a GetSchema on the transform,
            // the doesn't hit the database, but creates a schema table for the required fields
            var isTransform = DataTransform.IsTransform(pageInfo, entity.Name);

            // If trimDbName is false the dbName includes the schema/owner, otherwise this is a stmt or the schema should be trimmed
            string dbName = ((isDbName && !DataObjectType.IsStmtType(ObjectType)) ? entity.DbName : GetTableName(entity.Name, !isTransform, false));

            if (!DataObjectType.IsStmtType(ObjectType))
            {
                // Add schema name if exists 
                dbName = GetSchemaDbName(entity, dbName, false);
            }

            if (String.IsNullOrEmpty(dbName))
            {
                throw new Exception("Could not find dbName for entity '" + entityName + "'");
            }

            DataTable dt;

            // Get column names and types
            var schemaAccessType = entity.GetEffectiveSchemaAccessType(getActualNames);

            /* An SQL type entity with no columns in it means we are using a non meta query object / cannot read the schema data (stored procedures).
             * This is a hacky way in current release to handle the fact that we are reading the schema data 
             * and storing it to an mdb file 
             */
            if (schemaAccessType == wrSchemaAccessType.Metadata && entity.ColumnMetadatas.Count == 0 && entity.ObjectType == "sql")
            {
                schemaAccessType = wrSchemaAccessType.Datasource;
            }

            switch (schemaAccessType)
            {
                case wrSchemaAccessType.Datasource:
                    if (isTransform)
                    {
                        dt = DataTransform.GetObject(pageInfo, entity.Name).GetEntityColumns(dbName, DbConnect);
                    }
                    else
                    {
                        dt = DbConnect.GetSchema(dbName, ObjectType, true);
                    }
                    dt = SetColumnMnemonicsAndSort(entity.Name, dt, getActualNames);
                    break;

                case wrSchemaAccessType.Metadata:
                    dt = GetSchemaFromMetadata(entityName, false, isDbName);
                    break;

                default:
                    {
                        throw new Exception(string.Format("SchemaAccessType not implemented: {0}", entity.GetEffectiveSchemaAccessType(getActualNames)));
                    }
            }

            if (includeEntityName)
            {
                AddEntityNameToEntityColumns(entity.Name, dt);
            }

            // Runs after the entity name is added, so validation sees the final column names.
            ValidateObject(entity.Name, dt);

            return dt;
        }

     
        /// <summary>
        /// Gets primary key info from DB
        /// </summary>
        /// <returns>List of primary keys.</returns>
        public override PrimaryKeyInfoCollection GetPrimaryKeyColumnInfo()
        {
            PrimaryKeyInfoCollection pkInfoList = new PrimaryKeyInfoCollection();

            DataTable dt = DbConnect.GetPrimaryKeyInfo();
            if (dt == null)
            {
                return pkInfoList;
            }

            foreach (DataRow row in dt.Rows)
            {
                // A null or DBNull schema value adds no prefix, so the name then has no leading
                // ".".
                var tableName = (row["schemaname"] != null && row["schemaname"] != DBNull.Value ? (row["schemaname"].ToString() + ".") : "") + row["tablename"].ToString();
                // Rows for one table are merged into one entry, so each composite key becomes a
                // single item with several column names.
                PrimaryKeyInfo pkInfo = pkInfoList.GetPrimaryKeyInfo(tableName,true);
                if (pkInfo == null)
                {
                    pkInfo = new PrimaryKeyInfo();
                    pkInfo.TableName = tableName;
                    pkInfo.ColumnNames = new List<string>();
                    pkInfoList.Add(pkInfo);
                }
                pkInfo.ColumnNames.Add(row["columnname"].ToString());
            }

            return pkInfoList;
        }

        /// <summary>
        /// Gets foreign key info from DB
        /// </summary>
        /// <returns>List of foreign keys</returns>
        public override ForeignKeyInfoCollection GetForeignKeyColumnInfo()
        {
            ForeignKeyInfoCollection fkInfoList = new ForeignKeyInfoCollection();

            DataTable dt = DbConnect.GetForeignKeyInfo();
            if (dt == null)
            {
                return fkInfoList;
            }

            // Each row adds its own entry; a multi-column foreign key appears once per column.
            foreach (DataRow row in dt.Rows)
            {
                var schemaName = (row["schemaname"] != null ? row["schemaname"].ToString() : "");
                var tableName = row["tablename"].ToString();
                var referencedSchemaName = (row["referencedschemaname"] != null ? row["referencedschemaname"].ToString() : "");
                var referencedTableName = row["referencedtablename"].ToString();
                var columnName = row["columnname"].ToString();
                var referencedColumnName = row["referencedcolumnname"].ToString();

                ForeignKeyInfo fkInfo = new ForeignKeyInfo();
                fkInfo.SchemaName = schemaName;
                fkInfo.TableName = tableName;
                fkInfo.ColumnName = columnName;
                fkInfo.ReferencedSchemaName = referencedSchemaName;
                fkInfo.ReferencedTableName = referencedTableName;

                fkInfo.ReferencedColumnName = referencedColumnName;
                fkInfoList.Add(fkInfo);
            }

            return fkInfoList;
        }

        /// <summary>
        /// Writes the information received from DataAccess.GetXmlSchema to a text file
        /// </summary>
        /// <param name="entityName">The name of the entity.</param>
        /// <param name="includeEntityName">If true, include the entity name in the column name</param>
        /// <param name="isDbName">The if true entityName passed is the name of the datasource and not the entity</param>
        public override void WriteXmlSchema(string entityName, bool includeEntityName, bool isDbName)
        {
            // if isDbName is true entityName is the database name, but there might not be an entity associated to the db name
            var entity = GetEntity(entityName, isDbName);

            // If trimDbName is false the dbName includes the schema/owner, otherwise this is a stmt or the schema should be trimmed
            string dbName = ((isDbName && !DataObjectType.IsStmtType(ObjectType)) ? entityName : GetTableName(entity.Name, true, false));

            if (false == isDbName || DataObjectType.IsStmtType(ObjectType))
            {
                // Adds dataSourceName to databaseName and passes it to the webdataaccess
                var dbAlias = pageInfo.GetDbFromMnemonic(entity.Name);
            }

            if (!DataObjectType.IsStmtType(ObjectType))
            {
                // Add schema name if exists 
                dbName = GetSchemaDbName(entity, dbName, false);
            }

            // Call the webdataaccess to write the info to a text file
            DataTable dt = DbConnect.GetSchema(dbName, ObjectType, false);
          
            var ds = new DataSet();
            ds.Tables.Add(dt);
            // The second argument of WriteDebugData is true here, unlike the call in Execute.
            WriteDebugData(ds, true);
        }

        /// <summary>
        /// Gets the data for the entity
        /// </summary>
        /// <param name="entityName">The name of the entity</param>
        /// <returns>The data for the dropdown list of filter values</returns>
        public override DataTable GetObjectData(string entityName)
        {
            try
            {
                // Sets the base entity that Execute builds its FROM clause on.
                BaseDataObjectName = entityName;

                var ds = this.Execute();

                //if there are no rows, return table wiht empty column, else returns only uniq values
                return ds.Tables[0].DefaultView.ToTable(true, GetDataColumnsArray(false));

            }
            catch (Exception ex)
            {
                Logger.Instance("Lanvalin Logger").Error(ex);
                // Rethrowing with "throw ex" restarts the stack trace at this line.
                throw ex;
            }
        }

        /// <summary>
        /// Sets up the the various pageInfo values to retrieve the data for the dropdown list of filter values and then calls
        /// the underlying function to retrieve the data based on those values. A try block is present to catch any
        /// errors that might occur in this method or the underlying call.
        /// </summary>
        /// <param name="columnName">Name of columnName.</param>
        /// <param name="dropdownValue">Value of the dropdown value chosen by the user</param>
        /// <param name="dataType">DataType of the column that contains the selected value</param>
        /// <param name="ddOptionSearchDirection">Direction to search in dropdown list for the user selection.</param>
        /// <param name="searchMode">Determines if the direction of the search in a filter is set as being case sensitive, starts with, ends with, or contains. Default behavior is to be case insensitive ends with.</param>
        /// <returns>The data for the dropdown list of filter values</returns>
        public override DataTable GetDropdownData(string columnName, string dropdownValue, int dataType, DropDownValueSearchDirection ddOptionSearchDirection, wrReportFilterSearchMode searchMode)
        {
            // Dates and numbers are converted to database literal form using this database's date
            // format before the dropdown filter is built.
            if (Utilities.IsDateTimeDataType(dataType) || Utilities.IsNumberDataType(dataType))
            {
                var dataValue = new DataValue(pageInfo, dataType);

                dataValue.SetUIValue(dropdownValue);
                dropdownValue = dataValue.GetSqlDataValue(DateFormat);

                if (true == dataValue.IsValueError)
                {
                    throw new Exception("Sql date value error: " + dropdownValue);
                }
            }

            var dependencyFilter = new SqlDependancyFilter(pageInfo);

            // Dependencies between filters decide whether other filter values constrain this
            // dropdown's values.
            var hasDependencies = dependencyFilter.CreateDependencies(Filters, Joins, columnName, pageInfo.Report.Tenants, IsParameterDropdown);

            // This will fail if dropdownValue is not a string (i.e., a guid)
            CreateDropdownInfo(columnName, dropdownValue, dataType, false, hasDependencies, AddSchemaToColumnNames, searchMode, ddOptionSearchDirection);

            var table = Execute();
            // Parameter dropdowns return the raw first table; filter dropdowns are formatted for
            // the filter list.
            if (!IsParameterDropdown)
            {
                return FormatDataForFilterList(table, dataType, true);
            }

            //if there are no rows, return table wiht empty column, else returns only uniq values
            return table.Tables[0];
        }

        /// <summary>
        /// Should we Set the table = column so in output table col == column
        /// </summary>
        protected override bool SetColumnAlias
        {
            get
            {
                // Column aliases are used only for table or view queries that are not transformed.
                return !DataObjectType.IsStmtType(ObjectType) && !IsTransform;
            }
        }

        /// <summary>
        /// Tests database connection.
        /// </summary>
        public override void TestConnection()
        {
            DbConnect.TestConnection();
        }

        public override string TestSql(string sqlStmt)
        {
            return DbConnect.TestSql(sqlStmt);
        }

        /// <summary>
        /// Gets data format string for the current database.
        /// </summary>
        /// <returns>String containing date format.</returns>
        public override string DateFormat
        {
            get
            {
                return DbConnect.DateFormat;
            }
        }

        /// <summary>
        /// Indicates if the property is automatically add schema name to column names.
        /// </summary>
        /// <returns>Returns the property value.</returns>
        private bool AddSchemaToColumnNames
        {
            get
            {
                return (DbConnect.AddSchemaToColumnNames && !DataObjectType.IsStmtType(ObjectType));
            }
        }

        /// <summary>
        /// Gets an instance of the DbConnect class for the current report.
        /// </summary>
        /// <returns>The DbConnect class.</returns>
        public override DbConnect DbConnect
        {
            get
            {
                return sqlConnect;
            }
            set
            {
                sqlConnect = value;
            }
        }

        /// <summary>
        /// Determines if the field text represents a database formula.
        /// </summary>
        /// <param name="fieldText">The source fieldText.</param>
        /// <returns>True if this is a Db formula; false otherwise.</returns>
        public static bool IsDbFormula(string fieldText)
        {
            // Throws for an empty string and for null; callers must pass at least one character.
            return fieldText[0] == '+'; // Don't check for null since this cannot be null
        }

        /// <summary>
        /// Gets the Db formula text.
        /// </summary>
        /// <param name="fieldText">The source fieldText.</param>
        /// <returns>If this is a Db formula, returns the formula text; otherwise null.</returns>
        public static string GetDbFormulaText(string fieldText)
        {
            if (false == IsDbFormula(fieldText))
            {
                return null;
            }

            return fieldText.Substring(1);
        }

        /// <summary>
        /// Marks this as a Db formula.
        /// </summary>
        /// <param name="fieldText">The fieldText to mark.</param>
        /// <returns>The marked database formula</returns>
        public static string MarkAsFormula(string fieldText)
        {
            if (false == IsDbFormula(fieldText))
            {
                // Adding the mark only when missing keeps repeated calls from stacking '+' signs.
                return ("+" + fieldText);
            }

            return fieldText;
        }
    }
}
