/*
 * Places styled text on a legacy dashboard. FontSize is stored as a string, not a number.
 */
namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyTextItem
	{
		public int Id;
		public int X;
		public int Y;
		public int Height;
		public int Width;
		public LegacyDashboardItemStyle Style;
		public string Text;
		public string FontName;
		public bool Bold;
		public bool Italic;
		public bool Underline;
		public string FontSize;
		public string ForegroundColor;
	}
}
