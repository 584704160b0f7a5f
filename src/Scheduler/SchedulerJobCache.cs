/*
 * Caches scheduler jobs under reportId/companyId/userId keys built by JobKey. An entry is current
 * while it is under 20 seconds old, and only GetJob removes stale entries. Add stores a null job
 * as a placeholder with HostIdx -1, which means no job was found. All dictionary access happens
 * under a lock on the dictionary.
 */
using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Scheduler
{
	// -------------------------------------------------------------------------
	// Cache of job details by jobkey
	// -------------------------------------------------------------------------
	public class SchedulerJobCache
	{
		/// <summary>
		/// Age limit used by IsCacheCurrent: an entry stamped 19.5 seconds ago is current, but one
		/// stamped 20 seconds ago is not.
		/// </summary>
		readonly int C_SchedulerJob_Cache_Age_Seconds = 20; // seconds
		Dictionary<string, SchedulerJob> jobCache = new Dictionary<string, SchedulerJob>();


		// ---------------------------------------------------------------------
		public void ClearJob(string jobId)
		{
			// Invalidate job cache for this job id
			List<string> badKeys = new List<string>();
			lock (jobCache)
			{
				foreach (string keyx in jobCache.Keys)
				{
					// Placeholders from Add carry HostIdx -1 and are skipped before their JobInfo
					// is read.
					if (jobCache[keyx].HostIdx < 0) continue;
					if (jobCache[keyx].JobInfo.JobId.ToString() == jobId)
						badKeys.Add(keyx);
				}
				foreach (string keyx in badKeys)
					jobCache.Remove(keyx);
			}
		}

		// ---------------------------------------------------------------------
		public void ClearReport(string reportId)
		{
			// Invalidate job cache for this report id
			List<string> badKeys = new List<string>();
			lock (jobCache)
			{
				foreach (string keyx in jobCache.Keys)
				{
					// Compares the first key segment, so ClearReport("r1") removes "r1/c2/u3" but
					// not "r10/c2/u3".
					if (keyx.Split('/')[0] == reportId)
						badKeys.Add(keyx);
				}
				foreach (string keyx in badKeys)
					jobCache.Remove(keyx);
			}
		}

		// ---------------------------------------------------------------------
		public SchedulerJob GetJob(string jobKey)
		{
			lock (jobCache)
			{
				if (jobCache.ContainsKey(jobKey))
				{
					SchedulerJob job = jobCache[jobKey];
					// A current placeholder is returned too, so a non-null result can still mean
					// no job was found.
					if (IsCacheCurrent(job)) return job;
					jobCache.Remove(jobKey);
				}
				return null;
			}
		}

		// ---------------------------------------------------------------------
		public bool HasValidData(string jobKey)
		{
			// Without braces the lock covers only the following if statement; stale entries give
			// false but stay cached.
			lock (jobCache)
			if (jobCache.ContainsKey(jobKey))
			{
				SchedulerJob job = jobCache[jobKey];
				if (job.HostIdx == -1) return false; // not found
				if (IsCacheCurrent(job)) return true;	// found valid job
			}
			return false;
		}

		// ---------------------------------------------------------------------
		private bool IsCacheCurrent(SchedulerJob job)
		{
			// Cache is ok if timestamp less than 20 seconds ago
			return (DateTime.Now - job.TimeStamp).TotalSeconds < C_SchedulerJob_Cache_Age_Seconds;
		}

		// ---------------------------------------------------------------------
		public bool NoJobFound(string jobKey)
		{
			lock (jobCache)
			if (jobCache.ContainsKey(jobKey))
			{
				SchedulerJob job = jobCache[jobKey];
				if (IsCacheCurrent(job) && job.HostIdx == -1)
					return true;
			}
			return false;
		}

		// ---------------------------------------------------------------------
		public void Add(SchedulerJob job, string jobKey)
		{
			lock (jobCache)
			{
				// A null job becomes a placeholder that HasValidData and NoJobFound read as no job
				// found, and an existing key is overwritten.
				jobCache[jobKey] = job ?? new SchedulerJob { HostIdx = -1 };
			}
		}

		// ---------------------------------------------------------------------
		public string JobKey(string reportId, string companyId, string userId)
		{
			return reportId + "/" + companyId + "/" + userId;
		}
	}
}
