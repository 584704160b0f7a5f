/*
 * Builds a DataObjectBase query description for one data group: its select columns, joins,
 * filters, group filters and sorts, all limited to the group's entities. GetDataObject gathers
 * columns into the columnList scratch field through AddColumn. The columns come from cells,
 * formulas, conditionals, linked-report fields, key columns, sorts, filters, dynamic filters,
 * column sorts, join keys and formula sections. It then keeps the joins whose ends both lie in the
 * group and checks that every entity is reached. Filters are added, but for multi-data-source
 * objects only when CanAddFilters accepts the filter grouping, and sorts are collected in the
 * sortList scratch field. Both scratch lists live only for one call; the nested full-data object
 * is built by a separate instance, which leaves them untouched.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;
using DataColumnCommon = QuaneVo.Api.Common.DataColumn;


/*******************************************************************************
 * Creates a DataEntity from an ExecuteData DataEntityCollection
 *******************************************************************************/
namespace QuaneVo.Api.ExecuteData
{
    public class ExecuteDataObject
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// A select column plus a flag saying it is needed as a key or join column. AddColumn can
        /// raise the flag on a column added earlier, but never clears it.
        /// </summary>
        class SelectField
        {
            public string columnName;
            public bool isKeyOrJoin;
        };

        private ExecuteDataCommon ExecuteDataCommon;

        //temp global variables
        private List<SelectField> columnList;
        private List<Sort> sortList;
        /// <summary>
        /// Matches an innermost parenthesised group with no parentheses inside. In "(5&amp;(5|5))"
        /// it matches "(5|5)". CanAddFilters uses it to collapse the filter expression from the
        /// inside out.
        /// </summary>
        static readonly Regex NestedGroupRegex = new Regex(@"\([^()]+\)", RegexOptions.Compiled);
        private PageInfo pageInfo;

        #region " Constructor"

        /// <summary>
        /// Constructor
        /// </summary>
        public ExecuteDataObject(ExecuteDataCommon ExecuteDataCommon, PageInfo pageInfo)
        {
            this.ExecuteDataCommon = ExecuteDataCommon;
            this.pageInfo = pageInfo;
        }

        #endregion

        /// <summary>
        /// Get Data Object
        /// </summary>
        public DataObjectBase GetDataObject(ExecuteDataBuilderData data)
        {
            return GetDataObject(data, true);
        }
        public DataObjectBase GetDataObject(ExecuteDataBuilderData data, ExecuteDataBuilderData fullData)
        {
            return GetDataObject(data, fullData, true, false);
        }
        public DataObjectBase GetDataObject(ExecuteDataBuilderData data, bool isValidJoinRequired)
        {
            return GetDataObject(data, null, isValidJoinRequired, false);
        }

