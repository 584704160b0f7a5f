/*
 * Records monitoring events in a SQLite database and hands them off in batches. Initialize builds
 * the connection string from an existing file, and each Audit overload writes an Audit row, with
 * ReportDetail and ExecutionDetail rows linked to it where the object carries report or execution
 * data. Extract reads every row up to a snapshot of the highest ids and then deletes that same
 * range, so a later call picks up only rows not yet removed. CreateStatisticsDict builds host
 * statistics in the same table-name-to-DataSet shape, and AuditTransactionType with AuditConfig
 * supplies the transaction names written to the tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using QuaneVo.Api.SqlUtils;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Provides a monitoring audit tool that records report and other
    /// transactions in a database, along with the host, user, company
    /// and time of each request.
    /// </summary>
    public class SystemAudit
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Set by Initialize in the SQLite provider's Data Source/Version form and used for every
        /// DbSqlHandler the methods create.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Data source kind passed to each DbSqlHandler and to every DbObjectFactory.GetParameter
        /// call.
        /// </summary>
        private DbObjectFactory.DataSourceType db;

        /// <summary>
        /// Initializes a SQLite monitoring tool instance from the given database file
        /// </summary>
        /// <param name="dbFile">Specifies the location of the database file</param>
        public SystemAudit(string dbFile)
        {
            // A missing file makes Initialize throw, so construction fails rather than yielding an
            // instance with no connection string.
            Initialize(dbFile);
        }

        /// <summary>
        /// Initializes a monitoring tool instance from the given database file
        /// </summary>
        /// <param name="dbFile">Specifies the location of the database file</param>
        public void Initialize(string dbFile)
        {
            logger.Info($"SystemAudit.Initialize: Attempting to connect to database at: {dbFile}");

            // Only existence is checked; nothing is opened here. Calling Initialize again with a
            // missing file throws and keeps the previous connection string.
            if (File.Exists(dbFile))
            {
                connectionString = $"Data Source={dbFile};Version=3;";
            }
            else
            {
                throw new FileNotFoundException($"Monitoring audit database file '{dbFile}' not found.");
            }
        }

        /// <summary>
        /// Inserts monitoring data into the database via a database transaction
        /// </summary>
        /// <param name="data">Monitoring data to audit</param>
        public long Audit(ExecutionAuditObject data)
        {
            // AuditId -1 marks a report run with no Audit row yet; any other value is taken as the
            // id of an existing Audit row. The value is also the result when an exception is
            // caught.
            long auditId = data.AuditId;

            try
            {
                var dbSql = new DbSqlHandler(db, connectionString);

                // First call for a run: one transaction writes the Audit row and both detail rows.
                // Example: AuditId -1 returns the new id, say 42; later calls passing 42 take the
                // else branch and only add ExecutionDetail rows under 42.
                if (auditId == -1)
                {
                    // The GUID's hyphens are stripped and an x_ prefix added so the name is a
                    // valid unquoted identifier that starts with a letter and is unique per call.
                    string tempTableName = $"x_{Guid.NewGuid().ToString()}".Replace("-", "");
                    // The Audit row always carries the ExecuteReport name, while the
                    // ExecutionDetail row below gets the object's own transaction type.
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject("INSERT INTO Audit (hostId, transactionType, userId, companyId, timestamp) VALUES (@hostId, @transactionType, @userId, @companyId, @timestamp);", 0));
                    // last_insert_rowid() returns the rowid of the most recent insert on the
                    // connection, so it is captured right after the Audit insert; read again after
                    // the ReportDetail insert it would give the ReportDetail rowid and mislink the
                    // ExecutionDetail row.
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject($"CREATE TEMPORARY TABLE IF NOT EXISTS {tempTableName} AS SELECT last_insert_rowid() AS 'auditId';", 1));
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject($"INSERT INTO ReportDetail (auditId, reportId, reportType) VALUES ((SELECT auditId FROM {tempTableName}), @reportId, @reportType);", 2));
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject($"INSERT INTO ExecutionDetail (auditId, transactionId, transactionType, timestamp) VALUES ((SELECT auditId FROM {tempTableName}), @transactionId, @detailTransactionType, @timestamp);", 3));
                    // Dropped in the same transaction once both detail inserts have read the id.
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject($"DROP TABLE {tempTableName};", 4));

                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@hostId", data.HostId));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@reportId", data.ReportId));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@reportType", data.ReportType));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionType", AuditTransactionType.ExecuteReport.Name));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@userId", data.UserId));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@companyId", data.CompanyId));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@timestamp", data.Timestamp));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionId", data.TransactionId));
                    // Named @detailTransactionType because @transactionType is already bound to
                    // the ExecuteReport name for the Audit insert.
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@detailTransactionType", data.TransactionType.Name));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@timestamp", data.Timestamp));

                    dbSql.ExecTransaction();

                    // After the statements and parameters are cleared, the new audit id is read
                    // back through the ExecutionDetail row matched by this run's transaction id.
                    dbSql.Clear();
                    dbSql.Stmt = "SELECT auditId FROM ExecutionDetail WHERE transactionId = @transactionId;";
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionId", data.TransactionId));
                    auditId = (long) dbSql.ExecuteScalarCmd();
                }
                else
                {
                    // Later call for the same run: a single ExecutionDetail row is attached to the
                    // existing audit id, as one statement rather than through ExecTransaction.
                    dbSql.Stmt = "INSERT INTO ExecutionDetail (auditId, transactionId, transactionType, timestamp) VALUES (@auditId, @transactionId, @transactionType, @timestamp);";
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@auditId", auditId));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionId", data.TransactionId));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionType", data.TransactionType.Name));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@timestamp", data.Timestamp));
                    dbSql.ExecuteNQCmd();
                }

                return auditId;
            }
            catch (Exception e)
            {
                // Only the message is logged and the exception is swallowed, so a failure returns
                // the incoming AuditId, which is -1 when a first call fails, even if its
                // transaction completed before the read-back.
                logger.ErrorFormat("Error in Monitoring Audit for execution audit object: {0}", e.Message);
            }
            return auditId;
        }

        /// <summary>
        /// Writes an Audit row plus one ReportDetail row in one transaction; returns 1 on success
        /// and 0 if anything throws, never the audit id.
        /// </summary>
        public long Audit(GenericReportAuditObject data)
        {
            try
            {
                var dbSql = new DbSqlHandler(db, connectionString);
                dbSql.SqlTxnCmds.Add(new SqlTxnObject("INSERT INTO Audit (hostId, transactionType, userId, companyId, timestamp) VALUES (@hostId, @transactionType, @userId, @companyId, @timestamp);", 0));
                // last_insert_rowid() can be used directly here because the ReportDetail insert is
                // the only statement after the Audit insert.
                dbSql.SqlTxnCmds.Add(new SqlTxnObject("INSERT INTO ReportDetail (auditId, reportId, reportType) VALUES (last_insert_rowid(), @reportId, @reportType);", 1));

                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@hostId", data.HostId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@reportId", data.ReportId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@reportType", data.ReportType));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionType", data.TransactionType.Name));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@userId", data.UserId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@companyId", data.CompanyId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@timestamp", data.Timestamp));

                dbSql.ExecTransaction();
                return 1;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error in Monitoring Audit for generic report audit object: {0}", e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Writes a lone Audit row with no detail rows as one statement rather than through
        /// ExecTransaction; returns 1 on success and 0 on any exception.
        /// </summary>
        public long Audit(NonReportAuditObject data)
        {
            try
            {
                var dbSql = new DbSqlHandler(db, connectionString);
                dbSql.Stmt = "INSERT INTO Audit (hostId, transactionType, userId, companyId, timestamp) VALUES (@hostId, @transactionType, @userId, @companyId, @timestamp);";

                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@hostId", data.HostId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@transactionType", data.TransactionType.Name));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@userId", data.UserId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@companyId", data.CompanyId));
                dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@timestamp", data.Timestamp));

                dbSql.ExecuteNQCmd();
                return 1;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error in Monitoring Audit for generic report audit object: {0}", e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns DataSets keyed ExecutionDetail, ReportDetail and Audit holding every row up to
        /// the snapshot, after deleting those rows; an empty Audit table gives an empty dictionary.
        /// </summary>
        public Dictionary<string, DataSet> Extract()
        {
            var auditData = new Dictionary<string, DataSet>();
            // Any exception is logged and the dictionary built so far is returned. Example: if the
            // ReportDetail read throws, only ExecutionDetail is present and the delete transaction
            // never runs, so all rows remain for the next call.
            try
            {
                var dbSql = new DbSqlHandler(db, connectionString);
                long maxAuditId = -1;
                // Snapshotting the highest id bounds every later read and delete, so Audit rows
                // written while extracting are neither returned nor removed.
                dbSql.Stmt = "SELECT max(id) FROM Audit;";
                object queryResult = dbSql.ExecuteScalarCmd();

                // max() over an empty table yields NULL, which is checked both as DBNull.Value and
                // as null; either means nothing to extract.
                if (queryResult != null && queryResult != DBNull.Value)
                {
                    maxAuditId = (long)queryResult;
                    logger.Info($"Monitoring Extract: Extracting records through auditId: {maxAuditId}");

                    // Existing audits can gain execution details during the extract, so the
                    // maximum ExecutionDetail rowid is fixed as well and bounds its read and delete.
                    dbSql.Clear();
                    dbSql.Stmt = "SELECT max(rowid) FROM ExecutionDetail;";
                    object detailResult = dbSql.ExecuteScalarCmd();
                    // An empty ExecutionDetail table gives 0, and since SQLite rowids start at 1
                    // the rowid bound then matches no detail row.
                    long maxDetailRowId = (detailResult != null && detailResult != DBNull.Value) ? Convert.ToInt64(detailResult) : 0;

                    dbSql.Clear();
                    dbSql.Stmt = $"SELECT auditId, transactionId, transactionType, timestamp FROM ExecutionDetail WHERE auditId < @auditId AND rowid <= @maxDetailRowId";
                    // Bound as max + 1 with a strict less-than, which selects the same rows as
                    // auditId <= max: a snapshot of 57 binds 58 and covers ids up to 57.
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@auditId", maxAuditId + 1));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@maxDetailRowId", maxDetailRowId));
                    auditData.Add("ExecutionDetail", dbSql.ExecuteReadCmd());

                    dbSql.Clear();
                    // ReportDetail needs no rowid bound: in this class its rows are only written
                    // in the same transaction as their Audit row, so an audit within the snapshot
                    // cannot gain new ones.
                    dbSql.Stmt = $"SELECT auditId, reportId, reportType FROM ReportDetail WHERE auditId < @auditId";
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@auditId", maxAuditId + 1));
                    auditData.Add("ReportDetail", dbSql.ExecuteReadCmd());

                    dbSql.Clear();
                    dbSql.Stmt = $"SELECT id, hostId, transactionType, userId, companyId, timestamp FROM Audit WHERE id < @auditId";
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@auditId", maxAuditId + 1));
                    auditData.Add("Audit", dbSql.ExecuteReadCmd());

                    dbSql.Clear();
                    // The deletes reuse the bounds of the reads, detail rows going before their
                    // Audit rows, all through one ExecTransaction call.
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject("DELETE FROM ExecutionDetail WHERE auditId < @auditId AND rowid <= @maxDetailRowId", 0));
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject("DELETE FROM ReportDetail WHERE auditId < @auditId", 0));
                    dbSql.SqlTxnCmds.Add(new SqlTxnObject("DELETE FROM Audit WHERE id < @auditId", 1));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@auditId", maxAuditId + 1));
                    dbSql.SqlParams.Add(DbObjectFactory.GetParameter(db, "@maxDetailRowId", maxDetailRowId));
                    dbSql.ExecTransaction();
                }
                else
                {
                    logger.Info($"Monitoring Extract: No records to extract at this time.");
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error in Monitoring Extract: {0}", e.Message);
            }

            return auditData;
        }

        /// <summary>
        /// Builds a one-table DataSet of two rows for a host, available CPU and free memory, with
        /// the same timestamp, keyed SystemStatistics in the table-name-to-DataSet shape Extract
        /// returns.
        /// </summary>
        public static Dictionary<string, DataSet> CreateStatisticsDict(string hostname, double idleCpu, double freeMemory, string timestamp)
        {
            var ds = new Dictionary<string, DataSet>();

            // cpu usage
            var statsTable = new DataTable("SystemStatistics");
            // Columns created with only a name default to string type, so the double values are
            // stored as their string forms.
            statsTable.Columns.Add(new System.Data.DataColumn("hostId"));
            statsTable.Columns.Add(new System.Data.DataColumn("type"));
            statsTable.Columns.Add(new System.Data.DataColumn("value"));
            statsTable.Columns.Add(new System.Data.DataColumn("timestamp"));

            var row = statsTable.NewRow();
            row["hostId"] = hostname;
            row["type"] = "cpu available";
            row["value"] = idleCpu;
            row["timestamp"] = timestamp;
            statsTable.Rows.Add(row);

            // free memory
            row = statsTable.NewRow();
            row["hostId"] = hostname;
            row["type"] = "free memory";
            row["value"] = freeMemory;
            row["timestamp"] = timestamp;
            statsTable.Rows.Add(row);

            var thisDS = new DataSet();
            thisDS.Tables.Add(statsTable);
            ds.Add("SystemStatistics", thisDS);

            return ds;
        }
    }

    /// <summary>
    /// Carries one report-execution event; its AuditId chooses between the two paths of the
    /// matching Audit overload.
    /// </summary>
    public class ExecutionAuditObject
    {
        public long AuditId { get; set; }

        public string HostId { get; set; }

        public string ReportId { get; set; }

        public string ReportType { get; set; }

        /// <summary>
        /// Only its Name is written, as the ExecutionDetail transaction type.
        /// </summary>
        public AuditConfig TransactionType { get; set; }

        public string TransactionId { get; set; }

        public string UserId { get; set; }

        public string CompanyId { get; set; }

        /// <summary>
        /// Kept as a string and written unchanged, to both the Audit and ExecutionDetail rows on a
        /// first call.
        /// </summary>
        public string Timestamp { get; set; }

        public ExecutionAuditObject(long auditId, string hostId,
            string reportId, string reportType, AuditConfig transactionType,
            string transactionId, string userId, string companyId,
            string timestamp)
        {
            AuditId = auditId;
            HostId = hostId;
            ReportId = reportId;
            ReportType = reportType;
            TransactionType = transactionType;
            TransactionId = transactionId;
            UserId = userId;
            CompanyId = companyId;
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// Report event written as an Audit row and one ReportDetail row, without execution details.
    /// </summary>
    public class GenericReportAuditObject
    {
        public string HostId { get; set; }

        public string ReportId { get; set; }

        public string ReportType { get; set; }

        public AuditConfig TransactionType { get; set; }

        public string UserId { get; set; }

        public string CompanyId { get; set; }

        public string Timestamp { get; set; }

        public GenericReportAuditObject(string hostId,
            string reportId, string reportType, AuditConfig transactionType,
            string userId, string companyId, string timestamp)
        {
            HostId = hostId;
            ReportId = reportId;
            ReportType = reportType;
            TransactionType = transactionType;
            UserId = userId;
            CompanyId = companyId;
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// Event with no report, written as an Audit row only.
    /// </summary>
    public class NonReportAuditObject
    {
        public string HostId { get; set; }

        public AuditConfig TransactionType { get; set; }

        public string UserId { get; set; }

        public string CompanyId { get; set; }

        public string Timestamp { get; set; }

        public NonReportAuditObject(string hostId, AuditConfig transactionType,
            string userId, string companyId, string timestamp)
        {
            HostId = hostId;
            TransactionType = transactionType;
            UserId = userId;
            CompanyId = companyId;
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// Named transaction types, each paired with a collection flag read from application settings
    /// when the type is first used.
    /// </summary>
    public class AuditTransactionType
    {
        public static AuditConfig DeleteReport;
        public static AuditConfig RenameReport;
        public static AuditConfig DuplicateReport;
        public static AuditConfig ExecuteReport;
        public static AuditConfig SaveReport;
        public static AuditConfig SaveReportXml;
        public static AuditConfig ExecutionBegins;
        public static AuditConfig ExecutionEnds;
        public static AuditConfig DesignReport;
        public static AuditConfig GaugeCtrl;
        public static AuditConfig GoogleMapCtrl;
        public static AuditConfig MapCtrl;
        public static AuditConfig ChartCtrl;
        public static AuditConfig ScheduleReportCtrl;
        public static AuditConfig ScheduleReportManagerCtrl;

        /// <summary>
        /// A missing or unparsable setting leaves bool.TryParse false, so collection is off by
        /// default; ExecuteReport, ExecutionBegins and ExecutionEnds all read
        /// Monitoring.CollectExecuteReportUsage, so one setting switches all three.
        /// </summary>
        static AuditTransactionType()
        {
            DeleteReport = new AuditConfig("Delete Report", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectDeleteReportUsage"], out bool temp) ? temp : false);
            RenameReport = new AuditConfig("Rename Report", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectRenameReportUsage"], out temp) ? temp : false);
            DuplicateReport = new AuditConfig("Duplicate Report", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectDuplicateReportUsage"], out temp) ? temp : false);
            ExecuteReport = new AuditConfig("Execute Report", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectExecuteReportUsage"], out temp) ? temp : false);
            SaveReport = new AuditConfig("Save Report", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectSaveReportUsage"], out temp) ? temp : false);
            SaveReportXml = new AuditConfig("Save Report XML", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectSaveReportXmlUsage"], out temp) ? temp : false);
            ExecutionBegins = new AuditConfig("Report Execution Begins", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectExecuteReportUsage"], out temp) ? temp : false);
            ExecutionEnds = new AuditConfig("Report Execution Ends", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectExecuteReportUsage"], out temp) ? temp : false);
            DesignReport = new AuditConfig("Design Report", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectDesignReportUsage"], out temp) ? temp : false);
            GaugeCtrl = new AuditConfig("Gauge Control", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectGaugeControlUsage"], out temp) ? temp : false);
            GoogleMapCtrl = new AuditConfig("Google Map Control", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectGoogleMapControlUsage"], out temp) ? temp : false);
            MapCtrl = new AuditConfig("Map Control", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectMapControlUsage"], out temp) ? temp : false);
            ChartCtrl = new AuditConfig("Chart Control", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectChartControlUsage"], out temp) ? temp : false);
            ScheduleReportCtrl = new AuditConfig("Schedule Report Control", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectScheduleReportControlUsage"], out temp) ? temp : false);
            ScheduleReportManagerCtrl = new AuditConfig("Schedule Report Manager Control", bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Monitoring.CollectScheduleReportManagerControlUsage"], out temp) ? temp : false);
        }
    }

    /// <summary>
    /// Pairs the name stored in the transactionType columns with an IsCollected flag that the Audit
    /// methods here do not consult.
    /// </summary>
    public class AuditConfig
    {
        public string Name { get; set; }

        public bool IsCollected { get; set; }

        public AuditConfig(string name, bool isCollected)
        {
            Name = name;
            IsCollected = isCollected;
        }
    }    
}
