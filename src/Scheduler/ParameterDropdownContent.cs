/*
 * Serializable holder for one named parameter value, its display column name and two flags.
 */
using System;

namespace QuaneVo.Api.Scheduler
{
	[Serializable()]
	public class ParameterDropdownContent
	{
		public string parameterName { get; set; }
		public string parameterValue { get; set; }
		public string displayColumnName { get; set; }
		public bool lookupValue { get; set; }
		public bool isInitial { get; set; }
	}
}
