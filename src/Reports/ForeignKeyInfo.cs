using System.Collections.Generic;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// One column of a foreign key: the referencing table and column and the table and column it
    /// refers to.
    /// </summary>
    public class ForeignKeyInfo
    {
        /// <summary>The schema of the referencing table.</summary>
        public string SchemaName { get; set; }

        /// <summary>The referencing table.</summary>
        public string TableName { get; set; }

        /// <summary>The referencing column.</summary>
        public string ColumnName { get; set; }

        /// <summary>The schema of the referenced table.</summary>
        public string ReferencedSchemaName { get; set; }

        /// <summary>The referenced table.</summary>
        public string ReferencedTableName { get; set; }

        /// <summary>The referenced column.</summary>
        public string ReferencedColumnName { get; set; }
    }

    /// <summary>
    /// The foreign key columns read from a database.
    /// </summary>
    public class ForeignKeyInfoCollection : List<ForeignKeyInfo>
    {
    }
}
