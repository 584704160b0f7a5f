using System.Data;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// The data sources of the configuration ("datasource" table), with those of a parent
    /// configuration.
    /// </summary>
    public class DataSourceCollection : ConfigCollection<DataSource>
    {
        /// <summary>Creates an empty collection.</summary>
        public DataSourceCollection() : base(true)
        {
        }

        /// <summary>Loads the data sources from the "datasource" table.</summary>
        public DataSourceCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false) : this()
        {
            Clear();
            IsStatic = isStatic;
            SetParentCollection(pageInfo.SetupData.ParentConfig?.DataSources);

            if (dt != null)
            {
                Utilities.VerifyColumnName(dt, "id");

                foreach (DataRow dr in dt.Rows)
                {
                    var dataSource = new DataSource();
                    dataSource.LoadData(dr);
                    dataSource.IsStatic = isStatic;
                    Add(dataSource);
                }
            }
        }

        /// <summary>Returns the data source with the given id, or null.</summary>
        public DataSource GetItem(int id)
        {
            return GetObjectById(id.ToString());
        }

        /// <summary>Returns the data source with the given connection string, or null.</summary>
        public DataSource GetItem(string dataConnStr)
        {
            return this.FirstOrDefault(ds => ds.DataConnStr == dataConnStr);
        }

        /// <summary>Returns a copy of a data source under a new id, one past the largest (not added to the collection).</summary>
        public DataSource Clone(DataSource dataSource)
        {
            return new DataSource(dataSource) { Id = this.Max(ds => ds.Id) + 1 };
        }

        /// <summary>Writes the local data sources into the "datasource" table.</summary>
        public void SaveData(DataSet ds)
        {
            foreach (DataSource dataSource in IterateLocal())
            {
                dataSource.SaveData(ds);
            }
        }
    }
}
