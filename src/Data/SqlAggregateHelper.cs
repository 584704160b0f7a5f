using Newtonsoft.Json;
using System;
using NodaTime;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    public class SqlAggregateHelper
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private const int RelationOneToMany = 1;
        private const int RelationManyToOne = 2;
        private const int RelationManyToMany = 3;
        private const int AggregateColumnDataType = 6;
        private const int BooleanDataType = 13;
        private const string VirtualTokenPattern = "^'vtok!:\\d+'$";

        private SqlObject sqlObject;
        private PageInfo pageInfo;
        private List<DataColumn> columnList;
        private List<string> groupByList;

        public SqlAggregateHelper(PageInfo pageInfo, SqlObject sqlObject) 
        {
            this.sqlObject = sqlObject;
            this.pageInfo = pageInfo;
        }

        /*
        * Determines if aggregates can be computated in SQL instead of in the software.
        * The requirements are:
        *   1) Only summary group sections (headers and footers), data, page headers & footers, and suppressed detail sections are allowed
        *   2) Suppressed detail sections should have all of thier columns in a header or footer section.
        *   3) There is a least one group section
        *   4) No cells that reference a summary group have a Detail section dependancy (either in-lined using the nested aggregates dialog or referenced by the report formula "Cell Reference")
        *   5) Cells with aggregates (nested or not) are only in report footers or footers that are not part of the outermost sorted group
        *   6) No columns in aggregates that are related to other columns over multiple one-to-many relationships.
        *   7) To guarantee you don't have to recalculate (aka re-aggregate) an already aggregated value (done in the database), for AVG functions 
        *      - The cell is not in a Group Header or Footer that is not the innermost group (Since an average is already calculated in every group after it)
        *      - The containing aggregate functions (if it contains any) are not avg functions
        */
        public bool CanConstructAggregateSqlStmt() 
        {
            // not enabled
            if (!pageInfo.SetupData.General.IsAggregateAndGroupInDatabase)
                return false;

            // the expected where conditions, notes, sorts, etc don't apply for filter and parameter dropdown
            if (sqlObject.IsFilterDropdown || sqlObject.IsParameterDropdown || sqlObject.IsTransform)
                return false;

            if (sqlObject.IsMultiDataQueries) 
            {
                LogRequirementFailure("multiple queries in report");
                return false;
            }

            Report report = pageInfo.Report;
            ReportSectionCollection sections = pageInfo.Report.Sections;
            ReportSortCollection sorts = sqlObject.Sorts;

            // no crosstabs or interactive filters (these are auto load features)
            if (report.CrossTabs.Count > 0)
            {
                LogRequirementFailure("report contains one or more crosstabs");
                return false;
            }
            if (report.DynamicFilters.Count > 0)
            {
                LogRequirementFailure("report contains one or more interactive filters");
                return false;
            }
            if (report.GroupFilters.Count > 0)
            {
                LogRequirementFailure("report contains one or more group (min/max) filters");
                return false;
            }

            //Filters with formulas that cannot be converted to a where clause
            Filter filter = report.Filters.Find(f => f.IsFormula && !f.CanTranslateFormulaToSql());

            if (filter != null)
            {
                LogRequirementFailure(string.Format("formula in filter cannot be converted to SQL [{0}]", filter.FilterText));
                return false;
            }

            // there must be at least one group or footer
            if (!sections.HasGroup && !sections.HasReportFooter)
            {
                LogRequirementFailure("no groups or report footer");
                return false;
            }

            // Top n items not supported
            if (report.TopNItems.Count > 0 && report.TopNItems[0].UseTopNItem) 
            {
                LogRequirementFailure("report contains an active Top N item");
                return false;
            }

            // Execution caching is turned on
            if (pageInfo.ReportSchedulerService != null && pageInfo.ReportSchedulerService.RunningJob.JobInfo.IsExecutionCache) 
            {
                LogRequirementFailure("report has execution caching enabled");
                return false;
            }

            // check sections
            List<Section> suppressedDetailSections = new List<Section>();
            if (!CheckSections(sections, suppressedDetailSections)) 
            {
                return false;
            }

            // all group sections
            List<Section> groupSections = new List<Section>();
            if (sections.HasGroup)
            {
                foreach (Sort sort in sorts)
                {
                    // A sort with more or fewer than one column cannot be mapped to a single GROUP
                    // BY column. It fails without a log message.
                    if (sort.EntityColumns.Length != 1) 
                    {
                        return false;
                    }
                    if (sort.IsFormula) 
                    {
                        LogRequirementFailure(string.Format("a formula in sort [{0}]", sort.SortText));
                        return false;
                    }

                    // Sections are collected in sort order, and the report footer is added last.
                    // GetInnermostGroup takes the first element as its starting point.
                    foreach (Section section in sections.GetSectionsByDataField(sort.EntityColumns[0].FullName))
                    {
                        if (section != null && !groupSections.Contains(section))
                            groupSections.Add(section);
                    }
                }
            }
            if (sections.HasReportFooter)
            {
                groupSections.Add(sections.ReportFooter);
            }

            // check cells
            foreach (Cell cell in report.Cells)
            {
                if (cell.IsLinkedReport && cell.LinkedReportData.HasLinkedReportCondition) 
                {
                    LogRequirementFailure(string.Format("cell [{0}] has linked condition", cell.Text));
                    return false;
                }

                // Widget cells whose data cells sit in a suppressed detail section would need
                // per-row values that the grouped query no longer returns.
                if (ContainsWidgetCellReferencesToSection(cell, suppressedDetailSections))
                {
                    LogRequirementFailure(string.Format("cell [{0}] contains a widget that references suppressed detail group", cell.Text));
                    return false;
                }
                if (cell.IsCustomColumn)
                {
                    LogRequirementFailure(string.Format("cell [{0}] is a custom column", cell.Text));
                    return false;
                }


                if (cell.IsExecuteDataFormula)
                {
                    if (cell.Formula.HasSyntaxError)
                    {
                        LogRequirementFailure(string.Format("formula syntax error for cell [{0}]", cell.Text));
                        return false;
                    }

                    // can convert to an aggregate (SQL needs 1 column supports min, max, sum, count, dist count, and avg)
                    if (!CanConvertToSqlAggregate(cell))
                    {
                        LogRequirementFailure(string.Format("cannot convert cell [{0}] to an aggregate", cell.Text));
                        return false;
                    }

                    // aggregates must be in footers(not in the detail)
                    Section section = sections.GetSection(cell.Row);

                    // Can the aggregates be summarized correctly?
                    if (ContainsDataFieldAggregates(cell))
                    {
                        // Aggregates outside footers would be evaluated before the group's rows
                        // are complete, so they must be in a footer.
                        if (!section.IsFooterSectionType)
                        {
                            LogRequirementFailure(string.Format("cell [{0}] contains aggregates and is not in a footer group", cell.Text));
                            return false;
                        }

                        if (!IsAggregateOnManySideOfJoin(cell))
                        {
                            LogRequirementFailure(string.Format("cell [{0}] contains aggregates that can be duplicated due to one-to-many relationships", cell.Text));
                            return false;
                        }
                    }

                    // the cell references a suppressed detail column
                    if (ContainsCellReferencesToSection(cell, suppressedDetailSections))
                    {
                        LogRequirementFailure(string.Format("cell [{0}] contains references to suppressed detail group", cell.Text));
                        return false;
                    }

                    // aggregates which can be further aggregated can't be done in SQL
                    if (!CanReAggregateAggFunctions(cell, section, groupSections, sorts))
                    {
                        LogRequirementFailure(string.Format("cell [{0}] contains avg function that is not in innermost group, and therefore cannot calculate correctly", cell.Text));
                        return false;
                    }

                    List<string> funcNames = new List<string>();
                    foreach (UdfFunction func in pageInfo.SetupData.Functions)
                    {
                        // The function name is matched case-insensitively, together with "(", in
                        // the execute text. The check only applies to cells in detail sections.
                        if (func.DisableDatabaseGrouping &&
                            cell.ExecuteText.ToLower().Contains(func.Name.ToLower() + "(") &&
                                section.IsDetail)
                        {
                            funcNames.Add(func.Name);
                        }
                    }

                    if (funcNames.Count > 0)
                    {
                        LogRequirementFailure(string.Format("cell [{0}] in the report contains one or more functions in the Detail section with 'Prevent In-Database Grouping' turned on: {1}", cell.Text, string.Join(", ", funcNames)));
                        return false;
                    }
                }
            }
            return true;
        }

        private bool CheckSections(ReportSectionCollection sections, List<Section> suppressedDetailSections) 
        {
            foreach (Section section in sections)
            {
                if (section.IsDetail)
                {
                    // A visible detail section needs individual rows, which a grouped query cannot
                    // supply.
                    if (!section.IsSuppressed) 
                    {
                        LogRequirementFailure("detail section in report");
                        return false;
                    }
                    suppressedDetailSections.Add(section);
                    continue;
                }
                if (section.IsSubreport) 
                {
                    if (!CheckSections(section.Sections, suppressedDetailSections)) 
                    {
                        return false;
                    }
                    continue;
                }
                if (section.IsGroup)
                {
                    // A formula group is allowed only when it reduces to a single data field that
                    // can serve as a GROUP BY column.
                    if (section.IsFormula && !CellFormula.IsSingleDataFieldFormulaFormat(section.GroupBreakName)) 
                    {
                        LogRequirementFailure(string.Format("a complex formula in group name [{0}]", section.GroupBreakName));
                        return false;
                    }
                    // all the groups must be in the sorts
                    foreach (string groupBreakField in section.GroupBreakFields) 
                    {
                        // Every group break field must have a sort, because the group-by list is
                        // built from the sorts.
                        if (sqlObject.Sorts.GetSort(groupBreakField) == null) 
                        {
                            LogRequirementFailure(string.Format("the group field [{0}] not having a corresponding sort", groupBreakField));
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private void LogRequirementFailure(string msgFragment) 
        {
            string msg = string.Format("SQL aggregate requirement failed due to: {0}", msgFragment);
            logger.Debug(msg);
        }

        private bool CanConvertToSqlAggregate(Cell cell)
        {
            if (cell.IsData)
            {
                return true;
            }
            if (!cell.IsExecuteDataFormula)
            {
                return false;
            }

            List<CellVariable> vars = cell.Formula.GetVariables(CellVariableCollectionFilter.AggFunction);
            // only non-aggregate functions (e.g. SQR(avg(a)*avg(b))
            if (vars.Count == 0)
            {
                return true;
            }

            // check the agg functions
            foreach (CellAggFunction var in vars) 
            {
                if (var.IsCustomAggregate)
                {
                    return false;
                }

                // the entity->column must be virtual (i.e. here the aggregate placeholer 
                string text = var.Name.Remove(var.Name.Length - 1, 1).Replace(var.AggMethodText + "(", "");
                if (!Regex.IsMatch(text, VirtualTokenPattern))
                {
                    return false;
                }
            }
            // After every aggregate passes the token check, each one must also use a single data
            // field with an allowed method for that field's data type.
            return ContainsDataFieldAggregates(cell);
        }

        private bool CanReAggregateAggFunctions(Cell cell, Section section, List<Section> groupSections, ReportSortCollection sorts) 
        {
            if (!cell.IsFormula) 
            {
                return true;
            }
            // With fewer than two distinct summary groups, nothing is aggregated again above the
            // database level, so AVG is harmless.
            if (GetNumberOfPotentialSummaryGroups(groupSections) < 2) 
            {
                return true;
            }

            // are we in the innermost group?
            if (section.GroupBreakName == GetInnermostGroup(groupSections, sorts).GroupBreakName) 
            {
                return true;
            }

            // cell formula has avg function
            List<CellVariable> vars = cell.Formula.GetVariables(CellVariableCollectionFilter.AggFunction);
            if (vars.Count == 0) 
            {
                return true;
            }

            foreach (CellAggFunction var in vars) 
            {
                if (var.AggMethodType == CellAggFunction.AggMethod.Average ||
                    var.AggMethodType == CellAggFunction.AggMethod.DistinctCount) 
                {
                    // avg or distinct count function in formula and not in the innermost groupion
                    return false;
                }
            }

            // formula with no avg functions not a problem
            return true;
        }

        /// <summary>
        /// Header and footer sections with the same GroupBreakName count as one group. The report
        /// footer counts as a group too.
        /// </summary>
        private int GetNumberOfPotentialSummaryGroups(List<Section> groupSections) 
        {
            // section heads and footers are the same group (obviously only if they aren't suppressed..handled above)
            HashSet<string> groups = new HashSet<string>();
            int numberOfGroups = 0;
            foreach (Section section in groupSections) 
            {
                if (groups.Contains(section.GroupBreakName)) 
                {
                    continue;
                }
                if (section.Type == Section.SectionType.GroupHeader || 
                    section.Type == Section.SectionType.GroupFooter ||
                    section.Type == Section.SectionType.ReportFooter) 
                {
                    groups.Add(section.GroupBreakName);
                    numberOfGroups ++;
                }
            }
            return numberOfGroups;
        }

        private Section GetInnermostGroup(List<Section> groupSections, ReportSortCollection sorts)
        {
            // This assumes groupSections is not empty. The caller only gets here after confirming
            // two or more summary groups.
            Section innermostSection = groupSections[0];
            List<string> sortTexts = new List<string>();
            for (int i = 0; i < sorts.Count; i++)
            {
                sortTexts.Add(sorts[i].SortText);
            }
            foreach (Section section in groupSections) 
            {
                if (section.Type == Section.SectionType.GroupHeader || section.Type == Section.SectionType.GroupFooter)
                {
                    // the previously defined innermost section comes before this section.
                    // Note that there can be a case where this current section and the previously defined innermostSection aren't directly related hierarchically
                    // e.g. section 1 is sorted by a,b,c,d,e,f and section 2 is sorted by a,b,c,d (section 1 is innermost by the time you reach here, but would switch
                    // to section 2 if section 1 suppressed)
                    // For that reason we can't just check the indexes of each section's group breaks, we have to check where both are in the overall sort.
                    if (sortTexts.IndexOf(innermostSection.GroupBreakName) < sortTexts.IndexOf(section.GroupBreakName))
                    {
                        innermostSection = section;
                    }
                }
            }
            return innermostSection;
        }

        // Are the aggregates on the many side of a join? if so, they will be duplicated and can't 
        // be computed correctly.
        private bool IsAggregateOnManySideOfJoin(Cell cell)
        {
            foreach (string entityName in cell.EntityNames)
            {
                foreach (Join join in pageInfo.Report.Joins)
                {
                    // Both directions are checked. The entity is on a "many" side if it is the
                    // From of a one-to-many or the To of a many-to-one, and many-to-many counts
                    // either way. Summing on that side of a join would count rows that were
                    // duplicated by the join.
                    int relationType = pageInfo.SetupData.Joins.GetRelationType(join.EntityFromName, join.EntityToName);
                    if (join.EntityFromName == entityName && (relationType == RelationOneToMany || relationType == RelationManyToMany))
                    {
                        return false;
                    }

                    if (join.EntityToName == entityName && (relationType == RelationManyToOne || relationType == RelationManyToMany))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private bool ContainsDataFieldAggregates(Cell cell)
        {
            if (!cell.IsExecuteDataFormula)
            {
                return false;
            }
            List<CellVariable> vars = cell.Formula.GetVariables(CellVariableCollectionFilter.AggFunction);
            if (vars.Count == 0)
            {
                return false;
            }

            foreach (CellAggFunction var in vars)
            {
                // Only single-field aggregates are accepted, because the SQL template takes
                // exactly one column.
                if (var.DataFields.Count != 1)
                {
                    return false;
                }
                EntityColumn column = pageInfo.SetupData.Entities.GetColumn(var.DataFields[0].ColName, false);
                // The aggregate method must be allowed for the column's data type, so an
                // unsupported method such as SUM on text never reaches the database.
                var methods = Constants.DataType.GetAllowedAggTypes(column.FormatDataType);
                if (!methods.Contains(var.AggMethodType))
                {
                    return false;
                }
            }
            return true;
        }

        // Assumption:  Not dealing with growable sections
        private bool ContainsCellReferencesToSection(Cell cell, List<Section> sections)
        {
            if (sections.Count == 0 || !cell.IsFormula)
            {
                return false;
            }
            List<CellVariable> vars = cell.Formula.GetVariables(CellVariableCollectionFilter.CellReference);
            if (vars.Count == 0)
            {
                return false;
            }
            foreach (CellReference var in vars)
            {
                if (sections.Contains(var.Section))
                {
                    return true;
                }
            }
            return false;
        }

        // Assumption:  Not dealing with growable widgets or sections
        private bool ContainsWidgetCellReferencesToSection(Cell cell, List<Section> sections)
        {
            if (sections.Count == 0 || cell.WidgetId == -1)
            {
                return false;
            }

            // is the cell contained in a group widget?
            foreach (int dataCellId in pageInfo.Report.Widgets.GetById(cell.WidgetId).DataCellIds)
            {
                if (dataCellId != -1)
                {
                    Cell dataCell = pageInfo.Report.Cells.GetCellById(dataCellId);
                    foreach (Section section in sections)
                    {
                        foreach (Cell suppressedCell in section.Cells)
                        {
                            if (suppressedCell.Id == dataCell.Id)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false and leaves both ref lists unchanged when the requirements fail. On
        /// success, it rewrites sorts, cells, metadata and columns in place, so the report is no
        /// longer suitable for in-application aggregation.
        /// </summary>
        public bool CreateAggregateSQLColumnList(ref List<DataColumn> columnList, ref List<string> groupByList)
        {
            if (!CanConstructAggregateSqlStmt())
            {
                return false;
            }

            Report report = pageInfo.Report;
            ReportSectionCollection sections = pageInfo.Report.Sections;
            ReportSortCollection sorts = sqlObject.Sorts;

            // these are the returned lists
            this.columnList = new List<DataColumn>();
            this.groupByList = new List<string>();

            // don't need the sorting - handled in the query
            if (!sections.HasGroup)
            {
                sorts.Clear();
                report.ExecSorts.Clear();
            }
            else 
            {
                foreach (Sort sort in sorts)
                {
                    string columnFullName = sort.EntityColumns[0].FullName;
                    // Sort columns that also drive a section become GROUP BY columns. The other
                    // sort columns are turned into MAX(...) SQL formulas through their metadata,
                    // so they stay sortable without splitting the groups.
                    if (sections.ContainsDataField(columnFullName))
                    {
                        if (!this.groupByList.Contains(columnFullName))
                            this.groupByList.Add(columnFullName);
                    }
                    else
                    {
                        EntityColumnMetadata mdc = pageInfo.SetupData.Entities.GetColumnMetaData(columnFullName, false);
                        if (mdc == null)
                        {
                            // Metadata is created when it is missing, so the SQL formula override
                            // has somewhere to live.
                            mdc = new EntityColumnMetadata(sort.EntityColumns[0].ActualName);
                            sort.Entities[0].ColumnMetadatas.Add(mdc);
                        }
                        mdc.ColumnValue = GetSqlFuncName(sort.EntityColumns[0], GetMaxAggregateFunctionTemplate(sort.EntityColumns[0], sqlObject.DbConnect));
                        mdc.ColumnSource = Reports.EntityColumnSource.SqlFormula;
                        mdc.SqlFormulaSetForAggsInDB = true;
                    }
                    ConvertNonAggregateTextToSqlAggregate(columnFullName);
                }
            }

            // we can fix up the cells text and make a column list (including the group by(s))
            foreach (Cell cell in report.Cells) 
            {
                if (CanConvertToSqlAggregate(cell))
                {
                    ConvertFormulaCellToSqlAggregate(cell);
                }

                // if a linked report has specified fields, fix the sql for those too
                if (cell.LinkedReportData.HasData && cell.LinkedReportData.HasSpecficFields)
                {
                    foreach (LinkedReportField field in cell.LinkedReportData.LinkedReportFields) 
                    {
                        ConvertNonAggregateTextToSqlAggregate(field.FromField);
                    }
                }
            }

            // process joins
            foreach (Entity entity in report.Entities)
            {
                foreach (KeyColumn kc in entity.KeyColumns)
                {
                    // Join key columns must also be selected as group-by columns or aggregates, or
                    // the grouped query would reference columns that are not grouped.
                    ConvertNonAggregateTextToSqlAggregate(kc.FullKeyName);
                }
            }

            // process columns
            foreach (Column column in report.Columns)
            {
                // Column-level sorting is cleared because ordering now comes from the grouped
                // query's sorts.
                column.SortBy = null;
            }

            // need to do the needed work for addMetaData to process stuff for the summary sql
            report.SetExecutionReady(true);

            columnList = this.columnList;
            groupByList = this.groupByList;
            return true;
        }

        // converts non-agg cell formulas (no chance of syntax errors after a previous filter)
        private void ConvertFormulaCellToSqlAggregate(Cell cell)
        {
            if (cell.IsExecuteDataFormula)
            {
                List<CellVariable> vars = cell.Formula.GetVariables(CellVariableCollectionFilter.AggFunction);
                foreach (CellAggFunction var in vars)
                {
                    /*
                     * Summary Aggregates are either sums (non-distincts) or distinct counts
                     * Covert other aggregates to these - e.g. AVG(x) => SUM(x)/COUNT(x)
                     */
                    CellAggFunction.AggMethod aggMethodType = var.AggMethodType;
                    EntityColumn entityColumn = var.Entities[0].GetColumn(var.DataFields[0].FieldName);
                    string funcTemplate;
                    string columnNamePrefix;
                    // this is used to create the where clauses, etc for the aggregation method
                    CellAggFunction.AggMethod summaryAggMethodType = aggMethodType;
                    DbConfig dbConfig = sqlObject.DbConnect.GetDbConfig(sqlObject.DbConnect.DbType);
                    switch (aggMethodType)
                    {
                        case CellAggFunction.AggMethod.Average:
                            // AVG is computed per group in the database and cannot be re-summed,
                            // so its summary method becomes None and the cell reads the column
                            // value directly instead of wrapping it in another aggregate.
                            funcTemplate = dbConfig.AvgSql ?? "AVG(CAST({0} AS DECIMAL(38,10)))"; // the cast for netezza/postgres...they have additional decimal places
                            columnNamePrefix = "avg";
                            summaryAggMethodType = CellAggFunction.AggMethod.None;
                            break;
                        // A database COUNT per group is combined across groups by summing the
                        // partial counts, so the summary method becomes Sum; for example counts of
                        // 3 and 4 in two inner groups give 7 for the outer group.
                        case CellAggFunction.AggMethod.Count:
                            funcTemplate = dbConfig.CountSql ?? "COUNT({0})";
                            columnNamePrefix = "cnt";
                            summaryAggMethodType = CellAggFunction.AggMethod.Sum;
                            break;
                        // Distinct counts per group are also combined by Sum. This matches the
                        // outer distinct count only when a value cannot occur in two groups, which
                        // is why distinct counts outside the innermost group are screened out
                        // earlier by CanReAggregateAggFunctions.
                        case CellAggFunction.AggMethod.DistinctCount:
                            funcTemplate = dbConfig.DistinctCountSql ?? "COUNT(DISTINCT {0})";
                            columnNamePrefix = "dcnt";
                            summaryAggMethodType = CellAggFunction.AggMethod.Sum;
                            break;
                        // MAX and MIN keep their own method as the summary method, because the max
                        // of per-group maxima equals the overall max.
                        case CellAggFunction.AggMethod.Max:
                            funcTemplate = dbConfig.MaxSql ?? "MAX({0})";
                            columnNamePrefix = "max";
                            break;
                        case CellAggFunction.AggMethod.Min:
                            funcTemplate = dbConfig.MinSql ?? "MIN({0})";
                            columnNamePrefix = "min";
                            break;
                        // SUM keeps Sum as the summary method, since summing per-group sums gives
                        // the overall sum.
                        case CellAggFunction.AggMethod.Sum:
                            funcTemplate = dbConfig.SumSql ?? "SUM({0})";
                            columnNamePrefix = "sum";
                            break;
                        // Any method outside these six stops the conversion with an exception
                        // rather than producing wrong SQL. CanConvertToSqlAggregate and
                        // ContainsDataFieldAggregates are meant to keep other methods from
                        // reaching this point.
                        default:
                            throw new Exception(string.Format("AggMethod not found: {0}", aggMethodType));
                    }

                    // the "+" is needed to make sure it doesn't get dropped in the sql
                    string columnName = "+" + GetSqlFuncName(entityColumn, funcTemplate);
                    DataColumn dataColumn = sqlObject.AddColumn(columnList, columnName, null);

                    // A null schema name means no existing column holds this aggregate yet. A
                    // virtual column named like "amount_wrsum" is then registered on both the
                    // report entity and the setup entity, so metadata lookup can resolve it later,
                    // and execution sorts on the source column are redirected to it.
                    if (dataColumn.ColumnSchemaName == null)
                    {
                        // a "virtual" column that we will pass to addMetaData 
                        string virtColumnName = string.Format("{0}_wr{1}", entityColumn.Name, columnNamePrefix);
                        dataColumn.ColumnSchemaName = string.Format("{0}.{1}", entityColumn.EntityName, virtColumnName);
                        Entity overriddenEntity = pageInfo.Report.Entities.GetEntity(entityColumn.EntityName, false, true);
                        overriddenEntity.MakeUpdatable();
                        overriddenEntity.AddColumnToSchema(virtColumnName, AggregateColumnDataType, EntityColumnType.Aggregate);
                        Entity templateEntity = pageInfo.SetupData.Entities.GetEntity(entityColumn.EntityName, false, true);
                        templateEntity.MakeUpdatable();
                        templateEntity.AddColumnToSchema(virtColumnName, AggregateColumnDataType, EntityColumnType.Aggregate);
                        // Sorts on the original column are remapped here; without this, a sort
                        // would point at a column that is no longer selected once the query is
                        // grouped.
                        pageInfo.Report.ExecSorts.ModifySort(entityColumn.FullName, dataColumn.ColumnSchemaName);
                    }

                    // now update the formula being used by the aggregate function
                    // if this aggfunction is the entire formula (i.e. as opposed to "SUM([fields.amount]) + 3"), it can't just be a "Summary Aggregate" (agg on agg)
                    // e.g. AGG:SUM([fields.amount]) can go to Summary:SUM(SUM(fields.amount)) NOT legal
                    // so we make it of form Column Value:{fields.amount} 
                    string newFormula;
                    // A plain data cell gets the bare schema name. A formula gets either {name}
                    // when the value must not be re-aggregated, or a summary aggregate over
                    // {name}, such as SUM({x.amount_wrcnt}) for a count.
                    if (!cell.IsFormula)
                    {
                        newFormula = dataColumn.ColumnSchemaName;
                    }
                    else if (summaryAggMethodType == CellAggFunction.AggMethod.None)
                    {
                        newFormula = string.Format("{{{0}}}", dataColumn.ColumnSchemaName);
                    }
                    else
                    {
                        newFormula = string.Format("{0}({{{1}}})", CellAggFunctionCollectionBuilder.GetAggMethodText(summaryAggMethodType), dataColumn.ColumnSchemaName);
                    }

                    // Only the fragment of this aggregate is replaced, so constant parts of the
                    // formula are kept, for example the "+ 3" in "SUM([fields.amount]) + 3".
                    cell.Text = cell.Text.Replace(var.CellTextFragment, newFormula);
                }
            }

            //process the rest of the columns as group bys. Any name not in this group by list should be in the cell text fragment
            ConvertNonAggregateTextToSqlAggregate(cell.Text);
        }

        // processes non-agg text - could be cell (non-agg portions of the formulas), filters, joins, etc.
        private void ConvertNonAggregateTextToSqlAggregate(string text) 
        {
            foreach (EntityColumn column in EntityColumnsCollection.GetColumns(pageInfo, text)) 
            {
                // Aggregate columns were already produced by ConvertFormulaCellToSqlAggregate and
                // are skipped so they are not wrapped a second time.
                if (column.ColumnType != EntityColumnType.Aggregate) 
                {
                    // Group-by columns are selected as they are. Any other column must be wrapped
                    // in MAX so that it is legal in a grouped SELECT, and its full name is kept so
                    // the results can still be found under the original column.
                    if (this.groupByList.Contains(column.FullName))
                    {
                        sqlObject.AddColumn(columnList, column.FullName, null);
                    }
                    else
                    {
                        string columnName = "+" + GetSqlFuncName(column, GetMaxAggregateFunctionTemplate(column, sqlObject.DbConnect));

                        // add a column to hold the data in the results
                        sqlObject.AddColumn(columnList, columnName, column.FullName);
                    }
                }
            }
        }

        // Creates a sql safe column name
        private string GetSqlFuncName(EntityColumn entityColumn, string funcTemplate)
        {
            string entityObjectName = pageInfo.SetupData.Entities.GetDataObjectNameForSql(entityColumn.EntityName, sqlObject.DbConnect.EntityDelimiters, false, true, false);
            string columnNameForSql = string.Format("{0}{1}{2}", sqlObject.DbConnect.ColumnDelimiters[0], entityColumn.ActualName, sqlObject.DbConnect.ColumnDelimiters[1]);
            return string.Format(funcTemplate, entityObjectName + "." + columnNameForSql);
        }

        private static string GetMaxAggregateFunctionTemplate(EntityColumn column, DbConnect dbConnect)
        {
            // have to treat bit/bool differently - SQL Server doesn't have a min/max for it.
            if (column.DataType == BooleanDataType)
            {
                return dbConnect.GetDbConfig(dbConnect.DbType).BitBoolMaxSql;
            }

            // MAX is used because, within a group, a column outside the group-by list is expected
            // to hold one value, so MAX returns that value.
            return "MAX({0})";
        }
    }
}
