/*
 * Min and max buckets reduce tabulated values to one number, and the preview process definition
 * gives the base cross-tab setup preview header and data definitions through its factory
 * overrides. Values that do not parse as doubles are skipped by both buckets.
 */
namespace QuaneVo.Api.CrossTab
{
	using System.Web;

	using Common;
	using Reports;

	class CrossTabDataDataBucket_Min : CrossTabDataDataBucket
	{
		/// <summary>
		/// The first parsed value seeds the minimum; otherwise the starting 0 would win for
		/// all-positive input, so 5 and 7 would give 0, not 5.
		/// </summary>
		private bool isFirst = true;
		private double min = 0;

		protected override void TabulateValue(object value)
		{
			double val;

			if (double.TryParse(value.ToString(), out val))
			{
				if (isFirst)
				{
					min = val;
					isFirst = false;
				}
				else if (val < min)
				{
					min = val;
				}
			}
		}

		public override string Value
		{
			// Reads "0" when no value has parsed, since min keeps its initial value.
			get { return min.ToString(); }
		}
	}

	class CrossTabDataDataBucket_Max : CrossTabDataDataBucket
	{
		/// <summary>
		/// Same seeding rule as the minimum bucket, so values -3 and -8 give -3, not 0.
		/// </summary>
		private bool isFirst = true;
		private double max = 0;

		protected override void TabulateValue(object value)
		{
			double val;

			if (double.TryParse(value.ToString(), out val))
			{
				if (isFirst)
				{
					max = val;
					isFirst = false;
				}
				else if (val > max)
				{
					max = val;
				}
			}
		}

		public override string Value
		{
			get { return max.ToString(); }
		}
	}

	class CrossTabProcessDefinitionPreview : CrossTabProcessDefinition
	{
		public CrossTabProcessDefinitionPreview(PageInfo pageInfo, ReportCrossTab crossTab) : base(pageInfo, crossTab) { }

		protected override CrossTabProcessHeaderDefinition CreateHeaderDefinition(PageInfo pageInfo, ReportCrossTabHeader header, CrossTabProcessHeaderDefinition child)
		{
			// The child definition is handed to the preview header unchanged.
			return new CrossTabProcessHeaderDefinitionPreview(pageInfo, header, child);
		}

		protected override CrossTabProcessDataDefinition CreateDataDefinition(PageInfo pageInfo)
		{
			return new CrossTabProcessDataDefinitionPreview(pageInfo);
		}
	}
}
