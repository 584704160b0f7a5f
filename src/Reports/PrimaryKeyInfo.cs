using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The primary key of one database table: the table name (schema-qualified when known) and
    /// its key columns in order.
    /// </summary>
    public class PrimaryKeyInfo
    {
        /// <summary>The table name, "schema.table" when the schema is known.</summary>
        public string TableName { get; set; }

        /// <summary>The names of the key columns.</summary>
        public List<string> ColumnNames { get; set; }
    }

    /// <summary>
    /// The primary keys read from a database, one item per table.
    /// </summary>
    public class PrimaryKeyInfoCollection : List<PrimaryKeyInfo>
    {
        /// <summary>
        /// Returns the key of the named table, or null when there is none.
        /// </summary>
        /// <param name="tableName">The table name as stored in TableName.</param>
        /// <param name="ignoreCase">True to compare the names without regard to case.</param>
        public PrimaryKeyInfo GetPrimaryKeyInfo(string tableName, bool ignoreCase)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (PrimaryKeyInfo info in this)
            {
                if (string.Equals(info.TableName, tableName, comparison))
                {
                    return info;
                }
            }
            return null;
        }
    }
}
