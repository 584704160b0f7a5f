/*
 * Serves scheduler requests for jobs held in a web-site job queue by invoking queue methods by
 * name through JobQueueMethod, and hands host-based work to a ReportSchedulerServiceInterface
 * built lazily from the same hosts string. Each queue call runs inside a lock on the static
 * LockObject, so queue calls from every instance in the process are serialized. Queue jobs are
 * identified by host index -1, and IsQueueServiceJob also treats any index at or past the
 * service's host count as a queue job, which matches GetJobList putting the queue's jobs after the
 * hosts' lists. Delete, kill and flush act on both the queue and the hosts.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Scheduler
{
	public class ReportSchedulerMethodInterface : ReportSchedulerInterfaceBase
	{
		/// <summary>
		/// Host index that marks a job as held in the queue rather than on a scheduler host;
		/// nothing in this class assigns it.
		/// </summary>
		private static int HostIdx = -1;
		/// <summary>
		/// Static, so every instance locks on the same object; locking uses the array's reference,
		/// and its contents play no part.
		/// </summary>
		public static readonly short[] LockObject = new short[]{23, 34};

		private string hostsStr;
		private JobQueueMethod method;
		private ReportSchedulerServiceInterface schedulerServiceInterface;

        public ReportSchedulerMethodInterface(PageInfo pageInfo, string hostsStr) : base(pageInfo)
		{
			this.hostsStr = hostsStr;
			// The service interface is not built here; GetSchedulerServiceInterfaceObject creates
			// it on first use.
			method = JobQueueMethod.GetWebSiteObject(pageInfo);
		}
		
		//----------------------------------------------------------------
		public override string AddReport(SchedulerJob job, out int hostIdx)
		{
			// Queue jobs carry no host, so the out index is set to -1.
			hostIdx = HostIdx;
			// Sets the initial schedule before job.Xml is read, so the saved XML includes it.
			job.SetIntitialSchedule();
			lock (LockObject)
            {
				// The as cast yields null if SaveJob returns anything other than a string.
				return method.Invoke("SaveJob", new object[]{job.Xml}) as String;
			}
		}
		
		//----------------------------------------------------------------
		public override void DeleteReport()
		{
			lock (LockObject)
            {
				// If the queue call throws, the deletion on the scheduler hosts below never runs.
				method.Invoke("DeleteReport", new object[]{pageInfo.ReportObjectFactory.Active.Id});
			}
			// Called outside the lock, so the hosts' round trips do not block other queue calls.
			GetSchedulerServiceInterfaceObject().DeleteReport();
		}

		//----------------------------------------------------------------
		public override void UpdateReport()
		{
			lock (LockObject)
            {
				method.Invoke("UpdateReport", new object[]{pageInfo.ReportObjectFactory.Active.Id, pageInfo.ReportObjectFactory.Active.GetOuterXml()});
			}
		}

		//----------------------------------------------------------------
		public override void RenameReport()
		{
			lock (LockObject)
            {
				method.Invoke("RenameReport", new object[]{pageInfo.ReportObjectFactory.Active.Id, pageInfo.ReportObjectFactory.Active.Name});
			}
		}
		
		//----------------------------------------------------------------
		public override void UpdateSchedule(SchedulerJob job, int hostIdx, string jobId)
		{
        	// Reads the queue's current XML for the job, merges the new schedule into it through
        	// job.UpdateSchedule, then saves the merged XML back.
        	string jobXml = GetJobInfoXml(HostIdx, jobId);
        	job.UpdateSchedule(jobXml);

            lock (LockObject)
            {
				method.Invoke("SaveJob", new object[]{job.Xml});
			}
		}

		//----------------------------------------------------------------
		public override SchedulerJob FindCacheJob(string reportId, string companyId, string userId)
		{
			// The queue keeps no cached jobs, so callers never get a job from this lookup.
			return null;
		}

        //----------------------------------------------------------------
        public override List<List<JobInfo>> GetJobList(out List<Exception> exceptions)
        {
            // Lists from the service hosts come first, holding email jobs only, and exceptions
            // come only from those hosts; an error from the queue call below propagates to the
            // caller.
            List<List<JobInfo>> allJobsList = GetSchedulerServiceInterfaceObject().GetEmailJobList(out exceptions);
            string[] methodJobsXml = null;
            lock (LockObject)
            {
                // The view level, company and user let the queue decide which jobs to return.
                methodJobsXml = method.Invoke("GetJobList", new object[] { pageInfo.SetupData.General.ScheduleManagerViewLevel.ToString(), pageInfo.SetupData.Parameters.CompanyId, pageInfo.SetupData.Parameters.UserId }) as String[];
            }
            
            return GetJobsInfoFromXml(allJobsList, methodJobsXml);
        }

		//----------------------------------------------------------------
		public override List<List<JobInfo>> GetEtlJobList(out List<Exception> exceptions)
		{
			return GetSchedulerServiceInterfaceObject().GetEtlJobList(out exceptions);
		}

		//----------------------------------------------------------------
		private List<List<JobInfo>> GetJobsInfoFromXml(List<List<JobInfo>> jobs, string[] methodJobsXml)
		{
			// An empty array appends no list, so no entry appears at the queue's position.
			if (methodJobsXml.Length > 0)
			{
				List<JobInfo> localJobs = new List<JobInfo>();
				jobs.Add(localJobs);
				
				foreach (string methodJobXml in methodJobsXml)
				{
					XmlDoc xmlDoc = new XmlDoc();
					xmlDoc.LoadXml(methodJobXml);

					JobInfo jobInfo = new JobInfo();
					// Loads JobInfo from the jobinfo fragment and keeps the whole job XML in
					// XMLData.
					jobInfo.LoadXml(xmlDoc.GetXmlFragment("jobinfo", false), false);
					jobInfo.XMLData = methodJobXml;
					localJobs.Add(jobInfo);
				}
			}
			
			return jobs;
		}

		//----------------------------------------------------------------
		public override string GetJobInfoXml(int hostIdx, string jobId)
		{
			lock (LockObject)
            {	
				return method.Invoke("GetJobData", new object[]{jobId}) as String;
			}
		}
		
		//----------------------------------------------------------------
		public override void KillJob(int hostIdx, Guid jobId)
		{
			// A queue job is loaded, marked killed and saved back; the kill is then sent to every
			// service host whether or not the job was in the queue.
			if (IsQueueServiceJob(hostIdx))
            {
				Job job = JobFactory.GetReportJob(GetJobInfoXml(HostIdx, jobId.ToString()), false);
				job.SetKillStatus();
                lock (LockObject)
                {	
					method.Invoke("SaveJob", new object[]{job.GetCurrentXml()});
				}
			}
			// Kills on every host in turn and throws at the first host that reports failure.
			GetSchedulerServiceInterfaceObject().KillJob(jobId);
		}
		
		//----------------------------------------------------------------
		public override void ExecuteScheduledJobImmediate(int hostIdx, Guid jobId)
		{
			GetSchedulerServiceInterfaceObject().ExecuteScheduledJobImmediate(hostIdx, jobId);
		}
		
		//----------------------------------------------------------------
		public override void Flush()
		{	
			lock (LockObject)
            {
				method.Invoke("Flush", new object[]{pageInfo.SetupData.General.ScheduleManagerViewLevel.ToString(), pageInfo.SetupData.Parameters.CompanyId, pageInfo.SetupData.Parameters.UserId});
			}

			GetSchedulerServiceInterfaceObject().Flush();
		}
		
		//----------------------------------------------------------------
		public override void TestConnection()
        {
            // Tests only the queue connection, not the scheduler hosts.
            lock (LockObject)
            {
                method.TestConnection();
            }
        }

		//----------------------------------------------------------------
		public override void AddCollection(ReportScheduler scheduler)
		{
			return;
		}
		
		//----------------------------------------------------------------
		public override List<SchedulerHost> GetAllHosts()
		{
			// The service hosts are not exposed through this interface, so callers get an empty
			// list.
			return new List<SchedulerHost>();
		}

		//----------------------------------------------------------------
		public override string GetHost(int hostIdx)
		{
			if (IsQueueServiceJob(hostIdx))
			{
                // Falls back to the fixed label when the language entry has no Html.
                return LanguageDictionary.GetLanguageInfo("ScheduleReportManagerQueueService", false).Html ?? "Queue Service";
			}

			return GetSchedulerServiceInterfaceObject().GetHost(hostIdx);
		}

		//----------------------------------------------------------------
		private bool IsQueueServiceJob(int hostIdx)
		{
			// With 2 service hosts, index -1 or 2 selects the queue and 0 or 1 selects a host;
			// index 2 is where GetJobList puts the queue's list when every host answered.
			return (hostIdx == HostIdx || hostIdx >= GetSchedulerServiceInterfaceObject().HostCount);
			
		}

		//----------------------------------------------------------------
		private ReportSchedulerServiceInterface GetSchedulerServiceInterfaceObject()
        {
			// Created on first use and reused for the life of this instance.
			if (schedulerServiceInterface ==  null)
            {
				schedulerServiceInterface = new ReportSchedulerServiceInterface(pageInfo, hostsStr);
			}
			
			return schedulerServiceInterface;
		}
	}
}
