using System.Collections.Generic;

namespace QuaneVo.Api.Charts
{
    //The following classes capture different chart data modes where the cell id's that data is drawn from are known

    //For this mode, each cell from the cell id entries is drawn as a series
    //with the label being possibly drawn from a seperate column
    #region Series in Columns
    public class ChartDataSeriesInColumns
    {
        public List<SeriesInColumnsSeries> seriesInfos = new List<SeriesInColumnsSeries>();
        public int dataLabelsCellId = -1; //Is -1 if the data labels are just the cell position
    }

    public class SeriesInColumnsSeries
    {
        /// <summary>
        /// Indexes the cell that feeds this series' values.
        /// </summary>
        public int dataValuesCellId = 0;
        public string seriesName = null; //Is null if the series names cell is just the cell position
        public int yAxis = 1; //Multiple Y axes can be represented by series, which cell the series appears in on the data page determines which y axis is used
        public RenderType renderAs = RenderType.line; //Set only for a combination chart
    }
    #endregion

    //For this mode, each cell pair is turned into a data point, with the second cell being drawn as a label
    #region Points in Cells
    public class ChartDataPointsInCells
    {
        /// <summary>
        /// The value cell and label cell of one point. The adder relies on them arriving as an
        /// even-then-odd index pair.
        /// </summary>
        public int dataValueCellId;
        public int dataLabelCellId;
    }
    #endregion

    //For this mode, each column is defined by a new cell id for labels, series, y axis, bubble size, and bubble label.
    #region Legacy
    public class ChartDataLegacy
    {
        /// <summary>
        /// A value of -1 means the dimension is unused. Series, bubble size and bubble label may
        /// all be left out.
        /// </summary>
        public int dataLabelsCellId = -1;
        public int dataValuesCellId = -1;
        public int seriesLabelsCellId = -1;
        public int bubbleSizesCellId = -1;
        public int bubbleLabelsCellId = -1;
    }
    #endregion

    //For this mode, each entry is a series with that has its own x axis values, y axis values, bubble sizes, and bubble labels
    //similar to 'Legacy Ordering' but with configurable series and labels
    #region Scatter MultiSeries
    public class ChartDataScatterMultiSeries
    {
        public int xValuesCellId;
        public int yValuesCellId;
        /// <summary>
        /// A value of -1 here means points in this series complete without a bubble size or label.
        /// </summary>
        public int bubbleSizesCellId;
        public int bubbleLabelsCellId;
        public string seriesName = null;
    }
    #endregion

    #region Benchmark Lines
    public class BenchmarkLine
    {
        public string label = null;
        public string value = null;
        public string color = null;
        public BenchmarkLineStyle lineStyle;
        public BenchmarkLineFunction lineFunction;
    }
    #endregion

    #region Fusion Chart Attributes
    public class FusionChartAttribute
    {
        public string fusionName = null;
        public string value = null;
    }
    #endregion

    //For a combo chart with multiple axes
    #region X and Y Axes

    public class ChartYAxis
    {
        public string yAxisTitle = "";
        /// <summary>
        /// The default of -1 leaves the decimal places unset.
        /// </summary>
        public int decPlace = -1;
        public string decSymbol = "";
        public bool thousandsSepCheck = false;
        public string thousandsSepInput = "";
        public bool currencyCheck = false;
        public string currencySymbol = "";
        public bool percentCheck = false;

        public ChartYAxis()
        {
        }

        public ChartYAxis(string yAxisTitle, int decPlace, string decSymbol, bool thousandsSepCheck, string thousandsSepInput, bool currencyCheck, string currencySymbol, bool percentCheck)
        {
            this.yAxisTitle = yAxisTitle;
            this.decPlace = decPlace;
            this.decSymbol = decSymbol;
            this.thousandsSepCheck = thousandsSepCheck;
            this.thousandsSepInput = thousandsSepInput;
            this.currencyCheck = currencyCheck;
            this.currencySymbol = currencySymbol;
            this.percentCheck = percentCheck;
        }
    }

    public class ChartYAxesCollection
    {
        /// <summary>
        /// The count of axes in use among the three axis fields below.
        /// </summary>
        public int axisCount;
        public ChartYAxis axis1;
        public ChartYAxis axis2;
        public ChartYAxis axis3;
    }
    #endregion
}
