/*
 * Creates and runs database commands through an ADO.NET DbProviderFactory, with subclasses picked
 * by CreateObject supplying the database type, date format and, for CDataConnect, the factory.
 * Per-database settings come from a JSON file of DbConfig entries merged with an optional
 * overrides file, held in static fields behind a lock and reloaded on access whenever either
 * file's write time changes. Most public methods open a fresh connection with GetConnection, build
 * a command with GetCommand, and close the connection in a finally block. Between BeginTransaction
 * and EndTransaction or AbortTransaction, ExecuteScalar and ExecuteNoQuery instead reuse the
 * transaction's connection and leave it open. Stored procedures get their parameters derived from
 * the provider and filled by reserved name or by position from SqlProcedureInfo, and provider
 * errors are logged and rethrown through RegisterException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Reflection;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Base for the per-database connectors created by CreateObject; subclasses supply DbType,
    /// DefaultDateFormat and SQL-shaping overrides, while this class holds the connection, command,
    /// transaction and config logic they share.
    /// </summary>
    public class DbConnect
    {
        /// <summary>
        /// One logger shared by every instance and subclass; methods check IsInfoEnabled or
        /// IsDebugEnabled before building long log strings.
        /// </summary>
        protected static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Supplies setup values (timeout, row limits, procedure parameter names), the schema cache
        /// and config file lookup; the constructor reads SetupData from it at once, so it must not
        /// be null.
        /// </summary>
        protected PageInfo pageInfo;
        /// <summary>
        /// Provider connection string as given; GetConnection may append an extra key to a copy of
        /// it, never to this field.
        /// </summary>
        protected string connStr;
        /// <summary>
        /// Command timeout copied from setup in the constructor and applied by GetCommand to every
        /// command it builds.
        /// </summary>
        protected int timeout;
        /// <summary>
        /// Set by SetDbInfo; every connection, command, adapter and command builder is created from
        /// it, so it must be set before any database call.
        /// </summary>
        protected DbProviderFactory factory;
        /// <summary>
        /// Set only by Execute when it is given an execution, and read by DataTable_Changed during
        /// Fill and by Execute's error handling to detect cancel and timeout.
        /// </summary>
        protected ActiveLocalExecution execution;
        /// <summary>
        /// Non-null only between BeginTransaction and EndTransaction or AbortTransaction; while
        /// set, ExecuteScalar and ExecuteNoQuery run on its connection inside the transaction.
        /// </summary>
        private DbTransaction dbTrans;
        /// <summary>
        /// The command currently being filled by Execute, kept so DataTable_Changed can cancel it.
        /// </summary>
        private DbCommand cmnd;

        /// <summary>
        /// Holds the provider name used to pick the factory and the per-object-type schema strings
        /// read by GetSchemaInfo; stored by SetDbInfo.
        /// </summary>
        protected DbInfo dbInfo;
        /// <summary>
        /// Settings for this database type (row range method, key SQL, row limit phrases, formulas,
        /// date format); members that dereference it without a null check throw while it is null,
        /// and HasDbConfig reports whether it is set.
        /// </summary>
        protected DbConfig effectiveDbConfig;

        /// <summary>
        /// Default quoting is square brackets; SetColumnDelimiters replaces them, and
        /// ColumnDelimiters and EntityDelimiters return them.
        /// </summary>
        protected char frontColDelimiter = '[';
        protected char backColDelimiter = ']';

        private static DateTime lastModified = DateTime.MinValue;  //Semi-Singleton pattern of allDbConfigs
        /// <summary>
        /// Write time of the overrides file at the last load, or DateTime.MinValue when that file
        /// was absent; a change in either stamp, including the file appearing or vanishing, forces
        /// a reload.
        /// </summary>
        private static DateTime lastModifiedUserConfigs = DateTime.MinValue;
        /// <summary>
        /// Shared by every instance; null until the first successful load, then replaced by
        /// LoadDbConfigs under lockObject.
        /// </summary>
        private static Dictionary<string, DbConfig> allDbConfigs = null;
        /// <summary>
        /// Guards the three static fields above; AllDbConfigs holds it across the whole timestamp
        /// check and reload.
        /// </summary>
        private static object lockObject = new object(); //  NEED PRIVATE ACCESS TO LOCK

        /// <summary>
        /// Folder and file names passed to Utilities.GetConfigFile to resolve the base config file
        /// and its optional overrides file.
        /// </summary>
        private static string DbConfigDirectory = "Other";
        private static string DbConfigFileName = "dbconfigs.json";
        private static string UserDbConfigFileName = "dbconfigs.overrides.json";

        /// <summary>
        /// Load in the All Dbconfigs
        /// </summary>
        private Dictionary<string, DbConfig> AllDbConfigs
        {
            // Returns the cached DbConfig map keyed by connection key, reloading under the lock
            // when the base file's or the overrides file's last write time differs from the stamps
            // saved at the previous load. A missing base file or any exception yields a new empty
            // dictionary that is not cached, so the next access tries again. The returned
            // dictionary is the shared cached instance itself.
            get
            {
                lock (lockObject)
                {
                    try
                    {
                        // Both paths are looked up on every access, before any write times are
                        // compared.
                        string dbConfigFile = Utilities.GetConfigFile(pageInfo, DbConfigFileName, DbConfigDirectory, !PageInfo.IsWebApp);
                        string userDbConfigFile = Utilities.GetConfigFile(pageInfo, UserDbConfigFileName, DbConfigDirectory, !PageInfo.IsWebApp);
                        if (!File.Exists(dbConfigFile))
                        {
                            logger.Error("Could not find config file:" + dbConfigFile);
                            return new Dictionary<string, DbConfig>();
                        }

                        DateTime tempDT = File.GetLastWriteTime(dbConfigFile);
                        // A missing overrides file is stamped as DateTime.MinValue, matching the
                        // initial value of lastModifiedUserConfigs, so a base-only setup does not
                        // reload on every access.
                        DateTime tempUserDT = File.Exists(userDbConfigFile) ? File.GetLastWriteTime(userDbConfigFile) : DateTime.MinValue;
                        if (allDbConfigs == null || tempDT != lastModified || tempUserDT != lastModifiedUserConfigs)
                        {
                            // Stamps are saved only after LoadDbConfigs returns; if it throws, the
                            // old stamps stay and the next access retries the load.
                            LoadDbConfigs(dbConfigFile, userDbConfigFile);
                            lastModified = tempDT;
                            lastModifiedUserConfigs = tempUserDT;
                        }
                        return allDbConfigs;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Exception Getting AllDbConfigs", ex);
                        return new Dictionary<string, DbConfig>();
                    }
                }
            }
        }

        /// <summary>
        /// Checks the config file whether or not a key of the dbconfig exists
        /// </summary>
        /// <param name="key">A string respresenting the key from the Data Connection Config</param>
        /// <returns>true/false depending if the key exists from the config file</returns>
        public bool DbConfigKeyExists(string key)
        {
            // Goes through AllDbConfigs, so the check may trigger a reload; a missing file or load
            // error makes every key absent.
            return AllDbConfigs.ContainsKey(key);
        }

        /// <summary>
        /// Gets a specific dbconfig for a given key
        /// </summary>
        /// <param name="key">Connection string key</param>
        /// <returns>dbconfig or a new empty dbconfig if not found</returns>
        public DbConfig GetDbConfig(string key)
        {
            Dictionary<string, DbConfig> tmpDbConfigs = AllDbConfigs;
            // An unknown key gets a new DbConfig rather than null, so this result alone does not
            // tell a missing key apart; DbConfigKeyExists does.
            if(!tmpDbConfigs.ContainsKey(key)) { return new DbConfig(); }
            return tmpDbConfigs[key];
        }
        /// <summary>
        /// Gets the dictionary of formulas from the effective db config
        /// </summary>
        public Dictionary<string, string[]> FormulaDictionary
        { get { return effectiveDbConfig.FormulaDictionary; } }

        /// <summary>
        /// Whether or not the effective db config exists
        /// </summary>
        public bool HasDbConfig { get { return effectiveDbConfig != null; } }

        /// <summary>
        /// Gets the EtlDataTypes from the effective db config effective
        /// </summary>
        public Dictionary<string, EtlDataType> EtlDataTypes
        { get { return effectiveDbConfig.EtlDataTypes; } }

        /// <summary>
        /// Gets the date format string from the effective db config
        /// </summary>
        public string DateFormatMethodString
        { get { return effectiveDbConfig.DateFormatMethodString; } }

        /// <summary>
        /// Gets the row range method from the effective db config
        /// </summary>
        public WrRowRangeSqlMethod RowRangeMethod
        {
            get
            {
                // Unlike most config-backed properties here, this one tolerates a missing
                // effective config and then reports None, the method under which AddRowRangeSql
                // returns the SQL unchanged.
                if (effectiveDbConfig == null)
                {
                    return WrRowRangeSqlMethod.None;
                }
                return effectiveDbConfig.RowRangeMethod;
            }
        }

        /// <summary>
        /// Each value picks one SQL shape in the protected AddRowRangeSql; None means the SQL gets
        /// no paging clause at all.
        /// </summary>
        public enum WrRowRangeSqlMethod
        {
            None,
            LimitOffset,
            OffsetFetch,
            RowNumberWithTop,
            RowNumber,
            RowNumberNoAlias
        }


        /// <summary>
        /// sets the column delimiters
        /// </summary>
        /// <param name="columnDelimiters"></param>
        protected void SetColumnDelimiters(string columnDelimiters)
        {
            // Null or empty input keeps the current delimiters. One character is used for both
            // ends, e.g. "\"" gives '"' and '"'; two or more use the first two, e.g. "[]" gives
            // '[' and ']', and any further characters are ignored.
            if (!String.IsNullOrEmpty(columnDelimiters))
            {
                frontColDelimiter = columnDelimiters[0];
                if (columnDelimiters.Length > 1)
                {
                    backColDelimiter = columnDelimiters[1];
                }
                else
                {
                    backColDelimiter = frontColDelimiter;
                }
            }
        }

        public virtual char[] ColumnDelimiters //  FINALIZED; only here to allow quick entity names
        {
            // Returns a new array on each call, so callers can change it without touching the
            // fields; GetSchema treats a space in the first slot as meaning names are not quoted.
            get { return (new char[] { frontColDelimiter, backColDelimiter }); }
        }

        public virtual Regex LikeOperatorSpecialCharacterRegex //  FINALIZED; only here to allow quick entity names
        {
            // Matches either LIKE wildcard, % or _, capturing it in group 1; a new compiled Regex
            // is built on every get.
            get { return (new Regex("([%_])", RegexOptions.IgnoreCase | RegexOptions.Compiled)); }
        }

        /// <summary>
        /// Chooses whether GetKeySQLStatement returns the configured primary key query or the
        /// foreign key query.
        /// </summary>
        protected enum wrDBKeyType
        {
            Primary,
            Foreign
        }

        public virtual bool AddDelimitersForBitLiterals //  FINALIZED; only here to allow access from public descendants
        {
            // Base value is false; subclasses may override it.
            get { return (false); }
        }

        public static char[] DataSetColumnDelimiters //  FINALIZED; only here to allow access from DataJoinManager
        {
            // Fixed brackets used for DataSet column names whatever the database's own delimiters
            // are; a new array is returned each time.
            get { return new char[] { '[', ']' }; }
        }

        /// <summary>
        /// The timeout is read from setup immediately; when dbInfo is null the factory stays unset,
        /// so SetDbInfo must run before any method that creates a connection or command.
        /// </summary>
        public DbConnect(PageInfo pageInfo, DbInfo dbInfo, string connStr)
        {
            this.pageInfo = pageInfo;
            this.connStr = connStr;
            this.timeout = this.pageInfo.SetupData.General.DbTimeout;
            if (dbInfo != null)
            {
                SetDbInfo(dbInfo);
            }
        }

        protected void SetDbInfo(DbInfo dbInfo)
        {
            this.dbInfo = dbInfo;
            try
            {
                // CDataConnect builds its own factory; every other type looks up the factory
                // registered under the provider's invariant name.
                if (this is CDataConnect) { this.factory = (this as CDataConnect).GetFactory(); }
                else { this.factory = DbProviderFactories.GetFactory(dbInfo.Provider); }
            }
            catch (Exception ex)
            {
                DbConnect.logger.Error("Exception getting factory for " + dbInfo.Provider, ex);
                // The original exception is only logged; callers see a new exception that names
                // the provider and carries no inner exception.
                throw new Exception("Unable to initialize for provider " + dbInfo.Provider);
            }
        }

        protected virtual DbProviderFactory GetFactory()
        {
            // Base version throws NotImplementedException, so a subclass that calls it must
            // override it.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Rebuilds allDbConfigs from the base JSON file, merged with the overrides file when one
        /// exists; it runs under lockObject from AllDbConfigs. An unreadable base file rethrows,
        /// while an unreadable overrides file is logged and skipped so the base settings still
        /// load.
        /// </summary>
        private void LoadDbConfigs(string dbConfigFile, string userDbConfigFile)
        {
            if (allDbConfigs != null)
            {
                allDbConfigs.Clear();
            }
            if (File.Exists(userDbConfigFile))
            {
                JObject dbJson = null;
                JObject userDbJson = null;
                // Records which file is being parsed so the handlers below can name it in the log
                // and decide whether to rethrow.
                string currentFile = null;
                try
                {
                    currentFile = dbConfigFile;
                    dbJson = JObject.Parse(File.ReadAllText(dbConfigFile));
                    currentFile = userDbConfigFile;
                    userDbJson = JObject.Parse(File.ReadAllText(userDbConfigFile));
                }
                catch (JsonReaderException jre)
                {
                    Logger.Instance("Lanvalin Logger").Error(String.Format("Error reading {0} json data!{1}Message: {2}{1}Line: {3}, Position: {4}"
                                    , currentFile, Environment.NewLine, jre.Message, jre.LineNumber, jre.LinePosition));
                    // Only a base file error propagates; for an overrides error userDbJson stays
                    // null and the merge below is skipped.
                    if (currentFile == dbConfigFile) { throw; }
                }
                catch (Exception)
                {
                    Logger.Instance("Lanvalin Logger").Error("Unknown error encountered while reading " + currentFile);
                    if (currentFile == dbConfigFile) { throw; }
                }

                // Merge userDbJson content into dbJson.
                if (userDbJson != null)
                {
                    // Edits go to a copy so the loop can enumerate userDbJson while properties are
                    // added to and removed from the copy.
                    JObject tmpUserDbJson = new JObject(userDbJson);

                    foreach (JToken keyToken in userDbJson.Children())
                    {
                        // Each top-level property is one config key whose value holds that key's
                        // DbConfig settings.
                        JProperty prop = (JProperty)keyToken;

                        // If this is one of the maps, then we want to make sure the keys are lower case
                        //   in order to avoid conflicts when merging (they are objects). This preserves the values
                        JToken tmpTok = prop.Value["FormulaDictionary"];
                        // Key names inside each FormulaDictionary are lower-cased in the copy and
                        // their values kept. Only override keys change, so an override entry lands
                        // on a base entry only when the base key is already lower case, e.g.
                        // override "Total" becomes "total" and merges with base "total" but not
                        // with base "Total".
                        if (tmpTok != null)
                        {
                            foreach (JToken keyTok in tmpTok)
                            {
                                JProperty userProp = (JProperty)keyTok;
                                string tryUpper = userProp.Name.ToLower();
                                if (tryUpper != userProp.Name)
                                {
                                    // Need to replace the user json name with the new name
                                    tmpUserDbJson[prop.Name]["FormulaDictionary"][tryUpper] = userProp.Value;

                                    // The value's Parent is its JProperty, so removing it deletes
                                    // the whole original-cased entry.
                                    tmpUserDbJson[prop.Name]["FormulaDictionary"][userProp.Name].Parent.Remove();
                                }
                            }
                        }
                    }

                    // Merge copies override values over base values of the same name and recurses
                    // into objects; with MergeArrayHandling.Merge arrays are combined by index,
                    // e.g. base [a, b, c] with override [x] gives [x, b, c].
                    dbJson.Merge(tmpUserDbJson, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Merge
                    });
                }

                // Conversion to DbConfig happens after the merge, so an override entry may set
                // only the properties it changes.
                allDbConfigs = dbJson.ToObject<Dictionary<string, DbConfig>>();
            }
            else
            {
                // Without an overrides file the base text is deserialized directly.
                allDbConfigs = (Json.Deserialize(File.ReadAllText(dbConfigFile), typeof(Dictionary<string, DbConfig>), false) as Dictionary<string, DbConfig>);
            }
        }

        /// <summary>
        /// Returns whatever the config holds, possibly null or empty, which GetConstraintInfo turns
        /// into a null result; throws while effectiveDbConfig is null.
        /// </summary>
        protected string GetKeySQLStatement(wrDBKeyType keyType) //  FINALIZED; only here to allow access from MetadataExportService
        {
            if (keyType == wrDBKeyType.Primary)
            {
                return (effectiveDbConfig.PrimaryKeySql);
            }
            else
            {
                return (effectiveDbConfig.ForeignKeySql);
            }
        }

        protected DbConnection GetConnection() //  FINALIZED; only here to allow access from descendants
        {
            // The caller owns the opened connection and must release it with CloseConnection, as
            // the methods here do in finally blocks.
            DbConnection conn = factory.CreateConnection();

            // A separator is added only when connStr lacks a trailing one, so "A=1" and "A=1;"
            // with value v both become "A=1; RTK=v;".
            string connEnd = ";";
            if (connStr.EndsWith(connEnd))
            {
                connEnd = "";
            }

            string rtk = null;
            // Only CDataConnect adds the extra key, taken from its ConfigData; when that value is
            // empty CreateTempLicense is called and the connection string is used unchanged.
            if (this is CDataConnect)
            {
                rtk = (this as CDataConnect).ConfigData.RTK;
                if (String.IsNullOrEmpty(rtk))
                {
                    (this as CDataConnect).CreateTempLicense();
                }
            }
            string testConnStr = String.IsNullOrEmpty(rtk) ? connStr : connStr + connEnd + " RTK=" + rtk + ";";
            conn.ConnectionString = testConnStr;
            // Open failures propagate to the caller, which wraps or reports them.
            conn.Open();
            return (conn);
        }

        protected void CloseConnection(DbConnection conn) //  FINALIZED; only here to allow access from descendants
        {
            // Null is ignored, so it can run in finally blocks even when GetConnection threw
            // before assigning the connection.
            if (conn != null)
            {
                conn.Close();
                conn.Dispose();
                conn = null;
            }
        }

        private void DeriveParameters(DbCommand dbCommand) //  FINALIZED; only here to allow control of compile time inclusion
        {
            // A static DeriveParameters method on the provider's command builder type, such as
            // SqlCommandBuilder's, fills the command's Parameters from the database's procedure
            // definition; it is found by name and invoked with a null target so no provider is
            // referenced directly.
            Type dbType = factory.CreateCommandBuilder().GetType();
            MethodInfo mi = dbType.GetMethod("DeriveParameters");
            // If the builder type has no such method, the command keeps no parameters and the
            // later parameter loops find nothing to fill.
            if (mi != null)
            {
                mi.Invoke(null, new object[] { dbCommand });
            }
        }

        private DbCommand GetCommand(DbConnection conn, string sqlStmt) //  FINALIZED; only here to allow control of command defaults
        {
            // Every command gets the configured timeout; callers set CommandType and parameters
            // afterwards.
            DbCommand cmnd = factory.CreateCommand();
            cmnd.Connection = conn;
            cmnd.CommandText = sqlStmt;
            cmnd.CommandTimeout = timeout;
            return (cmnd);
        }

        private DbDataAdapter GetDataAdapter(DbCommand cmnd) //  FINALIZED; only here to allow control of compile time inclusion
        {
            // Only SelectCommand is set, so the adapter serves Fill and FillSchema.
            DbDataAdapter dbda = factory.CreateDataAdapter();
            dbda.SelectCommand = cmnd;
            return (dbda);
        }

        /// <summary>
        /// Opens and closes one connection; any failure becomes a WrUserMessage whose text joins
        /// the messages of the exception and every inner exception, one per line.
        /// </summary>
        public virtual void TestConnection()
        {
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();
            }
            catch (Exception e)
            {
                string error = e.Message;
                while (e.InnerException != null)
                {
                    error += Environment.NewLine + e.InnerException.Message;
                    e = e.InnerException;
                }
                throw new WrUserMessage(error, WrUserMessageType.Text);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Returns null on success. FillSchema asks only for the result's column layout, so the
        /// statement is checked without reading rows; errors are reported like TestConnection but
        /// with at most one inner exception message.
        /// </summary>
        public virtual string TestSql(string sqlStmt)
        {
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();

                DbCommand cmnd = this.GetCommand(conn, sqlStmt);
                DbDataAdapter dbda = this.GetDataAdapter(cmnd);

                DataTable dt = new DataTable();
                dbda.FillSchema(dt, SchemaType.Mapped);
                return null;
            }
            catch (Exception e)
            {
                string error = e.Message;
                if (e.InnerException != null)
                {
                    error += Environment.NewLine + e.InnerException.Message;
                }
                throw new WrUserMessage(error, WrUserMessageType.Text);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Cuts each column name at its first '\0', e.g. "Amount\0x" becomes "Amount"; a name with
        /// no '\0' or with one at position 0 is kept as it is. Each column is renamed to a
        /// placeholder first and then to the final name.
        /// </summary>
        private void FixDataTableColumnNames(DataTable dt)
        {
            foreach (System.Data.DataColumn dc in dt.Columns)
            {
                string oldName = dc.ColumnName;
                int nullPos = oldName.IndexOf('\0');
                string newName = nullPos > 0 ? oldName.Remove(nullPos) : oldName;
                dc.ColumnName = "LanvalinJunkRename";
                dc.ColumnName = newName;
            }
        }

        /// <summary>
        /// Runs sqlStmt, or the stored procedure it names when sqlProcInfo is given, and returns a
        /// new DataSet holding one table. With an execution, rows are watched for cancellation
        /// while they load, and the report object is flagged when the result may have been cut
        /// short by the range or a row limit.
        /// </summary>
        public virtual DataSet Execute(string sqlStmt, ActiveLocalExecution execution = null, DataObjectCallType callType = DataObjectCallType.Schema, SqlProcedureInfo sqlProcInfo = null)
        {
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();

                if (DbConnect.logger.IsInfoEnabled)
                {
                    DbConnect.logger.InfoFormat("Db DataSource:{0} Database:{1} Type:{2}", conn.DataSource, conn.Database, this.DbType);
                    DbConnect.logger.InfoFormat("SQL Stmt: {0}", sqlStmt.Replace(Environment.NewLine, " "));
                    if (sqlProcInfo != null)
                    {
                        DbConnect.logger.InfoFormat(sqlProcInfo.GetParametersAsString(this.pageInfo.SetupData.General));
                    }
                }
                DbCommand cmnd = this.GetCommand(conn, sqlStmt);
                if (sqlProcInfo != null)
                {
                    // SetProcedure switches the command to StoredProcedure and derives its
                    // parameters, which needs the open connection, so it runs after GetConnection.
                    this.SetProcedure(cmnd, callType, sqlProcInfo);
                }
                DbDataAdapter dbda = this.GetDataAdapter(cmnd);
                // The table comes from DataObjectBase with invariant culture, unlike the plain
                // DataTables used for schema and constraint queries.
                DataTable dt = DataObjectBase.GetNewInvariantCultureDataTable();

                if (execution != null)
                {
                    // These fields let DataTable_Changed, which receives only the row event, reach
                    // the execution and cancel the running command.
                    this.execution = execution;
                    this.cmnd = cmnd;
                    DataRowChangeEventHandler drcehAuxiliary = new DataRowChangeEventHandler(DataTable_Changed);
                    dt.RowChanged += drcehAuxiliary;
                    dbda.Fill(dt);
                    // The handler is removed right after Fill so later row changes on the returned
                    // table do not trigger cancel checks.
                    dt.RowChanged -= drcehAuxiliary;

                    // Controls whether or not the page allows queries > than fasttrack
                    int dbRowLimit = pageInfo.SetupData.General.EffectiveDbRowLimit;
                    // Outside ETL exports, the report is flagged when the row count equals the
                    // requested range size, e.g. RangeStart 1 and RangeEnd 101 with 100 rows, or
                    // equals EffectiveDbRowLimit while that differs from DbRowLimit. The count
                    // must be above zero for the range test, so an empty range with no rows is not
                    // flagged.
                    if (execution.ExportType != wrExportType.Etl
                        && ((dt.Rows.Count > 0
                             && dt.Rows.Count == execution.ReportObject.RangeEnd - execution.ReportObject.RangeStart)
                            || (dt.Rows.Count == dbRowLimit
                                && dbRowLimit != pageInfo.SetupData.General.DbRowLimit))) // If zero rows are returned, no need to mark it as potentially having more rows
                    {
                        // If we returned the max number of rows specific by the range, assume we could have hit the db row limit
                        // Set the [Met]OrExceeded DbRowLimit to true; it will be cleared as necessary
                        execution.ReportObject.MetOrExceededDbRowLimit = true;
                    }
                }
                else
                {
                    dbda.Fill(dt);
                }

                if (DbConnect.logger.IsInfoEnabled)
                {
                    DbConnect.logger.InfoFormat("SQL Stmt rows returned: {0}", dt.Rows.Count);
                }
                DataSet ds = new DataSet();
                ds.Tables.Add(dt);
                return (ds);
            }
            catch (ThreadAbortException ex)
            {
                // ExceptionState carries the object given to Thread.Abort; a WrReportAbortInfo
                // supplies the phase the execution moves to, anything else is recorded as a phase
                // exception, and an empty DataSet is returned.
                WrReportAbortInfo abortInfo = ex.ExceptionState as WrReportAbortInfo;
                if (abortInfo != null)
                {
                    execution.Phase = abortInfo.PostAbortPhase;
                }
                else
                {
                    execution.IndicatePhaseException(ex);
                }
                return new DataSet();
            }
            catch (Exception exe)
            {
                // A cancel or timeout reported by the execution takes precedence over the provider
                // error and surfaces as the matching message key.
                if (this.execution != null && this.execution.IsCancel) { throw new WrUserMessage("ExecuteReportCanceledMsg"); }
                if (this.execution != null && this.execution.IsTimeout) { throw new WrUserMessage("ExecuteReportTimeoutMsg"); }
                // Any other error is logged and rethrown as WrDbConnectException carrying only its
                // message.
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the column schema of a table, view, function, SQL text or stored procedure,
        /// serving repeats from pageInfo.SchemaCache. Non-procedure objects are queried with "where
        /// 0=1" so no rows come back; procedures go through GetStoredProcSchema with the Schema
        /// call type.
        /// </summary>
        public virtual DataTable GetSchema(string entityName, string dataObjectType, bool reMap, SqlProcedureInfo sqlProcInfo = null)
        {
            DbConnection conn = null;
            try
            {
                // Try the cache first

                string tmpSchemaName = entityName;
                if (dataObjectType == "procedure")
                {
                    // Procedure entries are keyed by name plus ObjectId, so each object id gets
                    // its own cache entry for the same procedure; sqlProcInfo must be non-null
                    // here.
                    tmpSchemaName = String.Format("{0}_{1}", entityName, sqlProcInfo.ObjectId);
                }

                if (pageInfo.SchemaCache.ContainsSchema(tmpSchemaName))
                {
                    DbConnect.logger.Info("Getting Schema for " + tmpSchemaName + " from cache");
                    return pageInfo.SchemaCache.GetSchema(tmpSchemaName);
                }

                // Splits at the first dot only, e.g. "dbo.Orders" gives schema "dbo" and table
                // "Orders", and "a.b.c" gives schema "a" and table "b.c".
                int dotPos = entityName.IndexOf('.');
                string schema = "";
                string table = entityName;
                if (dotPos != -1)
                {
                    schema = entityName.Substring(0, dotPos);
                    table = entityName.Substring(dotPos + 1);
                }
                conn = this.GetConnection();
                string sqlStmt = null;
                // A space as opening delimiter means names are not quoted, so schema and table are
                // used bare and function arguments are not split off.
                if (this.EntityDelimiters[0] == ' ')
                {
                    sqlStmt = (dataObjectType == "procedure") || (dataObjectType == "sql") ? entityName : String.Format("select * from {0}{1} where 0=1", String.IsNullOrEmpty(schema) ? "" : schema + ".", table);
                }
                else
                {
                    string args = "";
                    if (dataObjectType == "function")
                    {
                        // For functions the argument list is split off so only the name is quoted,
                        // e.g. "fn(1, 2)" with brackets becomes "[fn](1, 2)".
                        int parPos = table.IndexOf('(');
                        if (parPos != -1)
                        {
                            args = table.Substring(parPos);
                            table = table.Substring(0, parPos);
                        }
                    }

                    if (dataObjectType == "procedure")
                    {
                        sqlStmt = entityName;
                    }
                    else if (dataObjectType == "sql")
                    {
                        // The SQL text is wrapped as a derived table named wrSchema so "WHERE 0=1"
                        // applies to its whole result.
                        sqlStmt = "SELECT * FROM (" + entityName + ") wrSchema WHERE 0=1";
                    }
                    else
                    {
                        // With brackets, schema "dbo" and table "Orders" give "select * from
                        // [dbo].[Orders] where 0=1"; with no schema the prefix is empty.
                        sqlStmt = String.Format("select * from {0}{1}{2}{3}{4} where 0=1", String.IsNullOrEmpty(schema) ? "" : String.Format("{0}{1}{2}.", this.EntityDelimiters[0], schema, this.EntityDelimiters[1]), this.EntityDelimiters[0].ToString(), table, this.EntityDelimiters[1].ToString(), args);
                    }
                }
                if (DbConnect.logger.IsInfoEnabled)
                {
                    DbConnect.logger.Info("Get Schema " + sqlStmt);
                    if (dataObjectType == "procedure")
                    {
                        DbConnect.logger.Info(sqlProcInfo.GetParametersAsString(this.pageInfo.SetupData.General));
                    }
                }
                DbCommand cmnd = this.GetCommand(conn, sqlStmt);
                if (dataObjectType == "procedure")
                {
                    this.SetProcedure(cmnd, DataObjectCallType.Schema, sqlProcInfo);
                }
                // A null table is treated as an error so nothing null enters the cache.
                DataTable dt = dataObjectType == "procedure" ? GetStoredProcSchema(cmnd, reMap) : GetSchemaProcess(cmnd, reMap);
                if (dt == null)
                {
                    throw new Exception("DbConnect.GetSchema: Schema DataTable returned null from: " + sqlStmt);
                }

                // Only a successful result is cached; errors leave the cache untouched.
                pageInfo.SchemaCache.AddSchema(tmpSchemaName, dt);

                return dt;
            }
            catch (Exception exe)
            {
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Returns true when the catalog count for tableName is at least one. Any failure,
        /// including failing to connect, is logged and returns false instead of throwing. The name
        /// is compared as an exact value, so case handling follows the database.
        /// </summary>
        public bool ExistTable(string tableName)
        {
            DbConnection conn = null;

            try
            {
                conn = this.GetConnection();

                String existTableSql = "";

                // Oracle and DB2 read their own catalog tables; every other type uses
                // information_schema.tables.
                switch (this.DbType)
                {
                    case "oracle":
                        existTableSql = "select count(*) from all_tables where table_name = :TableName";
                        break;

                    case "db2":
                        existTableSql = "select count(*) from SYSIBM.SYSTABLES where name = @TableName;";
                        break;

                    default:
                        existTableSql = "select count(*) from information_schema.tables where table_name = @TableName";
                        break;
                }

                DbCommand cmnd = this.GetCommand(conn, existTableSql);

                DbParameter param = cmnd.CreateParameter();
                param.Value = tableName;
                // Oracle binds ":TableName" under a name without a prefix; the other types use
                // "@TableName".
                param.ParameterName = (this.DbType == "oracle" ? "TableName" : "@TableName");

                cmnd.Parameters.Add(param);

                if (this.DbType == "oracle")
                {
                    try
                    {
                        // BindByName is set through reflection so no Oracle assembly is
                        // referenced; a failure here is only logged and the query still runs with
                        // its single parameter.
                        cmnd.GetType().GetProperty("BindByName").SetValue(cmnd, true, null);
                    }
                    catch (Exception exception)
                    {
                        DbConnect.logger.Error("Could not set Oracle BindByName property: $" + exception.Message);
                    }
                }

                if (DbConnect.logger.IsInfoEnabled)
                {
                    DbConnect.logger.Info("Check if table exists: " + cmnd.ToString());
                }

                object result = cmnd.ExecuteScalar();

                // Convert.ToInt32 accepts the different numeric types providers return for
                // count(*), such as decimal or long.
                return (Convert.ToInt32(result) >= 1);
            }
            catch (Exception e)
            {
                if (DbConnect.logger.IsErrorEnabled)
                {
                    DbConnect.logger.Error("Failed attempting to check if table " + tableName + " exists in Db DataSource:" + (conn != null ? conn.DataSource : "") + " Database:" + (conn != null ? conn.Database : "") + " Type:" + this.DbType);
                    DbConnect.logger.Error("with exception: " + e.Message);
                }

                return false;
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Null when the config has no primary key query; otherwise the query's full result.
        /// </summary>
        public DataTable GetPrimaryKeyInfo() //  FINALIZED; only here to allow access from MetadataExportService
        {
            return GetConstraintInfo(GetKeySQLStatement(wrDBKeyType.Primary));
        }
        public DataTable GetForeignKeyInfo() //  FINALIZED; only here to allow access from MetadataExportService
        {
            return GetConstraintInfo(GetKeySQLStatement(wrDBKeyType.Foreign));
        }

        /// <summary>
        /// Uses the effective config's method and throws while effectiveDbConfig is null.
        /// </summary>
        public string AddRowRangeSql(string baseSql, string sortStr, int rangeStart, int rangeEnd)
        {
            return AddRowRangeSql(baseSql, sortStr, this.effectiveDbConfig.RowRangeMethod, rangeStart, rangeEnd);
        }

        /// <summary>
        /// rangeStart is 1-based and rangeEnd exclusive. For rangeStart 11 and rangeEnd 21,
        /// totalNum is 10 and startNum 10, so LimitOffset gives "LIMIT 10 OFFSET 10", OffsetFetch
        /// "OFFSET 10 ROWS FETCH NEXT 10 ROWS ONLY", and the ROW_NUMBER forms keep wrRowNum 11
        /// through 20.
        /// </summary>
        protected string AddRowRangeSql(string baseSql, string sortStr, WrRowRangeSqlMethod method, int rangeStart, int rangeEnd)
        {
            int totalNum = rangeEnd - rangeStart;
            int startNum = rangeStart - 1;
            int selectIndex = -1;

            switch (method)
            {
                case WrRowRangeSqlMethod.None:
                    return baseSql;
                case WrRowRangeSqlMethod.LimitOffset:
                    return string.Format("{0} LIMIT {1} OFFSET {2}", baseSql, totalNum, startNum);
                case WrRowRangeSqlMethod.OffsetFetch:
                    return string.Format("{0} OFFSET {1} ROWS FETCH NEXT {2} ROWS ONLY", baseSql, startNum, totalNum);
                case WrRowRangeSqlMethod.RowNumberWithTop:
                case WrRowRangeSqlMethod.RowNumber:
                case WrRowRangeSqlMethod.RowNumberNoAlias:
                {
                    // {0} takes an optional TOP prefix and {1} the sort expression; the trailing
                    // ", " joins the phrase to the select list that follows it.
                    string rowNumPhrase = "{0}ROW_NUMBER() OVER(ORDER BY {1}) AS wrRowNum, ";
                    string rowNumSql;

                    if (method == WrRowRangeSqlMethod.RowNumberWithTop)
                    {
                        // TOP takes rangeEnd - 1 rows, the last row number kept, e.g. TOP 20 for
                        // rangeEnd 21, so the inner query stops at the end of the range.
                        rowNumSql = string.Format(rowNumPhrase, string.Format("TOP {0} ", rangeEnd - 1), sortStr);
                    }
                    else
                    {
                        rowNumSql = string.Format(rowNumPhrase, "", sortStr);
                    }

                    // The phrase goes right after the first "SELECT " found ignoring case; SQL
                    // without one throws.
                    int selectLoc = baseSql.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase);
                    if (selectLoc == -1)
                    {
                        throw new Exception("Input SQL does not support this method. (No SELECT clause found)");
                    }
                    selectIndex = selectLoc + "SELECT ".Length;

                    // e.g. "SELECT a FROM t" with sort "a" becomes "SELECT ROW_NUMBER() OVER(ORDER
                    // BY a) AS wrRowNum, a FROM t".
                    string newBase = baseSql.Insert(selectIndex, rowNumSql);
                    string newSql;

                    // Older versions of SQLServer require Unique Naming of Non-Query columns, even when they are wrappered
                    // Thus use 'wrRowNum' as the alias to prevent name collision with any other columns
                    if (method == WrRowRangeSqlMethod.RowNumberNoAlias)
                    {
                        // This form filters on wrRowNum with no alias on the derived table; the
                        // other two forms name it wrRowNumbered.
                        newSql = "SELECT * FROM ({0}) WHERE wrRowNum BETWEEN {1} AND {2}";
                    }
                    else
                    {
                        newSql = "SELECT * FROM ({0}) AS wrRowNumbered WHERE wrRowNumbered.wrRowNum BETWEEN {1} AND {2}";
                    }
                    // BETWEEN is inclusive, so the upper bound is rangeEnd - 1.
                    return string.Format(newSql, newBase, rangeStart, rangeEnd - 1);
                }
                default:
                    // Reached only when method holds a value outside the enum.
                    throw new Exception("Invalid row range method specified.");
            }
        }

        /// <summary>
        /// Runs a configured catalog query on its own connection and returns all its rows; null or
        /// empty SQL returns null without connecting.
        /// </summary>
        protected DataTable GetConstraintInfo(string constraintSQL)
        {
            if (String.IsNullOrEmpty(constraintSQL))
            {
                return null;
            }
            DbConnection conn = null;

            try
            {
                conn = this.GetConnection();
                DbCommand cmnd = this.GetCommand(conn, constraintSQL);
                DbDataAdapter dbda = this.GetDataAdapter(cmnd);
                DataTable dt = new DataTable();
                dbda.Fill(dt);
                if (dt == null)
                {
                    return null;
                }
                else
                {
                    return dt;
                }
            }
            catch (Exception exe)
            {
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Default uses the same FillSchema path as other objects; subclasses may override it for
        /// procedures.
        /// </summary>
        protected virtual DataTable GetStoredProcSchema(DbCommand cmnd, bool reMap) //  FINALIZED; only here to allow access from GetSchema
        {
            return this.GetSchemaProcess(cmnd, reMap);
        }

        /// <summary>
        /// FillSchema returns the result's columns and types but no rows; with reMap the table is
        /// converted by DataObjectBase.CreateSchemaTable before it is returned and cached.
        /// </summary>
        protected DataTable GetSchemaProcess(DbCommand cmnd, bool reMap)
        {
            DbDataAdapter dbda = this.GetDataAdapter(cmnd);

            DataTable dt = new DataTable();
            dbda.FillSchema(dt, SchemaType.Mapped);
            if (dt == null)
            {
                return null;
            }
            else
            {
                return (reMap ? DataObjectBase.CreateSchemaTable(dt, false) : dt);
            }
        }

        /// <summary>
        /// Reads the schema through a data reader opened with KeyInfo; GetSchemaTable gives one row
        /// per result column, a different shape from FillSchema's, which is why reMap uses
        /// CreateSchemaTable2 here.
        /// </summary>
        protected DataTable GetSchemaProcess2(DbCommand cmnd, bool reMap)
        {
            IDataReader dr = cmnd.ExecuteReader(CommandBehavior.KeyInfo);
            DataTable dt = dr.GetSchemaTable();
            dr.Close();
            if (dt == null)
            {
                return null;
            }
            else
            {
                return (reMap ? DataObjectBase.CreateSchemaTable2(dt, false) : dt);
            }
        }

        /// <summary>
        /// Runs for each row Fill adds while Execute has an execution. When the execution reports
        /// cancel, the thrown WrUserMessage is caught at once and cmnd.Cancel asks the provider to
        /// stop the running command; if that makes Fill fail, Execute's catch reports the cancel
        /// message key.
        /// </summary>
        private void DataTable_Changed(object sender, DataRowChangeEventArgs e)
        {
            try
            {
                if (this.execution.IsCancel)
                {
                    throw new WrUserMessage("ExecuteReportCanceledMsg");
                }
            }
            catch (WrUserMessage)
            {
                cmnd.Cancel();
            }
        }

        /// <summary>
        /// Checks that a stored procedure can be called with the values in sqlProcInfo and returns
        /// null when it can. Otherwise the list of unfilled parameters, thrown as WrUserMessage, is
        /// caught below and reaches the caller inside a WrDbConnectException message.
        /// </summary>
        public string CheckProcedure(string entityName, SqlProcedureInfo sqlProcInfo)
        {
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();
                DbCommand cmnd = this.GetCommand(conn, entityName);
                this.CheckProcedureProcess(cmnd, sqlProcInfo);
            }
            catch (Exception exe)
            {
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
            return null;
        }

        /// <summary>
        /// Parameters whose names match a reserved name from setup (call type, columns, filters,
        /// sort, category, object id, row limit and range) are skipped; the remaining input and
        /// input-output parameters take sqlProcInfo.Parameters in order. Output and return value
        /// parameters are ignored.
        /// </summary>
        private void CheckProcedureProcess(DbCommand cmnd, SqlProcedureInfo sqlProcInfo)
        {
            cmnd.CommandType = CommandType.StoredProcedure;
            this.DeriveParameters(cmnd);

            List<string> notProvidedParams = new List<string>();
            int inParamCount = cmnd.Parameters.Count - 1;
            int curParamCount = 0;
            int sqlParamNum = -1;
            foreach (DbParameter param in cmnd.Parameters)
            {
                if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.CallTypeParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.ColumnParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.FilterParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.FullFilterParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.SortParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DataCategoryParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.ObjectIdParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DbRowLimitParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DbRowRangeStartParamName))
                {
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DbRowRangeEndParamName))
                {
                    inParamCount--;
                }
                else if ((param.Direction == ParameterDirection.Input) || (param.Direction == ParameterDirection.InputOutput))
                {
                    // Matching is positional, e.g. a procedure with @a, @b and @c besides reserved
                    // ones and two supplied values gives @a and @b values and lists @c as missing.
                    // A null CastValue becomes DBNull.Value so the provider sends a database null.
                    if (++sqlParamNum < sqlProcInfo.Parameters.Count)
                    {
                        curParamCount++;
                        Parameter tmpParam = sqlProcInfo.Parameters[sqlParamNum];
                        param.Value = tmpParam.CastValue == null ? DBNull.Value : tmpParam.CastValue;
                    }
                    else
                    {
                        notProvidedParams.Add(param.ParameterName);
                    }
                }
            }
            if (notProvidedParams.Count > 0)
            {
                // Names are joined with "|~|", e.g. "@b|~|@c" for two missing parameters, with no
                // other text.
                string newMsg = "";
                int notProvidedParamNum = 0;
                foreach (string paramName in notProvidedParams)
                {
                    if (notProvidedParamNum++ > 0)
                    {
                        newMsg += "|~|";
                    }
                    newMsg += paramName;
                }
                throw new WrUserMessage(newMsg, WrUserMessageType.Text);
            }
        }

        /// <summary>
        /// Same reserved-name and positional matching as CheckProcedureProcess, but reserved
        /// parameters also get values: the call type as its int, and for null sqlProcInfo strings
        /// the defaults "*" for columns, "1=1" for both filters, the text "null" for sort and ""
        /// for category.
        /// </summary>
        private void SetProcedure(DbCommand cmnd, DataObjectCallType callType, SqlProcedureInfo sqlProcInfo)
        {
            cmnd.CommandType = CommandType.StoredProcedure;
            this.DeriveParameters(cmnd);

            List<string> notProvidedParams = new List<string>();
            int inParamCount = cmnd.Parameters.Count - 1;
            int curParamCount = 0;
            int sqlParamNum = -1;
            foreach (DbParameter param in cmnd.Parameters)
            {
                if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.CallTypeParamName))
                {
                    // The enum's numeric value is what the procedure receives, so reordering
                    // DataObjectCallType changes what is sent.
                    param.Value = (int)callType;
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.ColumnParamName))
                {
                    param.Value = (sqlProcInfo.ColumnString == null ? "*" : sqlProcInfo.ColumnString);
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.FilterParamName))
                {
                    param.Value = (sqlProcInfo.FilterString == null ? "1=1" : sqlProcInfo.FilterString);
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.FullFilterParamName))
                {
                    param.Value = (sqlProcInfo.FullFilterString == null ? "1=1" : sqlProcInfo.FullFilterString);
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.SortParamName))
                {
                    // The sort default is the four-letter string "null", not DBNull.Value.
                    param.Value = (sqlProcInfo.SortString == null ? "null" : sqlProcInfo.SortString);
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DataCategoryParamName))
                {
                    param.Value = (sqlProcInfo.CategoryName == null ? "" : sqlProcInfo.CategoryName);
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.ObjectIdParamName))
                {
                    param.Value = sqlProcInfo.ObjectId;
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DbRowLimitParamName))
                {
                    param.Value = sqlProcInfo.RowLimit;
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DbRowRangeStartParamName))
                {
                    param.Value = sqlProcInfo.RangeStart;
                    inParamCount--;
                }
                else if (this.IsParameterNameEqual(param.ParameterName, this.pageInfo.SetupData.General.DbRowRangeEndParamName))
                {
                    param.Value = sqlProcInfo.RangeEnd;
                    inParamCount--;
                }
                else if ((param.Direction == ParameterDirection.Input) || (param.Direction == ParameterDirection.InputOutput))
                {
                    if (++sqlParamNum < sqlProcInfo.Parameters.Count)
                    {
                        curParamCount++;
                        Parameter tmpParam = sqlProcInfo.Parameters[sqlParamNum];
                        param.Value = tmpParam.CastValue == null ? DBNull.Value : tmpParam.CastValue;
                    }
                    else
                    {
                        notProvidedParams.Add(param.ParameterName);
                    }
                }
            }
        }

        /// <summary>
        /// Derives the procedure's parameters on a fresh connection and reports whether any name
        /// matches, ignoring case and a leading "@". Null or empty paramName returns false without
        /// connecting.
        /// </summary>
        public bool HasProcedureParam(string procName, string paramName)
        {
            if (String.IsNullOrEmpty(paramName))
            {
                return false;
            }
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();
                DbCommand cmnd = this.GetCommand(conn, procName);
                cmnd.CommandType = CommandType.StoredProcedure;
                this.DeriveParameters(cmnd);
                foreach (DbParameter param in cmnd.Parameters)
                {
                    if (this.IsParameterNameEqual(param.ParameterName, paramName))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception exe)
            {
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        public bool HasProcedureParams(string procName, params string[] paramNames)
        {
            if (paramNames.Length == 0)
            {
                return false;
            }
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();
                DbCommand cmnd = this.GetCommand(conn, procName);
                cmnd.CommandType = CommandType.StoredProcedure;
                this.DeriveParameters(cmnd);

                foreach (string name in paramNames)
                {
                    if (!cmnd.Parameters.Contains(String.Format("@{0}", name)) && !cmnd.Parameters.Contains(name))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exe)
            {
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        private bool IsParameterNameEqual(string param1, string param2)
        {
            if(param1.StartsWith("@")) { param1 = param1.Substring(1); }
            if(param2.StartsWith("@")) { param2 = param2.Substring(1); }
            return (String.Compare(param1, param2, true) == 0);
        }

        /// <summary>
        /// Connection errors propagate because GetConnection runs outside the try; errors from the
        /// provider's GetSchema return null instead.
        /// </summary>
        public DataTable GetSchema(string collectionName, string[] restrictions)
        {
            DbConnection conn = null;
            conn = this.GetConnection();
            try
            {
                return conn.GetSchema(collectionName, restrictions);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Same pattern, returning the provider's list of metadata collections.
        /// </summary>
        public DataTable GetSchema()
        {
            DbConnection conn = null;
            conn = this.GetConnection();
            try
            {
                return conn.GetSchema();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        /// <summary>
        /// Builds its own INFORMATION_SCHEMA query for the Tables, Views, Functions and Procedures
        /// collections, returning one column per restriction name. restrictionValues line up with
        /// restrictionNames by position; a null, a missing entry or the text "null" leaves that
        /// position unfiltered.
        /// </summary>
        private DataTable AltGetSchema(DbConnection conn, string collectionName, string[] restrictionValues)
        {
            string[] restrictionNames = new string[4];
            int restrictionCount = 4;
            string fromClause = null;

            string selectSql = null;
            DbCommand cmnd = conn.CreateCommand();

            if (restrictionValues == null)
            {
                restrictionValues = new string[4];
            }
            switch (collectionName)
            {
                case "Tables":
                    fromClause = "INFORMATION_SCHEMA.TABLES";
                    restrictionNames[0] = "table_catalog";
                    restrictionNames[1] = "table_schema";
                    restrictionNames[2] = "table_name";
                    restrictionNames[3] = "table_type";
                    break;
                case "Views":
                    // Views has only three restriction columns, so restrictionNames[3] stays null
                    // and the loops never read it.
                    restrictionCount = 3;
                    fromClause = "INFORMATION_SCHEMA.VIEWS";
                    restrictionNames[0] = "table_catalog";
                    restrictionNames[1] = "table_schema";
                    restrictionNames[2] = "table_name";
                    break;
                // Both map to ROUTINES; only the fourth restriction, routine_type, can tell them
                // apart.
                case "Functions":
                case "Procedures":
                    fromClause = "INFORMATION_SCHEMA.ROUTINES";
                    restrictionNames[0] = "specific_catalog";
                    restrictionNames[1] = "specific_schema";
                    restrictionNames[2] = "specific_name";
                    restrictionNames[3] = "routine_type";
                    break;
                default:
                    throw new Exception("Unknown collection type " + collectionName);
            }
            // e.g. Views gives the column list "table_catalog, table_schema , table_name ".
            StringBuilder sb = new StringBuilder(restrictionNames[0]);
            for (int i = 1; i < restrictionCount; i++)
            {
                sb.Append(String.Format(", {0} ", restrictionNames[i]));
            }

            selectSql = String.Format("select {0} from {1}", sb.ToString(), fromClause);
            int numRestrictions = 0;
            StringBuilder clause = new StringBuilder();
            for (int i = 0; i < restrictionCount; i++)
            {
                if ((restrictionValues.Length > i)
                    && (restrictionValues[i] != null)
                    && (!(restrictionValues[i].Equals("null"))))
                {
                    if (numRestrictions == 0)
                    {
                        clause.Append(" where ");
                    }
                    else
                    {
                        clause.Append(" and ");
                    }
                    // Values become literals with single quotes doubled, e.g. O'Brien becomes
                    // 'O''Brien', and are joined with and, e.g. " where table_schema = 'dbo' and
                    // table_name = 'v1'".
                    clause.Append(String.Format("{0} = '{1}'", restrictionNames[i], restrictionValues[i].Replace("'", "''")));
                    numRestrictions++;
                }
            }
            if (numRestrictions > 0)
            {
                cmnd.CommandText = selectSql + clause;
            }
            else
            {
                cmnd.CommandText = selectSql;
            }

            DataTable dt = new DataTable();
            dt.TableName = collectionName + "_schema_table";
            DbDataAdapter dbda = this.GetDataAdapter(cmnd);
            dbda.Fill(dt);
            return dt;
        }

        //** VIRTUAL METHODS

        protected class SchemaInfo
        {
            /// <summary>
            /// Parsed by GetSchemaInfo: the collection name for DbConnection.GetSchema, its
            /// restriction values, the column GetObjectNames renames to "name", and the column
            /// GetSchemaColumnName reports.
            /// </summary>
            public string Collection;
            public List<string> Restrictions;
            public string NameColumn;
            public string SchemaColumn;
        };

        /// <summary>
        /// Lists objects of one type through the provider's GetSchema with the configured
        /// collection and restrictions, renames the configured name column to "name" and returns a
        /// copy sorted by it. No configured string for the type returns null; an unknown objectType
        /// throws from GetSchemaInfo and is wrapped.
        /// </summary>
        public virtual DataTable GetObjectNames(string objectType)
        {
            DbConnection conn = null;
            try
            {
                conn = this.GetConnection();
                SchemaInfo info = GetSchemaInfo(objectType);
                if (info == null)
                {
                    conn.Close();
                    return null;
                }
                DataTable dt = conn.GetSchema(info.Collection, info.Restrictions.ToArray());
                // A NameColumn that is not in the collection's table throws here and is wrapped
                // like any other error.
                dt.Columns[info.NameColumn].ColumnName = "name";
                DataView dv = dt.DefaultView;
                dv.Sort = "name";
                return dv.ToTable();
            }
            catch (Exception exe)
            {
                throw RegisterException(exe);
            }
            finally
            {
                this.CloseConnection(conn);
            }
        }

        public string GetLikeOperatorString() //  FINALIZED
        {
            // Without an effective config an empty string is returned.
            if (this.effectiveDbConfig != null)
            {
                return this.effectiveDbConfig.LikeOperator;
            }
            return "";
        }

        /// <summary>
        /// Returns rather than throws, so callers write "throw RegisterException(ex)"; the full
        /// exception goes to the log and the new one carries only its message.
        /// </summary>
        public static WrDbConnectException RegisterException(Exception ex) //  FINALIZED
        {
            DbConnect.logger.Error(ex);
            return (new WrDbConnectException("DbConnect Exception " + ex.Message));
        }

        public string GetConnectionStringParam(string paramName) //  FINALIZED
        {
            // Parsing is left to DataSource, built from this connection string with a null first
            // argument.
            DataSource ds = new DataSource(null, this.connStr);
            return ds.GetParam(paramName);
        }

        protected SchemaInfo GetSchemaInfo(string objectType) //  FINALIZED
        {
            string restrictors;
            switch (objectType)
            {
                case "table":
                    restrictors = dbInfo.TableSchema;
                    break;
                case "view":
                    restrictors = dbInfo.ViewSchema;
                    break;
                case "function":
                    restrictors = dbInfo.FunctionSchema;
                    break;
                case "procedure":
                    restrictors = dbInfo.ProcedureSchema;
                    break;
                default:
                    throw new Exception("GetObjectSchemaRestrictions: Invalid objectType: " + objectType);
            }
            if (String.IsNullOrWhiteSpace(restrictors))
            {
                return null;
            }
            SchemaInfo info = Json.Deserialize("{" + restrictors + "}", typeof(SchemaInfo), false) as SchemaInfo;
            if (info == null)
            {
                return null;
            }
            // Restrictions must be present in the JSON, since its Count is read without a null
            // check.
            for (int i = 0; i < info.Restrictions.Count; i++)
            {
                if ((info.Restrictions[i] != null) && info.Restrictions[i].StartsWith("@")
                                                   && info.Restrictions[i].EndsWith("@"))
                {
                    info.Restrictions[i] = this.GetConnectionStringParam(info.Restrictions[i].Substring(1, info.Restrictions[i].Length - 2));
                }
            }
            return info;
        }

        /// <summary>
        /// Returns SchemaColumn from the same parsed info, or null when the object type has no
        /// configured string.
        /// </summary>
        public string GetSchemaColumnName(string objectType)
        {
            SchemaInfo info = GetSchemaInfo(objectType);
            if (info == null)
            {
                return null;
            }
            else
            {
                return info.SchemaColumn;
            }
        }

        /// <summary>
        /// The base getter throws, so subclasses must override it; ExistTable, ExecuteNoQuery and
        /// Execute's logging read it.
        /// </summary>
        public virtual string DbType //  FINALIZED; only here to allow quick database code formation
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The base getter throws; DateFormat falls back to it when the config has no format.
        /// </summary>
        public virtual string DefaultDateFormat //  FINALIZED; only here to allow quick database code formation
        {
            get { throw new NotImplementedException(); }
        }

        public string DateFormat //  FINALIZED; only here to allow quick database code formation
        {
            get
            {
                // A non-empty config DateFormat wins; effectiveDbConfig must be set before this is
                // read.
                if (!String.IsNullOrEmpty(effectiveDbConfig.DateFormat))
                {
                    return effectiveDbConfig.DateFormat;
                }
                return DefaultDateFormat;
            }
        }

        public char[] EntityDelimiters //  FINALIZED; only here to allow quick database code formation
        {
            // Same pair as ColumnDelimiters; GetSchema treats a space as opening delimiter as
            // meaning no quoting.
            get { return this.ColumnDelimiters; }
        }

        public virtual string GetNullWhereClause(string colName, int dataType, bool isNull) //  FINALIZED; only here to allow quick database code formation
        {
            // For dataType 0 an empty string counts as null too: colName "Name" with isNull true
            // gives "(Name = '' OR Name IS NULL)" and with false gives "(Name <> '' AND Name IS
            // NOT NULL)". Other types get a plain IS NULL or IS NOT NULL test.
            if (dataType == 0)
            {
                return "(" + colName + (isNull ? " = '' OR " : " <> '' AND ") + colName + (isNull ? " IS NULL)" : " IS NOT NULL)");
            }
            return colName + (isNull ? " IS NULL" : " IS NOT NULL");
        }

        public virtual string GetWhereColumnName(string colName) //  FINALIZED; only here to allow quick database code formation
        {
            // Base form returns the name unchanged; subclasses may override it.
            return (colName);
        }

        public virtual string GetDateValue(string value, bool isInMemory = false) //  FINALIZED; only here to allow quick database code formation
        {
            // Base form wraps the value in single quotes; isInMemory is not used here.
            return string.Format("'{0}'", value);
        }

        public virtual string GetInitialRowLimitSQLPhrase(bool isFilterDropdown) //  FINALIZED; only here to allow quick database code formation
        {
            // These four phrases share GetGenericRowLimitSQLPhrase and differ only in which
            // configured format string they pass.
            return GetGenericRowLimitSQLPhrase(isFilterDropdown, this.effectiveDbConfig.InitialRowLimitSql);
        }

        public virtual string GetTop1RowLimitSQLPhrase(bool isFilterDropdown) //  FINALIZED; only here to allow quick database code formation
        {
            return GetGenericRowLimitSQLPhrase(isFilterDropdown, this.effectiveDbConfig.Top1RowLimitSql);
        }

        public virtual string GetTop2RowLimitSQLPhrase(bool isFilterDropdown) //  FINALIZED; only here to allow quick database code formation
        {
            return GetGenericRowLimitSQLPhrase(isFilterDropdown, this.effectiveDbConfig.Top2RowLimitSql);
        }

        public virtual string GetBottomRowLimitSQLPhrase(bool isFilterDropdown) //  FINALIZED; only here to allow quick database code formation
        {
            return GetGenericRowLimitSQLPhrase(isFilterDropdown, this.effectiveDbConfig.BottomRowLimitSql);
        }

        /// <summary>
        /// Formats limitSql with the row limit, 100 for filter dropdowns and EffectiveDbRowLimit
        /// otherwise, e.g. "TOP {0}" with limit 500 gives "TOP 500". A limit of zero or less, or no
        /// configured format, gives "" so no limit is added.
        /// </summary>
        private string GetGenericRowLimitSQLPhrase(bool isFilterDropdown, string limitSql)
        {
            int dbRowLimit = isFilterDropdown ? 100 : this.pageInfo.SetupData.General.EffectiveDbRowLimit;
            string topSqlPhrase = "";
            if ((dbRowLimit > 0) && (!String.IsNullOrEmpty(limitSql)))
            {
                topSqlPhrase = string.Format(limitSql, dbRowLimit);
            }
            return topSqlPhrase;
        }

        public virtual bool AddSchemaToColumnNames //  FINALIZED; only here to allow quick database code formation
        {
            // Base value is false; subclasses may override it.
            get { return (false); }
        }

        public virtual bool AddNToFilterValue //  FINALIZED; only here to allow quick database code formation
        {
            get { return (false); }
        }

        public void BeginTransaction()
        {
            // The opened connection is reachable only through dbTrans.Connection and is closed by
            // EndTransaction or AbortTransaction.
            DbConnection conn = this.GetConnection();
            this.dbTrans = conn.BeginTransaction();
        }

        public void EndTransaction() //  FINALIZED; only here to allow quick database code formation
        {
            // This requires an earlier BeginTransaction, because dbTrans is read without a null
            // check. The connection is taken first, since a finished transaction no longer holds it.
            DbConnection conn = this.dbTrans.Connection;
            this.dbTrans.Commit();
            this.CloseConnection(conn);
            this.dbTrans.Dispose();
            // With dbTrans null again, ExecuteScalar and ExecuteNoQuery go back to opening and
            // closing their own connection per call.
            this.dbTrans = null;
        }

        public void AbortTransaction() //  FINALIZED; only here to allow quick database code formation
        {
            // Does nothing when no transaction is open, so it can run on error paths.
            if (this.dbTrans != null)
            {
                DbConnection conn = this.dbTrans.Connection;
                this.dbTrans.Rollback();
                this.CloseConnection(conn);
                this.dbTrans.Dispose();
                this.dbTrans = null;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, using the transaction's connection when one
        /// is open.
        /// </summary>
        public object ExecuteScalar(string sqlStmt) //  FINALIZED; only here to allow quick database code formation
        {
            DbConnection conn = null;
            try
            {
                conn = this.dbTrans != null ? this.dbTrans.Connection : this.GetConnection();
                DbCommand cmd = this.GetCommand(conn, sqlStmt);
                cmd.Parameters.Clear();
                if (this.dbTrans != null)
                {
                    cmd.Transaction = this.dbTrans;
                }
                return (cmd.ExecuteScalar());
            }
            catch (Exception exe)
            {
                DbConnect.logger.Error("Exception During SQL Command", exe);
                throw RegisterException(exe);
            }
            finally
            {
                // The transaction's connection stays open for later commands and for
                // EndTransaction or AbortTransaction.
                if (this.dbTrans == null)
                {
                    this.CloseConnection(conn);
                }
            }
        }

        /// <summary>
        /// Per-parameter input for ExecuteNoQuery: the value as text and the DbType, which only the
        /// Postgres branch applies.
        /// </summary>
        public class DbParameterInfo
        {
            public string Value;
            public DbType DbType;
        }

        /// <summary>
        /// Runs a statement that returns no result set, with optional parameters keyed by their
        /// placeholder name as written in sqlStmt; on the transaction's connection when one is
        /// open.
        /// </summary>
        public void ExecuteNoQuery(string sqlStmt, Dictionary<string, DbParameterInfo> parameterDictionary = null) //  FINALIZED; only here to allow quick database code formation
        {
            DbConnection conn = null;
            try
            {
                conn = this.dbTrans != null ? this.dbTrans.Connection : this.GetConnection();
                DbCommand cmd = this.GetCommand(conn, sqlStmt);
                cmd.Parameters.Clear();
                if (DbConnect.logger.IsDebugEnabled)
                {
                    DbConnect.logger.DebugFormat("Db DataSource:{0} Database:{1} Type:{2}", conn.DataSource, conn.Database, this.DbType);
                }
                // Statement text is logged only when there are no parameters; at Info without
                // Debug it is cut to 250 characters plus "...".
                if (DbConnect.logger.IsInfoEnabled && parameterDictionary == null)
                {
                    string sqlOutput = sqlStmt;
                    if (!DbConnect.logger.IsDebugEnabled && sqlOutput.Length > 250)
                    {
                        sqlOutput = sqlOutput.Substring(0, 250) + "...";
                    }
                    DbConnect.logger.InfoFormat("Non-Query SQL Stmt: {0}", sqlOutput.Replace(Environment.NewLine, " "));
                }
                if (parameterDictionary != null)
                {
                    if (this.DbType == "oracle")
                    {
                        // Oracle binds by position unless BindByName is set, so it is turned on
                        // for named parameters; a missing property here throws and is wrapped.
                        cmd.GetType().GetProperty("BindByName").SetValue(cmd, true, null);
                    }
                    foreach (KeyValuePair<string, DbParameterInfo> paramPair in parameterDictionary)
                    {
                        // A parameter is added only when its key appears in sqlStmt, so the
                        // dictionary may hold more entries than the statement uses.
                        if (sqlStmt.Contains(paramPair.Key))
                        {
                            DbParameter parameter = cmd.CreateParameter();
                            parameter.ParameterName = paramPair.Key;
                            if (this.DbType == "postgres")
                            {
                                // Postgres gets typed parameters: string types pass through and
                                // other DbTypes convert the text with Convert.ChangeType using the
                                // TypeCode from Parameter.ConvertDbTypeToTypeCode, e.g. "42" with
                                // DbType.Int32 becomes the int 42. Text that does not convert
                                // throws and is wrapped by RegisterException.
                                parameter.DbType = paramPair.Value.DbType;
                                switch (parameter.DbType)
                                {
                                    case System.Data.DbType.AnsiString:
                                    case System.Data.DbType.String:
                                    case System.Data.DbType.StringFixedLength:
                                    case System.Data.DbType.AnsiStringFixedLength:
                                    {
                                        // The string goes as it is; the provider sends it to
                                        // Postgres as UTF-8.
                                        parameter.Value = paramPair.Value.Value;
                                        break;
                                    }
                                    default:
                                    {
                                        parameter.Value = Convert.ChangeType(paramPair.Value.Value, System.Web.UI.WebControls.Parameter.ConvertDbTypeToTypeCode(parameter.DbType));
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Every other database gets the text as a String parameter,
                                // leaving any conversion to the database.
                                parameter.DbType = System.Data.DbType.String;
                                parameter.Value = paramPair.Value.Value;
                            }

                            cmd.Parameters.Add(parameter);
                        }
                    }
                }
                if (this.dbTrans != null)
                {
                    // In ADO.NET a command on a connection with an open transaction must have that
                    // transaction assigned.
                    cmd.Transaction = this.dbTrans;
                }
                cmd.ExecuteNonQuery();
                if (DbConnect.logger.IsDebugEnabled)
                {
                    DbConnect.logger.DebugFormat("Non-Query SQL successfully executed");
                }
            }
            catch (Exception exe)
            {
                DbConnect.logger.Error("Exception During SQL Command", exe);
                throw RegisterException(exe);
            }
            finally
            {
                if (this.dbTrans == null)
                {
                    this.CloseConnection(conn);
                }
            }
        }

        /// <summary>
        /// Maps a database type name to its subclass; names match exactly and case-sensitively, and
        /// any name starting with "cdata" goes to CDataConnect, which receives the full original
        /// name.
        /// </summary>
        static public DbConnect CreateObject(PageInfo pageInfo, string dbType, string dataConnStr, string odbcDelim) //  FINALIZED; only here to allow access from classes for quick database code formation
        {
            string tmpDbType = dbType;

            if (dbType.StartsWith("cdata")) { CDataConnect.GetNameFromDbType(dbType); dbType = "cdata"; }

            switch (dbType)
            {
                case "mssql":
                    return (new MicrosoftDbConnect(pageInfo, dataConnStr));
                case "oracle":
                    return (new OracleDbConnect(pageInfo, dataConnStr));
                case "mysql":
                    return (new MySqlDbConnect(pageInfo, dataConnStr));
                case "odbc":
                    return (new ODBCDbConnect(pageInfo, dataConnStr, odbcDelim));
                case "postgres":
                    return (new PostgresDbConnect(pageInfo, dataConnStr));
                case "db2":
                    return (new DB2DbConnect(pageInfo, dataConnStr));
                case "informix":
                    return (new InformixDbConnect(pageInfo, dataConnStr));
                case "msolap":
                    return (new MicrosoftOlapConnect(pageInfo, dataConnStr));
                case "cdata":
                    return (new CDataConnect(pageInfo, dataConnStr, tmpDbType));
                default:
                    // Any name not listed above throws, naming the type.
                    throw new Exception(string.Format("Unidentified dbType: {0}", dbType));
            }
        }
    }
}
