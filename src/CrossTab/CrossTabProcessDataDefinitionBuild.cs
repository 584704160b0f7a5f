/*
 * A data definition variant in which every tabulation gets the None method and a
 * CrossTabProcessDataValueBuild made from its source cell's text.
 */
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    internal class CrossTabProcessDataDefinitionBuild : CrossTabProcessDataDefinition
    {
        public CrossTabProcessDataDefinitionBuild()
            : base()
        {
        }

        protected override ReportCrossTabTabulation.TabulationMethod CreateTabulationMethod(ReportCrossTabTabulation tabulation)
        {
            return ReportCrossTabTabulation.TabulationMethod.None;
        }

        protected override ICrossTabProcessDataValue CreateDataValueProcessor(ReportCrossTabTabulation tabulation)
        {
            return new CrossTabProcessDataValueBuild(tabulation.SourceCell.Text);
        }
    }
}
