using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A user message from building a visualization that does not stop the work around it.
    /// </summary>
    public class WrVisualizationNonCriticalException : WrUserMessage
    {
        /// <summary>
        /// Creates the message from a dictionary id or text.
        /// </summary>
        public WrVisualizationNonCriticalException(string idOrText)
            : base(idOrText)
        {
        }
    }
}
