using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// A parameter used in a cell formula, named "@id@" (or "@id.value@", "@id.displayvalue@").
	/// </summary>
	public class CellParameter : CellVariable
	{
		/// <summary>
		/// Creates the variable of the parameter name, replaced in formula text by the token.
		/// </summary>
		public CellParameter(PageInfo pageInfo, string name, string token)
			: base(pageInfo, name, token)
		{
		}

		/// <summary>
		/// The parameter's current value from the setup parameters (hidden and internal ones
		/// included); the provider is not used.
		/// </summary>
		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			// A parameter that no longer exists keeps its name, as in other parameter substitution.
			ParameterCollection parameters = pageInfo.SetupData.Parameters;
			return parameters.SetInternalValues(parameters.SetValues(Name, true));
		}
	}
}
