/*
 * Wraps a remote scheduler service reached over .NET Remoting. Each public method takes a shared
 * static lock, obtains a proxy through GetRemotingObject, and forwards the call. Every call
 * carries the local version, and some also carry data from the page's setup or its active report.
 * GetRemotingObject keeps one process-wide client channel under a fixed name and replaces it when
 * the host's scheme or the secure-channel setting no longer matches. Configuration and report XML
 * are compressed before sending. Only the resource, audit and percent queries catch failures and
 * return fallback values; every other call lets remoting errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;

namespace QuaneVo.Api.Scheduler
{
    public class SchedulerHost
    {
        /// <summary>
        /// Supplies the setup values (view level, company, user, secure-channel flag) and the
        /// active report that several calls read, so it must be non-null for those calls.
        /// </summary>
        private PageInfo pageInfo;
        /// <summary>
        /// Read once at construction and sent as the first argument of every remote call.
        /// </summary>
        private Version version;
        /// <summary>
        /// Static, so it serializes remote calls and channel changes across all SchedulerHost
        /// instances in the process, not just per host.
        /// </summary>
        public static short[] LockObject = new short[] { 23, 34 };

        public SchedulerHost(PageInfo pageInfo, string host)
        {
            this.pageInfo = pageInfo;
            Host = host;
            this.version = Utilities.GetVersion();
        }

        private string host;
        public string Host
        {
            get { return host; }
            set { host = value; }
        }

        public string Url
        {
            // A slash is inserted only when Host lacks a trailing one, so either form yields a
            // single separator before the object name.
            get { return Host + (Host.EndsWith("/") ? "" : "/") + "ReportSchedulerObject"; }
        }

        public Type ChannelType
        {
            get
            {
                // The check is case-insensitive and by prefix, so an https host also gets the HTTP
                // channel type; any other prefix gives null, which makes GetRemotingObject throw.
                if (Host.ToLower().StartsWith("http"))
                    return new HttpClientChannel().GetType();
                else if (Host.ToLower().StartsWith("tcp"))
                    return new TcpClientChannel().GetType();
                else
                    return null;
            }
        }

        public double[] GetHostResourceValue()
        {
            lock (LockObject)
            {
                try
                {
                    return GetRemotingObject().GetSystemResourceValue(this.version);
                }
                catch
                {
                    // On any failure, including channel setup errors, two zeros are returned
                    // instead of an exception.
                    return new double[2];
                }
            }
        }

        public double[] GetDetailedHostResources()
        {
            lock (LockObject)
            {
                try
                {
                    return GetRemotingObject().GetDetailedSystemResources(this.version);
                }
                catch
                {
                    return new double[2];
                }
            }
        }

        public Dictionary<string,DataSet> GetHostAudit(bool statsOnly)
        {
            lock (LockObject)
            {
                try
                {
                    return GetRemotingObject().GetSystemAudit(this.version, statsOnly);
                }
                catch
                {
                    // The fallback statistics use -1 for both counts and the current local time in
                    // a fixed invariant format, so the caller still receives a dictionary for this
                    // host.
                    string lastChecked = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    return SystemAudit.CreateStatisticsDict(Host, -1, -1, lastChecked);
                }
            }
        }

        public float GetHostPercent()
        {
            lock (LockObject)
            {
                try
                {
                    return GetRemotingObject().GetSyncronousJobPercent(this.version);
                }
                catch
                {
                    // Failure yields float.MaxValue instead of throwing.
                    return float.MaxValue;
                }
            }
        }

        public void TestConnection()
        {
            lock (LockObject)
            {
                // Not caught, so a failed connection surfaces as the exception raised by the proxy
                // call.
                GetRemotingObject().TestConnection();
            }
        }

        //sync the scheduler with the repository
        public bool Flush()
        {
            lock (LockObject)
            {
                    // Only a remote result of -1 counts as failure; any other value, including 0,
                    // returns true.
                    return GetRemotingObject().Flush(this.version, pageInfo.SetupData.General.ScheduleManagerViewLevel, pageInfo.SetupData.Parameters.CompanyId, pageInfo.SetupData.Parameters.UserId) != -1;
            }
        }

        //create the scheduler report and add it to the repository
        public string AddReport(SchedulerJob job, Guid baseJobId)
        {
            lock (LockObject)
            {
                    // The scheduler assigns the new job's Guid, which is returned as a string;
                    // baseJobId is forwarded unchanged.
                    Guid g = GetRemotingObject().AddReport(this.version, baseJobId, job.Xml);
                    return g.ToString();
            }
        }

        //update the scheduler report and save it in the repository
        public bool UpdateReport()
        {
            lock (LockObject)
            {
                // Sends the active report's Id and full outer XML. Only RequestResult.Exception
                // maps to false, so any other non-exception result still returns true.
                return GetRemotingObject().UpdateReport(this.version, pageInfo.ReportObjectFactory.Active.Id, pageInfo.ReportObjectFactory.Active.GetOuterXml()) != RequestResult.Exception;
            }
        }

        //update the scheduler job definition in the repository
        public bool UpdateSchedule(string jobId,SchedulerJob job)
        {
            lock (LockObject)
            {
                // GetRemotingObject runs before the argument is built, so an invalid jobId string
                // throws FormatException after channel setup but before any remote call.
                return GetRemotingObject().UpdateSchedule(this.version, new Guid(jobId), job.Xml) != RequestResult.Exception;
            }
        }

        public bool ExecuteScheduledJobImmediate(Guid jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().ExecuteScheduledJobImmediate(this.version, jobId) != RequestResult.Exception;
            }
        }

        //delete the report from the scheduler and from the repository
        public bool DeleteReport()
        {
            lock (LockObject)
            {
                return GetRemotingObject().DeleteReport(this.version, pageInfo.ReportObjectFactory.Active.Id) != RequestResult.Exception;
            }
        }

        //rename report in scheduler and in repository
        public bool RenameReport()
        {
            lock (LockObject)
            {
                return GetRemotingObject().RenameReport(this.version, pageInfo.ReportObjectFactory.Active.Id, pageInfo.ReportObjectFactory.Active.Name) != RequestResult.Exception;
            }
        }

        //get the list of jobs
        public List<JobInfo> GetJobList(bool emailJobsOnly,bool etlJobsOnly)
        {
            lock (LockObject)
            {
                // Filtered by the same view level, company and user from setup that Flush sends.
                return GetRemotingObject().GetJobStatusList(this.version, pageInfo.SetupData.General.ScheduleManagerViewLevel, pageInfo.SetupData.Parameters.CompanyId,
                    pageInfo.SetupData.Parameters.UserId, emailJobsOnly, etlJobsOnly);
            }
        }

        public List<string> GetJobCacheList(bool checkViewLevel, string reportId, string companyId, string userId)
        {
            lock (LockObject)
            {
                // Unlike GetJobList, the caller supplies company, user and whether the view level
                // applies, instead of them being read from setup.
                return GetRemotingObject().GetJobCacheList(this.version, checkViewLevel, reportId, companyId, userId);
            }
        }

        //get details about a particular job
        public string GetJobInfoXml(string jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetJobDetails(this.version, new Guid(jobId));
            }
        }

        //get job/report runtime status
        public ExecuteStatusData GetJobStatus(Guid jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetJobStatus(this.version, jobId);
            }
        }

        //get meta data for the report for that job
        public string GetMetaContent(Guid jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetMetaContent(this.version, jobId);
            }
        }

        //get xml paged data on the scheduler for that job
        public string GetPage(Guid jobId, int startPageNum, int endPageNum)
        {
            lock (LockObject)
            {
                // The page range is forwarded as given, with no validation here.
                return GetRemotingObject().GetPage(this.version, jobId, startPageNum, endPageNum);
            }
        }

        //gets json data for the specified chunk numbers
        public string GetJsonChunks(Guid jobId, int startChunkNum, int endChunkNum)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetJsonChunks(this.version, jobId, startChunkNum, endChunkNum);
            }
        }

        public string GetJobExportPackageXml(Guid jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetJobExportPackageXml(this.version, jobId);
            }
        }

        public byte[] GetJobExportData(Guid jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetJobExportData(this.version, jobId);
            }
        }

        //kill the job specified on the scheduler
        public bool KillJob(Guid jobId)
        {
            lock (LockObject)
            {
                return GetRemotingObject().KillJob(this.version, jobId) != RequestResult.Exception;
            }
        }

        public DataTable GetFilterDropdownData(string configXml, string reportXml, string dropdownFilterColumnName, string editValue, int dropdownFilterDataType, string filterDelimitedString, DropDownValueSearchDirection ddOptionSearchDirection, ParameterDropdownContent parameterDropdownContent = null)
        {
            lock (LockObject)
            {
                // Only the config and report XML are compressed; the other arguments, including an
                // optional null parameterDropdownContent, go as they are.
                return GetRemotingObject().GetFilterDropdownData(this.version, CompressString.Compress(configXml, false), CompressString.Compress(reportXml, false), dropdownFilterColumnName, editValue, dropdownFilterDataType, filterDelimitedString, ddOptionSearchDirection, parameterDropdownContent);
            }
        }

        public bool GetCanReportEntitiesRangeSelect(string configXml, string reportXml)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetCanReportEntitiesRangeSelect(this.version, CompressString.Compress(configXml, false), CompressString.Compress(reportXml, false));
            }
        }

        public DataTable GetEntityColumns(string configXml, string entityName, bool includeEntityName, bool isDbName, bool getActualNames)
        {
            lock (LockObject)
            {
                // The remote call returns a serialized table, which Serialize.DeserializeDataTable
                // turns back into a DataTable locally.
                return Serialize.DeserializeDataTable(GetRemotingObject().GetEntityColumns(this.version, CompressString.Compress(configXml, false), entityName, includeEntityName, isDbName, getActualNames), false, true);
            }
        }

        public string[] GetDataSourceObjectNames(string configXml, string objectType, string dbType, string dataConnStr, bool checkReturnType)
        {
            lock (LockObject)
            {
                return GetRemotingObject().GetDataSourceObjectNames(this.version, CompressString.Compress(configXml, false), objectType, dbType, dataConnStr, checkReturnType);
            }
        }

        public bool? HasProcedureParams(string configXml, string objectType, string dbType, string dataConnStr, string procName, string[] paramNames)
        {
            lock (LockObject)
            {
                // The nullable result is passed through unchanged, so null from the scheduler
                // stays null here.
                return GetRemotingObject().HasProcedureParams(this.version, CompressString.Compress(configXml, false), objectType, dbType, dataConnStr, procName, paramNames);
            }
        }

        public string TestDataSourceConnection(string configXml, string dbType, string dataConnStr, string sqlStmt = null)
        {
            lock (LockObject)
            {
                return GetRemotingObject().TestDataSourceConnection(this.version, CompressString.Compress(configXml, false), dbType, dataConnStr, sqlStmt);
            }
        }

        public byte[] SynchronousExecute(string configXml, string reportXml, wrExportType exportType)
        {
            lock (LockObject)
            {
                // Returns the raw bytes of the report rendered remotely in the requested export
                // type.
                return GetRemotingObject().SynchronousExecute(this.version, CompressString.Compress(configXml, false), CompressString.Compress(reportXml, false), exportType);
            }
        }

        //common procedure used to get the remoting object component between tcpClient or http
        private IReportSchedulerObject GetRemotingObject()
        {
            // A new channel is assumed to be needed unless an existing one matches both type and
            // security.
            bool needNew = true;
            // The lookup is by a fixed process-wide name shared by every instance, so alternating
            // between an HTTP host and a TCP host replaces the channel on each switch.
            IChannel channel = ChannelServices.GetChannel("eQuaneVoChannel");
            if (channel != null)
            {
                //http://msdn.microsoft.com/en-us/library/8f5z3769.aspx
                if (channel.GetType() != this.ChannelType) { ChannelServices.UnregisterChannel(channel); }
                else if (this.ChannelType == typeof(TcpClientChannel))
                {
                    // Mono's TCP channels have no IsSecured (they are never secured).
                    if (((channel as ISecurableChannel)?.IsSecured ?? false) != this.pageInfo.SetupData.General.IsUseSecureRemotingChannel)
                    {
                        // A TCP channel whose secured state differs from the setting is dropped;
                        // the null-conditional treats a channel without ISecurableChannel as
                        // unsecured.
                        ChannelServices.UnregisterChannel(channel);
                    }
                    else
                        needNew = false;
                }
                else if (this.ChannelType == typeof(HttpClientChannel))
                    needNew = false;
            }

            // Reached when no channel exists or the old one was just unregistered; an existing
            // HTTP channel is reused whatever the secure setting.
            if (needNew)
            {
                System.Collections.IDictionary props = new System.Collections.Hashtable();
                props.Add("name", "eQuaneVoChannel");
                // The secure property is added only when the setting is on; otherwise the channel
                // uses its default.
                if (this.pageInfo.SetupData.General.IsUseSecureRemotingChannel) { props.Add("secure", true); }
                if (this.ChannelType == typeof(HttpClientChannel))
                    channel = new HttpClientChannel(props, new BinaryClientFormatterSinkProvider());
                else if (this.ChannelType == typeof(TcpClientChannel))
                    channel = new TcpClientChannel(props, new BinaryClientFormatterSinkProvider());
                else
                    throw new Exception(string.Format("Invalid channel type: {0}", this.Host));

                // Registration is process-wide and a second channel with the same name would be
                // rejected, which is why any mismatched channel is unregistered first; false turns
                // off ensureSecurity.
                ChannelServices.RegisterChannel(channel, false);
            }

            // Activator.GetObject only builds a proxy for Url without contacting the server, so an
            // unreachable host shows up on the first method call instead.
            return (IReportSchedulerObject)Activator.GetObject(typeof(IReportSchedulerObject), this.Url);
        }
    }
}
