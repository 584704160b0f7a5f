/*
 * Holds the settings of one report entity: names, SQL and data source, a separate filter source,
 * schema, colour, affinity, per-entity collections of key columns, parameters, tenants and column
 * metadata, and counters used in join processing. The constructor gives each entity a new Guid,
 * used both as EntityDataId and as the text id, then creates the four collections empty.
 * MarkAsStatic flags the entity and those four collections. Clone builds a copy that either keeps
 * the id and name or, when given a new name, takes it as both and records the source id in
 * cloneFrom.
 */
using System;
using System.Data;
using System.Drawing;
using QuaneVo.Api.Common;
using static QuaneVo.Api.Common.Constants;

namespace QuaneVo.Api.Reports
{
    #region EntityData class
    
    internal class EntityData
    {
        /// <summary>
        /// Not stored on the entity; every read goes to PageInfoCache.GetPageInfo(true).
        /// </summary>
        private PageInfo pageInfo
        {
            get { return PageInfoCache.GetPageInfo(true); }
        }

        /// <summary>
        /// Set true by the constructor, where id is the text form of EntityDataId.
        /// </summary>
        internal bool idIsGuid;
        internal string name;
        internal string dbName;

        internal bool IsStatic { get; set; }

        /// The unique ID used to reference a entity throughout a plan
        public Guid EntityDataId { get; private set; }

        internal string id;
        /// <summary>
        /// Stays -1 until assigned; Clone copies it unchanged.
        /// </summary>
        internal int index = -1;
        internal string sqlStmt = "";
        internal int dataSourceId;

        internal bool groupByFlag;
        internal string objectDescription;
        internal string category;
        internal string schema;
        internal bool suppress_sort_filter;
        internal string objectType = "table";
        internal string filterSqlStmt = "";
        /// <summary>
        /// Defaults to -1, separate from dataSourceId, which defaults to 0.
        /// </summary>
        internal int filterDataSourceId = -1;
        internal string filterObjectType = "table";

        internal Color color = NoColor;

        internal wrSchemaAccessType schemaAccessType;

        internal bool hasInheritedCategory = true;
        internal bool hasInheritedDescription = true;
        internal string cloneFrom;

        /// This is used to zone entities into areas of the design canvas
        internal ObjectAffinity affinity;

        internal string filterDbName;
        internal string filterSchema;

        internal KeyColumnCollection keyColumnCollection;
        internal EntityParameterCollection parameterCollection;
        internal EntityTenantCollection tenantCollection;     
        internal EntityColumnMetadataCollection columnMetadataCollection;

        internal EntityTransform transform;
        internal DataTable dt;

        public bool IsParameterEntity;
        public bool BreakOnSortKeyFields;

        // Making this a seperate data object class as it is too cumbersome to have all the properties listed 
        // in a large API class.
        public EntityAnalysisData AnalysisData = new EntityAnalysisData();

        /// <summary>
        /// Static, so shared by every entity; Clone writes to it only when debug logging is
        /// enabled.
        /// </summary>
        private static Logger logger = Log.GetLogger("Lanvalin Logger");

        #region Join processing 

        // these values are used for join processing in relational
        // see http://en.wikipedia.org/wiki/Entity%E2%80%93relationship_model for background on these concepts
        internal int oneJoinCount; // number of unique 1-joins our entity takes
        internal int manyJoinCount; // number of unique many-joins our entity takes
        /// <summary>
        /// Clone does not copy this or the two join counts above, so a clone starts with them at
        /// their defaults.
        /// </summary>
        internal bool isAccountedFor = false; // entity is accounted for in the join processing

        #endregion

        #region Distinct processing

        internal KeyColumnCollection breakColumnCollection;

        #endregion

        /// Constructs a new entity with default settings
        public EntityData()
        {
            // id starts equal to EntityDataId; Clone may replace id, but the clone keeps its own
            // new EntityDataId.
            EntityDataId = Guid.NewGuid();
            id = EntityDataId.ToString();
            idIsGuid = true;
            Initialize();
        }

        private void Initialize()
        {
            keyColumnCollection = new KeyColumnCollection();
            parameterCollection = new EntityParameterCollection();
            tenantCollection = new EntityTenantCollection();
            columnMetadataCollection = new EntityColumnMetadataCollection();
        }

        /// <summary>
        /// Relies on all four collections being non-null, as Initialize leaves them.
        /// </summary>
        public void MarkAsStatic()
        {
            IsStatic = true;

            columnMetadataCollection.MarkAsStatic();
            tenantCollection.MarkAsStatic();
            keyColumnCollection.MarkAsStatic();
            parameterCollection.MarkAsStatic();
        }

        public EntityData Clone(string newEntityName = null, bool alwaysCopyCategory = false)
        {
            // A null or empty name counts as no new name. Example: Clone("Orders2") on id "Orders"
            // gives id and name "Orders2", cloneFrom "Orders" and the category copied; Clone()
            // keeps id and name, carries cloneFrom over and empties category unless
            // alwaysCopyCategory is true.
            bool newEntity = !string.IsNullOrEmpty(newEntityName);

            // set some default values
            EntityData e = new EntityData();

            e.id = newEntity ? newEntityName : id;
            e.name = newEntity ? newEntityName : name;
            e.dbName = dbName;
            e.sqlStmt = sqlStmt;
            e.dataSourceId = dataSourceId;
            e.objectType = objectType;
            e.schema = schema;
            e.suppress_sort_filter = suppress_sort_filter;
            e.objectDescription = objectDescription;
            e.schemaAccessType = schemaAccessType;
            e.cloneFrom = newEntity ? id : cloneFrom;
            e.affinity = affinity;

            if (newEntity || alwaysCopyCategory)
            {
                e.category = category;
            }
            else
            {
                e.category = string.Empty;
            }

            e.filterDbName = filterDbName;
            e.filterSqlStmt = filterSqlStmt;
            e.filterDataSourceId = filterDataSourceId;
            e.filterObjectType = filterObjectType;
            e.filterSchema = filterSchema;

            if (dt != null)
            {
                e.dt = dt.Copy();
            }

            // clone the entityColumnCollection
            if (keyColumnCollection != null)
            {
                // newEntityName is passed as is and may be null.
                e.keyColumnCollection = keyColumnCollection.Clone(newEntityName);
            }

            // clone the entityTenantCollection
            if (tenantCollection != null)
            {
                // Receives the clone's name, whether new or kept.
                e.tenantCollection = new EntityTenantCollection(tenantCollection, e.name);
            }

            // clone the entityParameterCollection
            if (parameterCollection != null)
            {
                e.parameterCollection = new EntityParameterCollection(parameterCollection);
            }

            if (columnMetadataCollection != null)
            {
                // Given both the source id and the clone's id; without a new name the two are
                // equal.
                e.columnMetadataCollection = new EntityColumnMetadataCollection(columnMetadataCollection,
                    id,
                    e.id);
            }

            if (transform != null)
            {
                e.transform = transform.Clone();
            }

            if (dt != null)
            {
                e.dt = dt.Copy();
            }

            e.index = index;

            // The message shows "Itself" only when newEntityName is null.
            if (logger.IsDebugEnabled)
                logger.Debug(string.Format("Cloned '{0}' (affinity:{1}) as '{2}' (affinity:{3})", name, this.affinity, newEntityName == null ? "Itself" : newEntityName, e.affinity));

            return e;
        }
    }
    
    #endregion
}
