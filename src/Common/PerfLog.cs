/*
 * Times a block of work. The constructor logs an enter record, and Dispose logs an exit record
 * with wall-clock, stopwatch, whole-process CPU and current-thread CPU times. Per-thread state
 * links nested instances: a depth counter and a stack of ids give each record its parent's id and
 * its nesting depth. So instances must be disposed on the thread that made them, in reverse order
 * of creation, as nested using blocks do. A process-wide flag, probed once under a lock, switches
 * logging off for all later instances if process CPU time cannot be read or if an exit record ever
 * fails.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;
using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
    public class PerfLog : Logger, IDisposable
    {
        public enum Level {
            Debug,
            Info,
            Warn,
            Error
        };

        /// <summary>
        /// Counts the open, logging instances on this thread. DepthMsg draws it as dashes, so depth
        /// 3 gives "---".
        /// </summary>
        private static readonly ThreadLocal<int> ThreadDepth = new ThreadLocal<int>(() => 0);
        /// <summary>
        /// Holds the ids of open instances on this thread. The top id becomes the parent of the
        /// next instance created.
        /// </summary>
        private static readonly ThreadLocal<Stack<string>> IdStack = new ThreadLocal<Stack<string>>(() => new Stack<string>());
        private static readonly object LockObject = new object();
        /// <summary>
        /// Null means the process CPU time has not been probed yet. True disables perf logging for
        /// the rest of the process, since no code here sets it back.
        /// </summary>
        private static bool? IsPerfLogDisabled = null;

        private readonly string id = Utilities.GetGuid();
        private readonly string userId = "?";
        private readonly string companyId = "?";
        private readonly string sessionNum = "?";

        private readonly string eventName;
        private readonly DateTime startTime;
        private readonly TimeSpan startProcessorTime;
        private readonly TimeSpan startThreadTime;
        private readonly Stopwatch stopWatch;
        private readonly ExecutionStopwatch eStopWatch;
        private readonly int threadId;
        /// <summary>
        /// When false, Dispose returns at once, so only instances that logged an enter record touch
        /// the depth counter and id stack on exit.
        /// </summary>
        private readonly bool isLoggingEnabled;
        private readonly Level loggingLevel = Level.Info;

        public string DepthMsg { get { return new string('-', ThreadDepth.Value) ; } }

        public PerfLog(string eventName, PageInfo pageInfo, Level level = Level.Info) : base("Perf Logger")
        {
            
            // Checked once outside the lock for speed and again inside it, so concurrent first
            // calls run the probe only once.
            if (!IsPerfLogDisabled.HasValue)
            {
                lock (LockObject)
                {
                    if (!IsPerfLogDisabled.HasValue)
                    {
                        // attempt to get the GetCurrentProcess one time, if that fails it means we likely do not have permission for this so we disable PerfLogging entirely
                        try
                        {
                            var time = Process.GetCurrentProcess().TotalProcessorTime;
                            IsPerfLogDisabled = false;
                        }
                        catch (Exception ex)
                        {
                            Log.GetLogger(LOGGER_NAME).Error("Exception calling GetCurrentProcess().TotalProcessorTime; PerfLogging Disabled", ex);
                            IsPerfLogDisabled = true;
                        }
                    }
                }
            }

            // Logging is off if the probe failed, the requested level is disabled in the base
            // logger, or the log uses its default configuration. The early return leaves the user,
            // company and session fields at "?" and the level at Info.
            if (IsPerfLogDisabled.Value || !IsLogLevelEnabled(level) || Log.IsDefaultConfiguration)
            {
                isLoggingEnabled = false;
                return;
            }
            else
            {
                isLoggingEnabled = true;
                loggingLevel = level;
            }

            try
            {
                threadId = Thread.CurrentThread.ManagedThreadId;
                // Depth is raised before the enter record is built, so a top-level instance logs
                // depth 1 and one nested inside it logs depth 2.
                ThreadDepth.Value++;

                if(pageInfo != null)
                {
                    if (pageInfo.SetupData != null)
                    {
                        // User and company are only replaced when SetupData is present. The
                        // session number is replaced whenever pageInfo is present, even if it is
                        // null there.
                        userId = pageInfo.SetupData.TryGetUserId();
                        companyId = pageInfo.SetupData.TryGetCompanyId();
                    }
                    sessionNum = pageInfo.SessionNum;
                }

                this.eventName = eventName;
                // Process time covers every thread in the process, while the thread baseline
                // covers only the current OS thread. The exit record reports both differences so
                // they can be compared.
                startProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;
                startThreadTime = ThreadProcessorTime;
                startTime = DateTime.Now;
                stopWatch = Stopwatch.StartNew();
                eStopWatch = ExecutionStopwatch.StartNew();

                // The parent is read from the stack before this id is pushed, so it names the
                // enclosing instance, or null at top level.
                LogMsg(new PerfRecordEnter
                {
                    Id = id,
                    ParentId = IdStack.Value.Count > 0 ? IdStack.Value.Peek() : null,
                    Name = this.eventName,
                    ThreadId = threadId,
                    UserId = userId,
                    CompanyId = companyId,
                    SessionNum = sessionNum,
                    SessionId = SessionVar.SessionId,
                    Depth = ThreadDepth.Value
                });

                // The id is pushed only after the enter record has been logged, so the record
                // never lists itself as its own parent.
                IdStack.Value.Push(id);
            }
            catch(Exception ex)
            {
                Error("Exception during PerfLog constructor", ex);
                isLoggingEnabled = false;
            }
        }

        /// <summary>
        /// Every record from one instance goes out at the level chosen when it was constructed. A
        /// level outside the four named ones logs nothing.
        /// </summary>
        private void LogMsg(PerfRecord objectToLog)
        {
            var msg = objectToLog.ToString();
            switch (loggingLevel)
            {
                case Level.Debug:
                    logger.Debug(msg);
                    break;
                case Level.Info:
                    logger.Info(msg);
                    break;
                case Level.Warn:
                    logger.Warn(msg);
                    break;
                case Level.Error:
                    logger.Error(msg);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each level maps to the matching flag of the base Logger. Any other value counts as
        /// disabled, so such an instance logs nothing.
        /// </summary>
        private bool IsLogLevelEnabled(Level level)
        {
            switch (level)
            {
                case Level.Debug:
                    return IsDebugEnabled;
                case Level.Info:
                    return IsInfoEnabled;
                case Level.Warn:
                    return IsWarnEnabled;
                case Level.Error:
                    return IsErrorEnabled;
                default:
                    return false;
            }
        }

        private string IdString()
        {
            return "[" + eventName + ":" + companyId + ":" + userId + ":" + sessionNum + ":" + SessionVar.SessionId + "]";
        }

        private static TimeSpan ThreadProcessorTime
        {
            get
            {
                foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
                {
                    // AppDomain.GetCurrentThreadId gives the OS thread id, which ProcessThread.Id
                    // also holds. The managed thread id would not match. Mono lists the threads
                    // as null entries, so no thread matches there and the time is zero.
                    if (thread != null && thread.Id == AppDomain.GetCurrentThreadId())
                    {
                        return thread.TotalProcessorTime;
                    }
                }
                return new TimeSpan(0);
            }
        }

        public void Dispose()
        {
            if(!isLoggingEnabled)
            {
                return;
            }

            try
            {
                // Removing the top id and peeking again gives the same parent as at entry,
                // provided nested instances were disposed innermost first.
                IdStack.Value.Pop();
                var parentId = IdStack.Value.Count > 0 ? IdStack.Value.Peek() : null;

                if(isLoggingEnabled)
                {
                    // The first three times are reported in fractional seconds, and the two
                    // stopwatches in whole milliseconds. A block taking 1.5 seconds logs ClockTime
                    // 1.5 and Stopwatch 1500.
                    var clockTime = (DateTime.Now - startTime);
                    var processorTime = Process.GetCurrentProcess().TotalProcessorTime - startProcessorTime;
                    var threadTime = ThreadProcessorTime - startThreadTime;

                    LogMsg(new PerfRecordExit
                    {
                        Id = id,
                        ParentId = parentId,
                        Name = eventName,
                        ThreadId = threadId,
                        UserId = userId,
                        CompanyId = companyId,
                        SessionNum = sessionNum,
                        SessionId = SessionVar.SessionId,
                        Depth = ThreadDepth.Value,

                        ThreadTime = threadTime.TotalSeconds,
                        ProcessorTime = processorTime.TotalSeconds,
                        ClockTime = clockTime.TotalSeconds,
                        Stopwatch = stopWatch.ElapsedMilliseconds,
                        EStopwatch = eStopWatch.ElapsedMilliseconds
                    });
                }

                // Depth is lowered only after the exit record, so the exit record shows the same
                // depth as the matching enter record.
                ThreadDepth.Value--;
            }
            catch(Exception e)
            {
                // Setting the flag makes every later constructor skip logging. Instances already
                // open keep their own enabled state and still try to log on exit.
                Log.GetLogger(LOGGER_NAME).Error("Exception trying to Log Time, Perf Logging will be disabled", e);
                IsPerfLogDisabled = true;
            }
        }
    }
}
