using System;
using System.Data;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// The joins of the configuration ("join" table with its "joincol" and "clause" rows), with
    /// those of a parent configuration. With the XmlSerializer the joins are written in the
    /// configuration's form and loaded by OnDeserialization, once the entities exist.
    /// </summary>
    public class JoinCollection : ConfigCollection<Join>, IXmlSerializable
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>Rows read by the XmlSerializer, loaded by OnDeserialization.</summary>
        private DataSet serializedDataset;

        /// <summary>Creates an empty collection.</summary>
        public JoinCollection() : base(true)
        {
        }

        /// <summary>Loads the joins from the "join" table.</summary>
        public JoinCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false) : this()
        {
            LoadData(pageInfo, dt, isStatic);
        }

        private void LoadData(PageInfo pageInfo, DataTable dt, bool isStatic)
        {
            Clear();
            IsStatic = isStatic;
            SetParentCollection(pageInfo.SetupData.ParentConfig?.Joins);

            if (dt == null)
            {
                return;
            }

            foreach (DataRow dr in dt.Rows)
            {
                var join = new Join(pageInfo, dr, false);
                // Joins naming unknown entities are logged by Join and left out.
                if (!join.IsValid)
                {
                    continue;
                }
                join.IsStatic = isStatic;
                if (GetObjectById(join.ObjectIdentity, false) != null)
                {
                    logger.Warn("Duplicate join ignored: " + join.ToString());
                    continue;
                }
                Add(join);
            }
        }

        /// <summary>
        /// Adds a join, replacing a local join with the same identity.
        /// </summary>
        public void SafeAdd(Join join)
        {
            Join existing = GetObjectById(join.ObjectIdentity, false);
            if (existing != null)
            {
                Remove(existing);
            }
            Add(join);
        }

        /// <summary>
        /// Returns the join from one entity to another (also the other way round with
        /// swapSearch), looking into the parent configuration with checkParent; null when none.
        /// </summary>
        public Join GetItem(string fromEntityName, string toEntityName, bool swapSearch = true, bool checkParent = true)
        {
            var joins = checkParent ? this.ToList() : IterateLocal().ToList();

            return joins.FirstOrDefault(j => j.EntityFromName == fromEntityName && j.EntityToName == toEntityName)
                ?? (swapSearch ? joins.FirstOrDefault(j => j.EntityFromName == toEntityName && j.EntityToName == fromEntityName) : null);
        }

        /// <summary>
        /// Returns the join between the same entities as the given join, or null.
        /// </summary>
        public Join GetItem(Join join)
        {
            return GetItem(join.EntityFromName, join.EntityToName, false);
        }

        /// <summary>
        /// Returns a join between two entities given by id, in either direction; null when none.
        /// </summary>
        public Join FindJoin(string fromEntityId, string toEntityId)
        {
            return this.FirstOrDefault(j => (j.EntityFromId == fromEntityId && j.EntityToId == toEntityId)
                                         || (j.EntityFromId == toEntityId && j.EntityToId == fromEntityId));
        }

        /// <summary>
        /// The relation type (RelationType value) seen from the first entity: a join stored the
        /// other way round gives the reversed type; no join gives OneToOne.
        /// </summary>
        public int GetRelationType(string fromEntityName, string toEntityName)
        {
            Join join = GetItem(fromEntityName, toEntityName, false);
            if (join != null)
            {
                return join.RelationType;
            }

            join = GetItem(toEntityName, fromEntityName, false);
            if (join == null)
            {
                return (int)RelationType.OneToOne;
            }

            switch ((RelationType)join.RelationType)
            {
                case RelationType.OneToMany:
                    return (int)RelationType.ManyToOne;
                case RelationType.ManyToOne:
                    return (int)RelationType.OneToMany;
                default:
                    return join.RelationType;
            }
        }

        /// <summary>True when one row of the first entity joins many rows of the second.</summary>
        public bool IsOneToMany(string fromEntityName, string toEntityName)
        {
            return GetRelationType(fromEntityName, toEntityName) == (int)RelationType.OneToMany;
        }

        /// <summary>True when a join uses the column ("Entity.column") as one of its keys.</summary>
        public bool ContainsColumnName(string fullKeyName)
        {
            foreach (Join join in this)
            {
                foreach (JoinColumn joinColumn in join.JoinColumns)
                {
                    if (string.Equals(joinColumn.FromColumn.FullKeyName, fullKeyName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(joinColumn.ToColumn.FullKeyName, fullKeyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Writes the local joins into the "join", "joincol" and "clause" tables.</summary>
        public void SaveData(DataSet ds)
        {
            foreach (Join join in IterateLocal())
            {
                join.SaveData(ds, false);
            }
        }

        /// <summary>Loads the joins read by the XmlSerializer; call after the entities are loaded.</summary>
        public void OnDeserialization(PageInfo pageInfo)
        {
            if (serializedDataset != null)
            {
                DataTable dt = serializedDataset.Tables["join"];
                serializedDataset = null;
                Clear();
                foreach (DataRow dr in dt.Rows)
                {
                    var join = new Join(pageInfo, dr, false);
                    if (join.IsValid && GetObjectById(join.ObjectIdentity, false) == null)
                    {
                        Add(join);
                    }
                }
            }
        }

        /// <summary>Not used; the XmlSerializer needs the method.</summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>Reads the joins in the configuration's form; OnDeserialization loads them.</summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            serializedDataset = SetupData.GetQuaneVoSchema();
            serializedDataset.ReadXml(reader, XmlReadMode.IgnoreSchema);
        }

        /// <summary>Writes the joins in the configuration's form.</summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            DataSet ds = SetupData.GetQuaneVoSchema();
            SaveData(ds);
            ds.WriteXml(writer, XmlWriteMode.IgnoreSchema);
        }
    }
}
