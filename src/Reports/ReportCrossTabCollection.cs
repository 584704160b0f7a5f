/*
 * Holds a report's cross tabs as a list. It supports lookup and removal by id and cell-type lookup
 * across all cross tabs. It also handles validation and persistence in the crosstab table of a
 * DataSet.
 */
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	public class ReportCrossTabCollection : List<ReportCrossTab>
	{
		private PageInfo pageInfo;

		public ReportCrossTabCollection(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// Linear scan returning the first cross tab with the id, or null.
		/// </summary>
		public ReportCrossTab GetItem(int id)
		{
			foreach (ReportCrossTab xTab in this)
			{
				if (xTab.Id == id)
				{
					return xTab;
				}
			}
			return null;
		}

		public bool RemoveItem(int id)
		{
			for (int i = 0; i < this.Count; i++)
			{
				if (this[i].Id == id)
				{
					this.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		public ReportCrossTab.CrossTabCellType GetCrossTabCellType(int cellId)
		{
			foreach (ReportCrossTab xTab in this)
			{
				// The first cross tab that reports a type other than None decides; None overall
				// means no cross tab owns the cell.
				ReportCrossTab.CrossTabCellType cellType = xTab.GetCrossTabCellType(cellId);
				if (cellType != ReportCrossTab.CrossTabCellType.None)
				{
					return cellType;
				}
			}
			return ReportCrossTab.CrossTabCellType.None;
		}

		public void Validate()
		{
			for (int i = 0; i < this.Count; i++)
			{
				ReportCrossTab xTab = this[i];
				ReportValidationErrorType xTabErrorType = xTab.Validate();
				if (xTabErrorType != ReportValidationErrorType.None)
				{
					// An invalid cross tab records its error on the report, then it and all its
					// cells are removed.
					this.pageInfo.Report.ValidationErrors.Add(new ReportValidationError(xTabErrorType));
					this.RemoveAt(i);
					// RemoveAt shifts the next item into index i, so i steps back to avoid
					// skipping it.
					i--;
					Cell[] xTabCells = this.pageInfo.Report.Cells.GetCellsByCrossTabId(xTab.Id);
					if (xTabCells != null)
					{
						foreach (Cell xTabCell in xTabCells)
						{
							this.pageInfo.Report.Cells.Remove(xTabCell);
						}
					}
				}
			}
		}

		public void Save(DataSet ds, DataRow dr)
		{
			foreach (ReportCrossTab xTab in this)
			{
				xTab.Save(ds, "crosstab", dr);
			}
		}

		public static ReportCrossTabCollection Load(PageInfo pageInfo, ReportCellCollection cells, DataSet ds)
		{
			ReportCrossTabCollection xTabs = new ReportCrossTabCollection(pageInfo);
			// A null DataSet or a missing crosstab table yields an empty collection.
			if (ds != null)
			{
				DataTable dt = ds.Tables["crosstab"];
				if (dt != null)
				{
					foreach (DataRow dr in dt.Rows)
					{
						xTabs.Add(ReportCrossTab.Load(pageInfo, cells, "crosstab", dr));
					}
				}
			}
			return xTabs;
		}
	}
}
