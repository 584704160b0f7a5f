/*
 * Holds border, background and alignment settings for a legacy dashboard item, stored in a Style
 * element. The initializers supply the values for any element missing from the XML.
 */
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	[XmlRoot("Style")]
	public class LegacyDashboardItemStyle
	{
		public string BorderTopColor = "#d7d7d7";
		public string BorderBottomColor = "#d7d7d7";
		public string BorderLeftColor = "#d7d7d7";
		public string BorderRightColor = "#d7d7d7";
		public int BorderTopWidth;
		public int BorderBottomWidth;
		public int BorderLeftWidth;
		public int BorderRightWidth;
		public string BackgroundColor = "";
		public bool RoundedEdges;
		public wrHorizontalAlign HorizontalAlign = wrHorizontalAlign.Center;
		public wrVerticalAlign VerticalAlign = wrVerticalAlign.Middle;
	}
}
