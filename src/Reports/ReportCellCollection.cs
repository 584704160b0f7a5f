/*
 * Holds a report's cells as a list and moves them between the "cell" DataTable of a DataSet and
 * Cell objects, through LoadData and SaveData. After loading, Validate removes unsaveable and
 * overlapped cells, reports bad data fields and merges, and makes ids unique. ValidateEtl adds
 * further checks that only record validation errors. Before a run, SetExecutionReady rewrites each
 * cell's execution text by inlining cell references, may insert a hidden Detail section, and
 * rebuilds the shared CellVariableCollection from several builders in a fixed order. Lookups such
 * as GetCell, GetCellById and LastRow scan the whole list on each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using Point = System.Drawing.Point;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// A ReportCellCollection is the collection of all the cells that belong to a report.
    /// </summary>
    public class ReportCellCollection : List<Cell>
    {
        /// <summary>
        /// Upper bound on ExecuteText length during reference inlining: FindAndReplaceReferences
        /// stops once the current text plus the next replacement would reach this many characters.
        /// It is static, so one value applies to every collection.
        /// </summary>
        private static int maxCellLengthForCellReferenceReplacement = 5000; // max individual cell length to allow cell reference replacement

        /// <summary>
        /// Page context handed to every Cell, style, format and builder created here, and the route
        /// to the owning Report's rows, columns, sections and widgets.
        /// </summary>
        private PageInfo pageInfo;
        private CellVariableCollection cellVariableCollection; //Stores mapping of variable names to the expression they represent. This should be re-generated every interactive run since the expressions can be user-dependent. 
        /// <summary>
        /// Backing field for CurrentExecuteCell; only that property reads or writes it here.
        /// </summary>
        private Cell currentExecuteCell;

        /// <summary>
        /// Starts empty; cells come from LoadData or from Add calls, as GetCellsByColumn and
        /// GetCellsByRow make.
        /// </summary>
        public ReportCellCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Rebuilds the collection from the "cell" table of ds. A null DataSet returns before
        /// Clear, so existing cells stay. A DataSet without a "cell" table clears the collection
        /// and leaves it empty.
        /// </summary>
        public void LoadData(DataSet ds)
        {
            if (ds == null)
            {
                return;
            }

            Clear();

            DataTable table = ds.Tables["cell"];
            if (table != null)
            {
                // Every column read from a row below is first passed to
                // Utilities.VerifyColumnName, before any row is read.
                Utilities.VerifyColumnName(table, "cell_horizontal_align");
                Utilities.VerifyColumnName(table, "cell_vertical_align");
                Utilities.VerifyColumnName(table, "font_name");
                Utilities.VerifyColumnName(table, "font_size");
                Utilities.VerifyColumnName(table, "font_bold_flag");
                Utilities.VerifyColumnName(table, "font_italic_flag");
                Utilities.VerifyColumnName(table, "font_underline_flag");
                Utilities.VerifyColumnName(table, "font_underline_style");
                Utilities.VerifyColumnName(table, "cell_rowspan");
                Utilities.VerifyColumnName(table, "cell_colspan");
                Utilities.VerifyColumnName(table, "suppress_duplicates_flag");
                Utilities.VerifyColumnName(table, "wrap_text_flag");
                Utilities.VerifyColumnName(table, "sum_flag");
                Utilities.VerifyColumnName(table, "border_top_width");
                Utilities.VerifyColumnName(table, "border_bottom_width");
                Utilities.VerifyColumnName(table, "border_left_width");
                Utilities.VerifyColumnName(table, "border_right_width");
                Utilities.VerifyColumnName(table, "border_top_color");
                Utilities.VerifyColumnName(table, "border_bottom_color");
                Utilities.VerifyColumnName(table, "border_left_color");
                Utilities.VerifyColumnName(table, "border_right_color");
                Utilities.VerifyColumnName(table, "foreground_color");
                Utilities.VerifyColumnName(table, "background_color");
                Utilities.VerifyColumnName(table, "linked_report");
                Utilities.VerifyColumnName(table, "id");
                Utilities.VerifyColumnName(table, "chart_id");
                Utilities.VerifyColumnName(table, "map_id");
				Utilities.VerifyColumnName(table, "widget_id");
				Utilities.VerifyColumnName(table, "crosstab");
                Utilities.VerifyColumnName(table, "crosstab_id");
                Utilities.VerifyColumnName(table, "linked_udf");
                Utilities.VerifyColumnName(table, "linked_condition");

                // The conditional table is only checked here; its rows reach the cells through
                // cell.Conditionals.LoadData further down.
                DataTable condTable = ds.Tables["conditional"];
                if (condTable != null)
                {
                    Utilities.VerifyColumnName(condTable, "formula");
                    Utilities.VerifyColumnName(condTable, "action");
                    Utilities.VerifyColumnName(condTable, "attribute");
                    Utilities.VerifyColumnName(condTable, "attribute2");
                }

                foreach (DataRow row in table.Rows)
                {
                    var cell = new Cell(pageInfo);

                    //to support older versions of actuate reporting code
                    //we will first check if the table has a data type column
                    //if it does not we will check the text and determine the type
                    if (table.Columns.Contains("cell_type"))
                    {
                        // Chart and map ids both end up in WidgetId below, so both stored types
                        // are saved back as the single "widget" type.
                        string typeCheck = row["cell_type"].ToString();
                        if (typeCheck == "chart" || typeCheck == "map")
                        {
                            cell.SaveTypeStr = "widget";
                        }
                        else
                        {
                            cell.SaveTypeStr = row["cell_type"].ToString();
                        }
                    }
                    else
                    {
                        //we have to deterimine this cell's data type
                        string aTextValueToTestForType = row["cell_text"].ToString();
                        // A chart_id or map_id that is blank or "-1" means no widget, and any
                        // other value marks a widget cell. This test is checked before the data,
                        // formula and image tests, so it wins over them.
                        var isCharOrMapCell = (row["chart_id"].ToString() != "" && row["chart_id"].ToString() != "-1") || (row["map_id"].ToString() != "" && row["map_id"].ToString() != "-1");

                        // Without a cell_type column, cell_data_flag must hold a value
                        // Convert.ToBoolean accepts, since no blank check guards it.
                        var isBoundDataCell = Convert.ToBoolean(row["cell_data_flag"]);
                        // A formula is any non-empty text whose first character is '='; for
                        // example "=A+B" is a formula while " =A" is not.
                        var isFormulaCell = aTextValueToTestForType.Length != 0 && aTextValueToTestForType.Substring(0, 1) == "=";

                        var isImageCell = cell.IsImage(row["cell_text"].ToString());

                        if (isCharOrMapCell )
                        {
                            cell.Type = CellType.Widget;
                        }
                        else if (isBoundDataCell)
                        {
                            cell.Type = CellType.Data;
                        }
                        else if (isFormulaCell)
                        {
                            cell.Type = CellType.Formula;
                        }
                        else if (isImageCell)
                        {
                            cell.Type = CellType.Image;
                            cell.Text = row["cell_text"].ToString();
                            var imageFilePath = cell.GetImageFn();

                            // Writing the file path back into the row means the SaveText
                            // assignment after this branch reads the path rather than the original
                            // cell_text.
                            row["cell_text"] = imageFilePath; 
                        }
                        else //if we get here we could not determine the data type of this cell so we assume it's static text
                        {
                            cell.Type = CellType.Text;
                        }
                    }

                    // widget_id has priority over chart_id, which has priority over map_id, so a
                    // row with widget_id "7" and chart_id "3" gets WidgetId 7. A present value of
                    // "-1" parses to -1, the same as no widget.
                    if (row["widget_id"].ToString() != "")
                    {
                        cell.WidgetId = int.Parse(row["widget_id"].ToString());
                    }
                    else if (row["chart_id"].ToString() != "")
                    {
                        cell.WidgetId = int.Parse(row["chart_id"].ToString());
                    }
                    else if (row["map_id"].ToString() != "")
                    {
                        cell.WidgetId = int.Parse(row["map_id"].ToString());
                    }
                    else
                    {
                        cell.WidgetId = -1;
                    }

                    // A blank crosstab column means false and a blank crosstab_id means -1;
                    // non-blank values must parse as bool and int.
                    cell.CrossTabFlag = row["crosstab"].ToString() != "" && bool.Parse(row["crosstab"].ToString());
                    cell.CrossTabId = row["crosstab_id"].ToString() == "" ? -1 : int.Parse(row["crosstab_id"].ToString());

                    cell.SaveText = row["cell_text"].ToString();

                    // A cell whose type is Image at this point becomes an embedded-image cell when
                    // CreateEmbeddedImage returns markup. On null it becomes plain text naming the
                    // image file, so the page still loads.
                    if (cell.Type == CellType.Image)
                    {
                        string imageEmbeddedHtml = cell.CreateEmbeddedImage();

                        if (imageEmbeddedHtml != null) // successfully created embedded image string
                        {
                            cell.Type = CellType.EmbeddedImage;
                            cell.SaveText = imageEmbeddedHtml;
                        }
                        else
                        {
                            string imageFileName = cell.GetImageFn();

                            cell.Type = CellType.Text;
                            cell.SaveText = "Error loading image: " + imageFileName;
                        }
                    }

                    cell.Row = Convert.ToInt32(row["cell_row"]);
                    cell.Col = Convert.ToInt32(row["cell_col"]);

                    cell.Style = CellStyle.Load(pageInfo, row);
                    
                    cell.Format = CellFormat.Load(pageInfo, row);

                    // Blank spans fall back to Cell.DefaultRowSpan and Cell.DefaultColSpan, the
                    // same defaults SaveData leaves unwritten.
                    cell.RowSpan = (row["cell_rowspan"].ToString() == "") ? Cell.DefaultRowSpan : Convert.ToInt32(row["cell_rowspan"]);
                    cell.ColSpan = (row["cell_colspan"].ToString() == "") ? Cell.DefaultColSpan : Convert.ToInt32(row["cell_colspan"]);

                    // Each flag is false when its column is blank and otherwise converted with
                    // Convert.ToBoolean.
                    cell.SuppressDuplicatesFlag = (row["suppress_duplicates_flag"].ToString() != "") && Convert.ToBoolean(row["suppress_duplicates_flag"]);
                    cell.WrapTextFlag = (row["wrap_text_flag"].ToString() != "") && Convert.ToBoolean(row["wrap_text_flag"]);
                    cell.SumFlag = (row["sum_flag"].ToString() != "") && Convert.ToBoolean(row["sum_flag"]);

                    cell.LinkedReportData = new CellLinkedReportData(pageInfo, row);

                    // Map widgets never keep a linked report name; the widget lookup runs only
                    // when WidgetId is not -1.
                    if ((cell.WidgetId != -1) && (pageInfo.Report.Widgets.GetById(cell.WidgetId) is Maps.Map))
                    {
                        cell.LinkedReportData.LinkedReportName = ""; // the report data might have this set, but clear it out so we are sure no linked reports will ever be created for maps
                    }

                    cell.Conditionals.LoadData(row);

                    // A blank id gets a value from Utilities.GetGuidInt. Duplicate ids across rows
                    // are made unique later by EnforceCellIdUniqueness when Validate runs.
                    cell.Id = (row["id"].ToString() == "") ? Utilities.GetGuidInt() : int.Parse(row["id"].ToString());
                    // Action items come from the child rows reached through the "cell_action_item"
                    // relation of the DataSet.
                    cell.ActionItems = new ReportActionItemCollection(pageInfo, row.GetChildRows("cell_action_item"));

                    Add(cell);
                }
            }
        }

        /// <summary>
        /// Gets the last row.
        /// </summary>
        /// <value>The last row.</value>
        public int LastRow
        {
            // Returns the highest row index covered by any cell, span included, or -1 for an empty
            // collection; a cell at Row 3 with RowSpan 2 covers rows 3 and 4, giving 4.
            get
            {
                var last = -1;

                foreach (var cell in this)
                {
                    var lastRowForCell = (cell.Row + cell.RowSpan) - 1;

                    if (lastRowForCell > last)
                    {
                        last = lastRowForCell;
                    }
                }

                return last;
            }
        }

        /// <summary>
        /// Gets the last column.
        /// </summary>
        /// <value>The last column.</value>
        public int LastColumn
        {
            // Same scan as LastRow over columns: a cell at Col 2 with ColSpan 3 reaches column 4,
            // and an empty collection gives -1.
            get
            {
                var last = -1;

                foreach (var cell in this)
                {
                    var lastColForCell = (cell.Col + cell.ColSpan) - 1;

                    if (lastColForCell > last)
                    {
                        last = lastColForCell;
                    }
                }

                return last;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is data.
        /// </summary>
        /// <value><c>true</c> if this instance is data; otherwise, <c>false</c>.</value>
        public bool IsData
        {
            // True as soon as one cell reports IsData; false for an empty collection.
            get
            {
                for (var i = 0; i < Count; i++)
                {
                    if (this[i].IsData)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Resets every conditional of every cell, so a later run starts without results left over
        /// from the previous one.
        /// </summary>
        public void ResetExecution()
        {
            foreach (var cell in this)
            {
                foreach (var condition in cell.Conditionals)
                {
                    condition.ResetExecution();
                }
            }
        }

        /// <summary>
        /// Returns the first cross-tab control cell with the given CrossTabId, or null; non-control
        /// cells sharing the id are ignored.
        /// </summary>
        public Cell GetControlCellByCrossTabId(int id)
        {
            foreach (var cell in this)
            {
                if (cell.IsCrossTabControl)
                {
                    if (cell.CrossTabId == id)
                    {
                        return cell;
                    }
                }
            } 
            return null;
        }

        /// <summary>
        /// Returns null when no control cell has this id. Otherwise it takes the cells of the
        /// section holding the control cell's row, not this list, and keeps those at or below and
        /// at or right of the control cell. For a control at row 5, column 2, a cell at row 6,
        /// column 3 is included while one at row 6, column 1 is not.
        /// </summary>
        public Cell[] GetCellsByCrossTabId(int id)
        {
            var controlCell = GetControlCellByCrossTabId(id);

            if (controlCell == null)
            {
                return null;
            }
            var list = new List<Cell>();
            foreach (var cell in pageInfo.Report.Sections.GetSection(controlCell.Row).Cells)
            {
                if (cell.Row >= controlCell.Row && cell.Col >= controlCell.Col)
                {
                    list.Add(cell);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Runs two removal passes that share one deletedCells list, which RemoveDeletedCells
        /// clears after each pass. The first pass drops unsaveable cells and cells covered by a
        /// neighbour's span. The second checks data fields, merged ranges and linked reports and
        /// sanitises text; then ids are made unique. With removeStaleData true, cells with invalid
        /// data fields are deleted. With false, data cells whose column is missing are kept as text
        /// and a validation error is recorded.
        /// </summary>
        public void Validate(bool removeStaleData)
        {
            var deletedCells = new List<Cell>();

            foreach (var cell in this)
            {
                if (!cell.IsSaveable)
                {
                    deletedCells.Add(cell);
                }
                else
                {
                    // delete overlapping cells
                    if (cell.ColSpan > 1)
                    {
                        // Only cells in the spanning cell's own row are looked up here; a cell at
                        // row 2, column 1 with ColSpan 3 marks the cells at (2,2) and (2,3) for
                        // removal.
                        for (var i = 1; i < cell.ColSpan; i++)
                        {
                            var colSpaningCell = GetCell(cell.Row, cell.Col + i);

                            if (colSpaningCell != null)
                            {
                                deletedCells.Add(colSpaningCell);
                            }
                        }
                    }

                    if (cell.RowSpan > 1)
                    {
                        // Likewise only the spanning cell's own column is checked: RowSpan 2 at
                        // (4,0) marks the cell at (5,0).
                        for (var i = 1; i < cell.RowSpan; i++)
                        {
                            var rowSpaningCell = GetCell(cell.Row + i, cell.Col);

                            if (rowSpaningCell != null)
                            {
                                deletedCells.Add(rowSpaningCell);
                            }
                        }
                    }
                }
            }
            RemoveDeletedCells(deletedCells); // Must remove cells in overlapping steps in case RowSpan and ColSpan are both greater than 1. 

            // Check DataFields
            foreach (var cell in this)
            {
                if (removeStaleData)
                {
                    if (!cell.AreDataFieldsValid)
                    {
                        deletedCells.Add(cell);
                    }
                }
                else if (cell.IsData)
                {
                    // The cell text is used as the entity column name to look up.
                    var dataColumn = pageInfo.Report.Entities.EntityColumns.GetColumn(cell.Text);

                    if (dataColumn == null)
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.CellDataFieldNotFound, new[] { cell.Text }));
                        
                        // convert to text so that at least the template can open up.  
                        cell.Text = "{" + cell.Text + "}";
                        cell.Type = CellType.Text;
                    }
                }

                //Merge cells cannot span across multiple report sections. There shouldn't be any in the template. 
                //However, if this does happen, it won't cause any major problems so we'll just keep showing an error on the console. 
                if (cell.RowSpan > 1 && pageInfo.Report.Rows.GetItem(cell.Row) != null)
                {
                    var row = pageInfo.Report.Rows.GetItem(cell.Row);
                    if (row == null) {
                        break;
                    }

                    var sectionType = row.SectionType;
                    for (var rowOffset = 1; rowOffset < cell.RowSpan; rowOffset++)
                    {
                        row = pageInfo.Report.Rows.GetItem(cell.Row + rowOffset);
                        if (row == null) {
                            break;
                        }

                        if (row.SectionType != sectionType)
                        {
                            pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.MergedCellsAcrossSections, new string[0]));
                        }
                    }
                }

                // Runs for every cell left after the first pass, including cells already marked
                // for deletion in this pass, since removal happens after the loop.
                cell.LinkedReportData.Validate(removeStaleData);
                // Text is reassigned for every cell from RichText passed through
                // Utilities.RemoveScriptAttacks.
                cell.Text = Utilities.RemoveScriptAttacks(cell.RichText);
            }
            RemoveDeletedCells(deletedCells);
            
            //duplicate cell ids from reports being deep copied should be made unique upon loading
            EnforceCellIdUniqueness();
        }

        /// <summary>
        /// Adds ETL validation errors to the report without changing any cell, and returns true in
        /// every case, so callers learn of problems only through ValidationErrors. It walks report
        /// rows and their cells rather than this list, skipping cells in hidden columns.
        /// </summary>
        public bool ValidateEtl ()
        {
            foreach (var row in pageInfo.Report.Rows)
            {
                // Header texts seen so far; the set is rebuilt per row, so duplicates are only
                // detected within one header row.
                var headerValues = new HashSet<string>();

                foreach (var cell in row.Cells)
                {
                    if (pageInfo.Report.Columns.GetItem(cell.Col).IsHidden)
                    {
                        continue;
                    }

                    if (cell.RowSpan > 1 || cell.ColSpan > 1)
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlCellSpan, new string[0]));
                    }

                    // The checks are exclusive. A blank cell gets only the blank error. In a
                    // header row the first occurrence of a text is recorded and a later identical
                    // text gets the duplicate error. Non-header cells in rows without SuppressFlag
                    // go on to the data type check.
                    if (string.IsNullOrWhiteSpace(cell.Text))
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlCellBlank, new string[0]));
                    }
                    else if (row.IsReportHeader && headerValues.Contains(cell.Text))
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlHeaderCellValueDuplicate, new[] { cell.Text }));
                    }
                    else if( row.IsReportHeader )
                    {
                        headerValues.Add(cell.Text);
                    }
                    else if (!pageInfo.Report.Rows.GetItem(cell.Row).SuppressFlag)
                    {
                        // don't want to include header cells in this detection since they are text typed
                        // we also don't want to include any formula cell where we cannot calculate the columns that it references

                        if (cell.Text.StartsWith("=") 
                            && CellReferenceCollectionBuilder.HasCellReference(cell.Text))
                            // cell reference could mask misleading formats of composite columns
                        {
                            continue; // next cell
                        }
                        
                        // The type suggested from the cell text is compared with the column's
                        // declared EtlMetadata.DataTypeId. A mismatch adds a warning naming the
                        // column letter, both type titles and the text.
                        var suggestedDataType = ReportObject.GetSuggestedETLDataType(pageInfo, cell.Text);
                        var definedDataType = pageInfo.Report.Columns.GetItem(cell.Col).EtlMetadata.DataTypeId;

                        if (suggestedDataType != definedDataType)
                        {
                            // Formula cells that name any column without setup metadata are
                            // skipped, since their type cannot be judged.
                            if (cell.Text.StartsWith("=") && EntityColumnsCollection.GetColumnNames(pageInfo, cell.Text, true).ToList().Exists(cn => null == pageInfo.SetupData.Entities.GetColumnMetaData(cn)))
                            {
                                // if we cannot determine the columns involved we don't check data types
                                continue;
                            }
                            var dataTypes = pageInfo.SetupData.GetEtlTargetDbConnect().EtlDataTypes;

                            // An empty declared type is shown as "Null" instead of being looked up
                            // in dataTypes.
                            var definedDataTypeText = !string.IsNullOrEmpty(definedDataType)? dataTypes[definedDataType].Title : "Null";

                            pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.EtlPossibleDataTypeError
                                , new[] { Utilities.IndexToLetter(cell.Col), definedDataTypeText, cell.Text, dataTypes[suggestedDataType].Title }
                                ));
                        }

                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Keeps the first cell holding each id and gives each later cell with the same id a fresh
        /// value from Utilities.GetGuidInt; for ids 5, 5, 7 the second cell is renumbered and 7 is
        /// kept.
        /// </summary>
        private void EnforceCellIdUniqueness()
        {
            var ids = new HashSet<int>();
            foreach (var cell in this)
            {
                if (ids.Contains(cell.Id))
                {
                    // give it new id if already used
                    cell.Id = Utilities.GetGuidInt();
                }
                else
                {
                    ids.Add(cell.Id);
                }
            }
        }

        /// <summary>
        /// Removes each listed cell with List.Remove, which removes the first equal element and
        /// does nothing for one already gone, so a cell listed twice is harmless. Clearing the list
        /// lets Validate reuse it for its second pass.
        /// </summary>
        private void RemoveDeletedCells(List<Cell> deletedCells)
        {
            foreach (var cell in deletedCells)
            {
                Remove(cell);
            }
            deletedCells.Clear();
        }

        /// <summary>
        /// Lets each cell recompute its own type; the collection adds nothing beyond the loop.
        /// </summary>
        public void SetCellTypes()
        {
            foreach (var cell in this)
            {
                cell.SetType();
            }
        }

        /// <summary>
        /// Searches only the rows of the given section, across every report column, and returns the
        /// first cell whose RefString equals the matched text such as "[B3]". References to cells
        /// in other sections give null. Each GetCell call is itself a linear scan of the list.
        /// </summary>
        private Cell FindCellReference(string reference, Section section)
        {
            // search cells in current section
            for (var row = section.StartRowNum; row <= section.EndRowNum; row++)
            {
                for (var col = 0; col < pageInfo.Report.Columns.Count; col++)
                {

                    var cell = GetCell(row, col);

                    if ((cell != null) && cell.RefString.Equals(reference))
                    {
                        return cell;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Inlines references in cell.ExecuteText: each bracketed token naming a formula or data
        /// cell in the same section is replaced by that cell's ExecuteText without a leading '='.
        /// References to other cell types, or to cells not found, are passed over by moving to the
        /// next match. A detected reference loop throws a WrUserMessage carrying the localized loop
        /// message instead.
        /// </summary>
        private void FindAndReplaceReferences(Cell cell, Section section)
        {
            // Matches tokens such as [A1] or [AB12]: letters, then digits, inside square brackets.
            var cellRefExp = new Regex(@"\[[a-zA-Z]+\d+\]");

            if (cell == null)
            {
                return;
            }

            if (ReferenceLoopExists(pageInfo, cell))
            {
                throw new WrUserMessage(pageInfo.LanguageDict.GetInfo("ExecuteCellReferenceLoopErrorMsg", false).Html, WrUserMessageType.Text);
            }

            Match reference = cellRefExp.Match(cell.ExecuteText);
            while (reference.Success)
            {
                string referenceVal = reference.Value;
                Cell c = FindCellReference(referenceVal, section);
                if (c != null)
                {
                    if (c.Type == CellType.Formula || c.Type == CellType.Data)
                    {
                        var replacementString = c.ExecuteText;
                        // Only an '=' at the very start is stripped, so "=B1*2" inlines as "B1*2"
                        // while "x=1" stays unchanged.
                        if (replacementString.IndexOf('=') == 0)
                        {
                            replacementString = replacementString.Substring(1);
                        }

                        // Example: with ExecuteText at 4,900 characters and a 150-character
                        // replacement the sum is 5,050, so the loop ends and the remaining
                        // references stay unexpanded.
                        if (cell.ExecuteText.Length + replacementString.Length >= maxCellLengthForCellReferenceReplacement)
                        {
                            // during the currently loop we may grow cell.ExecuteText without bound, since cell may reference another that references this cell
                            // so return before we blow out memory with an out of control reference loop
                            break;
                        }

                        // Formula cells, summed data cells and cells formatted as AmbiguousFormula
                        // are wrapped in parentheses to keep operator precedence. If A1 holds
                        // "=1+2", "[A1]*3" becomes "(1+2)*3" rather than "1+2*3". String.Replace
                        // swaps every occurrence of the token at once.
                        if (c.Type == CellType.Formula || (c.Type == CellType.Data && c.SumFlag) || c.FormatDataType == Constants.DataType.AmbiguousFormula)
                        {
                            // parenthetical expression to isolate the formula cell contents
                            cell.ExecuteText = cell.ExecuteText.Replace(referenceVal, "(" + replacementString + ")");
                        }
                        else
                        {
                            cell.ExecuteText = cell.ExecuteText.Replace(referenceVal, replacementString);
                        }

                        // Text is kept equal to ExecuteText. Matching restarts from the beginning
                        // because the inlined text may itself contain new references.
                        cell.Text = cell.ExecuteText;
                        reference = cellRefExp.Match(cell.ExecuteText);
                    }
                    else
                    {
                        reference = reference.NextMatch();
                    }
                }
                else
                {
                    reference = reference.NextMatch();
                }
            }
        }

        /// <summary>
        /// Depth-first search from cell through the references in its ExecuteText, looking up
        /// referenced cells in pageInfo.Report.Cells. It returns true when a reference names a cell
        /// already on the current path, so a cell referencing itself returns true at once. Each
        /// recursive call gets a copy of seenNames, so two branches reaching the same cell are not
        /// a loop. If A1 refers to [B1] and [C1], and B1 also refers to [C1], the paths A1-B1-C1
        /// and A1-C1 are each checked with their own set and no loop is found.
        /// </summary>
        private static bool ReferenceLoopExists(PageInfo pageInfo, Cell cell, HashSet<string> seenNames = null)
        {
            if (seenNames == null)
            {
                seenNames = new HashSet<string> { cell.RefString };
            }
            else
            {
                seenNames.Add(cell.RefString);
            }

            var cellRefExp = new Regex(@"\[[a-zA-Z]+\d+\]");

            Match referenceMatch = cellRefExp.Match(cell.ExecuteText);
            var uniqueMatchesInCell = new HashSet<string>();

            while (referenceMatch.Success)
            {
                if (seenNames.Contains(referenceMatch.Value))
                {
                    return true;
                }

                if (uniqueMatchesInCell.Contains(referenceMatch.Value)) // same reference this cell may not be in a loop
                {
                    referenceMatch = referenceMatch.NextMatch();
                    continue;
                }

                uniqueMatchesInCell.Add(referenceMatch.Value);

                var referencedCell = pageInfo.Report.Cells.Find(c => c.RefString == referenceMatch.Value);

                if ((null != referencedCell) && ReferenceLoopExists(pageInfo, referencedCell, new HashSet<string>(seenNames)))
                {
                    return true;
                }

                referenceMatch = referenceMatch.NextMatch();
            }

            return false;
        }

        /// <summary>
        /// Prepares every cell for execution and replaces cellVariableCollection with a new one on
        /// each call. The steps run in a set order: data field and autosum text replacement, cell
        /// reference inlining per section, header aggregation replacement, a hidden Detail section
        /// when TopN needs one, then the variable builders. secondTime is passed to the first step
        /// and also decides the second and third.
        /// </summary>
        public void SetExecutionReady(bool secondTime)
        {
            cellVariableCollection = new CellVariableCollection(pageInfo);
            foreach (var cell in this)
            {
                cell.ReplaceDataFieldAndAutosumText(secondTime);
            }

            // Walks each section's row range over every column, so cells are visited row by row
            // and each is inlined against references in its own section.
            foreach (var section in pageInfo.Report.Sections)
            {
                for (var row = section.StartRowNum; row <= section.EndRowNum; row++)
                {
                    for (var col = 0; col < pageInfo.Report.Columns.Count; col++)
                    {
                        var cell = GetCell(row, col);

                        // don't want to execute this reference replacement for group headers on first run
                        // since after this section processing the session summary report header optimization will find refs to cells in group header
                        // like Sess!A1 to refer to a footer cell, then we wouldn't re-populate the actual formulas in the footer
                        if (secondTime || section.Type != Section.SectionType.GroupHeader 
                            && section.Type != Section.SectionType.ReportHeader
                            || cell == null || !cell.HasCellReferences
                            || cell.Type != CellType.Formula || !AggFunctionParser.IsMatch(pageInfo, cell.ExecuteText)) 
                        {
                            FindAndReplaceReferences(cell, section); // replace references like [A1] with the value of cell A1
                        }
                    }
                }
            }
            
            if (!secondTime)
            {
                HeaderAggregationOptimizer.FindAndReplaceHeaderAggregations(pageInfo, pageInfo.Report);
            }

            // Checked after the header aggregation step, so it sees the sections as they stand at
            // this point.
            var detailSection = pageInfo.Report.Sections.Any(section => section.IsDetail);
            // Support TopN section. 
            // If the template has a TopN section, we need to have a Detail section. 
            // If the template does not have one, we insert an empty Detail section. 
            // This newly inserted Detail section will not be displayed. 
            if (pageInfo.Report.TopNItems.Count > 0
                && pageInfo.Report.TopNItems[0].UseTopNItem // if no subToplevels this worst case retrieval method is used see TopNxmlImporter.UpgradeXmlNode_7_3
                && (!detailSection))
            {
                InsertDetailSection(pageInfo.Report);
            }

            // The parameter, data field, cell reference and widget reference builders share one
            // pass over the cells. Each is finalized and added to cellVariableCollection before
            // the aggregation builder runs, and that builder receives the same collection.
            var parameterBuilder = new CellParameterCollectionBuilder(pageInfo);
            var dataFieldBuilder = new CellDataFieldCollectionBuilder(pageInfo);
            var cellReferenceBuilder = new CellReferenceCollectionBuilder(pageInfo);
            var widgetReferenceBuilder = new WidgetCellReferenceCollectionBuilder(pageInfo);
            var aggFunctionBuilder = new CellAggFunctionCollectionBuilder(pageInfo, cellVariableCollection);
            var linkedReportBuilder = new CellLinkedReportCollectionBuilder(pageInfo, cellVariableCollection);

            foreach (var cell in this)
            {
                cell.SetExecutionReady();
                cell.WidgetVariables = null;
                parameterBuilder.AddVariablesAndPrepare(cell);
                dataFieldBuilder.AddVariablesAndPrepare(cell);
                cellReferenceBuilder.AddVariablesAndPrepare(cell);
                widgetReferenceBuilder.AddVariablesAndPrepare(cell);
            }

            parameterBuilder.FinalizeCollection();
            dataFieldBuilder.FinalizeCollection();
            cellReferenceBuilder.FinalizeCollection();
            widgetReferenceBuilder.FinalizeCollection();

            cellVariableCollection.AddAll(parameterBuilder);
            cellVariableCollection.AddAll(dataFieldBuilder);
            cellVariableCollection.AddAll(cellReferenceBuilder);
            cellVariableCollection.AddAll(widgetReferenceBuilder);
            
            // Aggregation variables are gathered in a separate pass, after the four builders above
            // have been added.
            foreach (var cell in this)
            {
                aggFunctionBuilder.AddVariablesAndPrepare(cell);
            }
            aggFunctionBuilder.FinalizeCollection();
            cellVariableCollection.AddAll(aggFunctionBuilder);
            // Each cell builds its execution formula from the collection holding every variable
            // gathered so far; linked report variables are added only after this loop.
            foreach (var cell in this)
            {
                linkedReportBuilder.AddVariablesAndPrepare(cell);
                cell.CreateExecutionFormula(cellVariableCollection);
            }

            // Changes in ExecutionFormula may add more aggregation calculation. 
            linkedReportBuilder.FinalizeCollection();
            cellVariableCollection.AddAll(linkedReportBuilder);
        }

        /// <summary>
        /// Insert a detail section right before the first Footer section in the template. 
        /// If cells have already been loaded, the insert should be done on the Sections collection after load cells. 
        /// </summary>
        /// <param name="report"></param>
        private void InsertDetailSection(Report report)
        {
            // Places a suppressed Detail row at the index of the first row whose SectionType is a
            // footer or section repeat text type, or after the last row when there is none. With
            // rows 0 to 4 and the first "Page Footer" at 3, the new row takes index 3 and the
            // footer moves to 4.
            int? footerRow = null;
            Row row = new Row(pageInfo);
            row.SectionType = "Detail";
            row.SuppressFlag = true;

            // Find the first footer, if exist. 
            for (int i = 0; i < report.Rows.Count; i++)
            {
                Row r = report.Rows[i];
                if (r.SectionType == "Footer"
                    || r.SectionType == "Page Footer"
                    || r.SectionType == "Report Footer"
                    || r.SectionType == "SectionRepeatHeaderTxt"
                    || r.SectionType == "SectionRepeatFooterTxt")
                {
                    footerRow = i;
                    break;
                }
            }

            if (!footerRow.HasValue)
            {
                // If there is no footer section, insert the new Detail at the end of the template. 
                footerRow = report.Rows.Count;
            }

            // Cell references are adjusted with the insertion index before the row is inserted.
            // Sections are rebuilt afterwards so the new row belongs to a section.
            HeaderAggregationOptimizer.IncrementCellRefs(pageInfo, pageInfo.Report.Cells, footerRow.Value);
            report.Rows.Insert(footerRow.Value, row);
            report.RecreateSections();
        }

        /// <summary>
        /// Null until SetExecutionReady runs; each later call replaces it with a new collection.
        /// </summary>
        public CellVariableCollection CellVariableCollection {
            get {
                return cellVariableCollection;
            }
        }

        /// <summary>
        /// Linear scan returning the first cell whose top-left position is exactly (row, col). A
        /// position covered only by another cell's span gives null.
        /// </summary>
        public Cell GetCell(int row, int col)
        {
            foreach (var cell in this)
            {
                if (cell.Row == row && cell.Col == col)
                {
                    return cell;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first cell with the id; ids are unique only after Validate has run
        /// EnforceCellIdUniqueness.
        /// </summary>
        public Cell GetCellById(int id)
        {
            foreach (var cell in this)
            {
                if (cell.Id == id)
                {
                    return cell;
                }
            }
            return null;
        }

        /// <summary>
        /// Passing -1 returns the first cell without a widget, since LoadData sets -1 for those.
        /// </summary>
        public Cell GetCellByWidgetId(int id)
        {
            foreach (var cell in this)
            {
                if (cell.WidgetId == id)
                {
                    return cell;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a new collection holding the same Cell objects and pageInfo, so changes to those
        /// cells show in both collections.
        /// </summary>
        public ReportCellCollection GetCellsByColumn(int colIdx)
        {
            var cells = new ReportCellCollection(pageInfo);
            foreach (var cell in this)
            {
                if (cell.Col == colIdx)
                {
                    cells.Add(cell);
                }
            }
            return cells;
        }

        public ReportCellCollection GetCellsByRow(int rowIdx)
        {
            var cells = new ReportCellCollection(pageInfo);
            foreach (var cell in this)
            {
                if (cell.Row == rowIdx)
                {
                    cells.Add(cell);
                }
            }
            return cells;
        }

        /// <summary>
        /// Removes the cells that start in that row. The i-- keeps the index on the element that
        /// slid into the removed slot, so two adjacent matches are both removed. Other cells keep
        /// their Row values.
        /// </summary>
        public void RemoveRow(int rowIdx)
        {
            for (var i = 0; i < Count; i++)
            {
                if (this[i].Row == rowIdx)
                {
                    RemoveAt(i--);
                }
            }            
        }

        /// <summary>
        /// Appends one row per cell to the "cell" table and lets each cell's style, format, linked
        /// report data, conditionals and action items write their own columns and child tables. The
        /// loop runs over a copy of the list. Values at their defaults are left unwritten: default
        /// spans, false flags, WidgetId -1, and CrossTabId on non-control cells.
        /// </summary>
        public void SaveData(DataSet ds, bool forceEmbeddedImages)
        {
            var table = ds.Tables["cell"];
            var condTable = ds.Tables["conditional"];
            var actionTable = ds.Tables["action_item"];
            var linkedFieldTable = ds.Tables["linked_field"];

            foreach (var cell in this.ToList())
            {
                if (cell.Format.PageInfo == null)
                {
                    cell.Format.PageInfo = pageInfo; // Re-vaidate so we can save to the ace database in ETL mode
                }

                var row = table.NewRow();
                // The row is added to the table before its fields are filled.
                table.Rows.Add(row);

                row["id"] = cell.Id;
                row["cell_text"] = cell.SaveText;
                row["cell_type"] = cell.SaveTypeStr;

                // With forceEmbeddedImages, TempImage cells are saved as embedded images when
                // CreateEmbeddedImage returns markup, or else as text naming the image file. Only
                // the saved row changes, not the cell.
                if(forceEmbeddedImages){
                    if (cell.Type == CellType.TempImage)
                    {
                        string imageEmbeddedHtml = cell.CreateEmbeddedImage();

                        if (imageEmbeddedHtml != null) // successfully created embedded image string
                        {
                            row["cell_type"] = CellType.EmbeddedImage; // save embedded image into db
                            row["cell_text"] = imageEmbeddedHtml;
                        }
                        else
                        {
                            string imageFileName = cell.GetImageFn();

                            row["cell_type"] = CellType.Text; // save as text to tell them the file name so they can remove it or fix the file location!!!
                            row["cell_text"] = "Error loading image: " + imageFileName;
                        }
                    }
                }
               
                cell.Style.Save(row);
                cell.Format.Save(row);

                row["cell_row"] = cell.Row;
                row["cell_col"] = cell.Col;

                if (cell.WidgetId != -1) // can't change primary key, so keep using chart_id and map_id here, but now Cell loads them back into the general widget_id variable
                {
                    row["widget_id"] = cell.WidgetId;
                }

                if (cell.CrossTabFlag)
                {
                    row["crosstab"] = true;
                    // crosstab_id is written only for the control cell; the other cells of the
                    // cross tab read back as -1 in LoadData.
                    if (cell.IsCrossTabControl)
                    {
                        row["crosstab_id"] = cell.CrossTabId;
                    }
                }

                // Column span and row span should be DBNULL for non-merged cells
                if (cell.RowSpan != Cell.DefaultRowSpan)
                {
                    row["cell_rowspan"] = cell.RowSpan;
                }

                if (cell.ColSpan != Cell.DefaultColSpan)
                {
                    row["cell_colspan"] = cell.ColSpan;
                }

                if (cell.SuppressDuplicatesFlag)
                {
                    row["suppress_duplicates_flag"] = cell.SuppressDuplicatesFlag;
                }

                if (cell.WrapTextFlag)
                {
                    row["wrap_text_flag"] = cell.WrapTextFlag;
                }

                if (cell.SumFlag)
                {
                    row["sum_flag"] = cell.SumFlag;
                }

                cell.LinkedReportData.SaveData(row, linkedFieldTable);
                cell.Conditionals.SaveData(row, condTable);
                cell.ActionItems.SaveData(row, actionTable);
            }
        }

        /// <summary>
        /// Lets each cell add its parameters to the given collection, in list order.
        /// </summary>
        public void GetParameters(ReportParameterCollection parameters)
        {
            foreach (var cell in this)
            {
                cell.GetParameters(parameters);
            }
        }

        /// <summary>
        /// False when any cell is a widget cell; true otherwise, including for an empty collection.
        /// </summary>
        public bool CanGroupBy
        {
            get
            {
                foreach (var cell in this)
                {
                    if (cell.Type == CellType.Widget)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Holds whichever cell a caller sets. Nothing in this class sets or reads it apart from
        /// this property.
        /// </summary>
        public Cell CurrentExecuteCell
        {
            get { return currentExecuteCell; }
            set { currentExecuteCell = value; }
        }
    }
}
