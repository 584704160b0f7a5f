using System;
using System.Reflection;
using QuaneVo.Api.Common;

using log4net;

namespace QuaneVo.Api.Scheduler
{
	
	public class JobFactory
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// This method will Instantiate a new job
		/// </summary>
		/// <param name="jobType"></param>
		/// <param name="xmlData"></param>
		/// <returns>Instance of the job</returns>
		public static Job CreateJob(string jobType, string xmlData, 
			bool gotFromQueueService = false)
		{
			// Depending on the type just return back the Instance 
			switch (jobType)
			{
				// Matching is exact and case-sensitive; null falls to the default branch.
				case "BatchReport":
					return new BatchJob(xmlData, false, gotFromQueueService);
					
				case "WebReport":
					return new WebReportJob(xmlData, false, gotFromQueueService);
					
				case "EtlJob":
					return new EtlJob(xmlData, false, gotFromQueueService);
					
				// SendEmailJob always receives true and DiskJob always false, whatever
				// gotFromQueueService says.
				case "SendEmailJob":
					return new SendEmailJob(xmlData, false, true);

			    case "DiskJob":
			        return new DiskJob(xmlData, false, false);

                default:
					string errorMessage = string.Format("Unknown type of job found '{0}'", jobType);
					log.ErrorFormat(errorMessage);
					throw new Exception(errorMessage);
			}
		}

		/// <summary>
		/// Get the job depending on the xmlData
		/// </summary>
		/// <param name="xmlData"></param>
		/// <returns>Job instance</returns>
		public static Job GetReportJob(string xmlData, bool gotFromQueueService = false)
		{
			XmlDoc scheduleRequestXml = new XmlDoc();
			scheduleRequestXml.LoadXml(xmlData);

			// With the new Batch report, Execution Cache and ETL, we use the new type of job,
			wrSchedulerJobType jobType = wrSchedulerJobType.Report; 

			// An explicit jobType node overrides the legacy flags; Enum.Parse throws on text that
			// names no member, and matching is case-sensitive.
			if (scheduleRequestXml.GetNode("schedule/jobType") != null)
			{
				// With the new Batch report, Execution Cache and ETL, we use the new type of job,  
				jobType = (wrSchedulerJobType)Enum.Parse(typeof(wrSchedulerJobType), scheduleRequestXml.GetNode("schedule/jobType").InnerText);
			}
			else
			{
				// We have old report formats 
				if (scheduleRequestXml.GetNode("schedule/isBatchReport") != null && scheduleRequestXml.GetBoolean("schedule/isBatchReport", false))
				{
					jobType = wrSchedulerJobType.Batch;
				}

				// Checked after the batch flag, so a schedule with both flags true becomes a cache
				// job.
				if (scheduleRequestXml.GetNode("schedule/isExecutionCache") != null && scheduleRequestXml.GetBoolean("schedule/isExecutionCache", false))
				{
					jobType = wrSchedulerJobType.Cache;
				}
				
			}

			// Depending on the job type use the same classes 
			string fullJobName = "WebReport";
			switch (jobType)
			{
				case wrSchedulerJobType.Batch:
					fullJobName = "BatchReport";
					break;

				case wrSchedulerJobType.ETL:
					fullJobName = "EtlJob";
					break;

				// Cache jobs run through the same WebReportJob class as plain reports.
				case wrSchedulerJobType.Report:
				case wrSchedulerJobType.Cache:
					fullJobName = "WebReport";
					break;

				// Any other job type is rejected here, so this path never yields SendEmailJob or
				// DiskJob.
				default:
					string errorMessage = string.Format("Unknown type of job found '{0}'", jobType);
					log.ErrorFormat(errorMessage);
					throw new Exception(errorMessage);
			}

			return CreateJob(fullJobName, xmlData, gotFromQueueService);
		}
	}
}
