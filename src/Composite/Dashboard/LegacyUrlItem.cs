/*
 * Places a Url item on a legacy dashboard, with its position, size and style.
 */
namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyUrlItem
	{
		public int Id;
		public int X;
		public int Y;
		public int Height;
		public int Width;
		public LegacyDashboardItemStyle Style;
		public string Url;
	}
}
