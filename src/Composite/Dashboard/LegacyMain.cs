/*
 * Main element of a legacy dashboard, with its identifier, description, prompt setting, title bar
 * flag and background color.
 */
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	[XmlRoot("Main")]
	public class LegacyMain
	{
		public string Id;
		public string Description;
		public DefaultBoolean PromptAtExecution;
		public bool ShowReportTitleBar;
		public string BackgroundColor;
	}
}
