using System.Collections.Generic;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// A page of a JSON export: the sections written together as one chunk.
    /// </summary>
    public class ExecutedReportChunk
    {
        public List<ExecutedReportSection> Sections = new List<ExecutedReportSection>();
    }
}
