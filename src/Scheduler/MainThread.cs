/*
 * Runs the scheduler service loop. RunService samples CPU and memory on a repeating timer, then
 * repeatedly cleans up aged files, reloads configuration, reaps finished job threads and starts
 * ready jobs. It keeps going until AbortRequest is set or three loop errors have occurred. RunJob
 * starts each job from the JobQueue on its own thread and arms an optional timeout that aborts
 * that thread. RunJobThread executes the job and then saves, reschedules or removes it. Active
 * jobs live in the lock-guarded ActiveJobCollection, which CheckActiveJobStatus reads by thread
 * state to drop finished jobs and set their status.
 */
using System;
using System.IO;
using System.Timers;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Runtime.Remoting;
using System.Security;
using System.Text.RegularExpressions;

using QuaneVo.Api;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Widgets;

using log4net;



namespace QuaneVo.Api.Scheduler
{
	public class MainThread
	{
		#region private variables

		protected const int m_sleepTime = 10000;

		/// <summary>
		/// The constructor starts this queue with the main PageInfo, and each pass of the outer
		/// service loop reloads it.
		/// </summary>
		protected JobQueue jobQueue = new JobQueue();
		
		protected bool m_console_ind = false;
		/// <summary>
		/// True only while the main loop is inside Thread.Sleep; a finally block resets it even if
		/// the sleep throws.
		/// </summary>
		protected bool m_sleeping = false;
		/// <summary>
		/// Read once per pass of the inner loop, so setting it ends the loop only after the current
		/// sleep and pass finish.
		/// </summary>
		protected bool m_abort_request = false;
		protected bool m_running = false;

		/// <summary>
		/// Jobs whose threads RunJob has started and that CheckActiveJobStatus has not yet removed.
		/// </summary>
		protected ActiveJobCollection activeJobs = new ActiveJobCollection();

		/// <summary>
		/// Period of the repeating resource-sampling timer in milliseconds, so the stats refresh
		/// every 6 seconds.
		/// </summary>
		private double resourceTimerInterval = 6000;

		#endregion

		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		static PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
		static PerformanceCounter memoryCounter = new PerformanceCounter("Memory", "Available MBytes");

		static int maxCpuSamples = 5;
		/// <summary>
		/// Ring buffer of the last five CPU readings; cpuIndx is the next slot to write and wraps
		/// to zero when it reaches maxCpuSamples.
		/// </summary>
		static double[] cpuUsageValues = new double[maxCpuSamples];
		static int cpuIndx = 0;
		static double idleCpu = 0;

		static double freeMemory = 0;

		/// <summary>
		/// Counts every sample ever taken, unlike cpuIndx which wraps; it is used only to log every
		/// tenth sample.
		/// </summary>
		static int totalSamples = 0;
		/// <summary>
		/// Serialises UpdateResourceStats between the timer's pool threads and the direct call in
		/// RunService.
		/// </summary>
		static object lockObject = new object();

		/// <summary>
		/// Captures the leading run of lowercase hex digits and dashes before the first underscore,
		/// so 'ab12-cd_x.tmp' yields 'ab12-cd' for matching against cache job ids.
		/// </summary>
		private static Regex GuidFileRegex = new Regex("^([a-f0-9-]+)_");

		PageInfo pageInfo;

		/// <summary>
		/// Tags the log context for the main thread, builds the PageInfo that queue calls on this
		/// thread use, and starts the job queue with it before RunService runs.
		/// </summary>
		public MainThread()
		{
			ThreadContext.Properties["JobId"] = "main";
			ThreadContext.Properties["ReportId"] = "main";
			pageInfo = new PageInfo(true, true, false);
			log.Info("MainThread has created a working PageInfo : "+ pageInfo.PageInfoId);
			jobQueue.Start(pageInfo);
		}

		private int SignalCounter(int count)
		{
			return count;
		}


		public bool Sleeping 
		{
			get {return m_sleeping;}
			set 
			{
				m_sleeping = value;
			}
		}

