using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A value a cell formula depends on (data field, parameter, aggregate, cell reference, linked
	/// report). Builders replace its Name in formula text by its Token in single quotes, and the
	/// formula gets the token's value from GetValue.
	/// </summary>
	public abstract class CellVariable
	{
		protected PageInfo pageInfo;
		private string name;
		private string token;

		protected CellVariable(PageInfo pageInfo, string name, string token)
		{
			this.pageInfo = pageInfo;
			this.name = name;
			this.token = token;
		}

		/// <summary>
		/// The text the variable stands for, e.g. "{Orders.Amount}", "@Region@" or "[A5]".
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// The unique token that replaces Name in tokenized text, e.g. "vtok!:0".
		/// </summary>
		public string Token
		{
			get { return token; }
		}

		/// <summary>
		/// The current value of the variable, read through the provider where the variable needs one.
		/// </summary>
		public abstract string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false);

		/// <summary>
		/// Replaces every occurrence of Name in the text by the quoted token, e.g. "{Orders.Amount}*2"
		/// becomes "'vtok!:0'*2".
		/// </summary>
		public string Tokenize(string text)
		{
			return text == null ? null : text.Replace(name, QuotedToken);
		}

		/// <summary>
		/// Puts Name back in place of the quoted token.
		/// </summary>
		public string UnTokenize(string text)
		{
			return text == null ? null : text.Replace(QuotedToken, name);
		}

		/// <summary>
		/// Puts the variable's value, read through the provider, in place of the quoted token.
		/// </summary>
		public string Valueize(string text, ICellVariableValueProvider cellVariableDataProvider)
		{
			return text == null ? null : text.Replace(QuotedToken, GetValue(cellVariableDataProvider) ?? "");
		}

		private string QuotedToken
		{
			get { return "'" + token + "'"; }
		}
	}
}
