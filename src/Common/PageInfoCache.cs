/*
 * Keeps a current PageInfo for each thread, plus a stack of earlier ones, so nested work can
 * switch the thread's PageInfo and restore it afterwards. PageInfoCache holds the per-thread
 * PageInfoData in a ThreadLocal. Push saves the current value on the stack and registers a new
 * one, and Pop restores the saved one. PageInfoActive pairs a Push in its constructor with a Pop
 * in Dispose, so a using block restores the previous value on exit; each Push needs one matching
 * Pop on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace QuaneVo.Api.Common
{
    public class PageInfoActive : IDisposable
    {
        private static readonly Logger logger = QuaneVo.Api.Common.Log.GetLogger("Lanvalin Logger");
        private PageInfo pageInfo;
        public bool isPushed = false;
        public string id = string.Empty;

        public PageInfoActive(string id)
        {
            this.id = id;
            this.pageInfo = new PageInfo(true, false);
            PageInfoCache.Push(this.pageInfo);
            this.isPushed = true;
            if (SystemConfiguration.IsPageInfoLogging) { logger.Info(string.Format("PageInfoActive '{0}' {1} IsPushed:{2}", id, this.pageInfo.PageInfoId, this.isPushed)); }
        }

        public PageInfoActive(PageInfo pageInfo, string id)
        {
            if (pageInfo == null) { logger.Error("PageInfoActive called with NULL pageInfo"); }
            this.id = id;
            this.pageInfo = pageInfo == null ? new PageInfo(false, false) : pageInfo;
            PageInfoCache.Push(pageInfo);
            this.isPushed = true;
            if (SystemConfiguration.IsPageInfoLogging) { logger.Info(string.Format("PageInfoActive '{0}' {1} IsPushed:{2}", id, pageInfo?.PageInfoId, this.isPushed)); }
        }

        public PageInfo PageInfo
        {
            get { return this.pageInfo; }
        }

        public void Dispose()
        {
            // Pop restores the PageInfo that was current before this instance's constructor
            // pushed.
            if (this.isPushed)
            {
                PageInfo o = PageInfoCache.Pop();
                if (SystemConfiguration.IsPageInfoLogging) { logger.Info("PageInfoActive Popped '" + this.id + "' " + ((o != null) ? o.PageInfoId : null)); }
            }
        }
    }

    /// <summary>
    /// Per-thread state: pageInfo is the current value, and stack holds the values that Push
    /// replaced, which may include null.
    /// </summary>
    internal class PageInfoData
    {
        public PageInfo pageInfo;
        public System.Collections.Generic.Stack<PageInfo> stack;
        public PageInfoData()
        {
            pageInfo = null;
            stack = new System.Collections.Generic.Stack<PageInfo>();
        }
    }

    public static class PageInfoCache
    {
        private static readonly Logger logger = QuaneVo.Api.Common.Log.GetLogger("Lanvalin Logger");
        readonly static ThreadLocal<PageInfoData> cache;
        readonly static object lock_object = new object();
        public static Guid PageInfoCacheId;
        public static DateTime PageInfoCacheDateTime;

        static PageInfoCache()
        {
            PageInfoCacheId = Guid.NewGuid();
            PageInfoCacheDateTime = DateTime.Now;
            // Each thread lazily gets its own empty PageInfoData on first access to cache.Value,
            // and it stays with that thread until Clear replaces it.
            cache = new System.Threading.ThreadLocal<PageInfoData>(() =>
            {
                return (new PageInfoData());
            });
        }

        private static string GetCaller()
        {
            // Frame 0 is GetCaller and frame 1 is RegisterPageInfo, so frame 2 is the method that
            // called RegisterPageInfo, such as Push or Reset.
            var m = (new StackFrame(2, false)).GetMethod();
            return "[" + m.DeclaringType.ToString().Replace("QuaneVo.", string.Empty) + "." + m.Name + "]";
        }

        public static PageInfo RegisterPageInfo(PageInfo pageInfo, bool isOverwriteOk = false)
        {
            // The log4net PageInfoId property gets the first 8 characters of the id text, so log
            // lines show which PageInfo the thread is on; Substring needs that text to have at
            // least 8 characters.
            log4net.ThreadContext.Properties["PageInfoId"] = (pageInfo == null)?"Clear": pageInfo.PageInfoId.ToString().Substring(0, 8);
            var threadId = Thread.CurrentThread.ManagedThreadId;
            if (SystemConfiguration.IsPageInfoLogging) { logger.Info(string.Format("RegisterPageInfo #{0} {1} from {2}", threadId, pageInfo?.PageInfoId.ToString() ?? "NULL", GetCaller())); }
            // Without isOverwriteOk, an existing value is reported with an error and a stack
            // trace, but it is still replaced below.
            if ((!isOverwriteOk) && (cache.Value.pageInfo != null))
            {
                logger.Error(string.Format("There is already a pageInfo ({0}) registered for this thread #{1}", cache.Value.pageInfo.PageInfoId, threadId));
                LogStackTrace();
            }
            cache.Value.pageInfo = pageInfo;
            return pageInfo;
        }

        public static void LogStackTrace(string msg = null, int maxFrameDump = 5, int skipFrameCount = 0)
        {
            logger.Info("---- Stack Trace: Start " + msg + " -----");
            var stackTrace = new System.Diagnostics.StackTrace();
            // Frame 0 is LogStackTrace itself, so the loop starts at 1 + skipFrameCount; with the
            // defaults (5, 0) it logs frames 1 to 4, which is four lines, or fewer on a shallow
            // stack.
            var n = Math.Min(stackTrace.FrameCount, maxFrameDump + skipFrameCount);
            for (var i = 1 + skipFrameCount; i < n; i++)
            {
                var m = stackTrace.GetFrame(i).GetMethod();
                String x = m.DeclaringType.ToString();
                x = x.Replace("QuaneVo.", "");
                logger.Info(String.Format("[{0}] {1}.{2}", i, x, m.Name));
            };
            logger.Info("---- Stack Trace: End -----");
        }

        public static void Clear()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            // Replacing the whole PageInfoData also drops any values that Push saved on this
            // thread.
            cache.Value = new PageInfoData();
            log4net.ThreadContext.Properties["PageInfoId"] = "clear";
            return;
        }

        /// <summary>Clear the thread's state and register the given PageInfo</summary>
        public static void Reset(PageInfo pageInfo)
        {
            Clear();
            // Because Clear has just emptied the current value, this register call does not log
            // the overwrite error.
            RegisterPageInfo(pageInfo);
        }

        public static bool IsPageInfoAvailable
        {
            get
            {
                return (cache.Value.pageInfo != null);
            }
        }

        public static PageInfo GetPageInfo(bool logInfo = true)
        {
            Logger logger = Log.GetLogger("Lanvalin Logger");
            if (cache.Value.pageInfo != null)
            {
                return cache.Value.pageInfo;
            }
            else
            {
                logger.Error("There is no pageInfo available for thread");
                LogStackTrace();
                // The fallback PageInfo is returned but not registered, so each call made while
                // nothing is registered logs again and gets a new object.
                return new PageInfo(true, true);
            }
        }

        /// <summary>
        /// Push new logical thread pageinfo
        /// </summary>
        public static void Push(PageInfo pageInfo)
        {
            Logger logger = Log.GetLogger("Lanvalin Logger");
            var threadId = Thread.CurrentThread.ManagedThreadId;
            // Null is pushed when nothing is current, so that Pop can restore the empty state.
            PageInfo pushed = IsPageInfoAvailable ? GetPageInfo() : null;
            cache.Value.stack.Push(pushed);
            RegisterPageInfo(pageInfo, true);
            if (SystemConfiguration.IsPageInfoLogging)
            {
                logger.Info(string.Format("Push #{0} {1} ==> {2}", threadId, pageInfo?.PageInfoId.ToString() ?? "NULL", pushed?.PageInfoId.ToString() ?? "NULL"));
            }
        }

        public static PageInfo Pop()
        {
            Logger logger = Log.GetLogger("Lanvalin Logger");
            var threadId = Thread.CurrentThread.ManagedThreadId;
            PageInfo pageInfo = null;
            // Stack<T>.Pop throws InvalidOperationException on an empty stack, so Pop needs an
            // earlier Push on the same thread.
            pageInfo = cache.Value.stack.Pop();
            // net is the value being replaced and is read only for logging; if it is null,
            // GetPageInfo first logs an error and a stack trace.
            PageInfo net = GetPageInfo();
            if (SystemConfiguration.IsPageInfoLogging) { logger.Info(string.Format("Pop #{0} {1} ==> {2}", threadId, pageInfo?.PageInfoId, net?.PageInfoId)); }
            RegisterPageInfo(pageInfo, true);
            return pageInfo;
        }
    }
}
