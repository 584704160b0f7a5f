/*
 * Buffers one chart row that arrives cell by cell and turns each complete row into a
 * ChartDataPoint in a named series. AddData sends each cell by its dimension index to a setter.
 * The setter checks the value, stores it in one of the shared current* fields and then calls
 * AddElement. AddElement does nothing until every configured dimension is present, so cells of a
 * row may come in any order. It then finds or creates the series, appends the point, records the
 * label order and clears the buffer. Once chart.ErrorText is set, no further point is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Charts
{
    public class DataAdderLegacy : ChartDataAdder
    {
        ChartDataLegacy cellInfo;

        //Temporary entity keys storage
        string entityKeys;
        /// <summary>
        /// Collects the linked value of each point added, in order; a point whose linked value is
        /// null adds nothing.
        /// </summary>
        List<string> entityKeysList = new List<string>();

        //Used to combine data when there are combinations of data dimensions
        object currentDataValue;
        object currentDataLabel;
        object currentSeriesLabel;
        /// <summary>
        /// Holds a boxed double once validated, and is cast back to double? when the point is
        /// built.
        /// </summary>
        object currentBubbleSize;
        object currentBubbleLabel;


        public DataAdderLegacy(PageInfo pageInfo, List<ChartDataSeries> data, Chart chart, List<string> orderedLabels)
            : base(pageInfo, data, chart, orderedLabels)
        {
            this.cellInfo = chart.DataForLegacy;
        }

        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            // The index is a dimension position: 0 value, 1 label, 2 series, 3 bubble size, 4
            // bubble label, matching the chart.DataCellIds slots that AddElement checks.
            switch (dataCellIndex)
            {
                case 0: AddDataValue(value, linkedValue); break;
                case 1: AddDataLabel(value); break;
                case 2: AddSeriesLabel(value); break;
                case 3: AddBubbleSize(value); break;
                case 4: AddBubbleLabel(value); break;
                default: throw new Exception("Tried to add more than five dimensions of data to a chart");
            }
        }

        private void AddElement()
        {
            //If one of the values has still not been added, don't try to add it to the chart yet
            //The series string is special and optional, so if its cell id is -1 (if there is no series) there is not need to add an element for it
            if (chart.ErrorText != null || currentDataValue == null || currentDataLabel == null || (currentSeriesLabel == null && chart.DataCellIds[2] != -1) ||
                (currentBubbleSize == null && chart.DataCellIds[3] != -1) || (currentBubbleLabel == null && chart.DataCellIds[4] != -1))
                return;


            // Without a series cell every point lands in one series, e.g. rows (10,"A") and
            // (20,"B") both go to "Series 1".
            string seriesName = chart.DataCellIds[2] != -1 ? currentSeriesLabel.ToString() : "Series 1";
            int seriesIndex;

            if ((seriesIndex = this.GetSeriesIndexByName(seriesName)) == -1)
            {
                //Series do not exist yet, create one corresponding to this data point
                data.Add(new ChartDataSeries(seriesName));
                seriesIndex = data.Count - 1;
            }

            string dataLabel = currentDataLabel.ToString();

            // currentDataValue only ever holds a double set by AddDataValue, so it is parsed back
            // from its text; a null linked key becomes an empty string.
            EntityPoint dataValue = new EntityPoint((entityKeys == null ? "" : entityKeys), double.Parse(currentDataValue.ToString()));

            //Create the data point right away
            this.data[seriesIndex].Points.Add(new ChartDataPoint(dataLabel, dataValue, (Nullable<double>)currentBubbleSize, (string)currentBubbleLabel));

            // Keeps distinct labels in first-seen order across all series, e.g. series X with A,B
            // and series Y with B,C gives A,B,C.
            if (!orderedLabels.Contains(dataLabel))
            {
                orderedLabels.Add(dataLabel);
            }

            AddEntityKeys();

            // Clearing every slot starts the next row; otherwise the next single cell would
            // complete a point again with the previous row's values.
            currentDataValue = null;
            currentDataLabel = null;
            currentSeriesLabel = null;
            currentBubbleSize = null;
            currentBubbleLabel = null;
        }

        private void AddEntityKeys()
        {
            if (entityKeys != null)
            {
                entityKeysList.Add(entityKeys);
            }
        }

        private void AddDataValue(object value, string linkedValue)
        {
            // Stored before validation, so the key always follows the latest value cell even if
            // that value is rejected.
            entityKeys = linkedValue;

            double numericData;

            // Blank text becomes 0; other non-numeric text sets chart.ErrorText, and the message
            // names the y axis for scatter, zoomscatter and bubble charts.
            if (!ConvertValueToNumeric(value, out numericData))
                if (this.chart.Type == ChartType.scatter || this.chart.Type == ChartType.zoomscatter || this.chart.Type == ChartType.bubble)
                {
                    if (string.IsNullOrEmpty(value.ToString()))
                        numericData = 0;
                    else
                        chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericYValueError", false).Html, value);
                }
                else
                {
                    if (string.IsNullOrEmpty(value.ToString()))
                        numericData = 0;
                    else
                        chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, value);
                }

            // With an error recorded, the value is not buffered, and AddElement would refuse the
            // row anyway.
            if (chart.ErrorText == null)
            {
                currentDataValue = numericData;

                AddElement();
            }
        }

        private void AddDataLabel(object value)
        {
            // For scatter, zoomscatter and bubble charts the label is an x coordinate and must be
            // numeric, with no default for blanks.
            if (this.chart.Type == ChartType.scatter || this.chart.Type == ChartType.zoomscatter || this.chart.Type == ChartType.bubble)
            {
                double numericData;

                if (!ConvertValueToNumeric(value, out numericData))
                    chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericXValueError", false).Html, value);

                if (chart.ErrorText == null)
                {
                    currentDataLabel = numericData;

                    AddElement();
                }
            }
            else
            {
                // Other chart types keep the raw text as a category label.
                currentDataLabel = value;

                AddElement();
            }

        }

        private void AddSeriesLabel(object value)
        {
            currentSeriesLabel = value;

            //This function is never called if a series cell does not exist
            //because no data has been added to the series cell index

            AddElement();
        }

        private void AddBubbleSize(object value)
        {
            double numericData;

            // A non-numeric size records an error and leaves the slot empty, so the row never
            // completes.
            if (!ConvertValueToNumeric(value, out numericData))
            {
                chart.ErrorText = string.Format(pageInfo.LanguageDict.GetInfo("NonNumericBubbleSizeError", false).Html, value);
            }

            if (chart.ErrorText == null)
            {
                currentBubbleSize = numericData;

                AddElement();
            }
        }

        private void AddBubbleLabel(object value)
        {
            currentBubbleLabel = value;

            AddElement();
        }

        /// <summary>
        /// Exact, case-sensitive match; the first matching series wins, and -1 means none exists
        /// yet.
        /// </summary>
        private int GetSeriesIndexByName(string seriesName)
        {
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Name == seriesName)
                {
                    return i;
                }
            }

            return -1;
        }

    }
}
