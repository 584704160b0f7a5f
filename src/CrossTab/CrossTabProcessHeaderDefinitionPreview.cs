/*
 * Reads a header's value from the provider through a preview variable named by the source cell
 * text, which is the same key CrossTabPreview fills with values like "row  1".
 */
using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessHeaderDefinitionPreview : CrossTabProcessHeaderDefinition
	{
		private CrossTabPreviewVariable variable;

		public CrossTabProcessHeaderDefinitionPreview(PageInfo pageInfo, ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child)
			: base(header, child)
		{
			this.variable = new CrossTabPreviewVariable(pageInfo, header.SourceCell.Text);
		}

		public override Object GetValue(ICellVariableValueProvider cellVariableDataProvider)
		{
			return cellVariableDataProvider.GetValue(this.variable);
		}
	}
}
