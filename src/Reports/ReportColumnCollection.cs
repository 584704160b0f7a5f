/*
 * Holds a report's ordered columns and moves them to and from the "column" table of a DataSet.
 * LoadData rebuilds the list from rows and SaveData appends one row per column. Validate and
 * ValidateEtl check sort-by references and ETL metadata and add any problems to
 * pageInfo.Report.ValidationErrors. SetExecutionReady adjusts widths and sort formulas before a
 * run. InsertItem and DeleteItem keep the report's cell column indexes and spans in line with the
 * column positions, all through the PageInfo given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
    public class ReportColumnCollection : List<Column>
    {
        /// <summary>
        /// Shared context used to build each Column and to reach the report's cells, entities,
        /// validation errors and setup data.
        /// </summary>
        private PageInfo pageInfo;

        public ReportColumnCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public void LoadData(DataSet ds)
        {
            // A null DataSet leaves the existing columns in place, because Clear only runs once a
            // DataSet is given.
            if (ds == null)
            {
                return;
            }

            Clear();
            DataTable columnTable;
            // When there is no "column" table, the collection stays empty after the Clear above.
            columnTable = ds.Tables["column"];

            if (columnTable != null)
            {
                // verify schema
                Utilities.VerifyColumnName(columnTable, "column_width");
                Utilities.VerifyColumnName(columnTable, "column_label");
                Utilities.VerifyColumnName(columnTable, "column_hidden");
                Utilities.VerifyColumnName(columnTable, "column_sortby");
                Utilities.VerifyColumnName(columnTable, "etl_metadata");

                foreach (DataRow row in columnTable.Rows)
                {
                    Column column;
                    column = new Column(pageInfo);

                    column.Label = row["column_label"].ToString();
                    column.Width = Convert.ToInt32(row["column_width"]);
                    // A blank or whitespace hidden value counts as false before Convert.ToBoolean
                    // is reached, so an empty cell is not converted; "True" gives a hidden column.
                    column.IsHidden = !string.IsNullOrWhiteSpace(row["column_hidden"].ToString()) && Convert.ToBoolean(row["column_hidden"]);
                    // The stored sort text goes in through SaveSortBy, the same property SaveData
                    // writes back to "column_sortby".
                    column.SaveSortBy = row["column_sortby"].ToString();

                    if (row["etl_metadata"] != null)
                    {
                        column.EtlMetadata = (ColumnEtlMetadata)Json.Deserialize(row["etl_metadata"].ToString(), typeof(ColumnEtlMetadata));
                    }

                    Add(column);
                }
            }
        }

        public void Validate(bool removeStaleData)
        {
            for (int i = 0; i < Count; i++)
            {
                // Each label goes through RemoveScriptAttacks whether or not the column has a
                // sort-by.
                Column reportColumn = this[i];
                reportColumn.Label = Utilities.RemoveScriptAttacks(reportColumn.Label);
                if (!string.IsNullOrWhiteSpace(reportColumn.SortBy))
                {
                    if (reportColumn.IsSortByFormula)
                    {
                        // A formula sort is flattened and parsed with data fields and parameters
                        // allowed, so its syntax state is known for the check below.
                        string flattenedFormula = FormulaDataTypeParser.FlattenFormulaFilterText(pageInfo, reportColumn.SortBy);
                        CellFormula formula = CellFormula.CreateFormula(pageInfo, flattenedFormula, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
                        // The field-name check runs before the syntax check, so a formula that
                        // fails both is reported only as a missing field.
                        if (!EntityColumnsCollection.IsAllColumnNamesValid(pageInfo, reportColumn.SortBy, true))
                        {
                            // The error carries the column's position turned into a letter and the
                            // rejected sort text, and clearing SortBy keeps later steps from using
                            // it.
                            pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ColumnSortByFieldNotFound, new[] { Utilities.IndexToLetter(i), reportColumn.SortBy }));
                            reportColumn.SortBy = string.Empty;
                        }
                        else if (formula.HasSyntaxError)
                        {
                            pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ColumnSortByFormulaSyntaxError, new[] { Utilities.IndexToLetter(i), reportColumn.SortBy }));
                            reportColumn.SortBy = string.Empty;
                        }
                    }
                    else if (pageInfo.Report.Entities.GetEntity(reportColumn.SortBy) == null)
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ColumnSortByFieldNotFound, new[] { Utilities.IndexToLetter(i), reportColumn.SortBy }));
                        reportColumn.SortBy = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies the report columns have all the proper metadata to do the ETL.
        /// Will record the error in the page info report.
        /// </summary>
        public bool ValidateEtl()
        {
            var targetDbConnect = pageInfo.SetupData.GetEtlTargetDbConnect();
            bool reportHasVisibleColumn = false;
            foreach (Column col in this)
            {
                // Only visible columns need ETL metadata; hidden columns are skipped entirely.
                if (col.IsHidden == false)
                {
                    reportHasVisibleColumn = true;
                    // verify this column has ETL data
                    if (col.EtlMetadata == null || col.EtlMetadata.DataTypeId == null)
                    {
                        // The method returns at the first failing column, so one call records at
                        // most one error.
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlDataTypeNotSet));
                        return false;
                    }

                    // verify the setup has this type
                    if (targetDbConnect.EtlDataTypes == null || !targetDbConnect.EtlDataTypes.ContainsKey(col.EtlMetadata.DataTypeId))
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlDataTypeNotFound, new[] { col.EtlMetadata.DataTypeId }));
                        return false;
                    }
                }
            }

            // Reached with no visible column when every column is hidden or the collection is
            // empty.
            if (reportHasVisibleColumn == false)
            {
                // no columns, no good
                pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlReportFormatInvalid));
                return false;
            }

            return true;
        }

        public void SetExecutionReady()
        {
            for (int j = 0; j < Count; j++)
            {
                // Hidden columns are given zero width unless the run type is Execute, in which
                // case they keep their stored width.
                if (this[j].IsHidden && pageInfo.Report.ExecExportType != ReportExecType.Execute)
                {
                    this[j].Width = 0;
                }
            }

            // This loop rewrites sort-by text on pageInfo.Report.Columns, not on this instance;
            // only null values are skipped, so empty strings are passed through as well.
            ReportColumnCollection columns = pageInfo.Report.Columns;
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].SortBy != null)
                {
                    columns[i].SortBy = Entity.ReplaceLanvalinFormulaFields(pageInfo, columns[i].SortBy);
                }
            }
        }

        public void SetWidths(List<int> widths)
        {
            // Stops at the shorter list: with 5 columns and 3 widths, only the first 3 columns
            // change and the rest keep their widths.
            for (int i = 0; i < Count && i < widths.Count; i++)
            {
                this[i].Width = widths[i];
            }
        }

        public Column GetItem(int index)
        {
            // An index at or past Count gives null; a negative index goes to the list indexer,
            // which throws.
            if (index >= Count)
            {
                return null;
            }

            return this[index];
        }

        public void InsertItem(int index, Column newColumn)
        {
            Insert(index, newColumn);

            // Adjust all report cells to the right of this one to move to the right by one
            foreach (Cell cell in pageInfo.Report.Cells)
            {
                // The shift is keyed on the new column's own Index rather than the index argument,
                // and it moves every cell at or right of that position one place right.
                if (cell.Col >= newColumn.Index)
                {
                    cell.Col++;
                }
            }
        }

        public void DeleteItem(int idx)
        {
            RemoveAt(idx);

            // adjust cells, if necessary
            ReportCellCollection cells;
            cells = pageInfo.Report.Cells;
            for (int i = 0; i < cells.Count; i++)
            {
                Cell cell;
                cell = cells[i];

                // if cell is on this column, delete it
                if (cell.Col == idx)
                {
                    // A spanning cell that starts on the deleted column shrinks by one, loses its
                    // text and has its type set again.
                    if (cell.ColSpan > 1)
                    {
                        cell.ColSpan--;
                        cell.Text = string.Empty;
                        cell.SetType();
                    }
                    else
                    {
                        cells.RemoveAt(i);
                        // Stepping back keeps the cell that just slid into slot i from being
                        // skipped.
                        i--;
                    }
                }
                // else if cell is after this column, move them all over one
                else if (cell.Col > idx)
                {
                    cell.Col--;
                }
                else if (cell.Col + cell.ColSpan > idx)
                {
                    cell.ColSpan--;
                }
            }
        }

        public int TotalWidth
        {
            get
            {
                // Hidden columns are included in the sum; they add zero only after
                // SetExecutionReady has cleared their width.
                int width = 0;
                foreach (Column column in this)
                {
                    width += column.Width;
                }
                return width;
            }
        }

        // Need this method along with ModifySort in ReportSortCollection.cs because the deleted record
        // ... is not fully gone from the dataset so the option still shows up in the lookup.
        public void ModifySort(string oldName, string newName)
        {
            //need to go thru the columns
            foreach (Column column in this)
            {
                // Only exact, case-sensitive matches are renamed.
                if (column.SortBy == oldName)
                {
                    column.SortBy = newName;
                }
            }
        }

        /// <summary>
        /// Rows are appended without clearing the table, and a "column" table must already exist in
        /// the DataSet.
        /// </summary>
        public void SaveData(DataSet ds)
        {
            DataTable columnTable;
            columnTable = ds.Tables["column"];

            foreach (Column column in this)
            {
                DataRow row;

                row = columnTable.NewRow();
                row["column_width"] = column.Width;
                // Optional fields are written only when set, which LoadData's blank handling reads
                // back as not hidden, an empty label or an empty sort.
                if (column.IsHidden)
                {
                    row["column_hidden"] = true;
                }
                if (!string.IsNullOrWhiteSpace(column.Label))
                {
                    row["column_label"] = column.Label;
                }
                if (!string.IsNullOrWhiteSpace(column.SortBy))
                {
                    // The condition tests SortBy, but the value written is SaveSortBy.
                    row["column_sortby"] = column.SaveSortBy;
                }

                // Save ETL meta data
                if (column.EtlMetadata != null)
                {
                    // Written with Json.Encoding.None as the text that LoadData hands to
                    // Json.Deserialize.
                    row["etl_metadata"] = Json.Serialize(column.EtlMetadata, encoding: Json.Encoding.None);
                }

                columnTable.Rows.Add(row);
            }
        }
    }
}
