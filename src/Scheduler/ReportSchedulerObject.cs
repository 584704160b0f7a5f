/*
 * Exposes the scheduler's remote entry points. Most public methods first check the caller's API
 * version, then delegate the work to one of three things: a fresh JobQueue, the IExecution that
 * ExecutionManager finds for a job id, or a PageInfo loaded from compressed config and report XML.
 * Most of them catch failures, log them and return a sentinel such as Guid.Empty, null, -1,
 * RequestResult.Exception or an error message instead of throwing. Update, delete and rename
 * requests for a report return at once and do their work on a new thread that walks the queued
 * jobs of that report. Configuration-driven calls run inside a PageInfoActive scope, and the
 * log4net threshold can be read and changed at runtime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Core;
using Newtonsoft.Json.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Scheduler
{
    /// <summary>
    /// wrScheduler is the QuaneVo Scheduler Object used for all wr Server calls
    /// to this object.  It is created at startup (by Remoting) and is a singleton.  Once
    /// created remoting keeps this object alive until the program shuts down.  The Interface
    /// for all Method calls is IReportSchedulerObject
    /// </summary>
    class ReportSchedulerObject : MarshalByRefObject, IReportSchedulerObject
    {
        /// <summary>
        /// Shared by all instances of the class, so it counts connection tests handled by any
        /// instance, while m_counter counts only this instance's tests; TestConnection is the only
        /// writer of either.
        /// </summary>
        private static int m_static_counter = 0;
        /// <summary>
        /// Takes the logger name from the declaring type through reflection, so log4net output is
        /// tagged with this class without the name being written out.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A second logger obtained through the project's Log helper; in this class it is used only
        /// for the debug messages of UpdateReportThread.
        /// </summary>
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Per-instance test counter; it is incremented only by TestConnection.
        /// </summary>
        int m_counter;
        /// <summary>
        /// Holds the most recent exception caught by a public method or worker thread, overwritten
        /// by each new failure; GetMetaContent, GetPage, GetJsonChunks, the two export methods and
        /// GetJobStatus do not set it.
        /// </summary>
        private Exception m_lastException;

        /// <summary>
        /// Constructor called once by remoting to create a Singleton that lives peristently
        /// until the program ends.
        /// </summary>
        public ReportSchedulerObject()
        {
            // log4net thread context properties apply only to the current thread, so only log
            // lines written from the constructing thread carry this JobId value.
            ThreadContext.Properties["JobId"] = "RptSchOb";
            // The PageInfo cache is emptied before the PageInfo below is constructed, so that
            // construction starts from an empty cache.
            PageInfoCache.Clear();

            // The new instance is not stored; the constructor call is made only for whatever it
            // does while the object is being built.
            new PageInfo(false, true, false);

            // The IsInfoEnabled guard avoids building the message when info logging is off; the
            // same guard pattern is repeated throughout the class.
            if (log.IsInfoEnabled)
                log.Info("Client has attached");
        }

        /// <summary>
        /// Counter is used to test connections to this object. Test calls must increment this counter 
        /// </summary>
        public int Count
        {
            get { return m_counter; }
        }

        /// <summary>
        /// Unlike Count, this value includes tests handled by any instance of the class, so the two
        /// differ once more than one instance has been tested.
        /// </summary>
        public int StaticCount
        {
            get { return m_static_counter; }
        }

        /// <summary>
        /// public void TestConnection()
        /// Test connections to this object.
        /// </summary>
        public void TestConnection()
        {
            // Both counters are incremented together, so for a single instance Count and
            // StaticCount stay equal.
            m_static_counter++;
            m_counter++;
            if (log.IsInfoEnabled)
                log.InfoFormat("Client has requested a connection test. Counter={0} Static Counter={1}", m_counter, m_static_counter);
        }

        /// <summary>
        /// Add a job to the queue
        /// </summary>
        /// <returns>The id of the added job, or Guid.Empty on failure</returns>
        public Guid AddReport(Version version, Guid baseJobId, string xmlData)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Adding Report");
                // CheckVersion throws on a mismatch, and the catch below turns that into
                // Guid.Empty, so the caller sees a version problem the same way as any other
                // failure.
                CheckVersion(version);

                XmlDoc jobXml = new XmlDoc();
                // Malformed XML throws here and also ends in Guid.Empty with the exception kept in
                // m_lastException.
                jobXml.LoadXml(xmlData);

                string jobTypeText = jobXml.GetNode("schedule/jobType").InnerText;
                // Enum.Parse is case-sensitive and throws on unknown names. A numeric string such
                // as "7" parses even if no member has that value, and that value then falls into
                // the default branch below as a web report job.
                wrSchedulerJobType jobType = (wrSchedulerJobType)Enum.Parse(typeof(wrSchedulerJobType), jobTypeText);

                Job job = null;

                switch (jobType)
                {
                    // Report and any value without its own case share this branch, so only Batch,
                    // ETL and Alert are handled differently.
                    case wrSchedulerJobType.Report:
                    default:
                        job = new WebReportJob(xmlData, true, false);

                        // Resuming happens only when a base id is supplied and the report XML sets
                        // resumedatapull, which counts as false when the node is missing. For
                        // example, with a non-empty baseJobId and no flag, the job keeps its own
                        // new id and only BaseJobId records the base.
                        if (baseJobId != Guid.Empty && jobXml.GetBoolean("report/main/resumedatapull", false))
                        {
                            // The purge runs before the id is reused, so the new execution does
                            // not find the base job's earlier execution files in the temp
                            // directory under the same id.
                            ExecutionManager.PurgeExecution(Config.TempDirectory, baseJobId); //purge any previous execution on this base job id
                            job.JobInfo.JobId = baseJobId; //overwrite jobid so that this execution resumes the id from the base job
                        }

                        ((WebReportJob)job).BaseJobId = baseJobId;
                        break;

                    case wrSchedulerJobType.Batch:
                        // Batch and ETL jobs record the base id but have no resume path, so they
                        // always keep the id assigned at construction.
                        job = new BatchJob(xmlData, true, false);
                        ((BatchJob)job).BaseJobId = baseJobId;
                        break;

                    case wrSchedulerJobType.ETL:
                        job = new EtlJob(xmlData, true, false);
                        ((EtlJob)job).BaseJobId = baseJobId;
                        break;

                    case wrSchedulerJobType.Alert:
                        // Alert jobs are rejected; the NotSupportedException is caught below and
                        // the caller receives Guid.Empty.
                        throw new NotSupportedException();
                }

                // Each method creates its own JobQueue instead of keeping one in a field.
                JobQueue queue = new JobQueue();
                queue.AddJob(job);

                // Only asynchronous jobs release their XML once queued; synchronous jobs keep it
                // in memory.
                if (!job.IsSynchronous)
                    job.FreeXml();

                if (log.IsInfoEnabled)
                    log.InfoFormat("AddReport: Report added to queue: {0}", job.JobInfo.Name);
                // When the resume branch ran, this is baseJobId rather than a newly generated id.
                return job.JobInfo.JobId;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in AddReport", e);
                m_lastException = e;
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Public GetJobStatusList()
        ///  Returns a list of jobid's to the calling client.
        /// </summary>
        /// <returns>The list of jobs, or null on failure. Further details regarding the error are logged.</returns>
        public List<JobInfo> GetJobStatusList(Version version, wrScheduleManagerViewLevel viewLevel,
            string companyId, string userId, bool emailJobsOnly, bool etlJobsOnly)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Get Job Status List");
                CheckVersion(version);

                JobQueue queue = new JobQueue();

                // The result is passed straight through; on any exception the caller gets null
                // instead of a list.
                List<JobInfo> result = queue.GetJobStatusList(true, viewLevel, companyId, userId, emailJobsOnly, etlJobsOnly);

                if (log.IsInfoEnabled)
                    log.InfoFormat("Job Status List returning {0} jobs", result.Count);
                return result;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetJobStatusList", e);
                m_lastException = e;
                return null;
            }
        }

        /// <summary>
        /// Public GetJobCacheList()
        ///  Returns a list of report ids to the calling client.
        /// </summary>
        /// <returns>
        /// The list of report ids, or null on failure. Further details regarding the error are logged.
        /// </returns>
        public List<string> GetJobCacheList(Version version, bool checkViewLevel, string reportId, string companyId, string userId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Get Job Status List");

                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                // The returned ids come only from the queue call, and the count is logged before
                // returning.
                List<string> result = jobQueue.GetJobCacheList(true, reportId, companyId, userId);
                if (log.IsInfoEnabled)
                    log.InfoFormat("Job Cache List returning {0} jobs", result.Count);
                return result;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetJobCacheList", e);
                m_lastException = e;
                return null;
            }
        }

        /// <summary>
        /// Flush the queue of reports for the given view level, company and user
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public int Flush(Version version, wrScheduleManagerViewLevel viewLevel, string companyId, string userId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Flush Reports");
                CheckVersion(version);

                JobQueue queue = new JobQueue();

                // The caller gets the count reported by the queue; -1 comes only from the catch
                // below.
                return queue.Flush(viewLevel, companyId, userId);
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in Flush", e);
                m_lastException = e;
                return -1;
            }
        }

        /// <summary>
        /// public string GetJobDetails(int jobId)
        /// Returns the XML that was passed when creating the Job.
        /// </summary>
        /// <returns>string = the XML for the Job</returns>
        public string GetJobDetails(Version version, Guid JobId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("Get Job Details for {0}", JobId);
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                Job job = jobQueue.GetJob(JobId, true);
                // Returns the job XML read back from storage, not the copy held on the job object.
                return job.GetXMLFromFile(null);
            }
            catch (ReportSchedulerException e)
            {
                log.Error(string.Format("Report Scheduler Exception thrown in GetJobDetails for #{0}", JobId), e);
                m_lastException = e;
                // Both catch blocks return the exception message in place of the job XML, so the
                // caller always receives a string; the two differ only in the logged text.
                return e.Message;
            }
            catch (Exception e)
            {
                log.Error(string.Format("General Exception thrown in GetJobDetails for #{0}", JobId), e);
                m_lastException = e;
                return e.Message;
            }
        }

        /// <summary>
        /// public string GetJobExportPackage(int jobId)
        /// Returns the report + variable xml that was passed when creating the Job.
        /// </summary>
        /// <returns>string = the XML for the Job</returns>
        public string GetJobExportPackageXml(Version version, Guid JobId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("Get Job Export Data for {0}", JobId);
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                // The job is cast with as, so a job of another type reaches the next line as null.
                WebReportJob job = jobQueue.GetJob(JobId, true) as WebReportJob;
                return job.GetJobExportPackage();
            }
            catch (Exception e)
            {
                log.Error(string.Format("Exception thrown in GetJobExportPackageXml for #{0}", JobId), e);
                // Unlike most methods here, the exception is rethrown to the remote caller after
                // logging, and m_lastException is not set.
                throw;
            }
        }

        /// <summary>
        /// public byte[] GetJobExportData(int jobId)
        /// Returns the Filter Export Data associated with the passed Job Id.
        /// </summary>
        /// <returns>byte[] = Export of Filter Data. Empty array = no filter data</returns>
        public byte[] GetJobExportData(Version version, Guid JobId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Get Job Export Data");
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                WebReportJob job = jobQueue.GetJob(JobId, true) as WebReportJob;
                byte[] exportData = job.GetJobExportData();

                // The export data is read before the job is touched. With SyncFlushTime set to 0
                // the job leaves the queue at once; with any other value it stays queued and is
                // marked Completed.
                if (Config.SyncFlushTime == 0)
                    jobQueue.RemoveJob(job);
                else
                    job.JobInfo.Status = JobStatus.Completed;

                return exportData;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetJobExportData", e);
                throw;
            }
        }


        public double[] GetSystemResourceValue(Version version)
        {
            // Element 0 is idle CPU and element 1 is free memory, in the order
            // GetDetailedSystemResources builds them.
            double[] detailedResources = GetDetailedSystemResources(version);

            // Element 1 is the unused share of synchronous job slots. For example, a synchronous
            // percent of 0.25 gives 0.75. GetSyncronousJobPercent returns 0 on any failure,
            // including a version mismatch, so element 1 is then 1.0.
            double[] result = new double[] { 0,
                1.0 - GetSyncronousJobPercent(version) };

            // Unit - Megabytes
            // These are default values
            double maxMemory = 8192;
            // The memory floor is subtracted from free memory, so free memory at or below 256
            // counts as no headroom.
            double minMemory = 256;
            double maxCPU = 95;
            double minCPU = 0;

            //Calculate the Memory
            double resNow = detailedResources[1];
            // The memory ratio is (free - 256) / 7936. For example, 4224 free gives 3968 / 7936 =
            // 0.5; it is not capped, so free memory above 8192 yields a ratio above 1.
            double resInUse = maxMemory - minMemory; //the most effected area of the graph is between the High and the Min
            double resAlignedToBot = resNow - minMemory; //we know have the value where 0 is at the 256 range
            double resRatioToTop = resAlignedToBot / resInUse; // who much percent of the max number we represent 
            // Only the lower bound is clamped. Free memory of 100 gives a negative ratio, which
            // becomes 0.
            if (resRatioToTop < 0) //Keep it >= 0
                resRatioToTop = 0;


            //Calculate CPU
            double cpuNow = detailedResources[0];
            // With minCPU at 0, the CPU ratio is simply idle CPU / 95. For example, 47.5 idle
            // gives 0.5 and 19 gives 0.2; idle values above 95 give ratios above 1.
            double cpuTotalSpread = maxCPU - minCPU; // we only have a max of 95 CPU, so lets make that our new 100%
            double cpuAlingedToFloor = cpuNow - minCPU; //We have a value for our total and where it is numltiplyied by the fireingalpha
            double cpuRatioToTop = cpuAlingedToFloor / cpuTotalSpread; //Once we have the fireingAlpha * total, we represent that as a % of are total
            // Negative idle CPU values are raised to 0, the same clamp as for memory.
            if (cpuRatioToTop < 0) //Keep it 
                cpuRatioToTop = 0;

            // The smaller of the two ratios wins, so the scarcer resource sets the figure. For
            // example, a CPU ratio of 0.2 and a memory ratio of 0.5 give 0.2.
            result[0] = cpuRatioToTop < resRatioToTop ? cpuRatioToTop : resRatioToTop;

            return result;
        }

        public double[] GetDetailedSystemResources(Version version)
        {
            // No version check is made here; the version argument is ignored.
            return new double[] { MainThread.IdleCpu, MainThread.FreeMemory };
        }

        public Dictionary<string, DataSet> GetSystemAudit(Version version, bool statsOnly)
        {
            // Formatted with the invariant culture, so the timestamp text does not depend on the
            // server's regional settings.
            var instantiationTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture);

            // The host name and live CPU and memory figures are combined into the current
            // statistics entries.
            var currentStats =
                SystemAudit.CreateStatisticsDict(System.Net.Dns.GetHostName(), MainThread.IdleCpu,
                    MainThread.FreeMemory, instantiationTime);

            // With statsOnly set, the monitoring database is not opened at all and only the live
            // statistics are returned.
            if (!statsOnly)
            {
                // The SQLite file is expected next to the application's base directory, not in the
                // configured temp or export directories.
                var audit =
                    new SystemAudit(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Monitoring.sqlite"));
                var extractedData = audit.Extract();

                // ToDictionary throws ArgumentException if an extracted key equals a key already
                // in the current statistics. This method has no catch, so that exception, like any
                // other, reaches the caller.
                currentStats =
                    currentStats.Concat(extractedData).ToDictionary(x => x.Key, x => x.Value);
            }
            return currentStats;
        }

        public float GetSyncronousJobPercent(Version version)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Get Synchronous Job Percent");
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                // This is the synchronous job count divided by the configured maximum. For
                // example, 3 jobs against a maximum of 12 gives 0.25. A maximum of 0 does not
                // throw, because floating-point division yields infinity, or NaN when the count is
                // also 0.
                double result = jobQueue.GetSyncronousJobCount() / (double)Config.SimultaneousJobMax;
                return (float)result;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetSyncronousJobPercent", e);
                m_lastException = e;
                // Failures report 0, which reads the same as no synchronous jobs.
                return 0;
            }
        }

        public ExecuteStatusData GetJobStatus(Version version, Guid JobId)
        {
            try
            {
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                Job job = jobQueue.GetJob(JobId, false); //if the job was passed back then it was removed from the queue.
                IExecution execution;
                // When the queue no longer holds the job, only the temp directory is searched for
                // its execution, and any execution found returns its own status without the
                // queue's job fields added below.
                if (job == null)
                {
                    execution = ExecutionManager.GetExecution(null, Config.TempDirectory, null, JobId);
                    if (execution != null)
                        return execution.GetStatus();
                    // Neither a queued job nor an execution exists, so the caller sees a job that
                    // is not executing.
                    return new ExecuteStatusData() { isExecuting = false };
                }

                JobInfo jobInfo = job.JobInfo;
                // The lookups below use the id stored on the job itself.
                JobId = job.JobInfo.JobId;
                // Unlike the lookup above, this one also passes the export directory.
                execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, JobId); //grabs the execution if not grabbed from the cache

                ExecuteStatusData status = null;

                // Check to make sure the report has been created. If not 
                // just use the jobinfo status
                if (execution == null)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("Get Job Status: {0} Execution Not Found. Status={1} Result={2}", JobId,
                            Enum.GetName(typeof(JobStatus), jobInfo.Status), Enum.GetName(typeof(wrExecuteReturnValue), jobInfo.ExecuteResult));
                    // A placeholder status is built so the job fields below can still be filled in
                    // for a job that has not produced an execution.
                    status = new ExecuteStatusData() { isExecuting = false };
                }

                // else the report exists, so lets query it about its 
                // status
                else
                {
                    try
                    {
                        status = execution.GetStatus();
                        if (log.IsDebugEnabled) // only show this msg if debugging
                            log.DebugFormat("Get Job Status {0}: Executing:{1} Phase:{2} Percent:{3}", JobId, status.isExecuting, Enum.GetName((status.phase).GetType(), status.phase), status.percent);
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception thrown in GetJobStatus", e);
                        // A failure while reading the execution's status returns null, whereas
                        // failures elsewhere in this method reach the caller as an exception.
                        return null;
                    }
                }

                // Status, cache validity and last execute date always come from the queue's
                // JobInfo, whatever the execution reported.
                status.jobStatus = jobInfo.Status;
                status.isCacheValid = jobInfo.IsCacheValid;
                status.LastExecuteDate = jobInfo.LastExecuteDate;
                if (jobInfo.IsCacheValid)
                    status.cacheMsg = string.Format("Cache is valid. Updated {0:s}", status.LastExecuteDate);
                else
                    status.cacheMsg = "Cache is not valid";

                return status;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetJobStatus", e);
                // The caller receives a new Exception whose text holds only the original message;
                // the original exception itself is only logged.
                throw new Exception("Error in ReportSchedulerObject.GetJobStatus\n" + e.Message);
            }
        }

        public string GetMetaContent(Version version, Guid JobId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Get Meta Content");
                CheckVersion(version);
                IExecution execution;
                // Null means that no execution exists for the id; exceptions also return null, so
                // the caller cannot tell the two cases apart.
                if ((execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, JobId)) == null)
                    return null;
                return HtmlExporter.GetMetaContent(null, execution);
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetMetaContent", e);
                return null;
            }
        }


        public string GetPage(Version version, Guid JobId, int startPageNum, int endPageNum)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("Get Page {0}:{1}", startPageNum, endPageNum);
                CheckVersion(version);
                IExecution execution;
                if ((execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, JobId)) == null)
                    return null;
                // GetHtml fills this list with the names of the image files the rendered pages
                // refer to.
                List<string> fileNames = new List<string>();
                string html = HtmlExporter.GetHtml(null, execution, fileNames, startPageNum, endPageNum);
                XmlDoc xmlDoc = new XmlDoc("page_data");
                // The resulting XML holds one data node followed by one name and data pair per
                // image. For example, two images give data, image_name, image_data, image_name,
                // image_data, and a reader must match the pairs by their order.
                xmlDoc.AddNode("data", html);
                foreach (string fileName in fileNames)
                {
                    xmlDoc.AddNode("image_name", fileName);
                    // Each image is read from the temp directory and embedded as Base64 text, so
                    // the files must still exist there when the page is requested.
                    xmlDoc.AddNode("image_data", Base64Encoding.CreateEmbeddedImage(Path.Combine(Config.TempDirectory, fileName)));
                }
                return xmlDoc.OuterXml;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetPage", e);
                return null;
            }
        }


        public string GetJsonChunks(Version version, Guid JobId, int startChunkNum, int endChunkNum)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("Get JSON chunk {0}:{1}", startChunkNum, endChunkNum);
                CheckVersion(version);
                IExecution execution;
                if ((execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, JobId)) == null)
                    return null;
                // The chunk range is passed through unchecked; a missing execution or any failure
                // gives null.
                return JsonExporter.GetJson(null, execution, startChunkNum, endChunkNum);
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetJsonChunks", e);
                return null;
            }
        }


        /// <summary>
        /// public RequestResult KillJob(int jobId)
        /// Will remove the job with the passed Job Id
        /// </summary>
        public RequestResult KillJob(Version version, Guid JobId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Kill Job");
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                // The queue's own RequestResult is returned unchanged; only an exception maps to
                // RequestResult.Exception.
                return jobQueue.KillJob(JobId);
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in KillJob", e);
                m_lastException = e;
                return RequestResult.Exception;
            }
        }

        public RequestResult UpdateSchedule(Version version, Guid JobId, string xmlData)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.InfoFormat("Update Schedule JobId:{0}", JobId);
                CheckVersion(version);

                JobQueue jobQueue = new JobQueue();
                Job job = jobQueue.GetJob(JobId, true);
                // Batch reports can be updated
                if (job.JobInfo.Type != "WebReport" && job.JobInfo.Type != "BatchReport" && job.JobInfo.Type != "EtlJob")
                    return RequestResult.JobIsNotAWebReport;

                // The type check runs first, so a job of another type reports JobIsNotAWebReport
                // even when it is also synchronous.
                if (job.IsSynchronous)
                    return RequestResult.JobIsNotUpdatable;
                // The supplied XML replaces the job's XML, and the job is suspended, reloaded and
                // saved before JobInformationUpdated is returned.
                UpdateReportAndSchedule(job, jobQueue, xmlData);
                return RequestResult.JobInformationUpdated;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in UpdateSchedule", e);
                m_lastException = e;
                return RequestResult.Exception;
            }
        }


        public RequestResult UpdateReport(Version version, string reportId, string reportXml)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Update Report " + reportId);
                CheckVersion(version);

                // The work runs on a new thread and this method returns at once, so
                // JobInformationUpdated only means that the request was accepted. Errors on the
                // thread are logged and stored in m_lastException and never reach this caller.
                Thread t = new Thread(new ParameterizedThreadStart(UpdateReportThread));
                // No new name is supplied; only the report id and report XML are used by the
                // thread.
                t.Start(new ReportContent(reportId, null, reportXml));
                return RequestResult.JobInformationUpdated;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in UpdateReport", e);
                m_lastException = e;
                return RequestResult.Exception;
            }
        }

        public RequestResult ExecuteScheduledJobImmediate(Version version, Guid jobId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Execute Scheduled Job Now:" + jobId.ToString());
                CheckVersion(version);

                Guid jid = jobId;
                // This line logs even when info logging is disabled, unlike the guarded line above
                // it.
                log.Info("Execute Scheduled Job Now Thread:" + jid.ToString());
                JobQueue jobQueue = new JobQueue();

                Job j = jobQueue.GetJob(jid, true);
                // A running job keeps its Running status; any other status is replaced by
                // Immediate. The same result is returned in both cases.
                if (j.JobInfo.Status != JobStatus.Running)
                    j.JobInfo.Status = JobStatus.Immediate;

                return RequestResult.JobInformationUpdated;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in ExecuteScheduledReportImmediate", e);
                m_lastException = e;
                return RequestResult.Exception;
            }
        }

        public RequestResult DeleteReport(Version version, string reportId)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Delete Report");
                CheckVersion(version);

                // The report id is passed as an object and cast back to a string inside
                // DeleteReportThread. Like UpdateReport, the result reports acceptance and not
                // completion.
                Thread t = new Thread(new ParameterizedThreadStart(DeleteReportThread));
                t.Start(reportId);
                return RequestResult.JobInformationUpdated;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in DeleteReport", e);
                m_lastException = e;
                return RequestResult.Exception;
            }
        }

        public RequestResult RenameReport(Version version, string reportId, string reportName)
        {
            try
            {
                if (log.IsInfoEnabled)
                    log.Info("Rename Report");
                CheckVersion(version);

                // Only the id and the new name are passed; the report XML slot is null because
                // renaming rewrites each job's stored XML instead.
                Thread t = new Thread(new ParameterizedThreadStart(RenameReportThread));
                t.Start(new ReportContent(reportId, reportName, null));

                return RequestResult.JobInformationUpdated;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in RenameReport", e);
                m_lastException = e;
                return RequestResult.Exception;
            }
        }

        public DataTable GetFilterDropdownData(Version version, string configXml, string reportXml, string dropdownFilterColumnName, string editValue, int dropdownFilterDataType, string filterDelimitedString, DropDownValueSearchDirection ddOptionSearchDirection, ParameterDropdownContent parameterDropdownContent = null)
        {
            // The try sits inside the using, so an exception while creating the PageInfoActive
            // scope reaches the caller, while later failures return null. The scope is disposed on
            // every return path.
            using (PageInfoActive active = new PageInfoActive("GetFilterDropdownData"))
            {
                PageInfo pageInfo = active.PageInfo;
                try
                {
                    if (log.IsInfoEnabled)
                        log.Info("Get Filter Dropdown Values");
                    CheckVersion(version);

                    // Load the setupData and config into the pageinfo
                    pageInfo.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);
                    // Both inputs arrive compressed. The config is decompressed and loaded first,
                    // then the report XML is loaded into the same PageInfo.
                    pageInfo.Report.LoadXml(CompressString.Decompress(reportXml), true);

                    // Determine if the Filter is a report filter or setup level filter
                    Entity entity = null;
                    // A filter is built for the requested column so that it can be checked for
                    // being a formula before an entity is chosen.
                    Filter filter = new Filter(pageInfo, dropdownFilterColumnName);
                    if (filter.IsFormula)
                    {
                        // A formula filter without entities of its own falls back to the report's
                        // first entity. For example, a formula column with no entities uses
                        // pageInfo.Report.Entities[0].
                        if (filter.Entities.Count == 0)
                            entity = pageInfo.Report.Entities[0];
                        else
                            entity = filter.Entities[0];
                    }
                    else
                        entity = pageInfo.SetupData.Entities.GetEntity(dropdownFilterColumnName, false);

                    // Now build the data object necessary to grab data in the filter dropdown
                    DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, entity, false);

                    // The parameter settings below apply only when parameter content is supplied;
                    // an ordinary filter dropdown skips straight to the report filters.
                    if (parameterDropdownContent != null)
                    {
                        dataObject.IsParameterDropdown = true;
                        entity.IsParameterEntity = true;

                        bool isParameterFilterColumn = false;
                        // The display column is added only when it differs from the dropdown
                        // column. For example, dropdown column CustId with display column CustName
                        // adds CustName, while CustName for both adds nothing.
                        if (dropdownFilterColumnName == parameterDropdownContent.displayColumnName)
                        {
                            isParameterFilterColumn = true;
                        }
                        if (!isParameterFilterColumn)
                            dataObject.DataColumns.Add(new QuaneVo.Api.Common.DataColumn(pageInfo, parameterDropdownContent.displayColumnName));

                        Parameter parameter = pageInfo.SetupData.Parameters.GetParameter(parameterDropdownContent.parameterName);

                        // Tenant handling of the dropdown is switched on only when the parameter
                        // has no dropdown SQL statement of its own.
                        dataObject.ShouldTenantParameterDropdown = string.IsNullOrEmpty(parameter.DropdownSqlStmt);


                        // A lookup request narrows the result to rows whose display column equals
                        // the given parameter value exactly.
                        if (parameterDropdownContent.lookupValue)
                        {
                            Filter f = new Filter(pageInfo, parameter.DisplayDataType);
                            f.DbName = parameterDropdownContent.displayColumnName;
                            f.Value = parameterDropdownContent.parameterValue;
                            f.Operator = wrFilterOperator.EqualTo;
                            dataObject.Filters.Add(f);
                        }
                        else
                        {
                            // On the initial load, a parameter that already has a value adds an
                            // equality filter on the dropdown column, typed with the parameter's
                            // data type rather than its display type.
                            if (parameterDropdownContent.isInitial && !string.IsNullOrEmpty(parameter.Value))
                            {
                                Filter f = new Filter(pageInfo, parameter.DataType);
                                f.DbName = dropdownFilterColumnName;
                                f.Value = parameter.Value;
                                f.Operator = wrFilterOperator.EqualTo;
                                dataObject.Filters.Add(f);
                            }

                            // A typed value adds a greater-than-or-equal filter on the display
                            // column. For example, typing M starts the list at values ordered from
                            // M onward; on an initial load this filter can sit alongside the
                            // equality filter above.
                            if (!string.IsNullOrEmpty(parameterDropdownContent.parameterValue))
                            {
                                Filter f = new Filter(pageInfo, parameter.DisplayDataType);
                                f.DbName = parameterDropdownContent.displayColumnName;

                                f.Value = parameterDropdownContent.parameterValue;
                                f.Operator = wrFilterOperator.GreaterThanOrEqualTo;
                                dataObject.Filters.Add(f);
                            }
                        }
                    }

                    // The caller's delimited filter string is parsed into a report filter
                    // collection and copied into the data object's filters after the parameter
                    // filters have been added.
                    ReportFilterCollection filters = new ReportFilterCollection(pageInfo);
                    filters.DelimitedString = filterDelimitedString;
                    dataObject.Filters.Copy(filters);

                    // See if there is specific sql for the filter
                    return dataObject.GetDropdownData(dropdownFilterColumnName, editValue, dropdownFilterDataType, ddOptionSearchDirection, wrReportFilterSearchMode.StartsWith);
                }
                catch (Exception e)
                {
                    log.Error("Exception thrown in GetFilterDropdownData", e);
                    m_lastException = e;
                    return null;
                }
            }
        }

        public bool GetCanReportEntitiesRangeSelect(Version version, string configXml, string reportXml)
        {
            // This method has neither a version check nor a catch, so any load failure reaches the
            // caller as an exception.
            using (PageInfoActive active = new PageInfoActive("GetCanReportEntitiesRangeSelect"))
            {
                PageInfo pageInfo = active.PageInfo;
                pageInfo.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);
                pageInfo.Report.LoadXml(CompressString.Decompress(reportXml), true);

                return pageInfo.Report.Entities.CanAllRangeSelect;
            }
        }


        /// <summary>
        /// Returns the columns of the entity provided, serialized as xml. The columns
        /// are either Actual or DbNames based on the parameters 'isDbName' and 'getActualNames'
        /// </summary>
        /// <returns></returns>
        public string GetEntityColumns(Version version, string configXml, string entityName, bool includeEntityName, bool isDbName, bool getActualNames)
        {
            try
            {
                // Here the try encloses the using, so failures while creating the scope are also
                // caught and return null.
                using (PageInfoActive active = new PageInfoActive("GetEntityColumns"))
                {
                    PageInfo pageInfo = active.PageInfo;
                    if (log.IsInfoEnabled)
                        log.Info("Get Entity Columns for '" + entityName + "'");
                    CheckVersion(version);

                    pageInfo.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);

                    // isDbName decides whether entityName is matched as a database name or as a
                    // display name.
                    Entity entity = pageInfo.SetupData.Entities.GetEntity(entityName, isDbName);

                    // Now build the data object necessary to grab data
                    DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, entity.DataSourceId, entity.ObjectType);
                    // The data object's base name is set to the requested entity before the
                    // columns are read.
                    dataObject.BaseDataObjectName = entityName; //in this case the user is only requesting columns for a single entity

                    DataTable dt = dataObject.GetEntityColumns(entityName, includeEntityName, isDbName, getActualNames);
                    // The column table is returned as XML text, so null is the only failure signal
                    // the caller receives.
                    return Serialize.SerializeDataTable(dt, false, true);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetEntityColumns", e);
                m_lastException = e;
                return null;
            }
        }


        /// <summary>
        /// Returns the names of the objects of the given type in the data source.
        /// </summary>
        /// <returns></returns>
        public string[] GetDataSourceObjectNames(Version version, string configXml, string objectType, 
            string dbType, string dataConnStr, bool checkReturnType)
        {
            try
            {
                using (PageInfoActive active = new PageInfoActive("GetDataSourceObjectNames"))
                {
                    PageInfo pageInfo = active.PageInfo;
                    if (log.IsInfoEnabled)
                        log.InfoFormat("Get Data Source Object Names for: {0}, {1}", dbType, objectType);
                    CheckVersion(version);

                    pageInfo.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);

                    // The data object is built directly from the supplied database type and
                    // connection string rather than from an entity in the setup data.
                    DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, objectType, dbType, dataConnStr);
                    return dataObject.GetObjectNames(checkReturnType);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetDataSourceObjectNames", e);
                m_lastException = e;
                return null;
            }
        }

        /// <summary>
        /// Returns whether the given procedure has the given parameters, or null on failure.
        /// </summary>
        /// <returns></returns>
        public bool? HasProcedureParams(Version version, string configXml, string objectType,
            string dbType, string dataConnStr, string procName, string[] paramNames)
        {
            try
            {
                using (PageInfoActive active = new PageInfoActive("GetDataSourceObjectNames"))
                {
                    PageInfo pageInfo  = active.PageInfo;
                    // Logged without the IsInfoEnabled guard that the other methods use.
                    log.InfoFormat("HasProcedureParams procName '" + procName + "'");
                    CheckVersion(version);

                    pageInfo.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);
                    DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, objectType, dbType, dataConnStr);
                    // The nullable result is three-valued: true or false comes from the
                    // connection, and null comes only from the catch.
                    return dataObject.DbConnect.HasProcedureParams(procName, paramNames);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in GetDataSourceObjectNames", e);
                m_lastException = e;
                return null;
            }
        }

        /// <summary>
        /// Tests the connection to the data source and, if given, the sql statement. Returns the error message, or null if the test succeeds.
        /// </summary>
        /// <returns></returns>
        public string TestDataSourceConnection(Version version, string configXml, string dbType, string dataConnStr, string sqlStmt)
        {
            try
            {
                using (PageInfoActive active = new PageInfoActive("TestDataSourceConnection"))
                {
                    PageInfo pageInfo = active.PageInfo;
                    if (log.IsInfoEnabled)
                        log.Info("Test Data Source Connection");
                    CheckVersion(version);

                    pageInfo.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);

                    var dataObject = DataObjectBase.GetDataObject(pageInfo, dbType, dataConnStr);
                    // A connection failure throws here and is returned below as the exception
                    // message; the SQL test that follows runs only after the connection test has
                    // passed.
                    dataObject.TestConnection();

                    if (sqlStmt != null)
                    {
                        SqlSqlStmt testSql = new SqlSqlStmt(pageInfo, dbType, dataConnStr);
                        testSql.TestSql(sqlStmt);
                    }
                }
                // Null means success; any non-null return is an error message.
                return null;
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in TestDataSourceConnection", e);
                m_lastException = e;
                return e.Message;
            }
        }

        public byte[] SynchronousExecute(Version version, string configXml, string reportXml, wrExportType exportType)
        {
            // This method has no catch, so any load or execution failure reaches the caller as an
            // exception after the scope is disposed.
            using (var active = new PageInfoActive("SynchronousExecute"))
            {
                var p = active.PageInfo;
                if (log.IsInfoEnabled)
                    log.Info("Synchronous Remote Report Execution");

                CheckVersion(version);

                p.LoadFromXml(CompressString.Decompress(configXml), Config.TempDirectory, Config.ExportDirectory);
                // The bin path is set on the setup data after the config load and before the
                // report is loaded and executed.
                p.SetupData.BinPath = Config.BinDirectory;
                p.Report.LoadXml(CompressString.Decompress(reportXml), true);
                // The report is set as the active object and its export type is set before any
                // export method below runs.
                p.ReportObjectFactory.Active = p.Report;
                p.Report.ExportType = exportType;
                switch (exportType)
                {
                    case wrExportType.Html:
                        {
                            string html = p.Report.GetExecuteHtml();
                            // Text exports are encoded as UTF-8. A null result is passed through
                            // as null rather than as an empty array.
                            return html == null ? null : System.Text.Encoding.UTF8.GetBytes(html);
                        }
                    case wrExportType.Csv:
                        {
                            string csv = p.Report.GetExecuteCsv();
                            return csv == null ? null : System.Text.Encoding.UTF8.GetBytes(csv);
                        }
                    case wrExportType.Json:
                        {
                            string json = p.Report.GetExecuteJson();
                            return json == null ? null : System.Text.Encoding.UTF8.GetBytes(json);
                        }
                    default:
                        // Any export type other than Html, Csv or Json returns the report's raw
                        // data bytes unchanged.
                        return p.Report.GetExecuteData();
                }
            }
        }


        private void UpdateReportThread(object reportContent)
        {
            try
            {
                // Tags this worker thread's log output with a fixed report id for the update run.
                Log.SetThreadReportId("UpdateAllReports");
                using (var active = new PageInfoActive("UpdateReportThread"))
                {
                    PageInfo p = active.PageInfo;

                    // Cast with as, so an argument of another type leaves content null.
                    ReportContent content = reportContent as ReportContent;
                    if (logger.IsDebugEnabled)
                        logger.Debug("Update Report Thread starts for reportId " + content.reportId);
                    JobQueue jobQueue = new JobQueue();
                    // Each job is handled in its own try, so one failing job is logged and the
                    // loop continues with the next; the finally block frees that job's XML either
                    // way.
                    foreach (Job job in jobQueue.GetReportJobList(content.reportId))
                    {
                        try
                        {
                            if (logger.IsDebugEnabled)
                                logger.Debug(string.Format("Update Job {0} for report {1}", job.JobInfo.JobId, content.reportId));
                            // The job's XML is reloaded from storage before XMLData is read below,
                            // so the update works from the stored copy.
                            job.SetXML(job.GetXMLFromFile(p), false);

                            if (!job.IsSynchronous)
                            {
                                // Only asynchronous jobs that are Ready or Running are rewritten;
                                // jobs in any other status keep their old report XML.
                                if (job.JobInfo.Status == JobStatus.Ready || job.JobInfo.Status == JobStatus.Running)
                                {
                                    XmlDoc jobXml = new XmlDoc();
                                    jobXml.LoadXml(job.XMLData);
                                    SchedulerJob schedulerJob = new SchedulerJob(p);
                                    // The chained flag is true exactly when the job XML contains a
                                    // ChainedReport node.
                                    schedulerJob.LoadXml(job.XMLData, jobXml.GetNode("ChainedReport") != null, false);
                                    schedulerJob.UpdateReport(content, Config.TempDirectory, Config.BinDirectory, Config.ExportDirectory);

                                    // Have to update mainreport separately since the xml blob contains
                                    // exportoptions per export type
                                    job.UpdateFromMainReport(content.reportXml);
                                    // The main report is updated before UpdateReportAndSchedule
                                    // suspends, reloads and saves the job with the rebuilt
                                    // scheduler XML.
                                    UpdateReportAndSchedule(job, jobQueue, schedulerJob.Xml);
                                }
                            }
                        }
                        catch (Exception e) { log.Error("Exception thrown in UpdateReportThread", e); }
                        finally { if (job != null) job.FreeXml(); }
                    }

                    logger.Debug("Update Report Thread finished");
                }
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in UpdateReportThread", e);
                m_lastException = e;
            }
        }

        private void DeleteReportThread(object reportId)
        {
            // Unlike the update and rename threads, this one clears the PageInfo cache before
            // walking the jobs and opens no PageInfoActive scope.
            PageInfoCache.Clear();
            Log.SetThreadReportId("DeleteAllReports");
            try
            {
                JobQueue jobQueue = new JobQueue();
                foreach (Job job in jobQueue.GetReportJobList((string)reportId))
                {
                    try
                    {
                        if (!job.IsSynchronous)
                        {
                            // Only asynchronous Ready or Running jobs are killed; the result of
                            // KillJob is not checked, and other jobs of the report stay queued.
                            if (job.JobInfo.Status == JobStatus.Ready || job.JobInfo.Status == JobStatus.Running)
                                jobQueue.KillJob(job.JobInfo.JobId);
                        }
                    }
                    catch (Exception e) { log.Error("Exception thrown in DeleteReportThread", e); }
                    finally { if (job != null) job.FreeXml(); }
                }
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in DeleteReportThread", e);
                m_lastException = e;
            }
        }


        private void RenameReportThread(object reportObject)
        {
            Log.SetThreadReportId("RenameReport");
            try
            {
                // A direct cast, so a wrong argument type throws InvalidCastException, which the
                // outer catch logs and stores.
                ReportContent reportContent = (ReportContent)reportObject;
                log.Info("Rename report #" + reportContent.reportId + " to new name '" + reportContent.reportName + "'");

                using (PageInfoActive active = new PageInfoActive("RenameReportThread"))
                {
                    PageInfo p = active.PageInfo;
                    JobQueue jobQueue = new JobQueue();
                    // Iterate visits every queued job, and the lambda picks out the ones whose
                    // report id matches; each job has its own try, so one failure does not stop
                    // the walk.
                    jobQueue.Iterate(
                        job =>
                        {
                            try
                            {
                                if (job.JobInfo.ReportId == reportContent.reportId)
                                {
                                    SchedulerJob schedulerJob = new SchedulerJob(p);
                                    // The XML is loaded with the chained flag false, whatever the
                                    // job contains.
                                    schedulerJob.LoadXml(job.GetXMLFromFile(null), false, false);
                                    // The order is: set the name, store the XML, reload the job,
                                    // refresh the cached JobInfo XML, then save. Unlike
                                    // UpdateReportAndSchedule, no suspend is done, and status and
                                    // cache validity are left unchanged.
                                    schedulerJob.SetReportName(reportContent.reportName);
                                    job.SetXML(schedulerJob.Xml, false);
                                    job.ReloadJob();
                                    job.JobInfo.XMLData = schedulerJob.Xml;              //These updates save a call to the db that would
                                    job.JobInfo.ThinXML();                               //otherwise have to be made for these two pieces.
                                    job.Save();

                                    if (log.IsInfoEnabled)
                                        log.InfoFormat("RenameReport: Update report in queue: {0}", job.JobInfo.Name);
                                }
                            }
                            catch (Exception e) { log.Error("Exception thrown in RenameReportThread", e); }
                            finally { if (job != null) job.FreeXml(); }
                        });
                }
            }
            catch (Exception e)
            {
                log.Error("Exception thrown in RenameReportThread", e);
                m_lastException = e;
            }
        }

        /// <summary>
        /// Ensures that the assembly version matches the version of this/these API sources
        /// </summary>
        /// <param name="incomingVersion"></param>
        private void CheckVersion(Version incomingVersion)
        {
            if (incomingVersion == null)
            {
                // we don't check for versions compatibility for older
                // installations
                return;
            }
            // The incoming version is compared with the version reported for this running API.
            Version schedulerVersion = QuaneVo.Api.Common.Utilities.GetVersion();
            // CompareTo needs every component to match, so versions that differ only in the
            // revision still fail. A two-part version also differs from the same three-part
            // version ending in zero, because unset components compare lower.
            if (schedulerVersion.CompareTo(incomingVersion) != 0)
            {
                // Log error to event log.  ProgramStartup does not call Log4Net functions
                string msg = "Incompatible eQuaneVo API versions: Scheduler=" + schedulerVersion.ToString() + "  Incoming=" + incomingVersion.ToString() + "  Use Setup application to update all components";
                // The fatal entry is written before the throw. The calling method's catch then
                // usually turns the exception into its sentinel return value.
                EventLogger.LogFatal(log, msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Updates the report for a job, and updates the schedule.
        /// </summary>
        private void UpdateReportAndSchedule(Job job, JobQueue jobQueue, string xmlData)
        {
            // The job is suspended in the queue before its XML is replaced, reloaded and handed to
            // OnScheduleUpdate, in that order.
            jobQueue.SuspendJob(job);
            job.SetXML(xmlData, false);
            job.ReloadJob();
            job.OnScheduleUpdate();

            // A running job keeps Running; any other status, such as Completed or Immediate,
            // becomes Ready.
            if (job.JobInfo.Status != JobStatus.Running) //These updates save a call to the db that would
                job.JobInfo.Status = JobStatus.Ready;    //otherwise have to be made for these two pieces.

            job.JobInfo.XMLData = xmlData;               //We have already fetched this off the db, and it they changed
            job.JobInfo.ThinXML();                       //So, we might as well update it while we have control here.
            // Marking the cache invalid makes GetJobStatus report "Cache is not valid" for this
            // job afterwards.
            job.JobInfo.IsCacheValid = false;
            // The save comes after all in-memory fields have been changed, so the status, XML and
            // cache flag are persisted together.
            job.Save();

            if (log.IsInfoEnabled)
                log.InfoFormat("UpdateReport: Update report in queue: {0} (Job {1})", job.JobInfo.Name, job.JobInfo.JobId);
        }

        public LoggingLevel GetLoggingLevel()
        {
            // The value read is the threshold of the whole repository reached through the root
            // logger, not a level set on one logger.
            Level l = LogManager.GetRepository().GetLogger("Root").Repository.Threshold;
            if (l.Equals(Level.Debug))
                return LoggingLevel.debug;
            if (l.Equals(Level.Info))
                return LoggingLevel.info;
            if (l.Equals(Level.Warn))
                return LoggingLevel.warn;
            if (l.Equals(Level.Error))
                return LoggingLevel.error;
            // Levels without a mapping, such as Fatal, All or Off, are reported as unknown.
            return LoggingLevel.unknown;
        }

        public void SetLoggingLevel(LoggingLevel logLevel)
        {
            // Starting from the current threshold means that a value not handled by the switch,
            // such as unknown, writes the same threshold back unchanged.
            Level l = LogManager.GetRepository().GetLogger("Root").Repository.Threshold;

            switch (logLevel)
            {
                case LoggingLevel.debug:
                    l = Level.Debug;
                    break;
                case LoggingLevel.info:
                    l = Level.Info;
                    break;
                case LoggingLevel.warn:
                    l = Level.Warn;
                    break;
                case LoggingLevel.error:
                    l = Level.Error;
                    break;
            }

            // The new threshold applies to the whole default repository, including the class
            // logger log.
            LogManager.GetRepository().GetLogger("Root").Repository.Threshold = l;
        }
    }
}
