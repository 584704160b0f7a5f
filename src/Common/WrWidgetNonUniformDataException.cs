using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Raised when the data of a widget's cells does not have the same shape in every row.
    /// </summary>
    public class WrWidgetNonUniformDataException : ApplicationException
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public WrWidgetNonUniformDataException()
            : base("Widget data is not uniform")
        {
        }
    }
}
