/*
 * Links a crosstab row header to the cell whose style its labels use, and stores that link as a
 * row of two ids in a DataSet. Rows read by Load hold only the ids. The RowHeader and StyleCell
 * getters resolve those ids through the owning crosstab on first use and cache the objects, so the
 * crosstab must already contain them when they are read.
 */
using System;
using System.Xml.Serialization;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	[Serializable()]
    public class ReportCrossTabLabelStyle
	{
		#region Private Variables...
		private ReportCrossTab crossTab;
		private ReportCrossTabHeader rowHeader;
		private Cell styleCell;

        //dataset id's
        private int rowHeaderId;
        private int styleCellId;

		//column names
		private const string C_ROWHDRCROSS = "rowhdr";
		private const string C_STYLE = "style";
		#endregion

		#region Constructors...
		public ReportCrossTabLabelStyle(ReportCrossTab crossTab, ReportCrossTabHeader rowHeader, Cell cell)
		{
			this.crossTab = crossTab;
			this.rowHeader = rowHeader;
			this.styleCell = cell;
		}
		
		/// <summary>
		/// Used by Load, which fills in the ids afterwards.
		/// </summary>
		private ReportCrossTabLabelStyle(ReportCrossTab crossTab)
		{
			this.crossTab = crossTab;
		}
		#endregion
        #region Properties...

        //these will now prompt the object to load into memory when called for the first time.
        //they wont actually load the data until they are called, and are only loaded once
        public ReportCrossTabHeader RowHeader
        {
            get
            {
                if (rowHeader == null)
                    rowHeader = crossTab.GetHeaderById(this.rowHeaderId);
                return rowHeader;
            }
            set
            {
                rowHeader = value;
            }
        }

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
		/// Writes the ids of the resolved objects where possible. When a lookup finds nothing, the
		/// stored ids are written instead, and a row header id of 0 means none, so that column is
		/// left unset.
		/// </summary>
		public void Save(DataSet ds, string table, DataRow dr)
		{
			DataTable reportTable = ds.Tables[table];
			DataRow lblStyleRow = reportTable.NewRow();
            if (RowHeader != null)
                lblStyleRow[C_ROWHDRCROSS] = RowHeader.Id;
            else if( rowHeaderId != 0 )
                lblStyleRow[C_ROWHDRCROSS] = rowHeaderId;
            if (StyleCell != null)
                lblStyleRow[C_STYLE] = StyleCell.Id;
            else
                lblStyleRow[C_STYLE] = styleCellId;
			

			reportTable.Rows.Add(lblStyleRow);
			// The row is added to the table first, then tied to the parent row dr through the
			// DataSet's relation.
			lblStyleRow.SetParentRow(dr);
		}
		#endregion

		#region Static Methods...
		public static ReportCrossTabLabelStyle Load(ReportCrossTab crossTab, DataRow styleDr)
		{
			ReportCrossTabLabelStyle style = new ReportCrossTabLabelStyle(crossTab);
            // The row header column is optional, and a missing or unparsable value leaves the id
            // at 0. The style id must be present and numeric, or int.Parse throws.
            if (styleDr.Table.Columns.Contains(C_ROWHDRCROSS))
            {
                int.TryParse(styleDr[C_ROWHDRCROSS].ToString(), out style.rowHeaderId);
            }
			style.styleCellId = int.Parse(styleDr[C_STYLE].ToString());
			return style;
		}
		#endregion
	}
}
