/*
 * Turns a report's columns, filters, group filters, sorts, joins, row-level security and tenancy
 * into SQL fragments, and applies the same rules in memory to rows already fetched. Collections
 * are created on first use from pageInfo and shared by every builder method: GetAllColumns and
 * GetAllColumnNames decide what is selected, GetFilterString and GetSortString produce the WHERE
 * and ORDER BY text, and SortAndFilter applies that text to a DataSet through a DataView. For
 * filter dropdowns, CreateDropdownInfo must run first; it sets DropdownInfo and BaseDataObjectName
 * and stores a final filter string that later GetFilterString calls return unchanged. Static
 * helpers build schema tables and pick a subclass by object type or database type, and the virtual
 * members that throw here are supplied by those subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Roles;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Scheduler;
using System.Data;
using QuaneVo.Api.Programmability;
using System.Globalization;
using QuaneVo.Api.Execute;
using DataColumn = QuaneVo.Api.Common.DataColumn;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Holds the query description for one data object: base entity name, data columns, filters,
    /// group filters, sorts, joins, custom WHERE text and optional dropdown info. Filter, sort and
    /// column lists are derived from it on demand. Each collection is created on first access, so a
    /// new instance reports empty collections rather than null ones. fullDataObject points to the
    /// instance itself until a host object is assigned, and GetFullFilterString reads filters
    /// through it.
    /// </summary>
    public class DataObjectBase
    {
        /// <summary>
        /// One static logger serves all instances. It records skipped tenants, dropdown resort
        /// errors and, when debug is on, the row-level and tenant clauses.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        protected PageInfo pageInfo;
        /// <summary>
        /// Filled on the first DataSource read and never reset. Later changes to dataSourceId or to
        /// the setup list are not seen once a value is cached.
        /// </summary>
        private DataSource dataSource;
        /// <summary>
        /// Stays -1 when the connection-string constructor is used. GetAllColumns compares formula
        /// sort entities against this id, so for such objects those fields only match an entity
        /// whose data source id is -1.
        /// </summary>
        private int dataSourceId = -1;
        /// <summary>
        /// dataConnStr and dbType are set only by the connection-string constructor. DataSource
        /// uses them to find or build a data source when the id lookup fails.
        /// </summary>
        private string dataConnStr;
        private string dbType;
        private string baseDataObjectName;
        private string customWhereClause;
        /// <summary>
        /// Non-null only after CreateDropdownInfo runs or DropdownInfo is assigned. Its presence
        /// alone makes IsFilterDropdown true, and that changes column selection, security and
        /// tenancy throughout the class.
        /// </summary>
        private DropdownInfo dropDownInfo;
        private ReportDataColumnCollection dataColumnCollection;
        private ReportFilterCollection filterCollection;
        private ReportGroupFilterCollection groupFilterCollection;
        private ReportSortCollection sortCollection;
        private ReportJoinCollection joinCollection;
        /// <summary>
        /// Initialised to this in both constructors, so GetFullFilterString equals the object's own
        /// filter string until a host object is assigned.
        /// </summary>
        private DataObjectBase fullDataObject;
        /// <summary>
        /// Set once SortSchema has sorted the schema or passed it to the OnDataFieldsRetrieved
        /// event. Later SortSchema calls then return their input unsorted, except in ExecuteSql
        /// mode with an active report object.
        /// </summary>
        private bool dataFieldsHaveBeenSorted;

        /// <summary>
        /// The bool IsSqlGenerationOnly determines if the object is used for remote SQL generation (returns formatted SQL statement string)
        /// </summary>
        public bool IsSqlGenerationOnly { get; set; }
        public bool IsMultiDataQueries { get; set; } // This is true if the request is for runnning reports asynchronously with partial refreshes or for generating a multireport

        /// <summary>
        /// Id-based construction. dataConnStr stays null, so DataSource only tries the lookup by id
        /// and returns null if that id is missing.
        /// </summary>
        public DataObjectBase(PageInfo pageInfo, int dataSourceId)
        {
            this.pageInfo = pageInfo;
            this.dataSourceId = dataSourceId;
            this.fullDataObject = this;
        }

        /// <summary>
        /// Connection-string construction. dataSourceId keeps -1, so DataSource tries id -1, then
        /// the connection string, and then creates a new DataSource from dbType and dataConnStr.
        /// </summary>
        public DataObjectBase(PageInfo pageInfo, string dbType, string dataConnStr)
        {
            this.pageInfo = pageInfo;
            this.dbType = dbType;
            this.dataConnStr = dataConnStr;
            this.fullDataObject = this;
        }

        /// <summary>
        /// Null here. Subclasses that represent a concrete object kind can override it.
        /// </summary>
        public virtual string ObjectType
        {
            get { return null; }
        }

        public string BaseDataObjectName
        {
            get { return this.baseDataObjectName; }
            set { baseDataObjectName = value; }
        }

        public string CustomWhereClause
        {
            get { return this.customWhereClause; }
            set { this.customWhereClause = value; }
        }

        protected DropdownInfo DropdownInfo
        {
            get { return this.dropDownInfo; }
            set { this.dropDownInfo = value; }
        }
        public bool IsFilterDropdownObject { get; set; }

        private bool isParameterDropdown;
        public bool IsParameterDropdown
        {
            get { return this.isParameterDropdown; }
            set { this.isParameterDropdown = value; }
        }

        private bool shouldTenantParameterDropdown; // this determines if tenancy is applied for the parameter dropdown
        public bool ShouldTenantParameterDropdown
        {
            get { return this.shouldTenantParameterDropdown; }
            set { this.shouldTenantParameterDropdown = value; }
        }

        /// <summary>
        /// True exactly when DropdownInfo has been set. No separate flag is kept.
        /// </summary>
        public bool IsFilterDropdown
        {
            get { return this.dropDownInfo != null; }
        }

        /// <summary>
        /// Resolves in up to three steps: the setup entry by id, then the setup entry by connection
        /// string, then a new DataSource from dbType and dataConnStr. The last two steps run only
        /// when dataConnStr is set. A null result is not cached, so every read of an unresolved
        /// object repeats the lookups.
        /// </summary>
        public DataSource DataSource
        {
            get
            {
                if (this.dataSource == null)
                {
                    dataSource = pageInfo.SetupData.DataSources.GetItem(dataSourceId);
                    if (dataSource == null && dataConnStr != null)
                    {
                        dataSource = pageInfo.SetupData.DataSources.GetItem(dataConnStr);
                    }
                    if (dataSource == null && dataConnStr != null) // create a new datasource if it still not present in the setup collection
                    {
                        dataSource = new DataSource(dbType, dataConnStr);
                    }
                }
                return this.dataSource;
            }
        }

        /// <summary>
        /// Lazily created and then reused. Tenants, DataObjectRows and the dropdown logic all read
        /// the entities of these columns, so they should be filled before those members are used.
        /// </summary>
        public ReportDataColumnCollection DataColumns
        {
            get
            {
                if (this.dataColumnCollection == null)
                {
                    this.dataColumnCollection = new ReportDataColumnCollection();
                }
                return this.dataColumnCollection;
            }
        }

        /// <summary>
        /// Filters, GroupFilters, Sorts and Joins are each created once with pageInfo.
        /// CreateDropdownInfo can replace the join collection directly through its field.
        /// </summary>
        public ReportFilterCollection Filters
        {
            get
            {
                if (this.filterCollection == null)
                {
                    this.filterCollection = new ReportFilterCollection(pageInfo);
                }
                return this.filterCollection;
            }
        }

        public ReportGroupFilterCollection GroupFilters
        {
            get
            {
                if (this.groupFilterCollection == null)
                {
                    this.groupFilterCollection = new ReportGroupFilterCollection(pageInfo);
                }
                return this.groupFilterCollection;
            }
        }


        public ReportSortCollection Sorts
        {
            get
            {
                if (this.sortCollection == null)
                {
                    this.sortCollection = new ReportSortCollection(pageInfo);
                }
                return this.sortCollection;
            }
        }
        public ReportJoinCollection Joins
        {
            get
            {
                if (this.joinCollection == null)
                {
                    this.joinCollection = new ReportJoinCollection(pageInfo);
                }
                return this.joinCollection;
            }
        }


        /// <summary>
        /// fullDataObject is the host of this object, if this is an multiquery object 
        /// </summary>
        public DataObjectBase FullDataObject
        {
            get { return this.fullDataObject; }
            set { fullDataObject = value; }
        }

        /// <summary>
        /// False for every filter dropdown, whatever the entity. Dropdown queries therefore never
        /// take the transform path in GetAllColumns, GetFilterString or GetSortString.
        /// </summary>
        public bool IsTransform
        {
            get { return !this.IsFilterDropdown && DataTransform.IsTransform(pageInfo, this.BaseDataObjectName); }
        }

        /// <summary>
        /// Looks the base entity up among the report's entities when a report is loaded, otherwise
        /// among the setup entities. It then maps the entity's category to its id. Returns null
        /// when no base name is set or the entity is not found.
        /// </summary>
        public string Category
        {
            get
            {
                if (string.IsNullOrEmpty(this.BaseDataObjectName))
                {
                    return null;
                }
                Entity entity = pageInfo.Report != null ? pageInfo.Report.EntitiesNoSchema.GetEntity(this.BaseDataObjectName) : pageInfo.SetupData.Entities.GetEntity(this.BaseDataObjectName);
                if (entity == null)
                {
                    return null;
                }
                return this.pageInfo.SetupData.Categories.GetId(entity.Category);
            }
        }

        /// <summary>
        /// False here. CreateDropdownInfo passes it as setColumnAlias when building a SQL dropdown
        /// filter, so subclasses returning true get aliased column names in that filter.
        /// </summary>
        protected virtual bool SetColumnAlias
        {
            get { return false; }
        }

        /// <summary>
        /// Subclasses that run queries override this. The base only throws.
        /// </summary>
        public virtual DataSet Execute(ActiveLocalExecution execution = null, bool sortAndFilter = false, bool hasCartesianData = false)
        {
            throw new System.NotImplementedException();
        }

        public virtual string GetShowStmt()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Joins GetAllColumnNames with commas and can wrap each name in double quotes. For
        /// example, columns A and B with delimiters give "A","B". Returns an empty string when no
        /// columns are found.
        /// </summary>
        protected string GetColumnString(bool addDelimiters)
        {
            string prefix = addDelimiters ? "\"" : "";
            string suffix = addDelimiters ? "\"" : "";
            string columnString = "";
            foreach (string columnName in GetAllColumnNames())
            {
                columnString += (columnString != "" ? "," : "") + prefix + columnName + suffix;
            }
            return columnString;
        }

        /// <summary>
        /// Walks the entity columns of every filter in Filters, formula or not, and returns true at
        /// the first one whose entity name differs from BaseDataObjectName. Returns false when
        /// there are no filters or all columns belong to the base entity.
        /// </summary>
        public bool HasDifferentEntityFormulaFilters()
        {
            var differentEntityColumnFound = false;

            foreach (Filter filter in this.Filters)
            {
                foreach (EntityColumn entityColumn in filter.EntityColumns)
                {
                    if (entityColumn.EntityName != this.BaseDataObjectName)
                    {
                        differentEntityColumnFound = true;
                        return differentEntityColumnFound;
                    }
                }
            }

            return differentEntityColumnFound;
        }

        /// <summary>
        /// Collects database column names without entity prefixes, in this order: data columns,
        /// filter columns, sort columns, row-level security columns, then tenant columns. Each name
        /// goes through AddColumnName, which resolves it against the base entity and drops
        /// duplicates, so two mnemonics for the same database column appear once. VerifyColumns and
        /// GetColumnString rely on this list.
        /// </summary>
        private List<string> GetAllColumnNames()
        {
            List<string> columnNameList = new List<string>();

            foreach (DataColumn dataColumn in this.DataColumns)
            {
                AddColumnName(columnNameList, dataColumn.ColumnName);
            }
            foreach (Filter filter in this.Filters)
            {
                // A formula filter can reference several entities. Only its columns on the base
                // entity are added, because AddColumnName resolves every name relative to that
                // entity.
                if (filter.IsFormula)
                {
                    foreach (EntityColumn entityColumn in filter.EntityColumns)
                    {
                        if (entityColumn.EntityName == this.baseDataObjectName)
                        {
                            AddColumnName(columnNameList, entityColumn.Name);
                        }
                    }
                }
                else
                {
                    AddColumnName(columnNameList, filter.ColumnName);
                }
            }

            
            foreach (Sort sort in this.Sorts)
            {
                foreach (string columnName in sort.ColumnNames)
                {
                    AddColumnName(columnNameList, columnName);
                }
            }
            // Row-level security rows and tenants are both derived from the entities of
            // DataColumns. These additions are therefore empty until data columns have been added.
            foreach (DataObjectRow dataObjectRow in this.DataObjectRows)
            {
                foreach (EntityColumn entityColumn in dataObjectRow.EntityColumns)
                {
                    AddColumnName(columnNameList, entityColumn.Name);
                }
            }
            foreach (EntityTenant entityTenant in this.Tenants)
            {
                AddColumnName(columnNameList, entityTenant.ColumnName);
            }
            return columnNameList;
        }
        
        /// This function gets columns that were added when validating a report
        /// Relates to getting all columns in columnNameList above
        /// pattern is to add all user specified columns, then all system added columns
        protected List<DataColumn> GetAllColumns()
        {
            // no need to add columns when transform is used, the transform yml file will specify all requireed columns
            if (this.IsTransform)
            {
                return DataTransform.GetObject(pageInfo, this.BaseDataObjectName).GetExecuteColumns(this.DataColumns);
            }

            // The list is built per call and returned to the caller, so adding to it does not
            // change DataColumns.
            List<DataColumn> colList = new List<DataColumn>();
            // A filter dropdown that is not a parameter dropdown selects only the dropdown column
            // plus qualifying tenant columns. Data columns, filters, sorts and row-level security
            // columns are not added on this path.
            if (this.IsFilterDropdown && !this.isParameterDropdown)
            {
                AddColumn(colList, this.DropdownInfo.fullMnemonicName);
                // Collects the data sources the dropdown column reads. A formula (text starting
                // with "=") contributes the entity of each referenced data field. Otherwise the
                // entity of DropdownInfo.objectId contributes its data source.
                HashSet<int> dataSourceIds = new HashSet<int>(); // caching the datasource ids for the tenants
                if (this.DropdownInfo.fullMnemonicName.StartsWith("="))
                {
                    string formula = this.DropdownInfo.fullMnemonicName;
                     foreach (CellVariable cellVariable in CellFormula.CreateFormula(pageInfo, formula, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter).VariableCollection.Variables)
                    {
                        if (cellVariable is CellDataField)
                        {
                            // Strips the curly braces around the field reference before
                            // GetEntityName parses it.
                            string entityName = Common.Utilities.GetEntityName(((CellDataField)cellVariable).Name.Replace("{", "").Replace("}", ""));
                            Entity entity = this.pageInfo.SetupData.Entities.GetEntity(entityName);
                            if (!dataSourceIds.Contains(entity.DataSourceId))
                            {
                                dataSourceIds.Add(entity.DataSourceId);
                            }
                        }
                    }
                }
                else
                {
                    dataSourceIds.Add(this.pageInfo.SetupData.Entities.GetEntity(this.DropdownInfo.objectId, true).DataSourceId);
                }

                // Each report tenant is added only when cross-source tenants are not ignored, or
                // its entity shares a data source collected above. Some data column must also
                // already belong to the tenant's entity. IsFilterDropdown is true in this branch,
                // so tenantExists alone decides the second part, and pageInfo.Report must be set.
                foreach (EntityTenant tenant in this.pageInfo.Report.Tenants)
                {
                    bool tenantExists = this.DataColumns.Exists(c => c.EntityName == tenant.EntityName);

                    if ((!this.pageInfo.SetupData.IgnoreCrossSourceTenants || dataSourceIds.Contains(this.pageInfo.SetupData.Entities.GetEntity(tenant.EntityName).DataSourceId))
                        && (tenantExists || !this.IsFilterDropdown))
                    {
                        AddColumn(colList, tenant.Name);
                    }
                    else
                    {
                        logger.Warn($"Tenant {tenant.EntityName} is cross-source and ignored");
                    }
                }
                return colList;
            }

            // Ordinary objects start with the user-requested data columns, in order and including
            // any duplicates already in DataColumns. AddColumn then appends each system column
            // only when no column of that name is already present.
            foreach (DataColumn dataColumn in this.DataColumns)
            {
                colList.Add(dataColumn);
            }

            // The only dropdowns that reach this point are parameter dropdowns. They skip filter,
            // group filter, sort and row-level columns and get just their data columns plus tenant
            // columns.
            if (!this.IsFilterDropdown)
            {
                foreach (Filter filter in this.Filters)
                {
                    // Formula filters add no columns here. Only plain filters contribute their
                    // filter text as a column.
                    if (!filter.IsFormula)
                    {
                        AddColumn(colList, filter.FilterText);
                    }
                }

                foreach (GroupFilter filter in this.GroupFilters)
                {
                    AddColumn(colList, filter.Name);
                }

                foreach (Sort sort in this.Sorts)
                {
                    if (sort.IsFormula)
                    {
                        // For a formula sort, only the referenced fields whose entity is on this
                        // object's data source are selected, with braces removed from the field
                        // name.
                        foreach (CellDataField dataField in sort.DataFieldsInFormula)
                        {
                            if (dataField.Entity.DataSourceId == this.dataSourceId)
                            {
                                AddColumn(colList, dataField.Name.Replace("{", "").Replace("}", ""));
                            }
                        }
                    }
                    else
                    {
                        AddColumn(colList, sort.SortText);
                    }
                }
                // Row-level security columns are added by full mnemonic name for each security row
                // tied to the entities of DataColumns.
                foreach (DataObjectRow dataObjectRow in this.DataObjectRows)
                {
                    foreach (EntityColumn entityColumn in dataObjectRow.EntityColumns)
                    {
                        if (!this.pageInfo.SetupData.General.AliasAllEntities || dataObjectRow.DbName == this.baseDataObjectName) // aliasing requires that only the base data object row lvel security applies since there is no joining to an aliased rls table
                        {
                            AddColumn(colList, entityColumn.FullName);
                        }
                    }
                }
            }
            // Tenant columns come last. They are taken from the entities of DataColumns, not from
            // the report's tenant list.
            foreach (EntityTenant entityTenant in this.Tenants)
            {
                AddColumn(colList, entityTenant.Name);
            }
            return colList;
        }

        /// <summary>
        /// Returns the DbName of every column from GetAllColumns, sorted with the default string
        /// comparer. The order therefore does not follow query order, and any duplicate data
        /// columns stay in the list.
        /// </summary>
        public string[] GetReportColumnNames()
        {
            List<string> columnNameList = new List<string>();
            List<DataColumn> dataColumns = GetAllColumns();
            foreach (DataColumn dataColumn in dataColumns)
            {
                columnNameList.Add(dataColumn.DbName);
            }
            columnNameList.Sort();
            return columnNameList.ToArray();
        }

        /// <summary>
        /// Returns the existing column when one has the same Name and either no schema name was
        /// given or the schemas match. Otherwise it creates, appends and returns a new column.
        /// Example: with a list holding X in schema s1, AddColumn(list, "X") returns that column,
        /// while AddColumn(list, "X", "s2") appends a second X with schema s2.
        /// </summary>
        public DataColumn AddColumn(List<DataColumn> colList, string colName, string columnSchemaName = null)
        {
            foreach (DataColumn c in colList)
            {
                if (c.Name == colName)
                {
                    if (columnSchemaName == null || c.ColumnSchemaName == columnSchemaName) // allow for multiple columns with the same name but different schema (allows for fields on aliased tables on the same object)
                    {
                        return c;
                    }
                }
            }

            DataColumn newDataColumn = new DataColumn(pageInfo, colName);
            newDataColumn.ColumnSchemaName = columnSchemaName;
            colList.Add(newDataColumn);
            return newDataColumn;
        }

        /// <summary>
        /// Builds "Base.column", converts it with GetDbFromMnemonic and keeps the column part from
        /// GetColumnName. The name is added only if it is not already listed. Every name is
        /// therefore resolved against the base entity, whichever entity it came from.
        /// </summary>
        private void AddColumnName(List<string> nameList, string columnName)
        {
            columnName = Common.Utilities.GetColumnName(this.pageInfo.GetDbFromMnemonic(string.Format("{0}.{1}", this.BaseDataObjectName, columnName), null, true, false));
            if (!nameList.Contains(columnName))
            {
                nameList.Add(columnName);
            }
        }

        /// requires 3 parameters - useEntityNames, useDbNames, isDataSetFilter
        /// Includes the full filter that is applied to the fulldataObject
        public string GetFullFilterString(bool isDataSetFilter)
        {
            // Uses entity names and database names, read through fullDataObject. For a standalone
            // object, the result equals GetFilterString(true, true, isDataSetFilter) on itself.
            return this.fullDataObject.GetFilterString(true, true, isDataSetFilter);
        }

        /// requires 3 parameters - useEntityNames, useDbNames, isDataSetFilter
        
        /// Should use fullDataObject in order to retrieve full filters 

        /// Gets combined filter for row level, filters, groupfilters
        public string GetFilterString(bool useEntityNames, bool useDbNames, bool isDataSetFilter, bool useColumnDelimiters = false, bool setColumnAlias = false, bool addSchema = false, bool hasCartesianData = false, bool hasFilterDependency = false)
        {
            // Once CreateDropdownInfo has stored filterStr, every later call on this dropdown
            // returns that string whatever flags are passed. Filters added or changed afterwards
            // do not alter the result.
            if (this.IsFilterDropdown && !string.IsNullOrEmpty(this.DropdownInfo.filterStr))
            {
                return this.DropdownInfo.filterStr; // this is for bulk data access method, when user selects all data values to use in the filter dropdown, no other filter work is done by the GetFilterString function, just the filter applied to the entity or other inclusion/exclusion method still needed
            }
            // row level security is always added to any query using the entity in the roles page, there is no user option to ignore roles so it is always added
            string rowLevelWhereClause = this.IsFilterDropdown && this.IsFilterDropdownObject && !pageInfo.SetupData.General.FilterDropdownObjectTenancy ? null : this.GetRowLevelWhereClause(useEntityNames, useDbNames, isDataSetFilter); // if a filter dropdown object is being processed, do not apply any row level security
            // Both the row-level clause and the tenant clause are left out for a dropdown built on
            // a filter dropdown object, unless the FilterDropdownObjectTenancy setting is on.
            string tenantWhereClause = this.IsFilterDropdown && this.IsFilterDropdownObject && !pageInfo.SetupData.General.FilterDropdownObjectTenancy ? null : this.GetTenantWhereClause(useEntityNames, useDbNames, isDataSetFilter, useColumnDelimiters, setColumnAlias, addSchema);
            // A parameter dropdown drops the tenant clause unless ShouldTenantParameterDropdown is
            // set, even when GetTenantWhereClause produced one.
            if (this.IsParameterDropdown && !this.ShouldTenantParameterDropdown)
            {
                tenantWhereClause = null;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"rowLevel:{rowLevelWhereClause} tenant:{tenantWhereClause}");
            }
            // Each clause is wrapped in parentheses. For example, row-level A and tenant B give
            // ((A) AND (B)), and row-level A alone gives (A).
            string administrationFilterString = "";
            if (!string.IsNullOrEmpty(rowLevelWhereClause) && !string.IsNullOrEmpty(tenantWhereClause))
            {
                administrationFilterString = $"(({rowLevelWhereClause}) AND ({tenantWhereClause}))";
            }
            else if (!string.IsNullOrEmpty(rowLevelWhereClause))
            {
                administrationFilterString = $"({rowLevelWhereClause})";
            }
            else if (!string.IsNullOrEmpty(tenantWhereClause))
            {
                administrationFilterString = $"({tenantWhereClause})";
            }
            string transformWhereClause = this.GetTransformFieldsWhereClause(useEntityNames, useDbNames, isDataSetFilter); // the transform filter handling is separate from the filter operator implementation the filters in the report detail panel
            StringBuilder filterStringBuilder = new StringBuilder("");
            // Generating The WHERE Clause Filter String
            bool andFlag = true;
            bool groupsFlag = false;
            int groupCount = 0;

            // When any filter cannot be expressed in SQL for this request, no report filter text
            // is built at all, and only administration, transform and custom clauses remain.
            if (!Filters.HasNonSqlFilters(hasCartesianData))
            {
                for (int filterIdx = 0; filterIdx < Filters.Count; filterIdx++)
                {
                    Filter filter = Filters[filterIdx];
                    string sqlCompareString = "";
                    // An untranslatable formula filter is skipped entirely. It adds no connector
                    // and does not change andFlag, groupsFlag or groupCount.
                    if (!filter.IsFormula || filter.CanTranslateFormulaToSql())
                    {
                        sqlCompareString = filter.GetSqlCompareString(useEntityNames, useDbNames, isDataSetFilter, useColumnDelimiters, this.IsFilterDropdown, this.DbConnect, this.DataColumns, setColumnAlias, addSchema);

                        // For a dependent dropdown, each filter except the last one whose column
                        // is a transform column of its first entity becomes a key subquery. With
                        // double-quote delimiters, entity table T, key K and compare text c become
                        // "T"."K" IN (SELECT "T"."K" FROM "T" WHERE c). The last filter is the
                        // search filter that CreateDropdownInfo appends, and it stays unchanged.
                        if (this.IsFilterDropdown & hasFilterDependency && this.Filters.Count > 1 && filterIdx != this.Filters.Count -1 && filter.Entities[0].IsTransformColumn(filter.FilterText))
                        {
                            string columnAndTable = this.DbConnect.ColumnDelimiters[0] + filter.Entities[0].DbName + this.DbConnect.ColumnDelimiters[1] + "." + this.DbConnect.ColumnDelimiters[0] + filter.Entities[0].KeyColumns[0].KeyName + this.DbConnect.ColumnDelimiters[1];
                            string tableName = this.DbConnect.ColumnDelimiters[0] + filter.Entities[0].DbName + this.DbConnect.ColumnDelimiters[1];

                            var selectStatement = $"{columnAndTable} IN (SELECT {columnAndTable} FROM {tableName} WHERE {sqlCompareString})";
                            sqlCompareString = selectStatement;
                        }

                        // The first emitted filter gets no connector. Later ones get AND or OR
                        // according to the previous filter's flag.
                        if (filterStringBuilder.Length > 0)
                        {
                            filterStringBuilder.Append(andFlag ? " AND " : " OR ");
                        }
                        andFlag = filter.AndFlag;

                        // A filter that groups with the next one opens a parenthesis only when the
                        // previous filter did not already open the group, so a run of grouped
                        // filters shares one pair.
                        if (filter.GroupWithNext && !groupsFlag)
                        {
                            filterStringBuilder.Append("(");
                            groupCount++;
                        }
                        // Explicit group starts add their own parentheses on top of the implicit
                        // grouping, and each one is counted.
                        for (int i = 0; i < filter.GroupStartCnt; i++)
                        {
                            filterStringBuilder.Append("(");
                            groupCount++;
                        }

                        filterStringBuilder.Append(sqlCompareString);

                        // The implicit group closes after the first filter that does not group
                        // with the next. Example: A and B grouping forward followed by C gives (A
                        // AND B AND C), since only A opens a parenthesis and only C closes it.
                        if (!filter.GroupWithNext & groupsFlag && groupCount > 0)
                        {
                            filterStringBuilder.Append(")");
                            groupCount--;
                        }

                        // Explicit group ends close only while parentheses remain open. Surplus
                        // end marks are ignored and cannot make the count negative.
                        for (int i = 0; i < filter.GroupEndCnt; i++)
                        {
                            if (groupCount > 0)
                            {
                                filterStringBuilder.Append(")");
                                groupCount--;
                            }
                        }
                        groupsFlag = filter.GroupWithNext;
                    }
                }
                // Any groups still open after the last filter are closed here, so the report part
                // is always balanced.
                for (int i = 0; i < groupCount; i++)
                {
                    filterStringBuilder.Append(")");
                }
            }
            string reportFilterString = filterStringBuilder.ToString();
            // Parts are joined in a fixed order: administration, then transform, then report
            // filters, each later part ANDed in parentheses, then CustomWhereClause. Example:
            // administration (R), no transform, report F and custom W give (R) AND (F) AND (W).
            string filterString = administrationFilterString;
            if (string.IsNullOrEmpty(filterString))
            {
                filterString = transformWhereClause;
            }
            else if (!string.IsNullOrEmpty(transformWhereClause))
            {
                filterString += " AND (" + transformWhereClause + ")";
            }

            if (string.IsNullOrEmpty(filterString))
            {
                filterString = reportFilterString;
            }
            else if (!string.IsNullOrEmpty(reportFilterString))
            {
                filterString += " AND (" + reportFilterString + ")";
            }

            if (!string.IsNullOrEmpty(this.CustomWhereClause))
            {
                filterString += (filterString != "" ? " AND " : "") + "(" + this.CustomWhereClause + ")";
            }

            // An empty result becomes null. Callers such as SortAndFilter test for null before
            // setting a RowFilter.
            return filterString == "" ? null : filterString;
        }

        /// <summary>
        /// ANDs the security filter of every DataObjectRow and nests the parentheses as it goes.
        /// Rows A, B and C give ((A) AND (B)) AND (C). Rows that return null are skipped, and the
        /// result is null when none contribute.
        /// </summary>
        private string GetRowLevelWhereClause(bool useEntityNames, bool useDbNames, bool isDataSetFilter)
        {
            string whereClause = null;
            foreach (DataObjectRow dataObjectRow in this.DataObjectRows)
            {
                string rowWhereClause = dataObjectRow.GetFilterString(useEntityNames, useDbNames, isDataSetFilter, this.IsFilterDropdown, this.DbConnect.ColumnDelimiters);
                if (rowWhereClause != null)
                {
                    if (whereClause == null)
                    {
                        whereClause = rowWhereClause;
                    }
                    else
                    {
                        whereClause = "(" + whereClause + ") AND (" + rowWhereClause + ")";
                    }
                }
            }

            return whereClause;
        }

        /// <summary>
        /// Rebuilt on every access. It gathers the distinct entity ids of all data columns and
        /// keeps the active role's row-security entry for each id that has one. The order follows
        /// HashSet enumeration rather than column order.
        /// </summary>
        protected DataObjectRow[] DataObjectRows
        {
            get
            {
                HashSet<string> entityIds = new HashSet<string>();
                foreach (DataColumn dataColumn in this.DataColumns)
                {
                    foreach (string entityId in dataColumn.EntityIds)
                    {
                        entityIds.Add(entityId);
                    }
                }
                List<DataObjectRow> dataObjectRows = new List<DataObjectRow>();
                foreach (string entityId in entityIds)
                {
                    DataObjectRow dataObjectRow = this.pageInfo.SetupData.Roles.ActiveRole.Security.DataObjectRows.GetDataObjectRowByEntityId(entityId);
                    if (dataObjectRow != null)
                    {
                        dataObjectRows.Add(dataObjectRow);
                    }
                }
                return dataObjectRows.ToArray();
            }
        }


        /// <summary>
        /// ANDs the filter text of each tenant that applies, with no extra parentheses. The data
        /// source of the first data column is used as this object's source when cross-source
        /// tenants are ignored, and -1 when there are no columns.
        /// </summary>
        private string GetTenantWhereClause(bool useEntityNames, bool useDbNames, bool isDataSetFilter, bool useColumnDelimiters, bool setColumnAlias, bool addSchema = false)
        {
            // Dev Note: Can't filter the dropdown objects on tenpancy since we don't nesserarily know the linkage columns
            // THough we can grab that info if it's contained in the Report.CurrentTenants
            int currentDataSourceId = this.DataColumns.Count == 0 ? -1 : this.DataColumns[0].GetDataSourceId();
            StringBuilder whereClauseBuilder = new StringBuilder("");
            // Filter dropdown objects and parameter dropdowns return an empty string unless the
            // FilterDropdownObjectTenancy setting is on.
            if (this.IsFilterDropdownObject || this.isParameterDropdown)
            {
                if (!pageInfo.SetupData.General.FilterDropdownObjectTenancy)
                {
                    return whereClauseBuilder.ToString(); ;
                }
            }

            // A filter dropdown uses the report's tenants when the report has at least as many as
            // the object, otherwise its own. Other objects use their own tenants. Example: a
            // report with 2 tenants and an object with 1 uses the report's 2. pageInfo.Report is
            // read only in the dropdown case.
            foreach (EntityTenant tenant in this.IsFilterDropdown && this.pageInfo.Report.Tenants.Count >= this.Tenants.Count ? this.pageInfo.Report.Tenants : this.Tenants)
            {

                if (!this.pageInfo.SetupData.IgnoreCrossSourceTenants || this.pageInfo.SetupData.Entities.GetEntity(tenant.EntityName).DataSourceId == currentDataSourceId)
                {
                    // A parameter dropdown skips a tenant unless some data column lists the
                    // tenant's entity among its entity names.
                    if (this.IsParameterDropdown && !DataColumns.Exists(c => c.EntityNames.Contains(tenant.EntityName)))
                    {
                        logger.Info($"Tenant {tenant.EntityName} does not apply to the parameter dropdown and is ignored");
                        continue;
                    }

                    // A filter dropdown also needs a data column whose main entity is the tenant's
                    // entity. Other objects include every tenant that passed the data source
                    // check.
                    bool tenantExists = this.DataColumns.Exists(c => c.EntityName == tenant.EntityName);
                    if (tenantExists || !IsFilterDropdown)
                    {
                        string tenantWhereClause = tenant.GetFilterString(useEntityNames, useDbNames, isDataSetFilter, useColumnDelimiters, this.IsFilterDropdown, this.DbConnect, this.Joins, setColumnAlias, addSchema);
                        if (whereClauseBuilder.Length > 0)
                        {
                            whereClauseBuilder.Append(" AND ");
                        }
                        whereClauseBuilder.Append(tenantWhereClause);
                    }

                }
                else
                {
                    logger.Warn($"Tenant {tenant.EntityName} is cross-source and ignored");
                }
            }
            return whereClauseBuilder.ToString();
        }

        /// <summary>
        /// Rebuilt on each access. It takes the distinct entity names of all data columns in
        /// first-seen order and collects every tenant defined on those entities, looking each
        /// entity up by mnemonic name.
        /// </summary>
        protected EntityTenantCollection Tenants
        {
            get
            {
                List<string> entityNames = new List<string>();
                foreach (DataColumn dataColumn in this.DataColumns)
                {
                    foreach (string entityName in dataColumn.EntityNames)
                    {
                        if (!entityNames.Contains(entityName))
                        {
                            entityNames.Add(entityName);
                        }
                    }
                }
                EntityTenantCollection entityTenantCollection = new EntityTenantCollection();

                foreach (string entityName in entityNames)
                {
                    foreach (EntityTenant entityTenant in GetEntity(entityName, false).Tenants)
                    {
                        entityTenantCollection.Add(entityTenant);
                    }
                }
                return entityTenantCollection;
            }
        }

        /// <summary>
        /// Returns an empty string for objects that are not transforms and for in-memory DataSet
        /// filters. Otherwise the transform builds the clause from the data columns and filters.
        /// </summary>
        private string GetTransformFieldsWhereClause(bool useEntityNames, bool useDbNames, bool isDataSetFilter)
        {
            if (!this.IsTransform | isDataSetFilter)
            {
                return "";
            }

            return DataTransform.GetObject(pageInfo, this.BaseDataObjectName).GetTransformFieldsWhereClause(this.DataColumns, this.Filters, this.DbConnect);
        }

        /// <summary>
        /// Transform objects take their sort from the transform unless preTransform is false.
        /// Otherwise each sort becomes "name ASC" or "name DESC", and the terms are joined with ",
        /// ".
        /// </summary>
        public string GetSortString(bool useEntityNames, bool useDbNames = false, bool addDelimiters = false, bool setColumnAlias = false, bool addSchema = false, bool preTransform = true, bool isFilterDropdown = false)
        {
            if (this.IsTransform & preTransform)
            {
                return DataTransform.GetObject(pageInfo, this.BaseDataObjectName).GetSortString(useEntityNames, useDbNames, addDelimiters, this.DbConnect);
            }

            string prefix = addDelimiters ? "\"" : "";
            string suffix = addDelimiters ? "\"" : "";
            string sortString = "";
            foreach (Sort sort in this.Sorts)
            {
                string ss;
                if (sort.IsFormula)
                {
                    // The first formula sort that cannot be translated ends the loop. Sorts before
                    // it are kept and later ones are dropped. Example: sorts A, F and B, with F
                    // untranslatable, give only A's term.
                    if (!sort.CanTranslateFormulaToSql())
                    {
                        break; //Cannot execute these functions in SQL Server DB views. Do not process any further sorts.
                    }
                    ss = sort.GetFormulaSqlString(this.DbConnect, useEntityNames, useDbNames, isFilterDropdown, addDelimiters);
                }
                else
                {
                    ss = sort.GetSqlSortName(sort.SortText, useEntityNames, useDbNames, this.DbConnect, isFilterDropdown);
                    // Double-quote delimiters are added only around plain sort names. Formula SQL
                    // receives the addDelimiters flag and handles quoting itself.
                    ss = prefix + ss + suffix;
                }
                sortString += (sortString != "" ? ", " : "") + ss + (sort.AscendingFlag ? " ASC" : " DESC");
            }
            // Null rather than an empty string, so callers can skip setting a DataView sort.
            return sortString == "" ? null : sortString;
        }

        /// <summary>
        /// Looks the column up by mnemonic and returns its entity-qualified alias name, quoted with
        /// the delimiters of a fresh DbConnect.
        /// </summary>
        protected string GetSQLFieldString(String mnemonicName)
        {
            EntityColumn column = pageInfo.SetupData.Entities.GetColumn(mnemonicName, false);
            return column.GetEntity().GetEntityAndColumnAliasName(column.ActualName, this.DbConnect.ColumnDelimiters, false);
        }

        /// <summary>
        /// Returns the first sort whose SortText matches exactly, using a case-sensitive
        /// comparison, or null when none does.
        /// </summary>
        public Sort GetSort(string sortName)
        {
            foreach (Sort sort in this.Sorts)
            {
                if (sort.SortText == sortName)
                {
                    return sort;
                }
            }
            return null;
        }



        /// <summary>
        /// This method is used when returning data for the ExecuteSql api call to make sure the result set contains all the columns expected
        /// </summary>
        public void VerifyColumns(DataTable dt)
        {
            // Names come from GetAllColumnNames and are database column names without entity
            // prefixes. Columns added here are string-typed, and existing rows read DBNull in
            // them.
            foreach (string columnName in GetAllColumnNames())
            {
                if (!dt.Columns.Contains(columnName))
                {
                    dt.Columns.Add(columnName);
                }
            }
        }

        /// <summary>
        /// For local access, the subclass's GetObjectNames runs and objectType, dbType and
        /// dataConnStr are not passed on. For remote access, these arguments go to a
        /// ReportScheduler call instead.
        /// </summary>
        public string[] GetObjectNamesBase(string objectType, string dbType, string dataConnStr, bool checkReturnType = true)
        {
            if (!this.pageInfo.IsAccessDataSourcesRemotely)
            {
                return this.GetObjectNames(checkReturnType, true);
            }
            var scheduler = new ReportScheduler(this.pageInfo, true);
            return scheduler.GetDataSourceObjectNames(objectType, dbType, dataConnStr, checkReturnType);
        }
        public virtual string[] GetObjectNames(bool checkReturnType = true, bool useSchemaname = true)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Reads remotely only when remote access is on and the entity's effective schema access
        /// type is Datasource. Any other type is read locally even when remote access is on.
        /// </summary>
        public DataTable GetEntityColumnsBase(string entityName, bool includeEntityName, bool isDbName, bool getActualNames = false)
        {
            if (!this.pageInfo.IsAccessDataSourcesRemotely || this.pageInfo.SetupData.Entities.GetEntity(entityName, isDbName).GetEffectiveSchemaAccessType(getActualNames) != wrSchemaAccessType.Datasource)
            {
                return this.GetEntityColumns(entityName, includeEntityName, isDbName, getActualNames);
            }
            var scheduler = new ReportScheduler(this.pageInfo, true);
            return scheduler.GetEntityColumns(entityName, includeEntityName, isDbName, getActualNames);
        }
        
        public virtual DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames = false)
        {
            throw new System.NotImplementedException();
        }

        public virtual PrimaryKeyInfoCollection GetPrimaryKeyColumnInfo()
        {
            throw new System.NotImplementedException();
        }

        public virtual ForeignKeyInfoCollection GetForeignKeyColumnInfo()
        {
            throw new System.NotImplementedException();
        }

        public virtual void WriteXmlSchema(string entityName, bool includeEntityName, bool isDbName)
        {
            throw new System.NotImplementedException();
        }

        public virtual string DateFormat
        {
            get { throw new System.NotImplementedException(); }
        }

        public virtual DataTable GetObjectData(string entityName)
        {
            throw new System.NotImplementedException();
        }

        public virtual DataTable GetDropdownData(string columnName, string dropdownValue, int dataType, DropDownValueSearchDirection ddOptionSearchDirection, wrReportFilterSearchMode searchMethod = wrReportFilterSearchMode.StartsWith)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Capability defaults for subclasses: filter dropdowns allowed, range selection and row
        /// limits not.
        /// </summary>
        public virtual bool CanFilterDropdown
        {
            get { return true; }
        }

        public virtual bool CanRangeSelect
        {
            get { return false; }
        }

        public virtual bool CanRowLimit
        {
            get { return false; }
        }

        /// <summary>
        /// Resolves the entity mnemonic to its database name without delimiters. forFilterDropdown
        /// is passed through to GetDbFromMnemonic.
        /// </summary>
        public virtual string GetTableName(string entityName, bool forSchema = false, bool forFilterDropdown = false)
        {
            return this.pageInfo.GetDbFromMnemonic(entityName, null, false, forFilterDropdown);
        }

        /// <summary>
        /// Builds a new DbConnect on every read. Assignments to this property do not change what
        /// later reads return unless a subclass overrides it.
        /// </summary>
        public virtual DbConnect DbConnect
        {
            get { return new DbConnect(this.pageInfo, null, null); }
            set { ; }
        }

        /// <summary>
        /// Get array full mnemonic name for each data column that is requested
        /// </summary>
        /// <param name="onlyColumnNames">if this is set to true, return only the column names using DataColumns[i].ColumnName</param>
        /// <returns></returns>
        public string[] GetDataColumnsArray(bool onlyColumnNames = false)
        {
            // Returns null, not an empty array, when there are no data columns. Without
            // onlyColumnNames each entry is the base name plus a dot plus the column name; for
            // example, base Orders and column Amount give Orders.Amount.
            if (this.DataColumns != null && this.DataColumns.Count > 0)
            {
                string[] dataColumnArray = new string[this.DataColumns.Count];
                for (int i = 0; i < this.DataColumns.Count; ++i)
                {
                    if (onlyColumnNames)
                    {
                        dataColumnArray[i] = this.DataColumns[i].ColumnName;
                    }
                    else
                    {
                        dataColumnArray[i] = string.Format("{0}.{1}", this.BaseDataObjectName, this.DataColumns[i].ColumnName);
                    }
                }
                return dataColumnArray;
            }
            return null;
        }

        /// <summary>
        /// Reads actual_name from each row of the entity's schema table, asking for actual names.
        /// The array has exactly one entry per schema row.
        /// </summary>
        public string[] GetEntityColumnNames(string objectName, bool isDbName = true)
        {
            string[] columnNames = null;
            DataTable dt = this.GetEntityColumnsBase(objectName, false, isDbName, true);
            columnNames = new string[dt.Rows.Count];
            int rowIdx = -1;
            foreach (DataRow dr in dt.Rows)
            {
                columnNames[++rowIdx] = dr["actual_name"].ToString();
            }
            return columnNames;
        }

        /// <summary>
        /// Creates one EntityColumn per schema row, each bound to the entity's Name. The entity
        /// lookup must succeed, since entity.Name is read for every row.
        /// </summary>
        public EntityColumn[] GetEntityColumnData(string objectName, bool isDbName = true)
        {
            Entity entity = this.GetEntity(objectName, isDbName);
            DataTable dt = this.GetEntityColumnsBase(objectName, false, isDbName, true);
            EntityColumn[] columnData = new EntityColumn[dt.Rows.Count];
            int rowIdx = -1;
            foreach (DataRow dr in dt.Rows)
            {
                columnData[++rowIdx] = new EntityColumn(pageInfo, entity.Name, dr);
            }
            return columnData;
        }

        /// <summary>
        /// Quotes each entity parameter's current value as a SQL string literal and doubles single
        /// quotes, then joins the literals with commas. Values 5 and it's give '5','it''s'. A
        /// parameter missing from setup contributes ''.
        /// </summary>
        protected string GetParamString(Entity entity)
        {
            string s = "";
            foreach (EntityParameter entityParameter in entity.Parameters)
            {
                Parameter parameter = pageInfo.SetupData.Parameters.GetItem(entityParameter.Id, true);
                s += (s == "" ? "" : ",") + "'" + (parameter == null ? "" : string.Concat(parameter.Value).Replace("'", "''")) + "'";
            }
            return s;
        }

        /// <summary>
        /// Converts the first table of a dropdown query into the shape the dropdown list needs. The
        /// value column is found by full mnemonic first, then by column name, and finally falls
        /// back to Column1.
        /// </summary>
        protected DataTable FormatDataForFilterList(DataSet ds, int dataType, bool resort = false)
        {
            DataTable filterListDataTable = ds.Tables[0];
            string dataColumn = filterListDataTable.Columns.Contains(this.DropdownInfo.fullMnemonicName) ? this.DropdownInfo.fullMnemonicName : this.DropdownInfo.colName;
            if (!filterListDataTable.Columns.Contains(dataColumn))
            {
                dataColumn = "Column1";
            }
            // Resorting happens only on request, and only when the column came back as text for a
            // non-string filter type or when the type is Guid. Rows are copied into a clone whose
            // column has the real type and then sorted; for integers this puts "10" after "9"
            // rather than before. Types not listed in the switch keep the original column type.
            // Any failure is logged and the unsorted original table is kept, because
            // filterListDataTable is replaced only on success.
            if (resort)
            {
                if ((filterListDataTable.Columns[dataColumn].DataType == typeof(string) && dataType != (int)wrDataObjectFilterDataType.String) || dataType == (int)wrDataObjectFilterDataType.Guid)
                {
                    try
                    {
                        DataTable tempDt = filterListDataTable.Clone();
                        System.Data.DataColumn tempDc = tempDt.Columns[dataColumn];

                        switch (dataType)
                        {
                            case (int)wrDataObjectFilterDataType.Date:
                            case (int)wrDataObjectFilterDataType.DateTimeOffset:
                                tempDc.DataType = typeof(DateTime);
                                break;
                            case (int)wrDataObjectFilterDataType.Integer:
                                tempDc.DataType = typeof(int);
                                break;
                            case (int)wrDataObjectFilterDataType.Decimal:
                            case (int)wrDataObjectFilterDataType.Currency:
                            case (int)wrDataObjectFilterDataType.FormattedNumber:
                                tempDc.DataType = typeof(double);
                                break;
                            case (int)wrDataObjectFilterDataType.Guid:
                                tempDc.DataType = typeof(System.Guid);
                                break;
                            case (int)wrDataObjectFilterDataType.Boolean:
                                tempDc.DataType = typeof(bool);
                                break;
                        }
                        // ImportRow converts each value to the clone's new column type. A value
                        // that does not convert ends the resort through the catch below.
                        foreach (DataRow dr in filterListDataTable.Rows)
                        {
                            tempDt.ImportRow(dr);
                        }
                        DataView tempDataView = tempDt.DefaultView;
                        tempDataView.Sort = dataColumn;
                        filterListDataTable = tempDataView.ToTable();
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error resorting dropdown data", ex);
                    }
                }
            }

            DataTable ddDt = new DataTable();
            // A parameter dropdown returns one text column per data column, copying each row's
            // values as strings. Every data column name must exist in the source table, or the row
            // indexer throws.
            if (isParameterDropdown)
            {
                foreach(var dataColumn2 in DataColumns)
                {
                    ddDt.Columns.Add(dataColumn2.ColumnName);
                }

                foreach (DataRow sourceRow in filterListDataTable.Rows)
                {
                    var row = ddDt.NewRow();
                    foreach(var dataColumn2 in DataColumns)
                    {
                        var value = sourceRow[dataColumn2.ColumnName];
                        row[dataColumn2.ColumnName] = value.ToString(); // when only one value is apart of the filter dropdown, convert the value to a string to match the dropdown list funnction input paarameters
                    }
                    ddDt.Rows.Add(row);
                }
                return ddDt;
            }

            // Other dropdowns return two columns: the raw value, under the full database name, and
            // "values", the display text produced by DataValue.
            ddDt.Columns.Add(this.DropdownInfo.fullDbName);
            ddDt.Columns.Add("values");
            // A single DataValue is reused for all rows. Value is assigned for each row before
            // FormattedDataValue is read, so nothing carries over between rows.
            DataValue dv = new DataValue(pageInfo, dataType);
            foreach (DataRow dr in filterListDataTable.Rows)
            {
                DataRow ddDr = ddDt.NewRow();
                object obj = dr[dataColumn];
                // DBNull becomes an empty string. DateTime values use the fixed pattern, and other
                // formattable values use invariant culture, so a double 1.5 gives "1.5" whatever
                // the server culture.
                if (obj == System.DBNull.Value)
                {
                    dv.Value = "";
                }
                else if (obj is IFormattable)
                {
                    if (obj is DateTime)
                    {
                        dv.Value = ((IFormattable)obj).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        dv.Value = ((IFormattable)obj).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    dv.Value = obj.ToString();
                }
                ddDr[0] = dv.Value;
                ddDr[1] = dv.FormattedDataValue;
                ddDt.Rows.Add(ddDr);
            }
            return ddDt;
        }

        /// <summary>
        /// Applies this object's sorts and filters to rows already fetched, along one of three
        /// paths. With no table, it adds an empty invariant-culture table that has the expected
        /// columns. With formula sorts or filters, it applies the SQL-expressible part through a
        /// DataView and then runs the formula steps. Otherwise it applies the DataView only, unless
        /// suppressSortAndFilter is set. All three paths end by renaming columns to mnemonics and
        /// writing debug data.
        /// </summary>
        protected DataSet SortAndFilter(DataSet ds, bool suppressSortAndFilter = false)
        {
            DataTable dt;
            bool hasFormulaSorts = this.Sorts.ContainsFormulaSort();
            bool hasFormulaFilters = this.Filters.ContainsFormulaFilters();

            // An empty result still gets every expected column, so later code can address the
            // columns by name. No sort or filter is applied to it.
            if (ds.Tables.Count == 0)
            {
                dt = new DataTable();
                dt.Locale = CultureInfo.InvariantCulture;
                ds.Tables.Add(dt);
                VerifyColumns(dt);
            }
            else if (hasFormulaSorts || hasFormulaFilters)
            {
                dt = ds.Tables[0];
                VerifyColumns(dt);

                // When formula sorts exist, the sort string is not used at all, and the same holds
                // for filters. The other kind still goes through the view. The filter is requested
                // with database names and isDataSetFilter set.
                string stringSort = hasFormulaSorts ? null : GetSortString(false, true, false, false, false,true);
                string stringFilter = hasFormulaFilters ? null : GetFilterString(false, true, true, false, false, false);
                if (stringFilter != null || stringSort != null)
                {

                    DataView dv = dt.DefaultView;

                    if(stringSort != null)
                    {
                        dv.Sort = stringSort;
                    }
                    if(stringFilter != null)
                    {
                        dv.RowFilter = stringFilter;
                    }

                    // ToTable produces a new table that replaces the one in ds. From here on, dt
                    // refers to that new table, and the formula steps below work on it.
                    ds.Tables.Clear();

                    dt = dv.ToTable();
                    ds.Tables.Add(dt);

                }

                // The formula filter step receives the whole Filters collection, and it runs on dt
                // whether or not a view was applied above.
                if (hasFormulaFilters)
                {
                    DataTableFormulaEvaluator.FilterDataTableByFormula(pageInfo, dt, this.Filters, false);
                }
                if (hasFormulaSorts) //Formula sorts must be performed after formula filters to account for columns added with formula filters
                {
                    DataTableFormulaEvaluator.SortDataTable(pageInfo, dt, this.Sorts, false);
                }
            }
            else
            {
                dt = ds.Tables[0];
                VerifyColumns(dt);

                if (suppressSortAndFilter == false)
                {
                    string stringSort = GetSortString(false, true, false, false, false,true);
                    string stringFilter = GetFilterString(false, true, true, false, false, false);
                    if (stringFilter != null || stringSort != null)
                    {

                        DataView dv = dt.DefaultView;
                        dv.Sort = stringSort;
                        dv.RowFilter = stringFilter;

                        ds.Tables.Clear();
                        dt = dv.ToTable();
                        ds.Tables.Add(dt);
                    }
                }
            }
            // Renaming uses pageInfo.Report, so a report must be loaded before SortAndFilter is
            // called.
            SetColumnMnemonics(dt);
            WriteDebugData(ds, false);
            return ds;
        }

        /// <summary>
        /// Converts the left value toward the right value's type so the two can be compared. Both
        /// arguments must be non-null, since GetType is called on each first. If exactly one side
        /// is the empty string, it becomes the default of the other side's type. Otherwise the left
        /// text is tried as Int64, Int32, decimal, double, 0 or 1 bool, true or false bool, string
        /// and DateTime, each accepted only when the right side already has that type. When nothing
        /// fits, both sides become strings.
        /// </summary>
        public static void ConsolidateTypeForComparison(IComparable leftElement, IComparable rightElement, out IComparable leftOut, out IComparable rightOut, bool keepLeadingZero = true)
        {
            Type leftElementType = leftElement.GetType();
            Type rightElementType = rightElement.GetType();

            // Only the string "" counts as empty here. When both sides are "", neither is changed.
            if (leftElement.Equals("") && !rightElement.Equals(""))
            {
                leftElement = ConsolidateNullType(leftElement, rightElementType);
            }
            else if (rightElement.Equals("") && !leftElement.Equals(""))
            {
                rightElement = ConsolidateNullType(rightElement, leftElementType);
            }
            else
            {
                int intLeft;
                long longLeft;
                if (Int64.TryParse(leftElement.ToString(), out longLeft) && rightElementType == typeof(Int64))
                {
                    leftElement = longLeft;
                }
                else if (Int32.TryParse(leftElement.ToString(), out intLeft) && rightElementType == typeof(Int32))
                {
                    leftElement = intLeft;
                }
                else
                {
                    decimal decimalLeft;
                    if (decimal.TryParse(leftElement.ToString(), out decimalLeft) && rightElementType == typeof(decimal))
                    {
                        // With keepLeadingZero, left text that starts with '0' turns both sides
                        // into strings. "007" against 7m then compares "007" with "7" instead of 7
                        // with 7. This also affects text such as "0.5".
                        if (!String.IsNullOrEmpty(leftElement.ToString()) && leftElement.ToString()[0] == '0' && keepLeadingZero)
                        {
                            leftElement = leftElement.ToString();
                            rightElement = rightElement.ToString();
                        }
                        else
                        {
                            leftElement = decimalLeft;
                        }

                    }
                    else
                    {
                        double doubleLeft;
                        if (double.TryParse(leftElement.ToString(), out doubleLeft) && rightElementType == typeof(double))
                        {
                            if (!String.IsNullOrEmpty(leftElement.ToString()) && leftElement.ToString()[0] == '0' && keepLeadingZero)
                            {
                                leftElement = leftElement.ToString();
                                rightElement = rightElement.ToString();
                            }
                            else
                            {
                                leftElement = doubleLeft;
                            }
                        }
                        else if ((leftElement.ToString() == "0" || leftElement.ToString() == "1") && rightElementType == typeof(bool)) //Convert to bool
                        {
                            leftElement = leftElement.ToString() == "1";
                        }
                        else
                        {
                            bool bLeft;
                            if (bool.TryParse(leftElement.ToString(), out bLeft) && rightElementType == typeof(bool))
                            {
                                leftElement = bLeft;
                            }
                            else if (rightElementType == typeof(string))
                            {
                                // When the right side is a string, only the left side is converted
                                // to text. The right side stays as it is.
                                leftElement = leftElement.ToString() ?? "";
                            }
                            else
                            {
                                DateTime dateTimeLeft;
                                if (DateTime.TryParse(leftElement.ToString(), out dateTimeLeft) && rightElementType == typeof(DateTime))
                                {
                                    leftElement = dateTimeLeft;
                                }
                                else
                                {
                                    leftElement = (leftElement.ToString() ?? "");
                                    rightElement = (rightElement.ToString() ?? "");
                                }
                            }
                        }
                    }
                }
            }
            leftOut = leftElement;
            rightOut = rightElement;
        }

        /// <summary>
        /// Returns the element unchanged when it already has the target type. Otherwise it returns
        /// the default instance for a value type (0 for int, false for bool, DateTime.MinValue for
        /// DateTime), "" for string, and throws for any other reference type.
        /// </summary>
        private static IComparable ConsolidateNullType(IComparable nullElement, Type targetType)
        {
            if (nullElement.GetType() != targetType)
            {
                //Differing types can only be Value types (e.g. int, double) and string. These will have differing initializations if SQL server sends a DBNull.
                if (targetType.IsValueType)
                {
                    return Activator.CreateInstance(targetType) as IComparable;
                }
                else if (targetType == typeof(string))
                {
                    return "";
                }
                else
                {
                    throw new Exception("Error: Could not consolidate null value " + nullElement + " to type " + targetType);
                }
            }
            return nullElement;
        }

        /// <summary>
        /// With entity names, the sort text is the column name. Without them, the first raw column
        /// name is used, replaced by the metadata column name when the sort text has metadata.
        /// Matching against dt is exact and case-sensitive, and null is returned when nothing
        /// matches.
        /// </summary>
        public static System.Data.DataColumn GetDataColumnFromSort(PageInfo pageInfo, DataTable dt, Sort sort, bool useEntityNames)
        {
            string colName;
            if (useEntityNames)
            {
                colName = sort.SortText;
            }
            else
            {
                colName = sort.ColumnNames[0];
            }

            EntityColumnMetadata metaData = pageInfo.SetupData.Entities.GetColumnMetaData(sort.SortText);
            if (!useEntityNames && metaData != null)
            {
                colName = metaData.ColumnName;
            }

            foreach (System.Data.DataColumn dc in dt.Columns)
            {
                if (dc.ColumnName == colName)
                {
                    return dc;
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps the table in a new DataSet. The table must not already belong to another DataSet,
        /// since Tables.Add throws in that case.
        /// </summary>
        protected void WriteDebugData(DataTable dt, bool isAdminSchema = false)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            WriteDebugData(ds,isAdminSchema);
        }

        /// <summary>
        /// Admin schema data is written unconditionally, and the method returns at once. Otherwise
        /// data is written when debugging is on, XML is generated when client debugging is on, and
        /// both can happen in one call.
        /// </summary>
        protected void WriteDebugData(DataSet ds, bool isAdminSchema = false)
        {
            if (isAdminSchema)
            {
                QuaneVo.Api.Common.Debug.WriteData(pageInfo, ds);
                return;
            }
            if (pageInfo.SetupData.General.IsDebugging)
            {
                QuaneVo.Api.Common.Debug.WriteData(pageInfo, ds);
            }
            if (pageInfo.SetupData.IsClientDebugging)
            {
                QuaneVo.Api.Common.Debug.GenerateXmlData(pageInfo, ds);
            }
        }

        /// <summary>
        /// Prefixes column_name and actual_name in every row; for example, entity Orders and column
        /// Amount give Orders.Amount. A second call adds a second prefix.
        /// </summary>
        protected void AddEntityNameToEntityColumns(string entityName, DataTable dt)
        {
            foreach (DataRow dr in dt.Rows)
            {
                dr["column_name"] = string.Format("{0}.{1}", entityName, dr["column_name"]);
                dr["actual_name"] = string.Format("{0}.{1}", entityName, dr["actual_name"]);

            }
        }

        /// <summary>
        /// Renames each result column whose actual name, qualified with the base entity, is known
        /// to the report's entity columns, using that column's full mnemonic. Unmatched columns
        /// keep their names. pageInfo.Report must be set.
        /// </summary>
        protected void SetColumnMnemonics(DataTable dataDt)
        {
            foreach (System.Data.DataColumn dc in dataDt.Columns)
            {
                string mnemonicKeyName = string.Format("{0}.{1}", this.BaseDataObjectName, dc.ColumnName); //actual mnemonics are saved Entityname.EntityColumn[n] on the report, no schema or table
                EntityColumn entityColumn = pageInfo.Report.Entities.EntityColumns.GetColumnByActualName(mnemonicKeyName);
                if (entityColumn != null)
                {
                    dc.ColumnName = entityColumn.FullName;
                }
            }
        }

        /// <summary>
        /// Throws when the schema table has no rows. An empty schema is treated as an invalid
        /// entity.
        /// </summary>
        protected void ValidateObject(string entityName, DataTable dt)
        {
            if (dt.Rows.Count == 0)
            {
                throw new Exception("The entity [" + entityName + "] is invalid or does not contain any data fields.");
            }
        }

        /// <summary>
        /// Passes the data columns, the sorts and the fetched DataSet to the base entity's
        /// transform and returns what the transform produces.
        /// </summary>
        protected DataSet ApplyTransform(DataSet sourceDs)
        {
            return DataTransform.GetObject(pageInfo, this.BaseDataObjectName).ApplyTransform(this.DataColumns, this.Sorts, sourceDs);
        }

        protected Entity GetEntity(string entityName, bool isDbName)
        {
            return pageInfo.SetupData.Entities.GetEntity(entityName, isDbName);
        }

        /// <summary>
        /// Joins the effective schema and dbName with no separator in between.
        /// </summary>
        protected string GetSchemaDbName(Entity entity, string dbName, bool filterDropdown = false)
        {
            return string.Format("{0}{1}", entity.GetEffectiveSchema(filterDropdown), dbName);
        }

        /// <summary>
        /// Sets this object up as a dropdown over a whole entity, and the order of steps matters.
        /// sqlTenantStr is built while the old base name is still set and before filterStr exists.
        /// filterStr is computed last with the new base name, and after that GetFilterString
        /// returns it unchanged.
        /// </summary>
        protected void CreateDropdownInfo(string entityName)
        {
            this.DropdownInfo = new DropdownInfo();
            // Built with delimiters and column aliases but without database names, for use inside
            // SQL.
            this.DropdownInfo.sqlTenantStr = this.GetFilterString(false, false, false, true, true);
            this.BaseDataObjectName = entityName;
            this.DropdownInfo.tableName = this.GetTableName(this.BaseDataObjectName, false, true);
            Entity entity = pageInfo.SetupData.Entities.GetEntity(this.BaseDataObjectName);
            this.DropdownInfo.schemaTableName = this.GetSchemaDbName(entity, this.DropdownInfo.tableName,true); // explicitly set this to be true since this condition is always for filter dropdowns
            this.DropdownInfo.objectId = entity.Id;
            // This call runs the full filter logic, because filterStr is still null at this point.
            // Its result then fixes all later GetFilterString results.
            this.DropdownInfo.filterStr = this.GetFilterString(false, true, true);
        }

        /// <summary>
        /// Sets this object up to list the values of one column or formula, narrowed by the typed
        /// text. Without hasFilterDependency, existing filters are cleared so only the search
        /// filter remains. With it, earlier dependent filters stay and the search filter is
        /// appended last, which is the position GetFilterString leaves out of its key-subquery
        /// rewrite.
        /// </summary>
        protected void CreateDropdownInfo(string columnText, string dropdownValue, int dataType, bool isDataSetFilter, bool hasFilterDependency = false, bool addSchema = false, wrReportFilterSearchMode searchMode = wrReportFilterSearchMode.StartsWith, DropDownValueSearchDirection ddOptionSearchDirection = DropDownValueSearchDirection.After)
        {
            logger.DebugFormat("CreateDropdownInfo: filterName={0} filterValue={1}", columnText, dropdownValue);

            this.DropdownInfo = new DropdownInfo();

            // Data columns and sorts are not cleared here. Anything already in them is kept
            // alongside the dropdown column.
            if (!hasFilterDependency)
            {
                this.Filters.Clear();
            }

            Filter filter = new Filter(pageInfo, dataType);
            filter.FilterText = columnText;
            if (filter.IsFormula)
            {
                filter.CreateFormula();
            }

            // When the filter can be translated to SQL, the column text itself becomes the data
            // column. Otherwise each entity column the filter references is added.
            if (filter.CanTranslateFormulaToSql())
            {
                this.DataColumns.Add(new DataColumn(this.pageInfo, columnText));
            }
            else
            {
                foreach (EntityColumn column in filter.EntityColumns)
                {
                    this.DataColumns.Add(new DataColumn(this.pageInfo, column.FullName));
                }
            }
            // Computed before the search filter is added. It therefore holds security, tenancy and
            // any kept dependent filters, but not the typed-text condition.
            this.DropdownInfo.sqlTenantStr = this.GetFilterString(false, false, false, true, true);

            bool isTime = dataType == (int)wrDataObjectFilterDataType.DateTimeOffset || dataType == (int)wrDataObjectFilterDataType.Date || dataType == (int)wrDataObjectFilterDataType.Time;
            // Contains is used only in Contains search mode, with non-empty text, on non-date and
            // non-time types. Otherwise Before gives <= and After gives >=. Typing M with After
            // lists values from M onward.
            bool contained = searchMode == wrReportFilterSearchMode.Contains && dropdownValue != string.Empty && !isTime;

            filter.Value = dropdownValue;
            if (contained)
            {
                filter.Operator = wrFilterOperator.Contains;
            }
            else if (ddOptionSearchDirection == DropDownValueSearchDirection.Before)
            {
                filter.Operator = wrFilterOperator.LessThanOrEqualTo;
            }
            else if (ddOptionSearchDirection == DropDownValueSearchDirection.After)
            {
                filter.Operator = wrFilterOperator.GreaterThanOrEqualTo;
            }
            // Guid overrides the direction: blank text matches any non-empty value and other text
            // matches exactly. Boolean keeps the direction operator but clears the value.
            switch (dataType)
            {
                case (int)wrDataObjectFilterDataType.Guid:
                    if (!contained)
                    {
                        filter.Operator = dropdownValue.Trim() == string.Empty ? wrFilterOperator.NotEmpty : wrFilterOperator.EqualTo;
                    }
                    break;

                case (int)wrDataObjectFilterDataType.Boolean:
                    filter.Value = "";
                    break;

            }

            filter.AndOrWithNext = wrFilterAndOrWithNext.And; //Ensure this is true to account for private filters potentially having "OR" flagged in Genie


            this.Filters.Add(filter);

            // Filters touching at most one entity need no joins. For a formula with no entity, the
            // base comes from the first column of the report's first entity.
            if (filter.Entities.Count <= 1)
            {
                string fullMnemonicName;
                if (filter.IsFormula)
                {
                    if (filter.Entities.Count == 0) //Entity count will be zero for constans in formulas such as {Formula:= "Hi"}
                    {
                        fullMnemonicName = pageInfo.Report.Entities[0].Columns[0].FullName; //This guarantees entitiy 0 will have at least one column
                    }
                    else
                    { 
                        fullMnemonicName = filter.EntityColumns[0].FullName;
                    }
                }
                else
                {
                    fullMnemonicName = columnText;
                }

                this.BaseDataObjectName = Common.Utilities.GetEntityName(fullMnemonicName);
                this.DropdownInfo.tableName = this.GetTableName(this.BaseDataObjectName, false, true);
                Entity entity = pageInfo.SetupData.Entities.GetEntity(this.BaseDataObjectName);
                this.DropdownInfo.schemaTableName = this.GetSchemaDbName(entity, this.DropdownInfo.tableName, true);
                // For a transform column, the dropdown reads the transform table's column, with
                // its own mnemonic, column name and delimited database name.
                if (entity.IsTransformColumn(columnText))
                {
                    this.DropdownInfo.fullMnemonicName = entity.Transform.GetTransformTableColumnMnemonicName(columnText);
                    this.DropdownInfo.colName = Common.Utilities.GetColumnName(this.DropdownInfo.fullMnemonicName);
                    this.DropdownInfo.fullDbName = pageInfo.GetDbFromMnemonic(this.DropdownInfo.fullMnemonicName, this.DbConnect.ColumnDelimiters, true, false);
                }
                else
                {
                    this.DropdownInfo.fullMnemonicName = columnText;
                    // For a formula, colName holds the formula's SQL text. For a plain column, it
                    // holds the column part of the database name.
                    this.DropdownInfo.colName = filter.IsFormula ? filter.GetFormulaSqlString(this.DbConnect, false, false, false, true, true) : Common.Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(this.DropdownInfo.fullMnemonicName, null, true, true));

                    this.DropdownInfo.fullDbName = pageInfo.GetDbFromMnemonic(this.DropdownInfo.fullMnemonicName, this.DbConnect.ColumnDelimiters, true, true);
                }

                this.DropdownInfo.objectId = entity.Id;
            }
            else // Joins are necessary
            {
                // With several entities, the entity of the first referenced column becomes the
                // base. A join path over all filter entities is computed from the full join graph
                // and replaces Joins. With hasFilterDependency the existing joins are kept, and
                // ValidateJoinOrder runs in both cases.
                this.BaseDataObjectName = Common.Utilities.GetEntityName(filter.EntityColumns[0].FullName);
                this.DropdownInfo.fullMnemonicName = columnText;
                this.DropdownInfo.tableName = this.GetTableName(this.BaseDataObjectName, false, true);
                Entity entity = pageInfo.SetupData.Entities.GetEntity(this.BaseDataObjectName);
                this.DropdownInfo.schemaTableName = this.GetSchemaDbName(entity, this.DropdownInfo.tableName, true);
                this.DropdownInfo.colName = Common.Utilities.GetColumnName(pageInfo.GetDbFromMnemonic(this.DropdownInfo.fullMnemonicName, null, true, true));
                this.DropdownInfo.fullDbName = pageInfo.GetDbFromMnemonic(this.DropdownInfo.fullMnemonicName, this.DbConnect.ColumnDelimiters, true, true);
                this.DropdownInfo.objectId = entity.Id;
                if (!hasFilterDependency)
                {
                ReportEntityCollection entityCollection = new ReportEntityCollection(pageInfo);
                entityCollection.AddRange(filter.Entities);
                // The graph is generated on every call from pageInfo alone. Only the filter's
                // entities are passed in to pick a path.
                Graph<Join> g = ReportJoinCollection.GenerateEntityJoinGraph(pageInfo: pageInfo);
                this.joinCollection = ReportJoinCollection.GetJoinPathway(pageInfo: pageInfo, entities: entityCollection, graph: g);
                }
                this.Joins.ValidateJoinOrder(this.BaseDataObjectName);
            }

            // The stored filter includes the new search filter. A DataSet filter uses database
            // names only. A SQL filter uses entity and database names with this class's
            // SetColumnAlias and the addSchema argument.
            this.DropdownInfo.filterStr = isDataSetFilter ? this.GetFilterString(false, true, true, false, false, false, false, hasFilterDependency) :
                    this.GetFilterString(true, true, false, false, this.SetColumnAlias, addSchema, false, hasFilterDependency);

            this.DropdownInfo.sqlFilterValue = filter.GetSqlCompareValue(false, true, null).Item1; //Do not encode parameters used for various dropdown search methods.

            // Adds a sort on the dropdown column only if none exists, so the values come back
            // ordered by it.
            if (!this.Sorts.Exists(x => x.SortText == this.DropdownInfo.fullMnemonicName))
            {
                this.Sorts.Add(new Sort(pageInfo, this.DropdownInfo.fullMnemonicName));
            }

            //if sorted in descending order, reverse order of sort for effective last 10 to be calculated, gets reversed back when setting the items
            if (ddOptionSearchDirection == DropDownValueSearchDirection.Before)
            {
                // The last sort gets the opposite of the first sort's direction. When the dropdown
                // sort is the only sort and is ascending, Before makes it descending.
                this.Sorts[this.Sorts.Count - 1].AscendingFlag = !this.Sorts[0].AscendingFlag;
            }
        }

        /// <summary>
        /// Returns an empty table with the six columns every schema method fills: two name columns,
        /// the data_type text, and integer length, precision and scale.
        /// </summary>
        public static DataTable GetEntityColumnsSchema()
        {
            DataTable dt = new DataTable("EntityColumns")
            {
                Columns =
                {
                    {"column_name", typeof(string)},
                    {"actual_name", typeof(string)},
                    {"data_type", typeof(string)},
                    { "data_length", typeof(int) },
                    { "numeric_precision", typeof(int) },
                    { "numeric_scale", typeof(int) }
                }
            };
            return dt;
        }

        /// <summary>
        /// With remote access, the test is forwarded to the scheduler. Locally, TestConnection runs
        /// against this object's own settings first. If a statement is given, a new MDX object (for
        /// msolap) or SQL statement object, built from the passed dbType and dataConnStr, then
        /// tests it.
        /// </summary>
        public virtual void TestDataSourceConnection(string dbType, string dataConnStr, string sqlStmt = null)
        {
            if (pageInfo.IsAccessDataSourcesRemotely)
            {
                ReportScheduler rs = new ReportScheduler(pageInfo, true);
                rs.TestDataSourceConnection(dbType, dataConnStr, sqlStmt);
            }
            else
            {
                TestConnection();

                if (sqlStmt != null)
                {
                    if (dbType == "msolap")
                        (new OlapMdxStmt(pageInfo, dbType, dataConnStr)).TestSql(sqlStmt);
                    else
                        (new SqlSqlStmt(pageInfo, dbType, dataConnStr)).TestSql(sqlStmt);
                }
            }
        }

        public virtual void TestConnection()
        {
            throw new System.NotImplementedException();
        }

        public virtual string TestSql(string sqlStmt)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// When the entity has column metadata, each row's column_name is replaced by its mnemonic.
        /// Metadata columns whose source is not Data are appended as extra rows, with length,
        /// precision and scale left as DBNull. SortSchema then orders the result.
        /// </summary>
        protected DataTable SetColumnMnemonicsAndSort(string entityName, DataTable schemaDt, bool sortByActual = false)
        {
            Entity entity = pageInfo.SetupData.Entities.GetEntity(entityName, false);
            if (entity.ColumnMetadatas.Count > 0)
            {
                foreach (DataRow dr in schemaDt.Rows)
                {
                    dr["column_name"] = entity.ColumnMetadatas.GetColumnMnemonic(dr["column_name"].ToString());
                }
                foreach (EntityColumnMetadata entityColumnData in entity.ColumnMetadatas.Items)
                {
                    if (entityColumnData.ColumnSource != EntityColumnSource.Data)
                    {
                        DataRow dr = schemaDt.NewRow();
                        dr["column_name"] = entityColumnData.MnemonicName;
                        dr["actual_name"] = entityColumnData.ColumnName;
                        dr["data_type"] = entityColumnData.ColumnType;
                        schemaDt.Rows.Add(dr);
                    }
                }
            }
            return SortSchema(schemaDt, entity, sortByActual);
        }

        /// <summary>
        /// The sorted-once shortcut is skipped only when a report object is active and the mode is
        /// ExecuteSql. When the report defines OnDataFieldsRetrieved, the event's result replaces
        /// the table through an as cast, so a result that is not a DataTable comes back as null.
        /// Otherwise the rows are sorted by actual_name or column_name.
        /// </summary>
        private DataTable SortSchema(DataTable schemaDt,Entity entity, bool sortByActual)
        {
            ReportObject reportObject = pageInfo.ReportObjectFactory.Active;
            if (reportObject == null || pageInfo.FunctionMode != FunctionMode.ExecuteSql)//general setting, not needed for Execute SQL
            {

                if (this.dataFieldsHaveBeenSorted)
                {
                    return schemaDt;
                }
            }
            // Both branches set dataFieldsHaveBeenSorted, so later calls outside ExecuteSql return
            // their input as is.
            if (reportObject != null && reportObject.ServerEvents.IsEventDefined(ServerEventType.OnDataFieldsRetrieved))
            {
                dataFieldsHaveBeenSorted = true; // if this onDataFieldsRetrieved event is used in an expression using the fields in the prompt designed layout (such as on the Fields by btw function), this could potentially end up in an infinite loop since this event is called in that function and if sorting is not disabled here, we would end up calling the prompt designed layout again
                return reportObject.ServerEvents.Execute(ServerEventType.OnDataFieldsRetrieved, schemaDt, new object[] { schemaDt, entity, this }) as DataTable;
            }
            else
            {
                DataView dv = schemaDt.DefaultView;
                dv.Sort = sortByActual ? "actual_name" : "column_name";
                dataFieldsHaveBeenSorted = true;
                return dv.ToTable();
            }
        }

        /// <summary>
        /// Sets every table in the DataSet to invariant culture and returns the same DataSet
        /// instance.
        /// </summary>
        public DataSet SetToInvariantCulture(DataSet ds)
        {
            foreach (var c in ds.Tables)
            {
                ((DataTable)c).Locale = CultureInfo.InvariantCulture;
            }
            return ds;
        }

        public static DataTable GetNewInvariantCultureDataTable()
        {
            return GetNewInvariantCultureDataTable((string)null);
        }

        /// <summary>
        /// Creates an invariant-culture table and assigns the name only when it is non-empty.
        /// Otherwise DataTable keeps its default name.
        /// </summary>
        public static DataTable GetNewInvariantCultureDataTable(string tableName)
        {
            DataTable dt = new DataTable();
            dt.Locale = CultureInfo.InvariantCulture;
            if (!String.IsNullOrEmpty(tableName))
            {
                dt.TableName = tableName;
            }
            return dt;
        }

        /// <summary>
        /// Builds schema rows purely from column metadata, without querying a database. column_name
        /// falls back to the actual column name when the mnemonic is blank, and all sizes are 0.
        /// Throws when the entity has no metadata.
        /// </summary>
        protected DataTable GetSchemaFromMetadata(string entityName, bool sortByActual = false, bool isDbName = false)
        {
            Entity entity = pageInfo.SetupData.Entities.GetEntity(entityName, isDbName);
            if (entity.ColumnMetadatas.Count <= 0)
            {
                throw new Common.WrNoMetadataColumnsDefinedException(String.Format("There are no metadata columns defined on Entity with ID \"{0}\", so its fields cannot be accessed from the DataFields control.  Please add metadata for all columns in the data object.", entity.Id));
            }

            DataTable schemaDt = GetEntityColumnsSchema();

            foreach (EntityColumnMetadata entityColumnData in entity.ColumnMetadatas.Items)
            {
                DataRow dr = schemaDt.NewRow();
                dr["actual_name"] = entityColumnData.ColumnName;
                dr["column_name"] = String.IsNullOrWhiteSpace(entityColumnData.MnemonicName) ? entityColumnData.ColumnName : entityColumnData.MnemonicName;
                dr["data_type"] = entityColumnData.ColumnType;
                dr["data_length"] = 0;
                dr["numeric_precision"] = 0;
                dr["numeric_scale"] = 0;
                schemaDt.Rows.Add(dr);
            }
            return SortSchema(schemaDt,entity, sortByActual);
        }

        /// <summary>
        /// Produces one schema row per column of sourceDt, reading the columns themselves rather
        /// than the rows. column_name is the caption when isDataMapping is set. The type name is
        /// mapped through GetSchemaDataType, and MaxLength, which is -1 when unlimited, becomes 0.
        /// </summary>
        public static DataTable CreateSchemaTable(DataTable sourceDt, bool isDataMapping)
        {
            //the sourceDt generated by SqlDataReader.GetSchemaTable() when the CommandBehavior.SchemaOnly is set
            //http://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqldatareader.getschematable(v=vs.110).aspx
            //http://msdn.microsoft.com/en-us/library/system.data.datatablereader.getschematable.aspx

            //Building new datatable according specification above:
            DataTable dt = GetEntityColumnsSchema();

            //Mapping the DataType because the value for some cases (ex: varchar) comes from SQL-Server enum
            //http://msdn.microsoft.com/en-us/library/system.data.sqldbtype.aspx
            //and will be mapped to the .Net type:
            //http://msdn.microsoft.com/en-us/library/cc716729.aspx#dotnet10_topic6
            foreach (System.Data.DataColumn dc in sourceDt.Columns)
            {
                DataRow newDataRow = dt.NewRow();
                
                newDataRow["column_name"] = isDataMapping ? dc.Caption : dc.ColumnName;
                newDataRow["actual_name"] = dc.ColumnName;
                newDataRow["data_type"] = GetSchemaDataType(dc.DataType.Name.ToLower());
                newDataRow["data_length"] = dc.MaxLength < 0 ? 0 : dc.MaxLength;
                newDataRow["numeric_precision"] = 0;
                newDataRow["numeric_scale"] = 0;

                dt.Rows.Add(newDataRow);
            }
            return dt;
        }

        /// <summary>
        /// Produces one schema row per row of a schema-table result, reading its ColumnName,
        /// DataType and ColumnSize values.
        /// </summary>
        public static DataTable CreateSchemaTable2(DataTable sourceDt, bool isDataMapping)
        {
            //For some providers (OLEDB) the sourceDt generated by SqlDataReader.GetSchemaTable() contains different column name,
            //ignoring both isDataMapping attribute(vs. CreateSchemaTable) and specification
            //from http://msdn.microsoft.com/en-us/library/system.data.datatablereader.getschematable.aspx

            //Building new datatable according specification above:
            DataTable dt = GetEntityColumnsSchema();

            //Mapping the DataType because the value for some cases (ex: varchar) comes from SQL-Server enum
            //http://msdn.microsoft.com/en-us/library/system.data.sqldbtype.aspx
            //and will be mapped to the .Net type:
            //http://msdn.microsoft.com/en-us/library/cc716729.aspx#dotnet10_topic6
            foreach (DataRow drSource in sourceDt.Rows)
            {
                DataRow newDataRow = dt.NewRow();
                
                newDataRow["column_name"] = drSource["ColumnName"];
                newDataRow["actual_name"] = drSource["ColumnName"];
                newDataRow["data_type"] = GetSchemaDataType(((Type)drSource["DataType"]).Name.ToLower());
                // Length is kept only when the mapped type is string. A String column of size 50
                // gives 50, and an Int32 column gives 0.
                newDataRow["data_length"] = (string)newDataRow["data_type"] == "string" ? drSource["ColumnSize"] : 0;
                newDataRow["numeric_precision"] = 0;
                newDataRow["numeric_scale"] = 0;

                dt.Rows.Add(newDataRow);
            }
            return dt;
        }

        /// <summary>
        /// Maps lower-cased .NET type names to the schema's type names. Signed and unsigned
        /// integers from 16 to 64 bits and sbyte become int, double and single become float, and
        /// date-like names become date. byte, byte[], object and timespan become string. Any other
        /// name passes through unchanged, so string stays string and boolean stays boolean.
        /// </summary>
        private static string GetSchemaDataType(string dataType)
        {
            switch (dataType)
            {
                case "int16":
                case "int32":
                case "int64":
                case "sbyte":
                case "uint16":
                case "uint32":
                case "uint64":
                    return "int";
                case "decimal":
                    return "decimal";
                case "double":
                case "single":
                    return "float";
                case "datetime":
                case "timestamp":
                case "msqldatetime":
                case "mysqldatetime":
                    return "date";
                case "datetimeoffset":
                    return "date"; //instead of datetimeoffset
                case "guid":
                    return "guid";
                case "byte":
                case "byte[]":
                case "object":
                case "timespan":
                    return "string";
                default:
                    return dataType;
            }
        }

        /// <summary>
        /// Reads the entity's effective data source id and object type, which can differ for filter
        /// dropdowns, then picks the class by object type.
        /// </summary>
        public static DataObjectBase GetDataObject(PageInfo pageInfo, Entity entity, bool isSqlSpecific = false, bool isFilterDropdown = false)
        {
            int dataSourceId = entity.GetEffectiveDataSourceId(isFilterDropdown);
            string objectType = entity.GetEffectiveObjectType(isFilterDropdown);
            return GetDataObject(pageInfo, dataSourceId, objectType, isSqlSpecific);
        }

        /// <summary>
        /// Table, view and unknown types give a general SqlObject, unless isSqlSpecific asks for
        /// SqlTable or SqlView. The assembly class depends on LoadAssemblyInExternalDomain. Unknown
        /// types fall back here instead of throwing.
        /// </summary>
        public static DataObjectBase GetDataObject(PageInfo pageInfo, int dataSourceId, string objectType, bool isSqlSpecific = false)
        {
            switch (objectType)
            {
                case "table":
                    if (!isSqlSpecific)
                    {
                        return new SqlObject(pageInfo, dataSourceId);
                    }
                    else
                    {
                        return new SqlTable(pageInfo, dataSourceId);
                    }
                case "view":
                    if (!isSqlSpecific)
                    {
                        return new SqlObject(pageInfo, dataSourceId);
                    }
                    else
                    {
                        return new SqlView(pageInfo, dataSourceId);
                    }
                case "function":
                    return new SqlFunction(pageInfo, dataSourceId);
                case "procedure":
                    return new SqlProcedure(pageInfo, dataSourceId);
                case "sql":
                    return new SqlSqlStmt(pageInfo, dataSourceId);
                case "mdx":
                    return new OlapMdxStmt(pageInfo, dataSourceId);
                case "websvc":
                    return new WebServiceMethod(pageInfo, dataSourceId);
                case "assembly":
                    if (!QuaneVo.Api.Common.SystemConfiguration.LoadAssemblyInExternalDomain)
                    {
                        return new AssemblyMethod(pageInfo, dataSourceId);
                    }
                    else
                    {
                        return new AssemblyMethodExternalDomain(pageInfo, dataSourceId);
                    }
                case "xmltable":
                    return new FileObject(pageInfo, dataSourceId);
                default:
                    if (!isSqlSpecific)
                    {
                        return new SqlObject(pageInfo, dataSourceId);
                    }
                    else
                    {
                        return new SqlTable(pageInfo, dataSourceId);
                    }
            }
        }

        /// <summary>
        /// Only the listed object types are accepted, and any other value throws. Web service,
        /// assembly and file objects receive just the connection string.
        /// </summary>
        public static DataObjectBase GetDataObject(PageInfo pageInfo, string objectType, string dbType, string dataConnStr)
        {
            switch (objectType)
            {
                case "table":
                    return new SqlTable(pageInfo, dbType, dataConnStr);
                case "view":
                    return new SqlView(pageInfo, dbType, dataConnStr);
                case "function":
                    return new SqlFunction(pageInfo, dbType, dataConnStr);
                case "procedure":
                    return new SqlProcedure(pageInfo, dbType, dataConnStr);
                case "sql":
                    return new SqlSqlStmt(pageInfo, dbType, dataConnStr);
                case "websvc":
                    return new WebServiceMethod(pageInfo, dataConnStr);
                case "assembly":
                    if (!QuaneVo.Api.Common.SystemConfiguration.LoadAssemblyInExternalDomain)
                    {
                        return new AssemblyMethod(pageInfo, dataConnStr);
                    }
                    else
                    {
                        return new AssemblyMethodExternalDomain(pageInfo, dataConnStr);
                    }
                case "xmltable":
                    return new FileObject(pageInfo, dataConnStr);
                case "mdx":
                    return new OlapMdxStmt(pageInfo, dbType, dataConnStr);
                default:
                    throw new System.Exception("DataObject: Invalid objectType: " + objectType);
            }
        }

        /// <summary>
        /// Picks the class by database type, and dbType must be non-null because StartsWith is
        /// called on it. Every value starting with cdata matches the cdata case, but SqlObject
        /// receives the full original text. All SQL-like types, msolap included, get SqlObject, and
        /// unknown values throw with the original text.
        /// </summary>
        public static DataObjectBase GetDataObject(PageInfo pageInfo, string dbType, string dataConnStr)
        {
            string originalDbType = dbType;

            //Handle any types that contain a colon after their class name. This is utilized for cdata data connectors
            if (dbType.StartsWith("cdata"))
            {
                dbType = "cdata";
            }

            switch (dbType)
            {
                case "mssql":
                case "oracle":
                case "mysql":
                case "odbc":
                case "postgres":
                case "db2":
                case "informix":
                case "msolap":
                case "cdata":
                    return new SqlObject(pageInfo, originalDbType, dataConnStr);
                case "websvc":
                    return new WebServiceMethod(pageInfo, dataConnStr);
                case "assembly":
                    if (!QuaneVo.Api.Common.SystemConfiguration.LoadAssemblyInExternalDomain)
                    {
                        return new AssemblyMethod(pageInfo, dataConnStr);
                    }
                    else
                    {
                        return new AssemblyMethodExternalDomain(pageInfo, dataConnStr);
                    }
                case "file":
                    return new FileObject(pageInfo, dataConnStr);
                default:
                    throw new System.Exception("DataObject: Invalid dbType: " + originalDbType);
            }
        }
    }
}
