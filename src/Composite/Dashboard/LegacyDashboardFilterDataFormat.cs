/*
 * Holds the number and date display options of a legacy dashboard filter. XmlSerializer maps each
 * public field to a child element of a Format element.
 */
using System;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	[XmlRoot("Format")]
	public class LegacyDashboardFilterDataFormat
	{
		public string Type = "General";
		public int DecimalPlaces;
		public string DecimalSymbol = "";
		public string SeparatorSymbol = "";
		public bool HasSeparator;
		public string CurrencySymbol = "";
		public bool HasCurrency;
		public bool HasPercentSign;
		public bool HasNegativeSymbol;
		public bool HasNegativeParens;
		public string DateTimeFormat;
	}
}
