using System;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Scheduler;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Execute;
using System.Linq;
using QuaneVo.Api.Export;

namespace QuaneVo.Api.Execute
{
    /// <summary>
    /// Hands an execution to a remote scheduler host and reaches the running job there by host
    /// index and job id.
    /// </summary>
    public class ActiveRemoteExecution : RemoteExecution, IActiveExecution
    {
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// The job to utilize as base.
        /// If this is not empty, then this is a re-execution of an existing execution.
        /// The base job will be added for retention according to that executions expiry length
        /// </summary>
        private Guid baseJob = Guid.Empty;

        internal ActiveRemoteExecution()
        {
        }

        public ActiveRemoteExecution(PageInfo pageInfo, ActiveLocalExecution execute)
            : base(pageInfo, execute.Id, execute.Name, execute.ExportType)
        {
            this.pageInfo = pageInfo;
            // A re-execution of a remote run reuses that run's job, host and cache job.
            if (execute is ExecuteReportAsReExecute && ((ExecuteReportAsReExecute)execute).BaseExecute is RemoteExecution)
            {
                RemoteExecution remoteExec = (RemoteExecution)((ExecuteReportAsReExecute)execute).BaseExecute;
                baseJob = remoteExec.RemoteJobId;
                RemoteHostIdx = remoteExec.RemoteHostIdx;
                CacheJobId = remoteExec.CacheJobId;
            }

            // check for scenario where we need to resume another remote executions data pull
            if (execute.ReportObject.ResumeDataPull)
            {
                // The cast throws if the stored execution for this id is not a RemoteExecution.
                RemoteExecution remoteExec = (RemoteExecution)ExecutionManager.GetExecution(pageInfo, execute.Id);
                baseJob = remoteExec.RemoteJobId;
                RemoteHostIdx = remoteExec.RemoteHostIdx;
            }

            // Custom is read after PrepareProcess so it holds whatever that step sets.
            execute.PrepareProcess();
            Custom = execute.Custom;
        }

        public wrExecuteReturnValue ExecuteSync(bool isLowPriority)
        {
            //Remote hosts do not execute sync
            throw new NotImplementedException("Remote executions cannot execute sync");
        }

        bool isCanceled = false;
        public bool ExecuteAsync(bool isLowPriority, String sessionId)
        {
            using (new PageInfoActive(pageInfo, "ActiveRemoteExecution.ExecuteAsync"))
            {
                // create a new report parameter collection with runtime values so we can restore repository after 
                ParameterCollection tempParameters = new ParameterCollection();

                // Keeps a copy of the setup parameters before runtime values are copied over them.
                tempParameters.Copy(pageInfo.SetupData.Parameters);

                if (pageInfo.Report != null)
                {
                    pageInfo.SetupData.Parameters.CopyValues(pageInfo.Report.ExecParameters);
                    pageInfo.Report.ExportType = ExportType;
                    IsVisualizationReport = pageInfo.Report.IsVisualizationReport;
                }
                else
                {
                    pageInfo.ReportObjectFactory.Active.ExportType = ExportType;
                }

                ReportSchedule toSchedule = new ReportSchedule(pageInfo);

                ReportScheduleInfoOnce scheduleInfo = (ReportScheduleInfoOnce)toSchedule.CreateScheduleInfo(ReportScheduleInfo.RecurrencePatternType.Once, true);

                scheduleInfo.SendReportInEmail = false;
                scheduleInfo.OncePattern = ReportScheduleInfo.OncePatternType.Immediately;
                scheduleInfo.IsSynchronous = true;
                scheduleInfo.IsTopPriority = true;
                scheduleInfo.ScheduleName = "Synchronous";
                scheduleInfo.TempUrl = pageInfo.SetupData.TempUrl;
                scheduleInfo.UrlScheme = pageInfo.SetupData.UrlScheme;

                string jobId;
                ReportScheduler sched = new ReportScheduler(pageInfo, true);

                // A cache execution runs against the cached job; if no cache is found the report
                // falls back to a normal run.
                if (!PageInfo.IsSchedulerService && pageInfo.Report != null && pageInfo.Report.UseCacheExecution)
                {
                    SchedulerJob cacheInfo = sched.GetInfoForCacheJob(pageInfo.Report.Id, pageInfo.SetupData.Parameters.GetValue("companyId"), pageInfo.SetupData.Parameters.GetValue("userId"), false);
                    if (cacheInfo != null)
                    {
                        baseJob = cacheInfo.JobInfo.JobId;
                        RemoteHostIdx = cacheInfo.HostIdx;
                        logger.Info(String.Format("Starting Cache Execution of job {0} on host {1}", baseJob, RemoteHostIdx));
                    }
                    else
                    {
                        logger.Info("Unable to locate the cache for execution");
                        pageInfo.Report.UseCacheExecution = false;
                    }
                }

                // With a base job the new job runs against that job's host; otherwise the
                // scheduler chooses the host and returns it.
                if (baseJob != Guid.Empty)
                {
                    sched.AddSynchronousReport(toSchedule, baseJob, RemoteHostIdx, out jobId);
                }
                else
                {
                    int outHostIdx;
                    sched.AddReport(toSchedule, out jobId, out outHostIdx);
                    RemoteHostIdx = outHostIdx;
                }
                pageInfo.SetupData.Parameters.CopyValues(tempParameters);
                // Throws if the scheduler returns a job id that is not a valid Guid.
                RemoteJobId = new Guid(jobId);

                // we are done
                if (pageInfo.SetupData.General.IsWebFarmSupport)
                {
                    Save(pageInfo);
                }
                return true;
            }
        }

