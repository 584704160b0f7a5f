/*
 * Models one join between two report entities: which entity is joined to which, the clauses that
 * link their columns, the join and relation type, a weight and a comma-separated category list.
 * Entity ids are the stored state, and the Entity objects are looked up lazily from the cached
 * PageInfo setup data and kept until the id changes. LoadData builds a join from a DataRow in any
 * of three row layouts and sets IsValid, while SaveData writes one join row plus one column row
 * and one clause row per JoinColumn into a DataSet. Changes to id-bearing properties report the
 * previous ObjectIdentity through IdentityChangeDelegate, and most setters call ParentUpdateCheck
 * before they change anything.
 */
namespace QuaneVo.Api.Reports
{
    using Common;
    using Data;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;



    public class Join : ConfigObj
    {

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Id of the source entity; this, not fromEntity, is the value that identity, saving and
        /// lazy lookup rely on.
        /// </summary>
        private string entityFromId;

        private string entityToId;

        /// <summary>
        /// Cached entity for entityFromId; null means "not resolved yet", and FromEntity fills it
        /// on first use.
        /// </summary>
        private Entity fromEntity;

        private Entity toEntity;

        /// <summary>
        /// Ordered clauses; ToString, IsAdvancedJoin and SaveData all walk it in index order.
        /// </summary>
        private JoinColumnCollection joinColumnCollection;

        private JoinType type;

        /// <summary>
        /// Relation kind stored as 0 to 3, mapped to "11", "1M", "M1" and "MM" by
        /// GetRelationTypeStr and SetRelationType.
        /// </summary>
        private int relationType;

        private int weight;

        private string category;

        public bool IsFromParent { get; set; }

        /// <summary>
        /// Fetched from the cache on every access rather than stored, so each entity or category
        /// lookup uses whatever the cache currently holds.
        /// </summary>
        private PageInfo GetPageInfo => PageInfoCache.GetPageInfo(true);

        /// <summary>
        /// Used as a set (key and value are the same string) holding the split Category, so
        /// IsInCategory can test membership directly.
        /// </summary>
        private readonly Dictionary<string, string> categoryItems = new Dictionary<string, string>();
        /// <summary>
        /// Assigned by a field initializer, so every instance, including one made by the copy
        /// constructor or Clone, gets its own new value.
        /// </summary>
        private readonly Guid JoinId = Guid.NewGuid();

        public Join() : base()
        {
            this.joinColumnCollection = new JoinColumnCollection();

        }

        [Obsolete("PageInfo is no longer required")]
        public Join(PageInfo pageInfo) : this()
        {
        }

        /// <summary>
        /// With identifyById the two arguments are stored as ids without any lookup; otherwise they
        /// are treated as entity names and resolved right away, which fills both the id and the
        /// cached entity.
        /// </summary>
        public Join(string fromEntityName, string toEntityName, bool identifyById = false) : this()
        {
            if (identifyById)
            {
                this.entityFromId = fromEntityName;
                this.entityToId = toEntityName;
                return;
            }

            // This path reads the inherited pageInfo, unlike the lazy getters, which go through
            // GetPageInfo.
            this.fromEntity = this.pageInfo.SetupData.Entities.GetEntity(fromEntityName, false, true);
            this.toEntity = this.pageInfo.SetupData.Entities.GetEntity(toEntityName, false, true);
            this.entityFromId = fromEntity.Id;
            this.entityToId = toEntity.Id;
        }

        /// <summary>
        /// Copies each join-specific field directly rather than through the setters, so no
        /// ParentUpdateCheck or identity callback runs. Resolved entities are shared with the
        /// source, while the column collection is cloned and the category entries are copied, so
        /// editing clauses or categories on the copy leaves the source unchanged.
        /// </summary>
        public Join(Join join) : base(join)
        {
            this.entityToId = join.entityToId;
            this.entityFromId = join.entityFromId;
            this.fromEntity = join.fromEntity;
            this.toEntity = join.toEntity;
            this.joinColumnCollection = join.joinColumnCollection.Clone();
            this.type = join.type;
            this.relationType = join.relationType;
            this.weight = join.weight;
            this.category = join.category;
            foreach (KeyValuePair<string, string> p in join.categoryItems)
            {
                this.categoryItems.Add(p.Key, p.Value);
            }
        }

