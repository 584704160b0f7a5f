/*
 * Holds one cross-tab's settings (id, theme, header-per-page flag, row header placement) and its
 * row headers, column headers and tabulations, over a ReportCellCollection that it shares rather
 * than owns. Cell lookups and cell-type questions go to that collection and then to the headers
 * and tabulations in a fixed order. Save and Load move the cross-tab and its children to and from
 * DataSet rows, and Clone builds a copy with a new id over the same cells.
 */
using System;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class ReportCrossTab
    {
        private int id;
        private string theme = "custom";
        private bool headerPerPage;
        private RowHeaderPlacement rowHeaderPlacement;
        private ReportCrossTabHeaderCollection rowHeaders = new ReportCrossTabHeaderCollection();
        private ReportCrossTabHeaderCollection columnHeaders = new ReportCrossTabHeaderCollection();
        private ReportCrossTabTabulationCollection tabulations = new ReportCrossTabTabulationCollection();
        /// <summary>
        /// Shared with the report; Clone passes the same collection to the copy.
        /// </summary>
        private ReportCellCollection cells;

        const string C_ID = "id";
        const string C_THEME = "theme";
        const string C_PAGEHEADER = "header_per_page";
        const string C_ROWHEADERPOS = "row_header_placement";
        const string C_ROWHEADER = "row_header";
        const string C_COLHEADER = "col_header";
        const string C_TABULATION = "tabulation";

        
        /// <summary>
        /// A new cross-tab gets its id from Utilities.GetGuidInt; Load uses the protected
        /// constructor to keep a stored id.
        /// </summary>
        public ReportCrossTab(ReportCellCollection cells) : this(Utilities.GetGuidInt(), cells)
        {
        }

        protected ReportCrossTab(int id, ReportCellCollection cells)
        {
            this.id = id;
            this.cells = cells;
        }

        public int Id
        {
            get { return id; }
        }
        public string Theme
        {
            get { return theme; }
            set { theme = value; }
        }
        public bool HeaderPerPage
        {
            get { return headerPerPage; }
            set { headerPerPage = value; }
        }
        public RowHeaderPlacement RowPlacement
        {
            get { return rowHeaderPlacement; }
            set { rowHeaderPlacement = value; }
        }

        /// <summary>
        /// Row headers are searched before column headers, and the first header with the id wins;
        /// returns null when no header has it.
        /// </summary>
        public ReportCrossTabHeader GetHeaderById(int id)
        {
            foreach (ReportCrossTabHeader header in RowHeaders)
            {
                if (header.Id == id)
                    return header;
            }
            foreach (ReportCrossTabHeader header in ColumnHeaders)
            {
                if (header.Id == id)
                    return header;
            }

            return null;
        }
        public Cell GetCellById(int id)
        {
            return cells.GetCellById(id);
        }
        public ReportCrossTabHeaderCollection RowHeaders
        {
            get { return rowHeaders; }
        }
        public ReportCrossTabHeaderCollection ColumnHeaders
        {
            get { return columnHeaders; }
        }
        public ReportCrossTabTabulationCollection Tabulations
        {
            get { return tabulations; }
        }

        /// <summary>
        /// The copy gets a fresh id but the same cells. Headers are cloned before tabulations
        /// because ReportCrossTabTabulation.Clone looks up the new cross-tab's headers by index, so
        /// they must already exist in the same order.
        /// </summary>
        public ReportCrossTab Clone()
        {
            ReportCrossTab crossTab = new ReportCrossTab(cells);

            crossTab.theme = theme;
            crossTab.headerPerPage = headerPerPage;
            crossTab.rowHeaderPlacement = rowHeaderPlacement;
            crossTab.rowHeaders = rowHeaders.Clone(crossTab);
            crossTab.columnHeaders = columnHeaders.Clone(crossTab);
            crossTab.tabulations = tabulations.Clone(crossTab);
            
            return crossTab;
        }

        public enum CrossTabCellType { None, Label, Header, Total, Data };
        /// <summary>
        /// Returns None for ids not in the cell collection. Otherwise row headers, then column
        /// headers, then tabulations are asked, and the first answer other than None is returned.
        /// </summary>
        public CrossTabCellType GetCrossTabCellType(int cellId)
        {
            if (GetCellById(cellId) == null)
                return CrossTabCellType.None;

            foreach (ReportCrossTabHeader rowHeader in RowHeaders)
            {
                CrossTabCellType type = rowHeader.GetCellType(cellId);
                if (type != CrossTabCellType.None)
                    return type;
            }

            foreach (ReportCrossTabHeader columnHeader in ColumnHeaders)
            {
                CrossTabCellType type = columnHeader.GetCellType(cellId);
                if (type != CrossTabCellType.None)
                    return type;
            }

            foreach (ReportCrossTabTabulation tab in Tabulations)
            {
                CrossTabCellType type = tab.GetCellType(cellId);
                if (type != CrossTabCellType.None)
                    return type;
            }

            return CrossTabCellType.None;
        }

        /// <summary>
        /// Returns the first failure found: a missing control cell, then an invalid row header,
        /// column header or tabulation. Only when all checks pass does it look at DirtyBit, and any
        /// edited cell switches Theme to "custom" as a side effect.
        /// </summary>
        public ReportValidationErrorType Validate()
        {
            if (cells.GetControlCellByCrossTabId(Id) == null)
                return ReportValidationErrorType.CrossTabIdNotFound;

            foreach (ReportCrossTabHeader header in RowHeaders)
            {
                if (!header.IsValid)
                    return ReportValidationErrorType.CrossTabCellIdNotFound;
            }
            foreach (ReportCrossTabHeader header in ColumnHeaders)
            {
                if (!header.IsValid)
                    return ReportValidationErrorType.CrossTabCellIdNotFound;
            }
            foreach (ReportCrossTabTabulation tab in Tabulations)
            {
                if (!tab.IsValid)
                    return ReportValidationErrorType.CrossTabCellIdNotFound;
            }

            foreach (Cell cell in cells)
            {
                if (cell.DirtyBit) // User changed something
                {
                    this.Theme = "custom";
                    break;
                }
            }

            return ReportValidationErrorType.None;
        }

        public enum RowHeaderPlacement { Column, Hierarchical };
        public enum TotalPlacement { Top, Bottom, Left, Right, None };

        /// <summary>
        /// Adds one row to ds.Tables[table], writes the header collections and tabulations as its
        /// children, then links the row under dr. The theme column is written only for a named
        /// theme, so "custom" is stored as an unset value.
        /// </summary>
        public void Save(System.Data.DataSet ds, string table, System.Data.DataRow dr)
        {
            System.Data.DataTable dt = ds.Tables[table];
            System.Data.DataRow ndr = dt.NewRow();

            ndr[C_ID] = Id;
            ndr[C_ROWHEADERPOS] = RowPlacement;
            ndr[C_PAGEHEADER] = HeaderPerPage;
            if (Theme != "custom")
                ndr[C_THEME] = Theme;
            dt.Rows.Add(ndr);
            
            RowHeaders.Save(ds, C_ROWHEADER, ndr);
            ColumnHeaders.Save(ds, C_COLHEADER, ndr);
            Tabulations.Save(ds, C_TABULATION, ndr);

            ndr.SetParentRow(dr);
        }
        /// <summary>
        /// Reads the row that Save wrote; children are found through relations named table +
        /// "_row_header", "_col_header" and "_tabulation". A missing theme column leaves the
        /// default "custom", and row placement is parsed ignoring case.
        /// </summary>
        public static ReportCrossTab Load(PageInfo pageInfo, ReportCellCollection cells, string table, System.Data.DataRow dr)
        {
            ReportCrossTab crossTab = new ReportCrossTab(int.Parse(dr[C_ID].ToString()), cells);
            crossTab.RowPlacement = (RowHeaderPlacement)Enum.Parse(typeof(RowHeaderPlacement), dr[C_ROWHEADERPOS].ToString(), true);
            crossTab.HeaderPerPage = bool.Parse(dr[C_PAGEHEADER].ToString());
            if (dr.Table.Columns.Contains(C_THEME))
                crossTab.Theme = dr[C_THEME].ToString();
            crossTab.rowHeaders = ReportCrossTabHeaderCollection.Load(crossTab, dr.GetChildRows(table + "_row_header"));
            crossTab.columnHeaders = ReportCrossTabHeaderCollection.Load(crossTab, dr.GetChildRows(table + "_col_header"));
            crossTab.tabulations = ReportCrossTabTabulationCollection.Load(crossTab, C_TABULATION, dr.GetChildRows(table + "_tabulation"));

            return crossTab;
        }
    }
}
