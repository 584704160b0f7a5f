/*
 * Holds id/value string pairs read from a table named "custom_value" and written back to it.
 * LoadData replaces the whole contents with the table's rows in row order. SaveData appends one
 * new row per item to the DataSet's table of that name. GetCustomOptionValue scans the items in
 * list order for an id.
 */
using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Common
{
    public class CustomOptionValueCollection : List<CustomOptionValue>
    {
        public CustomOptionValueCollection()
            : base()
        {
        }
        public CustomOptionValueCollection(DataTable dt)
            :base()
        {
            this.Clear();
            LoadData(dt);
        }

        public void LoadData(DataSet ds)
        {
            // A null DataSet leaves the contents as they are. A DataSet with no "custom_value"
            // table passes null on instead, which empties the collection.
            if (ds == null) { return; }

            LoadData(ds.Tables["custom_value"]);
        }
        public void LoadData(DataTable dt)
        {
            this.Clear();
            if (dt != null)
            {
                Utilities.VerifyColumnName(dt, "id");
                Utilities.VerifyColumnName(dt, "value");

                foreach (DataRow dr in dt.Rows)
                {
                    CustomOptionValue customOptionVal = new CustomOptionValue();
                    // ToString turns a DBNull cell into an empty string, so a null id or value
                    // loads as "" and not as null.
                    customOptionVal.Id = dr["id"].ToString();
                    customOptionVal.Value = dr["value"].ToString();

                    this.Add(customOptionVal);
                }
            }
        }

        public void SaveData(DataSet ds)
        {
            // Rows are added to what the table already holds, and nothing is cleared first, so
            // saving twice writes each item twice.
            DataTable dt = ds.Tables["custom_value"];
            foreach (CustomOptionValue item in this)
            {
                DataRow dr = dt.NewRow();
                dr["id"] = item.Id;
                dr["value"] = item.Value;
                dt.Rows.Add(dr);
            }
        }

        public CustomOptionValue GetCustomOptionValue(string id)
        {
            foreach (CustomOptionValue cov in this)
            {
                // Ordinal string equality is used, so with duplicate ids the earliest item wins,
                // and a null id matches an item whose Id is null.
                if (cov.Id == id)
                {
                    return cov;
                }
            }
            return null;
        }
    }

    public class CustomOptionValue
    {
        protected string id = null;
        protected string value = null;

        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
