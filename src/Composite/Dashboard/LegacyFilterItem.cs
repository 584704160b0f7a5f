/*
 * Describes a filter control on a legacy dashboard: its position, size and style, the ReportIndex
 * and EmbeddedVisualizationIndex lists, its display format and its font settings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyFilterItem
	{
		public int Id;
		public int X;
		public int Y;
		public int Height;
		public int Width;
		public LegacyDashboardItemStyle Style;
		/// <summary>
		/// There is no XmlArrayItem attribute, so each entry is written as an int element inside
		/// ReportIndex, and the same holds for EmbeddedVisualizationIndex.
		/// </summary>
		public List<int> ReportIndex;
		public List<int> EmbeddedVisualizationIndex;
		public string Type;
		public string Text;
		public string Break;
		public string SortDirection;
		public string FilterStyle;
		public LegacyDashboardFilterDataFormat Format;
		public string FontName;
		public string FontSize;
		public bool Bold;
		public bool Italic;
		public bool Underline;
		public string ForegroundColor;
	}
}
