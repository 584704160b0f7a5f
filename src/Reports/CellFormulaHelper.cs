using System.Text;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Helpers for formula text before it is tokenized and parsed.
	/// </summary>
	public static class CellFormulaHelper
	{
		/// <summary>
		/// Trims the text and compresses each run of blanks (spaces, tabs, line breaks) outside
		/// string literals to one space, so "=  a +\r\n b" becomes "= a + b". Text inside "..." or
		/// '...' is kept as written.
		/// </summary>
		public static string PrepareFormulaText(string formulaText)
		{
			if (string.IsNullOrEmpty(formulaText))
			{
				return formulaText;
			}
			StringBuilder sb = new StringBuilder(formulaText.Length);
			char quote = '\0';
			bool pendingBlank = false;
			foreach (char c in formulaText.Trim())
			{
				if (quote == '\0' && char.IsWhiteSpace(c))
				{
					pendingBlank = true;
					continue;
				}
				if (pendingBlank)
				{
					sb.Append(' ');
					pendingBlank = false;
				}
				if (quote == '\0' && (c == '"' || c == '\''))
				{
					quote = c;
				}
				else if (c == quote)
				{
					quote = '\0';
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
