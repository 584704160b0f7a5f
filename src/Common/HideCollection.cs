/*
 * Records names of objects to hide, grouped by object type. It loads them from a table with "type"
 * and "name" columns and writes them back to a DataSet's "hide" table. Within each type, names
 * keep their load order and duplicates are kept. Readers get a read-only view for one type at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Common
{
    class HideObject
    {
        public LanvalinObjectType ObjectType { get; set; }
        public string Name { get; set; }
    }

    public class HideCollection
    {
        Dictionary<LanvalinObjectType, List<string>> hideObjectLists = new Dictionary<LanvalinObjectType, List<string>>();

        public HideCollection(PageInfo pageInfo, DataTable dt)
        {
            LoadData(dt);
        }

        /// <summary>
        /// The list for a type is created on its first name. Repeated names are appended again
        /// rather than merged.
        /// </summary>
        void HideObject(LanvalinObjectType objectType, string name)
        {
            if (!hideObjectLists.ContainsKey(objectType))
            {
                hideObjectLists.Add(objectType, new List<string>());
            }
            hideObjectLists[objectType].Add(name);
        }

        /// <summary>
        /// An unknown type gets a new empty read-only list instead of null, so callers can
        /// enumerate without checking. For a known type the view wraps the stored list itself.
        /// </summary>
        public IReadOnlyCollection<string> GetHiddenList(LanvalinObjectType objectType)
        {
            List<string> hiddenList = null;
            if (hideObjectLists.TryGetValue(objectType, out hiddenList))
                return hiddenList.AsReadOnly();
            
            return (new List<string>()).AsReadOnly();;
        }

        void LoadData(DataTable dt)
        {
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // "type" must hold a LanvalinObjectType name or number, matched
                    // case-sensitively, and both columns must be strings. Otherwise the cast or
                    // Enum.Parse throws and loading stops at that row.
                    this.HideObject((LanvalinObjectType)Enum.Parse(typeof(LanvalinObjectType), (string)dr["type"]), (string)dr["name"]);
                }
            }
        }

        public void SaveData(DataSet ds)
        {
            DataTable dt = ds.Tables["hide"];
            if (dt == null)
            {
                throw new Exception("Could not get DataTable for hides");
            }

            // Rows come out in the dictionary's enumeration order, type by type. Names of one type
            // stay together and in load order, but the order of the types is not fixed by this
            // code.
            foreach (var kvp in hideObjectLists)
            {
                foreach (var item in kvp.Value)
                {
                    var row = dt.NewRow();
                    // The type is written by enum name, which is the form Enum.Parse in LoadData
                    // reads back. A value outside the named members would be written as its
                    // number, which Enum.Parse also accepts.
                    row["type"] = kvp.Key.ToString();
                    row["name"] = item;
                    dt.Rows.Add(row);
                }
            }
        }
    }
}
