/*
 * Fills a single series named "Series 1" with a fixed number of points, one per
 * ChartDataPointsInCells entry. The constructor creates every point up front, so cells can fill
 * them in any order. AddData treats even indexes as values and odd indexes as labels of point
 * index/2.
 */
using System.Collections.Generic;
using System.Web;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Charts
{
    public class DataAdderPointsInCells : ChartDataAdder
    {
        ChartDataPointsInCells[] cellInfo;

        //This data adder creates just one data series and names it "Series 1"

        public DataAdderPointsInCells(PageInfo pageInfo, List<ChartDataSeries> data, Chart chart, List<string> orderedLabels)
            : base(pageInfo, data, chart, orderedLabels)
        {
            this.cellInfo = chart.DataForPointsInCells;

            int pointCount = cellInfo.Length;

            this.data.Add(new ChartDataSeries("Series 1"));

            for (int i = 0; i < pointCount; i++)
            {
                this.data[0].Points.Add(new ChartDataPoint());
            }
        }

        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            if (dataCellIndex % 2 == 0)
            {
                double numericData;

                if (!ConvertValueToNumeric(value, out numericData))
                    if (string.IsNullOrEmpty(value))
                        numericData = 0;
                    else
                        chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, value);

                // Example: indexes 4 and 5 both address point 2, where 4 sets its value and 5 its
                // label; a null linked value is stored as an empty string.
                this.data[0].Points[dataCellIndex / 2].Value = new EntityPoint(linkedValue == null ? "" : linkedValue, numericData);
            }
            else
            {
                this.data[0].Points[dataCellIndex / 2].Label = value;
            }
        }
    }
}
