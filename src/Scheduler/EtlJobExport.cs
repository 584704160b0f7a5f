/*
 * Loads a report's delimited download file into a database table. The first line is read as the
 * header and matched to the report's visible columns to build the column list. The target table is
 * then created, or cleared and widened, inside a transaction. Rows are written either by batched
 * parameterized INSERT statements shaped for the database type, or by a SQL Server bulk insert
 * from a temporary file. inputFile, columnInfo and fullTargetObjectName are shared state. Process
 * sets them up in order and then calls the writer, which reads the remaining data lines until the
 * end of the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Etl;
using QuaneVo.Api.Reports;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.Scheduler
{
    /// <summary> Export instance</summary>
    public class EtlJobExport
    {
        #region private
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private PageInfo pageInfo;
        private Report report;
        private EtlJobObject etlObject;
        private DataSource dataSource;
        private DbConnect dbConnect;
        /// <summary>
        /// Opened in Process and read only through GetNextLineValues. SetColumnInfo consumes the
        /// header line first, so the writers see only data lines.
        /// </summary>
        private System.IO.StreamReader inputFile;
        
        /// <summary>
        /// Separates the fields within each line of the download file.
        /// </summary>
        private static string[] InputLineDelim = { "|*{*}*|" };
        /// <summary>
        /// Batch size limit in characters. A batch is sent before a row that would push it past
        /// this limit. The first row of a batch is always kept, even if that row alone is longer.
        /// </summary>
        private static int MaxSqlLength = 8192;
        /// <summary>
        /// One entry per header field, in file order. Field i of every data line is written to
        /// columnInfo[i].
        /// </summary>
        private ColumnInfo[] columnInfo = null;
        /// <summary>
        /// Schema prefix plus the object name wrapped in entity delimiters. Example: schema sales,
        /// object Orders and delimiters [ ] give sales.[Orders].
        /// </summary>
        private string fullTargetObjectName;

        #endregion

        /// <summary>
        /// Describes one target column: its names, its SQL declaration, and the DbType used to bind
        /// parameter values.
        /// </summary>
        public class ColumnInfo
        {
            public string Name;
            public string DelimitedName;
            public string DataType;
            public bool Quoted;
            public string ColumnSql;
            /// <summary>
            /// Starts as String and is replaced by UpdateColumnInfoWithDbType once the table
            /// exists. Columns whose database type is not found stay String.
            /// </summary>
            public DbType DbType;
            public ColumnInfo(string name, string dataType, DbType dbType, DbConnect dbConnect)
            {
                this.Name = name;
                // Example: name Amount with delimiters [ ] gives [Amount].
                this.DelimitedName = dbConnect.ColumnDelimiters[0] + name + dbConnect.ColumnDelimiters[1];
                this.DataType = dataType;
                this.DbType = dbType;
                // Example: [Amount] with data type decimal(18,2) gives "[Amount] decimal(18,2)",
                // used in CREATE TABLE and ALTER TABLE ADD.
                this.ColumnSql = String.Format("{0} {1}", this.DelimitedName, this.DataType);
            }
        }

        /// <summary>constructor</summary>
        /// <param name="pageInfo">web data</param>
        /// <param name="scheduleInfo">schedule data naming the ETL object</param>
        public EtlJobExport(PageInfo pageInfo, ReportScheduleInfo scheduleInfo)
        {
            this.pageInfo = pageInfo;
            this.report = this.pageInfo.Report;
            this.etlObject = this.pageInfo.SetupData.EtlObjects.GetItem(scheduleInfo.EtlName);
            // Uses the ETL object's data source. In a tenant run, EtlJob has already copied the
            // tenant connection into it.
            this.dataSource = this.pageInfo.SetupData.DataSources.GetItem(this.etlObject.DataSourceId);
            this.dbConnect = DbConnect.CreateObject(this.pageInfo, this.dataSource.DbType, this.dataSource.DataConnStr, null);
            // Blank or whitespace schema means no prefix, so the table name stands alone.
            string schemaPrefix = string.IsNullOrWhiteSpace(this.dataSource.Schema) ? "" : this.dataSource.Schema + ".";
            this.fullTargetObjectName = string.Format("{0}{1}{2}{3}", schemaPrefix, this.dbConnect.EntityDelimiters[0], this.etlObject.ObjectName, this.dbConnect.EntityDelimiters[1]);
        }

        #region public

        /// <summary>process export output</summary>
        /// <returns>result message</returns>
        public string Process(bool clearData = true)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("Starting ETL Job Process for ETL ID: {0}", etlObject.Name);
            }

            // Computed only for the log message below; the writers do not read it.
            bool isLicensed = pageInfo.SetupData.General.License.ValidLicense &&
                              Array.Exists(pageInfo.SetupData.General.License.RegisteredFeatures
                                          ,(feature) => { return feature == "ETL"; });
            if (log.IsInfoEnabled && !isLicensed)
            {
                log.InfoFormat("ETL is unlicensed. The active execution will be limited to 100 rows.");
            }

            // The report's download file produced by the report execution; its first line is the
            // header.
            string inputFileName = this.report.DownloadFn;

            // Open input file
            this.inputFile = System.IO.File.OpenText(inputFileName);

            // Must run before the table checks, because CreateTargetObject and UpdateTargetObject
            // build their SQL from columnInfo.
            SetColumnInfo();

            bool created;
            long rows;
            TimeSpan elapsed;
            dbConnect.BeginTransaction();
            try
            {
                if (DoesTableExist())
                {
                    UpdateTargetObject(clearData);
                    created = false;
                }
                else
                {
                    CreateTargetObject();
                    created = true;

                    // Commits the CREATE TABLE and opens a new transaction for the data. A later
                    // write failure then rolls back only the rows, and the new table remains.
                    dbConnect.EndTransaction();
                    dbConnect.BeginTransaction();
                }

                // Runs after the table is created or altered, so every column in the file can be
                // found in the table schema.
                UpdateColumnInfoWithDbType();

                DateTime start = DateTime.Now;
                rows = WriteData();

                // Measures only WriteData, not the table checks or schema reads.
                elapsed = DateTime.Now - start;
            }
            catch
            {
                // Rolls back and rethrows; the finally block still closes the input file. EtlJob's
                // catch then marks the job Abended.
                dbConnect.AbortTransaction();
                log.ErrorFormat("ETL Job Process for ETL ID: {0} failed", etlObject.Name);
                throw;
            }
            finally
            {
                this.inputFile.Dispose();
            }
            // Commits only after a write with no exception.
            dbConnect.EndTransaction();

            if (log.IsInfoEnabled)
            {
                log.InfoFormat("ETL Job Process for ETL ID: {0} succeeded", etlObject.Name);
            }

            // Readable name for the message without entity delimiters. Example: data source
            // Warehouse, schema dbo and object Orders give Warehouse.dbo.Orders.
            string fullTargetName = $"{dataSource.Name}.{(string.IsNullOrWhiteSpace(dataSource.Schema) ? "" : $"{dataSource.Schema}.")}{etlObject.ObjectName}";
            string message1 = created ? "created" : "updated";
            // Wording only: "added" when the table was cleared first, "appended" when existing
            // rows were kept.
            string message2 = clearData ? "added" : "appended";

            string message = $"Target object [{fullTargetName}] has been successfully {message1}. {rows} rows have been {message2}. Data write time was {elapsed}.";
            if (log.IsInfoEnabled)
            {
                log.Info(message);
            }

            return message;
        }

        /// <summary>
        /// Pairs header fields with the report's visible columns by position. Example: columns A
        /// (visible), B (hidden) and C (visible) with header fields A and C give columnInfo[0] = A
        /// and columnInfo[1] = C. Names come from the header. Each data type comes from the
        /// column's ETL metadata, mapped through the connection's ETL data type table.
        /// </summary>
        private void SetColumnInfo()
        {

            // Array of fields to alternate with delimiters
            string [] headerValues = GetNextLineValues();

            // Sized from the header count. The export leaves hidden columns out, so the n-th
            // visible column takes the n-th header field.
            this.columnInfo = new ColumnInfo[headerValues.Length];
            // Advances only for visible columns, which keeps it aligned with the header fields.
            int fieldIdx = 0;

            foreach (Column column in this.report.Columns)
            {
                if (!column.IsHidden)
                {
                    EtlDataType dataType = this.dbConnect.EtlDataTypes[column.EtlMetadata.DataTypeId];
                    this.columnInfo[fieldIdx] = new ColumnInfo(headerValues[fieldIdx++], dataType.Value, DbType.String, this.dbConnect);
                }
            }

        }

        private void UpdateColumnInfoWithDbType()
        {
            // Schema-qualified but without entity delimiters, which is the form passed to
            // GetSchema.
            string schemaQualifiedEtlTableName = (string.IsNullOrWhiteSpace(dataSource.Schema) ? "" : $"{dataSource.Schema}.") + etlObject.ObjectName;

            DataTable etlTableSchema = dbConnect.GetSchema(schemaQualifiedEtlTableName, "table", false);

            for (int i = 0; i < columnInfo.Length; i++)
            {
                foreach (DataColumn dataColumn in etlTableSchema.Columns)
                {
                    // Matches by exact string equality on the name. The DbType is then parsed from
                    // the .NET type name of the column. Example: Int32 becomes DbType.Int32.
                    if (dataColumn.ColumnName == columnInfo[i].Name)
                    {
                        columnInfo[i].DbType = (DbType)Enum.Parse(typeof(DbType), dataColumn.DataType.Name);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Scans the database's table list and matches names case-insensitively. Without a schema,
        /// the name alone decides. With a schema, the row's schema is read first from a
        /// table_schema column and then from the second column. An exception from either read, such
        /// as a missing column, is swallowed and the next form or row is tried.
        /// </summary>
        private bool DoesTableExist()
        {
            DataTable schema = dbConnect.GetObjectNames("table");

            foreach (DataRow row in schema.Rows)
            {
                if (string.IsNullOrWhiteSpace(dataSource.Schema))
                {
                    if (string.Compare(row["name"].ToString(), etlObject.ObjectName, true) != 0)
                    {
                        continue;
                    }

                    return true;
                }

                try
                {
                    if (string.Compare(row["table_schema"].ToString(), dataSource.Schema, true) == 0 &&
                        string.Compare(row["name"].ToString(), etlObject.ObjectName, true) == 0)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                try
                {
                    if(string.Compare(row[1].ToString(), dataSource.Schema, true) == 0 && 
                       string.Compare(row["name"].ToString(), etlObject.ObjectName, true) == 0)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private void CreateTargetObject()
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("Creating ETL target object: {0}", this.etlObject.ObjectName);
            }

            StringBuilder builder = new StringBuilder();
            // Example: CREATE TABLE sales.[Orders] ([Id] int,[Name] varchar(50)). Errors propagate
            // to Process, which aborts the transaction.
            builder.AppendFormat("CREATE TABLE {0} (", fullTargetObjectName);

            // Create the sql create table statement
            for (int i = 0; i < this.columnInfo.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(",");
                }

                builder.Append(this.columnInfo[i].ColumnSql);
            }
            builder.Append(")");

            // Create the table - assume errors are thrown and handled by caller
            this.dbConnect.ExecuteNoQuery(builder.ToString(),null);

        }

        /// <summary>
        /// Used when the table already exists. It optionally deletes every row inside the open
        /// transaction, then adds any file column the table lacks. Existing columns keep their
        /// types, and table columns absent from the file are left alone.
        /// </summary>
        private void UpdateTargetObject(bool clearData)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("Updating ETL target object: {0}", this.etlObject.ObjectName);
            }

            // Check for delete all option
            if (clearData)
            {
                string commandText = String.Format("DELETE FROM {0}", this.fullTargetObjectName);
                this.dbConnect.ExecuteNoQuery(commandText, null);
            }

            // Check to make sure all columns exist and create otherwise
            string schemaQualifiedEtlTableName = (string.IsNullOrWhiteSpace(dataSource.Schema) ? "" : $"{dataSource.Schema}.") + etlObject.ObjectName;

            DataTable schema = this.dbConnect.GetSchema(schemaQualifiedEtlTableName, "table", false);

            // Add any missing columns - we don't care about change in type sizes, just add missing columns
            for (int i = 0; i < this.columnInfo.Length; i++)
            {
                // Looks the header name up in the table schema read from the database.
                if (!schema.Columns.Contains(columnInfo[i].Name))
                {
                    if (log.IsInfoEnabled)
                    {
                        log.Info("Column "+this.columnInfo[i].Name+" does not appear in schema, adding "+this.columnInfo[i].ColumnSql);
                    }
                    string commandText = String.Format("ALTER TABLE {0} ADD {1}",this.fullTargetObjectName,this.columnInfo[i].ColumnSql);
                    dbConnect.ExecuteNoQuery(commandText, null);
                }
            }

        }

        /// <summary>
        /// Builds Oracle multi-row statements: INSERT ALL, one INTO ... VALUES (...) clause per
        /// row, closed by SELECT * FROM DUAL. Placeholders are a colon plus names from
        /// ParameterNameFromHash, which start with p. Returns the number of data rows; the header
        /// is not counted.
        /// </summary>
        private long WriteOracleData()
        {
            StringBuilder builder = new StringBuilder();
            long rows = 0; // This doesn't include header
            string[] values;
            bool firstRow = true;
            Dictionary<string, DbConnect.DbParameterInfo> parameters;

            DateTime nextLogUpdate = DateTime.Now;
            nextLogUpdate = nextLogUpdate.AddMinutes(1);

            parameters = new Dictionary<string, DbConnect.DbParameterInfo>();                

            // Update the date format
            dbConnect.ExecuteNoQuery("ALTER SESSION SET nls_timestamp_format = \"YYYY-MM-DD HH24:MI:SS:FF3\"", null);

            builder.Append("INSERT ALL ");
            while ((values = GetNextLineValues()) != null)
            {
                // Break up sql commands due to max length
                StringBuilder rowInsert = new StringBuilder();

                // includeInsert false gives only "INTO target (columns)", because INSERT ALL is
                // written once per batch.
                rowInsert.AppendLine(this.InsertIntoStatement(includeInsert: false));

                rowInsert.Append("VALUES (");
                for (int i = 0; i < values.Length; i++)
                {
                    if (i > 0)
                    {
                        rowInsert.Append(",");
                    }
                    // The literal !nu! field is written as SQL NULL. Any other value is bound as a
                    // parameter typed from its column.
                    rowInsert.Append(values[i] != "!nu!" ? ":" + AddParameterValue(parameters, new DbConnect.DbParameterInfo() { Value = values[i], DbType = columnInfo[i].DbType }) : "NULL");
                }

                rows++;

                rowInsert.Append(")");

                if (firstRow)
                {
                    if (log.IsInfoEnabled)
                    {
                        log.Info("ETL SQL:" + rowInsert.ToString());
                        log.Info(GetParameterLogString(parameters));
                    }
                    firstRow = false;
                }


                // The rows > 1 check keeps the first row from flushing an empty INSERT ALL.
                if (rows > 1 && builder.Length + rowInsert.Length > MaxSqlLength)
                {
                    builder.AppendLine("SELECT * FROM DUAL");

                    this.dbConnect.ExecuteNoQuery(builder.ToString(), parameters);

                    // Progress is logged only when a batch is flushed, at most about once a
                    // minute.
                    if (log.IsInfoEnabled && DateTime.Now > nextLogUpdate)
                    {
                        log.InfoFormat("Rows inserted: {0}", rows);

                        nextLogUpdate = DateTime.Now;
                        nextLogUpdate = nextLogUpdate.AddMinutes(1);
                    }

                    // The row that did not fit starts the next batch.
                    builder.Clear();
                    builder.Append("INSERT ALL ");
                    builder.Append(rowInsert);
                }
                else
                {
                    builder.Append(rowInsert);
                }
            }
            // With no data rows nothing is executed, and the table keeps only what
            // UpdateTargetObject left.
            if (rows > 0)
            {
                builder.AppendLine("SELECT * FROM DUAL");
                this.dbConnect.ExecuteNoQuery(builder.ToString(), parameters);

                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("Rows inserted: {0}", rows);
                }
            }

            return rows;
        }

        /// <summary>
        /// Builds one INSERT INTO target (columns) VALUES statement holding many row tuples, each
        /// followed by a comma. The trailing comma is removed before the statement is executed.
        /// Parameter names come from ParameterNameFromHash already prefixed with @.
        /// </summary>
        private long WritePostgresData()
        {
            // Postgres supports multirow insert
            StringBuilder builder = new StringBuilder();
            long rows = 0; // This doesn't include header
            string[] values;
            bool firstRow = true;
            Dictionary<string, DbConnect.DbParameterInfo> parameters;
            DateTime nextLogUpdate;

            nextLogUpdate = DateTime.Now;
            nextLogUpdate = nextLogUpdate.AddMinutes(1);

            parameters = new Dictionary<string,DbConnect.DbParameterInfo>();

            builder.Append(InsertIntoStatement(includeInsert: true));
            builder.Append(" VALUES ");

            while ((values = GetNextLineValues()) != null)
            {
                StringBuilder newRow = new StringBuilder();
                newRow.Append("(");
                for (int i = 0; i < values.Length; i++)
                {
                    if (i > 0)
                    {
                        newRow.Append(",");
                    }
                    newRow.Append((values[i] != "!nu!") ? AddParameterValue(parameters, new DbConnect.DbParameterInfo { Value = values[i], DbType = columnInfo[i].DbType }) : "NULL");
                }
                newRow.Append(")");
                rows++;

                if (firstRow)
                {
                    if (log.IsInfoEnabled)
                    {
                        log.Info("ETL SQL:" + newRow.ToString());
                        log.Info(GetParameterLogString(parameters));
                    }
                    firstRow = false;
                }

                if (rows > 1 && builder.Length + newRow.Length > MaxSqlLength)
                {
                    // Strip last comma
                    builder.Remove(builder.Length - 1, 1);
                    builder.Append(";");

                    this.dbConnect.ExecuteNoQuery(builder.ToString(), parameters);

                    if (log.IsInfoEnabled && DateTime.Now > nextLogUpdate)
                    {
                        log.InfoFormat("Rows inserted: {0}", rows);

                        nextLogUpdate = DateTime.Now;
                        nextLogUpdate = nextLogUpdate.AddMinutes(1);
                    }

                    // The next statement starts with the INSERT header again and then the row that
                    // did not fit.
                    builder.Clear();
                    builder.Append(InsertIntoStatement(includeInsert: true));
                    builder.Append(" VALUES ");
                    builder.Append(newRow);
                    builder.Append(",");
                }
                else
                {
                    builder.Append(newRow);
                    builder.Append(",");
                }
            }
            if (rows > 0)
            {
                // Strip last comma
                builder.Remove(builder.Length - 1, 1);
                builder.Append(";");
                this.dbConnect.ExecuteNoQuery(builder.ToString(), parameters);
                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("Rows inserted: {0}", rows);
                }
            }

            return rows;
        }

        /// <summary>
        /// Writes one complete INSERT ... VALUES (...); statement per row and joins several of them
        /// into one batch sent in a single ExecuteNoQuery call. Used for every database type not
        /// handled above.
        /// </summary>
        private long WriteOtherData()
        {
            // Original method for "other" data source types which also supports sql server 2005
            StringBuilder builder = new StringBuilder();
            Dictionary<string, DbConnect.DbParameterInfo> parameters = new Dictionary<string, DbConnect.DbParameterInfo>();
            long rows = 0; // This doesn't include header
            string[] values;
            bool firstRow = true;

            DateTime nextLogUpdate = DateTime.Now;
            nextLogUpdate = nextLogUpdate.AddMinutes(1);

            while ((values = GetNextLineValues()) != null)
            {
                StringBuilder rowInsert = new StringBuilder();

                rowInsert.Append(InsertIntoStatement());

                rowInsert.Append(" VALUES (");
                for (int i = 0; i < values.Length; i++)
                {
                    if (i > 0)
                    {
                        rowInsert.Append(",");
                    }
                    rowInsert.Append((values[i] != "!nu!") ? AddParameterValue(parameters, new DbConnect.DbParameterInfo { Value = values[i], DbType = columnInfo[i].DbType })  : "NULL");
                }
                rowInsert.Append(");");

                rows++;

                if (firstRow)
                {
                    if (log.IsInfoEnabled)
                    {
                        log.Info("ETL SQL:" + rowInsert.ToString());
                        log.Info(GetParameterLogString(parameters));
                    }
                    firstRow = false;
                }

                // Flushes before appending, so the current row always starts the next batch. A row
                // longer than the limit is still sent alone.
                if (builder.Length > 0 && builder.Length + rowInsert.Length > MaxSqlLength)
                {
                    this.dbConnect.ExecuteNoQuery(builder.ToString(), parameters);
                    builder.Clear();

                    if (log.IsInfoEnabled && DateTime.Now > nextLogUpdate)
                    {
                        log.InfoFormat("Rows inserted: {0}", rows);

                        nextLogUpdate = DateTime.Now;
                        nextLogUpdate = nextLogUpdate.AddMinutes(1);
                    }
                }
                builder.Append(rowInsert);
            }
            if (builder.Length > 0)
            {
                this.dbConnect.ExecuteNoQuery(builder.ToString(), parameters);

                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("Rows inserted: {0}", rows);
                }
            }

            return rows;
        }

        /// <summary>
        /// SQL Server bulk load. All rows are first written to a uniquely named file under the
        /// local path. A temporary view lists the file's columns in order, so each file field maps
        /// to its column and other table columns are skipped. The data is then loaded with BULK
        /// INSERT through that view, and the row count is compared with the number of lines
        /// written.
        /// </summary>
        private int BulkInsertWriteMsSqlData()
        {
            int rows = 0; // This doesn't include header

            if (string.IsNullOrWhiteSpace(Config.EtlBulkInsertLocalPath))
            {
                throw new Exception("EtlBulkInsertLocalPath must be specified to use the bulk import process");
            }

            if (string.IsNullOrWhiteSpace(Config.EtlBulkInsertDatabasePath))
            {
                throw new Exception("EtlBulkInsertDatabasePath must be specified to use the bulk import process");
            }

            // The same file name is used under two base paths. The local path is where this
            // process writes, and the database path is how the server reaches the same file. The
            // paths are joined by plain concatenation, so each configured path needs its trailing
            // separator.
            string filename = $"{Guid.NewGuid()}.csv";
            string fullLocalPath = Config.EtlBulkInsertLocalPath + filename;
            string fullDatabasePath = Config.EtlBulkInsertDatabasePath + filename;

            string fieldTerminator = Config.EtlBulkInsertFieldTerminator;
            // A configured two-character backslash-t becomes a real tab character.
            if(fieldTerminator == "\\t")
            {
                fieldTerminator = "\t";
            }
            // CSV mode always uses a comma. Otherwise the configured terminator is used, or a tab
            // when it is blank.
            var termChar = Config.UseEtlBulkInsertCsvFormat ? "," : string.IsNullOrWhiteSpace(fieldTerminator) ? "\t" : fieldTerminator;

            string[] values;

            using (System.IO.StreamWriter bulkInsertFile = new System.IO.StreamWriter(fullLocalPath, false, Encoding.UTF8, 65536))
            {
                while ((values = GetNextLineValues()) != null)
                {
                    StringBuilder rowInsert = new StringBuilder();

                    for (int i = 0; i < values.Length; i++)
                    {
                        if (i > 0)
                        {
                            rowInsert.Append(termChar);
                        }
                        // The !nu! marker becomes an empty field.
                        if (values[i] != "!nu!")
                        {
                            // CSV mode quotes every value and doubles inner quotes. Example: He
                            // said "hi" is written as "He said ""hi""".
                            rowInsert.Append(Config.UseEtlBulkInsertCsvFormat ? $"\"{values[i].Replace("\"", "\"\"")}\"" : values[i]);
                        }
                           
                    }

                    bulkInsertFile.Write(rowInsert);
                    bulkInsertFile.Write("\r\n");
                    rows++;

                }
            }

            // Unique name for the temporary view, so concurrent loads do not share it.
            string viewName = $"_etl_{Utilities.GetGuidInt()}";
            try
            {
                // Create view
                StringBuilder viewSql = new StringBuilder();

                viewSql.AppendFormat("CREATE VIEW {0} AS SELECT ", viewName);
                for (int i = 0; i < columnInfo.Length; i++)
                {
                    if (i > 0)
                    {
                        viewSql.Append(",");
                    }
                    viewSql.Append(this.columnInfo[i].DelimitedName);
                }
                viewSql.AppendFormat(" FROM {0}", this.fullTargetObjectName);

                dbConnect.ExecuteNoQuery(viewSql.ToString(), null);

                // MAXERRORS=0 fails the load on the first bad row. The error file sits next to the
                // data file on the database path.
                var insertStmt = $"BULK INSERT {viewName} FROM '{fullDatabasePath}' WITH ({(Config.UseEtlBulkInsertCsvFormat ? "FORMAT='CSV'" : "FIELDTERMINATOR='" + termChar + "', ROWTERMINATOR='\\n'")}, ERRORFILE='{fullDatabasePath}.log', MAXERRORS=0)";
                if (log.IsInfoEnabled)
                {
                    log.Info("ETL SQL:" + insertStmt);
                }

                dbConnect.ExecuteNoQuery(insertStmt, null);

                // Read immediately after the bulk insert, before the view is dropped, so it counts
                // the rows that BULK INSERT loaded.
                int insertedRows = (int) dbConnect.ExecuteScalar("SELECT @@ROWCOUNT");

                dbConnect.ExecuteNoQuery($"DROP VIEW {viewName}", null);

                // A count mismatch throws, and Process then aborts the transaction.
                if (insertedRows != rows)
                {
                    throw new Exception(string.Format("Bulk Insert Inserted {0} rows but expected to insert {1}", insertedRows, rows));
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception During Bulk Insert", ex);
                throw;
            }
            finally
            {
                try
                {
                    // The data file is deleted unless bulk insert debugging is configured. A
                    // failure to delete is only logged.
                    if(System.IO.File.Exists(fullLocalPath) && !Config.EtlBulkInsertDebug)
                    {
                        System.IO.File.Delete(fullLocalPath);
                    }
                }
                catch(Exception e)
                {
                    log.Error("Exception Removing File", e);
                }
            }

            return rows;
        }

        private long WriteData()
        {
            // Bulk insert is used only when it is enabled and the data source type is mssql.
            // Otherwise the writer is chosen by type, with WriteOtherData as the default.
            if (Config.EnableEtlBulkInsert && this.dataSource.DbType == "mssql")
            {
                return BulkInsertWriteMsSqlData();
            }

            switch (this.dataSource.DbType)
            {
                case "oracle":
                    return WriteOracleData();
                case "postgres":
                    return WritePostgresData();
                default:
                    return WriteOtherData();
            }
        }

        private string GetParameterLogString(Dictionary<string, DbConnect.DbParameterInfo> parameterDictionary)
        {
            StringBuilder parameterLog = new StringBuilder("ETL Parameter Values: ");
            bool first = true;

            foreach (var parameterEntry in parameterDictionary)
            {
                if(first)
                {
                    first = false;
                }
                else
                {
                    parameterLog.Append(", ");
                }

                parameterLog.Append(parameterEntry.Key + "='" + parameterEntry.Value.Value +"'");
            }


            return parameterLog.ToString();
        }

        /// <summary>
        /// Example: INSERT INTO sales.[Orders] ([Id],[Name]). With includeInsert false, the leading
        /// "INSERT " is left out for Oracle's INSERT ALL.
        /// </summary>
        private string InsertIntoStatement(bool includeInsert = true)
        {
            StringBuilder r = new StringBuilder();

            if (includeInsert)
            {
                r.Append("INSERT ");
            }

            r.AppendFormat("INTO {0} (", this.fullTargetObjectName);
            for (int i = 0; i < this.columnInfo.Length; i++)
            {
                if (i > 0)
                {
                    r.Append(",");
                }

                r.Append(this.columnInfo[i].DelimitedName);
            }
            r.Append(")");

            return r.ToString();
        }

        private string AddParameterValue(Dictionary<string, DbConnect.DbParameterInfo> parameters, DbConnect.DbParameterInfo parameterValue)
        {
            int hashcode = parameterValue.Value.GetHashCode();

            // Update to handle hash collisions
            string parameterName = ParameterNameFromHash(hashcode);
            while (parameters.ContainsKey(parameterName))
            {
                DbConnect.DbParameterInfo currentValue;
                parameters.TryGetValue(parameterName, out currentValue);
                if (currentValue != null && currentValue.Value == parameterValue.Value && currentValue.DbType == parameterValue.DbType)
                {
                    // This value already exists
                    break;
                }

                // Hash collision, find next value
                hashcode++;

                parameterName = ParameterNameFromHash(hashcode);
            }

            if (!parameters.ContainsKey(parameterName))
            {
                parameters.Add(parameterName, parameterValue);
            }

            return parameterName;

        }

        private string ParameterNameFromHash(int parameterHash)
        {
            // Oracle names start with p because the caller adds the colon. All other names start
            // with @. The hash is written in hex, so 255 gives @FF and -1 gives @FFFFFFFF.
            return (dbConnect.DbType == "oracle" ? "p" : "@") + parameterHash.ToString("X");
        }

        /// <summary>get next line values split by delimiters</summary>
        /// <returns>array values</returns>
        private string[] GetNextLineValues()
        {
            // Get line values
            string line = inputFile.ReadLine();
            // Returning null ends every writer loop.
            if (line == null)
            {
                return null;    // EOF
            }

            // Split on interspersed delimiters
            return line.Split(InputLineDelim, StringSplitOptions.None);
        }

        #endregion
    }
}
