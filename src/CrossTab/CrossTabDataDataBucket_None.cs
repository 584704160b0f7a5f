/*
 * Keeps only the last value tabulated and shows it as text, or an empty string if there is none.
 */
namespace QuaneVo.Api.CrossTab
{
	class CrossTabDataDataBucket_None : CrossTabDataDataBucket
	{
		private object value;

		protected override void TabulateValue(object value)
		{
			this.value = value;
		}

		public override string Value
		{
			get
			{
				if (this.value != null)
				{
					return this.value.ToString();
				}
				return "";
			}
		}
	}
}
