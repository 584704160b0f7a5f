/*
 * Fronts a list of remote scheduler hosts parsed from a comma or semicolon separated string, with
 * names that differ only in case dropped. Report-wide calls (delete, update, rename, flush) go to
 * every host and throw a single exception after the loop if any host reported failure; per-job
 * calls go to the host at the given index. New jobs and synchronous executes choose a host through
 * GetNextExecutionHostIdx, which scores the load each host reports, while data lookups go through
 * InvokeSynchronous, which takes hosts in turn and moves to the next host on network errors. Both
 * cursors are static, so they advance across all instances under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Scheduler
{
	public class ReportSchedulerServiceInterface : ReportSchedulerInterfaceBase
	{
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		/// <summary>
		/// Static cursors shared by all instances; starting at -1 makes the first increment give
		/// index 0.
		/// </summary>
		private static int LastExecutionHostUsedIdx = -1;
		private static int LastDataAccessHostUsedIdx = -1;

		//----------------------------------------------------------------
		private System.Version version;
		/// <summary>
		/// List order defines the host indexes used by every hostIdx parameter and by
		/// SchedulerJob.HostIdx.
		/// </summary>
		private List<SchedulerHost> schedulerHostList = new List<SchedulerHost>();

        public ReportSchedulerServiceInterface(PageInfo pageInfo, string hostsStr) : base(pageInfo)
		{
			version = Utilities.GetVersion();
			// Empty segments are dropped and Contains drops repeats ignoring case: "a,b;;A" yields
			// hosts a and b, so the host count is 2.
			string[] hostsArray = hostsStr.Split(new char[]{',',';'}, StringSplitOptions.RemoveEmptyEntries);
			foreach (string host in hostsArray)
			{
				if (!Contains(host))
				{
					schedulerHostList.Add(new SchedulerHost(pageInfo, host));
				}
			}
		}

		//----------------------------------------------------------------
		public bool Contains(string host)
		{
			foreach (SchedulerHost schedulerHost in schedulerHostList)
            {
				// Host names are compared ordinally, ignoring case.
				if (string.Equals(schedulerHost.Host, host, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

        //----------------------------------------------------------------
        public override string AddReport(SchedulerJob job, out int hostIdx)
		{
			hostIdx = GetNextExecutionHostIdx();
			// Guid.Empty as the base job id marks an ordinary job with no base job.
			return AddReportProcess(job, hostIdx, Guid.Empty);
		}

        //----------------------------------------------------------------
        public string AddSynchronousReport(SchedulerJob job, int hostIdx, Guid baseJobId)
        {
            // The caller picks the host and links the new job to baseJobId, so no load-based host
            // choice is made.
            return AddReportProcess(job, hostIdx, baseJobId);
        }

        //----------------------------------------------------------------
        private string AddReportProcess(SchedulerJob job, int hostIdx, Guid baseJobId)
        {
            string id = schedulerHostList[hostIdx].AddReport(job, baseJobId);
			// A host reports failure by returning the empty Guid, and that is turned into an
			// exception here.
			if (id == Guid.Empty.ToString())
			{
				throw new Exception("Error adding a scheduled report; please check scheduler logs");
			}
			return id;
		}
		
		//----------------------------------------------------------------
		public override void DeleteReport()
		{
			bool error = false;
			// Keeps going after a failure so every host gets the delete; the single exception
			// afterwards does not say which host failed.
			foreach (SchedulerHost schedulerHost in schedulerHostList)
			{
				if (!schedulerHost.DeleteReport())
				{
					error = true;
				}
			}
			if (error)
			{
				throw new Exception("Error deleting a report in one of the scheduler services; please check scheduler logs");
			}
		}

		//----------------------------------------------------------------
		public override void UpdateReport()
		{
			bool error = false;
			foreach (SchedulerHost schedulerHost in schedulerHostList)
			{
				if (!schedulerHost.UpdateReport())
				{
					error = true;
				}
			}
			if (error)
			{
				throw new Exception("Error updating a report in one of the scheduler services; please check scheduler logs");
			}
		}

		//----------------------------------------------------------------
		public override void RenameReport()
		{
			bool error = false;
			foreach (SchedulerHost schedulerHost in schedulerHostList)
			{
				if (!schedulerHost.RenameReport())
				{
					error = true;
				}
			}
			if (error)
			{
				throw new Exception("Error renaming a report in one of the scheduler services; please check scheduler logs");
			}
		}
		
		//----------------------------------------------------------------
		public override void ExecuteScheduledJobImmediate(int hostIdx, Guid jobId)
        {
            // Throws if the host reports it could not start the job at once.
            if (!schedulerHostList[hostIdx].ExecuteScheduledJobImmediate(jobId))
			{
				throw new Exception("Error scheduling immediate execute; please check scheduler logs");
			}
		}
		
		//----------------------------------------------------------------
		public override void UpdateSchedule(SchedulerJob job, int hostIdx, string jobId)
		{
			if (!schedulerHostList[hostIdx].UpdateSchedule(jobId, job))
			{
				throw new Exception("Error updating a schedule in one of the scheduler services; please check scheduler logs");
			}
		}
		//----------------------------------------------------------------
		public override SchedulerJob FindCacheJob(string reportId, string companyId, string userId)
		{
            List<Exception> exceptions = new List<Exception>();
			// Scans hosts in list order, and the first host holding any cached job wins.
			for (int i = 0; i < schedulerHostList.Count; i++)
			{
                SchedulerHost schedulerHost = schedulerHostList[i];
                try
                {
                    List<string> jobCaches = schedulerHost.GetJobCacheList(true, reportId, companyId, userId);
                    if (jobCaches != null && jobCaches.Count > 0)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug(string.Format("Found {0} cache jobs on host {1}", jobCaches.Count, schedulerHost.Url));
                        }
                        SchedulerJob job = new SchedulerJob();
                        // Only the first cached job from that host is used, and HostIdx records
                        // the host so later calls reach it.
                        job.LoadXml(jobCaches[0], false, false);
                        job.HostIdx = i;
                        return job;
                    }
                }
                catch (Exception e)
                {
                    // Host errors are collected rather than thrown, so the scan goes on to the
                    // next host.
                    exceptions.Add(e);
                }
			}
            if (exceptions.Count > 0)
            {
                // The first collected error is thrown only when no host returned a job; with no
                // errors and no match the result is null.
                throw exceptions[0];
            }
            return null;
		}

        //----------------------------------------------------------------
        public override List<List<JobInfo>> GetJobList(out List<Exception> exceptions)
        {
            // Passes false for both filters; GetEmailJobList and GetEtlJobList pass true for one
            // of them.
            return GetJobListProcess(out exceptions, false, false);
        }

        public override List<List<JobInfo>> GetEtlJobList(out List<Exception> exceptions)
        {
            return GetJobListProcess(out exceptions, false, true);
        }

        //----------------------------------------------------------------
        public override string GetJobInfoXml(int hostIdx, string jobId)
		{
			return schedulerHostList[hostIdx].GetJobInfoXml(jobId);
		}
		
		//----------------------------------------------------------------
		public override void KillJob(int hostIdx, Guid jobId)
		{
			if (!schedulerHostList[hostIdx].KillJob(jobId))
			{
				throw new Exception("Error killing a job in one of the scheduler services; please check scheduler logs");
			}
		}

		//----------------------------------------------------------------
		public override void Flush()
		{
			bool error = false;
			foreach (SchedulerHost schedulerHost in schedulerHostList)
			{
				if (!schedulerHost.Flush())
				{
					error = true;
				}
			}
			if (error)
			{
				throw new Exception("Error flushing jobs in one of the scheduler services; please check scheduler logs");
			}
		}

		//----------------------------------------------------------------
		public override void TestConnection()
		{
			if (schedulerHostList.Count == 0)
			{
                throw new WrUserMessage("NoSchedulerHostsMsg");
			}
			// Stops at the first host whose test throws, so later hosts are not tested.
			foreach (SchedulerHost schedulerHost in schedulerHostList)
            {
                try
                {
                    schedulerHost.TestConnection();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
			}
		}

		//----------------------------------------------------------------
		public override List<SchedulerHost> GetAllHosts()
		{
			// Returns this instance's own list, not a copy, so changes made by the caller show up
			// here.
			return schedulerHostList;
		}
		
		//----------------------------------------------------------------
		public override void AddCollection(ReportScheduler scheduler)
		{
			List<SchedulerHost> newHostList = scheduler.GetAllHosts();
			foreach (SchedulerHost host in newHostList)
			{
				// Hosts already present by name are skipped; new hosts are appended and get
				// indexes after the existing ones.
				if (!Contains(host.Host))
				{
					schedulerHostList.Add(host);
				}
			}
		}
		
		//----------------------------------------------------------------
		public override string GetHost(int hostIdx)
		{
			return schedulerHostList[hostIdx].Host;
		}

		//----------------------------------------------------------------
		public List<List<JobInfo>> GetEmailJobList(out List<Exception> exceptions)
		{
			return GetJobListProcess(out exceptions, true, false);
		}
		
		//Not an override
        //----------------------------------------------------------------
        // Kill the job on every scheduler host
		public void KillJob(Guid jobId)
		{
			// Throws at the first host that fails, and the remaining hosts are not asked.
			for (int hostIdx = 0; hostIdx < schedulerHostList.Count; hostIdx++)
			{
				KillJob(hostIdx, jobId);
			}
		}

        //----------------------------------------------------------------
        // Poll the status from scheduler host
        public ExecuteStatusData GetJobStatus(int hostIdx, Guid jobId)
        {
            ExecuteStatusData statusData = this.schedulerHostList[hostIdx].GetJobStatus(jobId);

            // A null status from the host is reported as an error rather than returned.
            if (statusData == null)
            {
                throw new Exception("Error getting job status; please check scheduler logs");
            }

            return statusData;
        }

		//Not an override
        //----------------------------------------------------------------
		public string GetMetaContent(int hostIdx, Guid jobId)
		{
			return schedulerHostList[hostIdx].GetMetaContent(jobId);
		}

						

        //----------------------------------------------------------------
        public string GetPage(int hostIdx, Guid jobId, int startPageNum, int endPageNum)
        {
			return schedulerHostList[hostIdx].GetPage(jobId, startPageNum, endPageNum);
		}

        //----------------------------------------------------------------
        public string GetJsonChunks(int hostIdx, Guid jobId, int startChunkNum, int endChunkNum)
        {
            return schedulerHostList[hostIdx].GetJsonChunks(jobId, startChunkNum, endChunkNum);
        }

        //----------------------------------------------------------------
        public string GetJobExportPackageXml(int hostIdx, Guid jobId)
        {
            return schedulerHostList[hostIdx].GetJobExportPackageXml(jobId);
        }

        //----------------------------------------------------------------
        public byte[] GetJobExportData(int hostIdx, Guid jobId)
        {
            return schedulerHostList[hostIdx].GetJobExportData(jobId);
        }

        //----------------------------------------------------------------
        public DataTable GetFilterDropdownData(string dropdownFilterColumnName, string editValue, int dropdownFilterDataType, ReportFilterCollection filters, DropDownValueSearchDirection ddOptionSearchDirection, ParameterDropdownContent parameterDropdownContent = null)
        {
            // Each call sends the full setup XML and report XML, since a host may be asked without
            // any state from earlier calls.
            return (DataTable)InvokeSynchronous(delegate (SchedulerHost schedulerHost) { return schedulerHost.GetFilterDropdownData(pageInfo.SetupData.GetXml(), pageInfo.Report.GetOuterXml(), dropdownFilterColumnName, editValue, dropdownFilterDataType, filters.DelimitedString, ddOptionSearchDirection,parameterDropdownContent); });
        }

        //----------------------------------------------------------------
        public bool GetCanReportEntitiesRangeSelect()
        {
            return (bool)InvokeSynchronous(delegate (SchedulerHost schedulerHost) { return schedulerHost.GetCanReportEntitiesRangeSelect(pageInfo.SetupData.GetXml(), pageInfo.Report.GetOuterXml()); });
        }

        //----------------------------------------------------------------
        public DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames)
        {
            return (DataTable)InvokeSynchronous(delegate (SchedulerHost schedulerHost) { return schedulerHost.GetEntityColumns(pageInfo.SetupData.GetXml(), entityName, includeEntityName, isDbName, getActualNames); });
        }

        //----------------------------------------------------------------
        public string[] GetDataSourceObjectNames(string objectType, string dbType, string dataConnStr, bool checkReturnType)
        {
            return (string[])InvokeSynchronous(delegate (SchedulerHost schedulerHost) { return schedulerHost.GetDataSourceObjectNames(pageInfo.SetupData.GetXml(), objectType, dbType, dataConnStr, checkReturnType); });
        }

        //----------------------------------------------------------------
        public bool? HasProcedureParams(string objectType, string dbType, string dataConnStr, string procName, string[] paramNames)
        {
            return (bool?)InvokeSynchronous(delegate (SchedulerHost schedulerHost) { return schedulerHost.HasProcedureParams(pageInfo.SetupData.GetXml(), objectType, dbType, dataConnStr, procName, paramNames); });
        }

        //----------------------------------------------------------------
        public void TestDataSourceConnection(string dbType, string dataConnStr, string sqlStmt = null)
        {
            // Null is not an error here: a null result means the test passed, and any returned
            // text is shown to the user as the failure message.
            string result = (string)InvokeSynchronous(delegate (SchedulerHost schedulerHost) { return schedulerHost.TestDataSourceConnection(pageInfo.SetupData.GetXml(), dbType, dataConnStr, sqlStmt); }, false);
            if (result != null)
            {
                throw new WrUserMessage(result, WrUserMessageType.Text, (PageInfo)null);
            }
        }

        //----------------------------------------------------------------
        public byte[] SynchronousExecute(Report report, wrExportType exportType)
        {
            // Picks a host by load, then makes a single call with no move to another host on
            // failure.
            int hostIdx = GetNextExecutionHostIdx();
            return schedulerHostList[hostIdx].SynchronousExecute(pageInfo.SetupData.GetXml(), report.GetXml(), exportType);
        }

        //----------------------------------------------------------------
        private List<List<JobInfo>> GetJobListProcess(out List<Exception> exceptions, bool emailJobsOnly, bool etlJobsOnly)
        {
            // Builds one inner list per host that answered, and a failing host is skipped with its
            // exception returned; if host 0 fails, host 1's jobs end up at position 0.
            List<List<JobInfo>> returnObject = new List<List<JobInfo>>();
            exceptions = new List<Exception>();
            foreach (SchedulerHost schedulerHost in this.schedulerHostList)
			{
                try
                {
                    returnObject.Add(schedulerHost.GetJobList(emailJobsOnly, etlJobsOnly));
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
			}
			return returnObject;
		}

		//----------------------------------------------------------------
		private object InvokeSynchronous(Func<SchedulerHost, object> callback, bool throwErrorOnNull = true)
        {
			// Without other callers moving the cursor, 3 hosts, and a start at index 1: host 1
			// throws WebException, hosts 2 and 0 fail the same way, the cursor comes back to 1,
			// and "No scheduler services are online" is thrown.
			object returnObject = null;
			int startingIdx = GetNextDataAccessHostIdx();
			int hostIdx = startingIdx;
			do 
			{
				try
                {
					returnObject = callback(schedulerHostList[hostIdx]);
					// Setting -1 before the null check means a null result is never retried on
					// another host; that exception is not a network error, so it is rethrown
					// below.
					hostIdx = -1;
					if (returnObject == null && throwErrorOnNull)
					{
						throw new WrSchedulerException("Exception thrown in scheduler service; please check scheduler logs");
					}
				}
				catch (Exception e)
                {
					// Only socket and web errors move the call to the next host; any other
					// exception reaches the caller at once.
					if (e is System.Net.Sockets.SocketException || e is System.Net.WebException)
					{
						hostIdx = GetNextDataAccessHostIdx();
						if (hostIdx == startingIdx)
						{
							throw new Exception("No scheduler services are online");
						}
					}
					else
					{
						throw;
					}
				}
			} while (hostIdx != -1);
			return returnObject;
		}

        //----------------------------------------------------------------
        //----------------------------------------------------------------
        private int GetNextExecutionHostIdx()
        {
            // Example with 3 hosts and the cursor at 0: the scan starts at host 1 and visits 1, 2
            // and 0. Each host's first two resource values are scored as (10 × jobs + 4 × cpu) /
            // 14, with negative cpu raised to 0. Host values 0.5 and 0.8 score (5 + 3.2) / 14 ≈
            // 0.586, and 0.2 and 0.9 score (2 + 3.6) / 14 = 0.4.
            if (this.schedulerHostList.Count == 0)
            {
                throw new Exception("No remote scheduler connections defined");
            }
            // Hosts are queried for resource values while the lock is held, so other callers wait
            // for the whole scan.
            lock (ReportSchedulerServiceInterface.LockObject)
            {
                ++ReportSchedulerServiceInterface.LastExecutionHostUsedIdx;
                if (ReportSchedulerServiceInterface.LastExecutionHostUsedIdx >= this.schedulerHostList.Count)
                {
                    ReportSchedulerServiceInterface.LastExecutionHostUsedIdx = 0;
                }
                // With one host there is no choice to make, so no host is queried.
                if (this.schedulerHostList.Count == 1)
                {
                    return 0;
                }

                int idx = ReportSchedulerServiceInterface.LastExecutionHostUsedIdx;
                int bestIdx = ReportSchedulerServiceInterface.LastExecutionHostUsedIdx;
                double bestResource = 0.0;

                const double weightJobs = 10.0;
                const double weightCpu = 4.0;

                do
                {
                    double[] resourceValues = this.schedulerHostList[idx].GetHostResourceValue();
                    double jobsPct = resourceValues[0];
                    double cpuPct = resourceValues[1];
                    if (cpuPct < 0.0)
                    {
                        cpuPct = 0.0;
                    }
                    double resource = (weightJobs * jobsPct + weightCpu * cpuPct) / (weightJobs + weightCpu);
                    // A score of exactly 1.0 stops the scan and takes that host at once.
                    if (resource == 1.0)
                    {
                        ReportSchedulerServiceInterface.LastExecutionHostUsedIdx = idx;
                        return ReportSchedulerServiceInterface.LastExecutionHostUsedIdx;
                    }
                    else if (resource > bestResource)
                    {
                        bestResource = resource;
                        bestIdx = idx;
                    }
                    ++idx;

                    if (idx >= this.schedulerHostList.Count)
                    {
                        idx = 0;
                    }
                } while (idx != ReportSchedulerServiceInterface.LastExecutionHostUsedIdx);

                // When every host scores 0, the cursor keeps its rotated value, so plain round
                // robin applies; otherwise the best host is stored so the next scan starts after
                // it.
                if (bestResource > 0.0)
                {
                    ReportSchedulerServiceInterface.LastExecutionHostUsedIdx = bestIdx;
                }
                return ReportSchedulerServiceInterface.LastExecutionHostUsedIdx;
            }
        }

        //----------------------------------------------------------------
        //----------------------------------------------------------------
        private int GetNextDataAccessHostIdx()
		{
			if (this.schedulerHostList.Count == 0)
			{
				throw new Exception("No remote scheduler connections defined");
			}
			// Plain round robin: with 3 hosts, calls return 0, 1, 2, 0 and so on. The cursor is
			// static while host counts differ per instance, so the wrap test runs on each call
			// against this instance's count.
			lock (ReportSchedulerServiceInterface.LockObject)
            {
				++ReportSchedulerServiceInterface.LastDataAccessHostUsedIdx;
				if (ReportSchedulerServiceInterface.LastDataAccessHostUsedIdx >= this.schedulerHostList.Count)
                {
                    ReportSchedulerServiceInterface.LastDataAccessHostUsedIdx = 0;
                }
                return ReportSchedulerServiceInterface.LastDataAccessHostUsedIdx;
            }
		}

		/// <summary>
		/// The method interface reads this to tell queue job indexes from host indexes.
		/// </summary>
		public int HostCount
        {
			get 
            {
				return schedulerHostList.Count;
			}
		}

		//----------------------------------------------------------------
		private static readonly short[] LockObject = new short[]{23, 34};
	}
}
