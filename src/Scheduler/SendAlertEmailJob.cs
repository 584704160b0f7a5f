/*
 * Exposes a SchedulerJob's schedule email settings and queues a separate SendEmailJob built from
 * that schedule's XML on Submit. The properties read and write straight through to the
 * ReportScheduleInfo, so changes made before Submit are in the ScheduleInfo passed to GetXml.
 */
using System.Collections.Generic;


namespace QuaneVo.Api.Scheduler
{
	public class SendAlertEmailJob
	{
		private SchedulerJob schedulerJob;
		private ReportScheduleInfo scheduleInfo;

		public SendAlertEmailJob(SchedulerJob schedulerJob)
		{
			this.schedulerJob = schedulerJob;
			this.scheduleInfo = schedulerJob.ScheduleInfo;
		}

		public List<string> ToList { get { return scheduleInfo.EmailToList; } }
		public List<string> CcList { get { return scheduleInfo.EmailCcList; } }
		public List<string> BccList { get { return scheduleInfo.EmailBccList; } }
		public List<string> ReplyToList { get { return scheduleInfo.EmailReplyToList; } }
		public string Subject { get { return scheduleInfo.EmailSubject; } set { scheduleInfo.EmailSubject = value; } }
		public string Body { get { return scheduleInfo.EmailBody; } set { scheduleInfo.EmailBody = value; } }
		public bool IncludeReportAttachment
		{
			get { return scheduleInfo.IncludeReportAttachment; }
			set { scheduleInfo.IncludeReportAttachment = value; }
		}


		/// <summary>
		/// The email job's third constructor argument is the negation of the schedule's
		/// IsSynchronous. It takes its download function from an execution obtained for the
		/// scheduler job's id and copies the scheduler job's ExecuteResult before it is added to a
		/// new JobQueue.
		/// </summary>
		public void Submit()
		{
			JobQueue jobQueue = new JobQueue();


			SendEmailJob sendEmailJob = new SendEmailJob(
									schedulerJob.GetXml(scheduleInfo),
									true,
									!scheduleInfo.IsSynchronous);
			QuaneVo.Api.Execute.IExecution execution = QuaneVo.Api.Execute.ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, schedulerJob.JobId);
			sendEmailJob.JobInfo.DownloadFn = execution.DownloadFn;
			sendEmailJob.JobInfo.ExecuteResult = schedulerJob.ExecuteResult;
			jobQueue.AddJob(sendEmailJob);
		}
	}
}
