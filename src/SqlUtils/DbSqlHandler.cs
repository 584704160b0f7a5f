/*
 * Runs SQL against a connection whose type comes from DbObjectFactory, using the public Stmt and
 * SqlParams for single commands and the SqlTxnCmds list for a transaction. Callers fill these
 * fields, call one Execute method, and may call Clear before the next request. Each Execute method
 * goes through InitConnection to create or reopen the shared connection, builds a fresh command,
 * and closes the connection in its finally block. ExecTransaction runs its statements in Index
 * order inside one transaction and returns a result per statement.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace QuaneVo.Api.SqlUtils
{
    /// <summary>
    /// One statement in a transaction batch; Index sets its run order and Result holds what
    /// ExecuteScalar returned for it.
    /// </summary>
    public class SqlTxnObject
    {
        public string Stmt;
        public int Index;
        public object Result;

        public SqlTxnObject(string s, int i)
        {
            Stmt = s;
            Index = i;
        }
    }

    public class DbSqlHandler
    {
        private DbObjectFactory.DataSourceType db;
        private string connectionString;
        /// <summary>
        /// Created once and reused by every call; it is opened in InitConnection and closed after
        /// each Execute method.
        /// </summary>
        IDbConnection sqlConn;

        public string Stmt = "";
        public List<IDataParameter> SqlParams = new List<IDataParameter>();
        public List<SqlTxnObject> SqlTxnCmds = new List<SqlTxnObject>();

        public DbSqlHandler(DbObjectFactory.DataSourceType dataSourceType, string connStr)
        {
            db = dataSourceType;
            connectionString = connStr;
            // The connection is opened here, so construction throws if the connection string or
            // server is bad.
            InitConnection();
        }
        /// <summary>
        /// Resets all request state so the handler can be reused for an unrelated command.
        /// </summary>
        public void Clear()
        {
            Stmt = "";
            SqlParams.Clear();
            SqlTxnCmds.Clear();
        }
        void InitConnection()
        {
            try
            {
                if (sqlConn == null)
                {
                    sqlConn = DbObjectFactory.GetConnection(db);
                    sqlConn.ConnectionString = connectionString;
                }
                // Execute methods close the connection when they finish, so this reopens it on the
                // next call.
                if (sqlConn != null && sqlConn.State == ConnectionState.Closed)
                    sqlConn.Open();
            }
            catch
            {
                // When opening fails, the connection is disposed and the field is reset, so the
                // next call creates a new connection.
                if (sqlConn != null)
                    sqlConn.Dispose();
                sqlConn = null;
                throw;
            }
        }
        public void ExecuteNQCmd()
        {
            IDbCommand sqlCmd = null;
            try
            {
                InitConnection();

                sqlCmd = DbObjectFactory.GetCommand(db);
                sqlCmd.Connection = sqlConn;
                sqlCmd.CommandText = Stmt;
                foreach (var p in SqlParams)
                {
                    sqlCmd.Parameters.Add(p);
                }

                sqlCmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            finally
            {
                // Clearing removes the shared parameter objects from this command, so SqlParams
                // can be added to a later command again.
                if (sqlCmd != null) sqlCmd.Parameters.Clear();
                if (sqlConn != null) sqlConn.Close();
            }
        }
        public Object ExecuteScalarCmd()
        {
            Object outObject = null;
            IDbCommand sqlCmd = null;

            try
            {
                InitConnection();

                sqlCmd = DbObjectFactory.GetCommand(db);
                sqlCmd.Connection = sqlConn;
                sqlCmd.CommandText = Stmt;
                foreach (var p in SqlParams)
                {
                    sqlCmd.Parameters.Add(p);
                }

                // Returns the first column of the first row, or null when the query returns no
                // rows.
                outObject = sqlCmd.ExecuteScalar();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (sqlCmd != null) sqlCmd.Parameters.Clear();
                if (sqlConn != null) sqlConn.Close();
            }

            return outObject;
        }
        public DataSet ExecuteReadCmd()
        {
            var dataSet = new DataSet();
            IDbCommand sqlCmd = null;

            try
            {
                InitConnection();

                sqlCmd = DbObjectFactory.GetCommand(db);
                sqlCmd.Connection = sqlConn;
                sqlCmd.CommandText = Stmt;
                foreach (var p in SqlParams)
                {
                    sqlCmd.Parameters.Add(p);
                }

                var dataAdapter = DbObjectFactory.GetDataAdapter(db);
                dataAdapter.SelectCommand = sqlCmd;
                // A query that returns several result sets fills one DataTable for each.
                dataAdapter.Fill(dataSet);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (sqlCmd != null) sqlCmd.Parameters.Clear();
                if (sqlConn != null) sqlConn.Close();
            }

            return dataSet;
        }

        public List<SqlTxnObject> ExecTransaction()
        {
            List<SqlTxnObject> sqlTxnResults = new List<SqlTxnObject>();
            IDbTransaction dbTxn = null;
            IDbCommand sqlCmd = null;

            try
            {
                InitConnection();
                // The transaction is bound to the shared connection, so closing it in finally ends
                // any uncommitted work.
                dbTxn = sqlConn.BeginTransaction();

                sqlCmd = DbObjectFactory.GetCommand(db);
                sqlCmd.Connection = sqlConn;
                sqlCmd.Transaction = dbTxn;
                // One command carries every SqlParams entry for all statements, so each statement
                // must accept the same parameter set.
                foreach (var p in SqlParams)
                {
                    sqlCmd.Parameters.Add(p);
                }

                // OrderBy is stable, so equal Index values keep their list order; for example,
                // Indexes 2, 0, 1 run as 0, 1, 2.
                var cmds = SqlTxnCmds.OrderBy(element => element.Index);
                SqlTxnObject stxResult = null;
                foreach(var cmd in cmds)
                {
                    // Results are new objects, so the caller's SqlTxnCmds entries keep a null
                    // Result.
                    stxResult = new SqlTxnObject(cmd.Stmt, cmd.Index);

                    sqlCmd.CommandText = cmd.Stmt;
                    stxResult.Result = sqlCmd.ExecuteScalar();
                    sqlTxnResults.Add(stxResult);
                }

                // With an empty SqlTxnCmds, an empty transaction is committed and an empty list
                // returned.
                dbTxn.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // dbTxn is null when opening the connection or starting the transaction
                    // failed, so there is nothing to roll back.
                    if (dbTxn != null)
                        dbTxn.Rollback();
                }
                catch (Exception exx)
                {
                    throw;
                }
                throw;
            }
            finally
            {
                if (sqlCmd != null) sqlCmd.Parameters.Clear();
                if (sqlConn != null) sqlConn.Close();
            }

            return sqlTxnResults;
        }

    }

}
