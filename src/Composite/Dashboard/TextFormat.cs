using System.ComponentModel;

namespace QuaneVo.Api.Composite.Dashboard
{
    /// <summary>
    /// Format of the values a dashboard filter item shows: the Format element of a FilterItem,
    /// read and written by the XML serializer. Constructor values mirror each
    /// DefaultValueAttribute, as in the other dashboard items.
    /// </summary>
    public class TextFormat
    {
        private string typeField;

        private int decimalPlacesField;

        private string decimalSymbolField;

        private string separatorSymbolField;

        private bool hasSeparatorField;

        private string currencySymbolField;

        private bool hasCurrencyField;

        private bool hasPercentSignField;

        private bool hasNegativeSymbolField;

        private bool hasNegativeParensField;

        private string dateTimeFormatField;

        /// <summary>
        /// A new format shows values as General with no symbols.
        /// </summary>
        public TextFormat()
        {
            this.typeField = "General";
            this.decimalSymbolField = "";
            this.separatorSymbolField = "";
            this.currencySymbolField = "";
        }

        /// <summary>
        /// Format type (General, Number, Date ...)
        /// </summary>
        [DefaultValue("General")]
        public string Type { get { return typeField; } set { typeField = value; } }

        /// <summary>
        /// Number of decimal places shown
        /// </summary>
        public int DecimalPlaces { get { return decimalPlacesField; } set { decimalPlacesField = value; } }

        /// <summary>
        /// Decimal symbol
        /// </summary>
        [DefaultValue("")]
        public string DecimalSymbol { get { return decimalSymbolField; } set { decimalSymbolField = value; } }

        /// <summary>
        /// Thousands separator symbol
        /// </summary>
        [DefaultValue("")]
        public string SeparatorSymbol { get { return separatorSymbolField; } set { separatorSymbolField = value; } }

        /// <summary>
        /// Whether the thousands separator is shown
        /// </summary>
        public bool HasSeparator { get { return hasSeparatorField; } set { hasSeparatorField = value; } }

        /// <summary>
        /// Currency symbol
        /// </summary>
        [DefaultValue("")]
        public string CurrencySymbol { get { return currencySymbolField; } set { currencySymbolField = value; } }

        /// <summary>
        /// Whether the currency symbol is shown
        /// </summary>
        public bool HasCurrency { get { return hasCurrencyField; } set { hasCurrencyField = value; } }

        /// <summary>
        /// Whether a percent sign is shown
        /// </summary>
        public bool HasPercentSign { get { return hasPercentSignField; } set { hasPercentSignField = value; } }

        /// <summary>
        /// Whether negative values get a minus sign
        /// </summary>
        public bool HasNegativeSymbol { get { return hasNegativeSymbolField; } set { hasNegativeSymbolField = value; } }

        /// <summary>
        /// Whether negative values are put in parentheses
        /// </summary>
        public bool HasNegativeParens { get { return hasNegativeParensField; } set { hasNegativeParensField = value; } }

        /// <summary>
        /// Date/time format of date values
        /// </summary>
        public string DateTimeFormat { get { return dateTimeFormatField; } set { dateTimeFormatField = value; } }
    }
}