		public bool AbortRequest
		{
			get{ return m_abort_request;}
			set
			{
				m_abort_request = value;
				LogInfoFormat("MainThread: Abort Request Set to {0}", value);
			}
		}


		public bool Running
		{
			get{ return m_running;}
			set{ m_running = value;}
		}


		public bool ConsoleInd
		{
			get{ return m_console_ind;}
			set{ m_console_ind = value;}
		}



		/// <summary>
		/// Starts one job on a new thread and records it as active. If the timeout timer fires
		/// first, it disposes itself and aborts the thread with a Timedout state that RunJobThread
		/// recognises.
		/// </summary>
		private void RunJob(object jobObject)
		{
			Job job = (Job) jobObject;

			// A MaxJobExecutionMinutes of zero or less means no limit, so the timer is left
			// disabled. 2 gives 120000 ms.
			System.Timers.Timer timer = new System.Timers.Timer() { AutoReset = false };
			if (Config.MaxJobExecutionMinutes > 0)
			{
				timer.Interval = Config.MaxJobExecutionMinutes * 60 * 1000;
			}

			if (log.IsDebugEnabled)
			{
				// With no limit set, this logs the Timer's default 100 ms interval, shown as 0.1s,
				// rather than a real limit.
				log.Debug(string.Format("Setting Job Timer for {0:#,0.##}s", timer.Interval / 1000));
			}

			ParameterizedThreadStart start = new ParameterizedThreadStart(RunJobThread);
			// A multicast delegate runs its targets in order, so the timer is disposed after
			// RunJobThread returns normally, stopping a pending timeout.
			start += (o) =>
			{
				timer.Dispose();
			};
			Thread thread = new Thread(start);

			// Allow all of the time in our interval to the thread execution,
			// setup a timer to abort the thread forcefully on timeout.
			job.ActiveJobInfo.thread = thread;
			job.ActiveJobInfo.StartTime = DateTime.Now;

			timer.Elapsed += new ElapsedEventHandler((sender, e) =>
			{
				log.Error(string.Format("Abort JobThread for Timeout job:{0}", job.JobInfo.JobId));
				timer.Dispose();
				ExecutionTimeoutCallback(sender, e, thread);
			});
			// The timer is enabled only here, after the thread exists and the handler is attached,
			// so it cannot fire against an incomplete setup.
			timer.Enabled = Config.MaxJobExecutionMinutes > 0;


			if (log.IsInfoEnabled)
			{
				log.Info(string.Format("Start job execution for job {0} on Thread #{1}", job.JobInfo.JobId, thread.ManagedThreadId));
			}

			// Start it off
			thread.Start(job);

			// Add it to the active job list
			activeJobs.Add(job);
		}


		private void ExecutionTimeoutCallback(object sender, ElapsedEventArgs e, Thread thread)
		{
			// Raises ThreadAbortException in the job thread with a WrReportAbortInfo carrying
			// Timedout, which RunJobThread's catch inspects to log a timeout.
			thread.Abort(new WrReportAbortInfo(ExecutionPhase.Timedout));

			// Not sure if this is useful here, do it anyway for now
			Utilities.CollectGarbage();
		}


