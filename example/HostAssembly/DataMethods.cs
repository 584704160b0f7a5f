using System.Data;

namespace QuaneVo.Example.Host
{
    /// <summary>
    /// The host's data methods, an assembly data source of QuaneVoApi (data source
    /// "assembly=QuaneVoExampleHost.dll;class=QuaneVo.Example.Host.DataMethods", object type "assembly",
    /// the method name as the object's db name). The parameter names are those of the configuration's
    /// general settings calltypeparamname, columnparamname, filterparamname and sortparamname.
    /// </summary>
    public class DataMethods
    {
        /// <summary>The host's products; QuaneVoApi filters and sorts the rows itself.</summary>
        /// <param name="callType">0 schema, 1 data, 2 filter list</param>
        /// <param name="columns">the columns the report needs</param>
        /// <param name="filter">the report's filter</param>
        /// <param name="sort">the report's sort</param>
        public DataSet Products(int callType, string columns, string filter, string sort)
        {
            var table = new DataTable("Products");
            table.Columns.Add("product", typeof(string));
            table.Columns.Add("price", typeof(decimal));
            if (callType != 0)
            {
                table.Rows.Add("Flour", 2.00m);
                table.Rows.Add("Hammer", 30.00m);
                table.Rows.Add("Saw", 62.05m);
            }
            var ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }
    }
}