        public DataObjectBase GetDataObject(ExecuteDataBuilderData data, 
                                            ExecuteDataBuilderData fullData, 
                                            bool isValidJoinRequired, 
                                            bool isMultiDataSourceObject)
        {
            bool bShowAllOutputForRelationProcessing = true;

            // More than one cartesian group makes every sort below be followed by key-column sorts
            // of its entities.
            bool cartesianCheck = this.ExecuteDataCommon.DataCollectionCartesian.Count > 1;

            // The data object type comes from the first entity's data source and object type, so
            // the group must hold at least one entity.
            Entity entity0 = data.entities[0];
            DataObjectBase dataObject =
                DataObjectBase.GetDataObject(ExecuteDataCommon.pageInfo, entity0.DataSourceId, entity0.ObjectType, false);
            // The object is marked as one of several queries whenever more than one
            // multi-data-source group exists.
            dataObject.IsMultiDataQueries = (ExecuteDataCommon.DataCollectionMultiDataSource.Count > 1);

            // Fresh scratch lists for this call. AddColumn and AddSort write into them.
            columnList = new List<SelectField>();
            sortList = new List<Sort>();

            ReportJoinCollection joins = new ReportJoinCollection(ExecuteDataCommon.pageInfo);

            EntityColumnsCollection columns = ExecuteDataCommon.entities.EntityColumns;
            //add columns to sql
            foreach (Cell cell in ExecuteDataCommon.cells)
            {
                // Only data cells whose entity belongs to this group become columns. The data type
                // is taken from the entity column of the same name.
                if (InDataEntities(data, cell))
                {
                    AddColumn(data, cell.Text, columns.GetColumn(cell.Text).DataType, false);
                }

            }

            foreach (Cell cell in ExecuteDataCommon.cells)
            {
                // Formula cells, both native and spreadsheet style, contribute the columns they
                // reference. AddFormulaColumns keeps only those in this group.
                if (cell.IsFormula || Cell.IsExcelFormula(pageInfo, cell.RichText))
                {
                    AddFormulaColumns(data, columns, cell.Text);
                }

                //Conditional columns
                foreach (string formula in cell.Conditionals.GetUnTokenizedFormulas())
                {
                    AddFormulaColumns(data, columns, formula);
                }

                if (cell.LinkedReportData.HasData)
                {
                    if (cell.LinkedReportData.HasLinkedReportCondition)
                    {
                        AddFormulaColumns(data, columns, cell.LinkedReportData.LinkedReportCondition);
                    }

                    if (cell.LinkedReportData.HasSpecficFields)
                    {
                        foreach (LinkedReportField field in cell.LinkedReportData.LinkedReportFields)
                        {
                            // A linked-report field is selected only when the entity named in its
                            // FromField belongs to this group.
                            if (data.ContainsEntityName(Common.Utilities.GetEntityName(field.FromField)))
                            {
                                AddColumn(data, field.FromField, columns.GetColumn(field.FromField).DataType);
                            }
                        }
                    }
                }
            }

            foreach (Entity entity in data.entities)
            {
                foreach (KeyColumn keyColumn in entity.KeyColumns)
                {
                    // The group column name depends on the entity's GroupByFlag, and a null name
                    // means there is none. The key name is added with the key flag set.
                    string gColumnName = keyColumn.GetFullGroupName(entity.GroupByFlag);
                    if (gColumnName != null)
                    {
                        AddColumn(data, gColumnName, -1);
                    }

                    if (keyColumn.FullKeyName != null)
                    {
                        AddColumn(data, keyColumn.FullKeyName, -1, true);
                    }
                }
            }

            //add sorts
            foreach (Sort sort in ExecuteDataCommon.sorts)
            {
                foreach (EntityColumn sortCol in sort.EntityColumns)
                {
                    if (data.ContainsEntityName(sortCol.GetEntity().Name))
                    {
                        AddColumn(data, sortCol.FullName);
                    }
                }
            }

            //add filters (this is for formulas)
            foreach (Filter filter in ExecuteDataCommon.filters)
            {
                if (filter.IsFormula)
                {
                    // Formula filters contribute each referenced column in the group. Other
                    // filters add their FilterText once per group entity they name, and AddColumn
                    // drops the repeats.
                    foreach (EntityColumn entityColumn in filter.EntityColumns)
                    {
                        if (data.ContainsEntityName(entityColumn.GetEntity().Name))
                        {
                            AddColumn(data, entityColumn.FullName);
                        }
                    }
                }
                else
                {
                    if (bShowAllOutputForRelationProcessing)
                    {                    
                        //filters to string and null fields needs to be added too
                        foreach (string EntityName in filter.EntityNames)
                        {
                            if (data.ContainsEntityName(EntityName))
                            {
                                AddColumn(data, filter.FilterText);
                            }
                        }                        
                    }
                }
            }

            //add filters (this is for Dynamic Filters)
            
            foreach (ReportDynamicFilter rdf in ExecuteDataCommon.dynamicFilters)
            {
                // A dynamic filter starting with "=" is parsed as a formula. Otherwise it is taken
                // as a single column name and kept only when its entity is in the group.
                if (rdf.Text.StartsWith("="))
                {
                    AddFormulaColumns(data, columns, rdf.Text);
                }
                else if (data.ContainsEntityName(Common.Utilities.GetEntityName(rdf.Text)))
                {
                    AddColumn(data, rdf.Text);
                }
            }

            //add column sortings 
            foreach (Column column in ExecuteDataCommon.columns)
            {
                if (!string.IsNullOrWhiteSpace(column.SortBy))
                {
                    // Column SortBy values follow the same rule: "=" marks a formula, anything
                    // else is one column.
                    if (column.SortBy.StartsWith("="))
                    {
                        AddFormulaColumns(data, columns, column.SortBy);
                    }
                    else if (data.ContainsEntityName(Common.Utilities.GetEntityName(column.SortBy)))
                    {
                        AddColumn(data, column.SortBy);
                    }
                }
            }
            


            //add joins
            if (bShowAllOutputForRelationProcessing)
            {
                //for multiple entities make sure to add the dataobject's joins first
                foreach (Join join in ExecuteDataCommon.joins)
                {

                    // Join key columns are added, flagged as key/join, for whichever end of each
                    // join is in this group. AddKeyColumns skips subquery expressions.
                    if (data.ContainsEntityName(join.EntityFromName))
                    {
                        AddKeyColumns(data, join.JoinColumns.FromColumns);                        
                    }

                    if (data.ContainsEntityName(join.EntityToName))
                    {
                        AddKeyColumns(data, join.JoinColumns.ToColumns);
                    }
                }


                //add sections
                foreach (Section sect in ExecuteDataCommon.sections)
                {
                    if (sect.IsFormula)
                    {
                        AddFormulaColumns(data, columns, sect.GroupBreakName);
                    }
                }
            }

            // A breakoff group selects the From-side key columns of its join back to the parent
            // group.
            if(data.isMultiDataSourceBreakoff)
            {
                Reports.Join joinToBreakOff = ExecuteDataCommon.GetJoin(data, data.joinData);
                if (joinToBreakOff != null)
                {
                    AddKeyColumns(data, joinToBreakOff.JoinColumns.FromColumns);
                }
            }


            // A parent group selects the To-side key columns for every breakoff that points at it.
            // This way both sides of a cross-source join appear in their respective queries.
            foreach (ExecuteDataBuilderData breakedoffData in ExecuteDataCommon.DataCollectionCartesian)
            {
                if(breakedoffData.isMultiDataSourceBreakoff && breakedoffData.joinData == data)
                {
                    Reports.Join joinToBreakOff = ExecuteDataCommon.GetJoin(breakedoffData, breakedoffData.joinData);
                    if(joinToBreakOff != null)
                    {
                        AddKeyColumns(data, joinToBreakOff.JoinColumns.ToColumns);
                    }
                }
            }

            foreach (SelectField field in columnList)
            {
                // The select columns keep the order in which AddColumn first saw each name.
                dataObject.DataColumns.Add(new DataColumnCommon(ExecuteDataCommon.pageInfo, field.columnName, field.isKeyOrJoin));
            }

            if (data.entities.Count > 1)
            {
                HashSet<string> entitiesFound = new HashSet<string>();
                foreach (Join join in ExecuteDataCommon.joins)
                {                
                    // A join is kept only when both of its ends are in this group. entitiesFound
                    // collects every entity such joins reach.
                    if (ContainsEntity(data, join.EntityToName) && ContainsEntity(data, join.EntityFromName))
                    {
                        if (!entitiesFound.Contains(join.EntityFromName))
                            entitiesFound.Add(join.EntityFromName);

                        if (!entitiesFound.Contains(join.EntityToName))
                            entitiesFound.Add(join.EntityToName);

                        dataObject.Joins.Add(join);
                    }
                }

                if(isValidJoinRequired)
                {
                    // Every entity must be reached by a kept join, otherwise this throws. Example:
                    // group {A, B, C} with only the join A-B gives entitiesFound {A, B}. Since 2
                    // is not 3, the message ends with "C,".
                    if(entitiesFound.Count != data.entities.Count)
                    {
                        StringBuilder extraEntitiesStr = new StringBuilder();
                        foreach (Entity entity in data.entities)
                        {
                            if(!entitiesFound.Contains(entity.Name))
                                extraEntitiesStr.Append(entity.Name + ",");
                        }

                        throw new Exception("Error in ExecuteDataObject.GetDataObject(): Join not found for: "  +
                                extraEntitiesStr.ToString());
                    }
                    dataObject.Joins.ValidateJoinOrder();

                }
            }

            // The base object is the From entity of the first join, or the first entity when the
            // object has no joins.
            dataObject.BaseDataObjectName = dataObject.Joins.Count > 0 ? dataObject.Joins[0].EntityFromName : data.entities[0].Name;
            

            // Ordinary objects always take the filters. A multi-data-source object takes them only
            // when CanAddFilters accepts the filter grouping.
            if (!isMultiDataSourceObject)
            {
                AddFilters(data, dataObject);
            }

            else if (CanAddFilters())
            {

                AddFilters(data, dataObject);
            }

            //find sorts that from the entities
            
            foreach (Sort sort in ExecuteDataCommon.sorts)
            {
                // A sort can match several group entities, but AddSort ignores a SortText it
                // already holds.
                foreach (string sortEntityName in sort.EntityNames)
                {
                    if (data.ContainsEntityName(sortEntityName))
                    {
                        AddSort(sort);
                    }
                }
            }

            if(cartesianCheck)
            {
                // The count is read again on every iteration, so key sorts appended here are
                // visited too. AddSort's SortText check stops exact repeats.
                for (int i = 0; i < sortList.Count; i++)
                {
                    Sort sort = sortList[i];
                    foreach(Entity entity in sort.Entities)
                    {
                        foreach(KeyColumn keyColumn in entity.KeyColumns)
                        {
                            AddSort(new Sort(ExecuteDataCommon.pageInfo, keyColumn.GetFullKeyAlias(pageInfo), sort.AscendingFlag), -1);
                        }
                    }

                }
            }
            //add sorts
            foreach (Sort s in sortList)
            {
                // The data object receives copies made by the Sort copy constructor rather than
                // the scratch entries.
                dataObject.Sorts.Add(new Sort(pageInfo, s));
            }

            //add a full dataobject for all the columns
            //this is needed to fullfill parent/child properties
            if(fullData != null)
            {
                ExecuteDataObject ed = new ExecuteDataObject(ExecuteDataCommon, pageInfo);
                dataObject.FullDataObject = ed.GetDataObject(fullData, false);
            }
            
            // Clearing the scratch lists means AddColumn and AddSort can only be used inside a
            // GetDataObject call.
            columnList = null;      //get rid of global var
            sortList = null;        //get rid of global var

            return dataObject;
        }

