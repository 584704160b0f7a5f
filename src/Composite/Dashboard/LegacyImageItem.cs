/*
 * Places an image on a legacy dashboard. XmlSerializer writes the Image bytes as base64 text.
 */
namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyImageItem
	{
		public int Id;
		public int X;
		public int Y;
		public int Height;
		public int Width;
		public LegacyDashboardItemStyle Style;
		public byte[] Image;
	}
}
