/*
 * Report footer section, identified by Type "ReportFooter".
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportReportFooterSection : ExecutedReportSection
    {
        public override string Type { get { return "ReportFooter"; } }
    }
}
