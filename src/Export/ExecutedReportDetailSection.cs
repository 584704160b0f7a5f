/*
 * Detail section, identified by its Type string "Detail".
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportDetailSection : ExecutedReportSection
    {
        public override string Type { get { return "Detail"; } }
    }
}
