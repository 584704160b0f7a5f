/*
 * Turns filter operators into text. OperatorText gives each operator a short fixed code.
 * DisplayText looks up a language-specific label in the page's language dictionary for the
 * text-matching, range and list operators, and falls back to OperatorText for the comparison
 * operators. Codes and labels therefore agree on which operator is meant but differ in form, e.g.
 * Contains is "ct" as a code and a translated phrase as a label.
 */
namespace QuaneVo.Api.Common
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Display textual enum value based off the language
        /// NOTE: Equal to, and Not equal to will remain the symbol; if you wish to change that this must be updated
        /// </summary>
        /// <param name="e">op</param>
        /// <param name="pageInfo">PageInfo</param>
        /// <returns></returns>
        public static string DisplayText(this wrFilterOperator e, PageInfo pageInfo)
        {
            // Only ten operators are looked up here. EqualTo, NotEqualTo and the four ordering
            // comparisons skip the switch, so LessThanOrEqualTo, for example, shows as "<=" in
            // every language. Those six cases never touch pageInfo, so a null pageInfo only fails
            // for the looked-up ten.
            switch (e)
            {
                case wrFilterOperator.StartsWith:
                    // The Html text of the dictionary entry is returned, so the label comes back
                    // in the dictionary's HTML form, not as plain text.
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersStartsWith", false).Html;
                case wrFilterOperator.NotStartsWith:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersNotStartsWith", false).Html;
                case wrFilterOperator.EndsWith:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersEndsWith", false).Html;
                case wrFilterOperator.NotEndsWith:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersNotEndsWith", false).Html;
                case wrFilterOperator.Contains:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersContains", false).Html;
                case wrFilterOperator.NotContains:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersNotContains", false).Html;
                // Keys here are "ReportFilters" plus the enum name, except this pair, which
                // inserts "Is" (Between looks up "ReportFiltersIsBetween").
                case wrFilterOperator.Between:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersIsBetween", false).Html;
                case wrFilterOperator.NotBetween:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersIsNotBetween", false).Html;
                case wrFilterOperator.OneOf:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersOneOf", false).Html;
                case wrFilterOperator.NotOneOf:
                    return pageInfo.LanguageDict.GetInfo("ReportFiltersNotOneOf", false).Html;
            }
            return e.OperatorText();
        }

        /// <summary>
        /// Returns symbols for the specified operator
        /// e.g. x =
        ///      x <>
        ///      x sw
        /// </summary>
        /// <param name="e"></param>
        /// <returns>symbol</returns>
        public static string OperatorText(this wrFilterOperator e)
        {
            // Each negated operator's code is its positive code with an "n" in front, e.g.
            // StartsWith "sw" and NotStartsWith "nsw", Between "bt" and NotBetween "nbt". The only
            // exception is NotEqualTo, which uses "<>".
            switch (e)
            {
                case wrFilterOperator.EqualTo:
                    return "=";
                case wrFilterOperator.NotEqualTo:
                    return "<>";
                case wrFilterOperator.LessThan:
                    return "<";
                case wrFilterOperator.GreaterThan:
                    return ">";
                case wrFilterOperator.LessThanOrEqualTo:
                    return "<=";
                case wrFilterOperator.GreaterThanOrEqualTo:
                    return ">=";
                case wrFilterOperator.StartsWith:
                    return "sw";
                case wrFilterOperator.NotStartsWith:
                    return "nsw";
                case wrFilterOperator.EndsWith:
                    return "ew";
                case wrFilterOperator.NotEndsWith:
                    return "new";
                case wrFilterOperator.Contains:
                    return "ct";
                case wrFilterOperator.NotContains:
                    return "nct";
                case wrFilterOperator.Between:
                    return "bt";
                case wrFilterOperator.NotBetween:
                    return "nbt";
                case wrFilterOperator.OneOf:
                    return "oo";
                case wrFilterOperator.NotOneOf:
                    return "noo";
            }
            // Any value not listed, such as an integer cast to the enum outside its named members,
            // also yields "=". That output cannot be told apart from EqualTo.
            return "=";
        }
    }
}
