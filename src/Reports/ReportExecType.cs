namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// Names the export types that stand for a kind of run.
    /// </summary>
    public static class ReportExecType
    {
        /// <summary>A plain execute, shown as HTML; exports are every other type.</summary>
        public const wrExportType Execute = wrExportType.Html;
    }
}
