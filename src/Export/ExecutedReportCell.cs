/*
 * Plain data for one cell of an executed report; hyperlink cells add a Url.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class ExecutedReportCell
    {
        public string Text;
        public string Type;
    }

    public class ExecutedReportHyperlinkCell : ExecutedReportCell
    {
        public string Url;
    }
}
