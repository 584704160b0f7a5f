/*
 * Describes one ExpressView tile of a legacy dashboard layout, with its bounds, flags, tile state,
 * format and the ExpressView itself.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyExpressViewItem
	{
		public int Id;
		public DashboardTileDimensions Bounds;
		public string ReportName;
		public string UdfData;
		public bool IsReadOnly;
		public bool AllowSearching;
		public bool IsLocked;
		public int ReloadInterval;
		public bool HasUserModifiedChart;
		public DashboardExpressViewTileState TileState;
		public global::QuaneVo.Api.ExpressView.ExpressView ExpressView;
		/// <summary>
		/// Format and the filter list start out non-null, so an object read from XML that lacks
		/// these elements still has an empty format and an empty list.
		/// </summary>
		public DashboardTileFormat Format = new DashboardTileFormat();
		public List<global::QuaneVo.Api.Reports.SerializableFilter> DashboardVisualizationFilters = new List<global::QuaneVo.Api.Reports.SerializableFilter>();
	}
}
