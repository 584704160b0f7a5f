namespace QuaneVo.Api.Etl
{
    using System.Collections.Generic;
    using QuaneVo.Api.Common;
    using QuaneVo.Api.Data;

    /// <summary>
    /// Collection of the info each ETL tenant needs.
    /// </summary>
    public class EtlTenantCollection : List<EtlTenant>
    {
        private PageInfo pageInfo;
        private string etlName;

        /// <summary>
        /// Should ClearCurrentDatabase be executed on first ETL tenant.
        /// </summary>
        public bool ClearDataOnFirstTenant = true;

        /// <summary>
        /// Should ClearCurrentDatabase be executed on successive ETL tenants.
        /// </summary>
        public bool ClearDataBetweenTenants = true;

        /// <summary>
        /// Actual constructor.
        /// </summary>
        /// <param name="pageInfo">PageInfo.</param>
        /// <param name="etlName">Name of the ETL job.</param>
        public EtlTenantCollection(PageInfo pageInfo, string etlName)
        {
            this.pageInfo = pageInfo;
            this.etlName = etlName;
        }

        /// <summary>
        /// Create a distinct ETL tenant record.
        /// </summary>
        /// <returns>New EtlTenant object.</returns>
        public EtlTenant AddEtlTenant()
        {
            var etlTenant = new EtlTenant(pageInfo, etlName);
            Add(etlTenant);
            return etlTenant;
        }
    }

    /// <summary>
    /// One ETL tenant and its report, datasource, and target datasource info.
    /// Used specifically on the backend for background ETL.
    /// </summary>
    public class EtlTenant
    {
        private PageInfo pageInfo;

        /// <summary>
        /// Collection of DataSource objects including the target DataSource.
        /// </summary>
        public List<DataSource> ReportDataSources { get; }

        /// <summary>
        /// The target datasource.
        /// </summary>
        public DataSource TargetDataSource { get; }

        /// <summary>
        /// The target schema and object name for writing the ETL data.
        /// </summary>
        public string TargetObjectName { get; set; }

        /// <summary>
        /// Contructor.
        /// </summary>
        /// <param name="pageInfo">PageInfo.</param>
        /// <param name="etlName">Name of the ETL job.</param>
        public EtlTenant(PageInfo pageInfo, string etlName)
        {
            this.pageInfo = pageInfo;

            ReportDataSources = new List<DataSource>();

            // Each distinct data source id is cloned once, so entities sharing a source share one
            // clone and ReportDataSources holds no duplicates.
            Dictionary<int, DataSource> dsLookup = new Dictionary<int, DataSource>();
            foreach(var entity in pageInfo.Report.EntitiesNoSchema)
            {
                if(!dsLookup.ContainsKey(entity.DataSourceId))
                {
                    var ds = CloneDataSource(entity.DataSourceId);
                    ReportDataSources.Add(ds);
                    dsLookup.Add(entity.DataSourceId, ds);
                }
            }

            // The ETL name must exist in EtlObjects; a missing entry is not handled here before
            // its DataSourceId is read.
            var etlObject = this.pageInfo.SetupData.EtlObjects.GetItem(etlName);
            // Reusing the clone from dsLookup keeps TargetDataSource the same instance as its
            // entry in ReportDataSources when the target is also a report source; otherwise a
            // separate clone is made that is not in the list.
            TargetDataSource = dsLookup.ContainsKey(etlObject.DataSourceId) ? dsLookup[etlObject.DataSourceId] : CloneDataSource(etlObject.DataSourceId);
            TargetObjectName = etlObject.ObjectName;
        }

        private DataSource CloneDataSource(int id)
        {
            var ds = pageInfo.SetupData.DataSources.GetItem(id);
            // The clone keeps the original Id so per-tenant changes can be made on the copy while
            // lookups by id still match the setup data source.
            var clone = pageInfo.SetupData.DataSources.Clone(ds);
            clone.Id = ds.Id;
            return clone;
        }
    }
}