		/// <summary>
		/// Body of every job thread. It loads the job XML from the scheduler file unless the job
		/// came from the queue service, marks the job Running and executes it under an active
		/// PageInfo. Its finally block then saves the job, frees the XML and, where they apply,
		/// reschedules it or removes it from the queue.
		/// </summary>
		private void RunJobThread(object jobObject)
		{
			PageInfoCache.Clear();

			PageInfo threadPageInfo = new PageInfo(false, true, false);
			Job job = (Job) jobObject;

			job.ClearPageInfo();

			Log.SetContext("JobId", job.JobInfo.JobId.ToString(), false);
			if (!job.GotFromQueueService)
			{
				// Need to load the XML job file from the scheduler xml
				SchedulerJob schedulerJob = new SchedulerJob(threadPageInfo);
				schedulerJob.LoadFn(job.JobInfo.FullPath, false);
				job.SetXML(schedulerJob.Xml, false);
			}

			Log.SetThreadReportId(null);
			// Running counts as live for SynchronousJobCount and Suspend, so this status must be
			// set before Execute.
			jobQueue.SetJobStatus(job, JobStatus.Running);
			LogInfoFormat("Job Start JobId={1} type={0}", job.JobInfo.Type, job.JobInfo.JobId);

			try
			{
				using (PageInfoActive pay = new PageInfoActive(job.PageInfo, "SchedulerService.RunJobThread"))
				{
					using (PerfLog pl = new PerfLog("RunJobThread", pay.PageInfo, PerfLog.Level.Info))
					{
						job.PageInfo.SchemaCache.Clear();

						// A false result is only logged; this method sets no status for it.
						bool result = job.Execute();
						if (result)
						{
							LogInfoFormat("Job Execute Success #{1} '{0}'", job.JobInfo.Type, job.JobInfo.JobId);
						}
						else
						{
							log.ErrorFormat("Executing job {1} {0} returned a non-zero condition", job.JobInfo.Type, job.JobInfo.JobId);
						}
					}
				}
			}
			catch (ThreadAbortException tae)
			{
				// The abort is handled whatever the log level; this check only guards the
				// messages. The runtime rethrows ThreadAbortException after the catch, but finally
				// still runs.
				if (log.IsInfoEnabled)
				{
					WrReportAbortInfo abortInfo = tae.ExceptionState as WrReportAbortInfo;
					if (abortInfo != null && abortInfo.PostAbortPhase == ExecutionPhase.Timedout)
					{
						log.Info("Job timed out");
					}
					else
					{
						log.Info("Job Was cancelled - ThreadAbortException");
					}
				}
			}
			catch (Exception ex)
			{
				EventLogger.LogException(log, string.Format("RunJobThread #{0} caught an exception", job.JobInfo.JobId), ex);
			}
			finally
			{
				try
				{
					// When DoNotAbendExecutionCacheJobs is set, execution-cache jobs that ended
					// Abended or Timedout go back to Ready with their cache marked invalid. That
					// status lets the Ready check below reschedule them.
					if (job.JobInfo.IsExecutionCache)
					{
						if (job.JobInfo.Status == JobStatus.Abended || job.JobInfo.Status == JobStatus.Timedout)
						{
							if (Config.DoNotAbendExecutionCacheJobs)
							{
								log.Warn(string.Format("Execution Cache Job {0} abended but is being reset to Ready", job.JobInfo.JobId));
								job.JobInfo.IsCacheValid = false;
								jobQueue.SetJobStatus(job, JobStatus.Ready);
							}
						}
					}

					if (job.JobInfo.Status == JobStatus.Ready)
					{
						job.Reschedule();
					}
					// Save runs whatever the outcome, and any exception in this cleanup is logged
					// rather than thrown out of the thread.
					job.Save();
					job.FreeXml();
					// Only queue-service jobs are removed here; jobs loaded from the scheduler
					// file are left in the queue.
					if (job.GotFromQueueService)
					{
						jobQueue.RemoveJob(job);
					}
				}
				catch(Exception e)
				{
					log.Error("Exception while trying to save job", e);
				}
			}
			// Not reached after an abort, because the rethrown ThreadAbortException ends the
			// thread once finally completes.
			log.Info(string.Format("Thread finished on Job {0}", job.JobInfo.JobId));
		}




		/// <summary>
		/// Starts the job like any other and returns without waiting. Suspend then pauses every
		/// active suspendable job that is Ready or Running.
		/// </summary>
		public void RunJobSynchronous(object jobObject)
		{
			RunJob(jobObject);
			activeJobs.Suspend();
		}






