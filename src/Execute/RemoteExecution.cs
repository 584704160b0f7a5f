/*
 * Tracks a report execution that runs on a remote host, identified by RemoteHostIdx and
 * RemoteJobId, and asks the scheduler for its status. Its state is kept in an XML file named from
 * the execution id in the temp folder. Save writes that file and copies it to cloud temp storage.
 * Load fetches it back from cloud storage when not running as the scheduler service, deserializes
 * it, and restores the paths and pageInfo. ActiveRemoteExecution instances round-trip through
 * their own serializer, and Save and Load share one static lock.
 */
using System;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using QuaneVo.Api.Charts;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Common;
using QuaneVo.Api.Gauges;
using QuaneVo.Api.Maps;
using QuaneVo.Api.Scheduler;
using QuaneVo.Api.TabularReports;

namespace QuaneVo.Api.Execute
{
    public class RemoteExecution : BaseExecution
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Set by Load, and GetStatus relies on it; Save takes its own pageInfo argument instead.
        /// </summary>
        protected PageInfo pageInfo;
        #region Constructors
        internal RemoteExecution()
        {
        }

        /// <summary>
        /// Copies the remote host index, job id, cache job id and Custom from an active execution,
        /// on top of what the base constructor takes.
        /// </summary>
        public RemoteExecution(ActiveRemoteExecution execution)
            : base(execution)
        {
            RemoteHostIdx = execution.RemoteHostIdx;
            RemoteJobId = execution.RemoteJobId;
            Custom = execution.Custom;
            CacheJobId = execution.CacheJobId;
        }

        protected RemoteExecution(PageInfo pageInfo, Guid guid, string name, wrExportType exportType)
            : base(guid, pageInfo, pageInfo.SetupData.TempPath, pageInfo.SetupData.ExportPath, name, exportType)
        {
        }
        #endregion
        #region Properties
        public Guid RemoteJobId { get; set; }
        public Guid CacheJobId { get; set; }
        public int RemoteHostIdx { get; set; }
        public bool IsVisualizationReport { get; set; }
        #endregion
        #region General
        public override ExecuteStatusData GetStatus()
        {
            using (new PageInfoActive(pageInfo, "RemoteExecution.GetStatus"))
            {
                var scheduler = new ReportScheduler(pageInfo, true);
                return scheduler.GetJobStatus(RemoteHostIdx, RemoteJobId);
            }
        }
        #endregion
        #region Status
        /// <summary>
        /// Writes to tempPath, where Load reads it; the file is also pushed to cloud
        /// temp storage.
        /// </summary>
        public void Save(PageInfo pageInfo)
        {
            // tempPath is joined without a separator, so it must end with one. Load supplies it:
            // Load with "tmp" sets "tmp/", and Save then writes "tmp/<id>_RemoteStatus.xml", the
            // same path Load's Path.Combine reads.
            var fileName = string.Format("{0}{1}", tempPath, GetStatusFn(Id));
            logger.InfoFormat("Writing remote status file: {0}", fileName);
            // The lock is static, so saves and loads in this process never overlap. The lazily
            // built serializers are reached only inside it.
            lock (lockObject)
            {
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    // An XmlSerializer built for RemoteExecution does not accept the derived type,
                    // so the runtime type picks the serializer.
                    if (this is ActiveRemoteExecution)
                    {
                        ActiveSerializer.Serialize(writer, this);
                    }
                    else
                    {
                        Serializer.Serialize(writer, this);
                    }
                }
                CloudStorageBase.StoreTempFile(pageInfo, fileName, CloudStoragePathType.None);
            }
        }

        private static object lockObject = new object();
        private static XmlSerializer serializer;
        private static XmlSerializer activeSerializer;
        public static string GetStatusFn(Guid id)
        {
            return id.ToString() + "_RemoteStatus.xml";
        }

        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    // The widget parcel types are passed so that members holding them can be
                    // written and read.
                    var extraTypes = new Type[]
                    {
                        typeof (ChartWidgetDataParcel),
                        typeof (TabularReportWidgetDataParcel),
                        typeof (MapWidgetDataParcel),
                        typeof (GaugeWidgetDataParcel)
                    };

                    serializer = new XmlSerializer(typeof(RemoteExecution), extraTypes);
                }

                return serializer;
            }
        }

        private static XmlSerializer ActiveSerializer
        {
            get
            {
                if (activeSerializer == null)
                {
                    var extraTypes = new Type[]
                    {
                        typeof (ChartWidgetDataParcel),
                        typeof (TabularReportWidgetDataParcel),
                        typeof (MapWidgetDataParcel),
                        typeof (GaugeWidgetDataParcel)
                    };

                    activeSerializer = new XmlSerializer(typeof(ActiveRemoteExecution), extraTypes);
                }

                return activeSerializer;
            }
        }

        public static RemoteExecution Load(PageInfo pageInfo, string tempPath, string exportPath, Guid guid)
        {
            var name = Path.Combine(tempPath, GetStatusFn(guid));

            // The scheduler service, and calls without pageInfo, read only the local file.
            if (!PageInfo.IsSchedulerService && pageInfo != null)
            {
                CloudStorageBase.RetrieveTempFile(pageInfo, name, CloudStoragePathType.None, false);
            }

            if (!File.Exists(name))
            {
                if (!PageInfo.IsSchedulerService && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Remote status file is not present: {0}", name);
                }

                // A missing file returns null rather than throwing, so callers must check for it.
                return null;
            }

            lock (lockObject)
            {
                using (var stream = new FileStream(name, FileMode.Open, FileAccess.Read))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var result = Deserialize(reader.ReadToEnd());

                        // Both paths get a trailing slash because Save appends file names to
                        // tempPath directly.
                        result.tempPath = tempPath + "/";
                        result.exportPath = exportPath + "/";
                        result.pageInfo = pageInfo;

                        return result;
                    }
                }
            }
        }

        private static RemoteExecution Deserialize(string xml)
        {
            using (var sr = new StringReader(xml))
            {
                var xtr = System.Xml.XmlReader.Create(sr);

                // CanDeserialize checks whether the root element belongs to ActiveRemoteExecution;
                // anything else is read as a plain RemoteExecution.
                if (ActiveSerializer.CanDeserialize(xtr))
                {
                    return (RemoteExecution)ActiveSerializer.Deserialize(xtr);
                }

                return (RemoteExecution)Serializer.Deserialize(xtr);
            }
        }
        #endregion
    }
}
