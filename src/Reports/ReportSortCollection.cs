/*
 * Holds the report's ordered list of sorts and moves them between a DataSet table and Sort
 * objects. LoadData converts stored identifiers and formulas into display names, and SaveData
 * converts them back and writes each sort's list position as its order. Validate drops sorts whose
 * formula fails to parse or whose columns are missing or not allowed for sorting, and records a
 * validation error for each one. List order matters: it becomes order_num on save, and EntityNames
 * uses it to rank entities for OuterSection in the section collection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Data;
using System.Linq;
using System.Web;
using QuaneVo.Api;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class ReportSortCollection : List<Sort>
    {
        public ReportSortCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public bool HasChangedDynamicSort { get; set; }

        public void LoadData(DataSet ds, string sortType)
        {
            // A null DataSet leaves the current sorts in place; a DataSet without the named table
            // clears them and adds nothing.
            if (ds == null) { return; }

            Clear();

            DataTable dt = ds.Tables[sortType];

            if (dt != null)
            {
                Utilities.VerifyColumnName(dt, "sort_title");
                Utilities.VerifyColumnName(dt, "sort_formula");

                foreach (DataRow dr in dt.Rows)
                {
                    Sort sort = new Sort(pageInfo);

                    // A leading '=' marks a formula, whose stored field names are converted to
                    // alias names; anything else is a single stored id, mapped to its mnemonic.
                    if (dr["sort_name"].ToString()[0] == '=')
                    {
                        sort.SortText = CellFormula.ConvertDbToAliasNames(pageInfo, dr["sort_name"].ToString());
                    }
                    else
                    {
                        sort.SortText = pageInfo.GetMnemonicFromId(dr["sort_name"].ToString());
                    }

                    sort.Title = dr["sort_title"].ToString();
                    sort.AscendingFlag = Convert.ToBoolean(dr["ascending_flag"]);

                    this.Add(sort);
                }
            }
        }

        // Ensure that all the sorts in the collection are contained in the DataSource XML
        public void Validate(bool removeStaleData)
        {
            List<Sort> sortsToRemove = new List<Sort>();

            foreach (Sort sort in this)
            {
                if (sort.IsFormula)
                {
                    // The formula has to be built before its syntax and data fields can be
                    // checked.
                    sort.CreateFormula();

                    if (sort.Formula.HasSyntaxError)
                    {    
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.SortFormulaSyntaxError, new string[] { sort.SortText }));
                        sortsToRemove.Add(sort);
                    }
                    else
                    {
                        foreach (CellDataField df in sort.DataFieldsInFormula)
                        {
                            // Braces are stripped from each field name before lookup. A field must
                            // both exist and be visible for sorts, otherwise the whole sort is
                            // dropped. A sort with several bad fields is queued and reported once
                            // for each bad field.
                            if (pageInfo.Report.Entities.EntityColumns.GetColumn(df.Name.Replace("{", "").Replace("}", ""), null) == null ||
                                !df.Entity.IsVisibleColumn(Utilities.GetColumnName(df.Name.Replace("{", "").Replace("}", "")), true, Entity.ColumnTypeFilter.Sorts))
                            {
                                pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.SortDataFieldNotFound, new string[] { sort.SortText }));
                                sortsToRemove.Add(sort);
                            }
                        }//foreach
                    }//else
                }//if
                else
                {
                    if (pageInfo.Report.Entities.EntityColumns.GetColumn(sort.SortText, null) == null)
                    {
                        pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.SortDataFieldNotFound, new string[] { sort.SortText }));
                        sortsToRemove.Add(sort);
                    }
                }//else

                // Applies to every sort, including those about to be removed.
                sort.Title = Utilities.RemoveScriptAttacks(sort.Title);
            }//foreach(sort)

            // Removal is deferred because changing a List<T> while a foreach enumerates it throws
            // InvalidOperationException.
            foreach (Sort sortToRemove in sortsToRemove)
            {
                Remove(sortToRemove);
            }
        }

        public void SaveData(DataSet ds, string sortType)
        {
            DataTable dt = ds.Tables[sortType];

            foreach (Sort sort in this)
            {
                DataRow dr = dt.NewRow();

                if (sort.IsFormula)
                {
                    // The reverse of LoadData: formulas go back to stored field names and plain
                    // sorts go back to their stored id.
                    dr["sort_name"] = CellFormula.ConvertAliasToDbNames(pageInfo, sort.SortText);
                }
                else
                {
                    dr["sort_name"] = pageInfo.GetIdFromMnemonic(sort.SortText);
                }

                if (!string.IsNullOrWhiteSpace("sort_title"))
                {
                    dr["sort_title"] = sort.Title;
                }

                // The row's order comes from the sort's current position in the list, so
                // reordering the list changes the saved order.
                dr["order_num"] = IndexOf(sort);
                dr["ascending_flag"] = sort.AscendingFlag;

                dt.Rows.Add(dr);
            }
        }

        public bool HasNonSqlSorts()
        {
            foreach (Sort sort in this)
            {
                // A formula sort that cannot be turned into SQL means that sort has to be applied
                // outside the database.
                if (sort.IsFormula && !sort.CanTranslateFormulaToSql())
                {
                    return true;
                }
            }

            return false;
        }

        public Sort NewSort()
        {
            return new Sort(pageInfo);
        }

        // Get sort based on Pk name or Formula
        public Sort GetSort(string sortName)
        {
            foreach (Sort sort in this)
            {
                if (sort.SortText == sortName)
                {
                    return sort;
                }
            }

            return null;
        }

        // Copy sorts to another sort collection
        public void Copy(ReportSortCollection sortsFrom)
        {
            this.Clear();

            foreach (Sort sort in sortsFrom)
            {
                
                // Each sort is rebuilt from the source sort against this collection's pageInfo
                // rather than being shared between collections.
                this.Add(new Sort(pageInfo, sort));
            }
        }

        /// <summary>
        /// Distinct entity names in order of first appearance across the sorts. OuterSection uses
        /// the position in this array as nesting depth.
        /// </summary>
        public string[] EntityNames
        {
            get
            {
                List<string> entityNames = new List<string>();

                foreach (Sort sort in this)
                {
                    foreach (string entityName in sort.EntityNames)
                    {
                        if (!entityNames.Contains(entityName))
                        {
                            entityNames.Add(entityName);
                        }
                    }
                }

                return entityNames.ToArray();
            }
        }

        public bool ContainsFormulaSort()
        {
            foreach (Sort sort in this)
            {
                if (sort.IsFormula)
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasFormulaSyntaxErrors()
        {
            foreach (Sort sort in this)
            {
                if (sort.IsFormula && sort.Formula.HasSyntaxError) { return true; }
            }

            return false;
        }

        public void GetParameters(ReportParameterCollection parameters)
        {
            foreach (Sort sort in this)
            {
                sort.GetParameters(parameters);
            }
        }

        /// <summary>
        /// Renames every sort whose text matches, not just the first.
        /// </summary>
        public void ModifySort(string oldName, string newName)
        {
            foreach (Sort sort in this)
            {
                if (sort.SortText == oldName)
                {
                    sort.SortText = newName;
                }
            }
        }

        /// <summary>
        /// Removes only the first sort whose text matches sortName, and returns whether one was
        /// found.
        /// </summary>
        public bool RemoveSort(string sortName)
        {
            Sort sort = GetSort(sortName);

            if (sort != null)
            {
                Remove(sort);
            }

            return sort != null;
        }

        public void SetExecutionReady()
        {
            foreach (Sort sort in this)
            {
                sort.SetExecutionReady();
            }
        }

        public void ResetExecution()
        {
            foreach (Sort sort in this)
            {
                sort.ResetExecution();
            }
        }

        private PageInfo pageInfo;
    }
}
