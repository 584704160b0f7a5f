using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A join handed over by the API between two entities, on one or more column pairs
    /// (FromColumn and ToColumn hold comma separated lists of the same length).
    /// </summary>
    [Serializable]
    public class ApiJoin
    {
        /// <summary>Name of the from entity.</summary>
        public string FromEntity { get; set; }

        /// <summary>Name of the to entity.</summary>
        public string ToEntity { get; set; }

        /// <summary>Column(s) of the from entity.</summary>
        public string FromColumn { get; set; }

        /// <summary>Column(s) of the to entity.</summary>
        public string ToColumn { get; set; }

        /// <summary>Join type: inner, leftouter, rightouter or fullouter.</summary>
        public string JoinType { get; set; } = "inner";

        /// <summary>Relation type: 11, 1M, M1 or MM.</summary>
        public string RelationType { get; set; } = "11";

        /// <summary>Builds the join; both entities must be in the configuration.</summary>
        public Join ConvertToJoin(PageInfo pageInfo)
        {
            var join = new Join(FromEntity, ToEntity);
            string[] fromColumns = (FromColumn ?? "").Split(',');
            string[] toColumns = (ToColumn ?? "").Split(',');
            if (fromColumns.Length != toColumns.Length)
            {
                throw new Exception($"API join {FromEntity} to {ToEntity}: the column lists differ in length");
            }
            for (int i = 0; i < fromColumns.Length; i++)
            {
                join.JoinColumns.Add(join.EntityFromName, fromColumns[i].Trim(), join.EntityToName, toColumns[i].Trim());
            }
            join.SetJoinType(JoinType);
            join.SetRelationType(RelationType);
            join.Affinity = ObjectAffinity.Report;
            return join;
        }
    }

    /// <summary>
    /// The joins handed over by the API, kept as JSON in the api table.
    /// </summary>
    [Serializable]
    public class ApiJoinCollection : List<ApiJoin>
    {
        /// <summary>Replaces the joins with those of a JSON array.</summary>
        public void LoadFromJson(string json)
        {
            Clear();
            if (!string.IsNullOrWhiteSpace(json))
            {
                AddRange(JsonConvert.DeserializeObject<List<ApiJoin>>(json));
            }
        }

        /// <summary>Returns the joins as a JSON array.</summary>
        public string SaveToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Report options handed over by the API: an entity built from a SQL statement on a data
    /// source (with its key columns) and joins. Reports keep them in an "apireportoptions" table.
    /// </summary>
    [Serializable]
    public class wrApiReportOptions
    {
        private const string TableName = "apireportoptions";

        /// <summary>Data source of the entity.</summary>
        public int DataSourceId { get; set; } = -1;

        /// <summary>Name of the entity.</summary>
        public string EntityName { get; set; }

        /// <summary>SQL statement of the entity.</summary>
        public string SqlStmt { get; set; }

        /// <summary>Key columns of the entity, comma separated.</summary>
        public string Keys { get; set; }

        /// <summary>Joins handed over.</summary>
        public ApiJoinCollection Joins { get; set; }

        /// <summary>True when the options describe an entity.</summary>
        public bool HasEntityObject
        {
            get { return !string.IsNullOrEmpty(EntityName) && !string.IsNullOrEmpty(SqlStmt); }
        }

        /// <summary>True when there is anything to keep.</summary>
        public bool HasData
        {
            get { return HasEntityObject || (Joins != null && Joins.Count > 0); }
        }

        /// <summary>Builds the entity the options describe.</summary>
        public Entity CreateEntity(PageInfo pageInfo)
        {
            var entity = new Entity(EntityName);
            entity.Id = EntityName;
            entity.DbName = EntityName;
            entity.SqlStmt = SqlStmt;
            entity.ObjectType = "sql";
            entity.DataSourceId = DataSourceId;
            entity.Affinity = ObjectAffinity.Report;
            if (!string.IsNullOrEmpty(Keys))
            {
                foreach (string key in Keys.Split(','))
                {
                    if (key.Trim().Length > 0)
                    {
                        entity.KeyColumns.Add(entity.Name, key.Trim());
                    }
                }
            }
            return entity;
        }

        /// <summary>Copies the options into another object and returns it.</summary>
        public wrApiReportOptions Copy(wrApiReportOptions target)
        {
            target.DataSourceId = DataSourceId;
            target.EntityName = EntityName;
            target.SqlStmt = SqlStmt;
            target.Keys = Keys;
            if (Joins == null)
            {
                target.Joins = null;
            }
            else
            {
                target.Joins = new ApiJoinCollection();
                target.Joins.LoadFromJson(Joins.SaveToJson());
            }
            return target;
        }

        /// <summary>Reads the options from the "apireportoptions" table of a report data set, if there.</summary>
        public void LoadData(DataSet ds)
        {
            DataTable dt = ds.Tables[TableName];
            if (dt == null || dt.Rows.Count == 0)
            {
                return;
            }

            DataRow dr = dt.Rows[0];
            if (dt.Columns.Contains("datasourceid") && dr["datasourceid"] != DBNull.Value) DataSourceId = int.Parse(dr["datasourceid"].ToString());
            if (dt.Columns.Contains("entityname")) EntityName = dr["entityname"].ToString();
            if (dt.Columns.Contains("sqlstmt")) SqlStmt = dr["sqlstmt"].ToString();
            if (dt.Columns.Contains("keys")) Keys = dr["keys"].ToString();
            if (dt.Columns.Contains("joins") && dr["joins"] != DBNull.Value)
            {
                Joins = new ApiJoinCollection();
                Joins.LoadFromJson(dr["joins"].ToString());
            }
        }

        /// <summary>Writes the options into the "apireportoptions" table of a report data set (added if missing).</summary>
        public void SaveData(DataSet ds)
        {
            DataTable dt = ds.Tables[TableName];
            if (dt == null)
            {
                dt = ds.Tables.Add(TableName);
                foreach (string column in new[] { "datasourceid", "entityname", "sqlstmt", "keys", "joins" })
                {
                    dt.Columns.Add(column, typeof(string));
                }
            }

            DataRow dr = dt.NewRow();
            dr["datasourceid"] = DataSourceId;
            dr["entityname"] = EntityName;
            dr["sqlstmt"] = SqlStmt;
            dr["keys"] = Keys;
            if (Joins != null)
            {
                dr["joins"] = Joins.SaveToJson();
            }
            dt.Rows.Add(dr);
        }
    }
}
