using System.Collections.Generic;

namespace QuaneVo.Api.Scheduler
{
    /// <summary> A list of Jobs</summary>
    public class JobList : List<Job>
    {
        /// <summary> The public constructor </summary>
        public JobList()
        {
        }
    }
}
