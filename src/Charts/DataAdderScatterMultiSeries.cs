/*
 * Builds one series per ChartDataScatterMultiSeries entry, each fed by four consecutive cell
 * indexes: x, y, bubble size and bubble label. The constructor fills the series list and the
 * pending-point list in parallel, so the same index reaches a series and its unfinished point.
 * AddData writes into that pending point. Once IsDataPointComplete reports every configured field
 * set, it appends the point and replaces it with an empty one.
 */
using System.Collections.Generic;
using System.Web;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Charts
{
    public class DataAdderScatterMultiSeries : ChartDataAdder
    {
        ChartDataScatterMultiSeries[] cellInfo;

        /// <summary>
        /// Shared by all series; holds the latest non-empty linked value and is cleared whenever
        /// any point is appended.
        /// </summary>
        string entityKeys;

        //The data for the current point in the chart that has not yet been completed for each series

        List<ScatterMultiSeriesPoint> currentSeriesPoints;

        /// <summary>
        /// Nullable fields let completeness be tested: null means that cell has not arrived yet for
        /// the pending point.
        /// </summary>
        private class ScatterMultiSeriesPoint
        {
            //Using nullable types to check if a point has been completed (all values have been set)
            public double? xAxisValue = null;
            public double? yAxisValue = null;
            public double? bubbleSize = null;
            public string bubbleLabel = null;
        }

        public DataAdderScatterMultiSeries(PageInfo pageInfo, List<ChartDataSeries> data, Chart chart, List<string> orderedLabels)
            : base(pageInfo, data, chart, orderedLabels)
        {
            this.cellInfo = chart.DataForScatterMultiSeries;

            foreach (ChartDataScatterMultiSeries c in cellInfo)
                this.data.Add(new ChartDataSeries(c.seriesName));

            currentSeriesPoints = new List<ScatterMultiSeriesPoint>();

            for (int i = 0; i < this.data.Count; i++)
                currentSeriesPoints.Add(new ScatterMultiSeriesPoint());
        }

        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            // Example: index 6 is series 1, slot 2 (bubble size); index 3 is series 0, slot 3
            // (bubble label).
            int seriesIndex = dataCellIndex / 4;

            ScatterMultiSeriesPoint currentPoint = currentSeriesPoints[seriesIndex];

            // An empty linked value does not overwrite a key already taken from an earlier cell of
            // the point.
            if (!string.IsNullOrEmpty(linkedValue))
            {
                entityKeys = linkedValue;
            }

            double numericData;

            switch (dataCellIndex % 4)
            {
                case 0:
                    // Blank text becomes 0; other non-numeric text sets chart.ErrorText.
                    if (!ConvertValueToNumeric(value, out numericData))
                        if (string.IsNullOrEmpty(value))
                            numericData = 0;
                        else
                            chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, value);

                    currentPoint.xAxisValue = numericData;
                    break;
                case 1:
                    if (!ConvertValueToNumeric(value, out numericData))
                        if (string.IsNullOrEmpty(value))
                            numericData = 0;
                        else
                            chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, value);

                    currentPoint.yAxisValue = numericData;
                    break;
                case 2:
                    if (!ConvertValueToNumeric(value, out numericData))
                        if (string.IsNullOrEmpty(value))
                            numericData = 0;
                        else
                            chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, value);

                    currentPoint.bubbleSize = numericData;
                    break;
                case 3:
                    currentPoint.bubbleLabel = value;
                    break;
            }

            //When a new point has been added for a series, go ahead and add the point to the chart
            if (IsDataPointComplete(currentPoint, seriesIndex))
            {
                // The x value becomes the point's label as text and the y value its numeric value,
                // carrying the shared entity key.
                data[seriesIndex].Points.Add(new ChartDataPoint(currentPoint.xAxisValue.ToString(), new EntityPoint(entityKeys == null ? "" : entityKeys, currentPoint.yAxisValue.Value), currentPoint.bubbleSize, currentPoint.bubbleLabel));
                currentSeriesPoints[seriesIndex] = new ScatterMultiSeriesPoint();
                entityKeys = null;
            }
        }

        /// <summary>
        /// x and y are always required; bubble size and label are required only when that series'
        /// cell id for them is not -1.
        /// </summary>
        private bool IsDataPointComplete(ScatterMultiSeriesPoint point, int seriesIndex)
        {
            if (!point.xAxisValue.HasValue || !point.yAxisValue.HasValue)
                return false;

            if (this.chart.DataForScatterMultiSeries[seriesIndex].bubbleSizesCellId != -1 && !point.bubbleSize.HasValue)
                return false;

            if (this.chart.DataForScatterMultiSeries[seriesIndex].bubbleLabelsCellId != -1 && point.bubbleLabel == null)
                return false;

            return true;
        }
    }
}
