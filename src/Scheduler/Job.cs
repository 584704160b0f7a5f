/*
 * Base class for scheduled jobs. It keeps a job's XML, fills JobInfo from that XML when
 * constructed, and builds and caches a PageInfo on first use. Saving and deleting go through the
 * queue service for jobs that came from it, and through the job file otherwise. FreeXml drops the
 * XML and page info to free memory. Save then reloads the XML from the job file before building
 * the SchedulerJob it writes.
 */
using System;
using System.IO;
using System.Reflection;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler
{
    public abstract class Job
    {
        /// <summary>
        /// Raw job XML, set by SetXML in derived classes and cleared to null by FreeXml.
        /// </summary>
        protected string xmlData;
        private bool gotFromQueueService;

        #region log

        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion log

        protected PageInfo pageInfo;
        /// <summary>
        /// Builds the page info once and caches it until FreeXml or ClearPageInfo. It parses the
        /// job XML through Config when there is XML, and otherwise asks PageInfoCache for one with
        /// the flag true.
        /// </summary>
        protected PageInfo GetPageInfo()
        {
            if (pageInfo == null)
            {
                if (!string.IsNullOrEmpty(xmlData))
                {
                    pageInfo = Config.GetPageInfo(xmlData);
                }
                else
                {
                    pageInfo = PageInfoCache.GetPageInfo(true); // should not reach here but get default pageInfo
                }
            }
            return pageInfo;
        }

        public PageInfo PageInfo { get { return GetPageInfo(); } }
        #region Execute
        public abstract bool Execute();
        public abstract void Reschedule();
        /// <summary>
        /// The base constructor calls this before the derived constructor body runs. It must fill
        /// xmlData, because the constructor loads XMLData right after the call.
        /// </summary>
        public abstract void SetXML(string value, bool createNewJobId = false);
        public abstract bool IsScheduleable { get; }
        public abstract bool IsSuspendable { get; }
        public abstract bool IsTopPriority { get; }
        public abstract bool IsSynchronous { get; } // need the result
        public abstract void ReloadJob();
        public abstract void OnScheduleUpdate();
        public abstract bool DoesJobRunReports { get; }
        #endregion Execute

        #region Queue Service
        /// <summary>
        /// These are field initializers, so they exist before the constructor body and SetXML touch
        /// JobInfo.
        /// </summary>
        protected JobInfo jobInfo = new JobInfo();
        protected ActiveJobInfo activeJobInfo = new ActiveJobInfo();
        protected bool createNewJobId = true;
        /// <summary>
        /// Order matters here. SetXML supplies the XML, then JobInfo is filled from it. For
        /// queue-service jobs the status is reset last.
        /// </summary>
        public Job(string xmlData, bool createNewJobId, bool gotFromQueueService = false) 
        {
            this.gotFromQueueService = gotFromQueueService;
            SetXML(xmlData, createNewJobId);
            var jobXML = new XmlDoc();
            jobXML.LoadXml(this.XMLData);
            this.JobInfo.CompanyId = this.GetParameterValue(jobXML, "companyId");
            this.JobInfo.UserId = this.GetParameterValue(jobXML, "userId");

            // An explicit jobType node wins. Otherwise the two boolean flags are checked in turn,
            // so Cache overrides Batch when both are true. When neither is true, JobType keeps
            // whatever JobInfo starts with. Enum.Parse throws on text that names no member.
            if (jobXML.GetNode("schedule/jobType") != null)
            {
                this.JobInfo.JobType = (wrSchedulerJobType)System.Enum.Parse(typeof(wrSchedulerJobType), jobXML.GetNode("schedule/jobType").InnerText);
            }
            else
            {
                if (jobXML.GetNode("schedule/isBatchReport") != null && jobXML.GetBoolean("schedule/isBatchReport", false))
                {
                    this.JobInfo.JobType = wrSchedulerJobType.Batch;
                }
                if (jobXML.GetNode("schedule/isExecutionCache") != null && jobXML.GetBoolean("schedule/isExecutionCache", false))
                {
                    this.JobInfo.JobType = wrSchedulerJobType.Cache;
                }
            }

            // Only cache jobs get a visibility. A missing node sets User explicitly, so the value
            // never comes from JobInfo's default.
            if (this.JobInfo.JobType == wrSchedulerJobType.Cache)
            {
                if (jobXML.GetNode("schedule/cacheVisibility") != null)
                {
                    this.JobInfo.CacheVisibility = (wrCacheVisibility)System.Enum.Parse(typeof(wrCacheVisibility), (jobXML.GetNode("schedule/cacheVisibility").InnerText));
                }
                else
                {
                    this.JobInfo.CacheVisibility = wrCacheVisibility.User; // just making sure it is not inherited
                }
            }

            // A chained report takes its main id and every embedded item id. Otherwise the XML is
            // expected to hold report/main/id.
            if (jobXML.GetNode("ChainedReport/Main/Id") != null)
            {
                this.JobInfo.ReportId = jobXML.GetNode("ChainedReport/Main/Id").InnerText;
                foreach (System.Xml.XmlNode node in jobXML.GetNodes("ChainedReport/ReportItems/ReportItem/Id"))
                    this.JobInfo.EmbeddedReportIds.Add(node.InnerText);
            }
            else
            {
                this.JobInfo.ReportId = jobXML.GetNode("report/main/id").InnerText;
            }
            this.JobInfo.XMLData = this.XMLData;
            this.JobInfo.ThinXML();
            // Jobs from the queue service have jobinfo/Status forced to the text "0". xmlData is
            // rewritten only when the status was something else. JobInfo.XMLData was copied
            // earlier and does not see this change.
            if (gotFromQueueService)
            {
                var xmlStatus = jobXML.GetNode("jobinfo/Status");
                if (xmlStatus.InnerText != 0.ToString())
                {
                    xmlStatus.InnerText = 0.ToString();
                    this.xmlData = jobXML.OuterXml;
                }
            }
         
        }

        /// <summary>
        /// Refreshes the embedded report list from a report XML. This happens only when that XML is
        /// a chained report, so a plain report leaves the list as it is.
        /// </summary>
        public void UpdateFromMainReport(string reportXml)
        {
            var reportXML = new XmlDoc();
            reportXML.LoadXml(reportXml);
            if (reportXML.GetNode("/ChainedReport/Main/Id") != null)
            {
                this.JobInfo.EmbeddedReportIds.Clear();
                foreach (System.Xml.XmlNode node in reportXML.GetNodes("/ChainedReport/ReportItems/ReportItem/Id"))
                    this.JobInfo.EmbeddedReportIds.Add(node.InnerText);
            }
        }

        public JobInfo JobInfo { get { return jobInfo; } }
        public ActiveJobInfo ActiveJobInfo { get { return activeJobInfo; } }
        public bool GotFromQueueService { get { return this.gotFromQueueService; } }

        /// <summary>
        /// Builds a SchedulerJob from the page info and XML, puts the current JobInfo over it, and
        /// hands it to WriteXml. A failure is logged with the file name and is not rethrown, so
        /// callers cannot tell that the save failed.
        /// </summary>
        public void Save()
        {
            try
            {
                // After FreeXml the XML is reloaded from the job file before saving, and before
                // the page info is built from it.
                if (this.xmlData == null)
                {
                    this.xmlData = GetXMLFromFile();
                }
                var schedulerJob = new SchedulerJob(this.GetPageInfo());
                schedulerJob.LoadXml(this.XMLData, false, false);
                schedulerJob.JobInfo = this.JobInfo;
                WriteXml(schedulerJob);
            }
            catch (Exception exc)
            {
                log.Error("Save() Got an exception trying to save file:" + this.JobInfo.FileName, exc);
            }
        }
        /// <summary>
        /// Queue-service jobs are sent back to the queue service with the cached pageInfo field.
        /// GetPageInfo is not called here, so that field may still be null. All other jobs are
        /// written to JobInfo.FullPath.
        /// </summary>
        public void WriteXml(SchedulerJob schedulerJob)
        {
            if (this.GotFromQueueService)
            {
                JobQueue.SaveJobToQueueService(this.pageInfo, schedulerJob);
            }
            else
            {
                schedulerJob.WriteXml(this.JobInfo.FullPath);
            }
        }
        /// <summary>
        /// Queue-service jobs are left alone because the service holds the file. Other failures are
        /// only logged.
        /// </summary>
        public void Delete()
        {
            try
            {
                // Let the queue service delete because it is holding a lock to the file
                if (!this.GotFromQueueService)
                {
                    System.IO.File.Delete(this.JobInfo.FullPath);
                }
            }
            catch(Exception exc)
            {
                log.Error("Delete() Got an exception trying to delete file:" + this.JobInfo.FileName, exc);
            }
            
        }

        /// <summary>
        /// After this call, XMLData is null until Save reloads it or SetXML sets it again.
        /// </summary>
        public virtual void FreeXml()
        {
            xmlData = null;
            pageInfo = null;
        }
        public virtual void ClearPageInfo()
        {
            pageInfo = null;
        }

        /// <summary>
        /// Looks under the document element for config/parameter with a matching id and returns its
        /// value text. It returns an empty string when no such parameter exists.
        /// </summary>
        protected string GetParameterValue(XmlDoc xmlDoc, string paramName)
        {
            var paraNode = xmlDoc.DocumentElement.SelectSingleNode(String.Format("config/parameter[id='{0}']/value", paramName));
            if (paraNode == null)
            {
                return "";
            }
            return paraNode.InnerText;
        }

        /// <summary>
        /// Reads the job file at JobInfo.FullPath. The page info is optional, and Save calls this
        /// without one.
        /// </summary>
        public string GetXMLFromFile(PageInfo pageInfo = null)
        {
            log.Info("Load Job XML from file");
            SchedulerJob schedulerJob = new SchedulerJob(pageInfo);
            schedulerJob.LoadFn(this.JobInfo.FullPath, false);
            return schedulerJob.Xml;
        }

        public string XMLData { get { return this.xmlData; } }

        /// <summary>
        /// Produces the same XML Save would write, with the current JobInfo merged in, but writes
        /// nothing.
        /// </summary>
        public string GetCurrentXml()
        {
            var schedulerJob = new SchedulerJob(this.GetPageInfo());
            schedulerJob.LoadXml(this.XMLData, false, false);
            schedulerJob.JobInfo = this.JobInfo;
            return schedulerJob.Xml;
        }

        /// <summary>
        /// Finished, deleted or transmitting jobs become Removed. A running job becomes UserAbort.
        /// Every other status becomes Deleted.
        /// </summary>
        public void SetKillStatus()
        {
            switch (this.JobInfo.Status)
            {
                case JobStatus.Completed:
                case JobStatus.Deleted:
                case JobStatus.Transmitting:
                    {
                        this.JobInfo.Status = JobStatus.Removed;
                        break;
                    }
                case JobStatus.Running:
                    {
                        this.JobInfo.Status = JobStatus.UserAbort;
                        break;
                    }
                default:
                    {
                        this.JobInfo.Status = JobStatus.Deleted;
                        break;
                    }
            }
        }

        #endregion Queue Service
    }
}
