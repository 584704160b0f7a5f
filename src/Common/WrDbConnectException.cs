using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when a database connection or command fails.
    /// </summary>
    public class WrDbConnectException : ApplicationException
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public WrDbConnectException(string msg)
            : base(msg)
        {
        }
    }
}
