/*
 * Collects debugging material for a report run in two ways. Start, WriteData and
 * AddFileToDebugFolder write files into the debug folder on disk, while GenerateXmlData builds up
 * the same row data in the in-memory string DebugXmlData. ProcessDebugExtraction later zips that
 * string together with the serialized configs, the report definition and a supplied execution log.
 * It encrypts the zip and uploads it to S3, plus a small JSON metadata object, under two keys that
 * share one ID and one timestamp. GenerateDataSet serves both paths: it splits a flat result table
 * into one table per entity and appends only rows not already present, so repeated calls
 * accumulate distinct rows.
 */
namespace QuaneVo.Api.Common
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Web;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Net.Mail;
    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon;

    /// <summary>
    /// All members are static, and the only fields are the logger and the upload constants, so
    /// every method takes its working state from the PageInfo passed in.
    /// </summary>
    public class Debug
    {
        #region static Methods

        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private const string accessKey = "YOUR_AWS_ACCESS_KEY_ID";
        private const string secret = "YOUR_AWS_SECRET_ACCESS_KEY";
        private const string bucketName = "exagodownloads";

        /// <summary>
        /// Empties the debug folder, then writes the derived config, each ancestor config, the
        /// report's debug data and, for a named report, its saved data. GetFiles throws if
        /// DebugPath does not exist, so the folder must be created beforehand.
        /// </summary>
        public static void Start(PageInfo pageInfo)
        {
            // remove all files from the debug folder
            DirectoryInfo di = new DirectoryInfo(pageInfo.SetupData.DebugPath);
            // GetFiles lists only files directly in the folder, so subfolders and their contents
            // survive the reset.
            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }

            // save config file
            pageInfo.SetupData.SaveDataProcess(SetupData.SetupPath.Debug, Path.GetFileName(pageInfo.SetupData.DerivedConfigFn), true, true, false);
            if (pageInfo.SetupData.ParentConfig != null)
            {
                SetupData setupData = pageInfo.SetupData.ParentConfig;
                // The name of each ancestor comes from its child's ConfigOptions.Parent, so the
                // name and the SetupData advance one step apart. Each pass saves the current
                // ancestor under the name its child gave plus ".xml", then reads the next name
                // from that ancestor.
                string parentConfigFileName = pageInfo.SetupData.ConfigOptions.Parent;

                while (setupData != null)
                {
                    // Each ancestor is saved inside a PageInfoActive scope for that ancestor's own
                    // pageInfo, and the scope is disposed before the loop moves to the next
                    // ancestor.
                    using (new PageInfoActive(setupData.pageInfo, "Debug.Start"))
                    {
                        setupData.SaveDataProcess(SetupData.SetupPath.Debug, parentConfigFileName + ".xml", true, true, false);
                        // do the next one
                        parentConfigFileName = setupData.ConfigOptions.Parent;
                        setupData = setupData.ParentConfig;
                    }

                }
            }
            // save report
            pageInfo.SetupData.SaveDebugData(pageInfo.Report);
            // save the data
            if (pageInfo.Report.Name != "")
            {
                pageInfo.Report.DebugSaveData();
            }
        }

        /// <summary>
        /// Merges the rows of ds into BaseName_data.xml in the debug folder, and does nothing
        /// unless General.IsDebugging is set. The earlier file is read first, with its inline
        /// schema, so column types and rows from previous calls in the run are kept and only new
        /// distinct rows are added.
        /// </summary>
        public static void WriteData(PageInfo pageInfo, DataSet ds)
        {
            if (!pageInfo.SetupData.General.IsDebugging)
                return;

            // BaseName is appended directly to DebugPath, so DebugPath must already end with a
            // directory separator; the same holds in AddFileToDebugFolder.
            string fileName = pageInfo.SetupData.DebugPath + pageInfo.Report.BaseName + "_data.xml";

            // open the existing debug file (if it exists)
            DataSet debugDs = new DataSet("eQuaneVoData");
            if (File.Exists(fileName))
            {
                debugDs.ReadXml(fileName, XmlReadMode.ReadSchema);
            }

            GenerateDataSet(pageInfo, debugDs, ds);

            debugDs.WriteXml(fileName, XmlWriteMode.WriteSchema);
        }

        public static void AddFileToDebugFolder(PageInfo pageInfo, string fileName, string fileContents)
        {
            // The file is written only when no file of that name exists yet, so the first contents
            // written for a name win until Start clears the folder.
            var path = pageInfo.SetupData.DebugPath + fileName;
            if (!File.Exists(path))
            {
                File.WriteAllText(path, fileContents);
            }
        }

        /// <summary>
        /// Reads only ds.Tables[0], whose column names are mnemonics, and maps each name through
        /// GetIdFromMnemonic to an entity and a column. For example, if columns A and B map to
        /// entity X and C maps to entity Y, each source row yields one X row holding two values and
        /// one Y row holding one value.
        /// </summary>
        private static void GenerateDataSet(PageInfo pageInfo, DataSet debugDs, DataSet ds)
        {
            // iterate and create the schema.  The schema is carried forward.
            DataTable dt = ds.Tables[0];
            foreach (System.Data.DataColumn dc in dt.Columns)
            {
                string id = pageInfo.GetIdFromMnemonic(dc.ColumnName);
                string entity = Utilities.GetEntityName(id);
                string column = Utilities.GetColumnName(id);

                if (!debugDs.Tables.Contains(entity))
                {
                    debugDs.Tables.Add(entity);
                }

                DataTable dtDebug = debugDs.Tables[entity];
                // Tables and columns are created only when missing, so a debugDs loaded from
                // earlier output keeps its schema and only gains columns. An existing column keeps
                // its original type even if dc.DataType differs.
                if (!dtDebug.Columns.Contains(column))
                {
                    dtDebug.Columns.Add(column, dc.DataType);
                }
            }

            // generate the new rows and add to the ds
            Hashtable rowTable = new Hashtable();
            foreach (DataRow dr in dt.Rows)
            {
                // rowTable holds one pending row per entity for the current source row; clearing
                // it makes every source row start fresh entity rows.
                rowTable.Clear();
                foreach (System.Data.DataColumn dc in dt.Columns)
                {
                    string id = pageInfo.GetIdFromMnemonic(dc.ColumnName);
                    string entity = Utilities.GetEntityName(id);
                    string column = Utilities.GetColumnName(id);
                    DataTable workDt = debugDs.Tables[entity];
                    DataRow row = null;

                    if (rowTable.ContainsKey(entity))
                    {
                        row = (DataRow)rowTable[entity];
                    }
                    else
                    {
                        row = workDt.NewRow();
                        rowTable.Add(entity, row);
                    }

                    // Entity columns that this source table does not supply stay DBNull in the new
                    // row.
                    row[column] = dr[dc.ColumnName];
                }

                // add the rows, but only if they don't exist.
                // XML export can't handle row-level states, so we can't use DataTable.Merge and AcceptChanges here.
                // Keep this entire method compatible with XML; i.e. no other data states like AcceptChanges or DataRowVersions.
                foreach (string entity in rowTable.Keys)
                {
                    DataTable workDt = debugDs.Tables[entity];
                    DataRow row = (DataRow)rowTable[entity];
                    // A row is added only if no existing row matches it in every column.
                    // Duplicates therefore collapse, both within one call and against rows loaded
                    // from earlier calls.
                    if (!DoesRowExist(row, workDt))
                    {
                        workDt.Rows.Add(row);
                    }
                }
            }
        }

        /// <summary>
        /// A linear scan that compares every column with object.Equals, so each check costs up to
        /// rows times columns, and GenerateDataSet runs it once per entity per source row. DBNull
        /// equals DBNull, so rows with nulls in the same places count as equal.
        /// </summary>
        private static bool DoesRowExist(DataRow dr, DataTable dt)
        {
            // this is slow for large data sets
            foreach (DataRow lookRow in dt.Rows)
            {
                bool valMatch = true;
                foreach (System.Data.DataColumn dc in dt.Columns)
                {
                    if (!dr[dc.ColumnName].Equals(lookRow[dc.ColumnName]))
                    {
                        valMatch = false;
                        break;
                    }
                }
                if (valMatch)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// The in-memory counterpart of WriteData, gated by IsClientDebugging instead of
        /// General.IsDebugging. It loads DebugXmlData with its schema, merges ds into it, and
        /// stores the new XML back, which CreateEncryptedDebugPackage later packs as the data file.
        /// </summary>
        public static void GenerateXmlData(PageInfo pageInfo, DataSet ds)
        {
            if (!pageInfo.SetupData.IsClientDebugging)
                return;

            // open the existing debug xml
            DataSet debugDs = new DataSet("eQuaneVoData");
            if (!String.IsNullOrWhiteSpace(pageInfo.SetupData.DebugXmlData))
            {
                StringReader sr = new StringReader(pageInfo.SetupData.DebugXmlData);
                debugDs.ReadXml(sr, XmlReadMode.ReadSchema);
            }

            GenerateDataSet(pageInfo, debugDs, ds);

            StringWriter sw = new StringWriter();
            debugDs.WriteXml(sw, XmlWriteMode.WriteSchema);
            pageInfo.SetupData.DebugXmlData = sw.ToString();
        }

        /// <summary>
        /// The package is built first and the ID is resolved second. If the ID cannot be resolved,
        /// an exception is thrown after the work of building the package but before either upload.
        /// </summary>
        public static void ProcessDebugExtraction(PageInfo pageInfo, string debugLogging)
        {
            logger.Debug("START Debug Extraction Process");

            byte[] debugPackage = CreateEncryptedDebugPackage(pageInfo, debugLogging);
            // Parse ticket url
            int ticketId;
            // A value made only of digits is the ID itself, e.g. "12345" gives 12345, and anything
            // else is treated as a URL. A digit string too long for an int makes int.Parse throw
            // OverflowException.
            if (Regex.Match(pageInfo.SetupData.DebugTicketIdOrUrl, @"^\d+$").Length > 0)
            {
                ticketId = int.Parse(pageInfo.SetupData.DebugTicketIdOrUrl);
            }
            else
            {
                // Parse ticket url
                ticketId = GetTicketIdFromUrl(pageInfo.SetupData.DebugTicketIdOrUrl);
            }

            // Upload debug package to S3
            var utcNow = DateTime.UtcNow;
            // Shift UTC back five hours
            utcNow = utcNow.AddHours(-5);
            // InvariantCulture keeps the stamp as plain digits whatever the server culture is, and
            // the same stamp goes into both keys so the two objects can be paired.
            var pstTimestamp = utcNow.ToString("yyyyMMddhhmmssfff", CultureInfo.InvariantCulture);
            UploadToS3(debugPackage, string.Format("debugpackages/DebugPackage_{0}_{1}.zip.enc", ticketId, pstTimestamp), null);

            // The metadata is uploaded second, with an explicit JSON content type; the package
            // upload passes null, so no content type is set on it.
            string metadataJson = Json.Serialize(new
                                                    DebugPackageMetadata()
                                                    {
                                                        TicketId = ticketId,
                                                        ContactEmail = pageInfo.SetupData.DebugContactEmail
                                                    },
                                                    false /*indent*/,
                                                    Json.Encoding.None);
            UploadToS3(Encoding.UTF8.GetBytes(metadataJson), string.Format("debugpackages/DebugPackage_{0}_{1}.json", ticketId, pstTimestamp), "application/json");

            logger.Debug("END Debug Extraction Process");
        }

        /// <summary>
        /// Compresses the DebugPackage, encrypts it, and returns that buffer.
        /// </summary>
        /// <returns>Encrypted buffer of zipped debug package.</returns>
        private static byte[] CreateEncryptedDebugPackage(PageInfo pageInfo, string debugLogging)
        {
            // The archive is opened with leaveOpen true and disposed before memStream.ToArray
            // runs. This order matters because the zip's central directory is written only on
            // dispose, so reading the buffer earlier would give an incomplete archive.
            using (var memStream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(memStream, ZipArchiveMode.Create, true))
                {
                    // Grab all of the config files
                    DataSet configDs = pageInfo.SetupData.ReturnDataSet();

                    StringWriter configSw = new StringWriter();
                    configDs.WriteXml(configSw);

                    AddFileToArchive(archive, configSw.ToString(), Path.GetFileName(pageInfo.SetupData.DerivedConfigFn));

                    if (pageInfo.SetupData.ParentConfig != null)
                    {
                        SetupData setupData = pageInfo.SetupData.ParentConfig;
                        string parentConfigFileName = pageInfo.SetupData.ConfigOptions.Parent;

                        while (setupData != null)
                        {
                            using (new PageInfoActive(setupData.pageInfo, "Debug.CreateEncryptedDebugPackage"))
                            {
                                configDs = setupData.pageInfo.SetupData.ReturnDataSet();

                                configSw = new StringWriter();
                                configDs.WriteXml(configSw);

                                AddFileToArchive(archive, configSw.ToString(), parentConfigFileName + ".xml");

                                // do the next parent
                                parentConfigFileName = setupData.ConfigOptions.Parent;
                                setupData = setupData.ParentConfig;
                            }
                        }
                    }

                    // ForceSaveValues is switched on only around ReturnDebugDataSet and then set
                    // back to its previous value, so the change does not outlast this package.
                    bool tempFSV = pageInfo.SetupData.General.ForceSaveValues;
                    // force save the values
                    pageInfo.SetupData.General.ForceSaveValues = true;
                    configSw = new StringWriter();
                    configDs = pageInfo.SetupData.ReturnDebugDataSet(pageInfo.Report);
                    configDs.WriteXml(configSw);
                    AddFileToArchive(archive, configSw.ToString(), pageInfo.Report.BaseName + "_config.xml");
                    pageInfo.SetupData.General.ForceSaveValues = tempFSV;

                    // Create encrypted config file
                    Serialize serialize = new Serialize(pageInfo);
                    // The encrypted entry is made from the same configDs as BaseName_config.xml,
                    // so both entries hold the config produced with forced values.
                    string config_xml_enc = serialize.ToMemory(configDs, true, false);
                    AddFileToArchive(archive, config_xml_enc, pageInfo.Report.BaseName + "_config.xml.enc");

                    // Report or dashboard
                    configSw = new StringWriter();
                    // The type is looked up by DebugReportName and DebugReportUdfData. Only the
                    // ExpressView branch loads by those names; the other branch saves
                    // pageInfo.Report.
                    wrReportType? codeBehindReportType = ReportMgmt.ReportMgmtBase.GetObject(pageInfo, null).GetReportType(pageInfo.SetupData.DebugReportName, pageInfo.SetupData.DebugReportUdfData);

                    if (codeBehindReportType == wrReportType.ExpressView)
                    {
                        // Add report definition file
                        ExpressView.ExpressView expView = (ExpressView.ExpressView)pageInfo.ReportObjectFactory.LoadFromRepository(
                            pageInfo.SetupData.DebugReportName,
                            pageInfo.SetupData.DebugReportUdfData,
                            false);
                        // ADOMD.NET Cache information isn't available in Api, so add to file
                        string ex_def = expView.SerializeData(false, true);
                        AddFileToArchive(archive, ex_def, expView.BaseName + ".wrq.wr");
                    }
                    else
                    {
                        configDs = pageInfo.Report.ReturnDebugSaveData();
                        configDs.WriteXml(configSw);
                        AddFileToArchive(archive, configSw.ToString(), pageInfo.Report.BaseName + ".wr");
                    }

                    // Add the data file
                    AddFileToArchive(archive, pageInfo.SetupData.DebugXmlData, pageInfo.Report.BaseName + "_data.xml");

                    // Add the execution log
                    AddFileToArchive(archive, debugLogging, "ExecutionLog.txt");
                }

                // Encrypt the memory buffer
                return SymmetricCryptography.EncryptData(memStream.ToArray());
            }
        }

        /// <summary>
        /// Each call creates a new entry, so a repeated file name gives two entries rather than
        /// replacing one. Disposing the writer flushes and closes the entry stream, which must
        /// happen before the next entry is created, since only one entry can be open at a time in
        /// Create mode. Null data leaves the entry empty.
        /// </summary>
        private static void AddFileToArchive(ZipArchive archive, string data, string fileName)
        {
            ZipArchiveEntry configZipEntry = archive.CreateEntry(fileName);
            using (Stream configEntryStream = configZipEntry.Open())
            using (StreamWriter configFileWriter = new StreamWriter(configEntryStream))
            {
                configFileWriter.Write(data);
            }
        }

        /// <summary>
        /// Uploads to the fixed bucket in the USWest2 region, at the endpoint of the appSetting
        /// Debug.S3ServiceUrl when it is set. Content type is set only when given.
        /// </summary>
        private static void UploadToS3(byte[] payload, string keyName, string contentType = null)
        {
            IAmazonS3 client;
            // The appSetting Debug.S3ServiceUrl points the upload at another S3 endpoint (e.g. an
            // emulator); the bucket and the region stay.
            string serviceUrl = SystemConfiguration.DebugS3ServiceUrl;
            if (string.IsNullOrEmpty(serviceUrl))
            {
                client = new AmazonS3Client(accessKey, secret, Amazon.RegionEndpoint.USWest2);
            }
            else
            {
                // ForcePathStyle puts the bucket in the URL path instead of the host name, and
                // AuthenticationRegion keeps requests signed for the same region as the default
                // client.
                client = new AmazonS3Client(accessKey, secret, new AmazonS3Config { ServiceURL = serviceUrl, ForcePathStyle = true, AuthenticationRegion = Amazon.RegionEndpoint.USWest2.SystemName });
            }
            using (System.IO.MemoryStream memStreamIn = new System.IO.MemoryStream(payload))
            {
                memStreamIn.Seek(0, System.IO.SeekOrigin.Begin);

                var request = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = keyName,
                    InputStream = memStreamIn,
                };
                if (contentType != null)
                {
                    request.ContentType = contentType;
                }
                // PutObject is synchronous and nothing here catches its exceptions, so a failed
                // package upload stops ProcessDebugExtraction before the metadata upload.
                client.PutObject(request);
            }
        }

        /// <summary>
        /// Requires exactly one match of the request-URL pattern, and zero or several matches
        /// throw. The captured digit group becomes the ID.
        /// </summary>
        private static int GetTicketIdFromUrl(string ticketUrl)
        {
            MatchCollection mc = Regex.Matches(ticketUrl, @"support.exagoinc.com/hc/en-us/requests/(\d+)");
            if (mc.Count != 1)
                throw new Exception("Could not derive Lanvalin Support ticket ID from input");
            return int.Parse(mc[0].Groups[1].Value);
        }

        #endregion
    }
}