		/// <summary>
		/// Takes one CPU sample into the ring buffer and refreshes idleCpu and freeMemory. Unfilled
		/// zero slots are left out of the divisor: samples 20 and 40 with three empty slots give
		/// sum 60, tally 2 and idle 70. A real reading of exactly 0 is likewise left out.
		/// </summary>
		private void UpdateResourceStats()
		{
			lock (lockObject)
			{
				double currentCpuLoad = cpuCounter.NextValue();
				cpuUsageValues[cpuIndx] = currentCpuLoad;
				cpuIndx++;
				totalSamples++;
				if (cpuIndx >= maxCpuSamples)
				{
					cpuIndx = 0;
				}

				double sumResult = 0;
				double tally = 0;
				for (int i = 0; i < cpuUsageValues.Length; i++)
				{
					sumResult += cpuUsageValues[i];
					if (cpuUsageValues[i] != 0)
					{
						tally += 1;
					}
				}
				idleCpu = 100 - sumResult / tally;
				freeMemory = memoryCounter.NextValue();

				// At the 6 second sampling interval this logs about once a minute.
				if (totalSamples % 10 == 0 && log.IsDebugEnabled)
				{
					log.DebugFormat("Idle Cpu: {0:F2}, Free Memory: {1}", idleCpu, freeMemory);
				}
			}
		}


		/// <summary>
		/// Returns the value from the latest sample without taking lockObject.
		/// </summary>
		public static double IdleCpu
		{
			get { return idleCpu; }
		}

		/// <summary>
		/// Megabytes of available memory, from the 'Available MBytes' counter.
		/// </summary>
		public static double FreeMemory
		{
			get { return freeMemory; }
		}

		/// <summary>
		/// Blocking main loop of the service. The outer loop reloads the queue and retries after an
		/// exception, giving up after the third. Each inner pass sleeps 1 second while jobs are
		/// active and Config.SleepTime seconds otherwise, and the method returns only after
		/// AbortRequest or three failures.
		/// </summary>
		public void RunService()
		{
			//*.............................................................................
			//** Create System.Diagnostics.PerformanceCounters for later use
			//*.............................................................................

			cpuCounter.NextValue();
			// The first NextValue of a '% Processor Time' counter returns 0, so the call above
			// primes it and this first stored sample is a real reading.
			UpdateResourceStats();

			//*.............................................................................
			//* Take a sample every 6 seconds
			//*.............................................................................

			System.Timers.Timer resourceTimer = new System.Timers.Timer(resourceTimerInterval) { AutoReset = true };
			resourceTimer.Elapsed += new ElapsedEventHandler((sender, e) =>
			{
				UpdateResourceStats();
			});
			resourceTimer.Enabled = true;


			int errorCount = 0;

			// errorCount is never reset, so the three failures that end the loop need not be
			// consecutive.
			while (errorCount < 3)
			{
				LogInfo("Loading JobQueue");
				jobQueue.LoadQueue(pageInfo);
				LogInfo("JobQueue loaded, " + jobQueue.Count.ToString() + " total jobs");

				try
				{
					log.Info("this.PageInfo:" +  pageInfo.PageInfoId);
					log.Info("GetPageInfo:" +  PageInfoCache.GetPageInfo(true).PageInfoId);
					log.Info("SetupData is Null? : " + (pageInfo.SetupData == null ? "True" : "False"));
					log.Info(string.Format("LoadAssemblyInExternalDomain:{0}", Config.LoadAssemblyInExternalDomain));

					pageInfo.Clear();

					while (!AbortRequest)
					{
						//*.....................................................................
						//*  Cleanup excess files 
						//*.....................................................................
						Cleanup();	

						//*.....................................................................
						//*  Reload config
						//*.....................................................................
						Config.Initialize();

						LogDebugFormat("Process threads: {0}", Process.GetCurrentProcess().Threads.Count);
						//*.....................................................................
						//*  End of job check
						//*.....................................................................
						if (activeJobs.Count > 0)
						{
							CheckActiveJobStatus();
						}

						// No new jobs start while any synchronous job is Ready or Running.
						if (activeJobs.SynchronousJobCount == 0)
						{
							//*..............................................................
							//*  Check for any new jobs
							//*..............................................................

							StartNewJobs();
						} 

						//*..............................................................
						//*  Either sleep for the configured sleep time 
						//*  or if there are any active threads just sleep
						//*  long enough to keep the load on the system
						//*  very low.
						//*..............................................................

						int sleepSeconds = activeJobs.Count > 0 ? 1 : Config.SleepTime;

						try
						{
							//*.............................................
							//*  Sleep while we have active threads
							//*.............................................

							try
							{
								LogDebugFormat("Going to sleep Active Threads:{0}", activeJobs.Count);

								Sleeping = true;
								// An exception during the sleep, such as
								// ThreadInterruptedException from Thread.Interrupt, is logged
								// below and the loop carries on.
								System.Threading.Thread.Sleep(1000*sleepSeconds);
							}
							catch (Exception E)
							{
								LogInfo("Thread was woken:" + E.Message);
							}
						}
						finally
						{
							Sleeping = false;
						}
					}

					LogInfo("Loop termination on AbortRequest");
					// Leaves the outer retry loop so that shutdown follows a normal abort.
					break;
				}
				catch (Exception theError)
				{
					// The count is logged before it is incremented, so the three failures log as
					// 0, 1 and 2.
					log.Error("Error in main service loop, error count: "+ errorCount.ToString(), theError);
					errorCount++;
				}
			}


			LogInfo("Shutting down service...");

			PuppeteerWidgetRasterizer.CloseChromimumProcesses();
			Thread.Sleep(5000);

		}
		#region Check Job Status

