/*
 * One column of a legacy visualization, with its category, data object, field and aggregate names
 * and its grouping and ordering flags.
 */
namespace QuaneVo.Api.Composite.Dashboard
{
	public class LegacyVizColumn
	{
		public string CategoryName;
		public string DataObjectName;
		public string FieldName;
		public string AggregateType;
		public bool GroupBy;
		public bool OrderBy;
		public bool AscendingOrder;
	}
}
