/*
 * Root Layout element of a legacy dashboard, holding its ExpressView tiles as
 * DashboardExpressViewItem elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	[XmlRoot("Layout")]
	public class LegacyLayout
	{
		[XmlArrayItem("DashboardExpressViewItem")]
		public List<LegacyExpressViewItem> ExpressViewItems;
	}
}
