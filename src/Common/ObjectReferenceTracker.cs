/*
 * Counts, per type name, how many registered objects are still reachable, using weak references so
 * tracking does not keep them alive. Register adds an entry only after tracking is switched on,
 * and the first HtmlLogStatus call is what switches it on. Later HtmlLogStatus calls build an HTML
 * report, and LogStatus writes the same counts to the log. All access to the shared dictionary
 * happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace QuaneVo.Api.Common
{
    public static class ObjectReferenceTracker
    {
        private static readonly Logger logger = QuaneVo.Api.Common.Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Keyed by the short name from GetType().Name, so types with the same name in different
        /// namespaces share one list. Entries are never removed, so collected objects stay in the
        /// list and are counted as inactive.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, List<MemoryRef>> cache = new System.Collections.Generic.Dictionary<string, List<MemoryRef>>();
        private static readonly object LockObject = new object();
        private static bool enableObjectCache = false;

        public static void Register(object obj)
        {
            if (!enableObjectCache) { return; }
            lock (LockObject)
            {
                string typeName = obj.GetType().Name;
                if (!cache.ContainsKey(typeName))
                {
                    cache.Add(typeName, new List<MemoryRef>());
                }
                // The AjaxRequest value comes from the log4net thread context, so it is whatever
                // the current thread last set there, or null.
                cache[typeName].Add((new MemoryRef()
                {
                    weakReference = new WeakReference(obj),
                    timeStamp = DateTime.Now,
                    ajaxRequest = (string)log4net.ThreadContext.Properties["AjaxRequest"]
                 }));
            }
        }

        public static string HtmlLogStatus()
        {
            StringBuilder sb = new StringBuilder("<h2>Memory Allocation Status</h2>");
            // While tracking is off, this call turns it on and returns only the notice, with no
            // counts.
            if (!enableObjectCache)
            {
                sb.Append("Object Cache has been enabled.<br>");
                enableObjectCache = true;
                return (sb.ToString());
            }
            sb.Append("<h2>Object Cache</h2>");
            sb.Append(string.Format("Current Thread Count:{0}<br>", Process.GetCurrentProcess().Threads.Count));
            // The dictionary is read under LockObject, so a concurrent Register waits until the
            // enumeration ends.
            lock (LockObject)
            {
                foreach (var key in cache.Keys)
                {
                    int active = 0;
                    int inactive = 0;
                    foreach (MemoryRef o in cache[key])
                    {
                        if (o.weakReference.IsAlive) { active += 1; }
                        else { inactive += 1; }
                    }
                    sb.Append(string.Format("ObjectReferenceTracker {0} active:{1} inactive:{2}<br>", key, active, inactive));
                }
                // Only entries under the "PageInfo" key are listed one by one, and only those
                // still alive, each with its registration time, id and AjaxRequest value.
                if (cache.ContainsKey("PageInfo"))
                {
                    foreach (var o in cache["PageInfo"])
                    {
                        if (o.weakReference.IsAlive)
                        {
                            sb.Append(string.Format("PageInfo at {0:s} {1} {2}<br>", o.timeStamp, ((PageInfo)o.weakReference.Target).PageInfoId, o.ajaxRequest));
                        }
                    }
                }
            }
            return (sb.ToString());
        }

        public static void LogStatus()
        {
            lock (LockObject)
            {
                foreach (var key in cache.Keys)
                {
                    int active = 0;
                    int inactive = 0;
                    foreach (MemoryRef o in cache[key])
                    {
                        if (o.weakReference.IsAlive) { active += 1; }
                        else { inactive += 1; }
                    }
                    logger.Info(string.Format("ObjectReferenceTracker {0} active:{1} inactive:{2}", key, active, inactive));
                }
            }
        }
    }
}
