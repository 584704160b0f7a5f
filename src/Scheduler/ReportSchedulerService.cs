/*
 * Holds a scheduler job and a running job, both set only in the constructor and exposed read-only,
 * and builds alert-email jobs from the scheduler job.
 */
using NodaTime;
using QuaneVo.Api.Common;
using static QuaneVo.Api.Scheduler.ReportScheduleInfo;

namespace QuaneVo.Api.Scheduler
{
    public class ReportSchedulerService
    {
        private SchedulerJob schedulerJob;
        private Job runningJob;

        public ReportSchedulerService(SchedulerJob schedulerJob, Job runningJob)
        {
            this.schedulerJob = schedulerJob;
            this.runningJob = runningJob;
        }

        public SchedulerJob SchedulerJob { get => schedulerJob;}
        public Job RunningJob { get => runningJob;}

        /// <summary>
        /// Each call returns a new alert-email job built from the scheduler job alone; the running
        /// job plays no part.
        /// </summary>
        public SendAlertEmailJob CreateAlertEmailJob()
        {
            return new SendAlertEmailJob(schedulerJob);
        }
    }
}
