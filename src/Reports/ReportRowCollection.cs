using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// Represents a collection of Row objects.
    /// </summary>
    public class ReportRowCollection : List<Row>
    {
        private PageInfo pageInfo;

        /// <summary>
        /// Constructor that takes the main pageInfo object
        /// </summary>
        /// <param name="pageInfo"></param>
        public ReportRowCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Takes a <b>DataSet</b> that represents a report XML, parses the data and populates the colllection.
        /// </summary>
        /// <param name="ds"><see cref="DataSet"/></param>
		public void LoadData(DataSet ds)
		{
            if (ds == null)
                return;
			this.Clear();
            DataTable table = ds.Tables["row"];
            if (table != null)
            {
                // Each column is checked before the rows are read, so that rows from older files
                // missing a column can still be indexed by name.
                Utilities.VerifyColumnName(table, "subreport_start_flag");
                Utilities.VerifyColumnName(table, "subreport_end_flag");
                Utilities.VerifyColumnName(table, "pagebreak_flag");
                Utilities.VerifyColumnName(table, "suppress_flag");
                Utilities.VerifyColumnName(table, "row_height");
                Utilities.VerifyColumnName(table, "group_field");
                Utilities.VerifyColumnName(table, "collapse_header_flag");
                Utilities.VerifyColumnName(table, "repeat_flag");

                foreach (DataRow row in table.Rows)
                {
                    Row obj = new Row(pageInfo);
                    // A subreport_flag column marks the legacy format, where the header and footer
                    // names are packed into group_type.
                    if (table.Columns.Contains("subreport_flag"))
                    {
                        //convert legacy
                        string sectionName = row["group_type"].ToString();
                        if (sectionName.StartsWith("Header:") || sectionName.StartsWith("Footer:"))
                        {
                            int colonIdx = sectionName.IndexOf(':');
                            obj.SectionType = sectionName.Substring(0, colonIdx);
                            // The Substring skips both the colon and the space after it; e.g.
                            // "Header: Region" gives section "Header" and break name "Region".
                            obj.SaveGroupBreakName = sectionName.Substring(colonIdx + 2);
                        }
                        else
                        {
                            obj.SectionType = sectionName;
                        }
                       
                        // A blank cell counts as false; Convert.ToBoolean is called only for a
                        // non-blank value.
                        obj.SubreportFlag = row["subreport_flag"].ToString() != "" && Convert.ToBoolean(row["subreport_flag"]);
                    }
                    else
                    {
                        obj.SectionType = row["group_type"].ToString();
                        obj.SaveGroupBreakName = row["group_field"].ToString();
                        obj.SubreportStartFlag = row["subreport_start_flag"].ToString() != "" && Convert.ToBoolean(row["subreport_start_flag"]);
                        obj.SubreportEndFlag = row["subreport_end_flag"].ToString() != "" && Convert.ToBoolean(row["subreport_end_flag"]);
                    }
                    
                    obj.PagebreakFlag = row["pagebreak_flag"].ToString() != "" && Convert.ToBoolean(row["pagebreak_flag"]);
                    obj.SuppressFlag = row["suppress_flag"].ToString() != "" && Convert.ToBoolean(row["suppress_flag"]);
                    obj.CollapseHeaderFlag = row["collapse_header_flag"].ToString() != "" && Convert.ToBoolean(row["collapse_header_flag"]);
                    obj.RepeatFlag = row["repeat_flag"].ToString() != "" && Convert.ToBoolean(row["repeat_flag"]);
                    // A blank height is stored as -1, and SaveData writes a height only when it is
                    // 0 or more, so the blank survives a round trip.
                    obj.Height = row["row_height"].ToString() == "" ? -1 : Convert.ToInt32(row["row_height"]);

                    foreach (DataRow color in row.GetChildRows("row_shading"))
                    {
                        obj.ShadingColors.Add(color["color"].ToString());
                    }

                    //add to the collection
                    this.Add(obj);
                }

                if (table.Columns.Contains("subreport_flag"))
                {
                    // Legacy rows only have per-row subreport flags, so start and end markers are
                    // worked out after all rows are loaded.
                    this.ConvertSubreports();
                }
            }
		}
        private void ConvertSubreports()
        {
            for (int i = 0; i < this.Count; i++)
            {
                Row rootRow = this[i];
                //if this is the first subreport find the end of it
                if (rootRow.SubreportFlag)
                {
                    rootRow.SubreportStartFlag = true;
                    Row lastSubreportRow = null;
                    bool foundDetail = false;
                    bool foundGroupFooter = false;
                    // The inner loop moves the shared index i forward, so rows taken into a
                    // subreport are not scanned again by the outer loop.
                    while (++i < this.Count)
                    {
                        Row testRow = this[i];

                        if (testRow.SectionType == "Detail")
                        {
                            foundDetail = true;
                        }

                        if (testRow.IsGroupFooter)
                        {
                            foundGroupFooter = true;
                        }

                        // The subreport ends before any row that starts another subreport, cannot
                        // be in a subreport, breaks on a different group, follows a group footer
                        // without being one, or is a group header after a detail row.
                        if (testRow.SubreportFlag
                            || !testRow.ValidSubreportSection
                            || (testRow.IsGroup && rootRow.GroupBreakName != testRow.GroupBreakName)
                            || (foundGroupFooter && !testRow.IsGroupFooter)
                            || (foundDetail && testRow.IsGroupHeader))
                        {
                            // Stepping back makes the outer loop's i++ revisit the row that ended
                            // the subreport, since it may start the next one.
                            lastSubreportRow = this[--i]; //step back so that we'll see this same row again and actually read it
                            lastSubreportRow.SubreportEndFlag = true;
                            break;
                        }
                    }
                    //if no end was found then use the last row in the report
                    if (lastSubreportRow == null)
                    {
                        // A subreport that runs to the end of the collection ends on the last row.
                        lastSubreportRow = this[this.Count - 1];
                        lastSubreportRow.SubreportEndFlag = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// Gets the row at the <paramref name="index"/> specified.
        /// </summary>
        /// <param name="index">The index position in the zero-based collection, or null
        /// if the index is outside the bounds of the collection.</param>
        /// <returns>null if <paramref name="index"/> is outside the bounds of the collection
        /// </returns>
        public Row GetItem(int index)
        {
            // Only the upper bound is checked; a negative index still throws.
            if (index >= this.Count) return null;
            return this[index];
        }

       /// <summary>
       /// Gets a row at a particular position.
       /// </summary>
       /// <param name="index"></param>
       /// <returns></returns>
        public Row GetRow(int index)
        {
            return this.GetItem(index);
        }

        /// <summary>
        /// Inserts a row object at a particular position.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="newRow"></param>
        public void Insert(int index, Row newRow)
        {
            base.Insert(index, newRow);

            //make sure we have not invalidated any rows
            foreach (Cell cell in this.pageInfo.Report.Cells)
            {
				// Cells at or after the inserted position move down one row so each still points
				// to the same row.
				if (cell.Row >= index)
				{
					cell.Row++;
				}
            }
        }

        /// <summary>
        /// Deletes the <paramref name="row"/> from the collection, as well as all cells within the row.
        /// </summary>
        /// <param name="row"></param>
        public void Delete(Row row)
        {
            ReportCellCollection cells = this.pageInfo.Report.Cells;

            for (int i = 0; i < cells.Count; i++)
            {
                Cell cell = cells[i];
                if (cell.Row == row.Index)
                {
					// The index steps back after removal so the cell shifted into this slot is not
					// skipped.
					cells.RemoveAt(i);
					i--;
                }
                else if(cell.Row > row.Index)
                {
                    //adjust all rows after this one down one notch
                    cell.Row--;
                }
            }

            //finally, remove the row
            this.Remove(row);
        }

        /// <summary>
        /// Removes rows without a section type and reports group break names that no longer exist.
        /// </summary>
        public void Validate(bool removeStaleData)
        {
            List<Row> deleteRowList = new List<Row>();
            foreach (Row row in this)
            {
                // Rows without a section type are deleted even when removeStaleData is false.
                if(row.SectionType == string.Empty)
                {
                    deleteRowList.Add(row);
                    continue;
                }
                // Page header and footer rows never keep a page break.
                if (row.SectionType == "Page Header" || row.SectionType == "Page Footer")
                    row.PagebreakFlag = false;

                if (row.GroupBreakName != null)
                {
                    if (row.IsFormula)
                    {
                        if (!EntityColumnsCollection.IsAllColumnNamesValid(pageInfo, row.GroupBreakName, true))
                            pageInfo.Report.ValidationErrors.Add(
                            new ReportValidationError(ReportValidationErrorType.RowGroupFormulaNameNotFound, row.GroupBreakName));
                    }
                    else if ((row.IsEntityBreak && pageInfo.Report.Entities.GetEntity(row.GroupBreakName, false, true) == null)
                        || (!row.IsEntityBreak && pageInfo.Report.Sorts.GetSort(row.GroupBreakName) == null))
                    {
                        pageInfo.Report.ValidationErrors.Add(
                        new ReportValidationError(ReportValidationErrorType.RowGroupNameNotFound, row.GroupBreakName));
                        // An unresolved break name is turned into a quoted formula so the row
                        // stays valid instead of being dropped.
                        row.GroupBreakName = "='" + row.GroupBreakName + "'";
                    }
                }
            }
            //perform deletion after looping because it modifies the base collection
            foreach (Row deleteRow in deleteRowList)
            {
                Delete(deleteRow);
            }
        }

		/// <summary>
		/// Test the rows compilation to be sure it meets the strict formatting of ETL
		/// </summary>
		public bool ValidateEtl(ReportColumnCollection columns)
        {
            bool headerChecked = false;
            bool detailChecked = false;
            bool badCount = false;
            foreach (Row row in this)
            {
                // Suppressed rows are skipped when checking layout for export.
                if(row.SuppressFlag) continue;
                
                // Export needs exactly one visible report header and one visible data row of the
                // other allowed types; any second one or any other section makes the layout
                // invalid.
                if (row.IsReportHeader)
                {
                    if (headerChecked)
                    {
                        badCount = true;
                        break;
                    }
                    else
                    {
                        int qCols = columns.FindAll(c => c.IsHidden == false).Count;
                        // Every visible column must have a cell in the row; fewer cells than
                        // visible columns means a blank.
                        if (row.Cells.FindAll(c => columns[c.Col].IsHidden == false).Count < qCols)
                        {
                            this.pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlCellBlank));
                            return false;
                        }
                        headerChecked = true;
                    }
                }
                else if(row.IsDetailSection || row.IsGroupHeader || row.IsGroupFooter || row.IsReportFooter)
                {
                    if (detailChecked)
                    {
                        badCount = true;
                        break;
                    }
                    else
                    {
                        detailChecked = true;

                        int qCols = columns.FindAll(c => c.IsHidden == false).Count;
                        if (row.Cells.FindAll(c =>  columns[c.Col].IsHidden == false).Count < qCols)
                        {
                            this.pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlCellBlank));
                            return false;
                        }
                    }
                }
                else
                {
                    badCount = true;
                    break;
                }
            }
            // Both a header and a data row are required, so a report missing either one fails.
            if (badCount || !headerChecked || !detailChecked)
            {
                this.pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlReportFormatInvalid));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves a Report object to the passed DataSet 
        /// </summary>
        public void SaveData(DataSet ds)
        {
            DataTable rowTable = ds.Tables["row"];
            DataTable rowShadingTable = ds.Tables["shading"];
            foreach (Row row in this)
            {
                DataRow dbRow = rowTable.NewRow();
                dbRow["group_type"] = row.SectionType;
                // Fields that are null, false or a negative height are left unset, so the saved
                // XML only holds values that were set.
                if (row.SaveGroupBreakName != null)
                    dbRow["group_field"] = row.SaveGroupBreakName;
                if (row.SubreportStartFlag)
                    dbRow["subreport_start_flag"] = row.SubreportStartFlag;
                if (row.SubreportEndFlag)
                    dbRow["subreport_end_flag"] = row.SubreportEndFlag;

                if (row.PagebreakFlag)
                    dbRow["pagebreak_flag"] = row.PagebreakFlag;
                if (row.SuppressFlag)
                    dbRow["suppress_flag"] = row.SuppressFlag;
                // Collapse and repeat are saved only for group headers, since other sections do
                // not use them.
                if (row.CollapseHeaderFlag && row.IsGroupHeader)
                    dbRow["collapse_header_flag"] = row.CollapseHeaderFlag;
                if (row.RepeatFlag && row.IsGroupHeader)
                    dbRow["repeat_flag"] = row.RepeatFlag;
                if (row.Height >= 0)
                    dbRow["row_height"] = row.Height; 
                rowTable.Rows.Add(dbRow);

                foreach (string shadingColor in row.ShadingColors)
                {
                    DataRow shadingRow = rowShadingTable.NewRow();
                    // The shading row is added to its table before its color and parent are set.
                    rowShadingTable.Rows.Add(shadingRow);
                    shadingRow["color"] = shadingColor;
                    shadingRow.SetParentRow(dbRow);
                }
            }
        }

        /// <summary>
        /// Gets a collection of Row objects within a section that start at the specified index.  
        /// Use this method to get the rows in a particular group Header or Footer.
        /// </summary>
        /// <param name="startRowIdx"></param>
        /// <param name="rowCnt"></param>
        public ReportRowCollection GetRowsByRange(int startRowIdx, int rowCnt)
        {
            ReportRowCollection rows = new ReportRowCollection(pageInfo);
            for (int i = 0; i < rowCnt; i++)
            {
                // GetRow returns null past the end, so a range running past the last row adds null
                // entries to the result.
                rows.Add(this.GetRow(startRowIdx + i));
            }
            return rows;
        }


        /// <summary>
        /// Returns true if the passed row exists within a subreport section
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public bool IsWithinSubreport(Row row)
        {
            bool withinSubreport = false;
            foreach (Row checkRow in this)
            {
                if (checkRow.SubreportStartFlag)
                {
                    withinSubreport = true;
                }

                // Rows are matched by Index, not by reference; a row whose index is not found
                // counts as outside.
                if (checkRow.Index == row.Index)
                {
                    return withinSubreport;
                }

                // The end flag is cleared after the comparison, so the end row itself counts as
                // inside.
                if (checkRow.SubreportEndFlag)
                {
                    withinSubreport = false;
                }
            }
            return false;
        }

        public bool ContainsCollapsible
        {
            get
            {
                foreach(var row in this)
                {
                    if (row.CollapseHeaderFlag) return true;
                }
                return false;
            }
        }
    }
}
