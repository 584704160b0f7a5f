using System;

using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// The session as seen by user code (formula functions, server events, host methods) and by
    /// widgets: the PageInfo and shortcuts into it.
    /// </summary>
    public class SessionInfo
    {
        /// <summary>
        /// Wraps the given session.
        /// </summary>
        public SessionInfo(PageInfo pageInfo)
        {
            PageInfo = pageInfo;
        }

        /// <summary>The session.</summary>
        public PageInfo PageInfo { get; private set; }

        /// <summary>Configuration of the session.</summary>
        public SetupData SetupData
        {
            get { return PageInfo.SetupData; }
        }

        /// <summary>The report of the session.</summary>
        public Report Report
        {
            get { return PageInfo.Report; }
        }

        /// <summary>
        /// Today's date in the client's time zone.
        /// </summary>
        public DateTime Today
        {
            get { return Utilities.ConvertToClientDateTime(PageInfo, DateTime.Now).Date; }
        }

        /// <summary>
        /// Quarter of Today counted from 0 (January to March) to 3, so that CurQuarter * 3 + 1 is
        /// the quarter's first month.
        /// </summary>
        public int CurQuarter
        {
            get { return (Today.Month - 1) / 3; }
        }

        /// <summary>
        /// The parameter with the given id (report level first), or null.
        /// </summary>
        public Parameter GetParameter(string parameterId)
        {
            return PageInfo.SetupData.Parameters.GetParameter(parameterId);
        }

        /// <summary>
        /// Runs the saved report of the given name to HTML and returns the HTML. The session's
        /// active report stays the active one.
        /// </summary>
        public string GetReportExecuteHtml(string reportName)
        {
            Report report = PageInfo.ReportObjectFactory.LoadFromRepository(reportName, false, null, false) as Report;
            if (report == null)
            {
                throw new WrUserMessage("ReportNotFoundMsg", WrUserMessageType.IdOrText, PageInfo, reportName);
            }
            return report.GetExecuteHtml();
        }
    }
}
