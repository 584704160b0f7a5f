/*
 * Holds the state of one scheduled job and converts it to and from an XML fragment for the job
 * file. The execution dates are stored as NodaTime Instants, with Instant.MinValue meaning "not
 * set", and are also exposed as local DateTime values in LanvalinTime.LocalDateTimeZone.
 * GetInnerXml writes the properties as child nodes and GetXml wraps them in a "jobinfo" root.
 * LoadXml reads the nodes back, treats the newer nodes as optional, and uses LoadInstantFromXml,
 * which also accepts older DateTime text. FileName and FullPath are derived from JobId, so
 * changing the id moves the file.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using NodaTime;
using NodaTime.Text;

namespace QuaneVo.Api.Scheduler {

	/// <summary>
	/// This is the class that is serialized to create a job file
	/// In addition to "page" data, it also contains all the data sent from the client (except for the session) .
	/// This allows us to send the data to the session to be rebuilt, allowing you to reload
	/// client pages, and still have access to the job.
	/// This also allows us to save the client data to disk, so that it can be re-executed
	/// without the client being present from a scheduler.
	/// </summary>
	[Serializable()]
	public class JobInfo {		
		/// <summary>
		/// Each new instance gets a fresh Guid. LoadXml overwrites it only when the XML has a JobId
		/// node and createNewJobId is false.
		/// </summary>
		protected Guid m_jobId = System.Guid.NewGuid();
		private JobStatus m_jobStatus;
		private string m_jobExportDataListXml;
		private string m_downloadFn = "";
		private string m_type;
		private string init_type;
		/// <summary>
		/// Instant.MinValue is the "unset" marker for all three dates: the DateTime wrappers map it
		/// to DateTime.MinValue, and SaveInstantToXml writes it as an empty string.
		/// </summary>
		private Instant m_NextExecuteDate = Instant.MinValue; 
		private Instant m_LastExecuteDate = Instant.MinValue;
		private Instant m_SequenceStartDate = Instant.MinValue; 
		private int m_ExecuteCount;
		private string m_name = "Default";		
		private string m_xmldata;
		private int m_percentComplete;
		private wrExecuteReturnValue m_executeResult; 

		private wrSchedulerJobType jobType;
		private string m_companyId; //from pageinfo, see Config.GetQueryStringParameter
        private string m_userId; //from pageinfo, see Config.GetQueryStringParameter
        private string m_reportId; //for books
        /// <summary>
        /// The list is created here and has no setter, so callers fill it in place; GetInnerXml
        /// does not write it, so LoadXml leaves it as it is.
        /// </summary>
        private List<string> m_embeddedReportIds = new List<string>();
        private bool m_isCacheValid;
        private int m_reexecute_count;
        private DateTime m_last_reexecute = DateTime.MinValue;
        private Guid cache_job_id = Guid.Empty;
        private wrCacheVisibility m_cacheVisibility;

        public string XMLData
        {
            get
            {
                return m_xmldata; 
            }
            set
            {
                m_xmldata = value; 
            }
        }

        public string CompanyId
        {
            get
            {
                return m_companyId;
            }
            set
            {
                m_companyId = value;
            }
        }

        public string UserId
        {
            get
            {
                return m_userId;
            }
            set
            {
                m_userId = value;
            }
        }

        public string ReportId
        {
            get
            {
                return m_reportId;
            }
            set
            {
                m_reportId = value;
            }
        }

        public wrCacheVisibility CacheVisibility
        {
            get { return m_cacheVisibility; }
            set { m_cacheVisibility = value; }
        }
             
        /// <summary>
        /// Assigning true sets JobType to Cache; assigning false changes nothing, so moving away
        /// from Cache has to go through JobType.
        /// </summary>
        public bool IsExecutionCache
        {
            get
            {
                return jobType == wrSchedulerJobType.Cache;
            }
            set
            {
                if (value) jobType = wrSchedulerJobType.Cache;
            }
        }

        //Set for books. Embedded item and non-embedded item ids
        public List<string> EmbeddedReportIds
        {
            get { return m_embeddedReportIds; }
        }

        public wrSchedulerJobType JobType
        {
            get
            {                
                return jobType;
            }
            set
            {
                jobType = value;
            }
        } 

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public int ExecuteCount
		{
			get { return m_ExecuteCount; }
			set { m_ExecuteCount = value; }
		}

		public JobStatus Status
		{
			get { return m_jobStatus; }
			set { m_jobStatus = value; }
		}

		/// <summary>
		/// Local time
		/// </summary>
		public DateTime NextExecuteDate
		{
			get
			{
				if (NextExecuteInstant == Instant.MinValue)
				{
					return DateTime.MinValue;
				}

				// Gives the wall-clock time in the local zone with DateTimeKind.Unspecified, not
				// UTC.
				return NextExecuteInstant.InZone(LanvalinTime.LocalDateTimeZone).ToDateTimeUnspecified();
			}
			set
			{
				if (value == DateTime.MinValue)
				{
					NextExecuteInstant = Instant.MinValue;    
				}
				else
				{
					// The DateTime's Kind is ignored and its value is read as local wall time.
					// InZoneLeniently shifts a time that falls in a daylight-saving gap forward
					// and picks the earlier offset for an ambiguous time, so this never throws on
					// such values.
					NextExecuteInstant = LocalDateTime.FromDateTime(value).InZoneLeniently(LanvalinTime.LocalDateTimeZone).ToInstant();
				}
			}
		}

		public Instant NextExecuteInstant 
		{
			get { return m_NextExecuteDate; }
			set { m_NextExecuteDate = value; }
		}

		/// <summary>
		/// Local time (server timezone).
		/// </summary>
		public DateTime LastExecuteDate 
		{
			get
			{
				if (LastExecuteInstant == Instant.MinValue)
				{
					return DateTime.MinValue;
				}

				return LastExecuteInstant.InZone(LanvalinTime.LocalDateTimeZone).ToDateTimeUnspecified();
			}
			set
			{
				if (value == DateTime.MinValue)
				{
					LastExecuteInstant = Instant.MinValue;      
				}
				else
				{
					// Same conversion as NextExecuteDate: DateTime.MinValue maps to the unset
					// marker, and any other value is read as local wall time.
					LastExecuteInstant = LocalDateTime.FromDateTime(value).InZoneLeniently(LanvalinTime.LocalDateTimeZone).ToInstant();
				}
			}
		}

		public Instant LastExecuteInstant
		{
			get { return m_LastExecuteDate; }
			set { m_LastExecuteDate = value; }
		}

		/// <summary>
		/// UTC time
		/// </summary>
		public Instant SequenceStartDate 
		{
			get { return m_SequenceStartDate; }
			set { m_SequenceStartDate = value; }
		}

		public Guid JobId
		{
			get {
				return m_jobId; 
			}
			set {
				m_jobId = value; 
			}
		}

		public wrExecuteReturnValue ExecuteResult
		{
			get { return m_executeResult; }
			set { m_executeResult = value; }
		}
		
		public string FileName
		{
			get
			{
				// Uses the Guid's default hyphenated form, so the name is the id followed by
				// ".xml".
				return string.Format("{0}.xml", this.JobId);
			}
		}

		public string FullPath
		{
			get
			{
				// Resolves FileName through Config.MapPath, so the path changes whenever JobId is
				// reassigned, for example by LoadXml.
				return Config.MapPath(FileName);
			}
		}

		public string JobExportDataListXml
		{
			get { return m_jobExportDataListXml; }
			set { m_jobExportDataListXml = value; }
		}

		public string DownloadFn
		{
			get { return m_downloadFn; }
			set { m_downloadFn=value; }
		}

		public string Type
		{
			get { return m_type; }
			set { m_type = value; }
		} 

		public string InitType
		{
			get { return init_type; }
			set { init_type = value; }
		}

		public int PercentComplete
		{
			get { return m_percentComplete; }
			set { m_percentComplete = value; }
		}

        public bool IsCacheValid
        {
            get { return m_isCacheValid; }
            set { m_isCacheValid = value; }
        }

        public int ReExecuteCount
        {
            get { return m_reexecute_count; }
            set { m_reexecute_count = value; }
        }

        public DateTime LastReExecute
        {
            get { return m_last_reexecute; }
            set { m_last_reexecute = value; }
        }

        public Guid CacheJobId
        {
            get { return cache_job_id; }
            set { cache_job_id = value; }
        }

        private static Logger logger = Log.GetLogger("Lanvalin Logger");

		#region Methods

        public JobInfo()
		{			
		}


		/// <summary>
		/// Removes the "report" and "config" nodes to make the XML smaller
		/// </summary>
		public void ThinXML()
		{
			// XMLData must hold parseable XML. After the two removals, the document is written
			// back over XMLData.
			XmlDoc doc = new XmlDoc();
			doc.LoadXml(this.XMLData);			
			doc.RemoveDocumentElement("config");
			doc.RemoveDocumentElement("report");
			this.XMLData = doc.OuterXml;
		}

        public string GetXml()
        {
            XmlDoc tempdoc;
            // GetInnerXml returns only the child nodes of its own document, so wrapping them here
            // yields a single jobinfo element.
            tempdoc = new XmlDoc("jobinfo");
            tempdoc.DocumentElement.InnerXml = GetInnerXml();
            return tempdoc.InnerXml;
        }

        public string GetInnerXml()
        {
            // Convert this job to an xml document that will be saved to file
            XmlDoc doc = new XmlDoc("jobinfo");

            doc.AddNode("JobId", this.JobId);
            doc.AddNode("Type", this.Type);
            doc.AddNode("Name", this.Name);
            // Writes the enum's hash code, which equals its numeric value for an int-backed enum;
            // LoadXml casts the integer back.
            doc.AddNode("Status", this.Status.GetHashCode().ToString());
            doc.AddNode("NextExecuteDate", JobInfo.SaveInstantToXml(NextExecuteInstant));
            doc.AddNode("LastExecuteDate", JobInfo.SaveInstantToXml(LastExecuteInstant));
            doc.AddNode("SequenceStartDate", JobInfo.SaveInstantToXml(SequenceStartDate));
            doc.AddNode("ExecuteCount", this.ExecuteCount.ToString());
            doc.AddNode("DownloadFn", this.DownloadFn.ToString());
            // Left out when empty; LoadXml then reads a null for this node.
            if (!string.IsNullOrEmpty(JobExportDataListXml))
            {
                doc.AddNode("ExportDataListXml", JobExportDataListXml);
            }
            doc.AddNode("ExecuteResult", ExecuteResult.GetHashCode().ToString());

            // These four nodes are newer fields; LoadXml reads each one only if present, so files
            // without them keep the defaults.
            doc.AddNode("IsCacheValid", IsCacheValid);
            doc.AddNode("ReExecuteCount", ReExecuteCount);
            doc.AddNode("LastReExecute", LastReExecute);
            doc.AddNode("CacheJobId", CacheJobId);

            return doc.DocumentElement.InnerXml;
        }

        /// <summary>
        /// Type is taken from the XML only while it is still null, so a Type set before loading
        /// wins. With createNewJobId true, the Guid made at construction is kept, so the loaded
        /// data gets a new id and a new FileName.
        /// </summary>
        public void LoadXml(string xml, bool createNewJobId = false)
        {
            XmlDoc doc = new XmlDoc();
            doc.LoadXml(xml);

            if (Type == null)
            {
                Type = doc.GetString("Type");
            }

            if (!createNewJobId && doc.HasNode("JobId"))
            {                
                m_jobId = new Guid(doc.GetString("JobId"));
            }

            Name = doc.GetString("Name");
            Status = (JobStatus)doc.GetInteger("Status");
            // An unparseable date throws from LoadInstantFromXml; properties assigned above keep
            // their new values.
            NextExecuteInstant = JobInfo.LoadInstantFromXml(doc.GetString("NextExecuteDate"));
            LastExecuteInstant = JobInfo.LoadInstantFromXml(doc.GetString("LastExecuteDate"));

            // Missing in some files; the unset marker stays in that case.
            if (doc.HasNode("SequenceStartDate"))
            {
                SequenceStartDate = JobInfo.LoadInstantFromXml(doc.GetString("SequenceStartDate"));
            }
           
            ExecuteCount = doc.GetInteger("ExecuteCount");
            DownloadFn = doc.GetString("DownloadFn");
            JobExportDataListXml = doc.GetString("ExportDataListXml"); //it's ok if this returns null

            if (doc.HasNode("ExecuteResult"))
            {
                ExecuteResult = (wrExecuteReturnValue)doc.GetInteger("ExecuteResult");
            }

            if (doc.HasNode("IsCacheValid"))
            {
                IsCacheValid = doc.GetBoolean("IsCacheValid", false);
            }

           if (doc.HasNode("ReExecuteCount"))
            {
                ReExecuteCount = doc.GetInteger("ReExecuteCount");
            }

           if (doc.HasNode("LastReExecute"))
           {
               // This is a plain DateTime, stored and read directly rather than through the
               // Instant helpers.
               LastReExecute = doc.GetDateTime("LastReExecute");
           }

           if (doc.HasNode("CacheJobId"))
           {
               // Throws if the text is not a valid Guid.
               CacheJobId = new Guid(doc.GetString("CacheJobId"));
           }
        }

        /// <summary>
        /// The unset marker becomes an empty string, which LoadInstantFromXml turns back into
        /// Instant.MinValue. Other values use the general UTC pattern ending in "Z", with no
        /// fractional seconds.
        /// </summary>
        public static string SaveInstantToXml(Instant value)
        {
            if (value == Instant.MinValue)
            {
                return string.Empty;
            }

            return InstantPattern.General.Format(value);
        }

        public static Instant LoadInstantFromXml(string value)
        {
            // Empty text, a leading minus sign, or a year written as "0001" all mean "unset". For
            // example, "0001-01-01T00:00:00" from a DateTime.MinValue returns Instant.MinValue
            // without any parsing.
            if (string.IsNullOrEmpty(value) || value[0] == '-' || (value.Length > 4 && value.Substring(0, 4) == "0001"))
            {
                return Instant.MinValue;
            }

            var parseResult = InstantPattern.General.Parse(value);            
            if (parseResult.Success)
            {
                // A parsed instant whose local year is below 10 is also treated as unset, which
                // covers values near the minimum that the earlier prefix checks miss.
                if (parseResult.Value.InZone(LanvalinTime.LocalDateTimeZone).Year < 10)
                {
                    return Instant.MinValue;
                }

                return parseResult.Value;
            }


            //If the user is updating from an older version, NextExecuteDate and LastExecuteDate will be a DateTime
            //in string form due to how these properties wer previously saved to Xml
            var pr = LocalDateTimePattern.CreateWithInvariantCulture("s").Parse(value);
            // Older files stored local wall time in the sortable "s" form without a zone. The
            // value is placed in the local zone leniently, just like the DateTime setters.
            if (pr.Success)
            {
                var i = pr.Value.InZoneLeniently(LanvalinTime.LocalDateTimeZone).ToInstant();
                logger.Info(string.Format("Unable to parse Instant from {0} but was able to parse with LocalDateTime to {1}", value, i));
                return i;                
            }

            DateTime d;
            // The last fallback uses DateTime.TryParse with the current culture, so the result can
            // vary with the server's culture settings.
            if (DateTime.TryParse(value, out d))
            {
                var i = LocalDateTime.FromDateTime(d).InZoneLeniently(LanvalinTime.LocalDateTimeZone).ToInstant();
                logger.Info(string.Format("Unable to parse Instant from {0} but was able to parse with DateTime to {1}", value, i));
                return i;
            }            

            // Reached only when all three parses fail; LoadXml does not catch this, so the whole
            // load stops here.
            throw new Exception("Unable to parse '" + value + "' as Instant or LocalDateTime");
        }


		#endregion
		
	} //class

} //namespace
