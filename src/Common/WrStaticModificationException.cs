using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised on an attempt to change an object of a static (read-only) configuration.
    /// </summary>
    public class WrStaticModificationException : ApplicationException
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public WrStaticModificationException(string msg)
            : base(msg)
        {
        }
    }
}
