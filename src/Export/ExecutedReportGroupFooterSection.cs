/*
 * Group footer section tagged with its group break name and instance number.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportGroupFooterSection : ExecutedReportSection
    {
        public string GroupBreakName;
        public int InstanceId;

        public override string Type { get { return "GroupFooter"; } }
    }
}
