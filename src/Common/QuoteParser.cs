using System.Collections.Generic;
using System.Text;

namespace QuaneVo.Api.Common
{

  public class QuoteParser
  {
    /// <summary>
    /// Masks the characters between each pair of quotes, keeping the quotes themselves and the
    /// string length. E.g. f("ab") becomes f("XX").
    /// </summary>
    public static string ReplaceQuotedRanges(string formulaText, char replaceChar = 'X')
    {
      var quotedRanges = GetQuotedRanges(formulaText);

      var cleanedFormula = new StringBuilder(formulaText);

      foreach (var (start, end) in quotedRanges)
      {
        // end is the closing quote's index. E.g. start 2 and end 5 give 2 masked characters. An
        // empty pair "" gives 0 and is skipped.
        int length = end - start - 1;
        if (length >= 1)
        {
          cleanedFormula.Remove(start + 1, length);
          cleanedFormula.Insert(start + 1, new string(replaceChar, length));
        }
      }

      return cleanedFormula.ToString();
    }

    //Returns an IEnumerable range of quoted ranges
    public static IEnumerable<(int start, int end)> GetQuotedRanges(string formulaText)
    {
      bool inDoubleQuotes = false;
      bool inSingleQuotes = false;
      bool inDataField = false;
      int pos = 0;
      int quoteStart = -1;

      while (pos < formulaText.Length)
      {
        // A brace inside quotes does not open a field.
        if (formulaText[pos] == '{' && !inDoubleQuotes && !inSingleQuotes)
        {
          //Paren open and we're not in a quote
          inDataField = true;
          pos++;
        }
        else if (formulaText[pos] == '}' && inDataField)
        {
          //Paren close and we are in a paren
          inDataField = false;
          pos++;
        }
        else if (!inDataField && formulaText[pos] == '"')
        {
          if (inDoubleQuotes)
          {
            //we're in a double-quote, but we just found another one. Since no escaping is permitted,
            //assume this double quote closes out the earlier one
            inDoubleQuotes = false;
            yield return (quoteStart, pos);
          }
          else if (!inSingleQuotes)
          {
            //We are not in a paren, not in a single, but we've found a double-quote
            inDoubleQuotes = true;
            quoteStart = pos;
          }
          pos++;
        }
        else if (!inDataField && formulaText[pos] == '\'')
        {
          if (inSingleQuotes)
          {
            //we're in a single-quote, but we just found another one. Since no escaping is permitted,
            //assume this single quote closes out the earlier one
            inSingleQuotes = false;
            yield return (quoteStart, pos);
          }
          else if (!inDoubleQuotes)
          {
            //We are not in a paren, not in a double, but we've found a single-quote
            inSingleQuotes = true;
            quoteStart = pos;
          }
          pos++;
        }
        else if (!inDataField && formulaText[pos] == '\\')
          pos += 2; //escaped character anywhere that is is not in a field remove the next character too
        else
          pos++;
      }

      // An unclosed quote yields a range to the end of the string, so masking runs to the end. Min
      // clamps the overshoot from a trailing escape.
      if ((inDoubleQuotes || inSingleQuotes))
      {
        //hit the end of the string still inside a set of quotes (a trailing escape may have moved pos past it).
        yield return (quoteStart, System.Math.Min(pos, formulaText.Length));
      }
    }
  }
}