		/// <summary>
		/// Checks each active job's thread state under the collection's lock. Finished jobs are
		/// gathered and removed after Iterate returns, because removing inside it would change the
		/// list during its foreach. An aborted job still at Ready keeps its status, UserAbort
		/// becomes Deleted, and any other status becomes Abended.
		/// </summary>
		private void CheckActiveJobStatus()
		{
			List<Job> completedJobList = new List<Job>();

			activeJobs.Iterate(job =>
			{
				LogDebugFormat("Job {0} is currently in state {1}", job.JobInfo.JobId, job.ActiveJobInfo.thread.ThreadState);
				// ThreadState is a flags enum, so only these exact values match.
				switch (job.ActiveJobInfo.thread.ThreadState)
				{
					case System.Threading.ThreadState.Running:
					case System.Threading.ThreadState.Background:
					case System.Threading.ThreadState.WaitSleepJoin:
						LogDebugFormat("Job {0} has been running for {1}s", job.JobInfo.JobId, job.ActiveJobInfo.RunTime);
						break;

					case System.Threading.ThreadState.Stopped:
						LogInfoFormat("Job {0} has completed after {1}s", job.JobInfo.JobId, job.ActiveJobInfo.RunTime);
						job.ActiveJobInfo.thread = null;
						completedJobList.Add(job);
						break;

					// Mono reports a thread ended by an abort as Stopped | AbortRequested.
					case System.Threading.ThreadState.Aborted:
					case System.Threading.ThreadState.Stopped | System.Threading.ThreadState.AbortRequested:
						job.ActiveJobInfo.thread = null;
						completedJobList.Add(job);

						if (job.JobInfo.Status == JobStatus.Ready)
						{
							// we ok
						}
						else if (job.JobInfo.Status == JobStatus.UserAbort)
						{
							jobQueue.SetJobStatus(job, JobStatus.Deleted);
							LogInfoFormat("Job {0} was UserAborted and will be deleted", job.JobInfo.JobId);
						}
						else
						{
							log.ErrorFormat("Job {0} has aborted after {1}s", job.JobInfo.JobId, job.ActiveJobInfo.RunTime);
							jobQueue.SetJobStatus(job, JobStatus.Abended);
						}

						break;

					// Other states, such as Unstarted or combinations that include suspend flags,
					// leave the job active until a later pass.
					default:
						break;
				}
			});

			for (int jobindx = 0; jobindx < completedJobList.Count; jobindx++)
			{
				LogInfoFormat("Removing Job {0} from active job list", completedJobList[jobindx].JobInfo.JobId);
				activeJobs.Remove(completedJobList[jobindx]);
			}
			completedJobList.Clear();
		}

