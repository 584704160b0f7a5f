/*
 * Pairs a worker thread with the local time its job started, so callers can ask how long the job
 * has been running.
 */
using System.Threading;

namespace QuaneVo.Api.Scheduler
{
	//====================================================================
    public class ActiveJobInfo
    {
        protected Thread m_thread;
        protected System.DateTime m_startTime;

        public int RunTime
        {
            get
            {
                // Counts whole seconds since StartTime on the local clock, and the cast drops the
                // fraction: a job started 90.7 seconds ago reports 90.
                return (int)System.DateTime.Now.Subtract(m_startTime).TotalSeconds;
            }
        }

        public Thread thread
        {
            get
            {
                return m_thread;
            }
            set
            {
                m_thread = value;
            }
        }

        public System.DateTime StartTime
        {
            get
            {
                return m_startTime;
            }
            set
            {
                m_startTime = value;
            }
        }
    }
}
