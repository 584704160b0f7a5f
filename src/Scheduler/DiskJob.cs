/*
 * Copies a finished report's downloaded output into the configured report folder, reports the
 * outcome to ExternalInterface, and removes the download. The constructor makes the job due at
 * once with an execute count of 1 and reads pageInfo from the job XML. SetXML parses job details
 * only the first time XML is set; ReloadJob parses them again on demand. Execute ends with status
 * Completed or Abended and stamps LastExecuteDate, and Reschedule moves only a job that is still
 * Ready.
 */
using System;
using System.IO;
using NodaTime;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace QuaneVo.Api.Scheduler
{
    //====================================================================

    internal class DiskJob : Job
    {
        private bool isParentJobSynchronous;
        public string ReportName { get; set; }

        public DiskJob(string xmlData, bool createNewJobId = true, bool isParentJobSynchronous = false) : base(xmlData, createNewJobId, false)
		{
			JobInfo.Type = "DiskJob";
			// Due at once: the job becomes eligible on the scheduler's next pass rather than
			// waiting for a schedule.
			JobInfo.NextExecuteInstant = LanvalinTime.LocalInstant;
			JobInfo.ExecuteCount = 1;

            pageInfo = Config.GetPageInfo(XMLData);
            IsParentJobSynchronous = isParentJobSynchronous;
        }

		//----------------------------------------------------------------
		public override void SetXML(string value, bool createNewJobId = false)
		{
			// A null value is ignored and leaves the current XML in place.
			if (value != null)
			{
				// Only the first assignment parses the XML into JobInfo; later assignments replace
				// the text but keep the JobInfo already loaded.
				if (xmlData == null)
				{
					xmlData = value;
					LoadJobInfo(createNewJobId);
				}
				else
				{
					xmlData = value;
				}
			}
		}

		//----------------------------------------------------------------
		protected void LoadJobInfo(bool createNewJobId)
		{
			// Parses the job XML as a full SchedulerJob only to copy the schedule name and its job
			// info section into this job's JobInfo.
			var schedulerJob = new SchedulerJob();
			schedulerJob.LoadXml(XMLData, false, false);
			JobInfo.Name = schedulerJob.ScheduleInfo.ScheduleName;
			// With no job info section in the XML, only Name changes and every other JobInfo field
			// keeps its value.
			if( schedulerJob.JobInfo != null)
            {
				JobInfo.LoadXml(schedulerJob.JobInfo.GetXml(), createNewJobId);
            }

			if (log.IsInfoEnabled)
			{
				log.InfoFormat("Loading DiskJob {0}", JobInfo.Name);
			}
		}

		//----------------------------------------------------------------
		public override bool Execute()
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("Execute DiskJob {0}", JobInfo.Name);
			}

			try
            {
				// Throwing here lands in the outer catch, so a missing report path ends with
				// status Abended and a false return, and no notification is sent.
				if (string.IsNullOrEmpty(Config.ReportPath))
				{
					throw new Exception("Report path must be set in eQuanevo Scheduler Config");
				}

                // Report output file name saved in JobInfo
				string outputFn = System.IO.Path.Combine(Config.ReportPath, System.IO.Path.GetFileName(JobInfo.DownloadFn));
				if( JobInfo.ExecuteResult == wrExecuteReturnValue.Success)
                { 
					string baseFilename = outputFn;
					int pathCount = 1;
					// Adds a counter after the full name, extension included, until the name is
					// free: if report.pdf and report.pdf_1 exist, the copy becomes report.pdf_2.
					while (File.Exists(outputFn))
					{
						outputFn = String.Format("{0}_{1}", baseFilename, pathCount++);
					}

					// If the copy throws, the outer catch skips the notification and the delete
					// below, so the download stays where it was.
					File.Copy(JobInfo.DownloadFn, outputFn);
					log.InfoFormat("Produced output file {0}", outputFn);
				}

				//Output status: 0 = ok, 1 = error 
				int outputStatus;
				string outputStatusMessage;
				// Maps the execute result to a status code and a message for the external
				// callback: only Success gives 0, every other result gives 1.
				switch (JobInfo.ExecuteResult)
				{
					case wrExecuteReturnValue.Success:
						outputStatus = 0;
						outputStatusMessage = "Report has successfully executed";
						break;
					case wrExecuteReturnValue.NothingQualified:
						outputStatus = 1;
						outputStatusMessage = "No data qualified for report";
						break;
					case wrExecuteReturnValue.ReportLoadErrors:
						outputStatus = 1;
						outputStatusMessage = "There were errors in the report layout; please edit or contact your administrator";
						break;
					case wrExecuteReturnValue.ExceptionThrown:
						outputStatus = 1;
						outputStatusMessage = "There was a problem with the report execution; please contact your administrator";
						break;
					default:
						outputStatus = 1;
						outputStatusMessage = "There was an unknown problem with the report execution; please contact your administrator";
						break;
				}

				// A failing callback is only logged; it does not change the Completed status set
				// below.
				try
                {
					// The output path is passed only on success; every other result passes an
					// empty string.
					ExternalInterface.ScheduledReportExecutionComplete(pageInfo, ReportName, JobInfo.ExecuteResult == wrExecuteReturnValue.Success ? outputFn : "", outputStatus, outputStatusMessage);
				}
				catch(Exception ex)
                {
					log.Error("Caught exception in external interface method ScheduledReportExecutionComplete", ex);
				}

				// The download is deleted whatever the execute result was, and a failed delete is
				// only logged.
				try
                {
                    if (File.Exists(JobInfo.DownloadFn))
                    {
                        File.Delete(JobInfo.DownloadFn);
                    }
				}
				catch(Exception ex)
                {
					log.Error("Failed to delete reports output file:" + JobInfo.DownloadFn, ex);
				}

				JobInfo.Status = JobStatus.Completed;
				return true;
			}
			catch (Exception ex)
			{
				log.Error("Caught exception writing to disk", ex);
				JobInfo.Status = JobStatus.Abended;
				return false;
			}
			finally
            {
				// Runs on both the success and the failure path, so LastExecuteDate changes even
				// when the job abends.
				JobInfo.LastExecuteDate = DateTime.Now;
			}
		}

		//----------------------------------------------------------------
		public override void Reschedule()
        {
			// Jobs already Completed or Abended keep their current NextExecuteInstant; a Ready job
			// is pushed back by Config.EmailRetryTime minutes.
			if (JobInfo.Status == JobStatus.Ready)
			{
				JobInfo.NextExecuteInstant = (LanvalinTime.LocalInstant + Duration.FromMinutes(Config.EmailRetryTime));
			}
		}

		//----------------------------------------------------------------
		public override bool IsScheduleable
        {
			get 
            {
				return true;
			}
		}

		//----------------------------------------------------------------
		public override bool IsSuspendable
        {
			get 
            {
				return false;
			}
		}
		
		//----------------------------------------------------------------
		public override bool IsTopPriority
        {
			get 
            {
				return false;
			}
		}

		//----------------------------------------------------------------
		public override bool IsSynchronous
		{
			get 
			{
				return false;
			}
		}
		
		//----------------------------------------------------------------
		public bool IsParentJobSynchronous { get { return isParentJobSynchronous; } set { isParentJobSynchronous = value; } }

		//----------------------------------------------------------------
		public override void ReloadJob()
        {
			// Passes false for createNewJobId, the same flag SetXML uses by default.
			LoadJobInfo(false);
		}
		
		//----------------------------------------------------------------
		public override void OnScheduleUpdate()
		{
		}
		
		//----------------------------------------------------------------
		public override bool DoesJobRunReports
		{
			get
			{
				return false;
			}
		}
	}
}
