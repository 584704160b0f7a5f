using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when a value cannot be converted to its data type.
    /// </summary>
    public class WrInvalidValue : ApplicationException
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public WrInvalidValue()
            : base("Invalid value")
        {
        }
    }
}
