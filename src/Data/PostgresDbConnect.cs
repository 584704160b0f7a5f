using System;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using System.Data.Common;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Postgres DbConnect
    /// </summary>
    public class PostgresDbConnect : DbConnect
    {
        /// <summary>
        /// Postgres DbConnect
        /// </summary>
        /// <param name="pageInfo">Page info</param>
        /// <param name="connStr">Connection string</param>
        public PostgresDbConnect(PageInfo pageInfo, string connStr)
          : base(pageInfo, pageInfo.SetupData.General.Postgres, connStr)
        {
            // The configuration is looked up under the same "postgres" key that DbType returns.
            effectiveDbConfig = GetDbConfig("postgres");

            // PostgreSQL quotes identifiers with a double quote, so the same character is used as
            // both the opening and the closing column delimiter.
            this.SetColumnDelimiters("\"");
        }

        /// <summary>
        /// Db type
        /// </summary>
        public override string DbType
        {
            get { return "postgres"; }
        }

        /// <summary>
        /// Default date format
        /// </summary>
        public override string DefaultDateFormat
        {
            // Date literals are written with millisecond precision, three digits after the
            // seconds.
            get { return "yyyy-MM-dd HH:mm:ss.fff"; }
        }

        /// <summary>
        /// Boolean Values. Bit Literals add delimiters
        /// </summary>
        public override bool AddDelimitersForBitLiterals
        {
            get { return true; }
        }

        /// <summary>
        /// Get database object names
        /// </summary>
        /// <param name="objectType">Object type</param>
        /// <returns></returns>
        public override DataTable GetObjectNames(string objectType)
        {
            // These are declared outside the try so that the finally block can close the
            // connection on every path, including early returns and exceptions.
            DbConnection conn = null;
            DataTable dt = null;

            try
            {
                conn = GetConnection();

                // Get schemainfo
                var schemaInfo = GetSchemaInfo(objectType);
                // If the object type has no schema info, the result is null. The connection is
                // closed here and again by CloseConnection in the finally block.
                if (schemaInfo == null)
                {
                    conn.Close();
                    return null;
                }

                // If provider is DevArt and restriction is not yet added, then
                // add specific vendor-related restriction at the caller
                if (dbInfo.Provider.Contains("Devart") && schemaInfo.Restrictions[0] == null)
                {
                    // Each schema is queried separately by putting its name, taken from the second
                    // column of the Schemas collection, into the first restriction. The rows from
                    // all schemas are merged into one table.
                    foreach (DataRow row in conn.GetSchema("Schemas").Rows)
                    {
                        DataTable dtTemp = null;
                        // This writes into the shared restriction list, so the last schema name
                        // stays in the list after the loop ends.
                        schemaInfo.Restrictions[0] = row[1].ToString();
                        dtTemp = conn.GetSchema(schemaInfo.Collection, schemaInfo.Restrictions.ToArray());

                        //Rename the columns so we can sort the data table. This will be used by report data.
                        dtTemp.Columns[schemaInfo.NameColumn].ColumnName = "name";

                        if (dt == null)
                        {
                            // Clone copies only the column structure of the first result, so the
                            // merged table starts empty.
                            dt = dtTemp.Clone();
                        }

                        // Rows are sorted by name within each schema only. The merged table keeps
                        // the schema order and is not sorted as a whole.
                        var dv = dtTemp.DefaultView;
                        dv.Sort = "name";
                        dtTemp = dv.ToTable();

                        if (dtTemp.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dtTemp.Rows)
                            {
                                dt.ImportRow(dr);
                            }
                        }
                    }

                    // If the server reports no schemas, the loop never runs and null is returned.
                    return dt;
                }
                else
                    return base.GetObjectNames(objectType);
            }
            catch (Exception e)
            {
                // The exception is passed through RegisterException, and whatever that returns is
                // thrown.
                throw RegisterException(e);
            }
            finally
            {
                CloseConnection(conn);
            }
        }
    }
}
