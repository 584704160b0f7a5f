using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when no join path links all the data objects a report uses.
    /// </summary>
    public class WrNoJoinPathFoundException : ApplicationException
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public WrNoJoinPathFoundException()
            : base("No join path links the selected data objects")
        {
        }
    }
}
