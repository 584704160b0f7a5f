/*
 * Cross-tab data value that returns the fixed text given at construction, without consulting the
 * value provider.
 */
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
internal class CrossTabProcessDataValueBuild : ICrossTabProcessDataValue
{
	public CrossTabProcessDataValueBuild(string text)
	{
		this.text = text;
	}

	private string text;

	public object GetValue(ICellVariableValueProvider valueProvider)
	{
		return text;
	}
}
}
