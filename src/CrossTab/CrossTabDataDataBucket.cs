/*
 * Accumulates cross-tab cell values into one running result for each tabulation method.
 * CreateBucket picks a subclass from the method. Each value then goes through Tabulate, which
 * reads it from the processor and hands non-null values to the subclass's TabulateValue. Value
 * reports the result as a string. Sum and Avg skip any value whose text does not parse as a
 * double.
 */
using QuaneVo.Api.Reports;
using System;

namespace QuaneVo.Api.CrossTab
{
    internal abstract class CrossTabDataDataBucket
    {
        /// <summary>
        /// Maps each of the six listed methods to its own subclass; any other enum value throws.
        /// </summary>
        public static CrossTabDataDataBucket CreateBucket(ReportCrossTabTabulation.TabulationMethod method)
        {
            switch (method)
            {
                case ReportCrossTabTabulation.TabulationMethod.Avg:
                    return new CrossTabDataDataBucket_Avg();
                case ReportCrossTabTabulation.TabulationMethod.Count:
                    return new CrossTabDataDataBucket_Count();
                case ReportCrossTabTabulation.TabulationMethod.Max:
                    return new CrossTabDataDataBucket_Max();
                case ReportCrossTabTabulation.TabulationMethod.Min:
                    return new CrossTabDataDataBucket_Min();
                case ReportCrossTabTabulation.TabulationMethod.Sum:
                    return new CrossTabDataDataBucket_Sum();
                case ReportCrossTabTabulation.TabulationMethod.None:
                    return new CrossTabDataDataBucket_None();
                default:
                    throw new Exception("Unknown CrossTab tabulatoin method: " + method.ToString());
            }
        }

        public void Tabulate(ICrossTabProcessDataValue processor, ICellVariableValueProvider valueProvider)
        {
            object value = processor.GetValue(valueProvider);
            // Null values stop here, before they reach a subclass, so they add nothing to any
            // total or count.
            if (value != null)
            {
                TabulateValue(value);
            }
        }

        protected abstract void TabulateValue(object value);
        public abstract string Value { get; }
    }

    internal class CrossTabDataDataBucket_Sum : CrossTabDataDataBucket
    {
        private double sum;

        protected override void TabulateValue(object value)
        {
            double d;
            // The value is parsed through its ToString text, so a numeric object and a numeric
            // string are treated alike.
            if (double.TryParse(value.ToString(), out d))
            {
                this.sum += d;
            }
        }

        public override string Value
        {
            get { return sum.ToString(); }
        }
    }

    internal class CrossTabDataDataBucket_Avg : CrossTabDataDataBucket
    {
        private double sum;
        /// <summary>
        /// Counts only values that parsed, so skipped text does not lower the average.
        /// </summary>
        private int count;

        protected override void TabulateValue(object value)
        {
            double d;
            if (double.TryParse(value.ToString(), out d))
            {
                this.sum += Convert.ToDouble(value);
                this.count++;
            }
        }

        public override string Value
        {
            // With no parsed values the average is reported as 0 instead of dividing by zero; a
            // sum of 9 over a count of 3 reports "3".
            get { return (this.count == 0 ? 0 : this.sum / this.count).ToString(); }
        }
    }
}
