using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.IO.Compression;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Composite.Chained;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Execute;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Export;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.Gauges;
using QuaneVo.Api.Maps;
using Newtonsoft.Json;
using Encoding = System.Text.Encoding;

namespace QuaneVo.Api.Scheduler
{
    /// <summary>
    /// There are two ways to declare a SchedulerJob.
    /// 1. Call QuaneVo.Api.Scheduler.JobFactory.GetReportJob(string xml) will return a Job object but is peculiar to the ExecuteReport objects.
    /// 2. Call QuaneVo.Api.Scheduler.JobFactory.GetExportJob(string xml) will return a Job object but is peculiar to the Export object.
    /// Both of these are defined in QuaneVo.Api.Scheduler.Job.
    /// </summary>
    public class SchedulerJob
    {
        /// <summary>
        /// Every job is responsible for it's own PageInfo object.  Normally it is created based on the items in the XML config section but in some cases the object will provide a default PageInfo.
        /// </summary>
        protected PageInfo pageInfo;

        /// <summary>
        /// This is the XmlDoc that contains the config, schedule and report definitions.  This is same XmlDoc that is defined in Job and we have implemented it to be resolved to any changes that happen in the job.
        /// </summary>
        private XmlDoc xmlDoc;

        /// <summary>
        /// This will return null unless the execution threw an exception in which case the exception is captured and stored here.
        /// </summary>
        private Exception exception;

        /// <summary>
        /// This will return the result of the execution of the job whether it's Success, ExceptionThrown or Test
        /// </summary>
        private wrExecuteReturnValue executeResult = wrExecuteReturnValue.Success;

        public object ExecutedWidgetDataParcel;
        public ChainedReport chainedReport;
        public DateTime TimeStamp { get; set; }
        public int HostIdx { get; set; }

        public bool IsBatchJob
        {
            get { return JobInfo.Type == "BatchReport"; }
            set
            {
                if (value)
                    JobInfo.Type = "BatchReport";
                else
                    JobInfo.Type = "WebReport";
            }
        }

        public ReportEntityCollection GetReportEntities(bool onlyCommonEntities = true)
        {
            if (chainedReport == null) return Report.Entities;
            return chainedReport.GetEntities(onlyCommonEntities);
        }

        public void AddDynamicFilter(ReportSingleChoiceDynamicFilter dynamicFilter)
        {
            if (chainedReport == null)
            {
                Report.DynamicFilters.Add(dynamicFilter);
            }
            else
            {
                foreach (var chainedReportItem in chainedReport.ReportItems)
                {
                    if (!string.IsNullOrEmpty(chainedReportItem.EmbeddedReport))
                    {
                        var r = (Report)pageInfo.ReportObjectFactory.LoadFromXml(chainedReportItem.EmbeddedReport,
                            wrReportType.Advanced, chainedReportItem.Report, false, false);
                        r.DynamicFilters.Add(dynamicFilter);
                        chainedReportItem.EmbeddedReport = r.GetOuterXml();
                    }
                    else
                    {
                        throw new Exception("Chained reports must contain embedded child reports when run through the scheduling service.");
                    }
                }
            }
        }

        public SchedulerJob()
        {
            TimeStamp = DateTime.Now;
            HostIdx = -1;
            JobId = Guid.Empty;
        }

        public SchedulerJob(PageInfo pageInfo) : this()
        {
            this.pageInfo = pageInfo;
        }

        // This will use the reportType parameter. If  reportType is NULL use the active report object's ReportType
        public void LoadSchedule(ReportSchedule schedule, wrReportType? reportType = null)
        {
            var reportObject = pageInfo.ReportObjectFactory.Active;

            xmlDoc = new XmlDoc("quanevo");
            xmlDoc.AddDocumentElement("config").InnerXml = pageInfo.SetupData.GetInnerXml(true);
            if ((reportType ?? reportObject.ReportType) == wrReportType.Chained)
            {
                xmlDoc.AddDocumentElement("ChainedReport").InnerXml = ((ChainedReport)reportObject).GetInnerXml();
            }
            else
            {
                xmlDoc.AddDocumentElement("report").InnerXml = ((Report)reportObject).GetInnerXml(true, true);
            }

            //Setting report name
            var scheduleNode = xmlDoc.AddDocumentElement("schedule");
            schedule.ScheduleInfo.ReportName = reportObject.Name;
            schedule.ScheduleInfo.ReportType = reportObject.ReportType;
            scheduleNode.InnerXml = schedule.GetInnerXml();
        }

