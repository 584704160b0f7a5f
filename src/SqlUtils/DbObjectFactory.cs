/*
 * Creates ADO.NET connections, data adapters, commands and parameters for SQL Server or SQLite.
 * Each is returned through the provider-neutral System.Data interfaces, so callers pick a database
 * only by the DataSourceType they pass.
 */
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;

namespace QuaneVo.Api.SqlUtils
{
    public class DbObjectFactory
    {
        public enum DataSourceType
        {
            SQLite,
            SqlServer
        }

        public static IDbConnection GetConnection(DataSourceType db)
        {
            switch (db)
            {
                case DataSourceType.SqlServer:
                    // Returns an unopened connection with no connection string; the caller sets
                    // and opens it.
                    return new SqlConnection();
                case DataSourceType.SQLite:
                // Any value that is neither member, such as a cast integer, falls through here, so
                // SQLite is the default.
                default:
                    return new SQLiteConnection();
            }
        }

        public static IDbDataAdapter GetDataAdapter(DataSourceType db)
        {
            switch (db)
            {
                case DataSourceType.SqlServer:
                    return new SqlDataAdapter();
                case DataSourceType.SQLite:
                default:
                    return new SQLiteDataAdapter();
            }
        }

        public static IDbCommand GetCommand(DataSourceType db)
        {
            switch (db)
            {
                case DataSourceType.SqlServer:
                    return new SqlCommand();
                case DataSourceType.SQLite:
                default:
                    return new SQLiteCommand();
            }
        }

        /// <summary>
        /// A parameter only fits a command of the same provider, so pass the same DataSourceType to
        /// both.
        /// </summary>
        public static IDataParameter GetParameter(DataSourceType db)
        {
            switch (db)
            {
                case DataSourceType.SqlServer:
                    return new SqlParameter();
                case DataSourceType.SQLite:
                default:
                    return new SQLiteParameter();
            }
        }

        /// <summary>
        /// Sets only name and value on the provider-specific parameter; type and direction keep the
        /// provider defaults.
        /// </summary>
        public static IDataParameter GetParameter(DataSourceType db, string paramName, object paramValue)
        {
            IDataParameter parameter = DbObjectFactory.GetParameter(db);
            parameter.ParameterName = paramName;
            parameter.Value = paramValue;
            return parameter;
        }
    }
}
