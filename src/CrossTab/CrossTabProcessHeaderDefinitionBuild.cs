/*
 * Cross-tab header definition whose value is the text of its header's source cell.
 */
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
internal class CrossTabProcessHeaderDefinitionBuild : CrossTabProcessHeaderDefinition
{
	public CrossTabProcessHeaderDefinitionBuild(ReportCrossTabHeader header,CrossTabProcessHeaderDefinition child)
		: base(header,child)
	{
	}

	/// <summary>
	/// The provider is never read, so every call yields the same text for this header.
	/// </summary>
	public override object GetValue(ICellVariableValueProvider cellVariableDataProvider)
	{
		return Header.SourceCell.Text;
	}
}
}
