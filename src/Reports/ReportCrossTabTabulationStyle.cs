using System;
using System.Data;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// The style cell of a tabulation for one row header and column header pair; either header
	/// may be null for a total row or column.
	/// </summary>
	[Serializable()]
	public class ReportCrossTabTabulationStyle
	{
		#region Private Variables...
		private ReportCrossTab crossTab;
		private ReportCrossTabHeader rowHeader;
		private ReportCrossTabHeader columnHeader;
		private Cell styleCell;

		//dataset id's
		private int rowHeaderId;
		private int columnHeaderId;
		private int styleCellId;

		//column names
		private const string C_ROWHDRCROSS = "rowhdr";
		private const string C_COLHDRCROSS = "colhdr";
		private const string C_STYLE = "style";
		#endregion

		#region Constructors...
		/// <summary>
		/// Creates the style of the given header pair.
		/// </summary>
		public ReportCrossTabTabulationStyle(ReportCrossTab crossTab, ReportCrossTabHeader rowHeader, ReportCrossTabHeader columnHeader, Cell cell)
		{
			this.crossTab = crossTab;
			this.rowHeader = rowHeader;
			this.columnHeader = columnHeader;
			this.styleCell = cell;
		}

		private ReportCrossTabTabulationStyle(ReportCrossTab crossTab)
		{
			this.crossTab = crossTab;
		}
		#endregion

		#region Properties...
		/// <summary>
		/// The row header, resolved by id on first use; null for a column total.
		/// </summary>
		public ReportCrossTabHeader RowHeader
		{
			get
			{
				if (rowHeader == null && rowHeaderId != 0)
					rowHeader = crossTab.GetHeaderById(this.rowHeaderId);
				return rowHeader;
			}
			set
			{
				rowHeader = value;
			}
		}

		/// <summary>
		/// The column header, resolved by id on first use; null for a row total.
		/// </summary>
		public ReportCrossTabHeader ColumnHeader
		{
			get
			{
				if (columnHeader == null && columnHeaderId != 0)
					columnHeader = crossTab.GetHeaderById(this.columnHeaderId);
				return columnHeader;
			}
			set
			{
				columnHeader = value;
			}
		}

		/// <summary>
		/// The cell that holds the style, resolved by id on first use.
		/// </summary>
		public Cell StyleCell
		{
			get
			{
				if (styleCell == null)
					styleCell = crossTab.GetCellById(this.styleCellId);
				return styleCell;
			}
			set
			{
				styleCell = value;
			}
		}
		#endregion

		#region Public Methods...
		/// <summary>
		/// Adds a row for this style to the named table and links it to the tabulation row.
		/// </summary>
		public void Save(DataSet ds, string table, DataRow dr)
		{
			DataTable reportTable = ds.Tables[table];
			DataRow tabStyleRow = reportTable.NewRow();
			// A header that is absent (a total) is not written, so it loads back as null.
			if (RowHeader != null)
				tabStyleRow[C_ROWHDRCROSS] = RowHeader.Id;
			else if (rowHeaderId != 0)
				tabStyleRow[C_ROWHDRCROSS] = rowHeaderId;
			if (ColumnHeader != null)
				tabStyleRow[C_COLHDRCROSS] = ColumnHeader.Id;
			else if (columnHeaderId != 0)
				tabStyleRow[C_COLHDRCROSS] = columnHeaderId;
			if (StyleCell != null)
				tabStyleRow[C_STYLE] = StyleCell.Id;
			else
				tabStyleRow[C_STYLE] = styleCellId;

			reportTable.Rows.Add(tabStyleRow);
			tabStyleRow.SetParentRow(dr);
		}
		#endregion

		#region Static Methods...
		/// <summary>
		/// Headers and cell are left unresolved here; the properties look them up by id on first
		/// access.
		/// </summary>
		public static ReportCrossTabTabulationStyle Load(ReportCrossTab crossTab, DataRow styleDr)
		{
			ReportCrossTabTabulationStyle style = new ReportCrossTabTabulationStyle(crossTab);
			if (styleDr.Table.Columns.Contains(C_ROWHDRCROSS))
			{
				int.TryParse(styleDr[C_ROWHDRCROSS].ToString(), out style.rowHeaderId);
			}
			if (styleDr.Table.Columns.Contains(C_COLHDRCROSS))
			{
				int.TryParse(styleDr[C_COLHDRCROSS].ToString(), out style.columnHeaderId);
			}
			style.styleCellId = int.Parse(styleDr[C_STYLE].ToString());
			return style;
		}
		#endregion
	}
}
