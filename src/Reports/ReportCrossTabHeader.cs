using System;
using System.Data;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// One row or column header of a cross-tab: the cell whose value makes the header, an
    /// optional label cell and total cell, where the total goes and how the header values sort.
    /// </summary>
    public class ReportCrossTabHeader
    {
        private ReportCrossTab crossTab;
        private int id;
        private int sourceCellId, labelCellId, totalCellId;
        private Cell sourceCell, labelCell, totalCell;
        private ReportCrossTab.TotalPlacement totalPlacement = ReportCrossTab.TotalPlacement.None;
        private CrossTabSortMethod sortMethod = CrossTabSortMethod.None;
        private wrSortDirection sortDirection = wrSortDirection.Ascending;

        const string C_ID = "id";
        const string C_SOURCE = "source";
        const string C_LABEL = "label";
        const string C_TOTAL = "total";
        const string C_TOTALPLACEMENT = "total_placement";
        const string C_SORTMETHOD = "sort_method";
        const string C_SORTDIRECTION = "sort_direction";

        /// <summary>
        /// How the values of a header are ordered; None keeps the order the data gives.
        /// </summary>
        public enum CrossTabSortMethod { None, HeaderStringValue, HeaderNumberValue, TabularTotal };

        private ReportCrossTabHeader(ReportCrossTab crossTab, int id)
        {
            this.crossTab = crossTab;
            this.id = id;
        }

        /// <summary>
        /// The header id, referred to by the label and tabulation styles.
        /// </summary>
        public int Id
        {
            get { return id; }
        }

        /// <summary>
        /// The cell whose formula gives the header values; resolved by id on first use.
        /// </summary>
        public Cell SourceCell
        {
            get
            {
                if (sourceCell == null)
                    sourceCell = crossTab.GetCellById(sourceCellId);
                return sourceCell;
            }
            set { sourceCell = value; }
        }

        /// <summary>
        /// The label cell, or null when the header has none (id 0).
        /// </summary>
        public Cell LabelCell
        {
            get
            {
                if (labelCell == null && labelCellId != 0)
                    labelCell = crossTab.GetCellById(labelCellId);
                return labelCell;
            }
            set { labelCell = value; }
        }

        /// <summary>
        /// The total cell, or null when the header has none (id 0).
        /// </summary>
        public Cell TotalCell
        {
            get
            {
                if (totalCell == null && totalCellId != 0)
                    totalCell = crossTab.GetCellById(totalCellId);
                return totalCell;
            }
            set { totalCell = value; }
        }

        /// <summary>
        /// Where the total of this header is placed; None for no total.
        /// </summary>
        public ReportCrossTab.TotalPlacement TotalPlacement
        {
            get { return totalPlacement; }
            set { totalPlacement = value; }
        }

        /// <summary>
        /// How the values of this header are sorted.
        /// </summary>
        public CrossTabSortMethod SortMethod
        {
            get { return sortMethod; }
            set { sortMethod = value; }
        }

        /// <summary>
        /// The direction of the sort given by SortMethod.
        /// </summary>
        public wrSortDirection SortDirection
        {
            get { return sortDirection; }
            set { sortDirection = value; }
        }

        /// <summary>
        /// The source cell must still exist in the collection; a label or total cell, when set,
        /// must too.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return SourceCell != null && crossTab.GetCellById(SourceCell.Id) != null &&
                    (LabelCell == null || crossTab.GetCellById(LabelCell.Id) != null) &&
                    (TotalCell == null || crossTab.GetCellById(TotalCell.Id) != null);
            }
        }

        /// <summary>
        /// Tells which of this header's cells the id is: Header, Label, Total or None.
        /// </summary>
        public ReportCrossTab.CrossTabCellType GetCellType(int cellId)
        {
            if ((SourceCell != null ? SourceCell.Id : sourceCellId) == cellId)
                return ReportCrossTab.CrossTabCellType.Header;
            if (LabelCell != null && LabelCell.Id == cellId)
                return ReportCrossTab.CrossTabCellType.Label;
            if (TotalCell != null && TotalCell.Id == cellId)
                return ReportCrossTab.CrossTabCellType.Total;

            return ReportCrossTab.CrossTabCellType.None;
        }

        /// <summary>
        /// Copies this header into another cross-tab, keeping its id and sharing its cells.
        /// </summary>
        public ReportCrossTabHeader Clone(ReportCrossTab crossTab)
        {
            ReportCrossTabHeader header = new ReportCrossTabHeader(crossTab, id);

            header.sourceCellId = SourceCell != null ? SourceCell.Id : sourceCellId;
            header.labelCellId = LabelCell != null ? LabelCell.Id : labelCellId;
            header.totalCellId = TotalCell != null ? TotalCell.Id : totalCellId;
            header.totalPlacement = totalPlacement;
            header.sortMethod = sortMethod;
            header.sortDirection = sortDirection;

            return header;
        }

        /// <summary>
        /// Adds a row for this header to the named table and links it to the cross-tab row.
        /// </summary>
        public void Save(DataSet ds, string table, DataRow dr)
        {
            DataTable dt = ds.Tables[table];
            DataRow ndr = dt.NewRow();

            ndr[C_ID] = Id;
            ndr[C_SOURCE] = SourceCell != null ? SourceCell.Id : sourceCellId;
            ndr[C_LABEL] = LabelCell != null ? LabelCell.Id : labelCellId;
            ndr[C_TOTAL] = TotalCell != null ? TotalCell.Id : totalCellId;
            ndr[C_TOTALPLACEMENT] = TotalPlacement;
            ndr[C_SORTMETHOD] = SortMethod;
            ndr[C_SORTDIRECTION] = SortDirection;
            dt.Rows.Add(ndr);

            ndr.SetParentRow(dr);
        }

        /// <summary>
        /// Reads a header row; cells are resolved by id on first use. Missing optional columns
        /// keep their defaults.
        /// </summary>
        public static ReportCrossTabHeader Load(ReportCrossTab crossTab, DataRow dr)
        {
            ReportCrossTabHeader header = new ReportCrossTabHeader(crossTab, int.Parse(dr[C_ID].ToString()));
            DataColumnCollection columns = dr.Table.Columns;

            header.sourceCellId = int.Parse(dr[C_SOURCE].ToString());
            if (columns.Contains(C_LABEL))
                int.TryParse(dr[C_LABEL].ToString(), out header.labelCellId);
            if (columns.Contains(C_TOTAL))
                int.TryParse(dr[C_TOTAL].ToString(), out header.totalCellId);
            if (columns.Contains(C_TOTALPLACEMENT) && !string.IsNullOrWhiteSpace(dr[C_TOTALPLACEMENT].ToString()))
                header.totalPlacement = (ReportCrossTab.TotalPlacement)Enum.Parse(typeof(ReportCrossTab.TotalPlacement), dr[C_TOTALPLACEMENT].ToString(), true);
            if (columns.Contains(C_SORTMETHOD) && !string.IsNullOrWhiteSpace(dr[C_SORTMETHOD].ToString()))
                header.sortMethod = (CrossTabSortMethod)Enum.Parse(typeof(CrossTabSortMethod), dr[C_SORTMETHOD].ToString(), true);
            if (columns.Contains(C_SORTDIRECTION) && !string.IsNullOrWhiteSpace(dr[C_SORTDIRECTION].ToString()))
                header.sortDirection = (wrSortDirection)Enum.Parse(typeof(wrSortDirection), dr[C_SORTDIRECTION].ToString(), true);

            return header;
        }
    }
}
