using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when an entity's fields are needed but it has no column metadata.
    /// </summary>
    public class WrNoMetadataColumnsDefinedException : ApplicationException
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public WrNoMetadataColumnsDefinedException(string msg)
            : base(msg)
        {
        }
    }
}
