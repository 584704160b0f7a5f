/*
 * Defines the common contract for scheduler back ends that add, update, run, list and kill
 * scheduled report jobs on hosts identified by index. GetObject picks the back end: a method-based
 * interface when the call is asynchronous and a scheduler queue service is set up, and the service
 * interface otherwise. The shared FindCacheJobFromList helper builds on each back end's own
 * GetJobList.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;


namespace QuaneVo.Api.Scheduler
{
    public abstract class ReportSchedulerInterfaceBase
    {
        protected PageInfo pageInfo;

        public ReportSchedulerInterfaceBase(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public abstract string      AddReport(SchedulerJob job, out int hostIdx);
        public abstract void        DeleteReport();
        public abstract void        UpdateReport();
        public abstract void        RenameReport();
        public abstract void        UpdateSchedule(SchedulerJob job, int hostIdx, string jobId);
        public abstract void        ExecuteScheduledJobImmediate(int hostIdx, Guid jobId);

        public abstract SchedulerJob FindCacheJob(string reportId, string companyId, string userId);
        public abstract List<List<JobInfo>> GetJobList(out List<Exception> exceptions);
        public abstract List<List<JobInfo>> GetEtlJobList(out List<Exception> exceptions);

        public abstract string      GetJobInfoXml(int hostIdx, string jobId);

        public abstract void        KillJob(int hostIdx, Guid jobId);
        public abstract void        Flush();
        public abstract void        TestConnection();
        public abstract void AddCollection(ReportScheduler scheduler);
        public abstract string      GetHost(int hostIdx);
        public abstract List<SchedulerHost> GetAllHosts();

        //================
        protected JobInfo            FindCacheJobFromList(string reportId)
        {
            // Scans every host's list for WebReport jobs of the report and keeps the last match at
            // three levels: any company, the caller's company, and the caller's company and user.
            // A user match wins; otherwise the view level decides whether a company match, or any
            // match, may be returned. Example: at Company level, with only another company's job
            // found, the result is null.
            JobInfo    foundJob = null;
            JobInfo    foundCompanyJob = null;
            JobInfo    foundUserJob = null;
            List<Exception> exceptions;
            foreach (var v in GetJobList(out exceptions))
            {
                foreach (JobInfo j in v)
                {
                    if (j.ReportId == reportId && j.Type == "WebReport")
                    {
                        foundJob = j;
                        // A user match is recorded only when the company also matches.
                        if (j.CompanyId == pageInfo.SetupData.Parameters.CompanyId)
                        {
                            foundCompanyJob = j;
                            if (j.UserId == pageInfo.SetupData.Parameters.UserId)
                                foundUserJob = j;
                        }
                    }
                }
            }
            if (foundUserJob != null)
                return foundUserJob;

            if (pageInfo.SetupData.General.ScheduleManagerViewLevel == wrScheduleManagerViewLevel.User)
                return null;

            if (foundCompanyJob != null)
                return foundCompanyJob;

            // A job from another company is returned only at All view level; at Company view level
            // with no company match the result is null.
            if (pageInfo.SetupData.General.ScheduleManagerViewLevel == wrScheduleManagerViewLevel.Company)
                return null;

            return foundJob;
        }

        public static ReportSchedulerInterfaceBase GetObject(PageInfo pageInfo, string hostsStr, bool isSynchronous)
        {
            // Synchronous calls always go to the service interface, even when a queue service is
            // configured.
            if (!isSynchronous && !String.IsNullOrWhiteSpace(pageInfo.SetupData.General.SchedulerQueueService))
                return new ReportSchedulerMethodInterface(pageInfo, hostsStr);

            return new ReportSchedulerServiceInterface(pageInfo, hostsStr);
        }
    }
}
