/*
 * Wraps one report data object with its columns, key columns, column metadata, transform and
 * separate filter-dropdown source settings. Its state lives in an EntityData instance that may be
 * shared, so each setter that changes state first calls MakeUpdatable, which clones the data and
 * reports the clone through the collectionManagement delegate. Column lists are loaded lazily from
 * the data source into a cached DataTable, and IsVisibleColumn filters them for display using
 * metadata and join settings. The GetEffective helpers choose between the main object and its
 * filter-dropdown settings, and the alias helpers give repeated objects distinct SQL names. During
 * a run, break columns are built once from key columns and earlier sorts, and a transform can be
 * swapped for a SQL object and later restored through the save and restore state pair.
 */
using System;
using System.Data;

using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.ExecuteData;

using System.Collections.Generic;
using static QuaneVo.Api.Common.EntityCollection;
using System.Text.RegularExpressions;
using System.Drawing;

namespace QuaneVo.Api.Reports
{
    public class Entity
    {
        static Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Matches every character that is not a letter, digit or underscore; MakeLegalDatabaseName
        /// replaces each match with an underscore.
        /// </summary>
        static Regex notValidString = new Regex(@"\W", RegexOptions.Compiled);
        /// <summary>
        /// Captures a leading digit or underscore so MakeLegalDatabaseName can put a "Wr_" prefix
        /// in front of it.
        /// </summary>
        static Regex startingNumber = new Regex(@"(^\d|^_)", RegexOptions.Compiled);
        /// <summary>
        /// Matches one trailing semicolon together with the whitespace around it at the end of a
        /// statement.
        /// </summary>
        static Regex trimSql = new Regex(@"\s*;\s*$");

