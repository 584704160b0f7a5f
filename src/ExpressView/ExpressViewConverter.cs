/*
 * Builds an advanced Report from an ExpressView definition. ConvertToAdvancedReport drives the
 * work in a fixed order: it may flatten groups into leading columns, copies output settings,
 * collects entities and join pathways, and adds filters, sorts, an optional chart widget and top-N
 * settings. It then lays out columns and appends rows from top to bottom, counting rowIndex as it
 * goes. Row builders create cells and, when a chart widget exists, call
 * UpdateChartWidgetCellReferences to swap the chart's field positions for real cell ids, so
 * AddChart must run before any row is built. ConvertForScheduler derives the options from export
 * settings and calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.ExpressView
{
    /// <summary>
    /// Every member is static; the logger and UseDetailLogging are the only fields, and both are
    /// shared by every conversion running in the process.
    /// </summary>
    public static class ExpressViewConverter
    {
        /// <summary>
        /// Receives the entity-tracing Debug messages, each prefixed with the bracketed tag, and
        /// only when UseDetailLogging is true.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Recomputed at the start of every TryAddEntity call from the setup's custom code, and
        /// read by the Debug statements in AddReportEntitiesAndJoins.
        /// </summary>
        private static bool UseDetailLogging = false;

        /// <summary>
        /// Adds one setup entity to the report, looked up by id when getById is true and by name
        /// otherwise (TryAddEntitiesToReport passes names). It is called once per field reference,
        /// so the same entity arrives many times and repeats are ignored. An entity missing from
        /// the setup throws WrEntityNotFoundException. The added entity is a clone whose Category
        /// is replaced when singleCategoryId is given.
        /// </summary>
        private static void TryAddEntity(PageInfo pageInfo, Report report, string entityId, bool getById = true, string singleCategoryId = null)
        {
            // Case-insensitive comparison of the setup's custom code against the marker value;
            // CustomCode must be non-null or ToLower throws.
            UseDetailLogging = pageInfo.SetupData.General.CustomCode.ToLower() == "evcvrt";

            // Don't add the entity if it's already there
            if (report.Entities.GetEntity(entityId, getById, false) != null)
            {
                // Keeps report entities distinct: a column, a group field and a filter on the same
                // entity all call here, and only the first call adds it.
                return;
            }

            // Don't add if it doesn't exist
            Entity setupEntity = pageInfo.SetupData.Entities.GetEntity(entityId, getById, false);

            if (setupEntity == null)
            {
                // No code in this converter catches this, so one field reference to an unknown
                // entity stops the whole report from being built.
                throw new Common.WrEntityNotFoundException(entityId);
            }

            // A clone is added so that later changes to the report entity do not touch the setup
            // data. The single category is set on the clone only.
            Entity reportEntity = setupEntity.Clone();
            if (singleCategoryId != null)
            {
                reportEntity.Category = singleCategoryId;
            }

            report.Entities.Add(reportEntity);
        }

        /// <summary>
        /// Collects every entity the ExpressView touches and then works out how they join. The
        /// entity is the text before the first '.', so a field 'Orders.Total' adds entity 'Orders';
        /// formula texts are scanned with DataFieldRegex and each match is handled the same way.
        /// Sources are, in order, columns, group fields, static filters, dynamic filters and
        /// dashboard visualization filters. After that, optional extra entities are added, joins
        /// are registered, and a join pathway is computed; WrNoJoinPathFoundException is thrown
        /// when none exists.
        /// </summary>
        private static void AddReportEntitiesAndJoins(PageInfo pageInfo, ExpressView expressView, Report advancedReport, List<Reports.SerializableFilter> dashboardVizFilters, List<Reports.ReportDynamicFilter> dynamicFilters, List<string> newEntitiesNames)
        {
            // Entities in fields and group fields
            foreach (ExpressViewColumn f in expressView.Columns)
            {
                // We don't do anything for any blank columns
                if (!f.IsBlank)
                {
                    if (f.IsFormula)
                    {
                        // The formula as it stands is not in a state to be inserted into a report, it uses aliases
                        // Convert it first and then add the entities
                        MatchCollection matches = EntityColumnsCollection.DataFieldRegex.Matches(f.ColumnText);
                        // Only matches that resolve to a setup column after ConvertIdToAlias are
                        // used; any other text the pattern picks up is skipped instead of reaching
                        // TryAddEntity and its exception.
                        foreach (Match m in matches)
                        {
                            // It's possible that there is a warning that was added in place of a field
                            if (pageInfo.SetupData.Entities.GetColumn(Common.Utilities.ConvertIdToAlias(pageInfo, m.Value), false) != null)
                            {
                                if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Formula Entity " + m.Value);
                                // Split('.')[0] returns the whole text when there is no dot, so a
                                // match without a dot is passed on as an entity id unchanged.
                                TryAddEntity(pageInfo, advancedReport, m.Value.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                            }
                        }
                    }
                    else
                    {
                        if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Field Entity " + f.ColumnText);
                        // Non-formula column text is used as stored; no alias conversion happens
                        // before the split.
                        TryAddEntity(pageInfo, advancedReport, f.ColumnText.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                    }
                }
            }

            // Group fields have no IsBlank check, and their formula matches are not checked
            // against setup columns, so every match here must name an existing entity.
            for (int i = 0; i < expressView.GroupByFields.Count; i++)
            {
                ExpressViewGroupByField f = expressView.GroupByFields[i];
                if (f.IsFormula)
                {
                    MatchCollection matches = EntityColumnsCollection.DataFieldRegex.Matches(f.BreakText);
                    foreach (Match m in matches)
                    {
                        if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Group Match Entity " + m.Value);
                        TryAddEntity(pageInfo, advancedReport, m.Value.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                    }
                }
                else
                {
                    if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Group Entity " + f.BreakText);                    
                    TryAddEntity(pageInfo, advancedReport, f.BreakText.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                }
            }

            // Entities in filters
            foreach (ExpressViewFilter f in expressView.AllFilters.Concat(expressView.AnyFilters).ToList())
            {
                // A leading '=' marks a formula filter, and each matched field is converted from
                // alias to id before its entity part is taken. Plain filter text in the else
                // branch is split with no conversion.
                if (f.FilterText.StartsWith("="))
                {
                    MatchCollection matches = EntityColumnsCollection.DataFieldRegex.Matches(f.FilterText);
                    foreach (Match m in matches)
                    {
                        string fieldName = Common.Utilities.ConvertAliasToId(pageInfo, m.Value);
                        if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Interactive Filters Entity " + fieldName);
                        // '{' <db_column>'.'<field_name> = <text_string> , ...,  <text_string> '}'
                        TryAddEntity(pageInfo, advancedReport, fieldName.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                    }
                }
                else
                {
                    if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding All Filters Entity " + f.FilterText);                    
                    TryAddEntity(pageInfo, advancedReport, f.FilterText.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                }
            }

            // Entities in dynamic filters
            foreach (ReportDynamicFilter f in dynamicFilters)
            {
                // Dynamic filters differ from the static ones in one respect: the plain,
                // non-formula text is also passed through ConvertAliasToId before the split.
                if (f.Text.StartsWith("="))
                {
                    MatchCollection matches = EntityColumnsCollection.DataFieldRegex.Matches(f.Text);

                    foreach (Match m in matches)
                    {
                        string fieldName = Common.Utilities.ConvertAliasToId(pageInfo, m.Value);
                        if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Interactive Filters Entity " + fieldName);
                        // '{' <db_column>'.'<field_name> = <text_string> , ...,  <text_string> '}'
                        TryAddEntity(pageInfo, advancedReport, fieldName.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                    }
                }
                else
                {
                    if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Interactive Filters Entity " + f.Text);                    
                    string fieldName = Common.Utilities.ConvertAliasToId(pageInfo, f.Text);
                    TryAddEntity(pageInfo, advancedReport, fieldName.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
                }
            }

            // Entities in Dashboard Visualization advanced filter template
            foreach (Reports.SerializableFilter f in dashboardVizFilters)
            {
                // Early versions put the column in the filter name instead of the filter text, so accommodate for that
                if (string.IsNullOrEmpty(f.FilterText) && !string.IsNullOrEmpty(f.Name))
                {
                    // Writes back into the caller's filter object, so AddFilters, which later
                    // receives the same list, also builds its filter from the updated text.
                    f.FilterText = f.Name;
                }

                if (UseDetailLogging) logger.Debug("[evcvrt] Try Adding Dashboard Visualization Advanced Filters Entity " + f.FilterText);
                // <text_string> IS <list>
                // ..where <text_string> starts as <db_column(entityId)>'.'<field_name(columnId)> can be preceded by the '(' character
                TryAddEntity(pageInfo, advancedReport, f.FilterText.Split('.')[0], singleCategoryId: expressView.SingleCategoryId);
            }

            // entityJoinGraph is needed for TryAddEntitiesToReport
            string singleCategoryName = expressView.SingleCategoryId == null ? null : pageInfo.SetupData.Categories.GetName(expressView.SingleCategoryId);
            // The graph is limited by the single category's name, not its id. It is shared by the
            // extra-entity step and the Standard join algorithm below.
            Graph<Join> entityJoinGraph = ReportJoinCollection.GenerateEntityJoinGraph(pageInfo, singleCategoryName);
            // A null list skips the extra-entity step entirely; an empty list still builds the
            // distance matrix but adds nothing.
            if (newEntitiesNames != null)
            {
                // Snapshot of the entity names gathered so far, taken before any extra entity is
                // added, so each candidate is tested only against these.
                List<string> beginningEntitiesNames = new List<string>();
                foreach (Entity en in advancedReport.Entities)
                {
                    beginningEntitiesNames.Add(en.Name);
                }
                TryAddEntitiesToReport(pageInfo, advancedReport, entityJoinGraph, beginningEntitiesNames, newEntitiesNames);
            }

            // Joins
            advancedReport.Joins = expressView.ReportJoins;

            // Add or update joins based on expressview information
            foreach (Join j in advancedReport.Joins)
            {
                // Every report join missing from the setup is appended to
                // pageInfo.SetupData.Joins, so the setup's join list grows as a side effect of
                // conversion.
                if (pageInfo.SetupData.Joins.GetItem(j) == null)
                {
                    pageInfo.SetupData.Joins.Add(j);
                }
            }

            ReportJoinCollection joinPathways;
            // Standard reuses the graph built above; any other setting calls the older pathway
            // search, which takes the category name instead.
            if (pageInfo.SetupData.General.ExpressviewJoinAlgorithm == wrExpressViewJoinAlgorithm.Standard)
            {
                joinPathways = ReportJoinCollection.GetJoinPathway(pageInfo, advancedReport.Entities, entityJoinGraph);
            }
            else
            {
                joinPathways = ReportJoinCollection.GetJoinPathwayOld(pageInfo, advancedReport.Entities, singleCategoryName);
            }

            // A null result aborts the conversion with WrNoJoinPathFoundException before any
            // filter, row or cell has been added.
            if (joinPathways == null)
            {
                throw new Common.WrNoJoinPathFoundException();
            }

            // Merges the computed pathway into the report after the ExpressView's own joins were
            // assigned above.
            advancedReport.IntegrateJoins(joinPathways);
        }

        /// <summary>
        /// Adds each name from newEntitiesNames that is not already counted and can reach at least
        /// one existing entity in the join graph. The distance matrix is built once over
        /// expressViewEntitiesNames, and that list is never extended, so entities added here do not
        /// make other candidates joinable. Entities are added by name (getById false) and without a
        /// single-category override.
        /// </summary>
        private static void TryAddEntitiesToReport(PageInfo pageInfo, Report advReport, Graph<Join> entityJoinGraph, List<string> expressViewEntitiesNames, List<string> newEntitiesNames)
        {
            int[,] pathMatrix;

            // Builds a complete distance graph of the expressview entities
            Graph<Join>.GetCompleteDistanceGraph(entityJoinGraph, expressViewEntitiesNames, out pathMatrix);

            // Try adding additional entities that are joinable with the entities in the expressview
            foreach (string entityName in newEntitiesNames)
            {
                // Names already counted are skipped; TryAddEntity would ignore them anyway, but
                // this avoids the path search.
                if (!expressViewEntitiesNames.Contains(entityName)) // only check if the entity is new
                {
                    if (IsEntityJoinable(pageInfo, entityJoinGraph, pathMatrix, expressViewEntitiesNames, entityName))
                    {
                        TryAddEntity(pageInfo, advReport, entityName, false);
                    }
                }
            }
        }

        // returns true if the entity given by entityName can be joined to a least one entity from expressViewEntitiesNames
        private static bool IsEntityJoinable(PageInfo pageInfo, Graph<Join> entityJoinGraph, int[,] pathMatrix, List<string> expressViewEntitiesNames, string entityName)
        {
            // With one existing entity the matrix is bypassed and a direct shortest-path search is
            // used, where an empty path means unreachable. With several, the precomputed matrix is
            // consulted, where a distance of -1 means no path. An empty list falls through to
            // false.
            if (expressViewEntitiesNames.Count == 1)
            {
                var path = Graph<Join>.GetShortestPath(expressViewEntitiesNames[0], entityName, entityJoinGraph);
                if (path.Count != 0)
                {
                    return true;
                }
            }
            else
            {
                foreach (string entityName2 in expressViewEntitiesNames)
                {
                    int distance = -1;
                    // The out parameter replaces the -1 set above; the first existing entity with
                    // any path ends the search with true.
                    Graph<Join>.GetPathFromMatrix(pathMatrix, entityJoinGraph, entityName2, entityName, out distance);
                    if (distance != -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the title cell of the page-header row that ConvertToAdvancedReport already added.
        /// Its span follows the column layout built there. With indentation and groups it is 2 per
        /// column plus groups-1 offset columns, so 3 columns and 2 groups give 3*2+2-1 = 7. With
        /// indentation and no groups it is 2*3 = 6. Without indentation it is just the 3 columns.
        /// </summary>
        private static void AddPageHeaderRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, bool addGroupIndentations)
        {
            // The page header
            Cell pageHeaderTextCell = new Cell(pageInfo);
            // The cell is registered with the report before its properties are set; every cell in
            // this class follows the same add-then-configure order.
            advancedReport.Cells.Add(pageHeaderTextCell);
            pageHeaderTextCell.Text = expressView.BaseName;
            pageHeaderTextCell.Type = CellType.Text;

            // Book: 2 spans for each column (value and subtotal and the extra span for the header and its complement blank)
            // Book-Grouping: 2 spans for the column and 1 for group subtotals to keep things aligned better
            // Flattened: 2 spans for the column and 1 for group subtotals to keep things aligned better (the only previous-formatting difference)
            if (addGroupIndentations)
            {
                pageHeaderTextCell.ColSpan = expressView.GroupByFields.Count > 0 ? expressView.Columns.Count * 2 + expressView.GroupByFields.Count - 1 : 2 * expressView.Columns.Count;
            }
            else
            {
                pageHeaderTextCell.ColSpan = expressView.Columns.Count(); 
            }

            pageHeaderTextCell.Row = rowIndex;
            pageHeaderTextCell.Col = 0;

            pageHeaderTextCell.Style.Bold = true;
            pageHeaderTextCell.Style.HorizontalAlign = wrHorizontalAlign.Center;
            pageHeaderTextCell.Style.Size = 14;
        }

        /// <summary>
        /// Places empty text cells in columns 0 to indentationCount-1 of the row. Callers pass
        /// GroupByFields.Count - 1, which is -1 without groups, and the loop then adds nothing.
        /// </summary>
        private static void AddBlankIndentationCells(PageInfo pageInfo, Report advancedReport, int rowIndex, int indentationCount)
        {
            for (int i = 0; i < indentationCount; ++i)
            {
                Cell tempCell = new Cell(pageInfo);
                advancedReport.Cells.Add(tempCell);
                tempCell.Type = CellType.Text;
                tempCell.Row = rowIndex;
                tempCell.Col = i;
            }
        }

        /// <summary>
        /// Adds a repeating header row for one group level. With indentation, level i gets i blank
        /// cells and its title starts at column i, spanning the rest. For 2 groups and 3 columns
        /// the report has 7 columns, so level 0 starts at 0 spanning 7 and level 1 starts at 1
        /// spanning 6. Without indentation the title spans the ExpressView column count from column
        /// 0.
        /// </summary>
        private static void AddGroupHeaderRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, int groupByFieldIndex, bool useInvariantDataFormats, bool addGroupIndentations)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            string groupName = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.GroupByFields[groupByFieldIndex].BreakText);
            tempRow.SectionType = "Header";
            tempRow.GroupBreakName = groupName;
            tempRow.RepeatFlag = true;

            // The row is suppressed when a chart fills the whole view; the other row builders use
            // the same test.
            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart)
            {
                tempRow.SuppressFlag = true;
            }

            int startCol = 0;
            int spanAmount = expressView.Columns.Count;

            // Give Grouping workbooks a little room for indentations
            // This is an additional set of conditions we check so we don't risk changing an earlier set of code
            if (addGroupIndentations)
            {
                AddBlankIndentationCells(pageInfo, advancedReport, rowIndex, groupByFieldIndex);
                startCol = groupByFieldIndex;
                spanAmount = advancedReport.Columns.Count - groupByFieldIndex;
            }

            Cell groupHeaderTextCell = new Cell(pageInfo);
            advancedReport.Cells.Add(groupHeaderTextCell);

            // Update any chart cell references
            if (advancedReport.Widgets.Count > 0)
            {
                // Runs after the cell is added, so its Id can replace any chart label field tied
                // to this group level (isFieldFromDetail false, index equal to the level).
                UpdateChartWidgetCellReferences(pageInfo, expressView, advancedReport, false, groupByFieldIndex, groupHeaderTextCell, groupName, ExpressViewChartUpdateOption.ValuesAndLabels);
            }

            groupHeaderTextCell.Text = groupName;
            // Group fields whose alias text starts with '=' are formulas; everything else is a
            // data reference.
            if (groupName.StartsWith("="))
            {
                groupHeaderTextCell.Type = CellType.Formula;
            }
            else
            {
                groupHeaderTextCell.Type = CellType.Data;
            }

            groupHeaderTextCell.Row = rowIndex;
            groupHeaderTextCell.Col = startCol;
            groupHeaderTextCell.ColSpan = spanAmount;

            // Format lists are indexed by group level, so both GroupHeaderFormats lists need an
            // entry for every group.
            groupHeaderTextCell = AddCellFormatting(groupHeaderTextCell, expressView.Formatting.GroupHeaderFormats[groupByFieldIndex]);
            groupHeaderTextCell = AddDataFormatting(groupHeaderTextCell, expressView.DataFormatting.GroupHeaderFormats[groupByFieldIndex], useInvariantDataFormats);
        }

        /// <summary>
        /// Adds a column-title row, in the report header when groupByField is null and otherwise as
        /// a repeating header of that group. Each title is FormulaTitle when set, else the column
        /// name from the alias, or the quoted alias text for formulas. With indentation, each title
        /// sits on its column's indent slot at 2*i+groups-1 (2*i without groups) and spans 2,
        /// covering the indent and value columns. Otherwise it sits at column i with span 1.
        /// </summary>
        private static void AddColumnTitlesRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, string groupByField, int flattenGroupOffset, bool addGroupIndentations)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            if (groupByField != null)
            {
                tempRow.SectionType = "Header";
                tempRow.GroupBreakName = groupByField;
                tempRow.RepeatFlag = true;
            }
            else
            {
                tempRow.SectionType = "Report Header";
            }

            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart)
            {
                tempRow.SuppressFlag = true;
            }

            int columnSpan = 1;
            if (addGroupIndentations)
            {
                // The groups-1 blank cells fill the narrow offset columns that are added once per
                // grouping after the first.
                AddBlankIndentationCells(pageInfo, advancedReport, rowIndex, expressView.GroupByFields.Count - 1);
                columnSpan = 2;
            }

            for (int i = 0; i < expressView.Columns.Count(); i++)
            {
                Cell pageTitleCell = new Cell(pageInfo);
                advancedReport.Cells.Add(pageTitleCell);

                // flattenGroupOffset is used to vertically match columns of the report rows with the header formatting
                // for example if there is one group, the detail formatting sections will be at [1] instead of [0]
                int j = i - flattenGroupOffset;

                string columnDisplayName = !expressView.Columns[i].IsFormula ? Common.Utilities.GetColumnName(Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText)) : string.Format("\"{0}\"", Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText));     

                // When groups were flattened, the first flattenGroupOffset columns are former
                // group fields without a header format of their own, so they borrow format 0. With
                // one flattened group, column 0 has j = -1 and column 1 has j = 0, and both use
                // format 0.
                if (j >= 0)
                {
                    if(!string.IsNullOrEmpty(expressView.Columns[i].FormulaTitle))
                    {
                        pageTitleCell.Text = expressView.Columns[i].FormulaTitle;
                    }
                    else
                    {
                        pageTitleCell.Text = columnDisplayName;
                    }
                    pageTitleCell = AddCellFormatting(pageTitleCell, expressView.Formatting.ColumnHeaderFormats[j]);
                }
                else
                {
                    // Formatting for page header columns
                    pageTitleCell = AddCellFormatting(pageTitleCell, expressView.Formatting.ColumnHeaderFormats[0]);
                    if (!string.IsNullOrEmpty(expressView.Columns[i].FormulaTitle))
                    {
                        pageTitleCell.Text = expressView.Columns[i].FormulaTitle;
                    }
                    else
                    {
                        pageTitleCell.Text = columnDisplayName;
                    }
                }

                pageTitleCell.Type = CellType.Text;
                pageTitleCell.Row = rowIndex;

                if (addGroupIndentations)
                {
                    // With 2 groups, column 0 starts at 1 and covers columns 1-2, and column 1
                    // starts at 3; with no groups, column i starts at 2*i.
                    pageTitleCell.Col = expressView.GroupByFields.Count > 0 ? 2 * i + expressView.GroupByFields.Count - 1 : 2 * i;
                }
                else
                {
                    pageTitleCell.Col = i;
                }
                
                pageTitleCell.ColSpan = columnSpan;
            }
        }

        /// <summary>
        /// Fills the detail row that ConvertToAdvancedReport created, one cell per ExpressView
        /// column. Blank columns become empty text cells, formulas become formula cells and the
        /// rest become data cells. Cell formatting uses the offset index j because FlattenGroups
        /// prepends entries only to the data-format DetailFormats list, which is why data
        /// formatting uses i directly.
        /// </summary>
        private static void AddDetailRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, int flattenGroupOffset, bool useInvariantDataFormats, bool addGroupIndentations)
        {
            int columnSpan = 1;
            if (addGroupIndentations)
            {
                AddBlankIndentationCells(pageInfo, advancedReport, rowIndex, expressView.GroupByFields.Count - 1);
                columnSpan = 2;
            }

            for (int i = 0; i < expressView.Columns.Count; i++)
            {
                Cell detailCell = new Cell(pageInfo);
                advancedReport.Cells.Add(detailCell);

                // Update any chart cell references
                if (advancedReport.Widgets.Count > 0)
                {
                    // Detail cells replace chart fields flagged as detail fields at this column
                    // index whose group converts to an empty string.
                    UpdateChartWidgetCellReferences(pageInfo, expressView, advancedReport, true, i, detailCell, "", ExpressViewChartUpdateOption.ValuesAndLabels);
                }

                detailCell.Text = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText);
                if (expressView.Columns[i].IsFormula)
                {
                    detailCell.Type = CellType.Formula;
                }
                else if (expressView.Columns[i].IsBlank)
                {
                    detailCell.Type = CellType.Text;
                }
                else
                {
                    detailCell.Type = CellType.Data;
                }

                detailCell.Row = rowIndex;
                if (addGroupIndentations)
                {
                    detailCell.Col = expressView.GroupByFields.Count > 0 ? 2 * i + expressView.GroupByFields.Count - 1 : 2 * i;
                }
                else
                {
                    detailCell.Col = i;
                }
                
                detailCell.ColSpan = columnSpan;

                // flattenGroupOffset is used to vertically match columns of the report rows with the header formatting
                // for example if there is one group, the detail formatting sections will be at [1] instead of [0]
                int j = i - flattenGroupOffset;
                if (j >= 0)
                {
                    detailCell = AddCellFormatting(detailCell, expressView.Formatting.DetailFormats[j]);
                }
                // Applied after the cell format, so the cell carries the data format for column i;
                // the background color set by the cell format is then cleared.
                detailCell = AddDataFormatting(detailCell, expressView.DataFormatting.DetailFormats[i], useInvariantDataFormats);
                // Detail cells shouldn't have a background color
                detailCell.Style.BackgroundColor = "";
            }
        }

        /// <summary>
        /// Decides whether a footer aggregate must be left blank when aggregation runs in the
        /// database. It never blanks when detail rows are included or database aggregation is off.
        /// Otherwise it blanks a DistinctCount override that differs from the column's own type, an
        /// Average override on an outer group level, and any type (the override, else the column's)
        /// that the data type does not allow. Example: detail rows off, database aggregation on,
        /// column Sum, override Average on an outer group gives true.
        /// </summary>
        private static bool ShouldDisableForAggregatesInDatabase(PageInfo pageInfo, bool includeDetailRows, ExpressViewColumn column, int dataType, bool isOuterGroup, CellAggFunction.AggMethod? aggType = null)
        {
            if (includeDetailRows == true || !pageInfo.SetupData.General.IsAggregateAndGroupInDatabase)
            {
                return false;
            }

            // With no override, aggType is null, which differs from column.AggType but never
            // equals DistinctCount or Average, so only the allowed-type check can apply.
            if (aggType != column.AggType && aggType == CellAggFunction.AggMethod.DistinctCount)
            {
                return true;
            }
            if ((aggType != column.AggType && aggType == CellAggFunction.AggMethod.Average) && isOuterGroup)
            {
                return true;
            }

            List<CellAggFunction.AggMethod> typeList = Common.Constants.DataType.GetAllowedAggTypes(dataType);
            if (!typeList.Contains(aggType.HasValue ? aggType.Value : column.AggType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when every column, blank ones included, has AggType None; an empty column list also
        /// gives true.
        /// </summary>
        private static bool HasAllAggNoneDataFields(ExpressView expressView)
        {
            foreach (var col in expressView.Columns)
            {
                if (col.AggType != CellAggFunction.AggMethod.None)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds one footer row for a group level, with one aggregate per column; aggType, when set,
        /// overrides every column's own aggregate. The grouped export layout applies when
        /// isConvertingOrExporting (which ConvertToAdvancedReport feeds with replaceAggType) is set
        /// and groups are not flattened. In that layout each column gets a label cell on its indent
        /// slot 2*i+groups-1 and its value at 2*i+groups; with 2 groups, column 1 has its label at
        /// 3 and its value at 4. Otherwise the value sits at column i.
        /// </summary>
        private static void AddGroupFooterRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, int detailRowIndex, int groupIndex, bool updateChart, bool useInvariantDataFormats, bool isConvertingOrExporting, bool flattenGroups, CellAggFunction.AggMethod? aggType = null)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SectionType = "Footer";
            string groupBreakName = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.GroupByFields[groupIndex].BreakText);
            tempRow.GroupBreakName = groupBreakName;
            // For book workbooks, we don't want to repeat these rows
            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart || 
                HasAllAggNoneDataFields(expressView) && isConvertingOrExporting)
            {
                // The row is also suppressed in single-aggregate exports where every column has
                // AggType None.
                tempRow.SuppressFlag = true;
            }

            // Add blank indentation cells for grouped workbook exports, because the cells will take the place of the detail columns
            if (isConvertingOrExporting && !flattenGroups)
            {
                AddBlankIndentationCells(pageInfo, advancedReport, rowIndex, expressView.GroupByFields.Count - 1);
            }

            for (int i = 0; i < expressView.Columns.Count; ++i)
            {
                ExpressViewColumn column = expressView.Columns[i];
                int colIndex = isConvertingOrExporting && !flattenGroups ? 2 * i + expressView.GroupByFields.Count -1 : i;

                Cell lastCell = advancedReport.Cells.GetCell(detailRowIndex, colIndex);

                string aggText = CellAggFunction.GetAggMethodNameFromEnum(aggType.HasValue ? aggType.Value : column.AggType);
                int dataType = 0;
                if (expressView.Columns[i].IsFormula)
                {
                    // Formula columns use the fixed data type 4 and blank columns keep 0. Other
                    // columns take FormatDataType from the setup column, which must exist, or the
                    // null result from GetColumn throws on this line.
                    dataType = 4;
                }
                else if (!expressView.Columns[i].IsBlank)
                {
                    dataType = pageInfo.SetupData.Entities.GetColumn(Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText), false).FormatDataType;
                }
                int colIndex2 = isConvertingOrExporting && !flattenGroups ? 2 * i + expressView.GroupByFields.Count : i;

                // If the footer is generated for the aggType display option then place a label in the correct cell
                if (isConvertingOrExporting && !flattenGroups)
                {
                    Cell cell2 = new Cell(pageInfo);
                    advancedReport.Cells.Add(cell2);
                    // The label is empty for 'aggnone'; otherwise it is the aggregate's
                    // description followed by a colon.
                    if (aggText == "aggnone")
                    {
                        cell2.Text = "";
                    }
                    else
                    {
                        cell2.Text = string.Format("{0}:", CellAggFunction.GetAggDescription(aggText));
                    }
                    cell2.Type = CellType.Text;
                    cell2.Style.Size = 11;
                    cell2 = AddCellFormatting(cell2, expressView.Formatting.GroupFooterFormats[groupIndex][i]);
                    cell2.Row = rowIndex;
                    cell2.Col = 2 * i + expressView.GroupByFields.Count - 1;
                }

                Cell cell = new Cell(pageInfo);
                advancedReport.Cells.Add(cell);

                // Update any chart cell references
                if (updateChart && advancedReport.Widgets.Count > 0)
                {
                    // Runs before the text is set, so this cell's Id may already be in the
                    // widget's DataCellIds, which the no-aggregate branch below checks.
                    UpdateChartWidgetCellReferences(pageInfo, expressView, advancedReport, true, i, cell, groupBreakName, ExpressViewChartUpdateOption.ValuesAndLabels, aggType);
                }

                cell.Type = CellType.Formula;
                string columnName = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText);
                // Data fields are wrapped in braces, and formulas lose their leading '=' so they
                // can be nested in the aggregate call. A Sum on alias A becomes '={name}({A})',
                // with a function name such as 'aggsum'.
                if (!expressView.Columns[i].IsFormula && !expressView.Columns[i].IsBlank)
                {
                    columnName = "{" + columnName + "}";
                }
                else if (!expressView.Columns[i].IsBlank)
                {
                    // strip formula character off since we're nesting it into an agg function
                    columnName = columnName.Substring(1);
                }

                // Branch order decides the text: blank columns first, then no aggregation, then
                // the database check, then the aggregate formula. A blank column therefore never
                // reaches ShouldDisableForAggregatesInDatabase.
                if (expressView.Columns[i].IsBlank)
                {
                    cell.Text = " ";
                    cell.Type = CellType.Text;
                }
                // If there's no aggregated column, check to see if there's a widget that needs the cell, otherwise add a blank
                else if (aggType == CellAggFunction.AggMethod.None || (!aggType.HasValue && column.AggType == CellAggFunction.AggMethod.None))
                {
                    // A non-aggregated column keeps a plain reference only when the chart update
                    // above put this cell's Id into the first widget's DataCellIds; otherwise it
                    // becomes an empty text cell.
                    if (advancedReport.Widgets.Count > 0 && advancedReport.Widgets[0].DataCellIds.IndexOf(cell.Id) != -1)
                    {
                        cell.Text = expressView.Columns[i].IsFormula ? columnName : string.Format("={0}", columnName);
                    }
                    else
                    {
                        cell.Text = " ";
                        cell.Type = CellType.Text;
                    }
                }
                // Override with DB aggregates instead if properly supported
                else if (ShouldDisableForAggregatesInDatabase(pageInfo, expressView.IncludeDetailRows, column, dataType, (groupIndex < expressView.GroupByFields.Count - 1), aggType))
                {
                    // Blanked as text when the database cannot deliver this aggregate; any
                    // groupIndex below the last level counts as an outer group.
                    cell.Text = "";
                    cell.Type = CellType.Text;
                }
                else
                {
                    string result = string.Format("={0}({1})", aggText, columnName);
                    cell.Text = result;
                }

                cell.Row = rowIndex;
                cell.Col = colIndex2;
                cell = AddCellFormatting(cell, expressView.Formatting.GroupFooterFormats[groupIndex][i]);
                cell = AddDataFormatting(cell, expressView.DataFormatting.GroupFooterFormats[groupIndex][i], useInvariantDataFormats);
            }
        }

        /// <summary>
        /// Adds a suppressed row whose cells exist only for the chart to read. It goes in the
        /// footer of groupByField, or in the report footer when that is null or 'Report'. Each
        /// column gets a plain reference for the second label of a two-label chart or for a
        /// non-aggregated column, a space for blanks, a label formula in the indented layout, or
        /// otherwise an aggregate over the detail cell. Cells sit at i + groups with indentation
        /// and at i otherwise.
        /// </summary>
        private static void AddChartReferenceFooterRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, int detailRowIndex, string groupByField, ExpressViewChartUpdateOption updateOption, bool addGroupIndentations, CellAggFunction.AggMethod? aggType = null)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SuppressFlag = true;
            if (groupByField != null && groupByField != "Report")
            {
                tempRow.SectionType = "Footer";
                tempRow.GroupBreakName = groupByField;
            }
            else
            {
                tempRow.SectionType = "Report Footer";
            }

            for (int i = 0; i < expressView.Columns.Count; ++i)
            {
                ExpressViewColumn column = expressView.Columns[i];
                Cell cell = new Cell(pageInfo);
                advancedReport.Cells.Add(cell);

                // Update any chart cell references
                if (updateOption != ExpressViewChartUpdateOption.None && advancedReport.Widgets.Count > 0)
                {
                    UpdateChartWidgetCellReferences(pageInfo, expressView, advancedReport, true, i, cell, groupByField, updateOption, aggType);
                }
                // The cell at column i of the detail row; only the final aggregate branch reads
                // it, using its RefString when it is not a plain data field.
                Cell refCell = advancedReport.Cells.GetCell(detailRowIndex, i);

                string aggText = CellAggFunction.GetAggMethodNameFromEnum(aggType.HasValue ? aggType.Value : column.AggType);
                string columnName = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText);

                // if chart, we'll need element names, which are the same as the labels
                if (expressView.Chart.LabelsFields.Count == 2 && expressView.Chart.LabelsFields[1].UseValueOfGroup == Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Chart.LabelsFields[0].GetFieldName(expressView)) &&
                    Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Chart.LabelsFields[1].GetFieldName(expressView)) == columnName)
                {
                    // For a two-label chart whose second label groups within the first, the column
                    // that is the second label is referenced as a plain value so the chart can
                    // read the element names.
                    cell.Text = columnName;
                    cell.Type = expressView.Columns[i].IsFormula ? CellType.Formula : CellType.Data;
                }
                else if (expressView.Columns[i].IsBlank)
                {
                    cell.Text = " ";
                    cell.Type = CellType.Text;
                }
                // If there's no aggregated column, add the cell ref if there's a chart that references it
                else if (aggType == CellAggFunction.AggMethod.None || (!aggType.HasValue && column.AggType == CellAggFunction.AggMethod.None))
                {
                    cell.Text = columnName;
                    cell.Type = expressView.Columns[i].IsFormula ? CellType.Formula : CellType.Data;
                }
                // Book-Grouping workbooks need groups to have a label and a reference, as well as the aggregate
                else if (addGroupIndentations)
                {
                    bool customFooterSeriesName = false;
                    // Short circuit to use the customized series name for board widgets
                    if (expressView.Chart.LabelsFields.Count == 0 && expressView.Chart.ValuesFields.Exists(v => v.FieldIndex == i && !string.IsNullOrEmpty(v.SeriesName)))
                    {
                        // With no label fields, a value field at this index that has a custom
                        // series name supplies the text and drops the aggregate prefix.
                        columnName = expressView.Chart.ValuesFields.Find(v => v.FieldIndex == i && !string.IsNullOrEmpty(v.SeriesName)).SeriesName;
                        customFooterSeriesName = true;
                    }
                    else if (!string.IsNullOrEmpty(expressView.Columns[i].FormulaTitle))
                    {
                        columnName = expressView.Columns[i].FormulaTitle;
                    }
                    else if (expressView.Columns[i].IsFormula)
                    {
                        MatchCollection matches = EntityColumnsCollection.DataFieldRegex.Matches(columnName);
                        // Walks the matches from last to first, so earlier match positions stay
                        // valid while the text shrinks. Each match keeps its own text but loses
                        // the one character before and after it; a match 'F' in 'x{F}y' gives
                        // 'xFy'.
                        for (int r = matches.Count - 1; r >= 0; r--)
                        {
                            Match m = matches[r];
                            columnName = columnName.Substring(0, m.Index - 1) + m.Value + columnName.Substring(m.Index + m.Length + 1);
                        }
                    }
                    else
                    {
                        // Non-formula columns show the part after the first dot, so 'Orders.Total'
                        // gives 'Total'.
                        columnName = expressView.Columns[i].ColumnText.Substring(expressView.Columns[i].ColumnText.IndexOf('.') + 1);
                    }

                    // Builds a formula joining two quoted strings: the aggregate description with
                    // a colon (empty for 'aggnone' or a custom series name) and the column label.
                    cell.Text = string.Format("='{0}' & '{1}'", aggText == "aggnone" || customFooterSeriesName ? "" : CellAggFunction.GetAggDescription(aggText) + ":", columnName);
                    cell.Type = CellType.Formula;
                }
                else
                {
                    // Non-formula data cells are referenced by their braced alias; anything else
                    // is referenced through the detail cell's RefString.
                    string refString = !refCell.IsFormula && refCell.IsData ? "{" + columnName + "}" : refCell.RefString;
                    // Add an aggregate flag if we need to, using the aggregate flagging shortcut
                    string footerFormula = "=" + aggText + "(" + refString + ")";
                    cell.Text = footerFormula;
                    cell.Type = CellType.Formula;
                }

                cell.Row = rowIndex;
                // Shifted right by the group count with indentation; column i otherwise.
                cell.Col = addGroupIndentations ? i + expressView.GroupByFields.Count : i;
                cell.Style.Size = 8;
            }
        }

        /// <summary>
        /// Adds an empty spacer row. Header rows repeat, and a group name ties the row to that
        /// group. It always places one empty text cell per group field, starting at column 0,
        /// whatever the layout mode.
        /// </summary>
        private static void AddBlankRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, string sectionType, string groupByField = null)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SectionType = sectionType;
            if (sectionType == "Header")
            {
                tempRow.RepeatFlag = true;
            }
            if (groupByField != null)
            {
                tempRow.GroupBreakName = groupByField;
            }

            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart)
            {
                tempRow.SuppressFlag = true;
            }
            
            // Book-Grouping workbooks, add indentation cells
            for (int i = 0; i < expressView.GroupByFields.Count; ++i)
            {
                Cell tempCell = new Cell(pageInfo);
                advancedReport.Cells.Add(tempCell);
                tempCell.Type = CellType.Text;
                tempCell.Row = rowIndex;
                tempCell.Col = i;
            }
        }

        /// <summary>
        /// Adds the bold 'Report Totals' title in a report footer row of height 30. In the grouped
        /// export layout it starts at column groups-1 and spans columns-groups+1, capped at the
        /// column count. With 2 groups and 3 columns (7 report columns) it starts at 1 and spans 6.
        /// With 0 groups and 6 columns it starts at Math.Max(0,-1) = 0 and spans Math.Min(7,6) = 6.
        /// </summary>
        private static void AddReportFooterTitleRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, bool isConvertingOrExporting, bool flattenGroups)
        {
            Row totalsTitleRow = new Row(pageInfo);
            advancedReport.Rows.Add(totalsTitleRow);
            totalsTitleRow.SectionType = "Report Footer";
            totalsTitleRow.Height = 30;

            // For book workbooks, we don't want to repeat these rows
            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart ||
                HasAllAggNoneDataFields(expressView) && isConvertingOrExporting)
            {
                totalsTitleRow.SuppressFlag = true;
            }

            int startCol = 0;
            int spanAmount = expressView.Columns.Count;

            // Add blank indentation cells for Grouped workbook exports, because the cells will take the place of the detail columns
            // Book: 2 spans for each column (value and subtotal)
            // Book-Grouping: 2 spans for the column and 1 for group subtotals to keep things aligned better
            // Flattened: 2 spans for the column and 1 for group subtotals to keep things aligned better (the only previous-formatting difference)
            if (isConvertingOrExporting && !flattenGroups)
            {
                AddBlankIndentationCells(pageInfo, advancedReport, rowIndex, expressView.GroupByFields.Count - 1);
                startCol = Math.Max(0, expressView.GroupByFields.Count - 1);
                spanAmount = Math.Min(advancedReport.Columns.Count - expressView.GroupByFields.Count + 1, advancedReport.Columns.Count);
            }

            Cell totalsTitleCell = new Cell(pageInfo);
            advancedReport.Cells.Add(totalsTitleCell);
            totalsTitleCell.Text = "Report Totals";
            totalsTitleCell.Type = CellType.Text;
            totalsTitleCell.Row = rowIndex;
            totalsTitleCell.Col = startCol;
            totalsTitleCell.ColSpan = spanAmount;
            totalsTitleCell.Style.Bold = true;
        }

        /// <summary>
        /// Adds one report-footer row of per-column aggregates, mirroring AddGroupFooterRow. In the
        /// grouped export layout the label and value for column i go to 2*i+groups-1 and 2*i+groups
        /// when groups exist, and to 2*i and 2*i+1 without groups, since there are then no offset
        /// columns. Unlike the group footer, the database check runs before the blank and
        /// no-aggregate checks, and chart updates use the group name 'Report'.
        /// </summary>
        private static void AddReportFooterRow(PageInfo pageInfo, ExpressView expressView, Report advancedReport, int rowIndex, ExpressViewChartUpdateOption updateOption, bool useInvariantDataFormats, bool isConvertingOrExporting, bool flattenGroups, CellAggFunction.AggMethod? aggType = null)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SectionType = "Report Footer";
            // For book workbooks, we don't want to repeat these rows
            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart || 
                HasAllAggNoneDataFields(expressView) && isConvertingOrExporting)
            {
                tempRow.SuppressFlag = true;
            }

            // Add blank indentation cells for grouped workbook exports, because the cells will take the place of the detail columns
            if (isConvertingOrExporting && !flattenGroups)
            {
                AddBlankIndentationCells(pageInfo, advancedReport, rowIndex, expressView.GroupByFields.Count - 1);
            }

            for (int i = 0; i < expressView.Columns.Count; ++i)
            {
                ExpressViewColumn column = expressView.Columns[i];
                string aggText = CellAggFunction.GetAggMethodNameFromEnum(aggType.HasValue ? aggType.Value : column.AggType);
                string columnName = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Columns[i].ColumnText);
                int dataType = 0;
                if (expressView.Columns[i].IsFormula)
                {
                    dataType = 4;
                }
                else if (!expressView.Columns[i].IsBlank)
                {
                    // Looks up the setup column by its alias before braces are added below; the
                    // column must exist.
                    dataType = pageInfo.SetupData.Entities.GetColumn(columnName, false).FormatDataType;
                }

                int colIndex2 = i;
                // If the footer is generated for the aggType display option then place a label in the correct cell
                if (isConvertingOrExporting && !flattenGroups)
                {
                    Cell cell2 = new Cell(pageInfo);
                    advancedReport.Cells.Add(cell2);
                    if (aggText == "aggnone")
                    {
                        cell2.Text = "";
                    }
                    else
                    {
                        cell2.Text = string.Format("{0}:", CellAggFunction.GetAggDescription(aggText));
                    }
                    cell2.Type = CellType.Text;
                    cell2.Style.Size = 11;
                    cell2.Row = rowIndex;
                    cell2.Col = expressView.GroupByFields.Count > 0 ? 2 * i + expressView.GroupByFields.Count - 1 : 2 * i;
                    cell2 = AddCellFormatting(cell2, expressView.Formatting.ReportFooterFormats[i]);
                    colIndex2 = expressView.GroupByFields.Count > 0 ? 2 * i + expressView.GroupByFields.Count : 2 * i + 1;
                }

                Cell cell = new Cell(pageInfo);
                advancedReport.Cells.Add(cell);

                // Update any chart cell references
                if (updateOption != ExpressViewChartUpdateOption.None && advancedReport.Widgets.Count > 0)
                {
                    UpdateChartWidgetCellReferences(pageInfo, expressView, advancedReport, true, i, cell, "Report", updateOption, aggType);
                }

                cell.Type = CellType.Formula;
                if (!expressView.Columns[i].IsFormula && !expressView.Columns[i].IsBlank)
                {
                    columnName = "{" + columnName + "}";
                }
                else if (!expressView.Columns[i].IsBlank)
                {
                    // strip formula character off since we're nesting it into an agg function
                    columnName = columnName.Substring(1);
                }

                // Override with DB aggregates instead if properly supported
                if (ShouldDisableForAggregatesInDatabase(pageInfo, expressView.IncludeDetailRows, column, dataType, (expressView.GroupByFields.Count > 0), aggType))
                {
                    // Any grouping makes the report total count as an outer group for the Average
                    // rule, and a blanked column here gets an empty string rather than a space.
                    cell.Text = "";
                    cell.Type = CellType.Text;
                }
                else if (aggType == CellAggFunction.AggMethod.None || (!aggType.HasValue && column.AggType == CellAggFunction.AggMethod.None) || expressView.Columns[i].IsBlank)
                {
                    cell.Text = " ";
                    cell.Type = CellType.Text;
                }
                else
                {
                    string result = string.Format("={0}({1})", aggText, columnName);
                    cell.Text = result;
                }

                cell.Row = rowIndex;
                cell.Col = colIndex2;
                cell = AddCellFormatting(cell, expressView.Formatting.ReportFooterFormats[i]);
                cell = AddDataFormatting(cell, expressView.DataFormatting.ReportFooterFormats[i], useInvariantDataFormats);
            }
        }

        /// <summary>
        /// Places a localized message where the chart would be when groups are flattened, spanning
        /// every report column. The language dictionary is loaded on first use, and the message key
        /// depends on ExportAsDashboardVisualization.
        /// </summary>
        private static void AddFlattenedDataChartMessage(PageInfo pageInfo, ExpressViewConverterOptions options, ExpressView expressView, Report advancedReport, int rowIndex, string sectionType)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SectionType = sectionType;
            Cell cell = new Cell(pageInfo);
            advancedReport.Cells.Add(cell);
            if (pageInfo.LanguageDict == null)
            {
                pageInfo.LoadLanguageDict();
            }
            if (options.ExportAsDashboardVisualization)
            {
                cell.Text = pageInfo.LanguageDict.GetInfo("DashboardVizFlattenedDataNoChartMsg").Html;

            }
            else
            {
                cell.Text = pageInfo.LanguageDict.GetInfo("ExpressViewFlattenedDataNoChartMsg").Html;
            }
            

            cell.Type = CellType.Text;
            cell.Row = rowIndex;
            cell.Style.Size = 8;
            cell.ColSpan = advancedReport.Columns.Count;
        }

        /// <summary>
        /// Adds a page-header message row, used when flattened output has no detail rows; its span
        /// doubles when group colors are used.
        /// </summary>
        private static void AddDetailHeaderOnlyMessage(PageInfo pageInfo, ExpressViewConverterOptions options, Report advancedReport, int rowIndex)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SectionType = "Page Header";
            Cell cell = new Cell(pageInfo);
            advancedReport.Cells.Add(cell);
            if (pageInfo.LanguageDict == null)
            {
                pageInfo.LoadLanguageDict();
            }
            if (options.ExportAsDashboardVisualization)
            {
                cell.Text = pageInfo.LanguageDict.GetInfo("DashboardDetailHeaderOnlyMsg").Html;
            }
            else
            {
                cell.Text = pageInfo.LanguageDict.GetInfo("ExpressViewDetailHeaderOnlyMsg").Html;
            }
            
                        
            cell.Type = CellType.Text;
            cell.Row = rowIndex;
            cell.Style.Size = 8;
            cell.ColSpan = options.UseGroupColors ? advancedReport.Columns.Count * 2 : advancedReport.Columns.Count;
        }

        /// <summary>
        /// Adds a widget cell pointing at the first report widget. This relies on AddChart having
        /// run, which holds because both require ShowChart and this is only called when groups are
        /// not flattened. The cell's height follows the chart's height.
        /// </summary>
        private static void AddReportChartRow(PageInfo pageInfo, ExpressViewConverterOptions options, ExpressView expressView, Report advancedReport, int rowIndex, string sectionType)
        {
            Row tempRow = new Row(pageInfo);
            advancedReport.Rows.Add(tempRow);
            tempRow.SectionType = sectionType;

            Cell cell = new Cell(pageInfo);
            advancedReport.Cells.Add(cell);
            cell.Type = CellType.Widget;
            cell.WidgetId = advancedReport.Widgets[0].Id;
            cell.Row = rowIndex;
            cell.Style.Size = 8;
            cell.ColSpan = advancedReport.Columns.Count;
            cell.RowHeight = expressView.Chart.Height;

            // If the row doesn't have an explicit height, it detects the standard one, so bump it up a little so the chart isn't cut off
            tempRow.Height = 400;

            Widget detailChart = pageInfo.Report.Widgets[0];
        }

        /// <summary>
        /// Static AllFilters become AND conditions. AnyFilters become OR conditions chained by
        /// GroupWithNext, which is true on all but the last, so three filters give true, true,
        /// false and form one group. Dashboard filter templates are wrapped as Filter objects, and
        /// dynamic filters pass through unchanged.
        /// </summary>
        private static void AddFilters(PageInfo pageInfo, ExpressView expressView, Report advancedReport, List<Reports.SerializableFilter> dashboardVizFilters, List<Reports.ReportDynamicFilter> dynamicFilters)
        {
            // Static Filters (Save tab)
            foreach (ExpressViewFilter f in expressView.AllFilters)
            {
                Filter advFilter = new Filter(pageInfo);

                advFilter.FilterText = Common.Utilities.ConvertIdToAlias(pageInfo, f.FilterText);
                advFilter.Title = f.Title;
                advFilter.AndFlag = true;
                advFilter.GroupWithNext = false;

                advFilter.UIOperatorText = f.Operator;
                foreach (String item in f.Values)
                {
                    advFilter.AddValue(item);
                }
                advancedReport.Filters.Add(advFilter);
            }
            for (int i = 0; i < expressView.AnyFilters.Count; i++)
            {
                ExpressViewFilter f = expressView.AnyFilters[i];
                Filter advFilter = new Filter(pageInfo);

                advFilter.FilterText = Common.Utilities.ConvertIdToAlias(pageInfo, f.FilterText);
                advFilter.Title = f.Title;
                advFilter.AndFlag = false;
                advFilter.GroupWithNext = (i < expressView.AnyFilters.Count - 1);
                advFilter.UIOperatorText = f.Operator;
                foreach (String item in f.Values)
                {
                    advFilter.AddValue(item);
                }
                advancedReport.Filters.Add(advFilter);
            }

            // Filter Templates (Save tab)
            foreach (Reports.SerializableFilter f in dashboardVizFilters)
            {
                Filter advFilter = new Filter(pageInfo, f);
                advancedReport.Filters.Add(advFilter);
            }

            // Interactive Filters (Pins)
            foreach (Reports.ReportDynamicFilter f in dynamicFilters)
            {
                // Converted elsewhere
                advancedReport.DynamicFilters.Add(f);
            }
        }

        /// <summary>
        /// Group fields are sorted first, in group order, then the explicit sorts.
        /// AddSortIfDoesntExist keeps the first sort for a given text, so an explicit sort matching
        /// a grouped field cannot change that field's direction.
        /// </summary>
        private static void AddSorts(PageInfo pageInfo, ExpressView expressView, Report advancedReport)
        {
            // Fields may not need to be sorted again, but at this time the sort textbox
            // does not yet support sorts and joins
            foreach (ExpressViewGroupByField f in expressView.GroupByFields)
            {
                Sort sort = new Sort(pageInfo);
                sort.SortText = Common.Utilities.ConvertIdToAlias(pageInfo, f.BreakText);
                sort.AscendingFlag = f.IsSortedAscending;
                AddSortIfDoesntExist(pageInfo, sort, advancedReport);
            }

            // Sorts
            foreach (ExpressViewSort f in expressView.Sorts)
            {
                Sort sort = new Sort(pageInfo);
                sort.SortText = Common.Utilities.ConvertIdToAlias(pageInfo, f.SortText);
                sort.AscendingFlag = f.IsAscending;
                AddSortIfDoesntExist(pageInfo, sort, advancedReport);
            }
        }

        /// <summary>
        /// Duplicates are matched by SortText only; direction is not compared.
        /// </summary>
        private static void AddSortIfDoesntExist(PageInfo pageInfo, Sort sort, Report advancedReport)
        {
            if (advancedReport.Sorts.GetSort(sort.SortText) != null)
            {
                return;
            }
            advancedReport.Sorts.Add(sort);
        }

        /// <summary>
        /// Builds the chart widget and stores it as the report's only widget. Data references are
        /// first filled with positions in a list of label fields followed by value fields, so one
        /// label and two values give 0, 1 and 2. UpdateChartWidgetCellReferences rebuilds the same
        /// list while rows are added and replaces those positions with real cell ids, so both lists
        /// must be built in the same order.
        /// </summary>
        private static void AddChart(PageInfo pageInfo, ExpressView expressView, Report advancedReport, ExpressViewAdjustments adjustments)
        {
            // Widget stuff
            ReportWidgetCollection widgets = new ReportWidgetCollection(pageInfo);
            WidgetParcel parcel = new WidgetParcel();

            // do this so codes match with cell references
            List<ExpressViewChartFieldObject> concatenatedExpressViewChartFields = new List<ExpressViewChartFieldObject>();
            for (int i = 0; i < expressView.Chart.LabelsFields.Count; i++)
            {
                concatenatedExpressViewChartFields.Add(expressView.Chart.LabelsFields[i]);
            }
            for (int i = 0; i < expressView.Chart.ValuesFields.Count; i++)
            {
                concatenatedExpressViewChartFields.Add(expressView.Chart.ValuesFields[i]);
            }

            // Throw the data into a widget container
            parcel.height = expressView.Chart.Height == 0 ? 215 : expressView.Chart.Height;
            // A width or height of zero falls back to 600 wide by 215 high.
            parcel.width = expressView.Chart.Width == 0 ? 600 : expressView.Chart.Width;
            parcel.fitToCell = true;
            parcel.name = "Chart";
            parcel.clientWidgetClassName = "wrFusionChartWidgetClass";
            // Five unset slots; UpdateChartWidgetCellReferences pads the list with -1 when it
            // needs more.
            parcel.dataCellIds = new int[] { -1, -1, -1, -1, -1 }; // default = -1
            parcel.id = Common.Utilities.GetGuidInt();

            ChartWidgetDataParcel chartData = new ChartWidgetDataParcel();

            string[] linearColors = expressView.Chart.Appearance.DataColorInfo.LinearRangeColors;
            string[] customColors = expressView.Chart.Appearance.DataColorInfo.CustomColors.ToArray();
            string[] themedColors = expressView.Chart.Appearance.DataColorInfo.ThemeColors.ToArray();
            string[] renderColors;
            // Chooses which of the three color lists the chart renders with; any other color type
            // aborts the conversion.
            switch (expressView.Chart.Appearance.DataColorInfo.Type)
            {
                case ChartDataColorType.Theme:
                    renderColors = themedColors;
                    break;
                case ChartDataColorType.LinearRange:
                    renderColors = linearColors;
                    break;
                case ChartDataColorType.CustomColors:
                    renderColors = customColors;
                    break;
                default:
                    throw new Exception("Unhandled DataColorInfo type " + expressView.Chart.Appearance.DataColorInfo.Type.ToString());
            }

            parcel.data = chartData;
            chartData.chartType = expressView.Chart.ChartType.ToLower();
            chartData.is3d = expressView.Chart.Appearance.Is3D;
            // Casts by numeric value into ChartColorType, so the two enums must keep matching
            // values for the name to come out right.
            chartData.colorType = ((ChartColorType)expressView.Chart.Appearance.DataColorInfo.Type).ToString();
            switch (expressView.Chart.Appearance.DataColorInfo.Type)
            {
                case ChartDataColorType.LinearRange:
                    // Non-theme color types get fixed theme name values in place of a theme's
                    // name.
                    chartData.themeName = "-1";
                    break;
                case ChartDataColorType.CustomColors:
                    chartData.themeName = "-3";
                    break;
                default: // Theme type
                    chartData.themeName = expressView.Chart.Appearance.DataColorInfo.ThemeName;
                    break;
            }
            chartData.linearColors = linearColors;
            chartData.customColors = customColors;
            chartData.renderColors = renderColors;
            // Empty sort settings default to 'None' and 'Ascending'.
            chartData.dataSortType = string.IsNullOrEmpty(expressView.Chart.Appearance.SortDataBy) ? "None" : expressView.Chart.Appearance.SortDataBy;
            chartData.dataSortDirection = string.IsNullOrEmpty(expressView.Chart.Appearance.SortDataByDirection) ? "Ascending" : expressView.Chart.Appearance.SortDataByDirection;
            chartData.minPlotDataValue = expressView.Chart.Appearance.ExcludeLessThan;
            chartData.maxPlotDataValue = expressView.Chart.Appearance.ExcludeGreaterThan;
            chartData.axisLowerBound = expressView.Chart.Appearance.ValueAxisMin;
            chartData.axisUpperBound = expressView.Chart.Appearance.ValueAxisMax;
            chartData.otherCategoryPercent = 0;
            chartData.errorText = expressView.Chart.ErrorMessage;
            chartData.title = expressView.Chart.Appearance.Title;
            chartData.xAxisTitle = expressView.Chart.Appearance.XAxisTitle;
            chartData.yAxisTitle = expressView.Chart.Appearance.YAxisTitle;
            chartData.pointLabelsDisplayType = string.IsNullOrEmpty(expressView.Chart.Appearance.PointLabelsContent) ? "None" : expressView.Chart.Appearance.PointLabelsContent;
            // A legend setting with value 0 becomes 'No'; any other value uses the enum name.
            chartData.legendLocation = ((int)expressView.Chart.Appearance.LegendDisplay) == 0 ? "No" : expressView.Chart.Appearance.LegendDisplay.ToString();
            chartData.alignDataLabels = true;
            chartData.dataMethod = (int)expressView.Chart.DataMethod;
            chartData.dataForSeriesInColumns = new ChartDataSeriesInColumns();
            chartData.dataForPointsInCells = new ChartDataPointsInCells[0];
            chartData.dataForLegacy = new ChartDataLegacy();
            chartData.dataForScatterMultiSeries = new ChartDataScatterMultiSeries[0];
            chartData.conditionalFormats = new List<ConditionalFormatItem>();
            chartData.labelFont = expressView.Chart.Appearance.Style.LabelsFontFamily;

            // Advanced panes
            chartData.yAxes = new ChartYAxesCollection();
            chartData.yAxes.axisCount = 1;
            chartData.yAxes.axis1 = new ChartYAxis();
            chartData.yAxes.axis1.yAxisTitle = expressView.Chart.Appearance.YAxisTitle;
            chartData.kpiValueFormat = expressView.Chart.Appearance.KPIValueFormat;
            chartData.scroll = expressView.Chart.Appearance.UseScroll;

            var cellFormats = new ClientCellFormat();
            cellFormats.DecimalPlaces = expressView.Chart.Appearance.NumberFormat.DecimalPlaces;
            cellFormats.UseSeparator = expressView.Chart.Appearance.NumberFormat.UseSeparator;
            cellFormats.UseCurrency = expressView.Chart.Appearance.NumberFormat.UseCurrency;
            cellFormats.CurrencySymbol = expressView.Chart.Appearance.NumberFormat.CurrencySymbol;
            cellFormats.UsePercentSign = expressView.Chart.Appearance.NumberFormat.UsePercentSign;
            cellFormats.SeparatorSymbol = expressView.Chart.Appearance.NumberFormat.SeparatorSymbol;
            cellFormats.DecimalSymbol = expressView.Chart.Appearance.NumberFormat.DecimalSymbol;
            // Only the first of the four formats carries the chart's number settings, and the y
            // axis copies the same values below.
            chartData.cellFormats = new ClientCellFormat[4] { cellFormats, new ClientCellFormat(), new ClientCellFormat(), new ClientCellFormat() };

            ChartYAxis yaxis = chartData.yAxes.axis1;
            yaxis.decPlace = cellFormats.DecimalPlaces;
            yaxis.thousandsSepCheck = cellFormats.UseSeparator;
            yaxis.currencyCheck = cellFormats.UseCurrency;
            yaxis.currencySymbol = cellFormats.CurrencySymbol;
            yaxis.percentCheck = cellFormats.UsePercentSign;
            yaxis.thousandsSepInput = cellFormats.SeparatorSymbol;
            yaxis.decSymbol = cellFormats.DecimalSymbol;
            chartData.benchmarkLines = new BenchmarkLine[0];

            // Figure the horizontal alignment - no way to hazard a guess based on the other properties of ExpressView
            string horizontalAlign;
            bool isVertical;

            switch (expressView.Chart.Appearance.Style.TitlePosition)
            {
                case ChartTitlePosition.BottomLeft:
                case ChartTitlePosition.TopLeft:
                    horizontalAlign = "left";
                    break;
                case ChartTitlePosition.TopCenter:
                case ChartTitlePosition.BottomCenter:
                    horizontalAlign = "center";
                    break;
                case ChartTitlePosition.BottomRight:
                case ChartTitlePosition.TopRight:
                default:
                    // Unmatched title positions align right.
                    horizontalAlign = "right";
                    break;
            }

            // The caption goes on top only for the three Top positions.
            isVertical = expressView.Chart.Appearance.Style.TitlePosition == ChartTitlePosition.TopLeft ||
                         expressView.Chart.Appearance.Style.TitlePosition == ChartTitlePosition.TopCenter ||
                        expressView.Chart.Appearance.Style.TitlePosition == ChartTitlePosition.TopRight;

            FusionChartAttribute alignProp = new FusionChartAttribute();
            alignProp.fusionName = "captionAlignment";
            alignProp.value = horizontalAlign;
            FusionChartAttribute isVerticalProp = new FusionChartAttribute();
            isVerticalProp.fusionName = "captionOnTop";
            isVerticalProp.value = isVertical ? "1" : "0";
            FusionChartAttribute titleFont = new FusionChartAttribute();
            titleFont.fusionName = "captionFont";
            titleFont.value = expressView.Chart.Appearance.Style.TitleFontFamily;
            FusionChartAttribute titleFontSize = new FusionChartAttribute();
            titleFontSize.fusionName = "captionFontSize";
            titleFontSize.value = expressView.Chart.Appearance.Style.TitleFontSize.ToString();
            FusionChartAttribute titleFontColor = new FusionChartAttribute();
            titleFontColor.fusionName = "captionFontColor";
            titleFontColor.value = expressView.Chart.Appearance.Style.TitleFontColor;
            FusionChartAttribute subFont = new FusionChartAttribute();
            subFont.fusionName = "subCaptionFont";
            subFont.value = expressView.Chart.Appearance.Style.SubtitleFontFamily;
            FusionChartAttribute subFontSize = new FusionChartAttribute();
            subFontSize.fusionName = "subCaptionFontSize";
            subFontSize.value = expressView.Chart.Appearance.Style.SubtitleFontSize.ToString();
            FusionChartAttribute subFontColor = new FusionChartAttribute();
            subFontColor.fusionName = "subCaptionFontColor";
            subFontColor.value = expressView.Chart.Appearance.Style.SubtitleFontColor;
            // For labels font
            FusionChartAttribute chartFontSize = new FusionChartAttribute();
            chartFontSize.fusionName = "baseFontSize";
            chartFontSize.value = expressView.Chart.Appearance.Style.LabelsFontSize.ToString();
            FusionChartAttribute chartFontColor = new FusionChartAttribute();
            chartFontColor.fusionName = "baseFontColor";
            chartFontColor.value = expressView.Chart.Appearance.Style.LabelsFontColor;


            // Basic panes
            FusionChartAttribute labelDisplayAttr = new FusionChartAttribute();
            labelDisplayAttr.fusionName = "labelDisplay";
            labelDisplayAttr.value = expressView.Chart.Appearance.LabelDisplay.ToUpper();
            FusionChartAttribute subtitleAttr = new FusionChartAttribute();
            subtitleAttr.fusionName = "subCaption";
            subtitleAttr.value = expressView.Chart.Appearance.Subtitle;
            // The subtitle and its font attributes are sent only when a subtitle is set.
            if (string.IsNullOrEmpty(subtitleAttr.value))
            {
                chartData.advancedFusionAttributes = new FusionChartAttribute[] { alignProp, isVerticalProp, titleFont, titleFontSize, titleFontColor, chartFontSize, chartFontColor };
                chartData.fusionAttributes = new FusionChartAttribute[] { labelDisplayAttr };
            }
            else
            {
                chartData.advancedFusionAttributes = new FusionChartAttribute[] { alignProp, isVerticalProp, titleFont, titleFontSize, titleFontColor, subFont, subFontSize, subFontColor, chartFontSize, chartFontColor };
                chartData.fusionAttributes = new FusionChartAttribute[] { labelDisplayAttr, subtitleAttr };
            }

            // Add data point references from the ExpressView fields
            switch ((ChartDataMethod)chartData.dataMethod)
            {
                // In this case, labels will be at cell index 0
                case ChartDataMethod.SeriesInColumns:
                    // Scatter charts pair label field i with value field i as x and y, so they
                    // need at least as many label fields as value fields. Unnamed series get the
                    // localized series label followed by a zero-based number.
                    if (chartData.chartType == "scatter" || chartData.chartType == "zoomscatter")
                    {
                        List<ChartDataScatterMultiSeries> dataForScatterMultiSeries = new List<ChartDataScatterMultiSeries>();
                        if (pageInfo.LanguageDict == null)
                        {
                            pageInfo.LoadLanguageDict();
                        }
                        for (int i = 0; i < expressView.Chart.ValuesFields.Count; i++)
                        {
                            ChartDataScatterMultiSeries scatterSeries = new ChartDataScatterMultiSeries();
                            scatterSeries.seriesName = string.IsNullOrEmpty(expressView.Chart.ValuesFields[i].SeriesName) ? pageInfo.LanguageDict.GetInfo("ChartSeriesLbl").Html + " " + i.ToString() : expressView.Chart.ValuesFields[i].SeriesName;
                            scatterSeries.xValuesCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.LabelsFields[i]);
                            scatterSeries.yValuesCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.ValuesFields[i]);
                            scatterSeries.bubbleLabelsCellId = -1;
                            scatterSeries.bubbleSizesCellId = -1;
                            dataForScatterMultiSeries.Add(scatterSeries);
                        }
                        chartData.dataForScatterMultiSeries = dataForScatterMultiSeries.ToArray();
                    }
                    else
                    {
                        // Needs at least one label field. Series names come from GetSeriesText,
                        // which leaves out the aggregate prefix when the first label is a detail
                        // field.
                        chartData.dataForSeriesInColumns.dataLabelsCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.LabelsFields[0]);
                        chartData.dataForSeriesInColumns.seriesInfos = new List<SeriesInColumnsSeries>();
                        for (int i = 0; i < expressView.Chart.ValuesFields.Count; i++)
                        {
                            SeriesInColumnsSeries sics = new SeriesInColumnsSeries();
                            sics.dataValuesCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.ValuesFields[i]);
                            sics.seriesName = GetSeriesText(expressView, expressView.Chart.ValuesFields[i], pageInfo, expressView.Chart.LabelsFields[0].IsFromDetail);
                            sics.yAxis = 1;
                            sics.renderAs = RenderType.line;
                            chartData.dataForSeriesInColumns.seriesInfos.Add(sics);
                        }
                    }

                    break;
                // In this case, there will already be references to the labels on the columns
                // so we just add the matching value. Only the first value field supports adding
                // aggregates to the bottom of the chart, so there isn't any extra series support,
                // and the value field will always have the highest index, actually.
                case ChartDataMethod.PointsInCells:
                    List<ChartDataPointsInCells> dataPointsInCells = new List<ChartDataPointsInCells>();
                    for (int i = 0; i < expressView.Chart.ValuesFields.Count; i++)
                    {
                        ChartDataPointsInCells point = new ChartDataPointsInCells();
                        // Both ids start at the value field's position;
                        // UpdateChartWidgetCellReferences later replaces the label and value ids
                        // under different update options.
                        point.dataValueCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.ValuesFields[i]);
                        point.dataLabelCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.ValuesFields[i]);
                        dataPointsInCells.Add(point);
                    }
                    chartData.dataForPointsInCells = dataPointsInCells.ToArray();
                    break;
                // This is basically the eCharts two-set field parsing, but this one expects
                // labels from cell 0
                case ChartDataMethod.Legacy:
                    // Needs two label fields and one value field.
                    chartData.dataForLegacy.dataLabelsCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.LabelsFields[0]);
                    chartData.dataForLegacy.seriesLabelsCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.LabelsFields[1]);
                    chartData.dataForLegacy.dataValuesCellId = concatenatedExpressViewChartFields.IndexOf(expressView.Chart.ValuesFields[0]);
                    break;
                default:
                    throw new Exception("Unhandled data method");

            }

            // Adjustment setting
            chartData.viewRange = adjustments.ChartViewRange;
            chartData.scrollPosition = adjustments.ChartScrollPosition;

            // Put it in the report

            widgets.Add(Widgets.WidgetFactory.LoadFromWidgetParcel(new SessionInfo(pageInfo), "Chart", parcel));
            advancedReport.Widgets = widgets;
        }

        /// <summary>
        /// Returns the custom series name when one is set. Otherwise formulas keep their full text
        /// and fields lose their entity part. When the label is a detail column, that name is
        /// returned alone; else it gets the localized aggregate prefix, as in '&lt;Sum label&gt;:
        /// Total'. None and Unknown add no prefix, and any other type throws.
        /// </summary>
        private static string GetSeriesText(ExpressView expressView, ExpressViewChartFieldObject fieldObject, PageInfo pageInfo, bool labelIsDetailColumn)
        {
            // Return custom series labels if specified for that
            if (!string.IsNullOrEmpty(fieldObject.SeriesName))
            {
                return fieldObject.SeriesName;
            }

            string fieldName = fieldObject.GetFieldName(expressView);
            string fieldDisplayName = fieldName.StartsWith("=") ? fieldName : fieldName.Substring(fieldName.IndexOf('.') + 1);

            if (labelIsDetailColumn)
            {
                return fieldDisplayName;
            }
            if (pageInfo.LanguageDict == null)
            {
                pageInfo.LoadLanguageDict();
            }
            switch (fieldObject.AggType)
            {
                case CellAggFunction.AggMethod.Average:
                    return pageInfo.LanguageDict.GetInfo("AggTypeAvg").Html + ": " + fieldDisplayName;
                case CellAggFunction.AggMethod.Count:
                    return pageInfo.LanguageDict.GetInfo("AggTypeCount").Html + ": " + fieldDisplayName;
                case CellAggFunction.AggMethod.DistinctCount:
                    return pageInfo.LanguageDict.GetInfo("AggTypeDistinctCount").Html + ": " + fieldDisplayName;
                case CellAggFunction.AggMethod.Max:
                    return pageInfo.LanguageDict.GetInfo("AggTypeMax").Html + ": " + fieldDisplayName;
                case CellAggFunction.AggMethod.Min:
                    return pageInfo.LanguageDict.GetInfo("AggTypeMin").Html + ": " + fieldDisplayName;
                case CellAggFunction.AggMethod.None:
                case CellAggFunction.AggMethod.Unknown:
                    return fieldDisplayName;
                case CellAggFunction.AggMethod.Sum:
                    return pageInfo.LanguageDict.GetInfo("AggTypeSum").Html + ": " + fieldDisplayName;
                default:
                    throw new Exception("Unhandled agg type");
            }
        }

        /// <summary>
        /// Replaces placeholder positions in the chart data with the id of a cell just created. It
        /// first selects the chart fields whose detail flag, column index, group name (as alias)
        /// and, when given, aggregate type match the cell, using the same label-then-value order as
        /// AddChart. It then rewrites every chart reference equal to one of those positions. When
        /// anything changed, the widget's DataCellIds list is also updated at slots whose layout
        /// depends on the data method.
        /// </summary>
        private static void UpdateChartWidgetCellReferences(PageInfo pageInfo, ExpressView expressView, Report advancedReport, bool isFieldFromDetail, int fieldIndex, Cell cell, string groupName, ExpressViewChartUpdateOption updateOption, CellAggFunction.AggMethod? aggType = null)
        {
            if (expressView.Chart == null)
            {
                return;
            }

            List<ExpressViewChartFieldObject> concatenatedExpressViewChartFields = new List<ExpressViewChartFieldObject>();
            for (int i = 0; i < expressView.Chart.LabelsFields.Count; i++)
            {
                concatenatedExpressViewChartFields.Add(expressView.Chart.LabelsFields[i]);
            }
            for (int i = 0; i < expressView.Chart.ValuesFields.Count; i++)
            {
                concatenatedExpressViewChartFields.Add(expressView.Chart.ValuesFields[i]);
            }

            List<int> expressViewFieldIndex = new List<int>();
            for (int i = 0; i < concatenatedExpressViewChartFields.Count; i++)
            {
                if (concatenatedExpressViewChartFields[i].IsFromDetail == isFieldFromDetail && concatenatedExpressViewChartFields[i].FieldIndex == fieldIndex)
                {
                    // Detail cells pass an empty group name, so only fields whose UseValueOfGroup
                    // converts to an empty alias match them.
                    if (Common.Utilities.ConvertIdToAlias(pageInfo, concatenatedExpressViewChartFields[i].UseValueOfGroup) != groupName)
                    {
                        continue;
                    }
                    if (aggType.HasValue)
                    {
                        if (aggType != concatenatedExpressViewChartFields[i].AggType)
                        {
                            continue;
                        }
                    }
                    expressViewFieldIndex.Add(i); // assuming, at most one index matches per i
                }
            }
            // No matching chart field means the cell is not charted, and nothing changes.
            if (expressViewFieldIndex.Count == 0)
            {
                return;
            }

            int updatedRefs = 0;
            // Only the first widget is updated, and it is read as a Chart for its data below.
            Widget acw = advancedReport.Widgets[0];
            Chart chartToChange = acw as Chart; // may not be
            switch (expressView.Chart.DataMethod)
            {
                // Labels will be at a known index (should be set in conversion previously)
                case ChartDataMethod.SeriesInColumns:
                    if (expressView.Chart.ChartType.ToLower() == "scatter" || expressView.Chart.ChartType.ToLower() == "zoomscatter")
                    {
                        // Labels-only updates leave scatter references unchanged.
                        if (updateOption != ExpressViewChartUpdateOption.LabelsOnly)
                        {
                            for (int i = 0; i < chartToChange.DataForScatterMultiSeries.Count(); i++)
                            {
                                if (expressViewFieldIndex.IndexOf(chartToChange.DataForScatterMultiSeries[i].xValuesCellId) != -1)
                                {
                                    chartToChange.DataForScatterMultiSeries[i].xValuesCellId = cell.Id;
                                    updatedRefs++;
                                }
                                if (expressViewFieldIndex.IndexOf(chartToChange.DataForScatterMultiSeries[i].yValuesCellId) != -1)
                                {
                                    chartToChange.DataForScatterMultiSeries[i].yValuesCellId = cell.Id;
                                    updatedRefs++;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (expressViewFieldIndex.IndexOf(chartToChange.DataForSeriesInColumns.dataLabelsCellId) != -1)
                        {
                            chartToChange.DataForSeriesInColumns.dataLabelsCellId = cell.Id;
                            updatedRefs++;
                        }
                        for (int i = 0; i < chartToChange.DataForSeriesInColumns.seriesInfos.Count; i++)
                        {
                            if (expressViewFieldIndex.IndexOf(chartToChange.DataForSeriesInColumns.seriesInfos[i].dataValuesCellId) != -1)
                            {
                                chartToChange.DataForSeriesInColumns.seriesInfos[i].dataValuesCellId = cell.Id;
                                updatedRefs++;
                            }
                        }
                    }
                    break;
                case ChartDataMethod.PointsInCells:
                    for (int i = 0; i < chartToChange.DataForPointsInCells.Count(); i++)
                    {
                        // For points in cells, label ids change under any option except
                        // ValuesAndLabels, and value ids change under any option except
                        // LabelsOnly.
                        if (expressViewFieldIndex.IndexOf(chartToChange.DataForPointsInCells[i].dataLabelCellId) != -1 && updateOption != ExpressViewChartUpdateOption.ValuesAndLabels)
                        {
                            chartToChange.DataForPointsInCells[i].dataLabelCellId = cell.Id;
                            updatedRefs++;
                        }
                        if (expressViewFieldIndex.IndexOf(chartToChange.DataForPointsInCells[i].dataValueCellId) != -1 && updateOption != ExpressViewChartUpdateOption.LabelsOnly)
                        {
                            chartToChange.DataForPointsInCells[i].dataValueCellId = cell.Id;
                            updatedRefs++;
                        }
                    }
                    break;
                case ChartDataMethod.Legacy:
                    if (expressViewFieldIndex.IndexOf(chartToChange.DataForLegacy.dataValuesCellId) != -1)
                    {
                        chartToChange.DataForLegacy.dataValuesCellId = cell.Id;
                        updatedRefs++;
                    }
                    if (expressViewFieldIndex.IndexOf(chartToChange.DataForLegacy.dataLabelsCellId) != -1)
                    {
                        chartToChange.DataForLegacy.dataLabelsCellId = cell.Id;
                        updatedRefs++;
                    }
                    if (expressViewFieldIndex.IndexOf(chartToChange.DataForLegacy.seriesLabelsCellId) != -1)
                    {
                        chartToChange.DataForLegacy.seriesLabelsCellId = cell.Id;
                        updatedRefs++;
                    }
                    break;
            }

            // DataCellIds is changed only when at least one chart reference was rewritten above.
            if (updatedRefs > 0)
            {
                // Also update the data cell index list so that the visuals update
                switch (expressView.Chart.DataMethod)
                {
                    // Cells are in the DataCellIds list in order that each data series was
                    // passed to the chart object - each series passed to the chart object
                    // gets a reference and they stay in order, so you can find what you need
                    // in the widget's data cell id list and set the chart reference to cell.Id
                    // so that the chart refers to the new field
                    case ChartDataMethod.SeriesInColumns:
                        if (expressView.Chart.ChartType.ToLower() == "scatter" || expressView.Chart.ChartType.ToLower() == "zoomscatter")
                        {
                            // Every x value is grouped with its y value, and those chunks of
                            // 4 are then in order for each series they must appear in
                            for (int i = 0; i < expressViewFieldIndex.Count; i++)
                            {
                                // Scatter slots come in blocks of 4 per series: label position k
                                // writes slot 4k, and value position v writes slot (v - label
                                // count)*4 + 1. With 2 labels, value position 3 goes to slot 5.
                                // The list is padded with -1 up to the slot first.
                                if (expressViewFieldIndex[i] < expressView.Chart.LabelsFields.Count)
                                {
                                    int cellIndex = expressViewFieldIndex[i] * 4;
                                    if (cellIndex > advancedReport.Widgets[0].DataCellIds.Count - 1)
                                    {
                                        for (int j = advancedReport.Widgets[0].DataCellIds.Count; j <= cellIndex; ++j)
                                        {
                                            advancedReport.Widgets[0].DataCellIds.Add(-1);
                                        }
                                    }

                                    advancedReport.Widgets[0].DataCellIds[cellIndex] = cell.Id; // x value
                                }
                                else
                                {
                                    int cellIndex = expressViewFieldIndex[i] - expressView.Chart.LabelsFields.Count;
                                    cellIndex = cellIndex * 4 + 1;
                                    if (cellIndex > advancedReport.Widgets[0].DataCellIds.Count - 1)
                                    {
                                        for (int j = advancedReport.Widgets[0].DataCellIds.Count; j <= cellIndex; ++j)
                                        {
                                            advancedReport.Widgets[0].DataCellIds.Add(-1);
                                        }
                                    }

                                    advancedReport.Widgets[0].DataCellIds[cellIndex] = cell.Id; // y value
                                }
                            }
                            break;
                        }

                        // Other series-in-columns charts use the chart position itself as the
                        // slot, padding with -1 when the list is shorter.
                        for (int i = 0; i < expressViewFieldIndex.Count; i++)
                        {
                            if (expressViewFieldIndex[i] > advancedReport.Widgets[0].DataCellIds.Count - 1)
                            {
                                for (int j = advancedReport.Widgets[0].DataCellIds.Count; j <= expressViewFieldIndex[i]; ++j)
                                {
                                    advancedReport.Widgets[0].DataCellIds.Add(-1);
                                }
                            }
                            if (expressViewFieldIndex[i] <= advancedReport.Widgets[0].DataCellIds.Count)
                            {
                                advancedReport.Widgets[0].DataCellIds[expressViewFieldIndex[i]] = cell.Id;
                            }
                            else
                            {
                                advancedReport.Widgets[0].DataCellIds.Add(cell.Id);
                            }
                        }
                        break;

                    case ChartDataMethod.PointsInCells:
                        for (int i = 0; i < expressViewFieldIndex.Count; i++)
                        {
                            // Labels-only updates write slot 2k+1; others write slot 2*(k - label
                            // count). With no label fields, value position 1 writes slot 2 and its
                            // label writes slot 3.
                            if (updateOption == ExpressViewChartUpdateOption.LabelsOnly)
                            {
                                int cellIndex = expressViewFieldIndex[i] * 2 + 1;
                                if (cellIndex > advancedReport.Widgets[0].DataCellIds.Count - 1)
                                {
                                    for (int j = advancedReport.Widgets[0].DataCellIds.Count; j <= cellIndex; ++j)
                                    {
                                        advancedReport.Widgets[0].DataCellIds.Add(-1);
                                    }
                                }

                                advancedReport.Widgets[0].DataCellIds[cellIndex] = cell.Id;
                            }
                            else
                            {
                                int cellIndex = expressViewFieldIndex[i] - expressView.Chart.LabelsFields.Count;
                                cellIndex *= 2;

                                if (cellIndex > advancedReport.Widgets[0].DataCellIds.Count - 1)
                                {
                                    for (int j = advancedReport.Widgets[0].DataCellIds.Count; j <= cellIndex; ++j)
                                    {
                                        advancedReport.Widgets[0].DataCellIds.Add(-1);
                                    }
                                }

                                advancedReport.Widgets[0].DataCellIds[cellIndex] = cell.Id;
                            }
                        }
                        break;

                    case ChartDataMethod.Legacy:
                        for (int i = 0; i < expressViewFieldIndex.Count; i++)
                        {
                            if (expressViewFieldIndex[i] > advancedReport.Widgets[0].DataCellIds.Count - 1)
                            {
                                for (int j = advancedReport.Widgets[0].DataCellIds.Count; j <= expressViewFieldIndex[i]; ++j)
                                {
                                    advancedReport.Widgets[0].DataCellIds.Add(-1);
                                }
                            }
                            // Label position k writes the slot after it (k+1), and any value
                            // writes slot 0.
                            if (expressViewFieldIndex[i] < expressView.Chart.LabelsFields.Count)
                            {
                                // Next to the data cell it is referencing for labels
                                advancedReport.Widgets[0].DataCellIds[expressViewFieldIndex[i] + 1] = cell.Id;
                            }
                            else
                            {
                                advancedReport.Widgets[0].DataCellIds[0] = cell.Id;
                            }
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// Turns group fields into ordinary leading columns and clears the groups, changing the
        /// ExpressView passed in. Walking backwards and inserting at 0 keeps the original order:
        /// groups A then B give columns A, B and then the old columns, and sorts A, B ahead of the
        /// old sorts. These sorts are ascending whatever the group's own direction. Only the
        /// data-format DetailFormats list receives the group header formats, which is why the row
        /// builders offset cell formats by the group count.
        /// </summary>
        private static void FlattenGroups(ExpressView expressView)
        {
            // Copy fields within groups to the TOP of main fields list (UPDATE this if that changes)
            // This just does it in TOP order, which will be incorrect for more than one field as DESC
            // and as a result each field will be placed above fields that were put in earlier, since TOP is below
            for (int i = expressView.GroupByFields.Count - 1; i >= 0; --i)
            {
                ExpressViewGroupByField groupField = expressView.GroupByFields[i];
                ExpressViewColumn newColumn = new ExpressViewColumn();
                newColumn.ColumnText = groupField.BreakText;
                newColumn.FormulaTitle = groupField.FormulaTitle;
                // Flattened group columns get a fixed width of 150.
                newColumn.Width = 150;
                expressView.Columns.Insert(0, newColumn);

                if (i < expressView.DataFormatting.GroupHeaderFormats.Count)
                {
                    expressView.DataFormatting.DetailFormats.Insert(0, expressView.DataFormatting.GroupHeaderFormats[i]);
                }

                ExpressViewSort sort = new ExpressViewSort();
                sort.SortText = newColumn.ColumnText;
                sort.IsAscending = true;
                expressView.Sorts.Insert(0, sort);
            }

            expressView.GroupByFields.Clear();
        }

        // This replicates what aggview does in the report converter for exports, conversions,
        // and reports scheduler
        // include agg functions: per-column group and report footers will have a new row
        // include {page,group,report}-{header,footer} text rows: respective pages and groups
        // have a title row that tells the user what is in the group/what kind of report it is
        // include column headers: print column names on first page and anywhere a page is split
        // override top N setting: just export all available data (void the top N setting)
        public static Report ConvertToAdvancedReport(PageInfo pageInfo, ExpressView expressView, ExpressViewConverterOptions options, bool setActive = true)
        {
            // Builds a new report; ConvertForScheduler calls this with fixed options. The
            // ExpressView and options objects are changed along the way (flattened groups, default
            // adjustments), so callers cannot assume they stay as passed.
            Report advancedReport = new Report(pageInfo);
            // When setActive is true, the new report becomes the factory's active report before
            // anything is added to it.
            if (setActive)
            {
                pageInfo.ReportObjectFactory.Active = advancedReport;
            }

            // Fills in default adjustments on the options object itself, so AddChart always
            // receives one.
            if (options.Adjustments == null)
            {
                options.Adjustments = new ExpressViewAdjustments();
            }

            // Handle flattening before any offsets unless we need the offset for some specified reason
            int flattenGroupOffset = 0;
            if (options.FlattenGroups)
            {
                // The group count is saved before FlattenGroups clears the list. From here on
                // GroupByFields is empty, so the group header and footer loops below do nothing,
                // and the offset tells the row builders how many leading columns were groups.
                flattenGroupOffset = expressView.GroupByFields.Count;
                FlattenGroups(expressView);
            }

            // Set ReportOptions
            if (expressView.ApiReportOptions != null)
            {
                advancedReport.ApiReportOptions = new wrApiReportOptions();
                expressView.ApiReportOptions.Copy(advancedReport.ApiReportOptions);
                // Entities are reloaded after the options copy and before
                // AddReportEntitiesAndJoins adds the ExpressView's entities.
                advancedReport.ReloadEntities();
            }
            advancedReport.ExportType = expressView.ExportType;
            advancedReport.ReportTreeShortcut = expressView.ReportTreeShortcut;
            advancedReport.AllowOutputHtml = expressView.AllowOutputHtml;
            advancedReport.AllowOutputExcel = expressView.AllowOutputExcel;
            advancedReport.AllowOutputPdf = expressView.AllowOutputPdf;
            advancedReport.AllowOutputRtf = expressView.AllowOutputRtf;
            advancedReport.AllowOutputCsv = expressView.AllowOutputCsv;
            advancedReport.DbRowLimitCounter = expressView.DbRowLimitCounter;
            advancedReport.PageSize = expressView.ExportSettings.PageSize;
            advancedReport.PageOrientation = expressView.ExportSettings.PageOrientation;
            advancedReport.FitToPageWidth = expressView.ExportSettings.FitToPageWidth;
            advancedReport.IncludeSetupInfo = expressView.ExportSettings.IncludeSetupInfo;
            advancedReport.NoDataRenderType = expressView.ExportSettings.NoDataQualifiedMode;
            // The style-cells export setting is stored inverted as SuppressFormatting.
            advancedReport.SuppressFormatting = !expressView.ExportSettings.StyleCellsInExcel;

            // Do the entities here now too
            AddReportEntitiesAndJoins(pageInfo, expressView, advancedReport, options.DashboardVisualizationFilters, options.DynamicFilters, options.JsApiEntitiesNames);

            // Filters
            // What about UI filters? Do we need those? We can't insert them without breaking regular reports,
            // so we will have to find out how to get them into the report another way if we need to
            AddFilters(pageInfo, expressView, advancedReport, options.DashboardVisualizationFilters, options.DynamicFilters);

            // Sorting
            AddSorts(pageInfo, expressView, advancedReport);

            // Chart
            if (expressView.Chart != null && expressView.Chart.ShowChart && !options.FlattenGroups)
            {
                // Must run before any row is built, because the row builders check Widgets.Count
                // before updating chart references. No widget is made for flattened output.
                AddChart(pageInfo, expressView, advancedReport, options.Adjustments);
            }

            // Top N
            bool replaceZeroWithCellId = false;

            if (expressView.TopNFilter != null)
            {
                // Top-N settings are translated before rows are built because the footer loop
                // reads TopNItems[0].
                if (expressView.UseTopN)
                {
                    // Do the top-N translations
                    TranslateExpressViewTopNToAdvanced(expressView, advancedReport, pageInfo);

                    // This just needs to be set to zero now because we can safely set the field with a cell value {id} GetById
                    if (expressView.TopNFilter.AggType.ToLower() == "values")
                    {
                        // For 'values' top-N, the top-N cell is searched for among the finished
                        // cells at the end if no footer cell claimed it.
                        replaceZeroWithCellId = true;
                    }
                }
            }

            // Deciding what ExpressView does based on configuration settings
            bool replaceAggType = !options.IncludeAllAggTypes;
            // replaceAggType (one aggregate per column) is passed to the row builders as
            // isConvertingOrExporting. The indented layout is used only in that mode and only when
            // groups are not flattened.
            bool addGroupIndentations = replaceAggType && !options.FlattenGroups;

            // Add a blank column for every grouping after the first for padding indents
            if (addGroupIndentations)
            {
                // The indented layout has groups-1 narrow offset columns, then an indent column
                // and a value column per ExpressView column. For 2 groups and 3 columns the widths
                // are 15, 50, w0, 50, w1, 50, w2, seven columns in all, which is the count the
                // span and position formulas in the row builders expect.
                for (int i = 1; i < expressView.GroupByFields.Count; ++i)
                {
                    Column offsetColumn = new Column(pageInfo);
                    offsetColumn.Width = 15;
                    advancedReport.Columns.Add(offsetColumn);
                }
            }

            // Add the width fields (this may change in the future - they can be specified larger and smaller than you want to see)
            foreach (ExpressViewColumn column in expressView.Columns)
            {
                // For grouped workbooks, add an extra blank column for detail rows
                if (addGroupIndentations)
                {
                    Column indentedColumn = new Column(pageInfo);
                    indentedColumn.Width = 50;
                    advancedReport.Columns.Add(indentedColumn);
                }

                Column newColumn = new Column(pageInfo);
                newColumn.Width = column.Width;
                advancedReport.Columns.Add(newColumn);
            }

            // Figure out what row we're starting at (we use variables so we don't need to rewrite things when
            // we add more rows)
            int rowIndex = 0;

            // Add rows as necessary
            if (options.IncludePageHeader)
            {
                // The page header row is created here; AddPageHeaderRow adds only its cell.
                Row tempRow = new Row(pageInfo);
                advancedReport.Rows.Add(tempRow);
                tempRow.SectionType = "Page Header";
                AddPageHeaderRow(pageInfo, expressView, advancedReport, rowIndex, addGroupIndentations);
                ++rowIndex;
            }

            if (expressView.Chart != null && expressView.Chart.ShowChart)
            {
                // A top chart appears when all aggregate types are shown or the chart location is
                // Top or Full; a flattened report gets the message row instead.
                if (options.IncludeAllAggTypes || expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Top || expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full)
                {
                    if (options.FlattenGroups)
                    {
                        AddFlattenedDataChartMessage(pageInfo, options, expressView, advancedReport, rowIndex, "Report Header");
                    }
                    else
                    {
                        AddReportChartRow(pageInfo, options, expressView, advancedReport, rowIndex, "Report Header");
                    }
                    ++rowIndex;
                }
            }

            // Column names here for the first page
            if (options.IncludeColumnHeaderText && expressView.GroupByFields.Count == 0)
            {
                // Without groups, titles appear once in the report header; with groups, they
                // repeat under the innermost group further down.
                AddColumnTitlesRow(pageInfo, expressView, advancedReport, rowIndex, null, flattenGroupOffset, addGroupIndentations);
                ++rowIndex;
            }

            // Group headers go from outermost to innermost, each optionally preceded by a blank
            // spacer row.
            for (int i = 0; i < expressView.GroupByFields.Count; ++i)
            {
                ExpressViewGroupByField groupByField = expressView.GroupByFields[i];
                if (options.PadSectionsWithBlankRows)
                {
                    AddBlankRow(pageInfo, expressView, advancedReport, rowIndex, "Header", Common.Utilities.ConvertIdToAlias(pageInfo, groupByField.BreakText));
                    ++rowIndex;
                }
                AddGroupHeaderRow(pageInfo, expressView, advancedReport, rowIndex, i, options.UseInvariantDataFormats, addGroupIndentations);
                ++rowIndex;
            }

            if (options.FlattenGroups && !expressView.IncludeDetailRows)
            {
                AddDetailHeaderOnlyMessage(pageInfo, options, advancedReport, rowIndex);
                ++rowIndex;
            }

            // Column names again for every new group
            if (options.IncludeColumnHeaderText && expressView.GroupByFields.Count > 0)
            {
                if (options.PadSectionsWithBlankRows)
                {
                    // Both rows belong to the innermost group, so they repeat at each of its
                    // breaks.
                    AddBlankRow(pageInfo, expressView, advancedReport, rowIndex, "Header", Common.Utilities.ConvertIdToAlias(pageInfo, expressView.GroupByFields[expressView.GroupByFields.Count()- 1].BreakText));
                    ++rowIndex;
                }
                AddColumnTitlesRow(pageInfo, expressView, advancedReport, rowIndex, Common.Utilities.ConvertIdToAlias(pageInfo, expressView.GroupByFields[expressView.GroupByFields.Count()-1].BreakText), flattenGroupOffset, addGroupIndentations);
                ++rowIndex;
            }

            // One detail row for each column
            Row rowDetail = new Row(pageInfo);
            // The single detail row; AddDetailRow fills its cells.
            advancedReport.Rows.Add(rowDetail);
            rowDetail.SectionType = "Detail";

            // If the line detail is off, suppress the detail row
            if (expressView.Chart != null && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Full && expressView.Chart.ShowChart ||!expressView.IncludeDetailRows)
            {
                // Hidden when the chart fills the view or when the ExpressView excludes detail
                // rows.
                rowDetail.SuppressFlag = true;
            }

            // Copy the row shading colors over
            for (int s = 0; s < expressView.Formatting.RowShading.Count; ++s)
            {
                rowDetail.ShadingColors.Add(expressView.Formatting.RowShading[s]);
            }

            // Saved so the footer builders can look up detail cells on this row.
            int detailRowIndex = rowIndex;
            AddDetailRow(pageInfo, expressView, advancedReport, rowIndex, flattenGroupOffset, options.UseInvariantDataFormats, addGroupIndentations);
            ++rowIndex;
            
            // Footers, which have group values AND agg values
            for (int i = expressView.GroupByFields.Count - 1; i >= 0; --i)
            {
                // Footers close groups from innermost to outermost; a blank spacer row comes
                // before every footer except the innermost one.
                ExpressViewGroupByField groupByField = expressView.GroupByFields[i];
                if (options.PadSectionsWithBlankRows && (i != expressView.GroupByFields.Count - 1))
                {
                    AddBlankRow(pageInfo, expressView, advancedReport, rowIndex, "Footer", Common.Utilities.ConvertIdToAlias(pageInfo, groupByField.BreakText));
                    ++rowIndex;
                }

                // Add footers with full agg display presets
                if (options.IncludeAllAggTypes)
                {
                    // In all-aggregate mode, each allowed aggregate type gets its own footer row,
                    // and chart references are updated only for fields of that type.
                    foreach (CellAggFunction.AggMethod aggType in ExpressView.AllowedAggTypes)
                    {
                        AddGroupFooterRow(pageInfo, expressView, advancedReport, rowIndex, detailRowIndex, i, true, options.UseInvariantDataFormats, replaceAggType, options.FlattenGroups, aggType);
                        ++rowIndex;
                    }

                    // Special 2-label chart support (we need references to group values to show). For a 3 group label, we would need 3 aggtypes,
                    if (expressView.Chart != null && expressView.Chart.LabelsFields.Count == 2)
                    {
                        // For a two-label chart whose second label groups within the first, a
                        // suppressed reference row gives the chart the group values.
                        if (expressView.Chart.LabelsFields[1].UseValueOfGroup == Common.Utilities.ConvertIdToAlias(pageInfo, expressView.Chart.LabelsFields[0].GetFieldName(expressView)))
                        {
                            AddChartReferenceFooterRow(pageInfo, expressView, advancedReport, rowIndex, detailRowIndex, Common.Utilities.ConvertIdToAlias(pageInfo, groupByField.BreakText), ExpressViewChartUpdateOption.ValuesOnly, addGroupIndentations);
                            ++rowIndex;
                        }
                    }
                }
                else
                {
                    AddGroupFooterRow(pageInfo, expressView, advancedReport, rowIndex, detailRowIndex, i, true, options.UseInvariantDataFormats, replaceAggType, options.FlattenGroups);
                    ++rowIndex;
                }

                // Adds at most one suppressed cell for the top-N item to rank by, at the group
                // level named by GetTopNCellGroup. Once TopNItems[0].CellId is set, the -1 test
                // fails for the remaining levels. UseTopN is tested first, so TopNItems is indexed
                // only when top-N is on.
                if (expressView.UseTopN && advancedReport.TopNItems[0].CellId == -1 && groupByField.BreakText == GetTopNCellGroup(expressView))
                {
                    Row groupCellRow = new Row(pageInfo);
                    groupCellRow.SuppressFlag = true;
                    advancedReport.Rows.Add(groupCellRow);
                    groupCellRow.SectionType = "Footer";
                    groupCellRow.GroupBreakName = Common.Utilities.ConvertIdToAlias(pageInfo, groupByField.BreakText);
                    Cell topCell = new Cell(pageInfo);
                    advancedReport.Cells.Add(topCell);
                    string aggType = TranslateExpressViewAggType(expressView.TopNFilter.AggType);

                    // The 'Values' type translates to an empty string and references the group
                    // field itself; other types aggregate the filter field.
                    if (aggType == string.Empty) // Values
                    {
                        topCell.Text = Common.Utilities.ConvertIdToAlias(pageInfo, groupByField.BreakText);
                        topCell.Type = groupByField.IsFormula ? CellType.Formula : CellType.Data;
                    }
                    else
                    {
                        // translate agg type and convert topcell name
                        string colName = Common.Utilities.ConvertIdToAlias(pageInfo, expressView.TopNFilter.FilterField);
                        // Data fields are braced, and formulas drop their leading '=' before being
                        // nested.
                        if (!expressView.TopNFilter.FilterField.StartsWith("="))
                        {
                            colName = "{" + colName + "}";
                        }
                        else
                        {
                            colName = colName.Substring(1);
                        }

                        topCell.Text = string.Format("={0}({1})", aggType, colName);
                        topCell.Type = CellType.Formula;
                    }

                    topCell.Row = rowIndex;
                    topCell.Col = 0; // this might get moved if we move the cell...
                    topCell.Style.Size = 8;
                    advancedReport.TopNItems[0].CellId = topCell.Id;
                    ++rowIndex;
                }
            }

            // Report footers
            if (options.IncludeTotalsText && !options.FlattenGroups)
            {
                if (options.PadSectionsWithBlankRows)
                {
                    AddBlankRow(pageInfo, expressView, advancedReport, rowIndex, "Report Footer");
                    ++rowIndex;
                }
                // The totals title row is optional and never appears in flattened output.
                AddReportFooterTitleRow(pageInfo, expressView, advancedReport, rowIndex, replaceAggType, options.FlattenGroups);
                ++rowIndex;
            }

            // Report footers are left out entirely for flattened output.
            if (!options.FlattenGroups)
            {
                // Add report footers with full agg display presets
                if (options.IncludeAllAggTypes)
                {
                    foreach (CellAggFunction.AggMethod aggType in ExpressView.AllowedAggTypes)
                    {
                        // None is skipped as a report footer row, but the chart reference row
                        // below is still added for every type, None included.
                        if (aggType != CellAggFunction.AggMethod.None)
                        {
                            AddReportFooterRow(pageInfo, expressView, advancedReport, rowIndex, ExpressViewChartUpdateOption.ValuesOnly, options.UseInvariantDataFormats, replaceAggType, options.FlattenGroups, aggType);
                            ++rowIndex;
                        }

                        // Points-in-cells charts get a suppressed reference row in the report
                        // footer whose cells update label references only.
                        if (expressView.Chart != null && expressView.Chart.ShowChart && expressView.Chart.DataMethod == ChartDataMethod.PointsInCells)
                        {
                            AddChartReferenceFooterRow(pageInfo, expressView, advancedReport, rowIndex, detailRowIndex, "Report", ExpressViewChartUpdateOption.LabelsOnly, addGroupIndentations, aggType);
                            ++rowIndex;
                        }
                    }
                }
                else
                {
                    AddReportFooterRow(pageInfo, expressView, advancedReport, rowIndex, ExpressViewChartUpdateOption.ValuesOnly, options.UseInvariantDataFormats, replaceAggType, options.FlattenGroups);
                    ++rowIndex;

                    if (expressView.Chart != null && expressView.Chart.ShowChart && expressView.Chart.DataMethod == ChartDataMethod.PointsInCells)
                    {
                        AddChartReferenceFooterRow(pageInfo, expressView, advancedReport, rowIndex, detailRowIndex, "Report", ExpressViewChartUpdateOption.LabelsOnly, addGroupIndentations);
                        ++rowIndex;
                    }
                }
            }

            // A bottom chart is placed after all footers; flattened output gets the message row
            // instead.
            if (expressView.Chart != null && expressView.Chart.ShowChart && expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.Bottom)
            {
                if (options.FlattenGroups)
                {
                    AddFlattenedDataChartMessage(pageInfo, options, expressView, advancedReport, rowIndex, "Report Footer");
                }
                else
                {
                    AddReportChartRow(pageInfo, options, expressView, advancedReport, rowIndex, "Report Footer");
                }
                ++rowIndex;
            }
            
            // SECTION COLORS
            if (options.UseGroupColors)
            {
                // Runs after every cell exists, so colors are applied to the finished layout.
                ExpressViewConverterGroupColorAdder.AddGroupColors(pageInfo, expressView, advancedReport);
            }
            // END SECTION COLORS

            // Further cell updates

            // Fix top-N issue
            if (replaceZeroWithCellId && advancedReport.TopNItems[0].CellId == -1) {
                // For 'values' top-N, the first cell in insertion order whose SaveText equals the
                // filter field becomes the top-N cell.
                foreach (Cell cell in advancedReport.Cells)
                {
                    if (cell.SaveText == expressView.TopNFilter.FilterField)
                    {
                        advancedReport.TopNItems[0].CellId = cell.Id;
                        break;
                    }
                }
            }

            return advancedReport;
        }

        // This function converts ExpressView to a Report getting it ready to be either Exported or used in Reports Scheduler
        public static Report ConvertForScheduler(PageInfo pageInfo, ExpressView expressView)
        {
            // The export type name is lowercased and compared with 'excel' and 'csv'.
            string exportType = expressView.ExecExportType.ToString().ToLower();
            // Groups are flattened only for 'excel' or 'csv' exports whose settings ask for it.
            bool flattenGroups = expressView.ExportSettings.FlattenGroupsInExcelAndCsv && (exportType == "excel" || exportType == "csv");

            // Apply group colors in the report conversion if it wasn't applied at the export level
            bool addColorCuring = expressView.ExportSettings.UseGroupColors;
            // Group colors are dropped for 'excel' and 'csv' when flattening or when cell styling
            // is off.
            if (exportType == "excel" || exportType == "csv")
            {
                if (expressView.ExportSettings.FlattenGroupsInExcelAndCsv || !expressView.ExportSettings.StyleCellsInExcel)
                {
                    addColorCuring = false;
                }
            }

            // Fixed scheduler options: one aggregate per column; page header, totals text and
            // column titles on; blank spacer rows unless flattened.
            Report advancedReport = ConvertToAdvancedReport(pageInfo, expressView, new ExpressViewConverterOptions() { IncludeAllAggTypes = false, IncludePageHeader = true, IncludeTotalsText = true, FlattenGroups = flattenGroups, IncludeColumnHeaderText = true, PadSectionsWithBlankRows = !flattenGroups, UseGroupColors = addColorCuring }, true);

            // The name and id are copied after conversion, and the report is set active again.
            advancedReport.Name = expressView.Name;
            advancedReport.Id = expressView.Id;
            pageInfo.ReportObjectFactory.Active = advancedReport;

            return advancedReport;
        }

        /// <summary>
        /// Takes the first three runs of one to three digits, so 'rgb(255, 0, 10)' gives 255, 0 and
        /// 10. Fewer than three runs makes the match indexer throw ArgumentOutOfRangeException.
        /// </summary>
        private static string RGBtoHex(string rgb)
        {
            Regex regex = new Regex("[0-9]{1,3}");
            MatchCollection matches = regex.Matches(rgb);
            return Common.Utilities.RGBtoHexColor(matches[0].Value, matches[1].Value, matches[2].Value);
        }

        /// <summary>
        /// Copies an ExpressView section format onto the cell's style and returns the same cell.
        /// Enum values not listed in a switch leave that style setting unchanged. With
        /// UniformBorder, the top border's color and width are used for all four sides.
        /// </summary>
        private static Cell AddCellFormatting(Cell cell, ExpressViewSectionFormatting format)
        {
            cell.Style.Name = format.FontFamily;
            cell.Style.Size = format.FontSize;

            // ExpressView colors are recorded as RGB format, convert back to Hex format
            if (format.FontColor.Contains("rgb"))
            {
                cell.Style.ForegroundColor = RGBtoHex(format.FontColor);
            }
            else{
                cell.Style.ForegroundColor = format.FontColor;
            }
            
            cell.Style.BackgroundColor = format.BackgroundColor;

            switch (format.Weight)
            {
                case ExpressViewFormattingFontWeight.Normal:
                    cell.Style.Bold = false;
                    cell.Style.Italic = false;
                    break;
                case ExpressViewFormattingFontWeight.Italic:
                    cell.Style.Bold = false;
                    cell.Style.Italic = true;
                    break;
                case ExpressViewFormattingFontWeight.Bold:
                    cell.Style.Bold = true;
                    cell.Style.Italic = false;
                    break;
                case ExpressViewFormattingFontWeight.BoldItalic:
                    cell.Style.Bold = true;
                    cell.Style.Italic = true;
                    break;
            }

            switch (format.Underline)
            {
                case ExpressViewFormattingUnderline.None:
                    cell.Style.Underline = false;
                    cell.Style.UnderlineStyle = CellStyle.UnderlineType.None;
                    break;
                case ExpressViewFormattingUnderline.Single:
                    cell.Style.Underline = true;
                    cell.Style.UnderlineStyle = CellStyle.UnderlineType.Single;
                    break;
                case ExpressViewFormattingUnderline.Double:
                    cell.Style.Underline = true;
                    cell.Style.UnderlineStyle = CellStyle.UnderlineType.Double;
                    break;
            }

            switch (format.HorizontalAlign)
            {
                case ExpressViewFormattingHorizontalAlign.Left:
                    cell.Style.HorizontalAlign = wrHorizontalAlign.Left;
                    break;
                case ExpressViewFormattingHorizontalAlign.Center:
                    cell.Style.HorizontalAlign = wrHorizontalAlign.Center;
                    break;
                case ExpressViewFormattingHorizontalAlign.Right:
                    cell.Style.HorizontalAlign = wrHorizontalAlign.Right;
                    break;
                case ExpressViewFormattingHorizontalAlign.Justify:
                    cell.Style.HorizontalAlign = wrHorizontalAlign.Justify;
                    break;
            }

            switch (format.VerticalAlign)
            {
                case ExpressViewFormattingVerticalAlign.Top:
                    cell.Style.VerticalAlign = wrVerticalAlign.Top;
                    break;
                case ExpressViewFormattingVerticalAlign.Middle:
                    cell.Style.VerticalAlign = wrVerticalAlign.Middle;
                    break;
                case ExpressViewFormattingVerticalAlign.Bottom:
                    cell.Style.VerticalAlign = wrVerticalAlign.Bottom;
                    break;
            }

            cell.WrapTextFlag = format.WrapText;

            cell.Style.BorderTopColor = format.BorderFormatting.TopColor;
            cell.Style.BorderTopWidth = format.BorderFormatting.TopWeight;

            cell.Style.BorderBottomColor = format.UniformBorder ? format.BorderFormatting.TopColor : format.BorderFormatting.BottomColor;
            cell.Style.BorderBottomWidth = format.UniformBorder ? format.BorderFormatting.TopWeight : format.BorderFormatting.BottomWeight;

            cell.Style.BorderLeftColor = format.UniformBorder ? format.BorderFormatting.TopColor : format.BorderFormatting.LeftColor;
            cell.Style.BorderLeftWidth = format.UniformBorder ? format.BorderFormatting.TopWeight : format.BorderFormatting.LeftWeight;

            cell.Style.BorderRightColor = format.UniformBorder ? format.BorderFormatting.TopColor : format.BorderFormatting.RightColor;
            cell.Style.BorderRightWidth = format.UniformBorder ? format.BorderFormatting.TopWeight : format.BorderFormatting.RightWeight;

            return cell;
        }

        /// <summary>
        /// In invariant mode, only the Type of the cell's existing Format is set to 'Text', leaving
        /// its other settings. Otherwise the section's CellFormat is assigned to the cell.
        /// </summary>
        private static Cell AddDataFormatting(Cell cell, CellFormat format, bool useInvariantDataFormats)
        {
            if (useInvariantDataFormats)
            {
                cell.Format.Type = "Text";
            }
            else
            {
                cell.Format = format;
            }
            return cell;
        }

        /// <summary>
        /// Builds one top-N item and puts it in the first slot, adding it when the list is empty.
        /// The direction's name is lowercased before Enum.Parse, which is case-sensitive here, so
        /// TopNAction names must match that lowercase form.
        /// </summary>
        public static void TranslateExpressViewTopNToAdvanced(ExpressView expressView, Report advancedReport, PageInfo pageInfo)
        {
            // Top N
            ExpressViewTopNFilter tnf = expressView.TopNFilter;
            TopNItem tni = new TopNItem(pageInfo);
            tni.UseTopNItem = true;
            tni.ForEachGroup = tnf.ForEachGroups;
            tni.Action = (TopNAction)Enum.Parse(typeof(TopNAction), tnf.Direction.ToString().ToLower());
            tni.Number = tnf.N;

            if (advancedReport.TopNItems.Count == 0)
            {
                advancedReport.TopNItems.Add(tni);
            }
            else
            {
                advancedReport.TopNItems[0] = tni;
            }
        }

        // Gets the cells that is the group to filter/count.
        public static string GetTopNCellGroup(ExpressView expressView)
        {
            // Returns the break text of the group level where the top-N cell belongs. A filter
            // field that is a column gives '' for 'values' and otherwise the innermost group,
            // which must exist. Otherwise the last group matching the field is found. For
            // non-values types the result is the group before it, or the first group when the
            // match is at level 0 or absent; if the field is in ForEachGroups, the next entry
            // there (or the last) wins instead. With groups Region and City, field City and Sum
            // not in ForEachGroups, the result is Region.
            string topNCell = null;
            ExpressViewTopNFilter filter = expressView.TopNFilter;
            List<string> allColNames = new List<string>();
            int foundIndex = 0;

            foreach (ExpressViewColumn col in expressView.Columns)
            {
                allColNames.Add(col.ColumnText);
            }

            if (allColNames.Contains(filter.FilterField))
            {
                if (filter.AggType.ToLower() == "values")
                {
                    return "";
                }
                else
                {
                    return expressView.GroupByFields.Last().BreakText;
                }
            }

            for (int gIndex = 0; gIndex < expressView.GroupByFields.Count; gIndex++)
            {
                ExpressViewGroupByField item = expressView.GroupByFields[gIndex];
                if (item.BreakText == filter.FilterField)
                {
                    topNCell = item.BreakText;
                    foundIndex = gIndex;
                }
            }
     
            if (filter.AggType.ToLower() != "values")
            {
                int foundCol = expressView.TopNFilter.ForEachGroups.IndexOf(filter.FilterField);
                if (foundCol == -1)
                {
                    topNCell = foundIndex - 1 < 0 ? expressView.GroupByFields[0].BreakText : expressView.GroupByFields[foundIndex -1].BreakText;
                }
                else
                {
                    topNCell = foundCol + 1 >= filter.ForEachGroups.Count ? filter.ForEachGroups.Last() : filter.ForEachGroups[foundCol + 1];
                }
            }

            return topNCell;
        }

        /// <summary>
        /// Maps ExpressView aggregate names, case-sensitively, to report aggregate function names.
        /// 'Values' maps to an empty string, which the top-N footer code treats as a plain
        /// reference, and unknown names throw.
        /// </summary>
        private static string TranslateExpressViewAggType(string aggFunctionName)
        {
            string updatedAggFunction = "";
            switch (aggFunctionName)
            {
                case "Avg":
                    updatedAggFunction = "aggavg";
                    break;
                case "Count":
                    updatedAggFunction = "aggcount";
                    break;
                case "DistinctCount":
                    updatedAggFunction = "aggdistinctcount";
                    break;
                case "Max":
                    updatedAggFunction = "aggmax";
                    break;
                case "Min":
                    updatedAggFunction = "aggmin";
                    break;
                case "Sum":
                    updatedAggFunction = "aggsum";
                    break;
                case "Values":
                    updatedAggFunction = "";
                    break;
                case "None":
                    updatedAggFunction = "aggnone";
                    break;
                default:
                    throw new Exception("Unhandled aggregate type");
            }

            return updatedAggFunction;
        }
    }
}
