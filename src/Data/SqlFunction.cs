using System;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data {
    /// <summary>
    /// ObjectType "function" is the object type passed to GetSchema for live lookups.
    /// </summary>
    internal class SqlFunction : SqlObject {
        #region Constructors

        public SqlFunction(PageInfo pageInfo, int dataSourceId)
            : base(pageInfo, dataSourceId) {
        }

        public SqlFunction(PageInfo pageInfo, string dbType, string dataConnStr)
            : base(pageInfo, dbType, dataConnStr) {
        }

        #endregion

        #region Public Properties

        /// <inheritdoc />
        public override string ObjectType => "function";

        #endregion

        #region Public Methods

        /// <inheritdoc />
        public override DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName,
          bool getActualNames = false) {
            // Get the entity.
            var dataEntity = GetEntity(entityName, isDbName);

            DataTable dataTable;

            switch (dataEntity.GetEffectiveSchemaAccessType(getActualNames)) {
                // Get the columns from the data source.
                case wrSchemaAccessType.Datasource:
                    // The schema name is built from the full call text, parameters included,
                    // because GetTableName is asked for the schema form.
                    var newDataEntityName = GetSchemaDbName(dataEntity, GetTableName(dataEntity.Name, true), false);

                    // Get the schema for the entity.
                    dataTable = sqlConnect.GetSchema(newDataEntityName, ObjectType, true);

                    // Sets the column mnemonics for each table in case they were changed.
                    dataTable = SetColumnMnemonicsAndSort(dataEntity.Name, dataTable, getActualNames);
                    break;

                // Get the columns from the metadata.
                case wrSchemaAccessType.Metadata:
                    // Stored metadata columns skip SetColumnMnemonicsAndSort, so they keep the
                    // names and order they were saved with.
                    dataTable = GetSchemaFromMetadata(dataEntity.Name, false);
                    break;

                // Any schema access type other than Datasource or Metadata stops the lookup here.
                default:
                    throw new Exception($"SchemaAccessType not implemented: {dataEntity.GetEffectiveSchemaAccessType(getActualNames)}");
            }

            // Only add the table name to the table columns when pulling columns for the ReportRunner or the report rebuilder.
            // This requirement is because this function is used to get the columns for entities, which and might contain more than one word.
            if (includeEntityName)
                AddEntityNameToEntityColumns(dataEntity.Name, dataTable);

            // Determines if the object exists in the data source.
            ValidateObject(dataEntity.Name, dataTable);

            return dataTable;
        }

        /// <inheritdoc />
        public override string GetTableName(string entityName, bool forSchema = false, bool forFilterDropdown = false) {
            var dataEntity = GetEntity(entityName, false);

            // The call text is the database name for the mnemonic followed by the entity's
            // parameter list in parentheses, and it serves both as the query source and as the
            // schema lookup name.
            return pageInfo.GetDbFromMnemonic(entityName) + "(" + GetParamString(dataEntity) + ")";
        }

        #endregion
    }
}
