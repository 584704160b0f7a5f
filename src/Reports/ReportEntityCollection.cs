/*
 * Holds the entities a report uses, each a copy taken from the setup's entity collection, and
 * blocks a second entity with the same Id through its own Add. LoadData reads the "entity" table
 * and resolves each row's name and clone reference against the setup entities. It clones the
 * match, repairs its category, notes names it cannot resolve for Validate, and sorts by name. Join
 * checks, join building and single-category checks read the setup data through pageInfo, and the
 * nested EntityColors picks a color for any entity that has none. XML serialization uses the
 * report DataSet schema, but ReadXml only buffers the data; OnDeserialization must then be called
 * with a PageInfo to fill the collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Text;

using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
    public class ReportEntityCollection : List<Entity>, IXmlSerializable
    {

        /// <summary>
        /// A static logger shared by every instance.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Set when the setup's custom code matches one fixed value, and turns on the extra debug
        /// messages in AddAllowingDuplicates and SaveData.
        /// </summary>
        private bool UseDetailLogging;

        /// <summary>
        /// Filled by LoadData and read by Validate through InvalidEntityNames.
        /// </summary>
        private List<string> invalidEntityNames = new List<string>();

        /// <summary>
        /// Orders entities by Name using string.CompareTo, which is culture-sensitive, and reduces
        /// the result to -1, 0 or 1.
        /// </summary>
        private class EntityComparer : IComparer<Entity>
        {
            public int Compare(Entity entityX, Entity entityY)
            {
                if (entityX.Name.CompareTo(entityY.Name) > 0)
                {
                    return 1;
                }
                if (entityX.Name.CompareTo(entityY.Name) < 0)
                {
                    return -1;
                }
                return 0;
            }
        }

        public class EntityColors
        {
            private ReportEntityCollection entities;
            /// <summary>
            /// Maps each palette color to its usage count; because the dictionary is ordered, the
            /// scan order follows the insertion order below.
            /// </summary>
            private OrderedDictionary colorDict = new OrderedDictionary();

            public EntityColors(ReportEntityCollection entities)
            {
                this.entities = entities;

                // MediumBlue is added first, so it wins ties and is also the fallback result.
                colorDict.Add(Color.MediumBlue, 0);
                colorDict.Add(Color.OliveDrab, 0);
                colorDict.Add(Color.Brown, 0);
                colorDict.Add(Color.DarkMagenta, 0);
                colorDict.Add(Color.DarkSlateGray, 0);
                colorDict.Add(Color.DodgerBlue, 0);
                colorDict.Add(Color.MediumSeaGreen, 0);
                colorDict.Add(Color.OrangeRed, 0);
                colorDict.Add(Color.MediumOrchid, 0);
                colorDict.Add(Color.Coral, 0);
            }

            /// <summary>
            /// Counts palette colors in use and returns the first one used less than the most-used
            /// one. With MediumBlue used twice and OliveDrab once, the maximum is 2 and OliveDrab
            /// is returned. If every color has the same count, including none in use, the result is
            /// MediumBlue.
            /// </summary>
            public Color GetNextColor()
            {
                for (int i = 0; i < colorDict.Count; i++)
                {
                    colorDict[i] = 0;
                }

                int biggestCountIndex = 0;

                foreach (Entity entity in entities)
                {
                    // Entity colors outside the palette are ignored in the count.
                    if (colorDict.Contains(entity.Color))
                    {
                        int usageCount = (int)colorDict[entity.Color] + 1;
                        colorDict[entity.Color] = usageCount;

                        if (usageCount > biggestCountIndex)
                        {
                            biggestCountIndex = usageCount;
                        }
                    }
                }

                foreach (DictionaryEntry kvp in colorDict)
                {
                    if ((int)kvp.Value < biggestCountIndex)
                    {
                        return (Color)kvp.Key;

                    }
                }

                return Color.MediumBlue;
            }
        }

        private PageInfo pageInfo;
        private EntityColumnsCollection entityColumnsCollection;
        private EntityColors entityColors;

        public ReportEntityCollection(PageInfo pageInfo)
        {
            this.UseDetailLogging = pageInfo.SetupData.General.CustomCode.ToLower() == "evcvrt";
            this.pageInfo = pageInfo;
            this.entityColors = new EntityColors(this);
        }

        /// <summary>
        /// Because the error flag is set, calling this from code is a compile error; pageInfo stays
        /// null until OnDeserialization supplies it.
        /// </summary>
        [Obsolete("Parameterless constructor should only be used for XML serialization", true)]
        public ReportEntityCollection()
        {
            this.entityColors = new EntityColors(this);
        }

        public void LoadData(DataSet ds, bool readSchema = true)
        {
            if (ds == null)
            {
                return;
            }

            // The entities and the invalid-name list are reset only when a DataSet is given.
            Clear();
            DataTable table;
            table = ds.Tables["entity"];

            invalidEntityNames.Clear();

            if (table != null)
            {
                // verify schema
                Utilities.VerifyColumnName(table, "group_by_flag");
                Utilities.VerifyColumnName(table, "category");
                Utilities.VerifyColumnName(table, "clone");

                // Pre-sort the table so the collection is sorted more quickly, instead of doing a big sort operation after the fact
                DataView dv = table.DefaultView;
                dv.Sort = "entity_name asc";
                table = dv.ToTable();

                EntityCollection setupEntities = pageInfo.SetupData.Entities;

                foreach (DataRow row in table.Rows)
                {
                    // Stored ids are turned into mnemonics, the reverse of GetIdFromMnemonic in
                    // SaveData.
                    string entityName = pageInfo.GetMnemonicFromId(row["entity_name"].ToString());
                    string cloneRef = pageInfo.GetMnemonicFromId(row["clone"].ToString());

                    // An entity counts as report-level when it has a clone reference and its name
                    // is not a setup entity; its affinity is then set to Report.
                    bool isReportEntity = !string.IsNullOrEmpty(cloneRef) && setupEntities.GetEntity(entityName) == null;

                    Entity setEntity = string.IsNullOrWhiteSpace(cloneRef) ? setupEntities.GetEntity(entityName) : setupEntities.GetEntityClone(entityName, cloneRef);

                    if (setEntity != null)
                    {
                        // clone is needed because we're modifying the returned object and don't want those modifications to persist
                        Entity reportEntity = setEntity.Clone();
                        if (isReportEntity)
                        {
                            reportEntity.Affinity = ObjectAffinity.Report;
                        }
                        // An empty group_by_flag cell reads as false.
                        reportEntity.GroupByFlag = row["group_by_flag"].ToString() == string.Empty ? false : Convert.ToBoolean(row["group_by_flag"]);
                        // The stored category id is mapped back to a name; an empty result starts
                        // the repair below.
                        reportEntity.Category = pageInfo.SetupData.Categories.GetName(row["category"].ToString());
                        var validCategories = setEntity.Categories;
                        // If the category is missing and the setup entity has categories, the
                        // first one is used. A category that is not in the setup list is replaced
                        // by the first one. When the setup entity has no categories, the category
                        // is cleared.
                        if (string.IsNullOrEmpty(reportEntity.Category))
                        {
                            if (validCategories.Length > 0)
                            {
                                reportEntity.Category = setEntity.Categories[0];
                                // The token is replaced with a backslash only in the logged text;
                                // the stored Category keeps the token.
                                string invalidCategory = string.IsNullOrEmpty(reportEntity.Category) ? reportEntity.Category : (reportEntity.Category).Replace("|*{*}*|", '\\'.ToString());
                                logger.Error("Entity '" + entityName + "' did not provide a category but one is needed so we'll use '" + invalidCategory + "'");
                            }
                        }
                        else if (validCategories.Length > 0)
                        {
                            if (validCategories.FirstOrDefault(x => x == reportEntity.Category) == null)
                            {
                                string newCategory = string.IsNullOrEmpty(setEntity.Categories[0]) ? setEntity.Categories[0] : setEntity.Categories[0].Replace("|*{*}*|", '\\'.ToString());
                                string invalidCategory = string.IsNullOrEmpty(reportEntity.Category) ? reportEntity.Category : (reportEntity.Category).Replace("|*{*}*|", '\\'.ToString());
                                logger.Error("Category for Entity '" + entityName + "' is not valid, switching to '" + newCategory + "', was '" + invalidCategory + "'");
                                reportEntity.Category = setEntity.Categories[0];
                            }
                        }
                        else
                        {
                            // Invalid category was passed in and the entity does not need a category, we reset it to an empty string
                            reportEntity.Category = string.Empty;
                        }
                        Add(reportEntity);
                    }
                    else
                    {
                        // Unresolved rows are not added, and their names are kept so Validate can
                        // report them.
                        logger.Error("Could not locate entity " + entityName);
                        invalidEntityNames.Add(entityName);
                    }
                }
                // Passing false for readSchema skips setting key-column mnemonics.
                if (readSchema)
                {
                    SetColumnMnemonics();
                }

                // we sort the collection after adding everything because this gets called from both LanvalinXML and ReportCollection
                // ... we don't want to sort in the middle of the iteration
                Sort();
            }
        }

        public void SetColumnMnemonics()
        {
            foreach (Entity entity in this)
            {
                entity.KeyColumns.SetColumnMnemonics();
            }
        }

        /// <summary>
        /// Replaces the default ordering with the name comparer above.
        /// </summary>
        public void Sort()
        {
            ReportEntityCollection.EntityComparer comparer = new EntityComparer();
            base.Sort(comparer);
        }

        /// <summary>
        /// Builds a new collection from the same items through Add, so entries with a duplicate Id
        /// are logged and left out.
        /// </summary>
        public ReportEntityCollection Sorted
        {
            get
            {
                ReportEntityCollection entities = new ReportEntityCollection(pageInfo);
                foreach (Entity entity in this)
                {
                    entities.Add(entity);
                }
                entities.Sort();
                return entities;
            }
        }

        /// <summary>
        /// True as soon as the setup joins hold an entry between the given name and any other
        /// entity in the collection; an empty collection gives false.
        /// </summary>
        public bool DoesJoin(string entityName)
        {
            foreach (Entity testEntity in this)
            {
                if (testEntity.Name != entityName)
                {
                    if (pageInfo.SetupData.Joins.GetItem(entityName, testEntity.Name) != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool DoesDirectlyJoinById(string entityId)
        {
            foreach (var entity in this)
            {
                // The entity itself is skipped, so only joins to a different entity count.
                if (entity.Id != entityId)
                {
                    if (pageInfo.SetupData.Joins.FindJoin(entity.Id, entityId) != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Puts the current entities and the candidate into a temporary collection and asks
        /// GetJoinPathway for a way to join them all; a null pathway means there is none.
        /// </summary>
        public bool DoesJoinAnyPath(string entityId, Graph<Join> graph, out ReportJoinCollection pathway)
        {
            ReportEntityCollection addedEntities = new ReportEntityCollection(this.pageInfo);
            foreach (var entity in this)
            {
                addedEntities.Add(entity);
            }
            addedEntities.Add(pageInfo.SetupData.Entities.GetById(entityId));
            pathway = ReportJoinCollection.GetJoinPathway(pageInfo, addedEntities, graph);
            return pathway != null;
        }

        /// <summary>
        /// Adds every entity at either end of the pathway's joins that is not yet in entityIds, and
        /// records it there so the caller's set stays in step. It returns true even when nothing
        /// new was added.
        /// </summary>
        public bool TryAddEntity(string entityId, Graph<Join> graph, HashSet<string> entityIds)
        {
            ReportJoinCollection pathway;
            if (DoesJoinAnyPath(entityId, graph, out pathway))
            {
                foreach (var join in pathway)
                {
                    if (!entityIds.Contains(join.EntityFromId))
                    {
                        entityIds.Add(join.EntityFromId);
                        this.Add(pageInfo.SetupData.Entities.GetById(join.EntityFromId));
                    }

                    if (!entityIds.Contains(join.EntityToId))
                    {
                        entityIds.Add(join.EntityToId);
                        this.Add(pageInfo.SetupData.Entities.GetById(join.EntityToId));
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Declared with new, so calls made through List&lt;Entity&gt; skip this duplicate check.
        /// Duplicates are found by Id, which GetEntity compares only up to its first '.'.
        /// </summary>
        public new void Add(Entity entity)
        {
            if (GetEntity(entity.Id, true) != null)
            {
                logger.Error("***** Attempt to add duplicate entity " + entity.Name + " *****");
            }
            else
            {
                AddAllowingDuplicates(entity);
            }
        }

        public void AddAllowingDuplicates(Entity entity)
        {
            // Objects held in the setup collection are cloned before they are stored.
            if (pageInfo.SetupData.Entities.Contains(entity))
            {
                logger.Info("Attempt to add Entity object (" + entity.Name + ") from EntityCollection to ReportEntityCollection. Will be cloned");
                entity = entity.Clone();
            }

            if (UseDetailLogging)
            {
                logger.Debug("[evcvrt] Adding " + entity.Name + ", allowing duplicates");
            }

            // The color is chosen before base.Add, so the new entity is not yet part of the usage
            // count.
            if (entity.Color == Constants.NoColor)
            {
                entity.Color = entityColors.GetNextColor();
            }
            base.Add(entity);
        }

        public void Delete(string entityName)
        {
            // A name containing '.' is matched on the part before it, and only the first match is
            // removed.
            Entity entity = GetEntity(entityName);
            if (entity != null)
            {
                Remove(entity);
            }
        }

        public EntityColumnsCollection EntityColumns
        {
            get
            {
                // Created on first use and reused after that.
                if (entityColumnsCollection == null)
                {
                    entityColumnsCollection = new EntityColumnsCollection(pageInfo);
                }
                return entityColumnsCollection;
            }
        }

        public bool CanAllRangeSelect
        {
            get
            {
                // An empty collection gives true.
                foreach (Entity entity in this)
                {
                    if (!entity.CanRangeSelect)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public Entity GetEntity(string entityName, bool getById = false, bool checkForColumn = true)
        {
            if (entityName == null)
            {
                return null;
            }

            // With checkForColumn, "Orders.Amount" is looked up as "Orders".
            if (checkForColumn)
            {
                int location = entityName.IndexOf('.');
                if (location != -1)
                {
                    entityName = entityName.Substring(0, location);
                }
            }
            // The first exact, case-sensitive match on Id or Name wins.
            foreach (Entity entity in this)
            {
                if ((getById ? entity.Id : entity.Name) == entityName)
                {
                    return entity;
                }
            }
            return null;
        }

        public bool ContainsEntity(string entityName, bool isDbName = false)
        {
            // The flag is passed on as getById, so true compares against entity Id.
            return GetEntity(entityName, isDbName) != null;
        }

        public ReportJoinCollection CreateJoins(bool useReportJoins = false)
        {
            ReportJoinCollection joins = new ReportJoinCollection(pageInfo);

            string category = GetSingleCategory();
            IEnumerable<Join> joinCollection;
            if (useReportJoins)
            {
                joinCollection = pageInfo.Report.Joins;
            }
            else
            {
                joinCollection = pageInfo.SetupData.Joins;
            }
            // Joins are tried from heaviest weight down. A join is kept only if it fits the single
            // category, links two different entities both in this collection, and IsJoinPathway
            // returns false for that pair against the joins kept so far, so lighter joins that
            // would duplicate a route are dropped.
            foreach (Join join in joinCollection.OrderByDescending(join => join.Weight))
            {
                if (join.IsInCategory(category) &&
                    join.EntityFromName != join.EntityToName &&
                    GetEntity(join.EntityFromName) != null &&
                    GetEntity(join.EntityToName) != null &&
                    !joins.IsJoinPathway(join.EntityFromName, join.EntityToName))
                {
                    joins.Add(join);
                }
            }
            // Grab the mnemonics out
            joins.SetColumnMnemonics();
            return joins;
        }

        public void Validate(bool removeStaleData)
        {
            // Adds one DataObjectNotFound error for each name the last LoadData could not resolve.
            foreach (string entityName in InvalidEntityNames)
            {
                pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.DataObjectNotFound, new[] { entityName }));
            }
        }

        public void ResetExecuteParams()
        {
            foreach (Entity entity in this)
            {
                entity.ResetExecuteParams();
            }
        }

        public void SaveData(DataSet ds)
        {
            if (UseDetailLogging)
            {
                logger.Debug("[evcvrt] Saving ReportEntity Collection");
            }
            DataTable entityTable;
            entityTable = ds.Tables["entity"];

            // Rows are appended; the name is stored as an id, the clone reference only when set,
            // and the category as its setup id.
            foreach (Entity entity in this)
            {
                DataRow row;
                row = entityTable.NewRow();

                row["entity_name"] = pageInfo.GetIdFromMnemonic(entity.Name);
                row["group_by_flag"] = entity.GroupByFlag;

                if (!string.IsNullOrWhiteSpace(entity.ClonedFrom))
                {
                    row["clone"] = entity.ClonedFrom;
                }

                if (!string.IsNullOrEmpty(entity.Category))
                {
                    row["category"] = pageInfo.SetupData.Categories.GetId(entity.Category);
                }
                entityTable.Rows.Add(row);

                if (UseDetailLogging)
                {
                    logger.Debug("[evcvrt] Saving " + pageInfo.GetIdFromMnemonic(entity.Name));
                }
            }
        }

        public List<string> InvalidEntityNames
        {
            get
            {
                return invalidEntityNames;
            }
        }

        public void GetParameters(ReportParameterCollection parameters)
        {
            foreach (Entity entity in this)
            {
                entity.GetParameters(parameters);
            }
        }

        public string DelimitedString
        {
            get
            {
                // Entries are separated by "|~|" and fields by "|^|" in the order name, group
                // flag, category, e.g. "A|^|True|^|Sales|~|B|^|False|^|".
                StringBuilder delimString = new StringBuilder(string.Empty);

                foreach (Entity entity in this)
                {
                    if (delimString.Length > 0)
                    {
                        delimString.Append("|~|");
                    }
                    delimString.Append(entity.Name);
                    delimString.Append("|^|");
                    delimString.Append(entity.GroupByFlag);
                    delimString.Append("|^|");
                    delimString.Append(entity.Category);
                }
                return delimString.ToString();
            }
            set
            {
                Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (string ds2 in Utilities.SplitString(value, "|~|"))
                    {
                        string[] items = Utilities.SplitString(ds2, "|^|");

                        string name = items[0];
                        // bool.Parse accepts only true/false text, and each name must resolve in
                        // the setup entities before Clone is called.
                        bool groupByFlag = bool.Parse(items[1]);
                        string category = items[2];

                        Entity entity = pageInfo.SetupData.Entities.GetEntity(name).Clone(); // clone is needed because we're modifying the returned object and don't want those modifications to persist
                        entity.GroupByFlag = groupByFlag;
                        entity.Category = category;
                        Add(entity);
                    }
                }
            }
        }

        public ReportEntityCollection Clone(bool allowDuplicates = false)
        {
            ReportEntityCollection clone = new ReportEntityCollection(pageInfo);
            foreach (Entity entity in this)
            {
                if (allowDuplicates)
                {
                    clone.AddAllowingDuplicates(entity);
                }
                else
                {
                    clone.Add(entity);
                }
            }
            return clone;
        }

        public ReportEntityCollection GetEntitiesByDbName(string dbName)
        {
            ReportEntityCollection collection = new ReportEntityCollection(pageInfo);
            foreach(var entity in this)
            {
                if(string.Compare(entity.DbName, dbName, true) == 0)
                {
                    collection.Add(entity);
                }
            }

            return collection;
        }

        public string RemoveableDelimitedString
        {
            get
            {
                StringBuilder dString = new StringBuilder(string.Empty);
                foreach (Entity entity in this)
                {
                    // The separator is added from the second entity on, because the first value is
                    // already at least four characters long. Two entities give, for example,
                    // "True|~|False".
                    if (dString.Length > 1)
                    {
                        dString.Append("|~|");
                    }
                    // Always true when joined-object detection is off; otherwise IsRemoveable
                    // decides.
                    dString.Append(!pageInfo.SetupData.General.IsDetectJoinedObjects || entity.IsRemoveable(null));
                }
                return dString.ToString();
            }
        }

        /// <summary>
        /// Returns the first entity's category only when the one-category limit is on and every
        /// entity has a category whose Categories list contains it. An empty collection gives null.
        /// </summary>
        public string GetSingleCategory()
        {
            if (!pageInfo.SetupData.General.IsOneCategoryLimit)
            {
                return null;
            }
            string category = null;
            foreach (Entity entity in this)
            {
                if (string.IsNullOrEmpty(entity.Category))
                {
                    return null;
                }
                if (category == null)
                {
                    category = entity.Category;
                }
                else if (entity.Categories.SingleOrDefault(s => s == category) == null)
                {
                    return null;
                }
            }
            return category;
        }

        public bool ContainsTransformEntity()
        {
            foreach (Entity entity in this)
            {
                if (entity.IsTransform)
                {
                    return true;
                }
            }
            return false;
        }

        public static ReportEntityCollection operator -(ReportEntityCollection leftEntities, ReportEntityCollection rightEntities)
        {
            // Works on a copy made through Clone, so the left operand is unchanged and duplicate
            // Ids are already dropped.
            ReportEntityCollection clone = leftEntities.Clone();

            foreach (Entity entity in rightEntities)
            {
                // Right-hand entities are matched by Name, not by Id.
                Entity cloneEntity = clone.GetEntity(entity.Name);
                if (cloneEntity != null)
                {
                    clone.Remove(cloneEntity);
                }
            }
            return clone;
        }

        #region IXmlSerializable

        /// <summary>
        /// Holds the read data between ReadXml and OnDeserialization.
        /// </summary>
        private DataSet SerializedDataset;

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            SerializedDataset = Report.GetReportSchema();
            // Inline schema is ignored and the rows are read into the report schema; nothing is
            // loaded yet because pageInfo may still be null.
            SerializedDataset.ReadXml(reader, XmlReadMode.IgnoreSchema);
        }

        /// <summary>
        /// Must follow ReadXml; it sets pageInfo and then loads the data, and dropping the buffer
        /// keeps a second call from loading again.
        /// </summary>
        public void OnDeserialization(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
            if (SerializedDataset != null)
            {
                LoadData(SerializedDataset);

                SerializedDataset = null;
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // A fresh report-schema DataSet is filled only through SaveData, so the XML holds just
            // the entity rows.
            DataSet ds = Report.GetReportSchema();
            SaveData(ds);
            ds.WriteXml(writer, XmlWriteMode.IgnoreSchema);
        }

        #endregion
    }
}