        /// <summary>
        /// Replaces the whole document and clears the cached JobInfo so it is read again from the
        /// new XML. loadReport needs PageInfo and its SetupData, and a document that has neither
        /// "report" nor "ChainedReport" fails on a null node.
        /// </summary>
        public void LoadXml(string xml, bool loadReport = false, bool loadExecutedWidgetDataParcel = false)
        {
            xmlDoc = new XmlDoc();
            xmlDoc.LoadXml(xml);

            jobInfo = null;

            if (loadReport)
            {
                if (pageInfo == null)
                    throw new Exception("No PageInfo has been defined");
                if (pageInfo.SetupData == null)
                    throw new Exception("We need PageInfo Setup here but we don't have it");

                XmlNode node = xmlDoc.GetNode("report");
                if (node == null)
                {
                    node = xmlDoc.GetNode("ChainedReport");
                    chainedReport =
                        pageInfo.ReportObjectFactory.LoadFromXml(node.OuterXml, wrReportType.Chained, ScheduleInfo.ReportName, true, false) as ChainedReport;
                }
                else
                {
                    pageInfo.Report.LoadXml(node.OuterXml, true);
                    pageInfo.Report.Name = ScheduleInfo.ReportName;
                }
            }
            if (loadExecutedWidgetDataParcel)
            {
                if (xmlDoc.GetNode("widget_data") != null)
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(object),
                        new Type[]
                        {
                            typeof(ChartWidgetDataParcel), typeof(GaugeWidgetDataParcel), typeof(MapWidgetDataParcel),
                            typeof(TabularReportWidgetDataParcel)
                        });

                    // The widget data is stored HTML-encoded inside the job XML, so it is decoded
                    // before being deserialized with the same parcel types used when it was
                    // written.
                    using (StringReader sr = new StringReader(HttpUtility.HtmlDecode(xmlDoc.GetNode("widget_data").InnerXml)))
                    {
                        ExecutedWidgetDataParcel = xmlSerializer.Deserialize(XmlReader.Create(sr));
                    }
                }
            }
        }

        /// <summary>
        /// Copies parameter values from the config XML onto the report's exec parameters. A missing
        /// value becomes an empty string. A display value is set only when the parameter has a
        /// dropdown node.
        /// </summary>
        public void UpdateExecParameterValues()
        {
            foreach (XmlNode parameterNode in xmlDoc.GetNodes("/quanevo/config/parameter"))
            {
                string paramId = parameterNode.SelectSingleNode("id").InnerXml;
                var paramValueNode = parameterNode.SelectSingleNode("value");
                string paramValue = paramValueNode == null ? string.Empty : paramValueNode.InnerText;
                Parameter param = pageInfo.Report.ExecParameters.GetItem(paramId, true);
                if (param != null)
                {
                    param.Value = paramValue;
                }

                var dropdownNode = parameterNode.SelectSingleNode("parameter_dropdown");
                if (param != null && dropdownNode != null)
                {
                    var paramDisplayValueNode = dropdownNode.SelectSingleNode("display_value");
                    string paramDisplayValue = paramDisplayValueNode == null ? string.Empty : paramDisplayValueNode.InnerText;
                    param.DisplayValue = paramDisplayValue;
                }
            }
        }

        /// <summary>
        /// Sets the value of every config parameter with this id. If there is none, it adds a new
        /// one with data type string and not hidden. The same change is made on PageInfo.SetupData,
        /// and the exec parameters are refreshed afterwards.
        /// </summary>
        public void AddUpdateParameter(string paramId, string value)
        {
            // Search for the parameter in the list and set the value
            bool found = false;
            foreach (XmlNode paramNode in xmlDoc.GetNodes("/quanevo/config/parameter"))
            {
                if (paramNode.SelectSingleNode("id").InnerXml == paramId)
                {
                    found = true;

                    // Also set the PageInfo Parameter 
                    pageInfo.SetupData.Parameters.GetParameter(paramId, true).Value = value;

                    // Assumes a matching parameter node already has a "value" child.
                    var node = paramNode.SelectSingleNode("value");
                    node.InnerText = value;
                }
            }

            if (!found)
            {
                pageInfo.SetupData.Parameters.Add(new Parameter(paramId, value));

                var parameterNode = xmlDoc.CreateNode(XmlNodeType.Element, "parameter", xmlDoc.NamespaceURI);

                XmlElement idNode = xmlDoc.CreateElement("id");
                idNode.InnerText = paramId;
                parameterNode.AppendChild(idNode);

                XmlElement typeNode = xmlDoc.CreateElement("data_type");
                typeNode.InnerText = "string";
                parameterNode.AppendChild(typeNode);

                XmlElement valueNode = xmlDoc.CreateElement("value");
                valueNode.InnerText = value;
                parameterNode.AppendChild(valueNode);

                XmlElement hiddenNode = xmlDoc.CreateElement("hidden");
                hiddenNode.InnerText = "False";
                parameterNode.AppendChild(hiddenNode);

                // Add this whole node
                xmlDoc.GetNode("/quanevo/config").AppendChild(parameterNode);
            }

            UpdateExecParameterValues();
        }

        /// <summary>
        /// Loads the job and prepares PageInfo for execution. Errors are captured in Exception and
        /// ExecuteResult instead of being thrown, and a report that fails to load returns early
        /// with ReportLoadErrors.
        /// </summary>
        public void LoadXml(string xml, string tempPath, string binPath, string exportPath, Job job)
        {
            try
            {
                LoadXml(xml);

                ReportSchedule reportSchedule = new ReportSchedule(pageInfo);
                ReportScheduleInfo scheduleInfo = reportSchedule.GetScheduleInfo(xmlDoc.GetNode("schedule").OuterXml);

                // Load the PageInfo object.
                pageInfo.LoadFromXml(xmlDoc.GetNode("config").OuterXml, tempPath, binPath, exportPath, scheduleInfo.TempUrl, scheduleInfo.UrlScheme);
                if (scheduleInfo.ReportType == wrReportType.Chained)
                {
                    chainedReport = pageInfo.ReportObjectFactory.LoadFromXml(xmlDoc.GetNode("ChainedReport").OuterXml, wrReportType.Chained,
                            scheduleInfo.ReportName, false, false) as ChainedReport;
                    Log.SetThreadReportId(chainedReport.Id);
                    logger.Info("Loading Chained Report " + chainedReport.Id + " Name:" + chainedReport.Name + " ScheduleInfoName:" +
                                scheduleInfo.ReportName);
                    chainedReport.Name = scheduleInfo.ReportName;
                    chainedReport.DocumentPassword = scheduleInfo.Password;
                    Log.SetThreadReportId(chainedReport.Id);
                }
                else
                {
                    bool result = pageInfo.Report.LoadXml(xmlDoc.GetNode("report").OuterXml, true);
                    if (!result)
                    {
                        executeResult = wrExecuteReturnValue.ReportLoadErrors;
                        return;
                    }

                    Log.SetThreadReportId(pageInfo.Report.Id);
                    logger.Info(string.Format("Loading {0} Report {1} Name:{2} ScheduleInfoName:{3}", pageInfo.Report.ReportType,
                        pageInfo.Report.Id, pageInfo.Report.Name, scheduleInfo.ReportName));

                    pageInfo.Report.Name = scheduleInfo.ReportName;
                    // A blank password is ignored, so the report's own DocumentPassword is kept.
                    if (scheduleInfo.Password != null && scheduleInfo.Password.Trim() != "")
                        pageInfo.Report.DocumentPassword = scheduleInfo.Password;

                    // An execution-cache schedule only collects data, so the report gets the Empty
                    // export type and produces no output file.
                    if (reportSchedule.ScheduleInfo.IsExecutionCache)
                    {
                        pageInfo.Report.ExportType = wrExportType.Empty;
                    }
                }

                // Turn off debugging mode so SchedulerLogs are used but not the LogViewer
                pageInfo.SetupData.General.IsDebugging = false;
                pageInfo.ReportSchedulerService = new ReportSchedulerService(this, job);

                executeResult = wrExecuteReturnValue.Success;
            }
            catch (Exception ex)
            {
                exception = ex;
                executeResult = wrExecuteReturnValue.ExceptionThrown;
            }
        }

        public void LoadFn(string fn, bool resaveIfEncryptionChange = false)
        {
            string xml = File.ReadAllText(fn);
            xmlDoc = new XmlDoc();

            bool wasDecrypted = false;
            // Content that does not start with "<" is treated as encrypted. If decryption fails
            // the text is parsed as it is, so the XML parser raises the error.
            if (!xml.TrimStart().StartsWith("<"))
            {
                try
                {
                    xml = SymmetricCryptography.DecryptData(xml);
                    wasDecrypted = true;
                }
                catch { }
            }

            xmlDoc.LoadXml(xml);

            // Rewrites the file when its encryption state does not match the current
            // EncryptScheduleFiles setting, so stored files move over to the configured format.
            if (resaveIfEncryptionChange && wasDecrypted != Config.EncryptScheduleFiles)
            {
                WriteXml(fn);
            }
        }

        /// <summary>
        /// Encrypted output is written as a single line; plain output is indented XML.
        /// </summary>
        public void WriteXml(string fn)
        {
            if (Config.EncryptScheduleFiles)
                File.WriteAllText(fn, SymmetricCryptography.EncryptData(xmlDoc.OuterXml));
            else
            {
                string xmlFn = fn;

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(xmlFn, settings))
                {
                    xmlDoc.Save(writer);
                }
            }
        }

        /// <summary>
        /// Builds the export description that AddJobExportData and WriteJobExportData read later.
        /// Only Html, Json and Empty exports list page, meta and image names.
        /// </summary>
        public string GetJobExportDataListXml()
        {
            // Determine the execution
            var execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, JobId) as LocalExecution;

            if (execution == null)
                throw new Exception("Execution is null or not a local execution, cannot get job export data: "+execution?.ToString());

            var report = pageInfo.Report;
            XmlDoc ed = new XmlDoc("execute_data");

            var exportType = report.ExecExportType;
            ed.AddNode("export_type", exportType);
            ed.AddNode("download_name", execution.DownloadName);

            switch (exportType)
            {
                case wrExportType.Html:
                case wrExportType.Json:
                case wrExportType.Empty:
                    ed.AddNode("htmlpg_name", HtmlExporter.GetPageName(execution));
                    ed.AddNode("htmlmeta_name", HtmlExporter.GetMetaName(execution));
                    // Add image data
                    foreach (string imageName in execution.SupportFiles)
                    {
                        ed.AddNode("image_name", imageName);
                    }

                    break;
                default:
                    break;
            }

            // Only the first widget's data parcel is serialized. The list of known types must
            // match the one used in LoadXml.
            if (pageInfo.Report.IsVisualizationReport && pageInfo.Report.Widgets.Count > 0)
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(object),
                    new Type[]
                    {
                        typeof(ChartWidgetDataParcel),
                        typeof(GaugeWidgetDataParcel),
                        typeof(MapWidgetDataParcel),
                        typeof(TabularReportWidgetDataParcel),
                    });

                using (var memoryStream = new MemoryStream())
                {
                    xmlSerializer.Serialize(memoryStream, pageInfo.Report.Widgets[0].GetWidgetParcel(false).data);
                    memoryStream.Seek(0, SeekOrigin.Begin);

                    using (StreamReader sr = new StreamReader(memoryStream))
                    {
                        ed.AddNode("widget_data", sr.ReadToEnd());
                    }
                }
            }

            return ed.OuterXml;
        }

        /// <summary>
        /// Adds file contents next to the names written by GetJobExportDataListXml. An Empty export
        /// has no page file, so only its meta file and images are read.
        /// </summary>
        public void AddJobExportData(string tempPath)
        {
            string exportType = xmlDoc.GetString("export_type").ToLower();
            string downloadName = xmlDoc.GetString("download_name");

            if (exportType == "html" || exportType=="json" || exportType=="empty")
            {
                var k = exportType == "empty" ? null : xmlDoc.GetString("htmlpg_name");
                // Add name
                if (!string.IsNullOrEmpty(k))
                {
                    var html = File.ReadAllText(Path.Combine(tempPath, k));
                    xmlDoc.AddNode("htmlpg_data", html);
                }

                k = xmlDoc.GetString("htmlmeta_name");
                if (!string.IsNullOrEmpty(k))
                {
                    var metaData = File.ReadAllText(Path.Combine(tempPath, k));
                    xmlDoc.AddNode("htmlmeta_data", metaData);
                }

                // Add image data
                foreach (string imageName in xmlDoc.GetStrings("image_name"))
                {
                    xmlDoc.AddNode("image_data", Base64Encoding.CreateEmbeddedImage(Path.Combine(tempPath, imageName)));
                }
            }
        }

        /// <summary>
        /// Html and Json output is read from the temp path and the rest from the export path. Empty
        /// returns no bytes.
        /// </summary>
        public byte[] GetJobExportBinaryData(string tempPath, string exportPath)
        {
            string exportType = xmlDoc.GetString("export_type").ToLower();

            string downloadFn = xmlDoc.GetString("download_name");
            string path = (exportType == "html" || exportType == "json" ? tempPath : exportPath);

            string fn = Path.Combine(path, downloadFn);
            // Substring(1) assumes download_name has an extension; a name without one throws here.
            string ext = Path.GetExtension(downloadFn).Substring(1).ToLower();

            if (exportType=="empty")
                return new byte[0];

            return File.ReadAllBytes(fn);
        }

        /// <summary>
        /// Rebuilds the export on the receiving side. Images are matched to their data by position,
        /// so image_name and image_data must have the same count and order.
        /// </summary>
        public void WriteJobExportData(ActiveRemoteExecution execution, byte[] exportData)
        {
            string exportType = xmlDoc.GetString("export_type").ToLower();
            string ext = Path.GetExtension(xmlDoc.GetString("download_name")).Substring(1).ToLower();

            execution.SetDownloadExt(ext);
            File.WriteAllBytes(execution.DownloadFn, exportData);

            CloudStorageBase.StoreTempFile(pageInfo, execution.DownloadFn);

            // Write supporting files
            if (exportType == "html" || exportType=="json" || exportType == "empty")
            {
                if (!string.IsNullOrEmpty(xmlDoc.GetString("htmlpg_name")))
                {
                    var s = xmlDoc.GetString("htmlpg_data");
                    var fn = HtmlExporter.GetPageFn(execution);
                    File.WriteAllText(fn, s);
                    CloudStorageBase.StoreTempFile(pageInfo, fn);
                }

                if (!string.IsNullOrEmpty(xmlDoc.GetString("htmlmeta_name")))
                {
                    var s = xmlDoc.GetString("htmlmeta_data");
                    var fn = HtmlExporter.GetMetaFn(execution);
                    File.WriteAllText(fn, s);
                    CloudStorageBase.StoreTempFile(pageInfo, fn);
                }

                var imageNames = xmlDoc.GetStrings("image_name");
                var imageDatas = xmlDoc.GetStrings("image_data");
                for (int i = 0; i < imageNames.Count; i++)
                {
                    execution.SupportFiles.Add(imageNames[i]);

                    Base64Encoding.CreateHtmlFileImage(pageInfo, imageDatas[i], imageNames[i]);
                    
                }
            }
        }

        /// <summary>
        /// A chained report's id is preferred; otherwise the plain report's id is used. A document
        /// with neither throws.
        /// </summary>
        public string ReportId
        {
            get
            {
                var idNode = xmlDoc.GetNode("ChainedReport/Main/Id");
                if (idNode == null)
                    idNode = xmlDoc.GetNode("report/main/id");
                return idNode.InnerText;
            }
        }

        private void GetPageInfoIfNeeded()
        {
            if (pageInfo == null)
            {
                logger.Error("PageInfo is NULL but we expect a value");
                pageInfo = new PageInfo(null);
            }
        }

        /// <summary>
        /// This is normal replacing of just a report as if it were part of an Edit Report workflow
        /// </summary>
        public void UpdateReport(string newReportXml, string tempPath, string binPath, string exportPath)
        {
            GetPageInfoIfNeeded();
            // Load the PageInfo with the schedule job PageInfo
            pageInfo.LoadFromXml(xmlDoc.GetNode("config").OuterXml, tempPath, binPath, exportPath, null, null);

            Report rep = new Report(pageInfo);
            rep.LoadXml(xmlDoc.GetNode("report").OuterXml, true);

            Report repNew = new Report(pageInfo);
            repNew.LoadXml(newReportXml, true);

            // The new definition keeps the scheduled export type and filters. Filters that use an
            // entity missing from the new query are removed afterwards.
            repNew.ExportType = rep.ExecExportType;

            repNew.Filters = rep.Filters;

            // This is the same code from the interface when editing a query and we remove the invalid filters
            List<Filter> filtersToRemove = new List<Filter>();
            foreach (Filter filter in repNew.Filters)
            {
                foreach (Entity entity in filter.Entities)
                {
                    // only add non-existing entities
                    if (repNew.Entities.GetEntity(entity.Name) == null)
                    {
                        filtersToRemove.Add(filter);
                        logger.Debug("Removing filter with non-existing entity " + entity.Name);
                        break;
                    }
                }
            }

            foreach (Filter filter in filtersToRemove)
            {
                repNew.Filters.Remove(filter);
            }

            xmlDoc.GetNode("report").InnerXml = repNew.GetInnerXml();
        }

        // ReportId is the id of the report we're going to update
        // reportXml is the new report
        public void UpdateReport(ReportContent reportContent, string tempPath, string binPath, string exportPath)
        {
            if (xmlDoc.GetNode("ChainedReport") == null)
            {
                UpdateReport(reportContent.reportXml, tempPath, binPath, exportPath);
                return;
            }

            GetPageInfoIfNeeded();

            // Load the PageInfo with the schedule job PageInfo
            pageInfo.LoadFromXml(xmlDoc.GetNode("config").OuterXml, tempPath, binPath, exportPath, null, null);

            // A matching top-level id replaces the whole chained report. Otherwise only the child
            // items with that id get the new embedded XML, which needs chainedReport to be loaded
            // already.
            if (ReportId == reportContent.reportId)
            {
                chainedReport = pageInfo.ReportObjectFactory.LoadFromXml(reportContent.reportXml, wrReportType.Chained, reportContent.reportName,
                        false, false) as ChainedReport;
            }
            else
            {
                // Load the current schedule's Chained Report
                foreach (var r in chainedReport.ReportItems)
                {
                    if (r.Id == reportContent.reportId)
                    {
                        r.EmbeddedReport = reportContent.reportXml;
                    }
                }
            }

            xmlDoc.GetNode("ChainedReport").InnerXml = chainedReport.GetInnerXml();
        }

        static Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Runs the job. Failures are stored in ExecuteResult and Exception instead of being
        /// thrown, except for a veto from OnScheduledReportExecuteStart. JobId may end up different
        /// from jobId when a data file or intermediate file clash forces a new id.
        /// </summary>
        public void Execute(Guid jobId, Guid baseJobId, wrReportType? reportType = wrReportType.Advanced)
        {
            JobId = jobId;

            JobQueue jobQueue = new JobQueue();

            logger.Info($"Execute jobId:{jobId} baseJobId:{baseJobId} reportType:{reportType}");

            // A server event may veto the run by returning a message. Any non-blank text is raised
            // as a user message before the try block, so it is never turned into ExceptionThrown.
            var result = Report.ServerEvents.Execute(ServerEventType.OnScheduledReportExecuteStart, null, this) as string;
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Force the new report into error in 2019.2, previously this just gets all out of whack
                throw new WrUserMessage(result, WrUserMessageType.IdOrText, pageInfo);
            }

            try
            {
                var reportId = "unknown";

                ActiveLocalExecution execution;

                // --------------------- UPDATE BATCH ----------
                // This is NOT a normal WebReport execution but one where the jobs have already run.
                if (baseJobId != Guid.Empty)
                {
                    var job = jobQueue.GetJob(baseJobId);
                    if (job != null && job is WebReportJob j)
                    {
                        // This takes into account the caching portion of the job being re-executed if it was a scheduled job that cached data
                        if (j.IsExecutionCache)
                        {
                            // A caching base job whose cache is no longer valid stops here and
                            // records the failure on this object instead of throwing, so callers
                            // read ExecuteResult and Exception as usual.
                            if (!j.IsOkForReExecute)
                            {
                                var message = $@"Cache is not valid for reexecution {baseJobId}";
                                logger.Fatal(message);
                                executeResult = wrExecuteReturnValue.ExceptionThrown;
                                exception = new Exception(message);
                                return;
                            }

                            job.JobInfo.ReExecuteCount++;
                            job.JobInfo.LastReExecute = DateTime.Now;
                            logger.DebugFormat("Base Job {0} has been re-executed {1} time(s)", baseJobId,
                                job.JobInfo.ReExecuteCount);
                            job.Save();

                            // From here on baseJobId points at the cache job's execution, because
                            // that execution holds the cached data.
                            if (job.JobInfo.CacheJobId != Guid.Empty)
                            {
                                // Reset the baseJobId to the CacheJobId 
                                baseJobId = job.JobInfo.CacheJobId;
                                logger.Info($"Switching to cache job id {baseJobId}");
                            }
                        }
                    }

                    var reExecution =
                        ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, baseJobId);

                    if (reExecution == null)
                    {
                        var message = $"Failed to GetExecution() for baseJobId {baseJobId}";
                        logger.Fatal(message);
                        executeResult = wrExecuteReturnValue.ExceptionThrown;
                        exception = new Exception(message);
                        return;
                    }

                    if (reportType == wrReportType.Chained)
                    {
                        execution = new ExecuteChained(pageInfo, chainedReport, chainedReport.ExecExportType, null, chainedReport.Id, reExecution);
                        JobId = execution.Id;
                        reportId = chainedReport.Id;
                    }
                    else
                    {
                        var sortAcsendingChanged = false;
                        List<Sort> sorts = pageInfo.Report.Sorts.ToList();
                        int sortCount = sorts.Count();
                        // The sort direction is compared position by position with the sort order
                        // saved in the earlier execution. The first difference stops the loop, and
                        // the flag tells the re-execution that the data must be re-sorted. This
                        // relies on OriginalSortAscending having at least as many entries as the
                        // report has sorts.
                        if (sorts.Any() && ((ExecuteReport.ReportCustomData)reExecution.Custom).OriginalSortAscending.Any() == true)
                        {
                            for (int i = 0; i < sortCount; i++)
                            {
                                sortAcsendingChanged = !(sorts[i].AscendingFlag == ((ExecuteReport.ReportCustomData)reExecution.Custom).OriginalSortAscending[i]);

                                if (sortAcsendingChanged)
                                {
                                    break;
                                }
                            }
                        }
                        execution = new ExecuteReportAsReExecute(pageInfo, jobId, pageInfo.Report, pageInfo.Report.ExecExportType,
                            reExecution, sortAcsendingChanged);
                        reportId = pageInfo.Report.Id;
                    }

                }
                // --------------------- NORMAL BATCH ---------
                else
                {
                    // Check and see if the Job has caching turned on
                    var job = jobQueue.GetJob(JobId);
                    // A data file that already exists for this job id is only reused when the job
                    // caches its execution and the report is not resuming a data pull. In that
                    // case a fresh id is issued and recorded as the job's CacheJobId, so later
                    // re-executions can find the cached data.
                    if (!pageInfo.ReportObjectFactory.Active.ResumeDataPull && File.Exists(Path.Combine(pageInfo.SetupData.TempPath, $"{jobId}_Data.tmp")))
                    {
                        if (job != null && job.JobInfo.IsExecutionCache)
                        {
                            // We already have the data, we don't need to do anything for caching
                            jobId = Guid.NewGuid();
                            JobId = jobId;
                            job.JobInfo.CacheJobId = jobId;
                            job.Save();
                        }
                        else
                        {
                            // hack fix the execution first
                            int extension = 0;
                            // Reuses the leading characters of the job id and overwrites only the
                            // tail, so the new id still looks like the original. With no cache on
                            // the job, a leftover data file from an earlier run would otherwise be
                            // picked up by this execution.
                            while (true)
                            {
                                var hexChar = extension.ToString("x");
                                var left = jobId.ToString()
                                    .Substring(0, jobId.ToString().Length - hexChar.Length);
                                var newGuidString = $"{left}{hexChar}";
                                var fn = Path.Combine(pageInfo.SetupData.TempPath, $"{newGuidString}_Data.tmp");
                                if (!File.Exists(fn))
                                {
                                    jobId = new Guid(newGuidString);
                                    JobId = jobId;
                                    break;
                                }

                                extension++;
                            }
                        }
                    }
                    else
                    {
                        // There is no existing data file here, so any CacheJobId still stored on a
                        // caching job points at data that is gone. It is cleared and the job is
                        // saved.
                        if (job != null && job.JobInfo.IsExecutionCache && job.JobInfo.CacheJobId != Guid.Empty)
                        {
                            // This should not happen because we should be only caching the first time and there
                            // should never be another cache, so the stale cache job id is cleared.
                            job.JobInfo.CacheJobId = Guid.Empty;
                            job.Save();
                        }
                    }

                    if (reportType == wrReportType.Chained)
                    {
                        reportId = chainedReport.Id;
                        execution = new ExecuteChained(pageInfo, chainedReport, chainedReport.ExecExportType, null, chainedReport.Id, JobId);
                        JobId = execution.Id;
                    }
                    else
                    {
                        reportId = pageInfo.Report.Id;
                        execution = new ExecuteReport(pageInfo, jobId, pageInfo.Report, pageInfo.Report.ExecExportType, true, false);
                    }
                }

                if (IsBatchJob)
                {
                    var downloadFn = Path.Combine(pageInfo.SetupData.TempPath,
                        $"{jobId}_Download.{execution.DownloadExt}");

                    // Check is any other jobs are running with the same ID and change it
                    if (File.Exists(Path.Combine(pageInfo.SetupData.TempPath, $"{jobId}_Intermediate.tmp")))
                    {
                        int extension = 0;
                        // Same hex-suffix search as the data-file case, but keyed on
                        // "_Intermediate.tmp", so two batch runs with the same id do not share
                        // intermediate files. The execution's Id is changed too, so the running
                        // execution uses the new name.
                        while (true)
                        {
                            var hexChar = extension.ToString("x");
                            var left = jobId.ToString()
                                .Substring(0, jobId.ToString().Length - hexChar.Length);
                            var newGuidString = $"{left}{hexChar}";
                            var fn = Path.Combine(pageInfo.SetupData.TempPath, $"{newGuidString}_Intermediate.tmp");
                            if (!File.Exists(fn))
                            {
                                jobId = new Guid(newGuidString);
                                JobId = jobId;
                                execution.Id = jobId;
                                break;
                            }

                            extension++;
                        }
                    }
                }

                Log.SetThreadReportId(reportId);

                using (new PerfLog("SchedulerJob.ReportExecution", pageInfo))
                {
                    // ExecuteSync resets the thread's report id, so it is set again after the
                    // call.
                    executeResult = ExecutionManager.ExecuteSync(pageInfo, execution, false);
                    Log.SetThreadReportId(reportId);
                }

                // The execution catches its own errors; its exception is copied here so the caller
                // can see the call stack.
                if (executeResult == wrExecuteReturnValue.ExceptionThrown)
                {
                    // We add the exeception to the job so we can get the call stack if needed
                    exception = execution.Exception;
                }
            }
            catch (Exception ex)
            {
                executeResult = wrExecuteReturnValue.ExceptionThrown;
                exception = ex;
            }
        }

        /// <summary>
        /// Marks the job's execution as successful.
        /// </summary>
        public void SetSuccess()
        {
            var execution = ExecutionManager.GetExecution(pageInfo, JobId) as LocalExecution;
            if (execution != null)
            {
                execution.Phase = ExecutionPhase.Success;
                execution.Save(null);
            }
        }

        public ReportScheduleInfo ScheduleInfo
        {
            get
            {
                ReportSchedule reportSchedule = new ReportSchedule(pageInfo);
                return reportSchedule.GetScheduleInfo(xmlDoc.GetNode("schedule").OuterXml);
            }
        }

        public void SetScheduleName(string name)
        {
            var scheduleInfo = ScheduleInfo;
            scheduleInfo.ScheduleName = name;
            xmlDoc.GetNode("schedule").InnerXml = scheduleInfo.GetInnerXml();
        }

        public void SetReportName(string reportName)
        {
            ReportSchedule reportSchedule = new ReportSchedule(null);
            var scheduleNode = xmlDoc.GetNode("schedule");
            var scheduleInfo = reportSchedule.GetScheduleInfo(scheduleNode.OuterXml);
            scheduleInfo.ReportName = reportName;
            scheduleNode.InnerXml = scheduleInfo.GetInnerXml();
        }

        public void SaveScheduleInfo(ReportScheduleInfo scheduleInfo)
        {
            xmlDoc.GetNode("schedule").InnerXml = scheduleInfo.GetInnerXml();
        }

        public PageInfo PageInfo
        {
            get { return pageInfo; }
        }

        public Report Report
        {
            get { return pageInfo.Report; }
        }

        public string Xml
        {
            get { return xmlDoc?.OuterXml; }
        }

        public string GetXml(ReportScheduleInfo scheduleInfo)
        {
            xmlDoc.GetNode("schedule").InnerXml = scheduleInfo.GetInnerXml();
            return Xml;
        }

        JobInfo jobInfo;
        /// <summary>
        /// Read lazily from the "jobinfo" node and cached. It is null when there is no document or
        /// no node. The setter writes to the XML but leaves the cached copy as it is.
        /// </summary>
        public JobInfo JobInfo
        {
            get
            {
                // Load the jobinfo off because quite often there is no job info here
                if (jobInfo == null)
                {
                    if (xmlDoc == null)
                    {
                        return null;
                    }

                    var node = xmlDoc.GetNode("jobinfo");

                    if (node == null)
                    {
                        return null;
                    }

                    jobInfo = new JobInfo();
                    jobInfo.LoadXml(node.OuterXml);
                }

                return jobInfo;
            }
            set
            {
                var node = xmlDoc.GetNode("jobinfo");

                if (node == null)
                {
                    node = xmlDoc.AddDocumentElement("jobinfo");
                }

                node.InnerXml = value.GetInnerXml();
            }
        }

        /// <summary>
        /// This is called first when a schedule is added to set things like the JobInfo so it starts with a Ready state.
        /// </summary>
        public void SetIntitialSchedule()
        {
            using (new PageInfoActive("ReportSchedulerMethodInterface.AddReport"))
            {
                Job j = JobFactory.GetReportJob(Xml);
                JobInfo = j.JobInfo;
            }

        }

        /// <summary>
        /// This is used when the client wants to update a schedule.
        /// </summary>
        /// <param name="jobXml">this xml needs to have a base WebReport root node and a single child node jobinfo</param>
        public void UpdateSchedule(string jobXml)
        {
            XmlDoc tempXml = new XmlDoc();
            tempXml.LoadXml(jobXml);

            XmlDoc originalXml = new XmlDoc();
            originalXml.LoadXml(Xml);

            // Copy schedule_name to Name
            var tempName = tempXml.SelectSingleNode(@"quanevo/jobinfo/Name");
            var originalName = originalXml.SelectSingleNode(@"quanevo/schedule/schedule_name");
            if (tempName != null && originalName != null)
                tempName.InnerText = originalName.InnerText;

            // replace entire jobinfo node
            var temp = tempXml.GetXmlFragment("jobinfo");
            
            // We use the job so we can change the current type of schedule (WebReport vs C# WebReport) should we switch it outselves
            // And Further more we want the job to be passed to this method to maintain the integrity so the compiling of code is sequential 
            // and not all thrown into the queue at once
            Job j = JobFactory.GetReportJob(Xml); 

            // Update the required items, we can also pass these in via a method call if we need to
            j.JobInfo.LoadXml(temp);
            j.JobInfo.Status = JobStatus.Ready;

            // Run anything the scheduler needs to run, such as compiling so we have a schedule ready
            // This is effectively where you may want to do things that influence the schecule before we save it
            j.OnScheduleUpdate();
            LoadXml(j.XMLData); 
            JobInfo = j.JobInfo;
        }

        /// <summary>
        /// Returns a separate PageInfo, taken from the cache when one is available, and does not
        /// change this object's pageInfo.
        /// </summary>
        public PageInfo GetPageInfo(string xml, string tempPath, string binPath, string exportPath)
        {
            LoadXml(xml);

            PageInfo pageInfo = PageInfoCache.IsPageInfoAvailable ? PageInfoCache.GetPageInfo(true) : new PageInfo(null);
            pageInfo.LoadFromXml(xmlDoc.GetNode("config").OuterXml, tempPath, binPath, exportPath, "", "");

            return pageInfo;
        }

        public string GetXmlWithoutConfig()
        {
            XmlDoc xdoc = new XmlDoc();
            xdoc.LoadXml(xmlDoc.OuterXml);

            xdoc.RemoveDocumentElement("config");
            return xdoc.OuterXml;
        }

        public Exception Exception
        {
            get { return exception; }
        }

        public wrExecuteReturnValue ExecuteResult
        {
            get { return executeResult; }
        }

        public Guid JobId { get; private set; }

        /// <summary>
        /// This is here to support PostReportGetXml that is called from the Client and has a string of Xml returned before we return a chunk of JSON back.
        /// </summary>
        public string ConfigXml
        {
            get { return xmlDoc.GetXmlFragment("config"); }
            set { xmlDoc.SetXmlFragment("config", value); }
        }

        /// <summary>
        /// This is here to support PostReportGetXml that is called from the Client and has a string of Xml returned before we return a chunk of JSON back.
        /// </summary>
        public string ReportXml
        {
            get
            {
                var xml = xmlDoc.GetXmlFragment("report");
                if (string.IsNullOrEmpty(xml))
                {
                    // This can be a ChainedReport instead
                    xml = xmlDoc.GetXmlFragment("ChainedReport");
                }
                return xml;
            }
        }
        public ReportContent GetChildReport(string reportId)
        {
            XmlNode reportNode = null;
            foreach (XmlNode itemNode in xmlDoc.SelectNodes("quanevo/ChainedReport/ReportItems/ReportItem"))
            {
                if (itemNode["Id"]?.InnerText == reportId)
                {
                    reportNode = itemNode;
                    break;
                }
            }
            if (reportNode != null)
            {
                // EmbeddedReport is stored HTML-encoded, so it is decoded here; the Report text is
                // returned as it is.
                return new ReportContent(reportId, reportNode["Report"]?.InnerXml, HttpUtility.HtmlDecode(reportNode["EmbeddedReport"]?.InnerXml));
            }
            return null;
        }

        public string ScheduleXml
        {
            get { return xmlDoc.GetXmlFragment("schedule"); }
            set { xmlDoc.SetXmlFragment("schedule", value); }
        }

        public string ReportName { get {
                return xmlDoc.GetString($"schedule/report_name");
            }
            set {
                xmlDoc.SetValue($"schedule/report_name", value);
            }
        }

        /// <summary>
        /// Checks whether a user at the given view level may edit this schedule's execution cache.
        /// </summary>
        /// <param name="viewLevel">Something like Company, Global or User</param>
        /// <returns></returns>
        public bool CanUserEditCacheSchedule(wrCacheVisibility viewLevel)
        {
            bool result = false;
            // Execute cache and update and delete track differently, so here we check the scheduler level and parse though lowest to highest

            if (!ScheduleInfo.IsExecutionCache)
                return true;

            // Company visibility lets any view level above User edit the cache, so this depends on
            // the enum order User < Company < Global.
            switch (ScheduleInfo.CacheVisibility)
            {
                case wrCacheVisibility.Global:
                    if (viewLevel == wrCacheVisibility.Global)
                        result = true;
                    break;
                case wrCacheVisibility.Company:
                    if (viewLevel > wrCacheVisibility.User)
                        result = true;
                    break;
                case wrCacheVisibility.User:
                    result = true;
                    break;
            }

            return result;
        }

        /// <summary>
        /// This takes a Job XML definition and checks the Schedule node's version see if we need to update it.
        /// Then based on that modify the XML and the return it.
        /// </summary>
        /// <param name="jobXML"></param>
        /// <returns>The reference XML as passed in or a change XML</returns>
        public static string UpdateScheduleVersion(PageInfo pageInfo/*Needed for Time/User conversion*/, string jobXML)
        {
            try
            {
                XmlDoc tempXml = new XmlDoc();
                tempXml.LoadXml(jobXML);

                int value = 0; // This will be the original value, we will set to our "current" value right away later

                var versionNode = tempXml.GetNode("/quanevo/schedule/version");
                if (versionNode != null)
                {
                    // A version that does not parse stays 0, so no migration is applied.
                    int.TryParse(versionNode.InnerText, out value);
                }
                else
                {
                    var scheduleNode = tempXml.GetNode("/quanevo/schedule");
                    versionNode = tempXml.CreateElement("version");
                    scheduleNode.AppendChild(versionNode);
                }

                // Set schedule version to current
                versionNode.InnerText = "2";

                // Version 1 ==> 2, we're adjusting time in UTC instead of local
                if (value == 1)
                {
                    List<String> updateNodeNames = new List<String> { "repeat_every_end_time", "schedule_time" };
                    foreach (var updateNodeName in updateNodeNames)
                    {
                        var updateNode = tempXml.GetNode("/quanevo/schedule/" + updateNodeName);
                        if (updateNode != null)
                        {
                            TimeSpan ts = TimeSpan.Parse(updateNode.InnerText);
                            TimeSpan newTs = Utilities.ConvertToClientDateTime(pageInfo, DateTime.Today + ts).TimeOfDay;
                            updateNode.InnerText = newTs.ToString();
                            logger.InfoFormat("UpdateScheduleVersion: Node '{0}' has been updated to {1} from {2}", updateNodeName, newTs,
                                ts);
                        }
                        else
                            logger.Info("UpdateScheduleVersion: Node " + updateNodeName + " does not exist");
                    }
                }

                return tempXml.OuterXml;
            }
            catch (Exception ex)
            {
                logger.Error("During Scheduler Update", ex);
                return jobXML;
            }
        }
    }
}
