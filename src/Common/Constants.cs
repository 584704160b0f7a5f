using System.Collections.Generic;
using System.Drawing;

using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Constants shared across the library.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Colour meaning "no colour set".
        /// </summary>
        public static readonly Color NoColor = Color.Empty;

        /// <summary>
        /// The int data-type codes of columns, cells, filters, parameters and values. Every other
        /// name of these codes (QuaneVo.Api.DataType, DataValue.STRING.., the formula return types)
        /// takes its values from here.
        /// </summary>
        public static class DataType
        {
            /// <summary>No type set yet; a Filter looks its column's type up when first read.</summary>
            public const int None = -1;
            /// <summary>Text.</summary>
            public const int Character = 0;
            /// <summary>Date without time.</summary>
            public const int Date = 1;
            /// <summary>64-bit integer.</summary>
            public const int Long = 2;
            /// <summary>Double-precision floating point.</summary>
            public const int Double = 3;
            /// <summary>Decimal number; handled as Double.</summary>
            public const int Decimal = Double;
            /// <summary>Integer.</summary>
            public const int Integer = 4;
            /// <summary>Money (.NET decimal).</summary>
            public const int Money = 5;
            /// <summary>Currency; the same as Money.</summary>
            public const int Currency = Money;
            /// <summary>Single-precision floating point.</summary>
            public const int Float = 6;
            /// <summary>Unique identifier (Guid).</summary>
            public const int Guid = 7;
            /// <summary>Date and time.</summary>
            public const int DateTimeType = 8;
            /// <summary>Date and time; the same as DateTimeType.</summary>
            public const int DateTime = DateTimeType;
            /// <summary>Time of day.</summary>
            public const int Time = 9;
            /// <summary>Image.</summary>
            public const int Image = 10;
            /// <summary>Fixed-point decimal.</summary>
            public const int FixedDecimal = 11;
            /// <summary>Numeric column of unspecified precision (read as double).</summary>
            public const int Numeric = 12;
            /// <summary>Boolean.</summary>
            public const int Boolean = 13;
            /// <summary>Bit (a boolean stored as a bit).</summary>
            public const int Bit = 14;
            /// <summary>Formula column whose result type cannot be told in advance.</summary>
            public const int AmbiguousFormula = 15;

            /// <summary>
            /// True for the number types.
            /// </summary>
            public static bool IsNumeric(int dataType)
            {
                switch (dataType)
                {
                    case Long:
                    case Double:
                    case Integer:
                    case Money:
                    case Float:
                    case FixedDecimal:
                    case Numeric:
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// True for Date, DateTime and Time.
            /// </summary>
            public static bool IsDate(int dataType)
            {
                return dataType == Date || dataType == DateTimeType || dataType == Time;
            }

            /// <summary>
            /// True when a cell of this type takes a cell format; images do not.
            /// </summary>
            public static bool IsFormattable(int dataType)
            {
                return dataType != Image;
            }

            /// <summary>
            /// The aggregates that can be applied to a column of this type: every aggregate for
            /// numbers; counts, minimum, maximum and mode for text and dates; counts and mode for
            /// booleans and ids; counts only for images.
            /// </summary>
            public static List<CellAggFunction.AggMethod> GetAllowedAggTypes(int dataType)
            {
                List<CellAggFunction.AggMethod> methods = new List<CellAggFunction.AggMethod>
                {
                    CellAggFunction.AggMethod.None,
                    CellAggFunction.AggMethod.Count,
                    CellAggFunction.AggMethod.DistinctCount
                };
                if (dataType == Image)
                {
                    return methods;
                }
                methods.Add(CellAggFunction.AggMethod.Mode);
                if (dataType == Boolean || dataType == Bit || dataType == Guid)
                {
                    return methods;
                }
                methods.Add(CellAggFunction.AggMethod.Min);
                methods.Add(CellAggFunction.AggMethod.Max);
                if (IsNumeric(dataType))
                {
                    methods.Add(CellAggFunction.AggMethod.Sum);
                    methods.Add(CellAggFunction.AggMethod.Average);
                    methods.Add(CellAggFunction.AggMethod.Median);
                    methods.Add(CellAggFunction.AggMethod.StandardDeviation);
                    methods.Add(CellAggFunction.AggMethod.Variance);
                }
                return methods;
            }
        }

        /// <summary>
        /// Invariant date formats used in SQL text and stored values.
        /// </summary>
        public static class DateTimeFormat
        {
            /// <summary>Date only.</summary>
            public const string SqlDateString = "yyyy-MM-dd";
            /// <summary>Date and time to the millisecond.</summary>
            public const string SqlDateTimeString = "yyyy-MM-dd HH:mm:ss.fff";
            /// <summary>Time to the millisecond.</summary>
            public const string SqlTimeString = "HH:mm:ss.fff";
        }

        /// <summary>
        /// Texts shown in place of values.
        /// </summary>
        public static class ValueSubstitute
        {
            /// <summary>Shown for a null value; kept as is when such a value is turned into SQL.</summary>
            public const string NullDisplayed = "(null)";
        }
    }
}
