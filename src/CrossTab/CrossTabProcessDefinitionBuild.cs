/*
 * Build-time cross-tab definition that plugs build header and data definitions into the base
 * definition through its two factory overrides.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
internal class CrossTabProcessDefinitionBuild : CrossTabProcessDefinition
{
	public CrossTabProcessDefinitionBuild(PageInfo pageInfo, ReportCrossTab crossTab)
		: base(pageInfo,crossTab)
	{
	}

	/// <summary>
	/// Pairs the report header with the child definition passed in, so each build header keeps its
	/// link to the next level.
	/// </summary>
	protected override CrossTabProcessHeaderDefinition CreateHeaderDefinition(PageInfo pageInfo,ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child)
	{
		return new CrossTabProcessHeaderDefinitionBuild(header,child);
	}
	/// <summary>
	/// The data definition is built without arguments.
	/// </summary>
	protected override CrossTabProcessDataDefinition CreateDataDefinition(PageInfo pageInfo)
	{
		return new CrossTabProcessDataDefinitionBuild();
	}
}
}