        /// <summary>
        /// Builds a join from a stored row; check IsValid afterwards, because LoadData returns
        /// early with IsValid false when either entity can't be found.
        /// </summary>
        public Join(PageInfo pageInfo, DataRow dr, bool isReportJoinCollection) : this()
        {
            this.LoadData(pageInfo, dr, isReportJoinCollection);
        }

        /// <summary>
        /// Key built from from-id, to-id and category, for example "E1~E2~sales,hr"; the id and
        /// Category setters all change it.
        /// </summary>
        public override string ObjectIdentity => $"{this.EntityFromId}~{this.EntityToId}~{category}";


        /// <summary>
        /// Renders a readable summary such as "JOIN Orders TO Customers ON a = b AND c = d".
        /// Display names come from the lazily resolved entities, so a missing entity raises an
        /// exception, which the catch turns into an error string rather than letting ToString
        /// throw.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("JOIN " + this.DisplayFromName + " TO " + this.DisplayToName + " ON ");
                // The conjunction printed before clause i is the one stored on clause i-1, so the
                // last clause's conjunction is never printed. With clauses (a=b, AND) and (c=d,
                // OR), the text is "a = b AND c = d".
                string sConjunction = string.Empty;
                for (int i = 0; i < joinColumnCollection.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" " + sConjunction + " ");
                    }
                    JoinColumn jcol = joinColumnCollection[i];
                    sb.Append(jcol.FromColumn.KeyName + " = " + jcol.ToColumn.KeyName);
                    sConjunction = jcol.Conjunction.ToString();
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "JOIN ToString() Error:" + ex.Message;
            }
        }



        /// <summary>
        /// Compares only the two resolved entities and the affinity; clauses, join type, relation
        /// type and category are not considered. Reading FromEntity and ToEntity here can trigger
        /// the lazy lookup and its exception.
        /// </summary>
        public bool SameJoin(Join join)
        {
            if (!join.FromEntity.Equals(this.FromEntity) || !join.ToEntity.Equals(this.ToEntity) || join.Affinity != this.Affinity)
            {
                return false;
            }
            return true;
        }

        public string EntityFromId
        {
            get
            {
                return this.entityFromId;
            }
            set
            {
                // Setting the same id again does nothing, so no update check or identity callback
                // fires.
                if (this.entityFromId != value)
                {
                    this.ParentUpdateCheck("EntityFromId");
                    // The identity must be read before the field changes so the callback receives
                    // the old key and can find the join under it.
                    string identity = this.ObjectIdentity;
                    this.entityFromId = value;
                    // Drops the cached entity so FromEntity resolves the new id on next access,
                    // rather than returning the entity for the old id.
                    this.fromEntity = null;
                    this.IdentityChangeDelegate?.Invoke(this, identity);
                }
            }
        }

        public string EntityToId
        {
            get
            {
                return this.entityToId;
            }
            set
            {
                if (this.entityToId != value)
                {
                    // As on the from side, the old identity is captured before the to id changes.
                    this.ParentUpdateCheck("EntityToId");
                    string identity = this.ObjectIdentity;
                    this.entityToId = value;
                    this.toEntity = null;
                    this.IdentityChangeDelegate?.Invoke(this, identity);
                }
            }
        }

        public string EntityFromName
        {
            get
            {
                return this.FromEntity.Name;
            }
            set
            {
                // Resolves the name to an id and assigns it through EntityFromId, so the cache
                // reset and identity callback happen there. The null-conditional allows an empty
                // join, but if an id is set and can't be resolved, FromEntity throws before the
                // comparison.
                if (this.FromEntity?.Name != value)
                {
                    this.ParentUpdateCheck("EntityFromName");
                    this.EntityFromId = pageInfo.SetupData.Entities.GetEntity(value, false, true).Id;

                }
            }
        }

        public string EntityToName
        {
            get
            {
                return this.ToEntity.Name;
            }
            set
            {
                if (this.ToEntity?.Name != value)
                {
                    this.ParentUpdateCheck("EntityToName");
                    this.EntityToId = pageInfo.SetupData.Entities.GetEntity(value, false, true).Id;
                }
            }
        }

        public string DbFromName
        {
            get
            {
                return this.FromEntity.DbName;
            }
        }

        public string DbToName
        {
            get
            {
                return this.ToEntity.DbName;
            }
        }

        public string DisplayFromName
        {
            get
            {
                return this.FromEntity.DbDisplayName;
            }
        }

        public string DisplayToName
        {
            get
            {
                return this.ToEntity.DbDisplayName;
            }
        }

        /// <summary>
        /// A non-throwing check: true when an entity is already cached or the id can be found,
        /// unlike FromEntity, which throws on a miss. LoadData uses these checks to mark a join
        /// invalid.
        /// </summary>
        public bool HasValidFromEntity => this.fromEntity != null || this.GetPageInfo.SetupData.Entities.GetById(entityFromId) != null;
        public bool HasValidToEntity => this.toEntity != null || this.GetPageInfo.SetupData.Entities.GetById(entityToId) != null;

        internal Entity FromEntity
        {
            get
            {
                // When the id is null or empty, no lookup happens and null is returned, so callers
                // such as DbFromName then fail on a null dereference instead of this exception.
                if (this.fromEntity == null && !string.IsNullOrEmpty(this.entityFromId))
                {
                    this.fromEntity = this.GetPageInfo.SetupData.Entities.GetById(this.entityFromId);
                    if (this.fromEntity == null)
                    {
                        throw new Exception("Unable to locate From Entity using Id '" + this.entityFromId + "'");
                    }
                }
                return this.fromEntity;
            }
        }

        internal Entity ToEntity
        {
            get
            {
                if (this.toEntity == null && !string.IsNullOrEmpty(this.entityToId))
                {
                    this.toEntity = this.GetPageInfo.SetupData.Entities.GetById(this.entityToId);
                    if (this.toEntity == null)
                    {
                        throw new Exception("Unable to locate To Entity using Id '" + this.entityToId + "'");
                    }
                }
                return this.toEntity;
            }
        }

        public JoinColumnCollection JoinColumns
        {
            get
            {
                return this.joinColumnCollection;
            }
            set
            {
                this.ParentUpdateCheck("JoinColumns");
                this.joinColumnCollection = value;
            }
        }

        public JoinType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.ParentUpdateCheck("Type");
                this.type = value;
            }
        }

        public bool IsLeftOuter
        {
            get
            {
                // A full outer join counts as both left outer and right outer, so IsLeftOuter and
                // IsRightOuter are both true for it.
                return this.Type == JoinType.LeftOuter || this.Type == JoinType.FullOuter;
            }
        }

        public bool IsRightOuter
        {
            get
            {
                return this.Type == JoinType.RightOuter || this.Type == JoinType.FullOuter;
            }
        }

        public int RelationType
        {
            get
            {
                return this.relationType;
            }
            set
            {
                this.ParentUpdateCheck("RelationType");
                this.relationType = value;
            }
        }

        public int Weight
        {
            get
            {
                return this.weight;
            }
            set
            {
                this.ParentUpdateCheck("Weight");
                this.weight = value;
            }
        }

        /// <summary>
        /// Converts between the in-memory Category string and its saved form through the setup
        /// data's ParseCategoryString, with the flag false when reading and true when writing.
        /// LoadData and SaveData use this form for setup joins and the raw Category for report join
        /// collections.
        /// </summary>
        public string SaveCategory
        {
            get
            {
                return this.GetPageInfo.SetupData.Categories.ParseCategoryString(this.Category, false);
            }
            set
            {
                this.ParentUpdateCheck("SaveCategory");
                // Assigns through Category so categoryItems is rebuilt from the converted string.
                this.Category = this.GetPageInfo.SetupData.Categories.ParseCategoryString(value, true);
            }
        }

        public string Category
        {
            get
            {
                return this.category;
            }
            set
            {
                this.ParentUpdateCheck("Category");
                this.category = value;
                this.categoryItems.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    // Empty segments are dropped and segments aren't trimmed, so "a,,b,a" gives
                    // items a and b, while "a, b" gives "a" and " b".
                    string[] catLvls = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string item in catLvls)
                    {
                        // Repeated names would make Dictionary.Add throw, so each duplicate is
                        // skipped.
                        if (!this.categoryItems.ContainsKey(item))
                        {
                            this.categoryItems.Add(item, item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Treats an empty query and an uncategorised join as matching everything. A join in "a,b"
        /// matches "a", null and "", but not "c", and a join with no category matches "c".
        /// </summary>
        public bool IsInCategory(string category)
        {
            if (string.IsNullOrEmpty(category) || categoryItems.Count == 0 || this.categoryItems.ContainsKey(category))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Values outside 0 to 3 give an empty string, which SaveData would then write as the
        /// relation_type.
        /// </summary>
        public string GetRelationTypeStr()
        {
            string strRelType = "";

            switch (this.relationType)
            {
                case 0: strRelType = "11"; break;
                case 1: strRelType = "1M"; break;
                case 2: strRelType = "M1"; break;
                case 3: strRelType = "MM"; break;
            }

            return strRelType;
        }

        /// <summary>
        /// An unrecognised string leaves relationType unchanged. This writes the field directly,
        /// without ParentUpdateCheck, unlike the RelationType setter.
        /// </summary>
        public void SetRelationType(string type)
        {
            switch (type)
            {
                case "11": this.relationType = 0; break;
                case "1M": this.relationType = 1; break;
                case "M1": this.relationType = 2; break;
                case "MM": this.relationType = 3; break;
            }
        }

        public string GetJoinTypeStr()
        {
            string strJoinType = "";

            switch (this.type)
            {
                case JoinType.Inner: strJoinType = "inner"; break;
                case JoinType.LeftOuter: strJoinType = "leftouter"; break;
                case JoinType.RightOuter: strJoinType = "rightouter"; break;
                case JoinType.FullOuter: strJoinType = "fullouter"; break;
            }

            return strJoinType;
        }

        /// <summary>
        /// Inverse of GetJoinTypeStr; unknown text, including different letter case, leaves the
        /// current type unchanged. Like SetRelationType, it sets the field without the setter's
        /// check.
        /// </summary>
        public void SetJoinType(string type)
        {
            switch (type)
            {
                case "inner": this.type = JoinType.Inner; break;
                case "leftouter": this.type = JoinType.LeftOuter; break;
                case "rightouter": this.type = JoinType.RightOuter; break;
                case "fullouter": this.type = JoinType.FullOuter; break;
            }
        }

        /// <summary>
        /// The SQL keyword phrase for the join type; any value not listed gives an empty string.
        /// </summary>
        public string JoinText
        {
            get
            {
                switch (this.Type)
                {
                    case JoinType.Inner:
                        return "INNER JOIN";
                    case JoinType.LeftOuter:
                        return "LEFT OUTER JOIN";
                    case JoinType.RightOuter:
                        return "RIGHT OUTER JOIN";
                    case JoinType.FullOuter:
                        return "FULL OUTER JOIN";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Reverses the join in place and returns this same instance rather than a copy; use Clone
        /// first to keep the original.
        /// </summary>
        public Join ReverseJoin()
        {
            this.ParentUpdateCheck("ReverseJoin()");
            // The ids and cached entities are swapped directly in the fields rather than through
            // the setters, so the cached entities remain valid for their new sides and no identity
            // callback runs.
            string temp = this.entityFromId;
            this.entityFromId = this.entityToId;
            this.entityToId = temp;

            Entity tempEntity = this.fromEntity;
            this.fromEntity = this.toEntity;
            this.toEntity = tempEntity;

            // The clauses must be reversed as well, so each clause's from side matches the new
            // from entity.
            this.JoinColumns.ReverseColumns();

            // Swapping the sides turns A LEFT JOIN B into B RIGHT JOIN A. Inner and full outer
            // joins are symmetric and stay as they are.
            switch (this.Type)
            {
                case JoinType.LeftOuter:
                    this.Type = JoinType.RightOuter;
                    break;
                case JoinType.RightOuter:
                    this.Type = JoinType.LeftOuter;
                    break;
            }

            // One-to-many read from the other side is many-to-one (1 and 2 swap), while 0 and 3
            // are symmetric.
            switch (this.RelationType)
            {
                case 1:
                    this.RelationType = 2;
                    break;
                case 2:
                    this.RelationType = 1;
                    break;
            }

            return this;
        }

        /// <summary>
        /// A copy made by the copy constructor, then marked not static.
        /// </summary>
        public Join Clone()
        {
            return new Join(this)
            {
                IsStatic = false
            };
        }


        public bool IsValid { get; private set; }

        /// <summary>
        /// Accepts an entity id, an entity name or a database name, tried in that order, and throws
        /// if none of them matches. This lets name columns in old rows hold any of these three
        /// forms.
        /// </summary>
        private string GetEntityId(PageInfo pageInfo, string identifier)
        {
            Entity entity = pageInfo.SetupData.Entities.GetById(identifier);
            if (entity == null)
            {
                entity = pageInfo.SetupData.Entities.GetEntity(identifier, false, true);
            }
            if (entity == null)
            {
                entity = pageInfo.SetupData.Entities.GetEntityByDbName(identifier);
            }
            if (entity == null)
            {
                throw new Exception("Unable to identify ENTITY for JOIN from " + identifier);
            }
            return entity.Id;
        }

        /// <summary>
        /// The join's own columns are read from dr's table, and clauses come from child rows
        /// through the relations "join_clause", "join_key" and "join_joincol". The entities must be
        /// resolved before clauses are added because the clause code reads EntityFromName and
        /// EntityToName. Clauses are appended to the existing collection, not cleared first.
        /// </summary>
        internal void LoadData(PageInfo pageInfo, DataRow dr, bool isReportJoinCollection)
        {
            DataColumnCollection dcol = dr.Table.Columns;
            string entityName;

            //affinity
            if (dcol.Contains("affinity") && dr["affinity"] != DBNull.Value)
            {
                // Enum.Parse throws on text that names no ObjectAffinity member, and nothing here
                // catches it.
                this.Affinity = (ObjectAffinity)Enum.Parse(typeof(ObjectAffinity), (string)dr["affinity"]);
            }

            // Reset first so that a row without id columns falls through to the name lookup below.
            entityFromId = entityToId = null;

            //entity from/to id
            if (dcol.Contains("entity_from_id"))
            {
                // entity_to_id is read whenever entity_from_id exists, so the two columns are
                // expected together. A DBNull value becomes an empty string, which sends that side
                // to the name fallback.
                entityFromId = dr["entity_from_id"].ToString();
                entityToId = dr["entity_to_id"].ToString();
            }

            //entity from/to name
            if (string.IsNullOrEmpty(entityFromId) && dcol.Contains("entity_from_name"))
            {
                //try by name or dbName
                entityFromId = GetEntityId(pageInfo, dr["entity_from_name"].ToString());
            }
            if (string.IsNullOrEmpty(entityToId) && dcol.Contains("entity_to_name"))
            {
                entityToId = GetEntityId(pageInfo, dr["entity_to_name"].ToString());
            }

            // On an unresolvable entity, the join is logged and marked invalid and loading stops,
            // so clauses, type, weight and category stay unset.
            entityName = $"'{this.entityFromId}' -> '{this.entityToId}'";
            if (!this.HasValidFromEntity)
            {
                logger.Warn($"Unknown From Entity: {entityName}");
                IsValid = false;
                return;
            }
            else if (!this.HasValidToEntity)
            {
                logger.Warn($"Unknown To Entity: {entityName}");
                IsValid = false;
                return;
            }

            //columns
            if (dcol.Contains("col_from_name"))
            {
                // Oldest layout: one clause per row, taken from the col_from_name and col_to_name
                // columns on the join row itself.
                JoinColumns.Add(this.EntityFromName, dr["col_from_name"].ToString(), this.EntityToName, dr["col_to_name"].ToString());
            }
            else
            {
                //new format join_clause
                DataRow[] childRows = dr.GetChildRows("join_clause");

                if (childRows.Length > 0)
                {
                    // Checked once on the first child row because all child rows share one table
                    // schema.
                    bool getLeftEntity = childRows[0].Table.Columns.Contains("left_entity");
                    bool getRightEntity = childRows[0].Table.Columns.Contains("right_entity");

                    foreach (DataRow row in childRows)
                    {
                        try
                        {
                            // An override applies only when the column exists and holds a value;
                            // otherwise the clause side uses the join's own entity.
                            bool hasLeftEntity = getLeftEntity && row["left_entity"] != DBNull.Value;
                            bool hasRightEntity = getRightEntity && row["right_entity"] != DBNull.Value;

                            // Each text field is parsed strictly, by enum name or as an integer,
                            // so a bad value throws and is logged and rethrown below, aborting the
                            // whole load.
                            JoinColumn col = JoinColumns.Add((JoinExpressionType)Enum.Parse(typeof(JoinExpressionType), row["left_side_type"].ToString()),
                                                             hasLeftEntity ? (string)row["left_entity"] : EntityFromName,
                                                             row["left_side"].ToString(),
                                                             (JoinComparison)Enum.Parse(typeof(JoinComparison), row["comparison"].ToString()),
                                                             (JoinExpressionType)Enum.Parse(typeof(JoinExpressionType), row["right_side_type"].ToString()),
                                                             hasRightEntity ? (string)row["right_entity"] : EntityToName,
                                                             row["right_side"].ToString(),
                                                             (JoinConjunction)Enum.Parse(typeof(JoinConjunction), row["conjunction"].ToString()),
                                                             int.Parse(row["level"].ToString()));
                            // The flags record that the entity came from the row, so SaveData
                            // writes left_entity and right_entity back only for these clauses.
                            col.hasFromColumnEntityOverride = hasLeftEntity;
                            col.hasToColumnEntityOverride = hasRightEntity;
                        }
                        catch (Exception e)
                        {
                            // Logs the resolved entities of the failing join before rethrowing
                            // with the original stack trace.
                            logger.Error(string.Format("Failure loading Join {0}=>{1}", this.fromEntity, this.toEntity), e);
                            throw;
                        }
                    }
                }
                else
                {
                    //old format
                    //join_joincol, key
                    childRows = dr.GetChildRows("join_key");
                    // Old-format key and joincol rows both become equality clauses joined by AND
                    // at level 0; a side is typed Expression when SqlObject recognises it as one,
                    // else Column.
                    foreach (DataRow row2 in childRows)
                    {
                        string from = row2["col_from_name"].ToString();
                        string to = row2["col_to_name"].ToString();

                        this.JoinColumns.Add(
                            expressionType: SqlObject.IsDbFormula(from) ? JoinExpressionType.Expression : JoinExpressionType.Column,
                            fromEntity: this.EntityFromName,
                            fromColumn: from,
                            comparison: JoinComparison.EQ,
                            toType: SqlObject.IsDbFormula(to) ? JoinExpressionType.Expression : JoinExpressionType.Column,
                            toEntity: this.EntityToName,
                            toColumn: to,
                            conjunction: JoinConjunction.AND,
                            level: 0
                        );
                    }

                    // Rows from join_joincol are appended after those from join_key, so key
                    // clauses come first in the collection.
                    childRows = dr.GetChildRows("join_joincol");
                    foreach (DataRow row3 in childRows)
                    {
                        string from = row3["col_from_name"].ToString();
                        string to = row3["col_to_name"].ToString();

                        this.JoinColumns.Add(
                            expressionType: SqlObject.IsDbFormula(from) ? JoinExpressionType.Expression : JoinExpressionType.Column,
                            fromEntity: this.EntityFromName,
                            fromColumn: from,
                            comparison: JoinComparison.EQ,
                            toType: SqlObject.IsDbFormula(to) ? JoinExpressionType.Expression : JoinExpressionType.Column,
                            toEntity: this.EntityToName,
                            toColumn: to,
                            conjunction: JoinConjunction.AND,
                            level: 0
                        );
                    }
                }
            }
            //join_type
            if (dcol.Contains("join_type"))
            {
                // Join and relation types go through the lenient string setters, so unknown text
                // keeps the default value rather than failing the load.
                this.SetJoinType(dr["join_type"].ToString());
            }
            //relation_type
            if (dcol.Contains("relation_type"))
            {
                this.SetRelationType(dr["relation_type"].ToString());
            }
            //weight
            if (dcol.Contains("weight"))
            {
                // Convert.ToInt32 throws on DBNull or on text that isn't a number.
                this.Weight = Convert.ToInt32(dr["weight"]);
            }

            //category
            if (dcol.Contains("category"))
            {
                // Report join collections store the category as given, while setup joins convert
                // it through SaveCategory, the reverse of the choice SaveData makes.
                if (isReportJoinCollection)
                {
                    this.Category = dr["category"].ToString();
                }
                else
                {
                    this.SaveCategory = dr["category"].ToString();
                }
            }
            // Set only after every part has loaded; any exception above leaves it at its earlier
            // value.
            this.IsValid = true;
        }

        /// <summary>
        /// Needs tables "join" and "clause" in ds, plus "key" for report join collections or
        /// "joincol" for setup. Each call adds one join row, then one column row and one clause row
        /// per JoinColumn, each linked to the join row with SetParentRow.
        /// </summary>
        public void SaveData(DataSet ds, bool isReportJoinCollection)
        {
            DataTable tblJoin = ds.Tables["join"];
            DataTable tblClause = ds.Tables["clause"];
            DataRow dr = tblJoin.NewRow();
            DataTable tblCols = null;

            // Affinity is written by name so the Enum.Parse in LoadData can read it back.
            dr["affinity"] = this.Affinity.ToString();

            if (isReportJoinCollection)
            { //reportjoins
                tblCols = ds.Tables["key"];

                //entity_from_name,entity_to_name
                dr["entity_from_id"] = entityFromId;
                dr["entity_to_id"] = entityToId;
                dr["entity_from_name"] = entityFromId;
                dr["entity_to_name"] = entityToId;
            }
            else
            {  //setup
                tblCols = ds.Tables["joincol"];

                dr["entity_from_id"] = entityFromId;
                dr["entity_to_id"] = entityToId;
                dr["entity_from_name"] = entityFromId;
                dr["entity_to_name"] = entityToId;
            }

            // Ids are written again after the branch, so both modes end with the same id values in
            // the row.
            dr["entity_from_id"] = entityFromId;
            dr["entity_to_id"] = entityToId;

            //type
            dr["join_type"] = GetJoinTypeStr();

            //relation_type
            dr["relation_type"] = GetRelationTypeStr();

            //weight
            dr["weight"] = this.Weight;

            //category
            if (!String.IsNullOrEmpty(Category))
            {
                // Skipped when the category is empty, so the column keeps its default and
                // IsInCategory treats the join as uncategorised after a reload.
                dr["category"] = isReportJoinCollection ? Category : SaveCategory;
            }

            // The join row is added to its table before any child row refers to it.
            tblJoin.Rows.Add(dr);

            foreach (JoinColumn jcol in JoinColumns)
            {
                //key
                DataRow drc = tblCols.NewRow();

                if (isReportJoinCollection)
                {  //reportjoin
                    // Report collections save column names derived through the page's
                    // mnemonic-to-id lookup on the full key name, not the plain key name used for
                    // setup joins.
                    drc["col_from_name"] = Utilities.GetColumnName(GetPageInfo.GetIdFromMnemonic(jcol.FromColumn.FullKeyName));
                    drc["col_to_name"] = Utilities.GetColumnName(GetPageInfo.GetIdFromMnemonic(jcol.ToColumn.FullKeyName));
                }
                else
                { //join
                    drc["col_from_name"] = jcol.FromColumn.KeyName;
                    drc["col_to_name"] = jcol.ToColumn.KeyName;
                }

                // Linking each child to the join row is how LoadData later finds these rows
                // through GetChildRows.
                drc.SetParentRow(dr);
                tblCols.Rows.Add(drc);

                //clause
                DataRow drClause = tblClause.NewRow();

                if (isReportJoinCollection)
                { //reportjoins
                    drClause["left_side"] = Utilities.GetColumnName(GetPageInfo.GetIdFromMnemonic(jcol.FromColumn.FullKeyName));
                    drClause["right_side"] = Utilities.GetColumnName(GetPageInfo.GetIdFromMnemonic(jcol.ToColumn.FullKeyName));
                }
                else
                {  //setup
                    // Setup clauses keep column keys as they are but save expression sides as
                    // formula text, through OutputKeyColumnName.
                    drClause["left_side"] = OutputKeyColumnName(jcol.FromColumn);
                    drClause["right_side"] = OutputKeyColumnName(jcol.ToColumn);
                }

                // Entity names are written only for sides flagged as overridden, matching the
                // condition LoadData used when it read them.
                if (jcol.hasToColumnEntityOverride)
                {
                    drClause["right_entity"] = jcol.ToColumn.EntityName;
                }
                if (jcol.hasFromColumnEntityOverride)
                {
                    drClause["left_entity"] = jcol.FromColumn.EntityName;
                }

                // Enums are stored by name and level as text, which is the form LoadData parses
                // from join_clause rows.
                drClause["conjunction"] = Enum.GetName(typeof(JoinConjunction), jcol.Conjunction);
                drClause["level"] = jcol.Level.ToString();
                drClause["comparison"] = Enum.GetName(typeof(JoinComparison), jcol.Comparison);
                drClause["right_side_type"] = Enum.GetName(typeof(JoinExpressionType), jcol.ToColumn.ExpressionType);
                drClause["left_side_type"] = Enum.GetName(typeof(JoinExpressionType), jcol.FromColumn.ExpressionType);
                drClause.SetParentRow(dr);
                tblClause.Rows.Add(drClause);
            }
        }

        /// <summary>
        /// Column-typed sides always return the key unchanged; other sides return the extracted
        /// formula text only when the key is recognised as a DB formula, and the raw key otherwise.
        /// </summary>
        private static string OutputKeyColumnName(KeyColumn keyCol)
        {
            if (keyCol.ExpressionType != JoinExpressionType.Column && SqlObject.IsDbFormula(keyCol.KeyName))
            {
                return SqlObject.GetDbFormulaText(keyCol.KeyName);
            }
            return keyCol.KeyName;
        }


        /// <summary>
        /// True when any clause goes beyond the simple form of equality between a column of the
        /// from entity and a column of the to entity, chained with the default conjunction. An
        /// empty clause list gives false.
        /// </summary>
        public bool IsAdvancedJoin
        {
            get
            {
                foreach (JoinColumn col in this.JoinColumns)
                {
                    // Compares against the enum's zero value, so any conjunction or comparison
                    // other than the default member marks the join as advanced.
                    if (col.Conjunction != 0)
                    {
                        return true;
                    }
                    else if (col.Comparison != 0)
                    {
                        return true;
                    }
                    else if (col.FromColumn.ExpressionType == JoinExpressionType.Constant || col.FromColumn.ExpressionType == JoinExpressionType.SubQuery)
                    {
                        return true;
                    }
                    else if (col.FromColumn.EntityName != this.EntityFromName)
                    {
                        return true;
                    }
                    else if (col.ToColumn.ExpressionType == JoinExpressionType.Constant || col.ToColumn.ExpressionType == JoinExpressionType.SubQuery)
                    {
                        return true;
                    }
                    else if (col.ToColumn.EntityName != this.EntityToName)
                    {
                        return true;
                    }

                }
                return false;
            }
        }

    }
}
