namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Query state of a filter dropdown, filled by DataObjectBase.CreateDropdownInfo and read by
    /// the data objects that fetch the dropdown values.
    /// </summary>
    public class DropdownInfo
    {
        /// <summary>
        /// Table name of the entity the values are read from
        /// </summary>
        public string tableName;

        /// <summary>
        /// Table name with its schema
        /// </summary>
        public string schemaTableName;

        /// <summary>
        /// Id of the entity the values are read from
        /// </summary>
        public string objectId;

        /// <summary>
        /// Filter string applied to the values
        /// </summary>
        public string filterStr;

        /// <summary>
        /// Filter string of the administration (tenant) clauses and dependent filters only
        /// </summary>
        public string sqlTenantStr;

        /// <summary>
        /// Column (or SQL formula) the values are read from
        /// </summary>
        public string colName;

        /// <summary>
        /// Full mnemonic name of the dropdown column
        /// </summary>
        public string fullMnemonicName;

        /// <summary>
        /// Full database name of the dropdown column, delimited
        /// </summary>
        public string fullDbName;

        /// <summary>
        /// SQL compare value of the search text
        /// </summary>
        public string sqlFilterValue;
    }
}
