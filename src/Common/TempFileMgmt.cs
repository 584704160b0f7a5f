/*
 * Keeps a shared table of temp paths, each with the PageInfo that last used it, and runs a single
 * background thread that periodically cleans them. RegisterPath adds or refreshes an entry and
 * starts the thread when none is running. ManageTempSpace sleeps, runs Cleanup.CleanupProcess for
 * each path referenced recently enough, drops stale paths, and ends once the table is empty.
 * Additions, removals and the running flag change under LockingObject, while some lookups read the
 * table without it. Settings come from SystemConfiguration once, in the static constructor.
 */
using System;
using System.Threading;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Manages temporary files by watching process long operations.
    /// </summary>
    public class TempFileMgmt
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private class PathStatus
        {
            public int UsageCnt { get; set; }
            public System.DateTime LastReference { get; set; }

            public string TempPath
            {
                // Read through the current PageInfo, so it follows whichever page last registered
                // the path.
                get { return PageInfo.SetupData.TempPath; }
            }
            public PageInfo PageInfo { get; set; }
            
            /// <summary>
            /// Minutes since the last RegisterPath call for this path, compared against
            /// maxReferenceAge.
            /// </summary>
            public double ReferenceAge
            {
                get { return (System.DateTime.Now - LastReference).TotalMinutes; }
            }

            public PathStatus()
            {
                UsageCnt = 0;
                LastReference = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Keyed by the temp path taken at registration time.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, PathStatus> tempPathList = new System.Collections.Generic.Dictionary<string, PathStatus>();
        private static object LockingObject = string.Empty;
        private static bool isEnabled = false;
        /// <summary>
        /// Minutes a path may go unreferenced before it is dropped; threadSleepTime is in seconds.
        /// </summary>
        private static double maxReferenceAge = 30;
        private static int threadSleepTime = 300;

        /// <summary>
        /// Gets a value that identifies if the thread is running.
        /// </summary>
        static bool IsThreadRunning
        {
            get;
            set;
        }

        private static bool isLoggingEnabled
        {
            get
            {
                return logger.IsDebugEnabled;
            }
        }

        static TempFileMgmt()
        {
            logger.Info("Checking For Config Items");

            isEnabled = SystemConfiguration.TempFileMgmtEnabled;

            // Only values above 1 override the defaults, so a configured 0 or 1 keeps 300 seconds
            // and 30 minutes.
            if(SystemConfiguration.TempFileMgmt_ThreadSleepTime > 1)
            {
                threadSleepTime = SystemConfiguration.TempFileMgmt_ThreadSleepTime;
            }

            if(SystemConfiguration.TempFileMgmt_MaxReferenceAge > 1)
            {
                maxReferenceAge = SystemConfiguration.TempFileMgmt_MaxReferenceAge;
            }
        }

        /// <summary>
        /// Gets a value indicating if temp file management is enabled.
        /// </summary>
        public static bool IsEnabled {
			get { return isEnabled; }
			set 
            {
                isEnabled = value;
                lock (LockingObject)
                {
                    // Emptying the table makes a running thread end after its next pass.
                    tempPathList.Clear();
                }
            }
		}

        /// <summary>
        /// Manages the temporary space, including files and folders.
        /// </summary>
        /// <param name="cleanupThreadParams">Cleanup thread parameters, which hold security credentials.</param>
        public static void ManageTempSpace(object cleanupThreadParams)
        {
            // Starts from an empty PageInfo cache and tags this thread's log output before
            // impersonating the registering identity at lowest priority.
            PageInfoCache.Clear();
            Log.SetThreadReportId("ManageTempSpace");

            ((Cleanup.CleanupThreadParams)cleanupThreadParams).Start();

            logger.Info(string.Format(@"Thread Running. maxReferenceAge:{0}s threadSleepTime:{1}s", maxReferenceAge, threadSleepTime));
            while (true)
            {
                if(logger.IsDebugEnabled)
                {
                    ObjectReferenceTracker.LogStatus();
                }

                // Sleeping comes first, so a newly started thread waits a full interval before its
                // first cleanup.
                System.Threading.Thread.Sleep(threadSleepTime * 1000); // convert seconds to milliseconds
                if (isLoggingEnabled)
                {
                    logger.Debug(string.Format(@"Manage Temp Space. List Size:{0}", tempPathList.Count));
                }

                try
                {
                    //avoid modifing loop target during iteration,
                    //but this means things could be removed and we might not get all the files cleaned
                    foreach (String tempPath in System.Linq.Enumerable.ToList(tempPathList.Keys))
                    {
                        PathStatus pathStatus = null;
                        // The entry may have vanished since the key snapshot, for example after
                        // IsEnabled cleared the table.
                        if (tempPathList.TryGetValue(tempPath, out pathStatus))
                        {
                            // Each cleanup runs with that path's own PageInfo made active for its
                            // duration.
                            using (new PageInfoActive(pathStatus.PageInfo, "TempFileMgmt.ManageTempSpace"))
                            {
                                try 
                                {
                                    // Example: with maxReferenceAge 30, a path last registered 10
                                    // minutes ago is cleaned, while one last registered 45 minutes
                                    // ago is removed instead.
                                    if (pathStatus.ReferenceAge < maxReferenceAge)
                                    {
                                        if (isLoggingEnabled)
                                        {
                                            logger.Debug(string.Format(@"Check Temp Path:{0} ReferenceAge:{1:N0}", pathStatus.TempPath, pathStatus.ReferenceAge));
                                        }
                                        new Cleanup(pathStatus.PageInfo).CleanupProcess();
                                    }
                                    else
                                    {
                                        lock (LockingObject)
                                        {
                                            if (isLoggingEnabled)
                                            {
                                                logger.Debug(string.Format(@"Remove Temp Path:{0} ReferenceAge:{1:N0}", pathStatus.TempPath, pathStatus.ReferenceAge));
                                            }
                                            tempPathList.Remove(tempPath);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one path is logged and the remaining paths are
                                    // still processed.
                                    logger.Error("Exception during temp space management, tempPath=" + tempPath, ex);
                                }
                            }
                        }
                    }
                    // The empty check and clearing IsThreadRunning share the lock that
                    // RegisterPath adds under, so a path added concurrently is either seen here or
                    // finds the flag false and starts a new thread.
                    lock (LockingObject)
                    {
                        if (tempPathList.Count == 0)
                        {
                            logger.Info("TempPathList is empty - thread will terminate");
                            IsThreadRunning = false;
                            break;
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Errors outside the per-path handler are logged and the loop keeps running.
                    logger.Error("Exception during temp space management", ex);
                }
            }
        }

        /// <summary>
        /// Registers a temporary path.
        /// </summary>
        /// <param name="pageInfo">The page info whose temporary path is being registered.</param>
        public static void RegisterPath(PageInfo pageInfo)
        {
            // When disabled nothing is recorded and no thread is started.
            if (!isEnabled)
            {
                return;
            }

            string tempPath = pageInfo.SetupData.TempPath;
            PathStatus pathStatus = null;
            // The first lookup is unlocked; a miss is confirmed again under the lock before
            // adding.
            bool tempPathFound = tempPathList.TryGetValue(tempPath, out pathStatus);

            if (!tempPathFound)
            {
                if (isLoggingEnabled)
                {
                    logger.Debug("Register New Temp Path:" + tempPath);
                }
                lock (LockingObject)
                {
                    tempPathFound = tempPathList.TryGetValue(tempPath, out pathStatus);
                    if (!tempPathFound)
                    {
                        // another thread could already have added one, thats why we check
                        tempPathList.Add(tempPath, new PathStatus() { PageInfo = pageInfo });
                    }
                }
            }

            // A brand-new entry keeps UsageCnt 0; only a path already present, including one
            // another thread added meanwhile, gets its count, timestamp and PageInfo refreshed.
            if (tempPathFound)
            {
                pathStatus.UsageCnt++;
                pathStatus.LastReference = System.DateTime.Now;
                pathStatus.PageInfo = pageInfo;
                if (isLoggingEnabled)
                {
                    logger.Info(string.Format(@"Register Temp Path:{0} UsageCnt:{1}", tempPath, pathStatus.UsageCnt));
                }
            }

            if (!IsThreadRunning)
            {
                lock (LockingObject)
                {
                    // Re-checked under the lock so concurrent callers start at most one thread.
                    if (!IsThreadRunning)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("Starting Temp Clean Process Thread");
                        }

                        Thread thread = new Thread(new ParameterizedThreadStart(ManageTempSpace));
                        thread.SetApartmentState(ApartmentState.MTA);
                        System.Security.Principal.WindowsIdentity windowsIdenity = System.Security.Principal.WindowsIdentity.GetCurrent();
                        thread.Start(new Cleanup.CleanupThreadParams(windowsIdenity));
                        // Set while still holding the lock, so the thread cannot clear the flag
                        // before it is set, since its exit path needs the same lock.
                        IsThreadRunning = true;
                    }
                }
            }
        }
	}
}
