/*
 * Defines a legacy dashboard visualization: its widget type, widget data, columns and filters.
 * Columns are written as VisualizationColumn elements and filters as Filter elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	[XmlRoot("Visualization")]
	public class LegacyVisualization
	{
		public object WidgetData;
		[XmlArrayItem("VisualizationColumn")]
		public List<LegacyVizColumn> Columns;
		public string WidgetType;
		[XmlArrayItem("Filter")]
		public List<global::QuaneVo.Api.Reports.SerializableFilter> Filters;
	}
}
