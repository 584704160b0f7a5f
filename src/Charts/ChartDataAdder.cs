/*
 * Turns the stream of per-cell values a chart receives into series and points. GetInstance picks a
 * concrete adder from the chart's DataMethod, and uses a scatter-specific adder when
 * series-in-columns data feeds a scatter, zoom scatter or bubble chart. Every adder writes into
 * the data and orderedLabels lists passed to it, which are the chart's own lists.
 * DataAdderSeriesInColumns treats cell index 0 as x-axis labels and cell index n, for n of 1 or
 * more, as values for series n - 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Web;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Charts
{
    public abstract class ChartDataAdder
    {
        public ChartDataAdder(PageInfo pageInfo, List<ChartDataSeries> data, Chart chart, List<String> orderedLabels)
        {
            this.pageInfo = pageInfo;
            this.data = data;
            this.chart = chart;
            this.orderedLabels = orderedLabels;
        }
        /// <summary>
        /// Throws when DataMethod is none of the three handled values.
        /// </summary>
        public static ChartDataAdder GetInstance(PageInfo pageInfo, List<ChartDataSeries> data, Chart chart, List<String> orderedLabels)
        {
            switch (chart.DataMethod)
            {
                case ChartDataMethod.SeriesInColumns:
                    if (chart.Type == ChartType.scatter || chart.Type == ChartType.zoomscatter || chart.Type == ChartType.bubble)
                    {
                        return new DataAdderScatterMultiSeries(pageInfo, data, chart, orderedLabels);
                    }
                    return new DataAdderSeriesInColumns(pageInfo, data, chart, orderedLabels);
                case ChartDataMethod.PointsInCells:
                    return new DataAdderPointsInCells(pageInfo, data, chart, orderedLabels);
                case ChartDataMethod.Legacy:
                    return new DataAdderLegacy(pageInfo, data, chart, orderedLabels);
                default:
                    throw new Exception("Unknown data method type");
            }
        }
        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, so "1,234.5" gives 1234.5.
        /// Once the chart has ErrorText, every value is reported as parsed with the value 0, so
        /// later cells add no further errors.
        /// </summary>
        protected bool ConvertValueToNumeric(object value, out double doubleValue)
        {
            if (chart.ErrorText != null)
            {
                doubleValue = 0;
                return true;
            }
            return double.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out doubleValue);
        }
        public abstract void AddData(int dataCellIndex, string value, string linkedValue);

        protected PageInfo pageInfo;
        protected List<ChartDataSeries> data;
        protected Chart chart;
        protected List<String> orderedLabels;
    }
    /// <summary>
    /// Creates one empty series per entry in DataForSeriesInColumns.seriesInfos, in that order.
    /// This is done before any value arrives, so data[n - 1] exists for each configured column.
    /// </summary>
    public class DataAdderSeriesInColumns : ChartDataAdder
    {
        public DataAdderSeriesInColumns(PageInfo pageInfo, List<ChartDataSeries> data, Chart chart, List<String> orderedLabels) : base(pageInfo, data, chart, orderedLabels)
        {
            cellInfo = chart.DataForSeriesInColumns;
            foreach (var seriesInfo in cellInfo.seriesInfos)
            {
                this.data.Add(new ChartDataSeries(seriesInfo.seriesName));
            }
        }

        ChartDataSeriesInColumns cellInfo;
        string entityKeys;

        List<string> dataLabels = new List<string>();
        /// <summary>
        /// Each value takes the label at the position equal to its series' current point count, or
        /// an empty label if that label has not arrived yet. For example, after labels A and B, the
        /// first value for series 0 gets A and the second gets B. A non-empty linkedValue is held
        /// in entityKeys until the next value point uses it and clears it.
        /// </summary>
        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            if (!string.IsNullOrEmpty(linkedValue))
            {
                entityKeys = linkedValue;
            }
            if (dataCellIndex == 0)
            {
                dataLabels.Add(value);
            }
            else
            {
                double doubleValue;
                // An empty cell counts as 0. Any other unparsable text sets chart.ErrorText with
                // the value in the message, and the point is still added with the value 0.
                if (!ConvertValueToNumeric(value, out doubleValue))
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        doubleValue = 0;
                    }
                    else
                    {
                        chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericDataValueError").Html, value);
                    }
                }
                string xAxisLabel = "";
                if (dataLabels.Count > data[dataCellIndex - 1].Points.Count)
                {
                    xAxisLabel = dataLabels[data[dataCellIndex - 1].Points.Count];
                }
                data[dataCellIndex - 1].Points.Add(new ChartDataPoint(xAxisLabel, new EntityPoint(entityKeys == null ? "" : entityKeys, doubleValue), null , null));
                entityKeys = null;
            }
        }
    }
}
