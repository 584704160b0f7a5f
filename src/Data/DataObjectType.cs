namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Facts about the data object types an entity can have ("table", "view", "function",
    /// "procedure", "sql", "mdx", "websvc", "assembly", "xmltable"; see DataObjectBase.GetDataObject).
    /// </summary>
    public static class DataObjectType
    {
        /// <summary>
        /// Whether the entity's object is a statement (SQL or MDX) rather than a named database object.
        /// </summary>
        /// <param name="objectType">object type of the entity</param>
        /// <returns>true for "sql" and "mdx"</returns>
        public static bool IsStmtType(string objectType)
        {
            return objectType == "sql" || objectType == "mdx";
        }

        /// <summary>
        /// Whether the entity's object can be joined to others inside one SQL statement. Tables,
        /// views, functions and SQL statements can (as GetDataObject, an unknown type is taken
        /// as a table); procedures, MDX statements, web services, assemblies and files cannot.
        /// </summary>
        /// <param name="objectType">object type of the entity</param>
        /// <returns>true when the object can take part in a SQL join</returns>
        public static bool IsSqlJoinable(string objectType)
        {
            switch (objectType)
            {
                case "procedure":
                case "mdx":
                case "websvc":
                case "assembly":
                case "xmltable":
                    return false;
                default:
                    return true;
            }
        }
    }
}
