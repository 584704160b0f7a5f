/*
 * Finds aggregate function calls in a formula by running a page-specific regex over a copy in
 * which quoted text is masked, then reads each match's text, function name and data back from the
 * original formula. Masking keeps every character in place, so match indexes point straight into
 * the unmasked text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
  public class AggFunctionParser
  {
    public static IEnumerable<AggFunctionMatch> Matches(PageInfo pageInfo, string formulaText)
    {
      var aggFuncRegex = CellAggFunctionCollectionBuilder.GetAggFuncRegex(pageInfo);

      // Masking first stops a function name written inside a quoted string from being matched.
      var cleanedFormula = QuoteParser.ReplaceQuotedRanges(formulaText);

      MatchCollection matches = aggFuncRegex.Matches(cleanedFormula);
      foreach (Match m in matches)
        yield return
          new AggFunctionMatch()
          {
            Value = formulaText.Substring(m.Index, m.Length),
            FuncName = formulaText.Substring(m.Groups["aggfunc"].Index, m.Groups["aggfunc"].Length),
            Data = formulaText.Substring(m.Groups["aggdata"].Index, m.Groups["aggdata"].Length)
          };
    }

    public static bool IsMatch(PageInfo pageInfo, string formulaText)
    {
      var matches = Matches(pageInfo, formulaText);
      // Any stops at the first match, so the lazy iterator builds at most one AggFunctionMatch
      // here.
      return matches.Any();
    }
  }

  public class AggFunctionMatch
  {
    public string Value;  // full text including parentheses
    public string FuncName;
    public string Data;
  }
}
