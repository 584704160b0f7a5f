/*
 * Places an embedded visualization on a legacy dashboard, with its position, size, style, reload
 * interval and visualization definition.
 */
namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyEmbeddedVizItem
	{
		public int Id;
		public int X;
		public int Y;
		public int Height;
		public int Width;
		public int ReloadInterval;
		public string Name;
		public LegacyDashboardItemStyle Style;
		public LegacyVisualization Visualization;
	}
}
