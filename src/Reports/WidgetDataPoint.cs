namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A simple class to hold results computed in lanvalin.generateChartData. It's only
    /// purpose it to allow logic to drive the valid chart data returned to Responsive Reports.
    /// </summary>
    public class WidgetDataPoint
    {
        /// <summary>
        /// Server side only index specifying which cell was added from the result set
        /// </summary>
        public int DataCellIndex = 0;

        /// <summary>
        /// The value to be graphed in the Lanvalin charted.
        /// </summary>
        public string Value = null;

        /// <summary>
        /// Optional. The href value to make a graphed value clickable in Lanvalin charts.
        /// </summary>
        public string LinkedValue = null;
    }
}
