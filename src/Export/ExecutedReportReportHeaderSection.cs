/*
 * Report header section, identified by Type "ReportHeader".
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportReportHeaderSection : ExecutedReportSection
    {
        public override string Type { get { return "ReportHeader"; } }
    }
}
