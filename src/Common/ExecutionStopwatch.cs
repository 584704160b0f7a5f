using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Measures the processor time (kernel plus user) spent by the thread that created it, as
    /// opposed to Stopwatch, which measures wall-clock time. Read it on the creating thread.
    /// </summary>
    public class ExecutionStopwatch
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetThreadTimes(IntPtr hThread, out long lpCreationTime, out long lpExitTime, out long lpKernelTime, out long lpUserTime);

        private const string ThreadStatFile = "/proc/thread-self/stat";

        private long startTicks;
        private long elapsedTicks;
        private bool isRunning;

        /// <summary>
        /// Creates and starts a stopwatch for the current thread.
        /// </summary>
        public static ExecutionStopwatch StartNew()
        {
            ExecutionStopwatch sw = new ExecutionStopwatch();
            sw.Start();
            return sw;
        }

        /// <summary>
        /// Starts or resumes measuring.
        /// </summary>
        public void Start()
        {
            if (!isRunning)
            {
                startTicks = CurrentThreadTicks();
                isRunning = true;
            }
        }

        /// <summary>
        /// Stops measuring; the time measured so far is kept.
        /// </summary>
        public void Stop()
        {
            if (isRunning)
            {
                elapsedTicks += CurrentThreadTicks() - startTicks;
                isRunning = false;
            }
        }

        /// <summary>
        /// Processor time measured so far.
        /// </summary>
        public TimeSpan Elapsed
        {
            get
            {
                long ticks = elapsedTicks;
                if (isRunning)
                {
                    ticks += CurrentThreadTicks() - startTicks;
                }
                return new TimeSpan(ticks);
            }
        }

        /// <summary>
        /// Processor time measured so far, in milliseconds.
        /// </summary>
        public long ElapsedMilliseconds
        {
            get { return (long)Elapsed.TotalMilliseconds; }
        }

        /// <summary>
        /// Kernel plus user time of the current thread in 100ns ticks. Windows gives it directly,
        /// Linux in /proc; elsewhere the operating-system thread is found among the process threads.
        /// </summary>
        private static long CurrentThreadTicks()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                long creation, exit, kernel, user;
                if (GetThreadTimes(GetCurrentThread(), out creation, out exit, out kernel, out user))
                {
                    return kernel + user;
                }
            }
            if (File.Exists(ThreadStatFile))
            {
                // Linux: utime and stime, fields 14 and 15 (the 12th and 13th after the name's
                // closing parenthesis), in clock ticks of 1/100 s.
                string stat = File.ReadAllText(ThreadStatFile);
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return (long.Parse(fields[11]) + long.Parse(fields[12])) * (TimeSpan.TicksPerSecond / 100);
            }
            int osThreadId = AppDomain.GetCurrentThreadId();
            foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
            {
                // Mono lists the threads as null entries.
                if (thread != null && thread.Id == osThreadId)
                {
                    return thread.TotalProcessorTime.Ticks;
                }
            }
            return 0;
        }
    }
}
