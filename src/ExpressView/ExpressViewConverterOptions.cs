/*
 * Holds public, mutable switches and lists for an ExpressView conversion. By default it includes
 * totals text, flattened groups, column header text, blank-row padding, group colors and the page
 * header.
 */
using System.Collections.Generic;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExpressView
{
    public class ExpressViewConverterOptions
    {
        public bool IncludeAllAggTypes = false;
        public bool UseInvariantDataFormats = false;
        public bool IncludeTotalsText = true;
        public bool FlattenGroups = true;
        public bool IncludeColumnHeaderText = true;
        public bool PadSectionsWithBlankRows = true;
        public bool UseGroupColors = true;
        public bool IncludePageHeader = true;
        public bool ExportAsDashboardVisualization = false;
        public ExpressViewAdjustments Adjustments = new ExpressViewAdjustments();
        /// <summary>
        /// Starts as null rather than as an empty list, unlike the two lists below it.
        /// </summary>
        public List<string> JsApiEntitiesNames = null;
        public List<SerializableFilter> DashboardVisualizationFilters = new List<SerializableFilter>();
        public List<ReportDynamicFilter> DynamicFilters = new List<ReportDynamicFilter>();
    }
}
