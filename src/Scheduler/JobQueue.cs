/*
 * Keeps the scheduler's in-memory list of jobs and answers the queries and changes made against
 * it, with a bridge to a queue service for web servers. All JobQueue instances share one static
 * jobList, and the methods that walk or change it lock that list, so calls from different threads
 * work on one consistent set. LoadQueue fills the list from the job XML files on disk. AddJob and
 * RemoveJob persist each change through Job.Save and Job.Delete. GetNextReadyJob hands the
 * scheduler its next job, and Flush and KillJob retire finished or cancelled ones. When a queue
 * service is configured, calls go through JobQueueMethod, while QueueApi and QueueApiJob rebuild a
 * job from XML on the service side and expose its parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Web;
using System.Web.Hosting;
using System.Security.Cryptography;
using System.Diagnostics;

using log4net;

using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Scheduler;

using NodaTime;

namespace QuaneVo.Api.Scheduler
{
    [Serializable]
    public class JobQueue {
        //////////////////////////
        // Jobs on the web server forward these methods onto the scheduler service
        //////////////////////////
        const String C_JOBQUEUE_FILE_NAME = "jobqueue.xml";

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so every JobQueue instance shares it; it is also the object the queue methods
        /// lock on.
        /// </summary>
        static JobList jobList = new JobList();

        public JobQueue() { }

        /// <summary>
        /// Logs the call and opens a PageInfoActive scope named after the method. It then invokes
        /// methodName on the configured queue service host with options as the only argument and
        /// returns the remote result as is.
        /// </summary>
        object CallSchedulerQueue(string methodName, string options) {
            log.Info(string.Format("Call QueueService Method={0} LoadAssemblyInExternalDomain:{1} PageInfoCacheId:{2}", methodName, Config.LoadAssemblyInExternalDomain, PageInfoCache.PageInfoCacheId));
            using (var p = new PageInfoActive("JobQueue.CallSchedulerQueue." + methodName))
            {
                return JobQueueMethod.GetSchedulerServiceObject(p.PageInfo).Invoke(methodName, options);
            }
        }

        /// <summary>
        /// Forwards only when a queue service is configured, passing this server's ServiceName as
        /// the argument; otherwise it does nothing.
        /// </summary>
        public void Start(PageInfo pageInfo) {
            if (UsingQueueService) // This is a webserver and we're using the queue service
                CallSchedulerQueue("Start", ServiceName);
        }

        /// <summary>
        /// Unlike the other members, this reads the count without taking the jobList lock.
        /// </summary>
        public int Count {
            get { return jobList.Count; }
        }

        public void AddJob(Job job) {
            lock (jobList) {
                if (log.IsInfoEnabled)
                    log.InfoFormat("New Job Scheduled of type '{0}' id {1}", job.JobInfo.Type, job.JobInfo.JobId);

                // The job is saved before it is added, so if Save throws, the job never enters the
                // in-memory list.
                job.Save();

                jobList.Add(job);

                // The synchronous run starts while the jobList lock is still held, so other
                // methods that lock jobList wait until RunJobSynchronous returns.
                if (job.IsSynchronous)
                {
                    // This is a blocking mechanism
                    SchedulerService.MainThread.RunJobSynchronous(job);                    
                }
            }
        }

        public void RemoveJob(Job job) {
            lock (jobList) {
                if (log.IsInfoEnabled)
                    log.InfoFormat("Removing Job {0} from job queue", job.JobInfo.JobId);

                // The in-memory entry goes first, then Delete removes the stored job. KillJob and
                // Flush call this while already holding the lock, which works because a C# lock
                // can be re-entered by the same thread.
                jobList.Remove(job);

                job.Delete();

                // This clears only the local parameter; the caller's reference is unchanged, which
                // is why KillJob can still log the job's name after removal.
                job = null;
            }
        }

        /// <summary>
        /// The RequestResult says which path was taken: missing job, running job stopped, finished
        /// job removed at once, or any other status marked Deleted so that Flush removes it later.
        /// </summary>
        public RequestResult KillJob(Guid argJobId) {
            lock (jobList) {
                // Passing false makes a missing id come back as null instead of throwing, and that
                // null maps to JobDoesNotExist.
                Job job = GetJob(argJobId, false);

                if (job == null)
                    return RequestResult.JobDoesNotExist;

                // Check if job is running
                switch (job.JobInfo.Status) {
                    case (JobStatus.Running):
                        // A WebReport job is stopped by cancelling its active execution, if one is
                        // registered under the job id; other job types have their worker thread
                        // aborted.
                        if (job.JobInfo.Type == "WebReport") {
                            IActiveExecution ae = ExecutionManager.GetActiveExecution(argJobId);
                            // The run's execution, an ExecuteReport or any other kind, is cancelled.
                            if (ae != null)
                                ae.Cancel();
                        }
                        if (job.JobInfo.Type != "WebReport") {
                            job.ActiveJobInfo.thread.Abort();
                        }
                        // The running job is set to UserAbort and stays in the list. The status is
                        // written to disk only for jobs that were not fetched from the queue
                        // service.
                        job.JobInfo.Status = JobStatus.UserAbort;
                        if (!job.GotFromQueueService)
                        {
                            job.Save();
                        }

                        if (log.IsInfoEnabled)
                            log.InfoFormat("Scheduled Job: '{0}' will be deleted upon completion of running job", job.JobInfo.Name);

                        return RequestResult.JobIsRunningWillDeleteOnCompletion;
                    case (JobStatus.Completed):
                    case (JobStatus.Deleted):
                    case (JobStatus.Transmitting):
                        // Completed, Deleted or Transmitting jobs leave both the list and storage
                        // at once.
                        RemoveJob(job);
                        if (log.IsInfoEnabled)
                            log.InfoFormat("Scheduled Job: '{0}' has been deleted", job.JobInfo.Name);

                        return RequestResult.JobInformationUpdated;
                    default:
                        // Any other status, such as Ready or Suspended, is only marked Deleted
                        // here; Flush removes the job once its flush time has passed.
                        job.JobInfo.Status = JobStatus.Deleted;
                        if (!job.GotFromQueueService)
                        {
                            job.Save();
                        }

                        if (log.IsInfoEnabled)
                            log.InfoFormat("Scheduled Job: '{0}' has been marked for deletion", job.JobInfo.Name);

                        return RequestResult.JobMarkedForDelete;
                }
            }
        }

        /// <summary>
        /// A linear scan returns the first job with the id. The lock is released before the
        /// not-found handling, so logging and the throw happen outside it.
        /// </summary>
        public Job GetJob(Guid argJobId, bool throwException = true) {
            lock (jobList) {
                foreach (Job j in jobList) {
                    if (j.JobInfo.JobId.Equals(argJobId))
                        return j;
                }
            }

            if (throwException) {
                log.Error(string.Format("Job ID: '{0}' not found in queue", argJobId));
                throw new ReportSchedulerException(ReportSchedulerExceptionType.JobDoesNotExist);
            } else {
                if (log.IsDebugEnabled) log.Debug(string.Format("Job ID: '{0}' not found in queue", argJobId));
                return null;
            }
        }

        /// <summary>
        /// Only a job that isn't running can be suspended; a running job is left unchanged and
        /// false is returned. Nothing is saved to disk here.
        /// </summary>
        public bool SuspendJob(Job job) {
            lock (jobList) {
                if (job.JobInfo.Status != JobStatus.Running) {
                    job.JobInfo.Status = JobStatus.Suspended;
                    return true;
                } else
                    return false;
            }
        }

        /// <summary>
        /// The lock keeps the change from interleaving with a scan of the list; like SuspendJob,
        /// this doesn't save the job.
        /// </summary>
        public void SetJobStatus(Job job, JobStatus status) {
            lock (jobList) {
                job.JobInfo.Status = status;
            }
        }

        /// <summary>
        /// The pick takes two passes. In the first, the first job in Immediate status wins
        /// outright, whatever its schedule or thread. Otherwise it takes the due Ready job with the
        /// earliest NextExecuteDate. Example: at 10:00, Ready jobs due at 09:00, 08:30 and 11:00
        /// give the 08:30 job. On a tie the first one found is kept, because the comparison is
        /// strict.
        /// </summary>
        public Job GetNextReadyJob(PageInfo pageInfo) {
            Job nextJob = null;

            lock (jobList) {
                //high priority for Immediate Running        
                foreach (Job j in jobList) {
                    if (j.JobInfo.Status == JobStatus.Immediate)
                        return j;
                }

                foreach (Job j in jobList) {
                    if (j.IsScheduleable && j.ActiveJobInfo.thread == null && j.JobInfo.Status == JobStatus.Ready && j.JobInfo.NextExecuteDate <= DateTime.Now) {
                        if (nextJob == null || j.JobInfo.NextExecuteDate < nextJob.JobInfo.NextExecuteDate)
                            nextJob = j;
                    }
                }

                if (nextJob != null)
                    return nextJob;
            }

            // A web server asks the queue service only when nothing local is ready. By then the
            // lock has been released, so the remote call doesn't hold up other queue operations.
            if (UsingQueueService)
            {
                // Get the next execution schedule from the queue
                object job = CallSchedulerQueue("GetNextExecuteJob", ServiceName);
                // The reply's string form is rebuilt into a Job by JobFactory; a null reply means
                // no job is ready.
                return (job != null) ? JobFactory.GetReportJob(job.ToString(), true) : null;
            }

            return null;
        }
        /// <summary>
        /// Rebuilds the list from scratch from every top-level .xml file in the working directory.
        /// Each file is handled in its own try block, so one bad file is logged and skipped without
        /// stopping the rest.
        /// </summary>
        public void LoadQueue(PageInfo pageInfo) {
            // Importing jobs from Disk
            lock (jobList) {
                jobList.Clear();

                foreach (string file in Directory.GetFiles(Config.WorkingDirectory, "*.xml", SearchOption.TopDirectoryOnly)) {
                    log.Info("LoadQueue: Load File '" + file + "'");
                    try {
                        using (PageInfoActive pa = new PageInfoActive("JobQueue.LoadQueue")) {
                            SchedulerJob schedulerJob = new SchedulerJob(pa.PageInfo);
                            schedulerJob.LoadFn(file, true);
                            // A synchronous job that had not completed has its file deleted and is
                            // not listed, so it is not run again.
                            if (schedulerJob.ScheduleInfo.IsSynchronous && schedulerJob.JobInfo.Status != JobStatus.Completed)
                            {
                                File.Delete(file);
                                continue;
                            }
                            // A file with no JobInfo is treated as a WebReport job.
                            Job job = JobFactory.CreateJob(schedulerJob.JobInfo == null ? "WebReport" : schedulerJob.JobInfo.Type, schedulerJob.Xml, false);
                            // The file name without its extension must be a GUID. Any other name
                            // throws here, lands in the catch, and the job isn't added.
                            Guid jobId = new Guid(System.IO.Path.GetFileNameWithoutExtension(file));
                            // The file name is taken as the authority: if the loaded id differs,
                            // it is overwritten and the job is saved again.
                            if (job.JobInfo.JobId != jobId)
                            {
                                // should be already set. For some reason, not loaded properly from file
                                job.JobInfo.JobId = jobId;
                                job.Save();
                            }
                            jobList.Add(job);
                            job.FreeXml();
                        }
                    } catch (Exception ex) {
                        log.Error(string.Format("Error loading JobFn: {0}", file), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Clean up all jobs
        /// </summary>
        /// <returns> the count of jobs thats being flushed</returns>
        public int Flush(wrScheduleManagerViewLevel viewLevel, string companyId, string userId) {
            // Runs the zero-time flush twice, once for asynchronous and once for synchronous jobs,
            // and adds the two counts.
            return Flush(0, false, viewLevel, companyId, userId) + Flush(0, true, viewLevel, companyId, userId);
        }

        /// <summary>
        /// Clean up jobs to be flushed based on time setting
        /// </summary>
        /// <returns> the count of jobs thats being flushed</returns>
        public int Flush(int flushTime, bool isSynchronous, wrScheduleManagerViewLevel viewLevel = wrScheduleManagerViewLevel.All, string companyId = null, string userId = null) {
            // Candidates are collected first and removed after the scan, so the list isn't changed
            // while it is being enumerated.
            List<Job> jobsToDelete = new List<Job>();

            lock (jobList) {
                foreach (Job j in jobList) {
                    if (j.IsSynchronous == isSynchronous && (j.JobInfo.Status == JobStatus.Completed || j.JobInfo.Status == JobStatus.Deleted || j.JobInfo.Status == JobStatus.Transmitting)) {
                        if (IsUserViewable(j.JobInfo.CompanyId, j.JobInfo.UserId, viewLevel, companyId, userId)) {
                            int flushTimeInSecond = 0;
                            // A flushTime of 0 means a short grace period instead of hours: 300
                            // seconds for Transmitting jobs and 30 for the rest. A nonzero
                            // flushTime counts whole hours with no extra seconds. Example: a
                            // Completed job last run at 10:00 is removed after 10:00:30 with
                            // flushTime 0, or after 12:00 with flushTime 2. A Transmitting job
                            // with flushTime 0 is removed after 10:05.
                            if (flushTime == 0) {
                                flushTimeInSecond = j.JobInfo.Status == JobStatus.Transmitting ? 300 : 30;
                            }

                            DateTime now = DateTime.Now;
                            //jobDate = Local Date Time
                            var jobDate = j.JobInfo.LastExecuteDate.AddHours(flushTime);
                            if (now > jobDate.AddSeconds(flushTimeInSecond)) {
                                jobsToDelete.Add(j);
                            } else {
                                // A SendEmailJob started by a BatchReport is removed even before
                                // its time is up.
                                if (j.JobInfo.Type == "SendEmailJob" && j.JobInfo.InitType == "BatchReport") {
                                    //In rare cases, a BatchReport SendEmailJOb might be stuck in Running, since there is no way to distinguish if DiskJob finished complete, so force remove the SenDemailJob
                                    jobsToDelete.Add(j);
                                }
                            }
                        }
                    }
                }

                // RemoveJob locks jobList again, which the same thread may do while already
                // holding it.
                foreach (Job j in jobsToDelete)
                    RemoveJob(j);
            }
            return jobsToDelete.Count;
        }

        /// <summary>
        /// Collects jobs that run the given report either as their main report or as one of their
        /// embedded reports. The continue and break make sure each job is added at most once.
        /// </summary>
        public List<Job> GetReportJobList(string reportId) {
            List<Job> list = new List<Job>();

            lock (jobList) {
                foreach (Job j in jobList) {
                    // This logs every job at Info level on each call, so the log output grows with
                    // the queue size.
                    log.Info(string.Format("Checking {0} with id #{1} containing report #{2}", j.JobInfo.Type, j.JobInfo.JobId, j.JobInfo.ReportId));
                    if (j.DoesJobRunReports) {
                        if (j.JobInfo.ReportId == reportId) {
                            list.Add(j);
                            continue;
                        }

                        foreach (string embReportId in j.JobInfo.EmbeddedReportIds) {
                            if (embReportId == reportId) {
                                list.Add(j);
                                break;
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The callback runs while the jobList lock is held, so a slow callback holds up every
        /// other queue operation that locks the list.
        /// </summary>
        public void Iterate(Action<Job> callback) {
            lock (jobList) {
                foreach (Job j in jobList) {
                    callback(j);
                }
            }
        }

        /// <summary>
        /// Get list of cache based on report id
        /// </summary>
        /// <returns> the cache jobs list thats being connected</returns>
        public List<string> GetJobCacheList(bool checkViewLevel, string reportId, string companyId, string userId) {
            // With neither a company nor a user given, there is nothing to compare against.
            // Visibility checks are then turned off and every matching cache job is returned.
            if (string.IsNullOrEmpty(companyId) && string.IsNullOrEmpty(userId))
                checkViewLevel = false;
            if (log.IsDebugEnabled)
                log.Debug(string.Format("GetJobCacheList({0}, {1}, {2} {3}", checkViewLevel, reportId, companyId, userId));

            lock (jobList) {
                List<string> cachedJobsList = new List<string>();
                foreach (Job j in jobList) {
                    // Only WebReportJob entries for this report that are marked as execution
                    // caches qualify.
                    if (j is WebReportJob && j.JobInfo.ReportId == reportId && j.JobInfo.IsExecutionCache) {
                        // Only Ready or Running cache jobs count; finished or deleted ones are
                        // ignored.
                        if (j.JobInfo.Status == JobStatus.Ready || j.JobInfo.Status == JobStatus.Running) {
                            // Each job's own CacheVisibility, not a view level from the caller,
                            // decides who may see it.
                            if (checkViewLevel && !IsUserViewable(j.JobInfo.CompanyId, j.JobInfo.UserId, j.JobInfo.CacheVisibility, companyId, userId)) {
                                if (log.IsDebugEnabled)
                                    log.Debug(string.Format("Found a cache job {0} but the user has no rights to it", j.JobInfo.JobId));
                            } else {
                                if (log.IsDebugEnabled)
                                    log.Debug(string.Format("Found a cache job {0}", j.JobInfo.JobId));
                                // The result holds each job's XML as read by GetXMLFromFile, not
                                // the Job objects.
                                cachedJobsList.Add(j.GetXMLFromFile(null));
                            }
                        }
                    }
                }
                return cachedJobsList;
            }
        }

        /// <summary>
        /// Get job status list for a user
        /// </summary>
        /// <returns>job status list</returns>
        public List<JobInfo> GetJobStatusList(bool checkViewLevel, wrScheduleManagerViewLevel viewLevel, string companyId, string userId, bool emailJobsOnly, bool etlJobsOnly) {
            lock (jobList) {
                List<JobInfo> jobInfoList = new List<JobInfo>();
                foreach (Job j in jobList) {
                    // Filters apply in order. Synchronous jobs, and disk jobs whose parent is
                    // synchronous, are never listed. emailJobsOnly keeps only SendEmailJob
                    // entries. ETL jobs appear only when etlJobsOnly is true, and then nothing
                    // else does. checkViewLevel applies the company and user visibility test.
                    if (j.IsSynchronous)
                        continue;
                    if (j is DiskJob && ((DiskJob)j).IsParentJobSynchronous)
                        continue;
                    if (emailJobsOnly && !(j is SendEmailJob))
                        continue;
                    if (!etlJobsOnly && j is EtlJob)
                        continue;
                    if (etlJobsOnly && !(j is EtlJob))
                        continue;
                    if (checkViewLevel && !IsUserViewable(j.JobInfo.CompanyId, j.JobInfo.UserId, viewLevel, companyId, userId))
                        continue;

                    // Progress is reset on the job's JobInfo on each call and filled in only for a
                    // WebReport with a LocalExecution. If reading the phase percentage throws, the
                    // job is listed with 0.
                    j.JobInfo.PercentComplete = 0;
                    if (j.JobInfo.Type == "WebReport") {
                        LocalExecution le;
                        if ((le = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, j.JobInfo.JobId) as LocalExecution) != null) {
                            try {
                                j.JobInfo.PercentComplete = le.PercentageOfPhase;
                            } catch {
                            }
                        }
                    }

                    jobInfoList.Add(j.JobInfo);
                }
                return jobInfoList;
            }
        }

        /// <summary>
        /// User level needs both company and user ids to match, Company level only the company id,
        /// and any other value allows the job. Example: a job of company A, user u1 is hidden from
        /// A/u2 at User level but visible to A/u2 at Company level.
        /// </summary>
        bool IsUserViewable(string jobCompanyId, string jobUserId, wrScheduleManagerViewLevel viewLevel, string companyId, string userId) {
            switch (viewLevel) {
                case (wrScheduleManagerViewLevel.User):
                    return (jobCompanyId == companyId && jobUserId == userId);
                case (wrScheduleManagerViewLevel.Company):
                    return (jobCompanyId == companyId);
                default: // All
                    return true;
            }
        }

        /// <summary>
        /// Applies the same rule as the overload above, keyed on a job's cache visibility instead
        /// of the schedule manager view level.
        /// </summary>
        bool IsUserViewable(string jobCompanyId, string jobUserId, wrCacheVisibility viewLevel, string companyId, string userId) {
            switch (viewLevel) {
                case (wrCacheVisibility.User):
                    return (jobCompanyId == companyId && jobUserId == userId);
                case (wrCacheVisibility.Company):
                    return (jobCompanyId == companyId);
                default: // All
                    return true;
            }
        }

        /// <summary>
        /// Reads the value of the config parameter whose id child equals paramName. An empty string
        /// means the parameter or its value node is missing.
        /// </summary>
        string GetParameterValue(XmlDoc xmlDoc, string paramName) {
            XmlNode nodeVal = xmlDoc.DocumentElement.SelectSingleNode(String.Format("config/parameter[id='{0}']/value", paramName));
            if (nodeVal == null) return "";
            return nodeVal.InnerText;
        }

        /// <summary>
        /// Uses the same due test as the second pass of GetNextReadyJob, so Immediate jobs are not
        /// counted unless they also pass that test.
        /// </summary>
        public int GetScheduledJobCount() {
            //True count
            int count = 0;
            lock (jobList) {
                foreach (Job j in jobList) {
                    if (j.IsScheduleable && j.ActiveJobInfo.thread == null && j.JobInfo.Status == JobStatus.Ready && j.JobInfo.NextExecuteDate <= DateTime.Now)
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Counts synchronous jobs that are currently running.
        /// </summary>
        public int GetSyncronousJobCount() {
            int count = 0;
            lock (jobList) {
                foreach (Job j in jobList) {
                    if (j.IsSynchronous && j.JobInfo.Status == JobStatus.Running)
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Writes at Info level and prefixes the message with the managed heap size in bytes, as GC
        /// reports it without forcing a collection.
        /// </summary>
        void LogDebug(string msg) {
            if (log.IsInfoEnabled) {
                log.Info(GC.GetTotalMemory(false).ToString() + ": " + msg);
            }
        }

        //======================================================
        // static queue Service

        public static bool UsingQueueService {
            // A blank or whitespace-only QueueService setting means this process handles jobs
            // itself.
            get {
                return !String.IsNullOrWhiteSpace(Config.QueueService);
            }
        }

        public static string ServiceName {
            get {
                // Identifies this server by machine name and port; for example, HOST1 on port 8080
                // gives HOST1:8080.
                return string.Format("{0}:{1}", Environment.MachineName, Config.Port);
            }
        }

        public static void SaveJobToQueueService(PageInfo pageInfo, SchedulerJob schedulerJob) {
            log.Info(string.Format("SaveJob: Call QueueService LoadAssemblyInExternalDomain:{0} PageInfoCacheId:{1}", Config.LoadAssemblyInExternalDomain, PageInfoCache.PageInfoCacheId));

            // Routes the request to the server which contains the scheduler service
            JobQueueMethod.GetSchedulerServiceObject(pageInfo).Invoke("SaveJob", schedulerJob.Xml);
        }
    }

    /// <summary>
    /// A thin wrapper around a MethodObject bound to one host. The factories create a new one for
    /// each call, and Dispose only drops the reference.
    /// </summary>
    public class JobQueueMethod : IDisposable
    {
        PageInfo pageInfo;
        QuaneVo.Api.Data.MethodObject method;

        public JobQueueMethod(PageInfo pageInfo, string host, bool LoadAssemblyInExternalDomain)
        {
            this.pageInfo = pageInfo;
            this.method = QuaneVo.Api.Data.MethodObject.GetMethod(pageInfo, host, LoadAssemblyInExternalDomain);
        }

        public object Invoke(string methodName, params object[] param)
        {
            return method.Invoke2(methodName, param);
        }

        public bool IsMethod(string name)
        {
            return method.IsMethod(name);
        }

        public void TestConnection()
        {
            method.TestConnection(false);
        }

        public static JobQueueMethod GetSchedulerServiceObject(PageInfo pageInfo)
        {
            // Targets the host that Config names as the queue service.
            return new JobQueueMethod(pageInfo, Config.QueueService, Config.LoadAssemblyInExternalDomain);
        }
        public static JobQueueMethod GetWebSiteObject(PageInfo pageInfo)
        {
            // Targets the scheduler queue service named in the page's setup data, using the
            // system-wide setting for external assembly loading.
            return new JobQueueMethod(pageInfo, pageInfo.SetupData.General.SchedulerQueueService, SystemConfiguration.LoadAssemblyInExternalDomain);
        }

        public void Dispose()
        {
            method = null;
        }
    }

    public class QueueApi
    {
        //==================================================
        // Queue Server API entrypoints
        public static QueueApiJob GetJob(string jobXml)
        {
            // Marks the process as the queue service before the job is built. The flag is not
            // reset here, so it stays set afterwards.
            PageInfo.IsSchedulerQueueService = true;
            using (new PageInfoActive("QueueApi.QueueApiJob"))
            {
                return new QueueApiJob(JobFactory.GetReportJob(jobXml, false));
            }
        }
    }

    /// <summary>
    /// A service-side view of one Job. Most properties read through a SchedulerJob rebuilt from the
    /// job's XML, and the setters write the changed XML back with SetXML.
    /// </summary>
    public class QueueApiJob
    {
        Job job;
        PageInfo pageInfo; 
        public PageInfo LocalPageInfo
        {
            get
            {
                // On first use, falls back to a PageInfo from PageInfoCache and keeps it.
                return pageInfo ?? (pageInfo = PageInfoCache.GetPageInfo(true));
            }
            set
            {
                pageInfo = value;
            }
        }

        public QueueApiJob(Job job)
        {
            this.job = job;
        }

        public Job Job
        {
            get
            {
                return job;
            }
        }

        public Type JobType
        {
            get
            {
                return job.GetType();
            }
        }

        public string JobId
        {
            get
            {
                return job.JobInfo.JobId.ToString();
            }
        }

        public string ReportId
        {
            get
            {
                return job.JobInfo.ReportId;
            }
        }

        public DateTime NextExecuteDate
        {
            get
            {
                DateTime dt = job.JobInfo.NextExecuteDate;
                // An unset date, DateTime.MinValue, is reported as 1 January 1900 instead.
                return (dt == DateTime.MinValue) ? new DateTime(1900, 1, 1) : dt;
            }
        }

        public JobStatus Status
        {
            get
            {
                return job.JobInfo.Status;
            }
            set
            {
                job.JobInfo.Status = value;
            }
        }

        public string ReportName
        {
            get
            {
                // Each read parses the job XML again through GetSchedulerJob, so repeated property
                // reads repeat that work.
                return GetSchedulerJob().ReportName;
            }
            set
            {
                // The change goes through a fresh SchedulerJob and the whole XML is written back.
                // ConfigXml and ScheduleXml use the same read-modify-write pattern.
                SchedulerJob sj = GetSchedulerJob();
                sj.ReportName = value;
                job.SetXML(sj.Xml, false);
            }
        }

        public string ScheduleName
        {
            get
            {
                return job.JobInfo.Name;
            }
        }

        public wrReportType? ReportType
        {
            get
            {
                return GetSchedulerJob().ScheduleInfo.ReportType;
            }
        }

        public string ConfigXml
        {
            get
            {
                return GetSchedulerJob().ConfigXml;
            }
            set
            {
                SchedulerJob sj = GetSchedulerJob();
                sj.ConfigXml = value;
                job.SetXML(sj.Xml, false);
            }
        }

        public string ReportXml
        {
            get
            {
                return GetSchedulerJob().ReportXml;
            }
        }

        public void UpdateReportXml(string reportId, string reportXml, bool isChild = false)
        {
            logger.Info(string.Format("Update Report Xml for report {0}, isChild:{1}", reportId, isChild));
            // For a main report, job metadata such as the embedded report ids is refreshed from
            // the new XML first; a child report skips that step.
            if (!isChild)
            {
                job.UpdateFromMainReport(reportXml);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug(string.Format("Update JobInfo , there are now {0} embedded reports",
                                               job.JobInfo.EmbeddedReportIds.Count));
                }
            }
            // Loading with the report content is required so the report can be replaced inside the
            // scheduler XML. The current working directory is passed for all three directory
            // arguments, and the result is written back to the job.
            SchedulerJob sj = GetSchedulerJob(true);
            sj.UpdateReport(new ReportContent(reportId, null, reportXml), Environment.CurrentDirectory,
                            Environment.CurrentDirectory, Environment.CurrentDirectory);
            job.SetXML(sj.Xml, false); 

        }

        static Logger logger = Log.GetLogger("Lanvalin Logger");

        public ReportContent GetChildReport(string reportId)
        {
            return GetSchedulerJob().GetChildReport(reportId);
        }

        public string ScheduleXml
        {
            get
            {
                return GetSchedulerJob().ScheduleXml;
            }
            set
            {
                SchedulerJob sj = GetSchedulerJob();
                sj.ScheduleXml = value;
                job.SetXML(sj.Xml, false);
            }
        }

        public string JobInfoXml
        {
            get
            {
                return job.JobInfo.GetXml();
            }
            set
            {
                job.JobInfo.LoadXml(value, false);
            }
        }

        public string Xml
        {
            get
            {
                return job.GetCurrentXml();
            }
            set
            {
                job.SetXML(value, false);
            }
        }

        public string JobListXml
        {
            get
            {
                return job.JobInfo.XMLData;
            }
        }

        //==================================================
        public void SetDelete()
        {
            // Only Ready or Running jobs get the kill status; others are left unchanged.
            if (job.JobInfo.Status == JobStatus.Ready || job.JobInfo.Status == JobStatus.Running)
            {
                job.SetKillStatus();
            }
        }

        //==================================================
        public void SetFlush(int flushTime, string viewLevel, string companyId, string userId)
        {
            // Unlike JobQueue.Flush, no grace seconds are added, and the job is only marked
            // Removed, not deleted. Example: a job last run at 10:00 with flushTime 1 is marked
            // after 11:00; with flushTime 0 it is marked as soon as the time passes its last run.
            if (job.JobInfo.Status == JobStatus.Completed || job.JobInfo.Status == JobStatus.Deleted || job.JobInfo.Status == JobStatus.Transmitting)
            {
                if (IsUserViewable(viewLevel, companyId, userId))
                {
                    if (DateTime.Now > job.JobInfo.LastExecuteDate.AddHours(flushTime))
                    {
                        this.Status = JobStatus.Removed;
                    }
                }
            }
        }

        public bool IsUserViewable(string viewLevel, string companyId, string userId)
        {
            wrScheduleManagerViewLevel _viewLevel;
            // A null view level means All. Otherwise the name goes through Enum.Parse, which is
            // case-sensitive and throws ArgumentException for an unknown name.
            if (viewLevel == null)
                _viewLevel = wrScheduleManagerViewLevel.All;
            else
                _viewLevel = (wrScheduleManagerViewLevel)Enum.Parse(typeof(wrScheduleManagerViewLevel), viewLevel);

            switch (_viewLevel)
            {
                case (wrScheduleManagerViewLevel.User):
                    return (this.job.JobInfo.CompanyId == companyId && this.job.JobInfo.UserId == userId);
                case (wrScheduleManagerViewLevel.Company):
                    return (this.job.JobInfo.CompanyId == companyId);
                default: // All
                    return true;
            }
        }

        SchedulerJob GetSchedulerJob(bool loadReport = false)
        {
            SchedulerJob schedulerJob = new SchedulerJob(LocalPageInfo);
            schedulerJob.LoadXml(job.XMLData, loadReport, false);
            // The JobInfo parsed from the XML is replaced by the live one, so status and other
            // in-memory changes take precedence over what the XML says.
            schedulerJob.JobInfo = job.JobInfo;
            return schedulerJob;
        }
    }
}