		#endregion

		#region Start New Job

		/// <summary>
		/// Resumes suspended threads if no synchronous job is live. It then pulls ready jobs and
		/// starts them until none is returned or SimultaneousJobMax jobs are active. When the queue
		/// service is in use, the loop runs even when the local queue count is zero.
		/// </summary>
		private void StartNewJobs()
		{
			// Determine if the no non-suspendable jobs are active
			activeJobs.Unsuspend();

			//** See if we are below the max simultaneous jobs setting 
			//** and if we are idle enough to kick off some more jobs

			while ((jobQueue.Count > 0 || JobQueue.UsingQueueService) && activeJobs.Count < Config.SimultaneousJobMax)
			{
				Job job = jobQueue.GetNextReadyJob(pageInfo);

				// Null means nothing is ready now; the next main-loop pass tries again.
				if (job == null)
				{
					break;
				}

				RunJob(job);

				// Need to sleep for more than 1s here to make sure we don't pick up the same
				// job multiple times.
				System.Threading.Thread.Sleep(1000);
			}
		}
		#endregion


		private void remObj_Progress(int i)
		{
			LogInfoFormat("Progress Report: Count={0}", i);
		}

		/// <summary>
		/// Runs once per main-loop pass. Temp files belonging to live execution-cache jobs are
		/// spared, and a negative FlushTime or SyncFlushTime turns off its flush.
		/// </summary>
		private void Cleanup()
		{
			CleanupFolder(Config.TempDirectory, true);
			CleanupFolder(Config.ExportDirectory, false);

			if (Config.FlushTime >= 0)
			{
				jobQueue.Flush(Config.FlushTime, false, wrScheduleManagerViewLevel.All, null, null);
			}

			if (Config.SyncFlushTime >= 0)
			{
				jobQueue.Flush(Config.SyncFlushTime, true, wrScheduleManagerViewLevel.All, null, null);
			}

			Utilities.CollectGarbage();
		}


		/// <summary>
		/// Builds the id strings of Ready execution-cache jobs, using CacheJobId unless it is
		/// Guid.Empty. Guid.ToString gives the lowercase dashed form that GuidFileRegex captures.
		/// The locals activeJobs and jobQueue hide the fields of the same names.
		/// </summary>
		private HashSet<string> GetActiveCacheJobs()
		{
			HashSet<string> activeJobs = new HashSet<string>();
			JobQueue jobQueue = new JobQueue();
			List<JobInfo> jobInfoList = jobQueue.GetJobStatusList(false, wrScheduleManagerViewLevel.All,
				null, null, false, false);
			foreach (JobInfo jobInfo in jobInfoList)
			{
				if (jobInfo.Status == JobStatus.Ready &&
					jobInfo.IsExecutionCache)
				{
					string checkJobId = jobInfo.CacheJobId != Guid.Empty ? jobInfo.CacheJobId.ToString() : jobInfo.JobId.ToString();
					if (!activeJobs.Contains(checkJobId))
					{
						activeJobs.Add(checkJobId);
					}
				}
			}
			return activeJobs;
		}

