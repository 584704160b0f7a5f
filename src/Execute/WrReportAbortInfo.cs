/*
 * Holds the execution phase to use after an abort, fixed when the object is constructed.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Execute
{
    public class WrReportAbortInfo
    {
        private ExecutionPhase postAbortPhase;

        public WrReportAbortInfo(ExecutionPhase phase)
        {
            postAbortPhase = phase;
        }

        public ExecutionPhase PostAbortPhase { get { return postAbortPhase; } }
    }
}
