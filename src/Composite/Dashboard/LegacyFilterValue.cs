/*
 * Pairs a filter name and an operator with the filter's values, each value written as a
 * FilterValueItem element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyFilterValue
	{
		[XmlArrayItem("FilterValueItem")]
		public List<string> Values;
		public string Name;
		public wrFilterOperator Operator;
	}
}
