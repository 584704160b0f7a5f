using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Execute
{
    [Serializable]
    public class ExecuteStatusData
    {
        public ExecutionPhase phase;
        public int percent;
        public int numPages;
        public DateTime LastExecuteDate;
        public bool isCacheValid;
        public bool doesJobExist;
        public JobStatus jobStatus;
        public bool rowOverflow;
        /// <summary>
        /// Gets or sets if the execution is still going on
        /// 
        /// waits to return until the status is Done or Failed
        /// and no export data is ready to be read.
        /// </summary>
        public bool isExecuting = true;

        /// <summary>
        /// gets or sets the message for this execution
        /// </summary>
        public String msg = String.Empty;

        /// <summary>
        /// Gets or sets the cache message for this execution
        /// </summary>
        public String cacheMsg = String.Empty;
    }

    /// <summary>
    /// Contains the  details/status of a report execution 
    /// MEANT FOR INTERNAL USE ONLY
    /// </summary>
    public abstract class BaseExecution : IExecution
    {
        protected List<Guid> embeddedExecutionIds = new List<Guid>();

        /// <summary>
        /// Gets the LIST of child executions spawned by this execution. 
        /// 
        /// used primarily by dashboards to track the
        /// dependent executions 
        /// </summary>
        public List<Guid> EmbeddedExecutionIds
        {
            get { return embeddedExecutionIds; }
        }

        /// <summary>
        /// Gets this execution unique identifier.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets when this execution was started.
        /// </summary>
        public DateTime Initiated { get; set; }

        /// <summary>
        /// Gets the export type for this execution.
        /// </summary>
        public wrExportType ExportType { get; set; }

        /// <summary>
        /// Gets the name for this execution.
        /// helps to identify what was executed
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Holds an collection of extra temp and/or export files which need to be 
        /// transmitted over as well
        /// USED ONLY FOR SCHEDULER SERVICE, as it moves entire contents of temp+export to the scheduler for download by users post-run
        /// </summary>
        public List<string> SupportFiles { get; set; }

        /// <summary>
        /// Gets or sets the custom data required in order to rehydrate the PageInfo based on the report type
        /// 
        /// needed in order to provide the proper pageInfo for reports Re-Execution when a session has timed out.
        /// </summary>
        public ExecuteCustomData Custom { get; set; }

        /// <summary>
        /// Gets the filename extension for the export/download for this execution/dashboard
        /// </summary>
        public string DownloadExt { get; set; }

        /// <summary>
        /// Gets the download filename prefixed with the execution path
        /// </summary>
        [XmlIgnore]
        public string DownloadFn
        {
            get
            {
                // Html, Default, Json and Empty outputs are in the temp path (where their page and
                // meta files are read); every other type is in the export path. The paths are
                // joined without a separator, so they must end with one.
                return (((ExportType == wrExportType.Html) || (ExportType == wrExportType.Default) || (ExportType == wrExportType.Json) || (ExportType == wrExportType.Empty)) ? tempPath : exportPath) + DownloadName;
            }
        }

        /// <summary>
        /// Gets the download filename with extension 
        /// </summary>
        [XmlIgnore]
        public string DownloadName
        {
            get
            {
                return DownloadNameNoExtension + DownloadExt;
            }
        }

        /// <summary>
        /// Gets the download filename prefixed with the execution path without the extension
        /// </summary>
        [XmlIgnore]
        public string DownloadFnNoExtension
        {
            get
            {
                return (((ExportType == wrExportType.Html) || (ExportType == wrExportType.Default) || (ExportType == wrExportType.Json) || (ExportType == wrExportType.Empty)) ? tempPath : exportPath) + DownloadNameNoExtension;
            }
        }

        /// <summary>
        /// Gets the download filename without the extension
        /// </summary>
        [XmlIgnore]
        public string DownloadNameNoExtension
        {
            get
            {
                // For example, id 1b2c… gives "1b2c…_Download"; DownloadExt is appended for the
                // full name.
                return Id.ToString() + "_Download";
            }
        }

        internal BaseExecution()
        {

        }

        protected BaseExecution(Guid guid, PageInfo pageInfo, string tempPath, string exportPath, String name, wrExportType exportType)
        {
            this.Id = guid;
            this.tempPath = tempPath;
            this.exportPath = exportPath;
            this.ExportType = exportType;
            this.Initiated = DateTime.Now;
            this.Name = name;
            this.SupportFiles = new List<string>();
        }

        protected BaseExecution(BaseExecution from)
        {
            this.Id = from.Id;
            this.tempPath = from.tempPath;
            this.exportPath = from.exportPath;
            this.ExportType = from.ExportType;
            this.Initiated = from.Initiated;
            this.Name = from.Name;
            this.DownloadExt = from.DownloadExt;
            // Shares the same list as the source, so later changes show in both.
            this.SupportFiles = from.SupportFiles;

        }

        protected string tempPath;
        protected string exportPath;

        /// <summary>
        /// Set the downloadable extension for this execution
        /// used with inheritors who can produce different file types
        /// such as : image zip file, xlsx file , etc
        /// </summary>
        /// <param name="extension"></param>
        public void SetDownloadExt(string extension)
        {
            // Takes the extension without a dot: "xlsx" becomes ".xlsx".
            DownloadExt = "." + extension;
        }

        public abstract ExecuteStatusData GetStatus();

        public virtual void Dispose()
        {
        }

        public string GetTempFn(String extension)
        {
            // Adds a second extension after DownloadName, so a ".pdf" download with "tmp" gives
            // "<id>_Download.pdf.tmp" in the temp path.
            return String.Format("{0}{1}.{2}", tempPath, this.DownloadName, extension);
        }
    }
}
