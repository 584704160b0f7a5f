/*
 * Keeps schema rows by their column_name, holding the first row added for each name; Items copies
 * the rows into an array for loading into a table.
 */
using System.Data;
using System.Collections.Generic;

namespace QuaneVo.Api.Data
{
    public class SchemaDict : Dictionary<string, DataRow>
    {
        public SchemaDict()
            : base()
        {
        }       
        
        public void Add(DataRow dr)
        {
            string name = dr["column_name"].ToString();
            if (!ContainsKey(name))
                base.Add(name, dr);
        }

        public DataRow[] Items
        {
            get
            {
                DataRow[] drs = new DataRow[Count];
                // Starting at -1 with a pre-increment fills index 0 first.
                int j = -1;
                foreach (KeyValuePair<string, DataRow> kv in this)
                {
                    drs[++j] = kv.Value;
                }

                return drs;
            }
        }
    }
}
