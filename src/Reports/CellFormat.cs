/*
 * Turns a report cell's format settings (General, Number, Date or Text) into two outputs: an Excel
 * number-format string from GetExcelFormatString, and display text from FormatText. Both outputs
 * combine the instance's settings with the culture and setup defaults held by PageInfo, so
 * PageInfo must be set before formatting or Save is called. Save writes only the settings that
 * differ from defaults into a DataRow, and Load rebuilds an instance from such a row, filling
 * blank columns with defaults. The static DefaultDecimalPlaces value is shared by every instance
 * and is reset each time the PageInfo constructor runs. The static GetFormatted* helpers format
 * General values, which have no explicit format, by trying number, then date, then falling back to
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellFormat
    {
        /// <summary>
        /// Shared by all instances: each call to the PageInfo constructor overwrites it with that
        /// culture's NumberDecimalDigits. Save and Load compare DecimalPlaces against whatever
        /// value it holds at that moment.
        /// </summary>
        public static int DefaultDecimalPlaces = 0;

        /// <summary>
        /// Matches any comma, slash, hyphen or period. GetFormattedGeneralValue only tries a date
        /// parse on a non-numeric General value when the text contains one of these.
        /// </summary>
        private static Regex hasDateSeparators = new Regex(@"[,/\-.]", RegexOptions.Compiled);

        /// <summary>
        /// Names for the format types. The same strings also appear as literals in Clear, Type,
        /// DataType and Save, so a change here must be made there too.
        /// </summary>
        public class FormatType
        {
            public const string GeneralType = "General";
            public const string NumberType = "Number";
            public const string DateType = "Date";
            public const string TextType = "Text";
        }

        public CellFormat()
        {
        }

        /// <summary>
        /// Takes the decimal digit count from the page culture and the three symbols from the
        /// General setup, using the built-in defaults wherever a setup symbol is blank. It also
        /// fills the palette that GetNearestExcelColor searches; the parameterless constructor
        /// leaves that palette empty.
        /// </summary>
        public CellFormat(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
            DefaultDecimalPlaces = pageInfo.CultureInfo.NumberFormat.NumberDecimalDigits;

            separatorSymbol = string.IsNullOrWhiteSpace(pageInfo.SetupData.General.SeparatorSymbol) ?
                DefaultSeparatorSymbol : pageInfo.SetupData.General.SeparatorSymbol;
            currencySymbol = string.IsNullOrWhiteSpace(pageInfo.SetupData.General.CurrencySymbol) ?
                DefaultCurrencySymbol : pageInfo.SetupData.General.CurrencySymbol;
            decimalSymbol = string.IsNullOrWhiteSpace(pageInfo.SetupData.General.DecimalSymbol) ?
                DefaultDecimalSymbol : pageInfo.SetupData.General.DecimalSymbol;
            // Eight colors, searched in this order; on a tie in GetNearestExcelColor the earlier
            // one wins.
            excelNamedColors.Add(Color.Black);
            excelNamedColors.Add(Color.Blue);
            excelNamedColors.Add(Color.Cyan);
            excelNamedColors.Add(Color.Green);
            excelNamedColors.Add(Color.Magenta);
            excelNamedColors.Add(Color.Red);
            excelNamedColors.Add(Color.White);
            excelNamedColors.Add(Color.Yellow);
        }

        // Set member variables to default values
        public void Clear()
        {
            type = "General";
            decimalPlaces = 0;
            useSeparator = true;
            separatorSymbol = DefaultSeparatorSymbol;
            useCurrency = false;
            currencySymbol = DefaultCurrencySymbol;
            decimalSymbol = DefaultDecimalSymbol;
            blankWhenZero = false;
            usePercentSign = false;
            useNegativeSymbol = true;
            useNegativeParens = false;
            negativeColor = "";
            dateTimeFormat = "";
        }

        /// <summary>
        /// Copies every formatting setting but not pageInfo or the color palette, so the target
        /// keeps its own page context.
        /// </summary>
        public void CloneFormat(CellFormat format)
        {
            type = format.type;
            decimalPlaces = format.decimalPlaces;
            useSeparator = format.useSeparator;
            separatorSymbol = format.separatorSymbol;
            useCurrency = format.useCurrency;
            currencySymbol = format.currencySymbol;
            decimalSymbol = format.decimalSymbol;
            blankWhenZero = format.blankWhenZero;
            usePercentSign = format.usePercentSign;
            useNegativeSymbol = format.useNegativeSymbol;
            useNegativeParens = format.useNegativeParens;
            negativeColor = format.negativeColor;
            dateTimeFormat = format.dateTimeFormat;
        }

        public string Type
        {
            get { return type; }
            // An empty string is stored as "General". A null value is stored as it is, and
            // DataType then falls to its default branch.
            set { type = (value == "") ? "General" : value; }
        }

        /// <summary>
        /// Maps the format type to the DataValue type used for the cell's data: Number to Float,
        /// Date to DateType, and anything else to String.
        /// </summary>
        public int DataType
        {
            get
            {
                switch (Type)
                {
                    case "General":
                    case "Text":
                        return DataValue.DataValueType.String;
                    case "Number":
                        return DataValue.DataValueType.Float;
                    case "Date":
                        return DataValue.DataValueType.DateType;
                    default:
                        return DataValue.DataValueType.String;
                }
            }
        }

        [XmlIgnore]
        public PageInfo PageInfo
        {
            get { return pageInfo; }
            set { pageInfo = value; }
        }

        public int DecimalPlaces
        {
            get { return decimalPlaces; }
            set { decimalPlaces = value; }
        }

        public bool UseSeparator
        {
            get { return useSeparator; }
            set { useSeparator = value; }
        }

        public string SeparatorSymbol
        {
            get { return separatorSymbol; }
            // When the value is blank, the setup separator is used if a page is attached and the
            // built-in default otherwise. The setup value is used as it stands, even if it is
            // blank.
            set { separatorSymbol = string.IsNullOrWhiteSpace(value) ? 
                    pageInfo == null ? DefaultSeparatorSymbol : pageInfo.SetupData.General.SeparatorSymbol : value; }
        }

        public bool UseCurrency
        {
            get { return useCurrency; }
            set { useCurrency = value; }
        }

        public string CurrencySymbol
        {
            get { return currencySymbol; }
            set { currencySymbol = string.IsNullOrWhiteSpace(value) ? 
                    pageInfo == null ? DefaultCurrencySymbol : pageInfo.SetupData.General.CurrencySymbol : value; }
        }

        public string DecimalSymbol
        {
            get { return decimalSymbol; }
            // When the value is blank, falls back to the setup decimal symbol, or to "." if there
            // is no page or the setup symbol is also blank.
            set { decimalSymbol = string.IsNullOrWhiteSpace(value) ? 
                    pageInfo == null || string.IsNullOrWhiteSpace(pageInfo.SetupData.General.DecimalSymbol) ? DefaultDecimalSymbol : pageInfo.SetupData.General.DecimalSymbol : value; }
        }

        public bool BlankWhenZero
        {
            get { return blankWhenZero; }
            set { blankWhenZero = value; }
        }

        public bool UsePercentSign
        {
            get { return usePercentSign; }
            set { usePercentSign = value; }
        }

        public bool UseNegativeSymbol
        {
            get { return useNegativeSymbol; }
            set { useNegativeSymbol = value; }
        }

        public bool UseNegativeParens
        {
            get { return useNegativeParens; }
            set { useNegativeParens = value; }
        }

        public string NegativeColor
        {
            get { return negativeColor; }
            set { negativeColor = value; }
        }

        public string DateTimeFormat
        {
            get { return dateTimeFormat; }
            set { dateTimeFormat = value; }
        }

        public bool IsAnyNegativeFormats
        {
            // True when any negative option differs from its default: the sign is hidden,
            // parentheses are on, or a color is set. GetExcelFormatString adds a negative section
            // only when this is true.
            get { return (!useNegativeSymbol) || useNegativeParens || negativeColor != ""; }
        }

        /// <summary>
        /// Builds the positive section of an Excel format. For Number the pieces are appended in
        /// order: currency symbol, "#", ",", "0", then "." and one "0" per decimal place, then "%".
        /// For example, with currency "$", separator on and 2 places this gives "$#,0.00". General
        /// and Text return null, which GetExcelFormatString turns into "General".
        /// </summary>
        private string GetFormatString(Cell cell)
        {
            string formatStr = null;
            switch (type)
            {
                case "General":
                case "Text":
                    formatStr = null;
                    break;

                case "Number":
                    var formatBuilder = new StringBuilder("");
                    if (useCurrency)
                        formatBuilder.Append(currencySymbol);
                    formatBuilder.Append("#");    // Always include a left-most digit
                    if (useSeparator)
                        formatBuilder.Append(",");
                    formatBuilder.Append("0");  // Always include a single rightmost digit
                    if (decimalPlaces > 0)
                        formatBuilder.Append(".");
                    for (var i = 0; i < decimalPlaces; i++)
                        formatBuilder.Append("0");
                    if (usePercentSign)
                        formatBuilder.Append("%");
                    // We don't output negative symbols here as the Excel library will add them if a negative format is not set.
                    // No value in dealing with that as it should always be negative or it could toggle
                    formatStr = formatBuilder.ToString();
                    break;

                case "Date":
                    if (!string.IsNullOrWhiteSpace(DateTimeFormat))
                    {
                        // .NET uses "tt" for the AM/PM designator and Excel uses "AM/PM". Load
                        // does the reverse, so DateTimeFormat stays in .NET form between the two.
                        formatStr = Regex.Replace(DateTimeFormat, "tt", "AM/PM", RegexOptions.IgnoreCase);
                    }
                    else
                    {
                        // With no explicit pattern, the page culture's short date, full date-time
                        // or short time pattern is used, chosen by the cell's effective date kind.
                        // Any other kind leaves formatStr null.
                        var dateType = GetEffectiveDateType(pageInfo, cell);
                        switch (dateType)
                        {
                            case DataValue.DataValueType.DateType:
                                formatStr = Regex.Replace(pageInfo.CultureInfo.DateTimeFormat.ShortDatePattern, "tt", "AM/PM", RegexOptions.IgnoreCase);
                                break;

                            case DataValue.DataValueType.DateTimeType:
                                formatStr = Regex.Replace(pageInfo.CultureInfo.DateTimeFormat.FullDateTimePattern, "tt", "AM/PM", RegexOptions.IgnoreCase);
                                break;

                            case DataValue.DataValueType.TimeType:
                                formatStr = Regex.Replace(pageInfo.CultureInfo.DateTimeFormat.ShortTimePattern, "tt", "AM/PM", RegexOptions.IgnoreCase);
                                break;
                        }
                    }
                    break;

                default:
                    break;
            }

            return formatStr;
        }

        /// <summary>
        /// A data cell whose own FormatDataType is a date, date-time or time wins. Otherwise the
        /// setup's DateTimeTreatedAs decides, and Date is used for unknown settings or when the
        /// cell is null.
        /// </summary>
        private static int GetEffectiveDateType(PageInfo pageInfo, Cell cell)
        {
            if (cell != null && cell.Type == CellType.Data)
            {
                var cellType = cell.FormatDataType;
                if (cellType == DataValue.DataValueType.DateType ||
                    cellType == DataValue.DataValueType.DateTimeType ||
                    cellType == DataValue.DataValueType.TimeType)
                {
                    return cellType;
                }
            }

            switch (pageInfo.SetupData.General.DateTimeTreatedAs)
            {
                case wrDateTimeTreatedAs.Date: return DataValue.DataValueType.DateType;
                case wrDateTimeTreatedAs.DateTime: return DataValue.DataValueType.DateTimeType;
                case wrDateTimeTreatedAs.Time: return DataValue.DataValueType.TimeType;
                default: return DataValue.DataValueType.DateType;
            }
        }

        /// <summary>
        /// Applies only when the value has a fractional part and no decimal places are configured.
        /// It adds 20 optional "#" digits so Excel shows the fraction without padding zeros. For
        /// example, 1.5 with "#,0" becomes "#,0.####################". With a percent sign, the
        /// digits go before the trailing "%".
        /// </summary>
        private string GetFloatingDecimalFormatString(decimal value, string formatStr)
        {
            // Is this a floating point value?
            if (Math.Floor(value) != value && decimalPlaces <= 0)
            {
                if (usePercentSign)
                    formatStr = formatStr.Insert(formatStr.Length - 1, ".####################");
                else
                    formatStr += ".####################";           // Add as many places as the number may need (floating point could be to many places
            }
            return formatStr;
        }

        /// <summary>
        /// Format comes from the cell's ExecuteReportCell, while the General/Number checks below
        /// compare cell.Format's type against this instance's type. An empty result falls back to
        /// Excel's "General".
        /// </summary>
        public string GetExcelFormatString(Cell cell)
        {
            // Sets format string in Excel cell 
            string formatStr = GetFormatString(cell.ExecuteReportCell);

            if (string.IsNullOrWhiteSpace(formatStr))
                return "General";

            decimal outValue;
            // A cell whose own format is General but is rendered as Number keeps its fractional
            // digits. This applies only when the setup does not impose its decimal places and the
            // cell value parses as a decimal.
            if (cell.Format.Type == FormatType.GeneralType && type == FormatType.NumberType &&
                !pageInfo.SetupData.General.ApplyGeneralFormatDecimalPlaces && decimal.TryParse(cell.Value, out outValue))
            {
                formatStr = GetFloatingDecimalFormatString(outValue, formatStr);
            }

            // Builds an Excel second section in the form "positive;negative". For example, with
            // "#,0.00", the sign hidden, parentheses on and color "Red", the builder becomes
            // "(#,0.00)", then "[Red](#,0.00)", and the result is "#,0.00;[Red](#,0.00)".
            if (type == FormatType.NumberType && IsAnyNegativeFormats)
            {
                // Add codes to control displaying negative number

                var negativeFormatBuilder = new StringBuilder(formatStr);
                // A General-typed cell always keeps the minus sign in its negative section, even
                // when UseNegativeSymbol is off.
                if (UseNegativeSymbol || cell.Format.Type == FormatType.GeneralType)
                    negativeFormatBuilder.Insert(0, "-");
                if (UseNegativeParens)
                {
                    negativeFormatBuilder.Insert(0, "(");
                    negativeFormatBuilder.Append(")");
                }
                if (NegativeColor != "")
                {
                    bool negativeFormatMatches = false;
                    
                    // If any ChangeAttribute conditional resolves to the same Excel color as the
                    // cell's current foreground, the negative color is left out. That keeps the
                    // conditional's color from being overridden for negative values.
                    if (cell.ExecuteReportCell.Conditionals.Count > 0)
                    {
                        foreach (var formatConditionals in cell.ExecuteReportCell.Conditionals)
                        {
                            if (formatConditionals.Action == CellConditional.ActionTypes.ChangeAttribute)
                            {
                                if (cell.ForegroundColor.IsKnownColor)
                                {
                                    if (cell.ForegroundColor.IsNamedColor)
                                    {
                                        if (GetNearestExcelColor(cell.ForegroundColor.Name) == GetNearestExcelColor(formatConditionals.Attribute.ToString()))
                                            negativeFormatMatches = true;
                                    }
                                }
                                else if (GetNearestExcelColor(Convert.ToInt32(cell.ForegroundColor.Name, 16).ToString()) == GetNearestExcelColor(formatConditionals.Attribute.ToString()))
                                {
                                    negativeFormatMatches = true;
                                }
                            }
                        }
                    }

                    if(!negativeFormatMatches)
                        negativeFormatBuilder.Insert(0, GetNearestExcelColor(NegativeColor));
                }

                // The leading ";" ends Excel's positive section and starts the negative one.
                negativeFormatBuilder.Insert(0, ";");

                formatStr += negativeFormatBuilder.ToString();

                // If BlankWhenZero is specified, make sure we specify it so it does not add more number clauses to the format
                // This is the version of BlankWhenZero in the web site
                if (blankWhenZero)
                    formatStr += @";";
            }

            // A General-typed cell rendered as Number loses every "," so Excel shows no digit
            // grouping for it.
            if (cell.Format.Type == FormatType.GeneralType && type == FormatType.NumberType)
            {
                while (formatStr.IndexOf(",") != -1)
                {
                    formatStr = formatStr.Replace(",", "");
                }
            }

            return formatStr;
        }

        /// <summary>
        /// Finds the palette color with the smallest Euclidean RGB distance and returns its name in
        /// brackets, Excel's color code form. For example, (200,0,0) is 55 from Red and 200 from
        /// Black, so the result is "[Red]". The start value of 500 is above the largest possible
        /// RGB distance of about 441.7, so any palette entry beats it. Any exception, such as an
        /// unresolvable color name, yields "[Red]".
        /// </summary>
        private string GetNearestExcelColor(string colorValue)
        {
            try
            {
                Color myColor = Utilities.GetColorFromName(colorValue, false);
                double red = Convert.ToDouble(myColor.R);
                double green = Convert.ToDouble(myColor.G);
                double blue = Convert.ToDouble(myColor.B);

                double temp = 500;
                double MinDist = temp;
                double dr, dg, db;
                Color closest = Color.Empty;

                foreach (Color clr in excelNamedColors)
                {
                    dg = Math.Pow(Convert.ToDouble(clr.G) - green, 2);
                    db = Math.Pow(Convert.ToDouble(clr.B) - blue, 2);
                    dr = Convert.ToDouble(clr.R) - red;
                    temp = Math.Sqrt(Math.Pow(dr, 2) + dg + db);
                    if (temp < MinDist)
                    {
                        MinDist = temp;
                        closest = clr;
                    }
                }

                return "[" + closest.Name + "]";
            }
            catch
            {
                return "[Red]";
            }
        }

        /// <summary>
        /// Returns the format type actually applied, which can differ from Type. It sets outputText
        /// to the display text and sets foregroundColor only for a negative number that has a
        /// negative color.
        /// </summary>
        public string FormatText(Cell cell, string text, out string outputText, out string foregroundColor)
        {
            outputText = text;
            foregroundColor = null;

            var effectiveType = Type;
            // Empty text is always treated as Text and comes back unchanged.
            if (text == string.Empty)
            {
                effectiveType = FormatType.TextType;
            }

            switch (effectiveType)
            {
                case FormatType.GeneralType:
                    return GetFormattedGeneralValue(pageInfo, cell, text, out outputText);

                case FormatType.NumberType:
                    decimal outValue;
                    // Text that does not parse as a decimal is returned unchanged and reported as
                    // Text, even under a Number format.
                    if (decimal.TryParse(text, out outValue))
                    {
                        outputText = GetFormattedNumber(outValue);
                        if (outValue < 0 && NegativeColor != "")
                            foregroundColor = NegativeColor;
                        return FormatType.NumberType;
                    }
                    return FormatType.TextType;

                case FormatType.DateType:
                    if (DateTimeFormat != "")
                    {
                        outputText = ApplyDateTimeFormat(text, text);
                        return FormatType.DateType;
                    }

                    // With no explicit pattern, forceDate skips the number attempt, and the date
                    // kind comes from the cell or the setup.
                    return GetFormattedGeneralValue(pageInfo, cell, text, out outputText, true);
                    
                case FormatType.TextType:
                    outputText = text;
                    return FormatType.TextType;

                default:
                    throw new Exception("Unrecognized format type");
            }
        }

        /// <summary>
        /// Tries, in order: empty text as Text, then a number (unless forceDate), then a date of
        /// the effective kind. Any text that fails all of these is returned unchanged as Text. For
        /// example, "abc-def" is not numeric, contains "-", fails the date parse and ends as Text.
        /// </summary>
        public static string GetFormattedGeneralValue(PageInfo pageInfo, Cell cell, string text, out string outputText, bool forceDate = false)
        {
            if (text == string.Empty)
            {
                outputText = text;
                return FormatType.TextType;
            }

            if (!forceDate && GetFormattedGeneralNumber(pageInfo, text, out outputText))
            {
                return FormatType.NumberType;
            }

            // Numeric text never reaches this point, so a value such as "12.5" is formatted as a
            // number even though "." counts as a date separator.
            if (forceDate || hasDateSeparators.IsMatch(text))
            {
                var type = GetEffectiveDateType(pageInfo, cell);
                switch (type)
                {
                    case DataValue.DataValueType.DateType:
                        if (GetFormattedGeneralDate(pageInfo, text, out outputText))
                            return FormatType.DateType;
                        break;

                    case DataValue.DataValueType.DateTimeType:
                        if (GetFormattedGeneralDateTime(pageInfo, text, out outputText))
                            return FormatType.DateType;
                        break;

                    case DataValue.DataValueType.TimeType:
                        if (GetFormattedGeneralTime(pageInfo, text, out outputText))
                            return FormatType.DateType;
                        break;
                }
            }

            outputText = text;
            return FormatType.TextType;
        }

        /// <summary>
        /// Builds its own NumberFormatInfo from the page culture's LCID, leaving the shared culture
        /// untouched, and overrides the symbols, digits and patterns. For example, -1234.5 with
        /// currency "$", separator ",", 2 places and parentheses on gives "-$1,234.50" and then
        /// "(-$1,234.50)".
        /// </summary>
        private string GetFormattedNumber(decimal number)
        {
            // With BlankWhenZero set, zero becomes an empty string before any other option is
            // applied.
            if (blankWhenZero && number == 0)
                return "";

            var theNumberFormat = new CultureInfo(pageInfo.CultureInfo.LCID, false).NumberFormat;
            if (!useNegativeSymbol)
                theNumberFormat.NegativeSign = "";            // Hides negative sign

            string typeStr;
            if (useCurrency)
            {
                typeStr = "c";
                theNumberFormat.CurrencyGroupSeparator = useSeparator ? separatorSymbol : "";
                theNumberFormat.CurrencyDecimalDigits = decimalPlaces;
                theNumberFormat.CurrencyDecimalSeparator = decimalSymbol;
                // Currency negative pattern 1 is "-$n" and positive pattern 0 is "$n", so the
                // symbol always sits directly before the digits.
                theNumberFormat.CurrencyNegativePattern = 1;
                theNumberFormat.CurrencyPositivePattern = 0;
                theNumberFormat.CurrencySymbol = currencySymbol;
            }
            else
            {
                typeStr = "n";
                theNumberFormat.NumberGroupSeparator = useSeparator ? separatorSymbol : "";
                theNumberFormat.NumberDecimalDigits = decimalPlaces;
                theNumberFormat.NumberDecimalSeparator = decimalSymbol;
                // Pattern 1 puts the minus directly before the digits, as "-n".
                theNumberFormat.NumberNegativePattern = 1;
            }
            
            var theNumber = number.ToString(typeStr, theNumberFormat);

            // The percent sign is appended to the digits as they are; the value is not scaled.
            if (usePercentSign)
                theNumber = theNumber + "%";

            if (useNegativeParens && (number < 0))
                theNumber = "(" + theNumber + ")";

            return theNumber;
        }

        /// <summary>
        /// Runs the text through DataValue to get its culture-invariant form before parsing. If
        /// parsing fails, defaultText is returned.
        /// </summary>
        private string ApplyDateTimeFormat(string text, string defaultText)
        {
            var dataValue = new DataValue(pageInfo, DataValue.DataValueType.DateType);
            dataValue.SetUIValue(text);
            text = dataValue.GetCultureInvariantValue(text);

            var dt = DateTime.MinValue;
            var dt_valid = DateTime.TryParse(text, out dt);

            if (!dt_valid)
                return defaultText;

            if (DateTimeFormat != "")
            {
                // The pattern is applied with the invariant culture, so month and day names come
                // out in invariant form, whatever the page culture is.
                return dt.ToString(DateTimeFormat, pageInfo.InvariantCulture);
            }
            else
            {
                return dt.ToString(pageInfo.CultureInfo.DateTimeFormat.FullDateTimePattern, pageInfo.InvariantCulture);
            }
        }




        /// <summary>
        /// Returns false, leaving outValue null, when the text is not a decimal. When the setup
        /// applies General decimal places, the format is "#0." followed by the culture's digit
        /// count in zeros. For example, with 2 digits the format is "#0.00" and 3.14159 becomes
        /// "3.14". Otherwise "G0" is used, which has no grouping and uses the default precision for
        /// decimal.
        /// </summary>
        public static bool GetFormattedGeneralNumber(PageInfo pageInfo, string inValue, out string outValue)
        {
            outValue = null;

            decimal outputDecimal;

            if (!decimal.TryParse(inValue, out outputDecimal))
            {
                return false;
            }

            if (pageInfo.SetupData.General.ApplyGeneralFormatDecimalPlaces)
            {
                var formatBuilder = new StringBuilder("#0.");
                for (var i = 0; i < pageInfo.CultureInfo.NumberFormat.NumberDecimalDigits; i++)
                    formatBuilder.Append("0");
                var formatString = formatBuilder.ToString();

                outValue = outputDecimal.ToString(formatString, pageInfo.CultureInfo.NumberFormat);
            }
            else
            {
                // Emulate Excel behavior
                outValue = outputDecimal.ToString("G0", pageInfo.CultureInfo.NumberFormat);
            }

            return true;
        }

        /// <summary>
        /// Like GetFormattedGeneralNumber, but always applies grouping and the culture's digit
        /// count. For example, with 2 digits the format is "###,##0.00" and 1234.5 becomes
        /// "1,234.50" in a culture that uses "," and ".".
        /// </summary>
        public static bool GetFormattedNumber(PageInfo pageInfo, string inValue, out string outValue)
        {
            outValue = null;

            decimal outputDecimal;

            if (!decimal.TryParse(inValue, out outputDecimal))
            {
                return false;
            }

            var formatBuilder = new StringBuilder("###,##0.");
            for (var i = 0; i < pageInfo.CultureInfo.NumberFormat.NumberDecimalDigits; i++)
                formatBuilder.Append("0");
            var formatString = formatBuilder.ToString();

            outValue = outputDecimal.ToString(formatString, pageInfo.CultureInfo.NumberFormat);
            return true;
        }

        public static bool GetFormattedGeneralDate(PageInfo pageInfo, string inValue, out string outValue)
        {
            outValue = null;

            DateTime outputDateTime;

            // DataValue receives the text in display form and converts it. Its Value replaces the
            // input only when it is not "0001-01-01" and has the same length as the input;
            // otherwise the original text is parsed.
            var dataValue = new DataValue(pageInfo, DataValue.DataValueType.DateType)
            { FormattedDataValue = inValue };
            if (dataValue.Value != "0001-01-01" && dataValue.Value.Length == inValue.Length)
                inValue = dataValue.Value;

            // Output uses the page culture's short date pattern, rendered with the invariant
            // culture.
            if (!DateTime.TryParse(inValue, out outputDateTime))
            {
                return false;
            }

            outValue = outputDateTime.ToString(pageInfo.CultureInfo.DateTimeFormat.ShortDatePattern, pageInfo.InvariantCulture);
            return true;
        }

        public static bool GetFormattedGeneralDateTime(PageInfo pageInfo, string inValue, out string outValue)
        {
            outValue = null;

            DateTime outputDateTime;

            var dataValue = new DataValue(pageInfo, DataValue.DataValueType.DateTimeType)
            { FormattedDataValue = inValue };
            // Unlike the date case, there is no length check: any Value other than "0001-01-01
            // 00:00:00.000" replaces the input before parsing.
            if (dataValue.Value != "0001-01-01 00:00:00.000")
                inValue = dataValue.Value;

            if (!DateTime.TryParse(inValue, out outputDateTime))
            {
                return false;
            }

            outValue = outputDateTime.ToString(pageInfo.CultureInfo.DateTimeFormat.FullDateTimePattern, pageInfo.InvariantCulture);
            return true;
        }

        public static bool GetFormattedGeneralTime(PageInfo pageInfo, string inValue, out string outValue)
        {
            outValue = null;

            DateTime outputDateTime;
            // Times are parsed directly, without going through DataValue.
            if (!DateTime.TryParse(inValue, out outputDateTime))
            {
                return false;
            }

            outValue = outputDateTime.ToString(pageInfo.CultureInfo.DateTimeFormat.ShortTimePattern, pageInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Writes only the values that differ from the defaults, so unset columns stay as they were
        /// in the row. The negative-symbol flag is always written for Number formats, because Load
        /// treats a blank one as false for Number. DateTimeFormat is written whenever it is not
        /// null, including when it is empty.
        /// </summary>
        public void Save(DataRow formatDr)
        {
            if (Type != "General")
                formatDr[C_TYPE] = Type;
            if (Type == "Number")
            {
                if (DecimalPlaces != DefaultDecimalPlaces)
                    formatDr[C_DECIMALPLACES] = DecimalPlaces;
                if (DecimalSymbol != pageInfo.SetupData.General.DecimalSymbol)
                    formatDr[C_DECIMALSYMBOL] = DecimalSymbol;

                if (!UseSeparator)
                    formatDr[C_SEPARATOR] = UseSeparator;
                if (SeparatorSymbol != pageInfo.SetupData.General.SeparatorSymbol)
                    formatDr[C_SEPARATORSYMBOL] = SeparatorSymbol;

                if (UseCurrency)
                    formatDr[C_CURRENCY] = UseCurrency;
                if (CurrencySymbol != pageInfo.SetupData.General.CurrencySymbol)
                    formatDr[C_CURRENCYSYMBOL] = CurrencySymbol;
                if (BlankWhenZero)
                    formatDr[C_BLANKZERO] = BlankWhenZero;
                if (UsePercentSign)
                    formatDr[C_PERCENTSIGN] = UsePercentSign;

                formatDr[C_NEGATIVESYMBOL] = UseNegativeSymbol;
                if (UseNegativeParens)
                    formatDr[C_NEGATIVEPARENS] = UseNegativeParens;
                if (NegativeColor != "")
                    formatDr[C_NEGATIVECOLOR] = NegativeColor;
            }
            if (Type == "Date")
            {
                if (DateTimeFormat != null)
                    formatDr[C_DATETIME] = DateTimeFormat;
            }
        }

        /// <summary>
        /// Every format column must exist before any value is read. Constructing with pageInfo
        /// resets the static DefaultDecimalPlaces first, and blank DecimalPlaces cells then fall
        /// back to it.
        /// </summary>
        public static CellFormat Load(PageInfo pageInfo, DataRow formatDr)
        {
            Utilities.VerifyColumnName(formatDr.Table, C_TYPE);
            Utilities.VerifyColumnName(formatDr.Table, C_DECIMALPLACES);
            Utilities.VerifyColumnName(formatDr.Table, C_DECIMALSYMBOL);
            Utilities.VerifyColumnName(formatDr.Table, C_SEPARATOR);
            Utilities.VerifyColumnName(formatDr.Table, C_SEPARATORSYMBOL);
            Utilities.VerifyColumnName(formatDr.Table, C_CURRENCY);
            Utilities.VerifyColumnName(formatDr.Table, C_CURRENCYSYMBOL);
            Utilities.VerifyColumnName(formatDr.Table, C_BLANKZERO);
            Utilities.VerifyColumnName(formatDr.Table, C_PERCENTSIGN);
            Utilities.VerifyColumnName(formatDr.Table, C_NEGATIVESYMBOL);
            Utilities.VerifyColumnName(formatDr.Table, C_NEGATIVEPARENS);
            Utilities.VerifyColumnName(formatDr.Table, C_NEGATIVECOLOR);
            Utilities.VerifyColumnName(formatDr.Table, C_DATETIME);

            CellFormat format = new CellFormat(pageInfo);

            // Type must be set before UseNegativeSymbol below, because that column's blank default
            // depends on the type.
            format.Type = formatDr[C_TYPE].ToString();

            format.DecimalPlaces = (formatDr[C_DECIMALPLACES].ToString() == "") ? DefaultDecimalPlaces : Convert.ToInt32(formatDr[C_DECIMALPLACES]);
            // Blank symbols go through the property setters, which substitute the setup value or
            // the built-in default.
            format.DecimalSymbol = formatDr[C_DECIMALSYMBOL].ToString();

            // A blank separator flag means grouping stays on, matching Save, which writes the flag
            // only when grouping is off.
            format.UseSeparator = (formatDr[C_SEPARATOR].ToString() == "") || Convert.ToBoolean(formatDr[C_SEPARATOR]);
            format.SeparatorSymbol = formatDr[C_SEPARATORSYMBOL].ToString();

            format.UseCurrency = (formatDr[C_CURRENCY].ToString() == "") ? false : Convert.ToBoolean(formatDr[C_CURRENCY]);
            format.CurrencySymbol = formatDr[C_CURRENCYSYMBOL].ToString();

            format.BlankWhenZero = (formatDr[C_BLANKZERO].ToString() == "") ? false : Convert.ToBoolean(formatDr[C_BLANKZERO]);

            format.UsePercentSign = (formatDr[C_PERCENTSIGN].ToString() == "") ? false : Convert.ToBoolean(formatDr[C_PERCENTSIGN]);

            // A blank flag means no minus sign for Number formats and a minus sign for every other
            // type.
            format.UseNegativeSymbol = (formatDr[C_NEGATIVESYMBOL].ToString() == "") ? format.Type != CellFormat.FormatType.NumberType : Convert.ToBoolean(formatDr[C_NEGATIVESYMBOL]);
            format.UseNegativeParens = (formatDr[C_NEGATIVEPARENS].ToString() == "") ? false : Convert.ToBoolean(formatDr[C_NEGATIVEPARENS]);
            format.NegativeColor = formatDr[C_NEGATIVECOLOR].ToString();

            // Turns the Excel "AM/PM" marker back into .NET's "tt", reversing the replacement in
            // GetFormatString.
            format.DateTimeFormat = Regex.Replace(formatDr[C_DATETIME].ToString(), "AM/PM", "tt", RegexOptions.IgnoreCase);

            return format;
        }

        /// <summary>
        /// Column names in the format DataRow shared by Save and Load; Load checks that each one
        /// exists.
        /// </summary>
        private const string C_TYPE = "format_type";
        private const string C_DECIMALPLACES = "format_decimal_places";
        private const string C_DECIMALSYMBOL = "format_decimal_symbol";
        private const string C_SEPARATOR = "format_separator_flag";
        private const string C_SEPARATORSYMBOL = "format_separator_symbol";
        private const string C_CURRENCY = "format_currency_flag";
        private const string C_CURRENCYSYMBOL = "format_currency_symbol";
        private const string C_BLANKZERO = "format_blank_zero_flag";
        private const string C_PERCENTSIGN = "format_percent_sign_flag";
        private const string C_NEGATIVESYMBOL = "format_negative_symbol_flag";
        private const string C_NEGATIVEPARENS = "format_negative_parens_flag";
        private const string C_NEGATIVECOLOR = "format_negative_color";
        private const string C_DATETIME = "format_date_time";

        /// <summary>
        /// Built-in symbols used when neither the caller nor the setup supplies one.
        /// </summary>
        public const string DefaultCurrencySymbol = "$";
        public const string DefaultSeparatorSymbol = ",";
        public const string DefaultDecimalSymbol = ".";

        private PageInfo pageInfo;

        private string type = "General";
        private int decimalPlaces = 0;
        private bool useSeparator = true;
        private string separatorSymbol = DefaultSeparatorSymbol;
        private bool useCurrency = false;
        private string currencySymbol = DefaultCurrencySymbol;
        public string decimalSymbol = DefaultDecimalSymbol;
        private bool blankWhenZero = false;
        private bool usePercentSign = false;
        private bool useNegativeSymbol = true;
        private bool useNegativeParens = false;
        private string negativeColor = "";
        private string dateTimeFormat = "";

        /// <summary>
        /// Palette for GetNearestExcelColor; it is filled only by the PageInfo constructor.
        /// </summary>
        private List<Color> excelNamedColors = new List<Color>();
    }
}