        #region " Helpers"
        /// <summary>
        /// A linear, case-sensitive name comparison over the group's entities.
        /// </summary>
        private bool ContainsEntity(ExecuteDataBuilderData data, string entityName)
        {
            foreach(Entity entity in data.entities)
            {
                if(entity.Name == entityName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a multi-data-source object may carry the report filters. Any filter
        /// equal to the empty string rejects it. With no formula filters, a single filter or
        /// filters joined only by AND are accepted. Otherwise the filters are reduced to an
        /// expression of data source ids, and it is accepted only if no OR mixes two sources.
        /// </summary>
        private bool CanAddFilters()
        {
            ReportFilterCollection filters = ExecuteDataCommon.filters;

            //special case for empty string filters.
            if (filters.Exists(f => f.Value == string.Empty &&
                                            f.Operator == wrFilterOperator.EqualTo))
            {
                return false;
            }

            if (!filters.Exists(f => f.IsFormula))
            {
                // Every filter except the last is checked for an OR link (AndFlag false). If none
                // has one, all the filters combine with AND.
                if (filters.Count < 2 || // Or there is just one filter...
                    !filters.Exists(f => filters.IndexOf(f) < (filters.Count - 1) && //... or there are more than one filters, but none of them are grouped
                                                           f.AndFlag == false))
                {
                    return true;
                }
            }

            // Filters that together touch fewer than two distinct data sources cannot mix sources,
            // so they are accepted.
            List<int>  filterIds = new List<int>();
            
            foreach(Filter filter in filters)
            {
                foreach(Entity entity in filter.Entities)
                {
                    if(!filterIds.Contains(entity.DataSourceId))
                    {
                        filterIds.Add(entity.DataSourceId);
                    }
                }
            }
            
            if(filterIds.Count < 2)
            {
                return true;
            }

            StringBuilder formula = new StringBuilder("");
            bool and = true;
            bool wasgrouped = false;
            int paren = 0;
            // Each filter becomes its single data source id. The link to the previous filter comes
            // from that filter's AndFlag ("&" or "|"), and parentheses come from GroupWithNext and
            // the group start and end counts. A filter spanning two sources rejects at once.
            // Example: ds 5 (OR, grouped with next), ds 5 (AND), ds 7 gives "(5|5)&7".
            foreach (Filter filter in filters)
            {
                List<int> filtersInFilter = new List<int>();
                foreach (Entity entity in filter.Entities)
                {
                    if (!filtersInFilter.Contains(entity.DataSourceId))
                    {
                        filtersInFilter.Add(entity.DataSourceId);
                    }
                }

                if (filtersInFilter.Count > 1)
                {
                    return false;
                }

                if (formula.Length > 0)
                {
                    formula.Append(and ? "&" : "|");
                }
                and = filter.AndFlag;
                if (filter.GroupWithNext && !wasgrouped)
                {
                    formula.Append("(");
                    paren++;
                }
                for(int i = 0; i < filter.GroupStartCnt; i++)
                {
                    formula.Append("(");
                    paren++;
                }
                

                // Each data source id is written as digits with no separator. The parsing below
                // reads each id up to the next operator.
                formula.Append(filtersInFilter[0]);
                if (!filter.GroupWithNext & wasgrouped)
                {
                    if(paren > 0)
                    {
                        formula.Append(")");
                        paren--;
                    }
                }
                for (int i = 0; i < filter.GroupEndCnt && paren > 0; paren--, i++)
                {
                    formula.Append(")");
                }
                wasgrouped = filter.GroupWithNext;
            }

            // Groups still open are closed, and the whole expression is wrapped. The example
            // becomes "((5|5)&7)".
            for(int i = 0; i < paren; i++)
            {
                formula.Append(")");
            }

            string formulastr = "(" + formula.ToString() + ")";

            // Innermost groups are collapsed until none remain. "(5|5)" becomes "5" because both
            // OR operands are source 5. "(5&7)" becomes "5&7", since AND may mix sources. "(5|7)"
            // rejects because the id after "|" differs from the one already collected.
            while (true)
            {
                MatchCollection matches = NestedGroupRegex.Matches(formulastr);

                if(matches.Count == 0)
                {
                    break;
                }

                foreach (var match in matches)
                {
                    string innerFormula = match.ToString();

                    bool SingleDS = true;
                    List<string> testList = new List<string>();
                    for (int i = 1; i < (innerFormula.Length - 1); i++)
                    {
                        if (innerFormula[i] == '|')
                        {
                            // The operand after "|" runs up to the next operator, or up to the
                            // closing parenthesis.
                            int end = innerFormula.IndexOfAny(new[] { '&', '|' }, i + 1);
                            if (end < 0) end = innerFormula.Length - 1;
                            string nextId = innerFormula.Substring(i + 1, end - i - 1);
                            if(testList.Count > 1 ||
                               (testList.Count == 1 && (nextId != testList[0])))  
                            {
                                SingleDS = false;
                                break;
                            }
                            i = end - 1; //skip next id; 
                        }
                        else if ( innerFormula[i] != '&')
                        {
                               // A plain operand is read up to the next operator and recorded
                               // once. i is set one position back because the for loop advances
                               // it.
                               int end = innerFormula.IndexOfAny(new[] { '&', '|' }, i);
                               if (end < 0) end = innerFormula.Length - 1;
                               string id = innerFormula.Substring(i, end - i);
                               if(!testList.Contains(id))
                               {
                                    testList.Add(id);
                               }
                               i = end - 1;
                        }
                    }

                    if (SingleDS == false)
                    {
                        return false;
                    }

                    // The group is replaced by its distinct ids joined with "&", so outer levels
                    // see a parenthesis-free operand.
                    formulastr = formulastr.Replace(innerFormula, string.Join("&", testList));

                }
            }    
            
            return true;
        }


        /// <summary>
        /// Each column named in the formula text is wrapped in a Cell so that InDataEntities can
        /// apply the same group filter used for ordinary cells.
        /// </summary>
        private void AddFormulaColumns(ExecuteDataBuilderData data, EntityColumnsCollection columns, string text)
        {
            //add columns contained in formula
            foreach (string columnName in EntityColumnsCollection.GetColumnNames(ExecuteDataCommon.pageInfo, text, true))
            {
                if (InDataEntities(data, new Cell(ExecuteDataCommon.pageInfo, columnName, true)))
                {
                    AddColumn(data, columnName, columns.GetColumn(columnName).DataType);
                }
            }
        }

        private void AddFilters(ExecuteDataBuilderData data, DataObjectBase dataObject)
        {
            foreach (Filter filter in ExecuteDataCommon.filters)
            {
                // A filter is attached only when every entity it names is in this group. A filter
                // naming no entity passes as well.
                if (!filter.EntityNames.ToList().Exists(en => !data.ContainsEntityName(en)))
                {
                    dataObject.Filters.Add(filter);
                }
            }

            foreach (GroupFilter filter in ExecuteDataCommon.groupFilters)
            {
                if (data.ContainsEntityName(filter.EntityName))
                {
                    dataObject.GroupFilters.Add(filter);
                }
            }
        }

        public void AddJoins(ExecuteDataBuilderData data, ReportJoinCollection joins)
        {
            // Builds a full data object for the group, with join validation on, and merges its
            // joins into the given collection while skipping entity pairs already present.
            foreach (Join join in GetDataObject(data).Joins)
            {
                if (joins.GetItem(join.EntityFromName, join.EntityToName, true) == null)
                {
                    joins.Add(join);
                }
            }    
        }

        private bool InDataEntities(ExecuteDataBuilderData data, Cell cell)
        {
            // Only data cells whose entity is in this group count.
            return cell.IsData &&
                   data.ContainsEntityName(cell.EntityName);
        }

        private void AddKeyColumns(ExecuteDataBuilderData data, KeyColumnCollection keyColumns)
        {
            foreach (KeyColumn keyColumn in keyColumns)
            {
                //Do no add SubQuery join columns here            
                if (keyColumn.ExpressionType != JoinExpressionType.SubQuery)
                {
                    AddColumn(data, keyColumn.FullKeyName, -1, true);
                }
            }
        }

        /// <summary>
        /// Columns whose metadata marks them as formula-sourced are expanded into the columns their
        /// formula references, recursively. Other names are added once by exact name, and a later
        /// key/join add raises the flag on the entry already in the list.
        /// </summary>
        private void AddColumn(ExecuteDataBuilderData data, string columnName, int dataType = -1, bool isKeyOrJoin = false)
        {
            EntityColumnMetadata metadata = pageInfo.SetupData.Entities.GetColumnMetaData(columnName);

            if(metadata != null && metadata.ColumnSource == EntityColumnSource.LanvalinFormula)
            {
                AddFormulaColumns(data, ExecuteDataCommon.entities.EntityColumns, metadata.ColumnValue);
                return;
            }

            foreach (SelectField field in columnList)
            {
                if (field.columnName == columnName)
                {
                    if (isKeyOrJoin)
                    {
                        field.isKeyOrJoin = isKeyOrJoin;
                    }

                    return;
                }
            }
            
            SelectField field1 = new SelectField();
            field1.columnName = columnName;
            field1.isKeyOrJoin = isKeyOrJoin;
            columnList.Add(field1);
        }

        private void AddSort(Sort newSort, int insertIdx = -1)
        {
            // Sorts are deduplicated by SortText. A non-negative index inserts the sort, and -1
            // appends it.
            foreach(Sort sort in sortList)
            {
                if(sort.SortText == newSort.SortText)
                {
                    return;
                }
            }

            if(insertIdx >= 0)
            {
                sortList.Insert(insertIdx, newSort);
            }
            else
            {
                sortList.Add(newSort);
            }
        }

        private string GetEmbeddedDataField(string str)
        {
            // Returns the first brace-enclosed piece with its braces, so "a{b}c" gives "{b}". It
            // returns null when there is no "{" or no "}" after it.
            int start = str.IndexOf('{');
            if (start != -1)
            {
                int end = str.IndexOf('}', start);
                if (end != -1)
                {
                    return str.Substring(start, end - start + 1);
                }
            }

            return null;
        }

        #endregion

    }
}
