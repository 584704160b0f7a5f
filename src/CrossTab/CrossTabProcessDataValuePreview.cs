/*
 * Gets a tabulation's value by asking the provider for its preview variable, so CrossTabPreview
 * returns the dummy number stored under that name.
 */
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessDataValuePreview : ICrossTabProcessDataValue
	{
		private CrossTabPreviewVariable variable;

		public CrossTabProcessDataValuePreview(CrossTabPreviewVariable variable)
		{
			this.variable = variable;
		}

		public object GetValue(ICellVariableValueProvider valueProvider)
		{
			return valueProvider.GetValue(this.variable);
		}
	}
}
