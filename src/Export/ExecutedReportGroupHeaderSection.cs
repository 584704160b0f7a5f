/*
 * Group header section. Clone copies the group break name and builds a new row list, but that list
 * holds the same row objects, so editing a row affects both copies.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportGroupHeaderSection : ExecutedReportSection
    {
        public string GroupBreakName;
        public int InstanceId;

        public override string Type { get { return "GroupHeader"; } }

        public ExecutedReportGroupHeaderSection Clone()
        {
            ExecutedReportGroupHeaderSection newSection = new ExecutedReportGroupHeaderSection();
            newSection.GroupBreakName = GroupBreakName;
            foreach (ExecutedReportRow oldRow in Rows)
            {
                newSection.Rows.Add(oldRow);
            }
            return newSection;
        }
    }
}