        /// <summary>
        /// Determines if rhe execution was canceled
        /// </summary>
        public bool IsCanceled
        {
            get
            {
                return isCanceled;
            }
        }

        /// <summary>
        /// Cancels an active execution
        /// </summary>
        public void Cancel()
        {
            using (new PageInfoActive(pageInfo, "ActiveRemoteExecution.Cancel"))
            {
                // The flag is set before the remote kill, so IsCanceled is true even if the kill
                // call throws.
                isCanceled = true;
                ReportScheduler sched = new ReportScheduler(pageInfo, true);
                sched.KillJob(RemoteHostIdx, RemoteJobId);
            }
        }

        /// <summary>
        /// Gets the Execution status
        /// </summary>
        public override ExecuteStatusData GetStatus()
        {
            using (new PageInfoActive(pageInfo, "ActiveRemoteExecution.Transmit"))
            {
                ReportScheduler sched = new ReportScheduler(pageInfo, true);
                return sched.GetJobStatus(RemoteHostIdx, RemoteJobId);
            }
        }

        /// <summary>
        /// Transmits data elements from where execution is occuring to this instance.
        /// </summary>
        public void Transmit(PageInfo pageInfo)
        {
            // The transfer uses this execution's own pageInfo; the pageInfo passed in is used only
            // for completion.
            using (new PageInfoActive(this.pageInfo, "ActiveRemoteExecution.Transmit"))
            {
                ReportScheduler sched = new ReportScheduler(this.pageInfo, true);
                sched.WriteJobExportData(this.RemoteHostIdx, this.RemoteJobId, this, IsVisualizationReport);
            }
            // Completion runs after the export data has been written here.
            ExecutionManager.ConvertToComplete(pageInfo, this);
            Utilities.CollectGarbage();
        }

        #region Per Client-Request
        /// <summary>
        /// Gets the meta content page from the remote site
        /// </summary>
        public string GetMetaContent()
        {
            using (new PageInfoActive(pageInfo, "ActiveRemoteExecution.GetMetaContent"))
            {
                ReportScheduler sched = new ReportScheduler(pageInfo, true);
                return sched.GetMetaContent(RemoteHostIdx, RemoteJobId);
            }
        }
        /// <summary>
        /// gets a page from the remote site 
        /// </summary>
        /// <param name="startPageNum">from page number</param>
        /// <param name="endPageNum">to end page number</param>
        /// <returns>a string representation of the page test.</returns>
        public string GetPage(int startPageNum, int endPageNum = -1)
        {
            using (new PageInfoActive(pageInfo, "ActiveRemoteExecution.GetPage"))
            {
                ReportScheduler sched = new ReportScheduler(pageInfo, true);
                return sched.GetPage(RemoteHostIdx, RemoteJobId, startPageNum, endPageNum);
            }
        }
        /// <summary>
        /// Gets the chunks contained within the start and end chunk numbers provided
        /// </summary>
        /// <param name="startChunkNum">the chunk number of the first chunk send</param>
        /// <param name="endChunkNum">the chunk number of the last chunk sent</param>
        public string GetJsonChunks(int startChunkNum, int endChunkNum = -1)
        {
            using (new PageInfoActive(pageInfo, "ActiveRemoteExecution.GetJsonChunks"))
            {
                ReportScheduler sched = new ReportScheduler(pageInfo, true);
                return sched.GetJsonChunks(RemoteHostIdx, RemoteJobId, startChunkNum, endChunkNum);
            }
        }
        #endregion
    }
}
