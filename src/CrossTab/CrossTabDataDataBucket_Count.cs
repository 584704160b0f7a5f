/*
 * Counts how many values are tabulated, ignoring their content, and reports that count as text.
 */
namespace QuaneVo.Api.CrossTab
{
	class CrossTabDataDataBucket_Count : CrossTabDataDataBucket
	{
		private int count;

		protected override void TabulateValue(object value)
		{
			this.count++;
		}

		public override string Value
		{
			get
			{
				return this.count.ToString();
			}
		}
	}
}
