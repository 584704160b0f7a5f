using System;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Runs a stored procedure instead of generated SQL; filters, sorts, columns and range go in a
    /// SqlProcedureInfo.
    /// </summary>
    class SqlProcedure : SqlObject
    {
        string dbType;
        string dataConnStr;

        public SqlProcedure(PageInfo pageInfo, int dataSourceId) : base(pageInfo, dataSourceId)
        {
            var dataSource = this.pageInfo.SetupData.DataSources.GetItem(dataSourceId);
            dbType = dataSource.DbType;
            dataConnStr = dataSource.DataConnStr;  
        }

        public SqlProcedure(PageInfo pageInfo, string dbType, string dataConnStr) : base(pageInfo, dbType, dataConnStr)
        {
            this.dbType = dbType;
            this.dataConnStr = dataConnStr; 
        }

        public override string ObjectType
        {
            get { return "procedure"; }
        }

        /// <summary>
        /// Executes the database stored procedure used for the report.
        /// </summary>
        /// <returns>The report data as a table.</returns>
        public override DataSet Execute(ActiveLocalExecution execution, bool sortAndFilter = false, bool hasCartesianData = false)
        {
            // Get filters and sorts for procedure
            string filters = GetFilterString(false, false, false, true);
            string fullFilters = GetFullFilterString(true);
            string sorts = GetSortString(false, false, true, false, false, true, false);

            // Get procedure information, including list of columns in procedure
            SqlProcedureInfo procInfo = GetSqlProcedureInfo(BaseDataObjectName, GetColumnString(true), filters, fullFilters, sorts, 0);

            var report = pageInfo.ReportObjectFactory.Active as Report;
            // Dropdowns get a fixed limit of 100 rows; reports use the configured database row
            // limit.
            int rowLimit = IsFilterDropdown ? 100 : pageInfo.SetupData.General.EffectiveDbRowLimit;

            // The range goes on only when the active report object is a Report; otherwise the
            // procedure runs without range data.
            if (report != null)
            {
                procInfo.AddRangeData(rowLimit, report.RangeStart, report.RangeEnd);
            }

            // Execute procedure
            var entity = GetEntity(BaseDataObjectName, false);

            var fullName = GetSchemaDbName(entity, GetTableName(BaseDataObjectName), false);
            // The schema-qualified procedure name is executed, not SQL text.
            var ds = sqlConnect.Execute(fullName, execution, DataObjectCallType.Data, procInfo);

            // Sort results in memory if transform and then filtered or entity is marked for in-memory filter and sort
            return SortAndFilter(ds, entity.SuppressSortAndFilter);
        }

        /// <summary>
        /// See base class definition
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="includeEntityName"></param>
        /// <param name="isDbName"></param>
        /// <returns></returns>
        public override DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames = false)
        {
            // if isDbName is true entityName is the database name, but there might not be an entity associated to the db name
            var entity = GetEntity(entityName, isDbName);

            DataTable dt;
            switch (entity.GetEffectiveSchemaAccessType(getActualNames))
            {
                case wrSchemaAccessType.Datasource:
                    SqlProcedureInfo procInfo = GetSqlProcedureInfo(entity.Name);
                    dt = this.DbConnect.GetSchema(GetSchemaDbName(entity, entity.DbName, false), this.ObjectType, true, procInfo);
                    dt = SetColumnMnemonicsAndSort(entity.Name, dt, getActualNames);
                    break;

                case wrSchemaAccessType.Metadata:
                    dt = GetSchemaFromMetadata(entity.Name, false, false);
                    break;

                default:
                {
                    throw new Exception(string.Format("SchemaAccessType not implemented: {0}", entity.GetEffectiveSchemaAccessType(getActualNames)));
                }
            }

            if (includeEntityName)
            {
                AddEntityNameToEntityColumns(entity.Name, dt);
            }

            ValidateObject(entity.Name, dt);

            return dt;
        }

        /// <summary>
        /// Gets the data for the entity
        /// </summary>
        /// <returns>The data</returns>
        public override DataTable GetObjectData(string entityName)
        {
            try
            {
                CreateDropdownInfo(entityName);

                // Built after CreateDropdownInfo, which sets the table name used below.
                SqlProcedureInfo procInfo = GetSqlProcedureInfo(entityName);

                //if there are no rows, return table with empty column, else returns only uniq values
                return sqlConnect.Execute(this.DropdownInfo.schemaTableName, null, DataObjectCallType.Data, procInfo).Tables[0].DefaultView.ToTable(true, GetDataColumnsArray(false));

            }
            catch (Exception ex)
            {
                Logger.Instance("Lanvalin Logger").Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sets up the the various pageInfo values to retrieve the data for the dropdown list of filter values and then calls
        /// the underlying function to retrieve the data based on those values.
        /// </summary>
        /// <param name="columnName">Name of columnName.</param>
        /// <param name="dropdownValue">Value of the dropdown value chosen by the user.</param>
        /// <param name="dataType">DataType of the column that contains dropdownValue</param>
        /// <returns>A table of text containing the filter values of columnName</returns>
        public override DataTable GetDropdownData(string columnName, string dropdownValue, int dataType, DropDownValueSearchDirection ddOptionSearchDirection, wrReportFilterSearchMode searchMode)
        {
            if (Utilities.IsDateTimeDataType(dataType) || Utilities.IsNumberDataType(dataType))
            {
                var dataValue = new DataValue(pageInfo, dataType);

                dataValue.SetUIValue(dropdownValue);
                dropdownValue = dataValue.GetSqlDataValue(this.DateFormat);

                if (true == dataValue.IsValueError)
                {
                    throw new Exception("Sql date value error: " + dropdownValue);
                }
            }

            // This will fail if dropdownValue is not a string (i.e., a guid)
            CreateDropdownInfo(columnName, dropdownValue, dataType, false, false, false, searchMode, ddOptionSearchDirection);

            // Get SQL procedure information
            string sorts = GetSortString(false, true, true, SetColumnAlias, false, true, true);
            // The dropdown's tenant string goes into the full-filter slot of the procedure info.
            SqlProcedureInfo procInfo = GetSqlProcedureInfo(BaseDataObjectName, this.DropdownInfo.colName, this.DropdownInfo.sqlFilterValue, this.DropdownInfo.sqlTenantStr, sorts, dataType);

            // Execute the procedure
            var ds = sqlConnect.Execute(this.DropdownInfo.schemaTableName, null, DataObjectCallType.FilterList, procInfo);

            return FormatDataForFilterList(ds, dataType, false);
        }

        /// <summary>
        /// Gets an instance of SqlProcedureInfo based on the current entity and passed in values.
        /// </summary>
        /// <param name="entityName">The name of the Entity the procedure will use.</param>
        /// <param name="columnString">Columns associated with the data returned by the query.</param>
        /// <param name="filterString">Filters associated with the query where clause.</param>
        /// <param name="sortString">Columns to sort by for the query.</param>
        /// <param name="dataType">The datatype of columnString</param>
        /// <returns>Returns the newly constructed SqlProcedureInfo instance.</returns>
        private SqlProcedureInfo GetSqlProcedureInfo(string entityName, string columnString = null, string filterString = null, string fullFilterString = null, string sortString = null, int dataType = 0)
        {
            var entity = GetEntity(entityName, false);

            string categoryName = Category;
            if (!string.IsNullOrEmpty(categoryName))
            {
                // The token "|*{*}*|" in the category name is turned back into a backslash before
                // the category is sent.
                categoryName = categoryName.Replace("|*{*}*|", '\\'.ToString());
            }

            var info = new SqlProcedureInfo(columnString, filterString, fullFilterString, sortString, categoryName, entity.Id, dataType);

            // Include parameters from the entity
            foreach (var param in entity.Parameters)
            {
                var item = pageInfo.SetupData.Parameters.GetItem(param.Id);
                // If we cannot get a parameter, we will put a default string value in it.  This will run the proc
                // without error.  No matter what the calling proc asks for, it will be sent a string parameter.
                info.Parameters.Add(item ?? new Parameter(0, null, param.Id) );
            }

            return info;
        }

        /// <summary>
        /// See abstract class definition
        /// </summary>
        public override bool CanFilterDropdown
        {
            get { return true; }
        }

        /// <summary>
        /// See abstract class definition
        /// </summary>
        public override bool CanRangeSelect
        {
            get {
                var entity = GetEntity(BaseDataObjectName, false);
                // Range selection depends on the procedure declaring both configured start and end
                // parameter names.
                return this.DbConnect.HasProcedureParams(GetSchemaDbName(entity, entity.DbName, false), pageInfo.SetupData.General.DbRowRangeStartParamName, pageInfo.SetupData.General.DbRowRangeEndParamName);
            }
        }
    }
}
