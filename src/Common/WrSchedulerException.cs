using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when the scheduler service reports a failure.
    /// </summary>
    public class WrSchedulerException : ApplicationException
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public WrSchedulerException(string msg)
            : base(msg)
        {
        }
    }
}
