/*
 * Runs one scheduled ETL report and loads its output into a database table, either once or once
 * per tenant. The schedule XML is loaded through SchedulerJob, which also sets the scheduleInfo
 * field used by every later step. If the report defines an OnEtlExecuteStart server event, that
 * event may stop the run or fill a tenant collection. For each tenant, the shared setup data is
 * repointed at that tenant's data sources and target object before the report is run and exported
 * by EtlJobExport. Each export success message goes into a shared list, and the finally block
 * emails that list after the last execution.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Etl;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Scheduler
{
    /// <summary> Etl job execution</summary>
    public class EtlJob : WebReportJob
    {
        #region constructor

        /// <summary>constructor</summary>
        /// <param name="xmlData">xml data to initialize job</param>
        /// <param name="createNewJobId">true to create new job id</param>
        /// <param name="gotFromQueueService">true if job is executing from queue service</param>
        public EtlJob(string xmlData, bool createNewJobId = true, bool gotFromQueueService = false) :
            base(xmlData, createNewJobId, gotFromQueueService)
        {
            // Set specific job type
            JobInfo.Type = nameof(EtlJob);
        }

        #endregion

        #region public

        /// <summary>is job scheduleable?</summary>
        public override bool IsScheduleable
        {
            get
            {
                return true;
            }
        }

        /// <summary>is job suspendable?</summary>
        public override bool IsSuspendable
        {
            get
            {
                return false;
            }
        }

        /// <summary>is job top priority</summary>
        public override bool IsTopPriority
        {
            get
            {
                return true;
            }
        }

        /// <summary>is job synchronous</summary>
        public override bool IsSynchronous
        {
            get
            {
                return false;
            }
        }

        /// <summary>is job ok for reExecute</summary>
        public override bool IsOkForReExecute
        {
            get
            {
                return false;
            }
        }

        /// <summary>is job execution cachable</summary>
        public override bool IsExecutionCache
        {
            get
            {
                return false;
            }
        }

        /// <summary>is job abendable</summary>
        protected override bool IsAbendable
        {
            get
            {
                // Depends on configuration; SetResultStatus reads it to decide whether a thrown
                // exception or report load errors mark the job Abended or leave it Ready.
                return Config.AbendUponReportError;
            }
        }

        /// <summary>execute job</summary>
        /// <returns>true if executed</returns>
        public override bool Execute()
        {
            // Filled by ExecuteReportInstance with one message per successful export and emailed
            // in the finally block. Tenants that finished before a later failure or exception are
            // still reported.
            List<string> tenantMsgs = new List<string>();

            // Execute Report and send email results
            try
            {
                // Info message if configured
                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("Execute EtlJob {1} {0}", JobInfo.Name, JobInfo.JobId);
                }

                // Instantiate new schedulerJob with current pageInfo
                SchedulerJob schedulerJob = new SchedulerJob(pageInfo);

                // Load XML data for this job
                schedulerJob.LoadXml(XMLData, Config.TempDirectory, Config.BinDirectory, Config.ExportDirectory, this);
                // scheduleInfo must be assigned here, before ExecuteReportInstance,
                // SetResultStatus and SendEmailMsg read it. This includes the early return just
                // below.
                scheduleInfo = schedulerJob.ScheduleInfo;

                // The tenant loop sets this object's ObjectName before each export. EtlJobExport
                // looks the ETL object up again by the same name in the same setup data.
                QuaneVo.Api.Data.EtlJobObject etlObject = schedulerJob.PageInfo.SetupData.EtlObjects.GetItem(scheduleInfo.EtlName);

                // After LoadXml, any result other than Success means loading already ended
                // the run. Only Success means the report is ready to execute.
                if (schedulerJob.ExecuteResult != wrExecuteReturnValue.Success)
                {
                    // Maps the load result to a job status. The finally block still updates the
                    // execute date and count.
                    SetResultStatus(schedulerJob);
                    return false;
                }
                // Only the first pass through the tenant loop sees true; the clear-data choice
                // depends on it.
                bool firstTenant = true; 
                if (schedulerJob.Report.ServerEvents.IsEventDefined(ServerEventType.OnEtlExecuteStart))
                {
                    EtlTenantCollection tenants = new EtlTenantCollection(schedulerJob.PageInfo, scheduleInfo.EtlName);
                    // The event receives the tenant collection and may fill it. The result is read
                    // as a nullable bool, so a missing or non-boolean result gives null and does
                    // not stop the run.
                    bool? result = schedulerJob.Report.ServerEvents.Execute(ServerEventType.OnEtlExecuteStart, null, new object[] { tenants }) as bool?;
                    // Only an explicit false ends the run, and that case counts as a finished run
                    // (true), not a failure.
                    if (result == false)
                    {
                        // Indicate that we're finished and that we should not continue to execute
                        if (log.IsInfoEnabled)
                        {
                            log.InfoFormat("ETL Report {0} terminated by server event", scheduleInfo.ScheduleName);
                        }

                        return true;
                    }

                    // An event that adds no tenants falls back to a single run using the ETL
                    // object's own ClearExistingData setting.
                    if (tenants.Count == 0)
                    {
                        return ExecuteReportInstance(schedulerJob, tenantMsgs, etlObject.ClearExistingData);
                    }

                    foreach (EtlTenant tenant in tenants)
                    {
                        foreach (QuaneVo.Api.Data.DataSource tenantDataSource in tenant.ReportDataSources)
                        { 
                            // Overwrites the matching setup data sources with this tenant's
                            // connection, so the report reads tenant data.
                            SetDataSource(schedulerJob, tenantDataSource);
                        }

                        // Repoints the export target at this tenant's database. EtlJobExport
                        // builds its connection from the data source named by the ETL object.
                        SetDataSource(schedulerJob, tenant.TargetDataSource);
                        etlObject.ObjectName = tenant.TargetObjectName;
                        // Example: tenants A, B and C with ClearDataOnFirstTenant true and
                        // ClearDataBetweenTenants false. A clears the target, and B and C append
                        // to it.
                        bool clearData = (firstTenant && tenants.ClearDataOnFirstTenant) || (!firstTenant && tenants.ClearDataBetweenTenants);
                        // The first tenant whose run fails stops the loop, and later tenants are
                        // not executed.
                        if (!ExecuteReportInstance(schedulerJob, tenantMsgs, clearData)) 
                        { 
                            return false; 
                        }
                        firstTenant = false;
                    }

                    return true;
                }

                // With no start event defined, this is a single ordinary run.
                return ExecuteReportInstance(schedulerJob, tenantMsgs, etlObject.ClearExistingData);
                
            }
            catch (Exception ex)
            {
                // Any exception marks the job Abended regardless of IsAbendable and sends a
                // failure email.
                WebReportJob.log.Error("Caught exception running ETL WebReportJob", ex);

                // Set abend status
                JobInfo.Status = JobStatus.Abended;
                EventLogger.SendEmailMsg("ETL Job '" + jobInfo.Name + "' has failed and is marked as Abended", true);
                return false;
            }
            finally
            {
                // The finally block runs on every return path, including the early returns after
                // loading and after the server event stops the run.
                JobInfo.LastExecuteDate = DateTime.Now;
                JobInfo.ExecuteCount++;

                // Send email msg for completed tenants
                SendEmailMsg(tenantMsgs);
            }
        }

        /// <summary>
        /// Finds the setup data source with the same Id and copies only DbType, connection string
        /// and schema; its other settings stay unchanged. The object is changed in place, so later
        /// report and export steps see the tenant values.
        /// </summary>
        private void SetDataSource(SchedulerJob schedulerJob, QuaneVo.Api.Data.DataSource tenantDataSource)
        {
            // Update target data source for tenant
            QuaneVo.Api.Data.DataSource dataSource = schedulerJob.PageInfo.SetupData.DataSources.GetItem(tenantDataSource.Id);
            dataSource.DbType = tenantDataSource.DbType;
            dataSource.DataConnStr = tenantDataSource.DataConnStr;
            dataSource.Schema = tenantDataSource.Schema;
        }

        /// <summary>
        /// Runs the report, exports its download file when the report succeeds, and then sets the
        /// job status. Only ExceptionThrown and ReportLoadErrors return false. NothingQualified and
        /// Canceled return true, so a tenant loop continues past them.
        /// </summary>
        private bool ExecuteReportInstance(SchedulerJob schedulerJob, List<string> tenantMsgs, bool clearData = true)
        {
            // Info message if configured
            if (log.IsInfoEnabled)
            {
                // Logged once per tenant execution, in addition to the log line at the start of
                // Execute.
                log.InfoFormat("Execute EtlJob {1} {0}", JobInfo.Name, JobInfo.JobId);
            }

            // Set up params, execute report, and export
            schedulerJob.Execute(JobInfo.JobId, BaseJobId, scheduleInfo.ReportType);

            // Info message if configured
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("ETL Report {0} completed with value {1}", scheduleInfo.ScheduleName, schedulerJob.ExecuteResult.ToString());
            }

            // If the report threw an error, just leave and let scheduler handle it
            if (schedulerJob.ExecuteResult == wrExecuteReturnValue.Success)
            {
                // Export Data To ETL Target
                string tenantMessage = new EtlJobExport(schedulerJob.PageInfo, scheduleInfo).Process(clearData);
                // Checked again after the export, so a message is kept only while the result is
                // still Success.
                if (schedulerJob.ExecuteResult == wrExecuteReturnValue.Success)
                {
                    tenantMsgs.Add(tenantMessage);
                }
            }

            SetResultStatus(schedulerJob);

            // Example: a NothingQualified result returns true here, though no message was added
            // and nothing was exported.
            return schedulerJob.ExecuteResult != wrExecuteReturnValue.ExceptionThrown && 
                   schedulerJob.ExecuteResult != wrExecuteReturnValue.ReportLoadErrors;
        }

        private void SetResultStatus(SchedulerJob schedulerJob)
        {
            // Set completion status
            JobInfo.Status = JobStatus.Ready;
            switch (schedulerJob.ExecuteResult)
            {
                case wrExecuteReturnValue.ExceptionThrown:
                    EventLogger.LogException(log, "ETL Report Threw Exception", schedulerJob.Exception);
                    log.Info("Report: " + scheduleInfo.ReportBaseName + " threw an exception");
                    // Abended only when the configuration asks for it; otherwise the job stays
                    // Ready for its next schedule.
                    if (IsAbendable)
                    {
                        JobInfo.Status = JobStatus.Abended;
                    }
                    break;
                case wrExecuteReturnValue.NothingQualified:
                    log.Info("Nothing has qualified for ETL report: " + scheduleInfo.ReportBaseName);
                    JobInfo.Status = JobStatus.Ready;
                    break;
                case wrExecuteReturnValue.ReportLoadErrors:
                    log.Info("Errors in ETL report: " + scheduleInfo.ReportBaseName + "; cannot execute");
                    if (IsAbendable)
                    {
                        JobInfo.Status = JobStatus.Abended;
                    }
                    break;
                case wrExecuteReturnValue.Canceled:
                    log.Info("ETL Report: " + scheduleInfo.ReportBaseName + " canceled by user");
                    // A user cancel is recorded as UserAbort, not Abended.
                    JobInfo.Status = JobStatus.UserAbort;
                    break;
                case wrExecuteReturnValue.Success:
                    JobInfo.Status = JobStatus.Ready;

                    // Set last successfully completed job id
                    schedulerJob.SetSuccess();
                    break;
            }

        }

        private void SendEmailMsg(List<string> tenantMsgs)
        {
            // No successful export, so no summary email is sent.
            if (tenantMsgs.Count == 0)
            {
                return;
            }

            StringBuilder allMsgs = new StringBuilder();
            // Example body: a heading naming the ETL ID, a blank line, then one tenant message per
            // line.
            allMsgs.AppendFormat("ETL job result for ID [{0}]:", scheduleInfo.EtlName);
            allMsgs.AppendLine();
            allMsgs.AppendLine();
            foreach (string msg in tenantMsgs)
            {
                allMsgs.AppendLine(msg);
            }
            EventLogger.SendEmailMsg(allMsgs.ToString(), false);
        }

        #endregion
    }
}
