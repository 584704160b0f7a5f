/*
 * Keeps a process-wide registry of active executions keyed by id and routes starts, lookups,
 * completion and removal through it. ExecuteAsync chooses between the given local execution and a
 * remote wrapper, registers it unless web farm support is on, and starts it. Lookups check the
 * registry first, then saved local executions, then saved remote ones. ConvertToComplete saves a
 * finished execution and drops Html and Json ones from the registry; other export types stay
 * registered until they are deleted or purged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Web;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Execute
{
    public class ExecutionManager
    {
        private static ConcurrentDictionary<Guid, IActiveExecution> executions = new ConcurrentDictionary<Guid, IActiveExecution>();

        public static wrExecuteReturnValue ExecuteSync(PageInfo pageInfo, ActiveLocalExecution execute, bool isLowPriority)
        {
            // Sync runs are registered even under web farm support, and they replace any entry
            // that has the same id.
            executions.AddOrUpdate(execute.Id, execute, UpdateKey);
            return execute.ExecuteSync(isLowPriority);
        }

        /// <summary>
        /// Update callback for AddOrUpdate: the new value replaces the existing one.
        /// </summary>
        private static IActiveExecution UpdateKey(Guid key, IActiveExecution value)
        {
            return value;
        }

        /// <summary>
        /// Executes an IActiveExecution object against the IExecutionContext
        /// </summary>
        /// <returns>the id of the started execution</returns>
        public static Guid ExecuteAsync(PageInfo pageInfo, ActiveLocalExecution execute, bool isLowPriority)
        {
            IActiveExecution targetExecute;
            var report = execute.ReportObject as Report;
            bool isCacheValid = false;
            // Cache execution counts only when the report asks for it and cache reporting is
            // active in setup; either that or remote execution sends the run through
            // ActiveRemoteExecution.
            if (report != null && report.UseCacheExecution && pageInfo.SetupData.IsUseCacheReportingActive == true)
            {
                isCacheValid = true;
            }
            if (pageInfo.SetupData.IsExecuteRemotelyActive || isCacheValid)
            {
                targetExecute = new ActiveRemoteExecution(pageInfo, execute);
            }
            else
            {
                targetExecute = execute;
            }

            // Under web farm support the execution is not kept in this process's registry.
            if (!pageInfo.SetupData.General.IsWebFarmSupport)
            {
                executions.AddOrUpdate(targetExecute.Id, targetExecute, UpdateKey);
            }

            // The session id is passed when there is an HTTP context with a session; otherwise an
            // empty string is passed.
            bool returnValue = targetExecute.ExecuteAsync(isLowPriority, HttpContext.Current != null && HttpContext.Current.Session != null ? HttpContext.Current.Session.SessionID : "");

            // A false start surfaces as the ReportErrorsExecuteMsg user message.
            if (!returnValue)
            {
                throw new WrUserMessage("ReportErrorsExecuteMsg");
            }

            // The id is read before Dispose; only the local reference is dropped, and the registry
            // may still hold the object.
            Guid id = targetExecute.Id;
            targetExecute.Dispose();
            targetExecute = null;
            return id;
        }

        public static IExecution GetExecution(PageInfo pageInfo, Guid guid)
        {
            return GetExecution(pageInfo, pageInfo.SetupData.TempPath, pageInfo.SetupData.ExportPath, guid);
        }

        public static IExecution GetExecution(PageInfo pageInfo, string tempPath, string exportPath, Guid guid)
        {
            //first check active executions
            if (executions.ContainsKey(guid))
            {
                //PageInfo for active executions contain runtime data needed for access into data
                //such as export/eval/tmp directory or old vs new method.
                return executions[guid];
            }

            //check local execution and then check remote execution
            var local = LocalExecution.Load(pageInfo, tempPath, exportPath, guid);
            // Saved local state is tried before remote; null means neither was found.
            IExecution toRet = local;
            if (local != null)
            {
                return toRet;
            }
            var remote = RemoteExecution.Load(pageInfo, tempPath, exportPath, guid);
            toRet = remote;
            if (remote != null)
            {
                return toRet;
            }
            return null;
        }

        /// <summary>
        /// Checks only the in-memory registry, so executions that exist only as saved state give
        /// null here.
        /// </summary>
        public static IActiveExecution GetActiveExecution(Guid guid)
        {
            if (executions.ContainsKey(guid))
            {
                return executions[guid];
            }
            return null;
        }

        public static void ConvertToComplete(PageInfo pageInfo, ActiveRemoteExecution execute)
        {
            // Saves only if the execution is registered here or web farm support is on. Afterwards
            // Html and Json executions are removed from the registry, while other export types
            // stay registered.
            if (executions.ContainsKey(execute.Id) || pageInfo.SetupData.General.IsWebFarmSupport)
            {
                RemoteExecution complete = new RemoteExecution(execute);
                complete.Save(pageInfo);
                if ((execute.ExportType == wrExportType.Html) || (execute.ExportType == wrExportType.Json))
                {
                    IActiveExecution _ignore;
                    executions.TryRemove(execute.Id, out _ignore);
                }
            }
        }

        public static void ConvertToComplete(PageInfo pageInfo, ActiveLocalExecution execute)
        {
            // Registration is checked once and reused for both decisions. In the scheduler service
            // every completed local execution is removed, not just Html and Json ones.
            var exists = executions.ContainsKey(execute.Id);
            if (exists || pageInfo.SetupData.General.IsWebFarmSupport)
            {
                LocalExecution complete = new LocalExecution(execute);
                complete.Save(pageInfo);
            }
            if (exists)
            {
                if ((execute.ExportType == wrExportType.Html) || (execute.ExportType == wrExportType.Json) || PageInfo.IsSchedulerService)
                {
                    IActiveExecution _ignore;
                    executions.TryRemove(execute.Id, out _ignore);
                }
            }
        }

        ///<summary>
        ///Only meant to be called in case something catastrophic happens that requires an execution to exit.
        /// 
        /// </summary>
        public static void PurgeExecution(string tempPath, Guid guid)
        {
            // Both status file names are built, but only one is deleted: the local one if it
            // exists, otherwise the remote one.
            string statusFn = Path.Combine(tempPath, LocalExecution.GetStatusFn(guid));
            string statusFnRe = Path.Combine(tempPath, RemoteExecution.GetStatusFn(guid));
            if (File.Exists(statusFn))
            {
                File.Delete(statusFn);
            }
            else if (File.Exists(statusFnRe))
            {
                File.Delete(statusFnRe);
            }

            if (executions.ContainsKey(guid))
            {
                IActiveExecution _ignore;
                executions.TryRemove(guid, out _ignore);
            }
        }

        /// <summary>
        /// Removes only the in-memory entry and returns it, or returns null; nothing saved is
        /// touched here.
        /// </summary>
        public static IExecution DeleteExecution(Guid guid)
        {
            if (executions.ContainsKey(guid))
            {
                var execution = executions[guid];
                IActiveExecution _ignore;
                executions.TryRemove(guid, out _ignore);
                return execution;
            }

            return null;
        }
    }
}
