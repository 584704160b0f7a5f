/*
 * Provides three database connectors built on DbConnect. The ODBC and DB2 connectors only
 * configure the base class: the setup section, the config key, the column delimiters, the date
 * format and schema handling. The OLAP connector reaches Analysis Services through ADOMD.NET. Each
 * of its public operations follows the same sequence: open a fresh AdomdConnection, build a
 * command with the inherited timeout, wrap it in a data adapter, fill either the schema or the
 * rows, strip square brackets from column names, and close the connection in a finally block.
 * Errors are rethrown either as text WrUserMessages or through RegisterException.
 */
using System;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    public class ODBCDbConnect : DbConnect
    {
        /// <summary>
        /// Passes the ODBC part of the general setup data to the base constructor, then selects the
        /// "odbc" config and applies the delimiter characters supplied by the caller instead of
        /// fixed ones.
        /// </summary>
        public ODBCDbConnect(PageInfo pageInfo, string connStr, string columnDelimiters) : base(pageInfo, pageInfo.SetupData.General.ODBC, connStr)
        {
            effectiveDbConfig = GetDbConfig("odbc");
            SetColumnDelimiters(columnDelimiters);
        }

        public override string DbType
        {
            get { return "odbc"; }
        }
    }

    /// <summary>
    /// Analysis Services connector that passes no setup section to the base and builds its own
    /// ADOMD.NET connection, command and adapter for every call, with square brackets as column
    /// delimiters.
    /// </summary>
    class MicrosoftOlapConnect : DbConnect
    {
        public MicrosoftOlapConnect(PageInfo pageInfo, string connStr) : base(pageInfo, null, connStr)
        {
        }

        public override string DbType
        {
            get { return "msolap"; }
        }

        public override string DefaultDateFormat { get { return "yyyy-MM-dd HH:mm:ss.fff"; } }

        public override char[] ColumnDelimiters
        {
            get { return new char[] { '[', ']' }; }
        }

        /// <summary>
        /// Declared with new rather than override, so only calls made from this class's own code
        /// get the ADOMD connection; code in the base class that calls GetConnection still reaches
        /// the base version.
        /// </summary>
        protected new Microsoft.AnalysisServices.AdomdClient.AdomdConnection GetConnection()
        {
            Microsoft.AnalysisServices.AdomdClient.AdomdConnection cnn = new Microsoft.AnalysisServices.AdomdClient.AdomdConnection(connStr);
            cnn.Open();
            return cnn;
        }
        /// <summary>
        /// Null-safe, so the finally blocks can call it even when GetConnection threw before a
        /// connection was assigned.
        /// </summary>
        protected void CloseConnection(Microsoft.AnalysisServices.AdomdClient.AdomdConnection conn)
        {
            if (conn != null)
            {
                conn.Close();
                conn.Dispose();
                conn = null;
            }
        }
        Microsoft.AnalysisServices.AdomdClient.AdomdCommand GetCommand(Microsoft.AnalysisServices.AdomdClient.AdomdConnection conn,
            string sqlStmt)
        {
            // Each MDX command gets the timeout value held by the base class.
            return new Microsoft.AnalysisServices.AdomdClient.AdomdCommand(sqlStmt, conn) { CommandTimeout = timeout };
        }
        Microsoft.AnalysisServices.AdomdClient.AdomdDataAdapter GetDataAdapter(
            Microsoft.AnalysisServices.AdomdClient.AdomdCommand cmnd)
        {
            return new Microsoft.AnalysisServices.AdomdClient.AdomdDataAdapter(cmnd);
        }

        /// <summary>
        /// Succeeds by opening and at once closing a connection. Any failure becomes a text
        /// WrUserMessage holding the exception message, followed on a new line by the inner
        /// exception's message if there is one; "A" with inner "B" becomes "A", newline, "B".
        /// </summary>
        public override void TestConnection()
        {
            Microsoft.AnalysisServices.AdomdClient.AdomdConnection cnn = null;

            try
            {
                cnn = GetConnection();
            }
            catch (Exception x)
            {
                string msg = x.Message;
                if (x.InnerException != null) msg += Environment.NewLine + x.InnerException.Message;
                throw new WrUserMessage(msg, WrUserMessageType.Text);
            }
            finally
            {
                CloseConnection(cnn);
            }
            return;
        }

        /// <summary>
        /// Checks a statement by fetching only its result schema with FillSchema. Returns null when
        /// that works, and throws a text WrUserMessage built as in TestConnection when it fails.
        /// </summary>
        public override string TestSql(string sqlStmt)
        {
            Microsoft.AnalysisServices.AdomdClient.AdomdConnection cnn = null;
            Microsoft.AnalysisServices.AdomdClient.AdomdCommand cmnd = null;
            Microsoft.AnalysisServices.AdomdClient.AdomdDataAdapter adptr = null;
            DataTable schemaTbl = new DataTable();

            try
            {
                cnn = GetConnection();
                cmnd = GetCommand(cnn, sqlStmt);
                adptr = GetDataAdapter(cmnd);
                adptr.FillSchema(schemaTbl, SchemaType.Mapped);
            }
            catch (Exception x)
            {
                string msg = x.Message;
                if (x.InnerException != null) msg += Environment.NewLine + x.InnerException.Message;
                throw new WrUserMessage(msg, WrUserMessageType.Text);
            }
            finally
            {
                CloseConnection(cnn);
            }

            return null;
        }

        // "using" should be used when calling this method
        public override DataSet Execute(string sqlStmt, Execute.ActiveLocalExecution execution = null,
            DataObjectCallType callType = DataObjectCallType.Schema, SqlProcedureInfo sqlProcInfo = null)
        {
            Microsoft.AnalysisServices.AdomdClient.AdomdConnection cnn = null;

            try
            {
                // Fills a single table over a fresh connection and returns it wrapped in a new
                // DataSet; Fill has read all rows before the finally block closes the connection.
                logger.InfoFormat("MDX Stmt: {0}", sqlStmt);
                cnn = GetConnection();
                Microsoft.AnalysisServices.AdomdClient.AdomdCommand cmnd = GetCommand(cnn, sqlStmt);
                Microsoft.AnalysisServices.AdomdClient.AdomdDataAdapter adptr = GetDataAdapter(cmnd);

                DataTable dt = DataObjectBase.GetNewInvariantCultureDataTable();
                // Keeping the execution on the instance lets the catch block tell a user
                // cancellation from a real failure; when null is passed, any execution stored by
                // an earlier call stays in effect.
                if (execution != null)
                {
                    this.execution = execution;
                }

                adptr.Fill(dt);

                RemoveDelimiters(dt);

                DataSet ds = new DataSet
                {
                    Tables = { dt }
                };
                return ds;
            }
            catch (Exception x)
            {
                // A cancelled execution yields the ExecuteReportCanceledMsg user message instead
                // of the registered exception.
                if ((this.execution != null) && this.execution.IsCancel)
                    throw new WrUserMessage("ExecuteReportCanceledMsg");

                throw RegisterException(x);
            }
            finally
            {
                CloseConnection(cnn);
            }
        }

        /// <summary>
        /// Returns the result's column layout without rows, with brackets removed from column names
        /// and, when reMap is set, passed through DataObjectBase.CreateSchemaTable.
        /// </summary>
        public override DataTable GetSchema(string sqlStmt, string dataObjectType, bool reMap, SqlProcedureInfo sqlProcInfo = null)
        {
            Microsoft.AnalysisServices.AdomdClient.AdomdConnection cnn = null;

            try
            {
                logger.DebugFormat("GetSchema: {0}", sqlStmt);
                cnn = GetConnection();
                Microsoft.AnalysisServices.AdomdClient.AdomdCommand cmnd = GetCommand(cnn, sqlStmt);
                Microsoft.AnalysisServices.AdomdClient.AdomdDataAdapter adptr = GetDataAdapter(cmnd);

                DataTable dt = new DataTable();
                adptr.FillSchema(dt, SchemaType.Mapped);
                if (dt == null) throw new Exception("DbConnect.GetSchema: Schema DataTable returned null from: " + sqlStmt);

                RemoveDelimiters(dt);

                if (reMap)
                    dt = DataObjectBase.CreateSchemaTable(dt, false);
                return dt;
            }
            catch (Exception x)
            {
                throw RegisterException(x);
            }
            finally
            {
                CloseConnection(cnn);
            }
        }

        /// <summary>
        /// Removes every square bracket from each column name, so a column named
        /// "[Measures].[Sales]" becomes "Measures.Sales".
        /// </summary>
        private void RemoveDelimiters(DataTable dt)
        {
            foreach (System.Data.DataColumn col in dt.Columns)
            {
                col.ColumnName = col.ColumnName.Replace("[", "").Replace("]", "");
            }
        }
    }

    /// <summary>
    /// DB2 connector that uses the DB2 setup section and the "db2" config, quotes columns with
    /// double quotes, uses a date format with milliseconds, reads stored-procedure schemas through
    /// GetSchemaProcess2 and asks for schema-qualified column names.
    /// </summary>
    public class DB2DbConnect : DbConnect
    {
        public DB2DbConnect(PageInfo pageInfo, string connStr) : base(pageInfo, pageInfo.SetupData.General.DB2, connStr)
        {
            effectiveDbConfig = GetDbConfig("db2");
            SetColumnDelimiters("\"");
        }

        public override string DbType
        {
            get { return "db2"; }
        }

        public override string DefaultDateFormat { get { return "yyyy-MM-dd HH:mm:ss.fff"; } }

        protected override DataTable GetStoredProcSchema(System.Data.Common.DbCommand cmnd, bool reMap)
        {
            return GetSchemaProcess2(cmnd, reMap);
        }

        public override bool AddSchemaToColumnNames { get { return true; } }
    }
}
