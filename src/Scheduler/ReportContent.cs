/*
 * Holds a report's id, name and XML in public fields set by the constructor.
 */
namespace QuaneVo.Api.Scheduler
{
    public class ReportContent
    {
        public string reportId;
        public string reportName;
        public string reportXml;

        // ---------------------------------------------------------------------
        public ReportContent(string reportId, string reportName, string reportXml)
        {
            // Arguments are stored exactly as given, with no null or empty checks.
            this.reportId = reportId;
            this.reportName = reportName;
            this.reportXml = reportXml;
        }
    }
}
