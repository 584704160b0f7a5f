/*
 * Runs a scheduled report and decides when it runs next. The first time SetXML gets XML, it loads
 * JobInfo and scheduleInfo from the schedule XML. Most members read scheduleInfo, so that load
 * must happen before Reschedule or the Is* properties are used. Execute runs the report through
 * SchedulerJob and maps its result to a JobStatus. Depending on settings and server events, it
 * then queues a SendEmailJob or DiskJob, or stores export data for GetJobExportPackage and
 * GetJobExportData. Reschedule uses ScheduleCalculator to set the next run or complete the job.
 */
using log4net;
using NodaTime;
using System;
using System.Data;
using System.Reflection;
using System.Threading;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.Scheduler {
    public class WebReportJob : Job {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected ReportScheduleInfo scheduleInfo;
        /// <summary>
        /// Read from config/general/emailscheduledreports on every SetXML call, defaulting to true;
        /// AddOutputJob uses it to choose email over disk output.
        /// </summary>
        private bool isEmailScheduledReports = true;

        public WebReportJob(string xmlData, bool createNewJobId = true, bool gotFromQueueService = false) : base(xmlData, createNewJobId, gotFromQueueService) { 
            JobInfo.Type = @"WebReport";
        }


        /// <summary>
        /// Passed to SchedulerJob.Execute, where its argument position depends on whether the
        /// report resumes a data pull.
        /// </summary>
        public Guid BaseJobId { get; set; }

        /// <summary>
        /// With xmlData null, the next SetXML does a full reload, which Reschedule relies on after
        /// upgrading the schedule XML.
        /// </summary>
        public override void FreeXml() {
            base.FreeXml();
            this.xmlData = null;
            this.scheduleInfo.FreeXml();
        }

        /// <summary>
        /// A cached execution can be rerun only while the last run left IsCacheValid true, and
        /// Execute sets that only on Success.
        /// </summary>
        public virtual bool IsOkForReExecute => !scheduleInfo.IsExecutionCache || jobInfo.IsCacheValid;

        public virtual bool IsExecutionCache => scheduleInfo.IsExecutionCache;

        //overwrite xml by ourself,  xmlData and load jobInfo.
        public override void SetXML(string xml, bool createNewJobId) {
            if (xml != null) {
                // Later calls only swap the XML text, and scheduleInfo and JobInfo keep what the
                // first load produced.
                if (xmlData != null) // if xmlData is null, have to do a full initialize of job obj
                    xmlData = xml;
                else {
                    if (JobInfo == null)
                        jobInfo = new JobInfo();
                    xmlData = xml;
                    LoadJobInfo(createNewJobId);
                    // A NextExecuteInstant of Instant.MinValue, which Reschedule leaves on
                    // completed jobs, makes ResetFromXML compute a fresh execute date.
                    ResetFromXML(JobInfo.NextExecuteInstant == Instant.MinValue);
                }

                var doc = new XmlDoc();
                doc.LoadXml(xml);
                isEmailScheduledReports = doc.GetBoolean("config/general/emailscheduledreports", true);
            }
        }

        public override void Reschedule() {
            // Only Ready jobs are rescheduled, and a synchronous one is switched to Transmitting
            // instead of getting a date.
            if (JobInfo.Status!=JobStatus.Ready)
                return;
            // if synchronous rescheduling it is time to execute it.
            if (IsSynchronous) {
                JobInfo.Status = JobStatus.Transmitting;
                return;
            }

            // calculate next execute date
            PageInfo	tmpPageInfo = Config.GetPageInfo(xmlData);
            CalculatedScheduleDate calcDate;
            // tmpPageInfo above was built from the XML before this upgrade. Older schedules are
            // rewritten to version 2 and the job is reloaded from the result, so the scheduleInfo
            // used below reflects the upgraded XML.
            if (scheduleInfo.Version<2) {
                string xml = SchedulerJob.UpdateScheduleVersion(tmpPageInfo, xmlData);
                FreeXml();
                SetXML(xml, false);
            }

            // Don't allow a reschedule date to be less than 10 minutes past the last execute date because it can cause infinite loops.
            if (JobInfo.NextExecuteInstant.Minus(LanvalinTime.LocalInstant).TotalMinutes>10)
                return;

            var scheduleCalculator = new ScheduleCalculator(scheduleInfo, tmpPageInfo, JobInfo.LastExecuteInstant, JobInfo.SequenceStartDate);
            calcDate = scheduleCalculator.NextExecuteDate();
            JobInfo.NextExecuteInstant = calcDate.NextExecuteDateTime;
            jobInfo.SequenceStartDate = calcDate.SequenceStartDateTime;

            // If the calculated schedule is completed, then complete the job.
            if (calcDate.IsCompleted) {
                JobInfo.Status = JobStatus.Completed;
            } else {
                JobInfo.Status = JobStatus.Ready;
                switch (scheduleInfo.RecurrenceRange) {
                    case ReportScheduleInfo.RecurrenceRangeType.EndAfterNOccurences:
                        // For example, with RangeNOccurences 3, the job completes once
                        // ExecuteCount reaches 3, even though the calculator still had dates.
                        // ExecuteCount grows in Execute's finally block.
                        if (JobInfo.ExecuteCount >= scheduleInfo.RangeNOccurences) {
                            log.InfoFormat("Exceeded maximum number of occurences for report '{0}'", scheduleInfo.ScheduleName);
                            JobInfo.Status =JobStatus.Completed;
                        }
                        break;
                    // For example, with end date D, a run due at 23:30 on D stays Ready, while one
                    // due at 00:00 on D+1 completes.
                    case ReportScheduleInfo.RecurrenceRangeType.EndByDate:
                        // The whole end date counts, up to the following midnight, in the user's time zone.
                        if (scheduleInfo.ConvertToUserDateTime(calcDate.NextExecuteDateTime) >= scheduleInfo.RangeEndDate.PlusDays(1).AtMidnight()) {
                            log.InfoFormat("Exceeded maximum date for report '{0}'", scheduleInfo.ScheduleName);
                            JobInfo.Status = JobStatus.Completed;
                        }
                        break;
                }
            }

            switch (JobInfo.Status) {
                case JobStatus.Ready:
                    log.InfoFormat("Report '{0}' has been rescheduled for {1}", scheduleInfo.ScheduleName, JobInfo.NextExecuteDate);
                    break;
                case JobStatus.Completed:
                    // A completed job keeps no next instant, and Instant.MinValue is also the
                    // value SetXML treats as needing a recalculated date.
                    JobInfo.NextExecuteInstant = Instant.MinValue;
                    break;
            }
        }

        // Executes the job; returns false if the report threw an exception or could not be loaded.
        public override bool Execute() {
            try {
                if (log.IsInfoEnabled)
                    log.InfoFormat($@"Execute WebReportJob {jobInfo.JobId} '{JobInfo.Name}'");

                var schedulerJob = new SchedulerJob(GetPageInfo());

                schedulerJob.LoadXml(XMLData, Config.TempDirectory, Config.BinDirectory, Config.ExportDirectory, this);

                pageInfo.Report.ReportExecuteInit();

                // This local scheduleInfo from SchedulerJob shadows the field for the rest of
                // Execute.
                ReportScheduleInfo  scheduleInfo = schedulerJob.ScheduleInfo;

                if (schedulerJob.ExecuteResult == wrExecuteReturnValue.Success) {
                    // A resumed data pull runs under BaseJobId with an empty second id; otherwise
                    // the run uses this job's own id with BaseJobId as the second argument.
                    if (schedulerJob.Report.ResumeDataPull)
                        schedulerJob.Execute(BaseJobId, default(Guid), scheduleInfo.ReportType);
                    else
                        schedulerJob.Execute(JobInfo.JobId, BaseJobId, scheduleInfo.ReportType);
                }

                if (log.IsInfoEnabled)
                    log.InfoFormat("Report '{0}' completed with result: {1}", scheduleInfo.ScheduleName, schedulerJob.ExecuteResult.ToString());

                // These are the defaults before the result switch: the job stays Ready, and cached
                // output counts as invalid unless the run succeeds.
                JobInfo.Status = JobStatus.Ready;
                JobInfo.IsCacheValid = false;

                bool sendOutput;
                // Synchronous runs send output unless the report threw. Scheduled runs let the
                // OnScheduledReportComplete server event decide, passing it whether the run
                // avoided an exception.
                if (IsSynchronous) {
                    sendOutput = schedulerJob.ExecuteResult != wrExecuteReturnValue.ExceptionThrown;
                }
                else {
                    sendOutput = (bool)schedulerJob.Report.ServerEvents.Execute(ServerEventType.OnScheduledReportComplete,
                                                                               schedulerJob.ExecuteResult != wrExecuteReturnValue.ExceptionThrown, schedulerJob);
                }

                switch (schedulerJob.ExecuteResult) {
                    case wrExecuteReturnValue.ExceptionThrown:
                        EventLogger.LogException(log, "Report Threw Exception", schedulerJob.Exception);
                        log.Info("Report: " + scheduleInfo.ReportBaseName + " threw an exception");

                        // Output the error file if we are not using download dialog. This allows us to abend the schedule without getting an error.
                        JobInfo.Status = IsAbendable ? JobStatus.Abended : JobStatus.Ready;
                        
                        if (sendOutput)
                            AddOutputJob(schedulerJob);
                        break;
                    case wrExecuteReturnValue.NothingQualified:
                        log.Info("Nothing has qualified for report: " + scheduleInfo.ReportBaseName);
                        JobInfo.Status = JobStatus.Ready;
                        if (sendOutput)
                            AddOutputJob(schedulerJob);
                        break;
                    case wrExecuteReturnValue.ReportLoadErrors:
                        log.Info("Errors in report: " + scheduleInfo.ReportBaseName + "; cannot execute");
                        JobInfo.Status = IsAbendable ? JobStatus.Abended : JobStatus.Ready;
                        if (sendOutput)
                            AddOutputJob(schedulerJob);
                        break;
                    // A cancel sets UserAbort and never queues output.
                    case wrExecuteReturnValue.Canceled:
                        log.Info("Report: " + scheduleInfo.ReportBaseName + " canceled by user");
                        JobInfo.Status = JobStatus.UserAbort;
                        break;
                    case wrExecuteReturnValue.Success:
                        JobInfo.Status = JobStatus.Ready;
                        JobInfo.IsCacheValid = true;
                        // The success event can return true to take over output. For a
                        // non-synchronous job, nothing is then queued or stored here, and the run
                        // is only marked successful.
                        var isEmailOutput = schedulerJob.Report.ServerEvents.Execute(ServerEventType.OnScheduledReportExecuteSuccess, false) as bool?;
                        if (isEmailOutput != null && isEmailOutput == true && !IsSynchronous)
                            schedulerJob.SetSuccess();
                        else {
                            //If sendOutput, create a job (email) or keep the export data list
                            if (sendOutput) {
                                // Without email, the export data list is kept in JobInfo for later
                                // retrieval through GetJobExportPackage or GetJobExportData.
                                if (scheduleInfo.SendReportInEmail)
                                    AddOutputJob(schedulerJob);
                                else
                                    JobInfo.JobExportDataListXml = schedulerJob.GetJobExportDataListXml();
                            }
                            schedulerJob.SetSuccess();
                        }
                        break;
                }

                // NothingQualified and Canceled still count as a successful run; only an exception
                // or load errors return false.
                return schedulerJob.ExecuteResult != wrExecuteReturnValue.ExceptionThrown &&
                            schedulerJob.ExecuteResult != wrExecuteReturnValue.ReportLoadErrors;
            } catch (ThreadAbortException ta) {
                // Only an abort flagged with the Timedout phase counts as a timeout, and one flagged
                // Canceled (a killed job) as a user abort; other aborts are Abended.
                WrReportAbortInfo abortInfo = ta.ExceptionState as WrReportAbortInfo;
                if (abortInfo != null && abortInfo.PostAbortPhase == ExecutionPhase.Timedout)
                    JobInfo.Status = JobStatus.Timedout;
                else if (abortInfo != null && abortInfo.PostAbortPhase == ExecutionPhase.Canceled)
                    JobInfo.Status = JobStatus.UserAbort;
                else {
                    log.Error("Caught exception running WebReportJob", ta);
                    JobInfo.Status = JobStatus.Abended;
                }
                return false;
            } catch (Exception e) {
                log.Error("Caught exception running WebReportJob", e);
                JobInfo.Status = JobStatus.Abended;
                return false;
            } finally {
                // Runs on every path, so ExecuteCount grows even for failed or aborted runs, and
                // the EndAfterNOccurences check in Reschedule counts those too.
                JobInfo.LastExecuteDate = DateTime.Now;
                JobInfo.ExecuteCount++;
            }
        }

        /// <summary>
        /// Queued output follows this order: ETL schedules get none. With email enabled globally,
        /// or for the schedule named "Immediate", a SendEmailJob is queued only when the schedule
        /// sends its report in email. Otherwise a DiskJob is queued.
        /// </summary>
        private void AddOutputJob(SchedulerJob schedulerJob) {
            // If results are being sent to an ETL process, don't bother with output.
            if (schedulerJob.ScheduleInfo.SchedulerJobType == wrSchedulerJobType.ETL)
                return;
            //If email scheduled reports is globally disabled, but we are servicing an immediate scheduled
            //report, then we will override the schedulerInfo email setting.
            if (isEmailScheduledReports || schedulerJob.ScheduleInfo.ScheduleName == "Immediate") {
                if (schedulerJob.ScheduleInfo.SendReportInEmail) {
                    var jobQueue = new JobQueue();
                    var sendEmail = new SendEmailJob(schedulerJob.Xml);

                    IExecution execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, schedulerJob.JobId);

                    // The execution's file name, or an empty string when no execution is found for
                    // this job id, tells the email job what to attach and delete.
                    sendEmail.JobInfo.DownloadFn = execution != null ? execution.DownloadFn : "";
                    sendEmail.JobInfo.ExecuteResult = schedulerJob.ExecuteResult;

                    jobQueue.AddJob(sendEmail);
                }
            } else {
                var jobQueue = new JobQueue();

                var diskJob = new DiskJob(schedulerJob.Xml, true, IsSynchronous);

                IExecution execution = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, schedulerJob.JobId);

                diskJob.JobInfo.DownloadFn = execution != null ? execution.DownloadFn : "";
                diskJob.JobInfo.ExecuteResult = schedulerJob.ExecuteResult;
                diskJob.ReportName = schedulerJob.ScheduleInfo.ReportBaseName;

                jobQueue.AddJob(diskJob);
            }
        }

        public override bool IsScheduleable => !IsSynchronous;
        public override bool IsSuspendable => !IsSynchronous;
        public override bool IsTopPriority => scheduleInfo.IsTopPriority;
        /// <summary>
        /// Only a run-once schedule flagged synchronous counts as synchronous, which also keeps it
        /// out of normal scheduling and suspension.
        /// </summary>
        public override bool IsSynchronous => scheduleInfo.RecurrencePattern == ReportScheduleInfo.RecurrencePatternType.Once && scheduleInfo.IsSynchronous;
        /// <summary>
        /// Errors always abend synchronous runs, but scheduled ones only when AbendUponReportError
        /// is set; otherwise the job stays Ready for its next occurrence.
        /// </summary>
        protected virtual bool IsAbendable => IsSynchronous || Config.AbendUponReportError;

        protected void LoadJobInfo(bool createNewJobId) {
            var pageInfo = GetPageInfo();
            var job = new SchedulerJob(pageInfo);
            job.LoadXml(XMLData, false, false);
            if (job.JobInfo != null)
                JobInfo.LoadXml(job.JobInfo.GetXml(), createNewJobId);
            // scheduleInfo is set only here, so every member that reads it depends on this having
            // run through SetXML or ReloadJob.
            this.scheduleInfo = job.ScheduleInfo;
            JobInfo.Name = job.ScheduleInfo.ScheduleName;

            if (log.IsInfoEnabled)
                log.Info($"Loading WebReportJob #{JobInfo.JobId} {JobInfo.Name}");
        }

        /// <summary>
        /// When recalcExecuteDate is false, the job's dates are left unchanged.
        /// </summary>
        private void ResetFromXML(bool recalcExecuteDate) {
            if (log.IsInfoEnabled)
                log.Info($"ResetFromXML Job#:{JobInfo.JobId} Loading WebReport {scheduleInfo.ScheduleName} recalcExecuteDate:{recalcExecuteDate}");
            // A repeating job that has run before continues from its last execute instant;
            // otherwise the calculator gives the schedule's first date.
            if (recalcExecuteDate) {
                var scheduleCalculator = new ScheduleCalculator(scheduleInfo, Config.GetPageInfo(xmlData), JobInfo.LastExecuteInstant, JobInfo.SequenceStartDate);
                CalculatedScheduleDate calcDate = null;
                // When checking for aged jobs, make sure we recalc the execute date, otherwise the report won't execute.
                if (JobInfo.LastExecuteDate!=DateTime.MinValue && scheduleInfo.RepeatEvery) {
                    calcDate = scheduleCalculator.NextExecuteDate();
                } else
                    calcDate = scheduleCalculator.InitialDate();
                JobInfo.NextExecuteInstant = calcDate.NextExecuteDateTime;
                JobInfo.SequenceStartDate = calcDate.SequenceStartDateTime;

                log.Info(
                         $"ResetFromXML Job#:{jobInfo.JobId} NextExecuteDate has been recalculated: Next:{JobInfo.NextExecuteDate} LastExecute:{JobInfo.LastExecuteDate} Sequence:{jobInfo.SequenceStartDate}");
            }
        }

        /// <summary>
        /// Adds export data from the temp directory to the stored export list's XML and returns it,
        /// leaving the job's status unchanged.
        /// </summary>
        public string GetJobExportPackage() {
            var job = new SchedulerJob();
            job.LoadXml(JobInfo.JobExportDataListXml, false, false);
            job.AddJobExportData(Config.TempDirectory);
            return job.Xml;
        }

        public byte[] GetJobExportData() {
            var job = new SchedulerJob();
            job.LoadXml(JobInfo.JobExportDataListXml, false, false);
            var results = job.GetJobExportBinaryData(Config.TempDirectory, Config.ExportDirectory);
            // Fetching the binary data finishes the job, so it is marked Completed and saved
            // before the data is returned.
            JobInfo.Status = JobStatus.Completed;
            Save();
            return results;
        }

        public override void ReloadJob() {
            LoadJobInfo(false);
        }

        /// <summary>
        /// A schedule edit forces a freshly calculated next execute date.
        /// </summary>
        public override void OnScheduleUpdate() {
            ResetFromXML(true);
        }

        public override bool DoesJobRunReports => true;
    }
}
