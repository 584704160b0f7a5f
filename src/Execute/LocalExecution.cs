/*
 * Holds the persisted status of a report execution and saves it to, or loads it from, either a
 * temp-folder XML file or cloud temp storage. An ActiveLocalExecution is copied into this type to
 * write a snapshot, and Load rebuilds an instance, resetting the paths that were not serialized.
 * Temp file names are built from the execution Id, and one XmlSerializer that also knows the
 * widget data parcel types is shared by Save and Deserialize.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using QuaneVo.Api.Common;
using System.Xml;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Charts;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.Gauges;

namespace QuaneVo.Api.Execute
{
    public class LocalExecution : BaseExecution
    {
        protected DataTagger dataTagger;

        internal LocalExecution() { }

        /// <summary>
        /// Built lazily by the Serializer property and shared by all instances.
        /// </summary>
        static XmlSerializer serializer;

        /// <summary>
        /// Copies only the state that is serialized, so saving the copy records a snapshot of a
        /// running execution.
        /// </summary>
        public LocalExecution(ActiveLocalExecution execution)
            : base(execution)
        {
            Phase = execution.Phase;
            PercentageOfPhase = execution.PercentageOfPhase;
            NumPages = execution.NumPages;
            Message = execution.Message;
            Custom = execution.Custom;
            embeddedExecutionIds = execution.EmbeddedExecutionIds;
            RowOverflow = execution.RowOverflow;
        }

        /// <summary>
        /// A new execution starts in the Initialize phase with no pages and an empty message.
        /// </summary>
        protected LocalExecution(PageInfo pageInfo, Guid guid, string name, wrExportType exportType)
            : base(guid, pageInfo, pageInfo.SetupData.TempPath, pageInfo.SetupData.ExportPath, name, exportType)
        {
            Phase = ExecutionPhase.Initialize;
            NumPages = 0;

            Message = string.Empty;
        }

        public ExecutionPhase Phase { get; set; }
        public int PercentageOfPhase { get; set; }
        public int NumPages { get; set; }
        public bool RowOverflow { get; set; }
        public string Message { get; set; }
       
        public override ExecuteStatusData GetStatus()
        {
            ExecuteStatusData ret = new ExecuteStatusData();

            ret.phase = this.Phase;
            ret.numPages = NumPages;
            ret.msg = this.Message;
            ret.percent = this.PercentageOfPhase;
            ret.isExecuting = false;
            ret.rowOverflow = RowOverflow;

            return ret;
        }

        /// <summary>
        /// These names are built by plain concatenation, so tempPath must end with a separator,
        /// which Load ensures through AddEndChar.
        /// </summary>
        [XmlIgnore]
        public string DataFn { get { return tempPath + this.Id + "_Data.tmp"; } }

        [XmlIgnore]
        public string DataIndexFn { get { return tempPath + this.Id + "_DataIndex.tmp"; } }

        [XmlIgnore]
        public string StatusFn { get { return tempPath + LocalExecution.GetStatusFn(this.Id); } }

        [XmlIgnore]
        public string IntermediateFn { get { return tempPath + Id + "_Intermediate.tmp"; } }

        [XmlIgnore]
        private string KeyValueStoreFn { get { return tempPath + this.Id + "_KVS.tmp"; } }

        /// <summary>
        /// Canceling and Canceled both count as a cancel.
        /// </summary>
        [XmlIgnore]
        public bool IsCancel { get { return (Phase == ExecutionPhase.Canceling || Phase == ExecutionPhase.Canceled); } }
        [XmlIgnore]
        public bool IsTimeout { get { return Phase == ExecutionPhase.Timedout ; } }

        [XmlIgnore]
        public bool DataExists
        {
            get
            {
                return File.Exists(DataFn);
            }
        }

        public override void Dispose()
        {
            if (dataTagger != null)
            {
                DataTagger.Return(dataTagger);
            }
        }

        /// <summary>
        /// Retrieved lazily from the key-value store file on first use, and handed back in Dispose.
        /// </summary>
        [XmlIgnore]
        public DataTagger DataTagger
        {
            get
            {
                if (null == dataTagger)
                {
                    dataTagger = DataTagger.Retrieve(KeyValueStoreFn);
                }
                return dataTagger;
            }
        }

        /// <summary>
        /// The cloud store is used only outside the scheduler service, when a PageInfo is given and
        /// a temp cloud service is configured. Otherwise the XML is written to the temp folder,
        /// replacing any earlier file.
        /// </summary>
        public void Save(PageInfo pageInfo)
        {
            if (!PageInfo.IsSchedulerService && (pageInfo != null) && (pageInfo.SetupData.General.TempCloudServiceType != wrCloudServiceType.None))
            {
                string xml;
                using (StringWriter writer = new StringWriter())
                {
                    LocalExecution.Serializer.Serialize(writer, this);
                    xml = writer.ToString();
                }

                CloudStorageBase.StoreTempFile(pageInfo, LocalExecution.GetStatusFn(this.Id), xml);
                return;
            }
            
            using (FileStream fs = Utilities.TryOpenFile(tempPath + LocalExecution.GetStatusFn(this.Id), FileMode.Create, FileAccess.Write, 10, 200))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                LocalExecution.Serializer.Serialize(writer, this);
                writer.Flush();    // Server was reporting to Zip.Net the file was locked even after StreamWriter went out of scope (next line)
            }
        }

        /// <summary>
        /// For example, an Id ending in "...-0001" gives a name ending in
        /// "...-0001_LocalStatus.xml".
        /// </summary>
        public static string GetStatusFn(Guid id) { Guid thisId = id; return thisId.ToString() + "_LocalStatus.xml"; }

        /// <summary>
        /// The extra types let the serializer write and read the widget data parcel objects held by
        /// the execution.
        /// </summary>
        private static XmlSerializer Serializer
        {
            get
            {
                if (null == serializer)
                    serializer = new XmlSerializer(typeof(LocalExecution), new Type[] { typeof(ChartWidgetDataParcel), typeof(TabularReportWidgetDataParcel), typeof(Maps.MapWidgetDataParcel), typeof(GaugeWidgetDataParcel) });
                return serializer;
            }
        }

        /// <summary>
        /// Uses the same cloud-or-file choice as Save and returns null when no status has been
        /// stored. Paths are set after deserializing because they are not part of the XML.
        /// </summary>
        public static LocalExecution Load(PageInfo pageInfo, string tempPath, string exportPath, Guid guid)
        {
            string statusFilePath = System.IO.Path.Combine(tempPath, GetStatusFn(guid));
            
            if (!PageInfo.IsSchedulerService && (pageInfo != null) && (pageInfo.SetupData.General.TempCloudServiceType != wrCloudServiceType.None))
            {
                byte[] uploadBytes = CloudStorageBase.RetrieveTempFileBytes(pageInfo, LocalExecution.GetStatusFn(guid));
                if (uploadBytes == null)
                    return null;

                string xml = Encoding.UTF8.GetString(uploadBytes);

                LocalExecution exec = LocalExecution.Deserialize(xml);
                exec.tempPath = AddEndChar(tempPath);
                exec.exportPath = AddEndChar(exportPath);
                return exec;
            }
            else
            {
                if (!File.Exists(statusFilePath))
                    return null;

                using (FileStream fs = Utilities.TryOpenFile(statusFilePath, FileMode.Open, FileAccess.Read, 5, 1000))
                using (StreamReader reader = new StreamReader(fs))
                {
                    LocalExecution exec = LocalExecution.Deserialize(reader.ReadToEnd());
                    exec.tempPath = AddEndChar(tempPath);
                    exec.exportPath = AddEndChar(exportPath);
                    return exec;
                }
            }
        }

        /// <summary>
        /// Adds a trailing separator of the kind the path already uses, for example "C:\temp"
        /// becomes "C:\temp\" and "/var/tmp" becomes "/var/tmp/". A path with no separator, or a
        /// blank one, comes back unchanged.
        /// </summary>
        private static string AddEndChar(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.EndsWith("/") || path.EndsWith(@"\"))
                return path;

            if (path.IndexOf("/") >= 0)
                path += "/";
            else if (path.IndexOf(@"\") >= 0)
                path += @"\";
            return path;
        }

        private static LocalExecution Deserialize(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(reader))
                {
                    return (LocalExecution)LocalExecution.Serializer.Deserialize(xmlReader);
                }
            }
        }
    }
}
