/*
 * Represents a data field used in cell text. The constructor derives the column name, field name
 * and owning entity from the variable name and the active report. GetValue suppresses values of
 * invisible columns unless hidden columns are allowed, then hands off to the value provider.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	public class CellDataField : CellVariable
	{
		private Entity entity;

		private string colName;
		private string fieldName;

		public CellDataField(PageInfo pageInfo, string name, string token) : base(pageInfo, name, token)
		{
			// Drops the first and last character of name, so a name like {a.b} gives a.b.
			this.colName = name.Substring(1, name.Length - 2);
			this.fieldName = Utilities.GetColumnName(this.colName);
			// When the active report is an ExpressView, its entities are read through the
			// ExpressView type; otherwise through the Active object itself.
			ReportEntityCollection entityCollection = pageInfo.ReportObjectFactory.Active?.ReportType == wrReportType.ExpressView
				? ((ExpressView.ExpressView)this.pageInfo.ReportObjectFactory.Active).Entities
				: this.pageInfo.ReportObjectFactory.Active.Entities;
			this.entity = entityCollection.GetEntity(Utilities.GetEntityName(this.colName));
		}

		public Entity Entity
		{
			get
			{
				return this.entity;
			}
		}

		#region ICellVariable Implementation

		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			// If the column is invisible, return null
			if (this.entity != null && !this.entity.IsVisibleColumn(this.fieldName, true) && !allowHiddenColumns)
			{
				return null;
			}
			return cellVariableDataProvider.GetValue(this, convertNullToBlank);
		}

		#endregion

		public string ColName
		{
			get { return this.colName; }
		}

		public string FieldName
		{
			get { return this.fieldName; }
		}
	}
}
