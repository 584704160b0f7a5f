namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Per-session cache of the culture's date patterns that DataValue parses formatted dates
    /// with, its '/' and ':' separators quoted so they are taken literally. Filled on first use.
    /// </summary>
    public class DataValueDate
    {
        /// <summary>True once the patterns below have been set.</summary>
        public bool isDatePatternInitialized;

        /// <summary>Full date-and-time pattern of the session culture.</summary>
        public string strFullDateTimePattern;

        /// <summary>Short date pattern of the session culture.</summary>
        public string strShortDatePattern;

        /// <summary>Short time pattern of the session culture.</summary>
        public string strShortTimePattern;
    }
}
