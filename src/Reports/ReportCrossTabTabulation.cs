/*
 * Describes one tabulation of a cross-tab: a source (data) cell, an optional label cell, a
 * TabulationMethod, a TabulationValue and style cells per header. Label styles are keyed by row
 * header, and tabulation styles by a (row header, column header) pair; null headers reach the
 * label or source cell itself. Cells are kept both as ids and as lazily resolved Cell objects
 * looked up through the owning ReportCrossTab, and the ids are what Save writes and Load reads
 * back. Clone rebuilds the style lists against another cross-tab by matching headers by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class ReportCrossTabTabulation
    {
        private ReportCrossTab crossTab;
        public ReportCrossTabTabulation(ReportCrossTab crossTab)
        {
            this.crossTab = crossTab;
        }
        
        /// <summary>
        /// A label id of 0 means the tabulation has no label cell.
        /// </summary>
        private int sourceCellId, labelCellId;
        private Cell sourceCell, labelCell;
        private TabulationMethod method;
        private TabulationValue value;

        const string C_SOURCE = "source";
        const string C_LABEL = "label";
        const string C_METHOD = "method";
        const string C_VALUE = "value";
        const string C_LABELSTYLE = "labelstyle";
        const string C_TABSTYLE = "tabstyle";

        /// <summary>
        /// Looked up through the cross-tab while the cached cell is null. Assigning null clears
        /// only the cache and keeps the id, so the next read looks up the same id again.
        /// </summary>
        public Cell SourceCell
        {
            get
            {
                if (sourceCell == null)
                    sourceCell = crossTab.GetCellById(sourceCellId);
                return sourceCell;
            }
            set
            {
                sourceCell = value;
                if (value != null)
                    sourceCellId = value.Id;
            }
        }
        /// <summary>
        /// Works like SourceCell, except that no lookup happens while the id is 0.
        /// </summary>
        public Cell LabelCell
        {
            get
            {
                if (labelCell == null && labelCellId != 0)
                    labelCell = crossTab.GetCellById(labelCellId);
                return labelCell;
            }
            set
            {
                labelCell = value;
                if (value != null)
                    labelCellId = value.Id;
            }
        }
        public TabulationMethod Method
        {
            get { return method; }
            set { method = value; }
        }
        public TabulationValue Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Headers in these lists are matched by reference, and the first matching entry is the one
        /// used.
        /// </summary>
        List<ReportCrossTabTabulationStyle> tabStyles = new List<ReportCrossTabTabulationStyle>();
        List<ReportCrossTabLabelStyle> labelStyles = new List<ReportCrossTabLabelStyle>();

        /// <summary>
        /// The Create methods add a style entry when none exists for the header or pair; the Set
        /// methods only replace an existing entry and otherwise do nothing.
        /// </summary>
        public void CreateLabelStyle(ReportCrossTabHeader rowHeader, Cell cell)
        {
            SetLabelStyle(rowHeader, cell, true);
        }
        public void SetLabelStyle(ReportCrossTabHeader rowHeader, Cell cell)
        {
            SetLabelStyle(rowHeader, cell, false);
        }
        /// <summary>
        /// With no row header, the given cell becomes the label cell after taking the current
        /// label's text and resetting its type, so LabelCell must already be set.
        /// </summary>
        private void SetLabelStyle(ReportCrossTabHeader rowHeader, Cell cell, bool createIfNone)
        {
            if (rowHeader == null)
            {
                cell.Text = LabelCell.Text;
                cell.SetType();
                LabelCell = cell;
                return;
            }

            for (int i = 0; i < labelStyles.Count; i++)
            {
                if (labelStyles[i].RowHeader == rowHeader)
                {
                    labelStyles[i].StyleCell = cell;
                    return;
                }
            }

            if (createIfNone)
                labelStyles.Add(new ReportCrossTabLabelStyle(crossTab, rowHeader, cell));
        }
        public Cell GetLabelStyle(ReportCrossTabHeader rowHeader)
        {
            if (rowHeader == null)
            {
                return LabelCell;
            }

            for (int i = 0; i < labelStyles.Count; i++)
                if (labelStyles[i].RowHeader == rowHeader) return labelStyles[i].StyleCell;
            return null;
        }
        public void CreateTabStyle(ReportCrossTabHeader rowHeader, ReportCrossTabHeader columnHeader, Cell cell)
        {
            SetTabStyle(rowHeader, columnHeader, cell, true);
        }
        public void SetTabStyle(ReportCrossTabHeader rowHeader, ReportCrossTabHeader columnHeader, Cell cell)
        {
            SetTabStyle(rowHeader, columnHeader, cell, false);
        }
        /// <summary>
        /// When both headers are null, the given cell replaces the source cell in the same way,
        /// taking SourceCell's text. A pair with only one null header is an ordinary style key.
        /// </summary>
        private void SetTabStyle(ReportCrossTabHeader rowHeader, ReportCrossTabHeader columnHeader, Cell cell, bool createIfNone)
        {
            if (rowHeader == null && columnHeader == null)
            {
                cell.Text = SourceCell.Text;
                cell.SetType();
                SourceCell = cell;
                return;
            }

            for (int i = 0; i < tabStyles.Count; i++)
            {
                if (tabStyles[i].RowHeader == rowHeader && tabStyles[i].ColumnHeader == columnHeader)
                {
                    tabStyles[i].StyleCell = cell;
                    return;
                }
            }

            if (createIfNone)
                tabStyles.Add(new ReportCrossTabTabulationStyle(crossTab, rowHeader, columnHeader, cell));
        }        

        /// <summary>
        /// The label id is checked before the source id. Label style cells are not checked, so they
        /// give None.
        /// </summary>
        public ReportCrossTab.CrossTabCellType GetCellType(int cellId)
        {
            if (labelCellId == cellId)
                return ReportCrossTab.CrossTabCellType.Label;
            if (sourceCellId == cellId)
                return ReportCrossTab.CrossTabCellType.Data;
            foreach (ReportCrossTabTabulationStyle style in tabStyles)
            {
                if (style.StyleCell != null && style.StyleCell.Id == cellId)
                    return ReportCrossTab.CrossTabCellType.Data;
            }

            return ReportCrossTab.CrossTabCellType.None;
        }

        public Cell GetTabStyle(ReportCrossTabHeader rowHeader, ReportCrossTabHeader columnHeader)
        {
            if (rowHeader == null && columnHeader == null)
            {
                return SourceCell;
            }

            for (int i = 0; i < tabStyles.Count; i++)
                if (tabStyles[i].RowHeader == rowHeader && tabStyles[i].ColumnHeader == columnHeader)
                    return tabStyles[i].StyleCell;
            return null;
        }

        public enum TabulationMethod { Sum, Avg, Max, Min, Count, None };
        public enum TabulationValue { Aggregate, PercentageOfRow, PercentageOfColumn };
        
        /// <summary>
        /// Copies ids rather than Cell objects, so the new tabulation resolves its source and label
        /// through the target cross-tab. Styles are moved by position: header i here maps to header
        /// i in the target, so the target must already hold the same number of headers in the same
        /// order. The same style Cell objects are passed on. The (null, null) pair is not copied as
        /// a style because it is the source cell.
        /// </summary>
        public ReportCrossTabTabulation Clone(ReportCrossTab crossTab)
        {
            ReportCrossTabTabulation newTabulation = new ReportCrossTabTabulation(crossTab);

            newTabulation.sourceCellId = sourceCellId;
            newTabulation.labelCellId = labelCellId;
            newTabulation.method = method;
            newTabulation.value = value;
            for (int i = 0; i < this.crossTab.RowHeaders.Count; i++)
            {
                ReportCrossTabHeader oldRowHeader = this.crossTab.RowHeaders[i];
                ReportCrossTabHeader newRowHeader = crossTab.RowHeaders[i];

                Cell cell = GetLabelStyle(oldRowHeader);
                if (cell != null)
                    newTabulation.CreateLabelStyle(newRowHeader, cell);
                cell = GetTabStyle(oldRowHeader, null);
                if (cell != null)
                    newTabulation.CreateTabStyle(newRowHeader, null, cell);

                for (int j = 0; j < this.crossTab.ColumnHeaders.Count; j++)
                {
                    ReportCrossTabHeader oldColumnHeader = this.crossTab.ColumnHeaders[j];
                    ReportCrossTabHeader newColumnHeader = crossTab.ColumnHeaders[j];

                    cell = GetTabStyle(oldRowHeader, oldColumnHeader);
                    if (cell != null)
                        newTabulation.CreateTabStyle(newRowHeader, newColumnHeader, cell);
                }
            }
            for (int j = 0; j < this.crossTab.ColumnHeaders.Count; j++)
            {
                ReportCrossTabHeader oldHeader = this.crossTab.ColumnHeaders[j];
                ReportCrossTabHeader newHeader = crossTab.ColumnHeaders[j];

                Cell cell = GetTabStyle(null, oldHeader);
                if (cell != null)
                    newTabulation.CreateTabStyle(null, newHeader, cell);
            }

            return newTabulation;
        }

        /// <summary>
        /// The source is required and must resolve in the cross-tab's cells; the label is optional
        /// but must also resolve when present. The second lookups catch a cell that was assigned
        /// directly but is not in the collection.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return SourceCell != null && crossTab.GetCellById(SourceCell.Id) != null &&
                    (LabelCell == null || crossTab.GetCellById(LabelCell.Id) != null);
            }
        }

        /// <summary>
        /// When a cell cannot be resolved, the stored id is written instead, so the reference
        /// survives; a missing label is written as 0. Style rows are saved as children of the new
        /// row before that row is linked under dr.
        /// </summary>
        public void Save(System.Data.DataSet ds, string table, System.Data.DataRow dr)
        {
            System.Data.DataTable dt = ds.Tables[table];
            System.Data.DataRow ndr = dt.NewRow();

            if (SourceCell != null)
                ndr[C_SOURCE] = SourceCell.Id;
            else
                ndr[C_SOURCE] = sourceCellId;

            if (LabelCell != null)
                ndr[C_LABEL] = LabelCell.Id;
            else
                ndr[C_LABEL] = labelCellId;
            ndr[C_METHOD] = Method;
            ndr[C_VALUE] = Value;
            dt.Rows.Add(ndr);

            foreach (ReportCrossTabLabelStyle labelStyle in labelStyles)
                labelStyle.Save(ds, C_LABELSTYLE, ndr);
            foreach (ReportCrossTabTabulationStyle tabStyle in tabStyles)
                tabStyle.Save(ds, C_TABSTYLE, ndr);

            ndr.SetParentRow(dr);
        }

        /// <summary>
        /// The source id is required, and int.Parse throws when it is missing or not a number. A
        /// label that fails to parse leaves 0 (no label), and a blank or absent value column keeps
        /// the default Aggregate. Style rows come through relations named table + "_tabstyle" and
        /// table + "_labelstyle".
        /// </summary>
        public static ReportCrossTabTabulation Load(ReportCrossTab crossTab, string table, System.Data.DataRow dr)
        {
            ReportCrossTabTabulation tabulation = new ReportCrossTabTabulation(crossTab);
            tabulation.sourceCellId = int.Parse(dr[C_SOURCE].ToString());
            if (dr.Table.Columns.Contains(C_LABEL))
                int.TryParse(dr[C_LABEL].ToString(), out tabulation.labelCellId);
            tabulation.Method = (TabulationMethod)Enum.Parse(typeof(TabulationMethod), dr[C_METHOD].ToString(), true);
            if (dr.Table.Columns.Contains(C_VALUE) && !string.IsNullOrWhiteSpace(dr[C_VALUE].ToString()))
                tabulation.Value = (TabulationValue)Enum.Parse(typeof(TabulationValue), dr[C_VALUE].ToString(), true);

            foreach (System.Data.DataRow row in dr.GetChildRows(table + "_" + C_TABSTYLE))
            {
                tabulation.tabStyles.Add(ReportCrossTabTabulationStyle.Load(crossTab, row));
            }
            foreach (System.Data.DataRow row in dr.GetChildRows(table + "_" + C_LABELSTYLE))
            {
                tabulation.labelStyles.Add(ReportCrossTabLabelStyle.Load(crossTab, row));
            }

            return tabulation;
        }
    }
}