        /// <summary>
        /// Fetched from the cache on every access instead of being stored, so each call works
        /// against whatever page context the cache holds at that moment.
        /// </summary>
        private PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(true); } }

        /// <summary>
        /// True once entityData is a private copy owned by this instance; until then setters must
        /// clone before writing.
        /// </summary>
        private bool isUpdatable;
        /// <summary>
        /// The backing state for nearly every property; it may be shared with other entities until
        /// MakeUpdatable replaces it with a clone.
        /// </summary>
        internal EntityData entityData;
        /// <summary>
        /// Holds the pre-change data between SaveCurrentState and RestoreCurrentState; null means
        /// no state is saved, so only one level of save is possible.
        /// </summary>
        private EntityData saveState;

        /// <summary>
        /// Marked obsolete with error set to true, so any call to this constructor fails to
        /// compile; it only chains to the name constructor with an empty name.
        /// </summary>
        [Obsolete("PageInfo parameter not needed for Entity constructor", true)]
        public Entity(PageInfo pageInfo) : this("")
        {
        }

        /// <summary>
        /// Creates fresh, unshared data, but isUpdatable stays false, so the first setter call
        /// still clones it and registers the clone.
        /// </summary>
        public Entity(string entityName)
        {
            entityData = new EntityData()
            {
                name = entityName
            };
        }

        /// <summary>
        /// isLocal tells the entity whether the supplied data is already a private copy; Clone
        /// passes true so its copy can be edited without a second clone.
        /// </summary>
        internal Entity(EntityData entityData, bool isLocal = false)
        {
            this.entityData = entityData;
            this.isUpdatable = isLocal;
        }

        public Guid EntityDataId
        {
            get { return entityData.EntityDataId; }
        }

        /// <summary>
        /// Callback into the owning collection for id and name validation, id updates and
        /// registering cloned data; when it is null those steps are skipped.
        /// </summary>
        internal CollectionManagement collectionManagement { get; set; }

        public ObjectAffinity Affinity
        {
            get { return entityData.affinity; }
            set
            {
                MakeUpdatable();
                entityData.affinity = value;
            }
        }

        public string Name
        {
            get { return entityData.name; }
            set
            {
                // The guard skips equal values, so reassigning the same name neither clones the
                // data nor renames key columns or runs the uniqueness check.
                if (entityData.name != value)
                {
                    MakeUpdatable();
                    entityData.name = value;
                    // Key columns carry the entity name, so they are renamed before the owning
                    // collection validates the new name.
                    KeyColumns.UpdateEntityName(value);
                    CheckNameIsUnique();
                }
            }
        }

        public string ClonedFrom
        {
            get { return entityData.cloneFrom; }
            set
            {
                if (entityData.cloneFrom != value)
                {
                    MakeUpdatable();
                    entityData.cloneFrom = value;
                }
            }
        }

        public string DbName
        {
            get { return entityData.dbName; }
            set
            {
                // While the id is still flagged as a GUID, even an unchanged DbName passes this
                // check so the id can be replaced by the database name.
                if (entityData.dbName != value || entityData.idIsGuid)
                {
                    MakeUpdatable();
                    entityData.dbName = value;

                    if (entityData.idIsGuid)
                    {
                        // Assigning through the Id setter clears idIsGuid and tells the owning
                        // collection about the new id, so this branch runs at most once per GUID
                        // id.
                        Id = value;
                    }
                }
            }
        }

        private void CheckIdIsUnique()
        {
            if (collectionManagement != null)
            {
                collectionManagement(CollectionManagementAction.ValidateEntityId, this);
            }
        }

        private void CheckNameIsUnique()
        {
            if (collectionManagement != null)
            {
                collectionManagement(CollectionManagementAction.ValidateEntityName, this);
            }
        }

        public string Id
        {
            get { return entityData.id; }
            set
            {
                // Blank or whitespace-only ids are stored as null.
                string id = string.IsNullOrWhiteSpace(value) ? null : value;

                if (entityData.id != value)
                {
                    MakeUpdatable();
                    entityData.id = id;
                    // Any explicitly set id stops DbName from overwriting it.
                    entityData.idIsGuid = false;

                    if (collectionManagement != null)
                    {
                        collectionManagement(CollectionManagementAction.UpdateEntityId, this);
                    }
                }
            }
        }

        public string DbDisplayName
        {
            // Adds the schema prefix when one exists and shows the id in parentheses only when it
            // differs from DbName; for example schema "dbo", DbName "Orders" and Id "Ord" give
            // "dbo.Orders (Ord)".
            get { return (string.IsNullOrEmpty(Schema) ? "" : Schema + ".") + (Id == DbName ? DbName : DbName + " (" + Id + ")"); }
        }

        public string SqlStmt
        {
            get { return entityData.sqlStmt; }
            set
            {
                MakeUpdatable();
                entityData.sqlStmt = value;
            }
        }

        public System.Data.DataTable DataSource
        {
            get
            {
                // Columns are read from the data source only on first access and cached in the
                // entity data; MakeUpdatable runs first because storing the table changes that
                // data.
                if (entityData.dt == null)
                {
                    MakeUpdatable();
                    DataObjectBase obj = DataObjectBase.GetDataObject(pageInfo, DataSourceId, ObjectType, true);
                    obj.BaseDataObjectName = Name;
                    entityData.dt = obj.GetEntityColumnsBase(Name, false, false, false);
                }

                return entityData.dt;
            }
        }

        public wrSchemaAccessType SchemaAccessType
        {
            get { return entityData.schemaAccessType; }
            set
            {
                MakeUpdatable();
                entityData.schemaAccessType = value;
            }
        }

        /// <summary>
        /// Actual database names always use Datasource access; otherwise the entity's own setting
        /// wins unless it is Default, in which case the general setup value applies.
        /// </summary>
        public wrSchemaAccessType GetEffectiveSchemaAccessType(bool getActualNames)
        {
            if (getActualNames)
            {
                return wrSchemaAccessType.Datasource;
            }
            else
            {
                if (SchemaAccessType != wrSchemaAccessType.Default)
                {
                    return SchemaAccessType;
                }

                return pageInfo.SetupData.General.SchemaAccessType;
            }
        }

        public enum ColumnTypeFilter
        {
            All,
            Filters,
            Sorts,
            DynamicFilters,
        }

        /// <summary>
        /// Rows that IsVisibleColumn rejects are removed from the cached DataSource table itself,
        /// so the filtering also shows in later reads of DataSource and Columns.
        /// </summary>
        public System.Data.DataTable GetDataSourceForDisplay(ColumnTypeFilter displayType = ColumnTypeFilter.All)
        {
            System.Data.DataTable dt = DataSource;

            // When join fields are shown and the entity has no column metadata, the table is
            // returned with no filtering pass.
            if (pageInfo.SetupData.General.IsShowJoinFields && ColumnMetadatas.Count == 0)
            {
                return dt;
            }

            for (int i = 0; i < dt.Rows.Count; ++i)
            {
                if (!IsVisibleColumn(dt.Rows[i]["actual_name"].ToString(), false, displayType))
                {
                    // Decrementing i after RemoveAt makes the loop re-check the row that moved
                    // into the removed slot.
                    dt.Rows.RemoveAt(i--);
                }
            }

            return dt;
        }

        /// <summary>
        /// Uses the same filtering as GetDataSourceForDisplay and also removes hidden rows from the
        /// cached table before counting what is left.
        /// </summary>
        public int GetRowCountForDisplay(ColumnTypeFilter displayType = ColumnTypeFilter.All)
        {
            System.Data.DataTable dt = DataSource;

            if (pageInfo.SetupData.General.IsShowJoinFields && ColumnMetadatas.Count == 0)
            {
                return dt.Rows.Count;
            }

            for (int i = 0; i < dt.Rows.Count; ++i)
            {
                if (!IsVisibleColumn(dt.Rows[i]["actual_name"].ToString(), false, displayType))
                {
                    dt.Rows.RemoveAt(i--);
                }
            }

            return dt.Rows.Count;
        }

        /// <summary>
        /// A column with metadata is hidden when it is marked invisible or is unusable for the
        /// requested role: Filters rejects None and Dynamic filterability, DynamicFilters rejects
        /// None and Static, and Sorts rejects non-sortable columns. A column without metadata is
        /// hidden only when join fields are not shown and it is a key or join column of this
        /// entity. A null name is never visible.
        /// </summary>
        public bool IsVisibleColumn(string columnName, bool isColumnMnemonic, ColumnTypeFilter type = ColumnTypeFilter.All)
        {
            if (columnName == null)
            {
                return false;
            }

            EntityColumnMetadata columnMetadata = ColumnMetadatas.GetMetadata(columnName, isColumnMnemonic);

            if (columnMetadata != null)
            {
                if (columnMetadata.IsVisible == ConditionalBoolean.False
                    || (type == ColumnTypeFilter.Filters && (columnMetadata.IsFilterable == FilterableType.None || columnMetadata.IsFilterable == FilterableType.Dynamic))
                    || (type == ColumnTypeFilter.DynamicFilters && (columnMetadata.IsFilterable == FilterableType.None || columnMetadata.IsFilterable == FilterableType.Static))
                    || (type == ColumnTypeFilter.Sorts && (columnMetadata.IsSortable == ConditionalBoolean.False)))
                {
                    return false;
                }
            }
            else
            {
                // Key and join lookups use the "EntityName.column" form, for example
                // "Orders.CustomerId".
                string fullKeyName = this.Name + "." + columnName;

                if (!pageInfo.SetupData.General.IsShowJoinFields)
                {
                    if (KeyColumns.Contains(fullKeyName) || pageInfo.SetupData.Joins.ContainsColumnName(fullKeyName))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public bool IsClonedEntity
        {
            // Any non-null ClonedFrom, including an empty string, counts as cloned.
            get { return ClonedFrom != null; }
        }

        public bool HasInheritedCategory
        {
            // Unlike most setters, the two inherited flags write straight into entityData without
            // MakeUpdatable, so on shared data the change is seen by every entity sharing it.
            get { return entityData.hasInheritedCategory; }
            set { entityData.hasInheritedCategory = value; }
        }

        public bool HasInheritedDescription
        {
            get { return entityData.hasInheritedDescription; }
            set { entityData.hasInheritedDescription = value; }
        }

        public bool GroupByFlag
        {
            get { return entityData.groupByFlag; }
            set
            {
                // Equal values are ignored, so re-setting the flag does not force a local copy.
                if (entityData.groupByFlag != value)
                {
                    MakeUpdatable();
                    entityData.groupByFlag = value;
                }
            }
        }

        public KeyColumnCollection KeyColumns
        {
            get { return entityData.keyColumnCollection; }
        }

        public EntityColumnMetadataCollection ColumnMetadatas
        {
            get { return entityData.columnMetadataCollection; }
        }

        public string SaveCategory
        {
            // Reading and writing pass the category string through the setup's category parser in
            // opposite modes, so SaveCategory is the parsed form and Category is the stored form.
            get { return pageInfo.SetupData.Categories.ParseCategoryString(Category, false); }
            set
            {
                MakeUpdatable();
                Category = pageInfo.SetupData.Categories.ParseCategoryString(value, true);
            }
        }

        public string Category
        {
            get { return entityData.category ?? string.Empty; }
            set
            {
                MakeUpdatable();
                // Backslashes are stored as the marker "|*{*}*|", and ToString turns the marker
                // back into backslashes; a null value is stored as null and read back as an empty
                // string.
                entityData.category = (value != null ? value.Replace('\\'.ToString(), "|*{*}*|") : value);
            }
        }

        public string[] Categories
        {
            // Splits on commas and drops empty entries, so "A,,B" gives two categories and an
            // empty Category gives none.
            get { return Category.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public string Schema
        {
            get { return entityData.schema; }
            set
            {
                MakeUpdatable();
                entityData.schema = value;
            }
        }

        public bool SuppressSortAndFilter
        {
            get { return entityData.suppress_sort_filter; }
            set
            {
                MakeUpdatable();
                entityData.suppress_sort_filter = value;
            }
        }

        public int DataSourceId
        {
            get { return entityData.dataSourceId; }
            set
            {
                MakeUpdatable();
                entityData.dataSourceId = value;
            }
        }

        public string ObjectDescription
        {
            get { return entityData.objectDescription; }
            set
            {
                MakeUpdatable();
                entityData.objectDescription = value;
            }
        }

        public string ObjectType
        {
            get { return entityData.objectType; }
            set
            {
                MakeUpdatable();
                // An empty string becomes "table" and any other value is lower-cased, so type
                // checks such as "sql" compare against lower-case text.
                entityData.objectType = value == "" ? "table" : value.ToLower();
            }
        }

        /// <summary>
        /// Only one level of save is allowed: the current data is kept untouched in saveState and
        /// later edits go to a clone, so RestoreCurrentState can put the original back. A second
        /// save before a restore throws.
        /// </summary>
        public void SaveCurrentState()
        {
            if (saveState != null)
            {
                throw new Exception("Entity.SaveCurrentState: Attempt to save over existing state");
            }

            saveState = entityData;
            entityData = saveState.Clone(null, true);
        }

        /// <summary>
        /// Throws when nothing was saved; after a restore another save is allowed again.
        /// </summary>
        public void RestoreCurrentState()
        {
            if (saveState == null)
            {
                throw new Exception("Entity.RestoreCurrentState: There is no previously saved state to retore");
            }

            entityData = saveState;
            saveState = null;
        }

        public void CreateTransform(string colName, string valName)
        {
            MakeUpdatable();
            entityData.transform = new EntityTransform(Name, colName, valName);
        }

        /// <summary>
        /// The transform starts with no column and value names and takes its setup from the
        /// delimited string instead.
        /// </summary>
        public void CreateTransform(string delimitedString)
        {
            MakeUpdatable();
            entityData.transform = new EntityTransform(Name, (string)null, (string)null);
            entityData.transform.DelimitedString = delimitedString;
        }

        public void ClearTransform()
        {
            MakeUpdatable();
            entityData.transform = null;
        }

        public EntityTransform Transform
        {
            get { return entityData.transform; }
        }

        public bool IsTransform
        {
            get { return Transform != null; }
        }

        /// <summary>
        /// The name is first resolved to the column's actual full name when the setup knows the
        /// column. A column counts as transformed only when the entity has a transform and the
        /// column is neither a key column nor listed among the transform's non-transform columns.
        /// </summary>
        public bool IsTransformColumn(string colName)
        {
            EntityColumn metaColumn = pageInfo.SetupData.Entities.GetColumn(colName, false);

            if (metaColumn != null)
            {
                colName = metaColumn.ActualFullName;
            }

            if (!IsTransform || KeyColumns.Contains(colName) || Transform.NonTransformColumns.Contains(Utilities.GetColumnName(colName)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set by ConvertTransformEntityToSqlObjectType and cleared by
        /// RevertTransformEntityFromSqlObjectType, so it marks the time between the two calls.
        /// </summary>
        public bool IsTransformEntityActive = false;

        /// <summary>
        /// Saves the current state, then turns the transform into an equivalent SQL statement built
        /// from the report's columns and filters, switches the type to "sql" and drops the
        /// transform. The calls must be paired with RevertTransformEntityFromSqlObjectType, and a
        /// second convert without a revert throws because a state is already saved.
        /// </summary>
        public void ConvertTransformEntityToSqlObjectType(ReportDataColumnCollection dataColumns, ReportFilterCollection filters, DbConnect dbConnect)
        {
            logger.Warn("Transform Entity " + Name);
            MakeUpdatable();
            SaveCurrentState();
            DataTransform dataTransform = DataTransform.GetObject(pageInfo, Name);
            SqlStmt = dataTransform.GetTransformToSqlObjectSqlStmt(dataColumns, filters, dbConnect);
            ObjectType = "sql";
            ClearTransform();

            // The matching entity in the setup may be a different instance; that one is converted
            // the same way so SQL generation sees the same statement from either copy.
            Entity mainEntity = pageInfo.SetupData.Entities.GetEntity(Name, false, true);

            if ((object)mainEntity != this)
            {
                mainEntity.MakeUpdatable();
                mainEntity.SaveCurrentState();
                mainEntity.SqlStmt = entityData.sqlStmt;
                mainEntity.ObjectType = entityData.objectType;
                mainEntity.ClearTransform();
            }

            IsTransformEntityActive = true;
        }

        /// <summary>
        /// Restores this entity and, when it is a different instance, the matching setup entity,
        /// reversing ConvertTransformEntityToSqlObjectType; it throws if no state was saved.
        /// </summary>
        public void RevertTransformEntityFromSqlObjectType()
        {
            logger.Warn("Restore Entity " + Name);
            RestoreCurrentState();
            Entity mainEntity = pageInfo.SetupData.Entities.GetEntity(Name, false, true);

            if ((object)mainEntity != this)
            {
                mainEntity.RestoreCurrentState();
            }

            IsTransformEntityActive = false;
        }

        /// <summary>
        /// Both capability checks build a fresh data object on every read instead of caching it.
        /// </summary>
        public bool CanFilterDropdown
        {
            get
            {
                DataObjectBase obj = DataObjectBase.GetDataObject(pageInfo, DataSourceId, ObjectType, true);
                obj.BaseDataObjectName = Name;
                return obj.CanFilterDropdown;
            }
        }

        public bool CanRangeSelect
        {
            get
            {
                DataObjectBase obj = DataObjectBase.GetDataObject(pageInfo, DataSourceId, ObjectType, false);
                obj.BaseDataObjectName = Name;
                return obj.CanRangeSelect;
            }
        }

        public EntityParameterCollection Parameters
        {
            get { return entityData.parameterCollection; }
        }

        public EntityTenantCollection Tenants
        {
            get { return entityData.tenantCollection; }
        }

        public Color Color
        {
            get { return entityData.color; }
            set
            {
                MakeUpdatable();
                entityData.color = value;
            }
        }

        public string Image
        {
            // A named color maps to an image path such as "Images/entity_Red.png"; the NoColor
            // value maps to an empty string.
            get { return Color == Constants.NoColor ? "" : "Images/entity_" + Color.Name + ".png"; }
        }

        public bool IsManyJoin
        {
            // Any non-zero many-join count, including a negative one, counts as a many join.
            get { return entityData.manyJoinCount != 0; }
        }

        public int OneJoinCount
        {
            get { return entityData.oneJoinCount; }
            set
            {
                MakeUpdatable();
                entityData.oneJoinCount = value;
            }
        }

        public int ManyJoinCount
        {
            get { return entityData.manyJoinCount; }
            set
            {
                MakeUpdatable();
                entityData.manyJoinCount = value;
            }
        }

        public int TotalJoinCount
        {
            get { return OneJoinCount + ManyJoinCount; }
        }

        public bool IsAccountedFor
        {
            get { return entityData.isAccountedFor; }
            set
            {
                MakeUpdatable();
                entityData.isAccountedFor = value;
            }
        }

        /// <summary>
        /// Clears per-run join counts, the accounted flag, analysis data and the cached break
        /// columns, so BreakColumns is rebuilt from the current sorts on the next run.
        /// </summary>
        public void ResetExecuteParams()
        {
            OneJoinCount = 0;
            ManyJoinCount = 0;
            IsAccountedFor = false;
            entityData.AnalysisData.Clear();
            entityData.breakColumnCollection = null;
        }


        internal EntityAnalysisData AnalysisData
        {
            get { return entityData.AnalysisData; }
            set
            {
                MakeUpdatable();
                entityData.AnalysisData = value;
            }
        }

        public EntityColumn GetColumn(int idx)
        {
            // idx indexes the cached DataSource rows, so it must be below DataSource.Rows.Count.
            return new EntityColumn(pageInfo, Name, DataSource.Rows[idx]);
        }

        /// <![CDATA[ 
        ///  Implementing IsVisibleColumn could have negative consequences in unintended locations. If we had
        ///  specific cases where that behavior was meaningful, we could add it at that point int the code.
        /// ]]>
        public EntityColumn GetColumn(string colName)
        {
            return GetColumnProcess(colName, false);
        }

        public EntityColumn GetColumnByActualName(string colName)
        {
            return GetColumnProcess(colName, true);
        }

        /// <summary>
        /// The name match ignores case and returns the first match, or null when none matches.
        /// </summary>
        private EntityColumn GetColumnProcess(string colName, bool isActual = false)
        {
            foreach (EntityColumn column in Columns)
            {
                if (String.Compare(isActual ? column.ActualName : column.Name, colName, true) == 0)
                {
                    return column;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new array of new EntityColumn objects on every read, so code that loops over
        /// Columns repeatedly rebuilds it each time.
        /// </summary>
        public EntityColumn[] Columns
        {
            get
            {
                EntityColumn[] columns = new EntityColumn[DataSource.Rows.Count];

                for (int i = 0; i < DataSource.Rows.Count; ++i)
                {
                    columns[i] = GetColumn(i);
                }

                return columns;
            }
        }

        public List<EntityColumn> VisibleColumns
        {
            get
            {
                List<EntityColumn> columns = new List<EntityColumn>();

                foreach (EntityColumn column in Columns)
                {
                    // Visibility is checked without a role filter, so columns hidden only for
                    // filtering or sorting still appear here.
                    if (IsVisibleColumn(column.ActualName, false))
                    {
                        columns.Add(column);
                    }
                }

                return columns;
            }
        }
        /// <summary>
        /// Reloads the columns from the data object with the fourth flag set to true instead of
        /// using the cached DataSource, then orders them by actual name through the sorted
        /// dictionary.
        /// </summary>
        public List<EntityColumn> SortedColumns
        {
            get
            {
                SortedDictionary<string, DataRow> temp = new SortedDictionary<string, DataRow>();
                List<EntityColumn> list = new List<EntityColumn>();

                DataObjectBase obj = DataObjectBase.GetDataObject(pageInfo, DataSourceId, ObjectType, true);
                obj.BaseDataObjectName = Name;
                DataTable dt = obj.GetEntityColumnsBase(Name, false, false, true);

                foreach (DataRow row in dt.Rows)
                {
                    // SortedDictionary.Add throws on a duplicate key, so actual names must be
                    // unique here.
                    temp.Add(row["actual_name"].ToString(), row);
                }

                foreach (DataRow row in temp.Values)
                {
                    list.Add(new EntityColumn(pageInfo, Name, row));
                }
                return list;
            }
        }


        public string FilterDbName
        {
            get { return entityData.filterDbName; }
            set
            {
                MakeUpdatable();
                entityData.filterDbName = value;
            }
        }

        public string FilterSqlStmt
        {
            get { return entityData.filterSqlStmt; }
            set
            {
                MakeUpdatable();
                entityData.filterSqlStmt = value;
            }
        }

        public int FilterDataSourceId
        {
            get { return entityData.filterDataSourceId; }
            set
            {
                MakeUpdatable();
                entityData.filterDataSourceId = value;
            }
        }

        public string FilterObjectType
        {
            get
            {
                return entityData.filterObjectType;
            }
            set
            {
                MakeUpdatable();
                // Null or empty becomes "table" and other values are lower-cased, matching the
                // stored form of ObjectType.
                entityData.filterObjectType = string.IsNullOrEmpty(value) ? "table" : value.ToLower();
            }
        }

        public string FilterSchema
        {
            get { return entityData.filterSchema; }
            set
            {
                MakeUpdatable();
                entityData.filterSchema = value;
            }
        }

        /// <summary>
        /// Non-word characters become underscores and a leading digit or underscore gets a "Wr_"
        /// prefix; for example "9 Ledger.Main" becomes "9_Ledger_Main" and then "Wr_9_Ledger_Main".
        /// </summary>
        public static string MakeLegalDatabaseName(string name)
        {
            string result = notValidString.Replace(name, "_");
            return startingNumber.Replace(result, @"Wr_$1");
        }

        /// <summary>
        /// For the filter dropdown, a filter object name is used when one is set, made legal only
        /// when the filter object is SQL. Without filter data a SQL main object gets a legal name
        /// from its DbName, and every other case returns DbName unchanged.
        /// </summary>
        public string GetEffectiveDbName(bool forFilterDropdown)
        {
            if (forFilterDropdown)
            {
                if (HasFilterData)
                {
                    return FilterObjectType == "sql" ? MakeLegalDatabaseName(FilterDbName) : FilterDbName;
                }
                else if (ObjectType == "sql")
                {
                    return MakeLegalDatabaseName(DbName);
                }
            }

            return DbName;
        }

        public int GetEffectiveDataSourceId(bool forFilterDropdown)
        {
            // A negative filter data source id falls back to the main DataSourceId even when
            // filter data exists.
            return forFilterDropdown && HasFilterData && FilterDataSourceId >= 0 ? FilterDataSourceId : DataSourceId;
        }

        public string GetEffectiveSqlStmt(bool forFilterDropdown)
        {
            // The main statement loses its trailing semicolon but the filter statement is returned
            // as stored.
            return forFilterDropdown && HasFilterData ? FilterSqlStmt : TrimSqlStmt(SqlStmt);
        }

        /// <summary>
        /// Only the last semicolon and the whitespace around it are removed, so "SELECT 1 ; "
        /// becomes "SELECT 1" and "SELECT 1;;" becomes "SELECT 1;".
        /// </summary>
        public static string TrimSqlStmt(string sqlStmt)
        {
            return trimSql.Replace(sqlStmt, string.Empty);
        }

        public string GetEffectiveObjectType(bool forFilterDropdown)
        {
            return forFilterDropdown && HasFilterData ? FilterObjectType : ObjectType;
        }

        /// <summary>
        /// Picks the schema in three steps: the filter schema or the main schema; for a dropdown
        /// with a blank filter schema on the same data source, the main schema found by a recursive
        /// call without the dot; and otherwise the data source's default schema. For example, an
        /// empty Schema with a data source schema of "dbo" gives "dbo." when appendDot is true and
        /// "" when all three are blank.
        /// </summary>
        public string GetEffectiveSchema(bool filterDropdown = false, bool appendDot = true)
        {
            string placeholder = "{0}" + (appendDot ? "." : "");

            string stmt = filterDropdown && HasFilterData ? FilterSchema : Schema;
            // The recursive call passes false for the dropdown flag, so it cannot come back into
            // this branch.
            stmt = (filterDropdown && HasFilterData && string.IsNullOrWhiteSpace(stmt) && GetEffectiveDataSourceId(true) == GetEffectiveDataSourceId(false))
                    ? GetEffectiveSchema(false, false)
                    : stmt;
            stmt = !string.IsNullOrWhiteSpace(stmt) ? stmt : pageInfo.SetupData.DataSources.GetItem(GetEffectiveDataSourceId(filterDropdown)).Schema;
            return string.IsNullOrWhiteSpace(stmt) ? "" : string.Format(placeholder, stmt);
        }

        public QuaneVo.Api.Data.DataSource GetDataSource(bool isFilterDropdown = false)
        {
            return pageInfo.SetupData.DataSources.GetItem(GetEffectiveDataSourceId(isFilterDropdown));
        }

        public bool HasFilterData
        {
            // The filter-dropdown settings count only when FilterDbName is not blank, and every
            // GetEffective helper depends on this.
            get { return !string.IsNullOrWhiteSpace(FilterDbName); }
        }

        public void WriteXmlSchema()
        {
            DataObjectBase obj = DataObjectBase.GetDataObject(pageInfo, DataSourceId, ObjectType, true);
            obj.BaseDataObjectName = Name;
            obj.WriteXmlSchema(Name, false, false);
        }

        public bool IsExecuteValueBreak(ExecuteDataTable executeDt)
        {
            return IsExecuteValueBreak(executeDt, false, false);
        }

        public string CurrentBreakValue(ExecuteDataTable executeDt)
        {
            return BreakColumns.GetKeyValues(executeDt);
        }


        public bool IsExecuteValueBreak(ExecuteDataTable executeDt, bool compareToNext, bool groupCheck)
        {
            string dummy;
            return IsExecuteValueBreak(executeDt, compareToNext, groupCheck, out dummy);
        }

        public bool IsExecuteValueBreak(ExecuteDataTable executeDt, bool compareToNext, bool groupCheck, out string currentValue, bool returnCurrentValue = false)
        {
            currentValue = null;

            // With only one entity in the report, every row counts as a break, and the current
            // value is computed only when asked for.
            if (pageInfo.Report.Entities.Count == 1)
            {
                if (returnCurrentValue)
                {
                    currentValue = BreakColumns.GetKeyValues(executeDt);
                }

                return true;
            }

            // A missing table or a current row whose key values are null or empty never starts a
            // break.
            if (executeDt == null || KeyColumns.IsNullOrEmpty(executeDt, ExecuteDataTable.RowLoc.Current))
            {
                return false;
            }

            // A break happens when the break-column values differ from the row being compared, the
            // next row when compareToNext is true.
            return !BreakColumns.IsEqualValue(executeDt, compareToNext, out currentValue);
        }

        private KeyColumnCollection BreakColumns
        {
            get
            {
                // Break columns are built once per run from the key columns plus columns from the
                // sorts that come before this entity's own sort; ResetExecuteParams clears them
                // for the next run.
                if (entityData.breakColumnCollection == null)
                {
                    MakeUpdatable();
                    entityData.breakColumnCollection = KeyColumns.Clone(null);

                    // Add Sorts that are applicable

                    int max = pageInfo.Report.Sorts.Count;

                    // max becomes the position of the first non-formula sort that belongs to this
                    // entity, or stays at the sort count when there is none; for example sorts on
                    // A, B and this entity give max = 2, so only A and B add columns.
                    foreach (Sort sort in pageInfo.Report.Sorts)
                    {
                        if (!sort.IsFormula && sort.EntityNames[0] == Name)
                        {
                            max = pageInfo.Report.Sorts.IndexOf(sort);
                            break;
                        }
                    }

                    for (int i = 0; i < max; ++i)
                    {
                        Sort sort = pageInfo.Report.Sorts[i];

                        // With BreakOnSortKeyFields, each earlier non-formula sort adds the key
                        // columns of its first entity; otherwise each earlier sort, formula sorts
                        // included, adds one key column made from its sort text.
                        if (entityData.BreakOnSortKeyFields)
                        {
                            if (!sort.IsFormula)
                            {
                                foreach (KeyColumn keyColumn in sort.Entities[0].KeyColumns)
                                {
                                    entityData.breakColumnCollection.Add(keyColumn);
                                }
                            }
                        }
                        else
                        {
                            entityData.breakColumnCollection.Add(new KeyColumn(sort.SortText));
                        }
                    }
                }

                return entityData.breakColumnCollection;
            }
        }


        public void GetParameters(ReportParameterCollection parameters)
        {
            // First get the Primary Parameters
            foreach (EntityParameter primaryParameter in Parameters)
            {
                parameters.Add(primaryParameter.Id);
            }

            // Next, check if SQLStmt directly contains any parameters
            if (DataObjectType.IsStmtType(ObjectType))
            {
                foreach (string buffer in pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(SqlStmt))
                {
                    parameters.Add(buffer);
                }
            }
        }

        /// <summary>
        /// Works on a clone of the report's entities with this one deleted. It is removable at once
        /// when another entity has the same name or was cloned from it; otherwise joins are rebuilt
        /// for the rest and report data is generated, and it counts as removable when that result
        /// has at most one entry.
        /// </summary>
        public bool IsRemoveable(PageInfo pageInfo = null)
        {
            if (pageInfo == null)
            {
                pageInfo = this.pageInfo;
            }

            ReportEntityCollection entities = pageInfo.Report.Entities.Clone(true);
            entities.Delete(Name);

            foreach (Entity entity in entities)
            {
                if (Name == entity.Name || Name == entity.ClonedFrom)
                {
                    return true;
                }
            }

            ReportJoinCollection joins = entities.CreateJoins(false);

            // Next see if we can just remove it ourselves, by trying to run SQL
            ExecuteDataGenerate execDataGenerate = new ExecuteDataGenerate(new ExecuteDataCommon(pageInfo, entities, joins), false, pageInfo);
            return execDataGenerate.GenerateReportData(false, false).Count <= 1;
        }

        /// <summary>
        /// Under the "brasafen" custom code, transforms are never joinable. Otherwise a transform
        /// that cannot be joined in the database throws if any join uses a transformed column of
        /// this entity, and returns false if none does.
        /// </summary>
        public bool IsSqlJoinable(ReportJoinCollection joins)
        {
            // The custom code is compared after lower-casing, so any casing of "brasafen" selects
            // this branch.
            if (pageInfo.SetupData.General.CustomCode.ToLower() == "brasafen")
            {
                return DataObjectType.IsSqlJoinable(ObjectType) && !IsTransform;
            }
            else
            {
                // We won't allow joining cases that are transforms - since we don't have DbConnect to do it correctly.
                if (IsTransform && !pageInfo.SetupData.General.CanJoinTransformObjectsInDb)
                {
                    foreach (Join join in joins.GetJoinsByEntity(Name))
                    {
                        foreach (JoinColumn joinColumn in join.JoinColumns)
                        {
                            if (joinColumn.FromColumn.EntityName == Name && IsTransformColumn(joinColumn.FromColumn.FullKeyName))
                            {
                                throw new Exception("Unable to JOIN with a transformed column (" + joinColumn.FromColumn.FullKeyName + ") if we are not able to do this in the database.");
                            }

                            if (joinColumn.ToColumn.EntityName == Name && IsTransformColumn(joinColumn.ToColumn.FullKeyName))
                            {
                                throw new Exception("Unable to JOIN with a transformed column (" + joinColumn.ToColumn.FullKeyName + ") if we are not able to do this in the database.");
                            }
                        }
                    }
                    return false;
                }
                else
                {
                    return DataObjectType.IsSqlJoinable(ObjectType);
                }
            }
        }

        /// <summary>
        /// delimiters must hold at least two characters, an opening and a closing one; for example
        /// '[' and ']' turn "Amount" into "[Amount]", which is then prefixed with the entity's SQL
        /// object name and a dot.
        /// </summary>
        public string GetEntityAndColumnAliasName(string columnName, char[] delimiters, bool isFilterDropdown = false)
        {
            string quotedColumnName = "";
            if (delimiters != null)
            {
                quotedColumnName = $"{delimiters[0]}{columnName}{delimiters[1]}";
            }
            else
            {
                quotedColumnName = columnName;
            }

            return $"{pageInfo.SetupData.Entities.GetDataObjectNameForSql(this.Name, delimiters, false, true, isFilterDropdown)}.{quotedColumnName}";
        }

        /// <summary>
        /// Only text of the form "DbName." is rewritten; for example "Orders.Total" becomes
        /// "Orders_a1.Total" when the alias is "Orders_a1".
        /// </summary>
        public string GetColumnAliasName(string columnName)
        {
            string aliasDbName = GetDbAliasName();
            if (aliasDbName != null)
            {
                return columnName.Replace($"{DbName}.", $"{aliasDbName}.");
            }

            return columnName;
        }

        /// <summary>
        /// Produces the SQL "object alias" form, such as "Orders Orders_a1", or the bare name when
        /// no alias applies.
        /// </summary>
        public string GetDataObjectAliasName(string dbName)
        {
            string aliasDbName = GetDbAliasName();
            if (aliasDbName != null)
            {
                return $"{dbName} {aliasDbName}";
            }

            return dbName;
        }

        // When supplied value is null, it means no alias is needed.
        // When no alias is needed because there is only one of it, or because it is the first instance of this entity, we also return null;
        public string GetDbAliasName()
        {
            // Using MakeLegalDatabaseName when using entity ID instead of name, because entity ID can have things like dots in it.
            if (pageInfo.SetupData.General.AliasAllEntities)
            {
                // With every entity aliased, the alias is the legal form of the id, or of the name
                // when the id is blank.
                return MakeLegalDatabaseName(string.IsNullOrWhiteSpace(Id) ? Name : Id);
            }
            // else, for now we only check for reuse withOUT schema.
            else if (pageInfo.Report.EntitiesNoSchema.Count > 1)
            {
                // Only entities that share this DbName matter; the first keeps the plain name and
                // later ones get an index suffix, so the second of three "Orders" entities becomes
                // "Orders_a1".
                ReportEntityCollection entitiesSameDbName = pageInfo.Report.EntitiesNoSchema.GetEntitiesByDbName(this.DbName);
                if (entitiesSameDbName.Count > 1)
                {
                    int entityIdx = entitiesSameDbName.IndexOf(entitiesSameDbName.GetEntity(Name, false, true));
                    if (entityIdx > 0)
                    {
                        return $"{DbName}_a{entityIdx}";
                    }
                }
            }
            return null;
        }

        // This ColumnType relates specifically to the GetItemSources command.
        // Since this request supplies limited information in the Column-level DataRow, we need this information to mark the datasource
        // to know if the item is visible or not. This will enable us to be certain that SQL JOINs with this item will not fail because
        // those fields aren't in the original datasource and presented by GetItemSources.
        public void AddColumnToSchema(string columnName, int dataType, EntityColumnType columnType = EntityColumnType.Normal)
        {
            // The new row goes into the cached DataSource table, loading it first if needed, with
            // zero for the length, precision and scale fields.
            DataRow dr = DataSource.NewRow();
            dr["actual_name"] = columnName;
            dr["column_name"] = columnName;
            dr["data_type"] = EntityColumn.GetDataType(dataType);
            dr["data_length"] = 0;
            dr["numeric_precision"] = 0;
            dr["numeric_scale"] = 0;

            if (columnType != EntityColumnType.Normal)
            {
                // The "type" column is added on demand, only the first time a non-normal column is
                // added.
                if (!DataSource.Columns.Contains("type"))
                {
                    DataSource.Columns.Add("type", typeof(int));
                }

                dr["type"] = columnType;
            }

            DataSource.Rows.Add(dr);
        }

        public override string ToString()
        {
            // The stored backslash marker is turned back into backslashes, giving "type
            // category.name", or "type name" when there is no category.
            return !string.IsNullOrEmpty(Category)
                ? (ObjectType + " " + Category.Replace("|*{*}*|", '\\'.ToString()) + "." + Name)
                : ObjectType + " " + Name;
        }

        // remember, the object must be within the listEntity and not cloned etc.
        public int Index
        {
            get { return entityData.index; }
        }

        public bool IsParameterEntity
        {
            get { return entityData.IsParameterEntity; }
            set
            {
                MakeUpdatable();
                entityData.IsParameterEntity = value;
            }
        }

        public bool IsUpdatable
        {
            get { return isUpdatable; }
        }

        /// <summary>
        /// Copy-on-write: the first change clones the shared data so other holders are not
        /// affected, then registers the clone with the owning collection so it keeps track of the
        /// new instance. Later calls do nothing.
        /// </summary>
        public void MakeUpdatable()
        {
            if (!isUpdatable)
            {
                logger.Warn("Creating Local Copy of Entity '" + Name + "'");
                entityData = entityData.Clone(null, true);
                isUpdatable = true;

                if (collectionManagement != null)
                {
                    collectionManagement(CollectionManagementAction.RegisterEntityData, this);
                    // The return skips the warning below, which is only logged when no delegate is
                    // set.
                    return;
                }

                logger.Warn("No CollectionManagement Delegate Specified");
            }
        }

        /// <summary>
        /// The copy owns its cloned data and is updatable at once, but it has no
        /// collectionManagement delegate, so its changes are not registered with any collection.
        /// </summary>
        public Entity Clone()
        {
            return new Entity(entityData.Clone(null, true), true);
        }

        /// <summary>
        /// Only LanvalinFormula columns are expanded. Hidden ones become NULL(), and visible ones
        /// are wrapped in parentheses so their operators keep precedence. For example, "={A}" with
        /// value "X+1" becomes "=(X+1)".
        /// </summary>
        public static string ReplaceLanvalinFormulaFields(PageInfo pageInfo, string text)
        {
            // Formula          fieldname=        =fieldname        =anything else
            // Substitution       =value             =value            text='value'
            // NonFormula         value                value                 value
            // example:         ACCTCODE = {ACCTCODE_NUMBER}
            if (text.StartsWith("="))
            {
                // Formula text is scanned for every referenced column name, and each reference of
                // the form {column} is replaced.
                foreach (string columnName in EntityColumnsCollection.GetColumnNames(pageInfo, text, true, false))
                {
                    EntityColumnMetadata columnMetadata = pageInfo.SetupData.Entities.GetColumnMetaData(columnName, false);

                    if (columnMetadata != null && columnMetadata.ColumnSource == EntityColumnSource.LanvalinFormula)
                    {
                        if (columnMetadata.IsVisible == ConditionalBoolean.False)
                        {
                            // Each occurrence of the braced name is replaced, so a column used
                            // twice is expanded twice.
                            text = text.Replace(string.Format("{0}{1}{2}", '{', columnName, '}'), "NULL()");
                        }
                        else
                        {
                            text = text.Replace(string.Format("{0}{1}{2}", '{', columnName, '}'), string.Format("({0})", columnMetadata.ColumnValue));
                        }
                    }
                }
            }
            else
            {
                // When a field is dragged from the inheritance "+" region to one of the Sort/Group sections, it does not substitute the "flattened out" value.
                // This is why we check for it here and manually substitute the "=" right out the front.
                string columnNameUndelimited = text;

                // Text without a leading "=" is treated as one bare column name and, when it is a
                // formula column, replaced entirely by a formula that starts with "=".
                EntityColumnMetadata columnMetadata = pageInfo.SetupData.Entities.GetColumnMetaData(columnNameUndelimited, false);
                if (columnMetadata != null && columnMetadata.ColumnSource == EntityColumnSource.LanvalinFormula)
                {
                    if (columnMetadata.IsVisible == ConditionalBoolean.False)
                    {
                        text = "=NULL()";
                    }
                    else
                    {
                        text = $"={columnMetadata.ColumnValue}";
                    }
                }
            }

            return text;
        }

        public static string ReplaceSortAndGroupByValues(PageInfo pageInfo, string text)
        {
            // Formula          fieldname=        =fieldname        =anything else
            // Substitution       =value             =value            
            // NonFormula         value                value                 value
            // example:         VendorState = Trim({VendorState})
            if (text.StartsWith("="))
            {
                // A column's sort and group formula replaces its braced reference in parentheses;
                // for example "={VendorState}" whose formula is "Trim({VendorState})" becomes
                // "=(Trim({VendorState}))".
                foreach (string columnName in EntityColumnsCollection.GetColumnNames(pageInfo, text, true, false))
                {
                    EntityColumnMetadata columnMetadata = pageInfo.SetupData.Entities.GetColumnMetaData(columnName, false);

                    if (columnMetadata != null && !string.IsNullOrEmpty(columnMetadata.SortAndGroupByFormula))
                    {
                        text = text.Replace(string.Format("{0}{1}{2}", '{', columnName, '}'), string.Format("({0})", columnMetadata.SortAndGroupByFormula));
                    }
                }
            }
            else
            {
                // When a field is dragged from the inheritance "+" region to one of the Sort/Group sections, it does not substitute the "flattened out" value.
                // This is why we check for it here and manually substitute the "=" right out the front.
                string columnNameUndelimited = text;

                // Bare text is looked up as a column name and, when it has a sort and group
                // formula, is replaced by "=" followed by that formula without parentheses.
                EntityColumnMetadata columnMetadata = pageInfo.SetupData.Entities.GetColumnMetaData(columnNameUndelimited, false);

                if (columnMetadata != null && !string.IsNullOrEmpty(columnMetadata.SortAndGroupByFormula))
                {
                    text = $"={columnMetadata.SortAndGroupByFormula}";
                }
            }

            return text;
        }
    }
}
