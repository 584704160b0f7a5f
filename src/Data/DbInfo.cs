namespace QuaneVo.Api.Data
{
    /// <summary>
    /// The ADO.NET provider of a database type and how its schema collections are read.
    /// Each *Schema value reads like 'Collection:"Tables", Restrictions:[null, null], NameColumn:"TABLE_NAME", SchemaColumn:"TABLE_SCHEMA"'.
    /// </summary>
    public class DbInfo
    {
        /// <summary>Invariant name of the provider registered with DbProviderFactories.</summary>
        public string Provider { get; set; }

        /// <summary>How tables are listed.</summary>
        public string TableSchema { get; set; }

        /// <summary>How views are listed.</summary>
        public string ViewSchema { get; set; }

        /// <summary>How functions are listed.</summary>
        public string FunctionSchema { get; set; }

        /// <summary>How stored procedures are listed.</summary>
        public string ProcedureSchema { get; set; }
    }
}
