using QuaneVo.Api.Common;

namespace QuaneVo.Api.ReportBuild
{
    /// <summary>
    /// Base of the classes that build a report layout in code for a page context.
    /// </summary>
    public abstract class ReportBuilder
    {
        /// <summary>
        /// Creates a builder working in the given page context.
        /// </summary>
        protected ReportBuilder(PageInfo pageInfo)
        {
            PageInfo = pageInfo;
        }

        /// <summary>The page context the builder works in.</summary>
        public PageInfo PageInfo { get; private set; }

        /// <summary>True when the layout built so far makes a valid report.</summary>
        protected abstract bool IsValidReport { get; }
    }
}
