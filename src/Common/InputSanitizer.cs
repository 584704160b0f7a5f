using System.Globalization;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Cleans text entered by users before it is stored or shown. Utilities picks the method by the
    /// inputSanitizationMethod setting: Safe removes only the constructs that run script, keeping
    /// other markup; Aggressive keeps no markup at all and also guards spreadsheet exports.
    /// </summary>
    public static class InputSanitizer
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled;

        // Elements whose whole content is script or embeds other documents.
        private static readonly Regex DangerousBlocks = new Regex(@"<\s*(script|style|iframe|frame|frameset|object|embed|applet|base|meta|link|form)\b[^>]*>.*?<\s*/\s*\1\s*>", Options);
        // The same elements left open or self-closed.
        private static readonly Regex DangerousTags = new Regex(@"<\s*/?\s*(script|style|iframe|frame|frameset|object|embed|applet|base|meta|link|form)\b[^>]*>", Options);
        // Event handler attributes such as onclick="..." inside a tag.
        private static readonly Regex EventAttributes = new Regex(@"(<[^>]*?)\s+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", Options);
        // Script URLs in attributes, e.g. href="javascript:...".
        private static readonly Regex ScriptUrls = new Regex(@"(<[^>]*?)\b(href|src|action|formaction|background|lowsrc|dynsrc|xlink:href)\s*=\s*(""\s*(javascript|vbscript|data)\s*:[^""]*""|'\s*(javascript|vbscript|data)\s*:[^']*'|(javascript|vbscript|data)\s*:[^\s>]*)", Options);
        // CSS expressions in style attributes.
        private static readonly Regex StyleExpressions = new Regex(@"(<[^>]*?)\sstyle\s*=\s*(""[^""]*expression\s*\([^""]*""|'[^']*expression\s*\([^']*')", Options);
        // Any tag at all, for the aggressive method.
        private static readonly Regex AnyTag = new Regex(@"<\s*/?\s*[a-z!?][^>]*>", Options);
        private static readonly Regex AnyScriptUrl = new Regex(@"(javascript|vbscript)\s*:", Options);

        /// <summary>
        /// Removes script elements, embedded documents, event handler attributes, script URLs and
        /// CSS expressions, leaving the rest of the text and markup as it is.
        /// </summary>
        public static string RemoveScriptAttacksSafe(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string previous;
            do
            {
                // Repeated until nothing changes, so a removal cannot join pieces into a new attack.
                previous = text;
                text = DangerousBlocks.Replace(text, "");
                text = DangerousTags.Replace(text, "");
                text = EventAttributes.Replace(text, "$1");
                text = ScriptUrls.Replace(text, "$1");
                text = StyleExpressions.Replace(text, "$1");
            }
            while (text != previous);
            return text;
        }

        /// <summary>
        /// Removes what the safe method removes, then every remaining tag and any script URL
        /// scheme, so only plain text is left.
        /// </summary>
        public static string RemoveScriptAttacksAggressive(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            text = RemoveScriptAttacksSafe(text);
            string previous;
            do
            {
                previous = text;
                text = AnyTag.Replace(text, "");
                text = AnyScriptUrl.Replace(text, "");
            }
            while (text != previous);
            return text;
        }

        /// <summary>
        /// Guards text written to a spreadsheet file against formula injection: text that a
        /// spreadsheet would run as a formula (starting with =, +, -, @, tab or carriage return)
        /// gets a leading apostrophe so it is shown as text. Signed numbers such as -5 are left as
        /// they are.
        /// </summary>
        public static string RemoveExcelAttacks(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            switch (text[0])
            {
                case '+':
                case '-':
                    double number;
                    return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number) ? text : "'" + text;
                case '=':
                case '@':
                case '\t':
                case '\r':
                    return "'" + text;
                default:
                    return text;
            }
        }
    }
}
