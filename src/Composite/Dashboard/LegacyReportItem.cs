/*
 * Places a report on a legacy dashboard and carries its parameter and filter prompts and values.
 * Each list item is written under its own element name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyReportItem
	{
		/// <summary>
		/// When the XML omits these elements, searching and scrolling stay enabled and UdfData
		/// stays an empty string.
		/// </summary>
		public bool AllowSearching = true;
		public bool AllowScrolling = true;
		public string UdfData = "";
		public int Id;
		public int X;
		public int Y;
		public int Height;
		public int Width;
		public LegacyDashboardItemStyle Style;
		public string Report;
		[XmlArrayItem("ParameterPrompt")]
		public List<LegacyParameterPrompt> ParameterPrompts;
		[XmlArrayItem("ParameterValue")]
		public List<LegacyParameterValue> ParameterValues;
		[XmlArrayItem("FilterPrompt")]
		public List<LegacyFilterPrompt> FilterPrompts;
		[XmlArrayItem("FilterValue")]
		public List<LegacyFilterValue> FilterValues;
	}
}