		/// <summary>
		/// Deletes files directly in path, without visiting subfolders, that were last written
		/// before the cutoff. With MaxTempFileAge 60 at 10:00 the cutoff is 09:00. A file that
		/// fails to delete is skipped silently, and any other error is logged so the main loop
		/// continues.
		/// </summary>
		private void CleanupFolder(string path, bool checkForCacheJobs)
		{
			try
			{
				HashSet<string> activeJobs = null;
				if (checkForCacheJobs)
				{
					activeJobs = GetActiveCacheJobs();
				}

				DateTime agedFileDate = DateTime.Now.AddMinutes(Config.MaxTempFileAge * -1);
				DirectoryInfo sourceDirectoryInfo = new DirectoryInfo(path);
				FileInfo[]  fileInfoList = sourceDirectoryInfo.GetFiles();

				if (log.IsDebugEnabled)
				{
					log.Debug(string.Format("Cleanup files in {0} which are older than {1:s}", path, agedFileDate));
				}

				foreach (FileInfo fileInfo in fileInfoList)
				{
					if (fileInfo.LastWriteTime < agedFileDate)
					{
						if (checkForCacheJobs)
						{
							Match match = GuidFileRegex.Match(fileInfo.Name);
							// activeJobs is non-null here because checkForCacheJobs is true.
							if (match.Success && activeJobs.Contains(match.Groups[1].Value))
							{
								if (log.IsDebugEnabled)
								{
									log.Debug("Skipping Cache File " + fileInfo.Name);
								}
								continue;
							}
						}

						try
						{
							fileInfo.Delete();
						}
						catch
						{}
					}
				}
			}
			catch (Exception e)
			{
				log.Error("Exception while cleaning up files in " + path, e);
			}
		}

		#region log wrappers

		/// <summary>
		/// Prefixes the message with the managed heap size in bytes.
		/// </summary>
		private void LogInfo(string msg)
		{
			if (log.IsInfoEnabled)
			{
				log.Info(GC.GetTotalMemory(false).ToString() + ": " + msg);
			}
		}

		private void LogInfoFormat(string format, params object[] msg)
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat(format, msg);
			}
		}

		private void LogDebug(string msg)
		{
			if (log.IsDebugEnabled)
			{
				log.Debug(GC.GetTotalMemory(false).ToString() + ": " + msg);
			}
		}

		private void LogDebugFormat(string format, params object[] msg)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat(format, msg);
			}
		}

		#endregion



		/// <summary>
		/// List of started jobs, guarded by locking the list itself. Monitor locks are reentrant,
		/// so SynchronousJobCount, NonSuspendableJobCount and Suspend can call Iterate while
		/// already holding it. Count reads the list without locking.
		/// </summary>
		public class ActiveJobCollection
		{
			public void Add(Job job)
			{
				lock (jobs)
				{
					jobs.Add(job);
				}
			}

			public void Remove(Job job)
			{
				lock (jobs)
				{
					jobs.Remove(job);
				}
			}

			public void Iterate(Action<Job> callback)
			{
				lock (jobs)
				{
					foreach (Job job in jobs)
					{
						callback(job);
					}
				}
			}

			public int Count
			{
				get { return jobs.Count; }
			}

			/// <summary>
			/// Synchronous jobs still Ready or Running; a non-zero value blocks StartNewJobs and
			/// Unsuspend.
			/// </summary>
			public int SynchronousJobCount
			{
				get
				{
					int count = 0;
					Iterate(job =>
					{
						if (job.IsSynchronous)
						{
							if (job.JobInfo.Status == JobStatus.Ready ||
								job.JobInfo.Status == JobStatus.Running)
							{
								count++;
							}
						}
					});
					return count;
				}
			}

			public int NonSuspendableJobCount
			{
				get
				{
					int count = 0;
					lock (jobs)
					{
						Iterate(job =>
						{
							if (!job.IsSuspendable)
							{
								if (job.JobInfo.Status == JobStatus.Ready ||
									job.JobInfo.Status == JobStatus.Running)
								{
									count++;
								}
							}
						});
					}
					return count;
				}
			}

			public void Suspend()
			{
				lock (jobs)
				{
					Iterate(job =>
					{
						if (job.IsSuspendable)
						{
							if (job.JobInfo.Status == JobStatus.Ready ||
								job.JobInfo.Status == JobStatus.Running)
							{
								SuspendThread.Suspend(job.ActiveJobInfo.thread.ManagedThreadId);
							}
						}
					});
				}
			}

			/// <summary>
			/// Resumes threads only when no synchronous job is Ready or Running, so a pending
			/// synchronous job keeps the others paused.
			/// </summary>
			public void Unsuspend()
			{
				if (SynchronousJobCount == 0)
				{
					SuspendThread.Unsuspend();
				}
			}

			private List<Job> jobs = new List<Job>();
		}
	}
}
