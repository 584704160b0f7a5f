/*
 * Two plain data holders for the scheduler: one pairs a job identifier with its
 * ReportScheduleInfo, and the other carries the recipient lists, subject and body of a scheduled
 * email.
 */
using System.Collections.Generic;

namespace QuaneVo.Api.Scheduler
{
    public class ApiReportScheduleInfo
    {
        public string jobId;
        public ReportScheduleInfo reportScheduleInfo;

        public ApiReportScheduleInfo(string jobId, ReportScheduleInfo reportScheduleInfo)
        {
            this.jobId = jobId;
            this.reportScheduleInfo = reportScheduleInfo;
        }
    }

    public class SchedulerEmailInfo
    {
        public List<string> toAddrs;
        public List<string> ccAddrs;
        public List<string> bccAddrs;
        public List<string> replyToAddrs;
        public string subject;
        public string body;

        /// <summary>
        /// Every argument defaults to null and is stored as given, so callers must treat any unset
        /// list or string as null rather than empty.
        /// </summary>
        public SchedulerEmailInfo(List<string> toAddrs = null, List<string> ccAddrs = null, List<string> bccAddrs = null, string subject = null, string body = null, List<string> replyToAddrs = null)
        {
            this.toAddrs = toAddrs;
            this.ccAddrs = ccAddrs;
            this.bccAddrs = bccAddrs;
            this.replyToAddrs = replyToAddrs;
            this.subject = subject;
            this.body = body;
        }
    }
}
