/*
 * Gives each tabulation a processor that reads a preview variable named by the tabulation's source
 * cell text, which is the key CrossTabPreview fills with dummy numbers.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabProcessDataDefinitionPreview : CrossTabProcessDataDefinition
	{
		private PageInfo pageInfo;

		public CrossTabProcessDataDefinitionPreview(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		protected override ICrossTabProcessDataValue CreateDataValueProcessor(ReportCrossTabTabulation tabulation)
		{
			return new CrossTabProcessDataValuePreview(new CrossTabPreviewVariable(this.pageInfo, tabulation.SourceCell.Text));
		}
	}
}
