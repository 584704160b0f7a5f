/*
 * Filters and sorts the rows of a DataTable in memory using report formulas.
 * FilterDataTableByFormula evaluates every filter's formula for each row through a
 * FilterValueProvider, turns each filter into a True or False term with EvaluateFormulaFilterRow,
 * and joins the terms with AND, OR and parentheses in GetFilterBooleanStringForRow.
 * DataTable.Compute then decides whether the row stays. SortDataTable takes all rows out as value
 * arrays and orders them with a comparison that uses either formula results or plain column values
 * for each sort key in turn. It then adds the rows back in the new order, so both methods change
 * the given table in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;
using Infragistics.WebUI.CalcEngine;
using Infragistics.WebUI.UltraWebCalcManager;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.Data
{
    public class DataTableFormulaEvaluator
    {
        public static void FilterDataTableByFormula(PageInfo pageInfo, DataTable dt, List<Filter> filters, bool useEntityNames)
        {
            // With no filters the table is left untouched and nothing is logged.
            if (filters.Count == 0) { return; }
            Log.GetLogger("Lanvalin Logger").Warn("Doing in memory filter evaluation. This may cause slow performance with large data sets");
            // This table has no columns or rows; it is used only for its Compute method, which
            // evaluates the joined boolean text such as "(True AND False) OR True".
            DataTable commonColumnsDataTable = new DataTable();
            // One provider is shared by every row; GetFilterBooleanStringForRow points it at the
            // current row before any formula runs.
            FilterValueProvider valueProvider = new FilterValueProvider(pageInfo, dt.Columns, useEntityNames);
            using (new PerfLog("FormulaFilter", pageInfo, PerfLog.Level.Info))
            {
                // Walking from the last row down means RemoveAt only shifts rows that were already
                // visited, so no row is skipped.
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    DataRow row = dt.Rows[i];
                    string filterBooleanString = DataTableFormulaEvaluator.GetFilterBooleanStringForRow(filters, valueProvider, row);
                    // The empty second argument applies no row filter to Compute, and the result
                    // is cast straight to bool.
                    bool showRow = (bool)commonColumnsDataTable.Compute(filterBooleanString, "");
                    if (!showRow)
                    {
                        dt.Rows.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one boolean expression for a row, with one True or False term per filter in list
        /// order. The connector written before a filter comes from the previous filter's AndFlag. A
        /// run of filters with GroupWithNext set, plus the filter that ends the run, is wrapped in
        /// parentheses, and GroupStartCnt and GroupEndCnt add extra opening and closing ones.
        /// Example: A (AndFlag true, GroupWithNext true), B (AndFlag false, GroupWithNext false), C
        /// gives "(A AND B) OR C", with each letter replaced by True or False.
        /// </summary>
        public static string GetFilterBooleanStringForRow(List<Filter> filters, FilterValueProvider formulaValueProvider, DataRow row)
        { 
            StringBuilder filterBooleanStringBuilder = new StringBuilder("");
            // Its start value is never written out, because no connector is added before the first
            // term.
            bool prevAndFlag = true;
            bool prevGroupWithNext = false;
            // Counts parentheses opened and not yet closed; closing steps run only while it is
            // above zero, and the loop after the filters closes whatever remains, so the text
            // always balances.
            int groupStartCountLeft = 0;
            
            formulaValueProvider.SetCurrentFilterRow(row);
            foreach (var filter in filters)
            {
                // A plain field filter without a formula is changed in place, so text Amount
                // becomes ={Amount} and CreateFormula can build a formula from it; the null check
                // on Formula limits this wrapping to filters with no formula attached.
                if (!filter.IsFormula && filter.Formula == null)
                {
                   filter.FilterText = "={" + filter.FilterText + "}";
                }
                filter.CreateFormula();
                bool isBoolean = filter.DataType == (int)FilterValueDataType.BOOLEAN;
                // The filter's comparison values, read as execution values; Between and NotBetween
                // use the first two as bounds.
                List<string> currentValueArray = filter.ValueArray(DataValue.ValueType.ExecuteValue);
                
                object formulaReturnValue = filter.Formula.Evaluate(formulaValueProvider, true, false);
                // An evaluation error aborts the whole filter pass with an exception carrying the
                // engine's message, rather than treating the row as excluded.
                if (formulaReturnValue is UltraCalcErrorValue)
                {
                    throw new Exception("There is an error in one or more filter formulas on the report, please check the filters: " + ((UltraCalcErrorValue)formulaReturnValue).Message);
                }
                IComparable comparableFormulaReturnValue = (IComparable)formulaReturnValue;
                // Boolean results become the string "1" or "0"; the value is read back through its
                // text, so bool.Parse accepts both a bool and its printed form.
                if (isBoolean) { comparableFormulaReturnValue = (bool.Parse(comparableFormulaReturnValue.ToString()) == true) ? "1" : "0"; }
                if (filterBooleanStringBuilder.Length > 0)
                {
                    filterBooleanStringBuilder.Append(prevAndFlag ? " AND " : " OR ");
                }
                prevAndFlag = filter.AndFlag;
                // Opens a group only at the first filter of a GroupWithNext run, not at every
                // member of it.
                if (filter.GroupWithNext && !prevGroupWithNext)
                {
                    filterBooleanStringBuilder.Append("(");
                    groupStartCountLeft++;
                }
                for (int iter = 0; iter < filter.GroupStartCnt; iter++)
                {
                    filterBooleanStringBuilder.Append("(");
                    groupStartCountLeft++;
                }
                // Append(bool) writes True or False, which Compute reads as boolean literals.
                filterBooleanStringBuilder.Append(DataTableFormulaEvaluator.EvaluateFormulaFilterRow(comparableFormulaReturnValue, currentValueArray, filter.Operator));
               
                // The first filter after a GroupWithNext run closes the group that run opened.
                if (!filter.GroupWithNext && prevGroupWithNext && groupStartCountLeft > 0)
                {
                    filterBooleanStringBuilder.Append(")");
                    groupStartCountLeft--;
                }
                // Closes up to GroupEndCnt groups, but never more than are currently open.
                for (int iter = 0; (iter < filter.GroupEndCnt && groupStartCountLeft > 0); groupStartCountLeft--, iter++)
                    {
                        filterBooleanStringBuilder.Append(")");
                    }
                // Remembered so the next filter knows whether it continues a run or ends one.
                prevGroupWithNext = filter.GroupWithNext;
            }
            for (int iter = 0; iter < groupStartCountLeft; iter++)
            {
                filterBooleanStringBuilder.Append(")");
            }
            return filterBooleanStringBuilder.ToString();
        }

        /// <summary>
        /// Compares one formula result with the filter's values under one operator. Each value
        /// whose type differs from the result is type-matched with ConsolidateTypeForComparison,
        /// which can also replace the result itself. After the loop filterValueComparable holds the
        /// last converted value, and single-value operators such as EqualTo or Contains compare
        /// against it; Between, NotBetween, OneOf and NotOneOf use the converted list. Text
        /// operators compare ToString forms and are case-sensitive.
        /// </summary>
        static bool EvaluateFormulaFilterRow(IComparable formulaReturnValue, List<string> valueArray, wrFilterOperator filterOperator)
        {
            IComparable returnValueComparable = formulaReturnValue;
            // Reading valueArray[0] here means an empty value list fails with an index exception
            // before any comparison.
            IComparable filterValueComparable = (IComparable)valueArray[0];
            List<object> convertedValueArray = new List<object>();
            foreach (string value in valueArray)
            {
                filterValueComparable = (IComparable)value;
                if (returnValueComparable.GetType() != filterValueComparable.GetType())
                {
                    DataObjectBase.ConsolidateTypeForComparison(value, returnValueComparable, out filterValueComparable, out returnValueComparable, false);
                }
                convertedValueArray.Add(filterValueComparable);
            }
            
            switch (filterOperator)
            {
                case wrFilterOperator.EqualTo:
                    return returnValueComparable.CompareTo(filterValueComparable) == 0;
                case wrFilterOperator.NotEqualTo:
                    return returnValueComparable.CompareTo(filterValueComparable) != 0;
                case wrFilterOperator.GreaterThan:
                    return returnValueComparable.CompareTo(filterValueComparable) == 1;
                case wrFilterOperator.GreaterThanOrEqualTo:
                    return (returnValueComparable.CompareTo(filterValueComparable) == 0 || returnValueComparable.CompareTo(filterValueComparable) == 1);
                case wrFilterOperator.LessThan:
                    return returnValueComparable.CompareTo(filterValueComparable) == -1;
                case wrFilterOperator.LessThanOrEqualTo:
                    return (returnValueComparable.CompareTo(filterValueComparable) == 0 || returnValueComparable.CompareTo(filterValueComparable) == -1);
                case wrFilterOperator.Between:
                    // Between is inclusive at both ends: with bounds 10 and 20, results 10, 15 and
                    // 20 pass and 21 fails; NotBetween is its complement.
                    return (returnValueComparable.CompareTo(convertedValueArray[0]) == 1 || returnValueComparable.CompareTo(convertedValueArray[0]) == 0) && (returnValueComparable.CompareTo(convertedValueArray[1]) == -1 || returnValueComparable.CompareTo(convertedValueArray[1]) == 0);
                case wrFilterOperator.NotBetween:
                    return returnValueComparable.CompareTo(convertedValueArray[0]) == -1 || returnValueComparable.CompareTo(convertedValueArray[1]) == 1;
                case wrFilterOperator.OneOf:
                    // Contains on a List<object> uses Equals, so a match needs the same type and
                    // value, not just the same text.
                    return convertedValueArray.Contains(returnValueComparable);
                case wrFilterOperator.NotOneOf:
                    return !convertedValueArray.Contains(returnValueComparable);
                case wrFilterOperator.Contains:
                    return returnValueComparable.ToString().Contains(filterValueComparable.ToString());
                case wrFilterOperator.NotContains:
                    return !returnValueComparable.ToString().Contains(filterValueComparable.ToString());
                case wrFilterOperator.StartsWith:
                    return returnValueComparable.ToString().StartsWith(filterValueComparable.ToString());
                case wrFilterOperator.NotStartsWith:
                    return !returnValueComparable.ToString().StartsWith(filterValueComparable.ToString());
                case wrFilterOperator.EndsWith:
                    return returnValueComparable.ToString().EndsWith(filterValueComparable.ToString());
                case wrFilterOperator.NotEndsWith:
                    return !returnValueComparable.ToString().EndsWith(filterValueComparable.ToString());
                default:
                    // Operators not listed here throw instead of keeping or removing the row.
                    throw new Exception("Unrecognized Operator: " + filterOperator.ToString());
            }
        }

        /// <summary>
        /// Sorts the table's rows in place by each sort in turn, the first non-zero comparison
        /// deciding and AscendingFlag choosing the direction. All rows are removed first and
        /// re-added afterwards, so the table ends up with new DataRow objects. If a formula fails
        /// during the sort, the rows have already been removed from the table. List.Sort is not
        /// stable, so rows equal on every key may change their relative order.
        /// </summary>
        public static void SortDataTable(PageInfo pageInfo, DataTable dt, ReportSortCollection sorts, bool useEntityNames)
        {
            List<object[]> rowsAsObjectArrays = new List<object[]>();
            // Taking rows from the end lets RemoveAt run without shifting the rows still to be
            // read, so the list starts in reverse order.
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                rowsAsObjectArrays.Add(dt.Rows[i].ItemArray);
                dt.Rows.RemoveAt(i);
            }
            // Separate providers hold the values of row a and row b for the two sides of a
            // comparison.
            SortValueProvider rowAValueProvider = new SortValueProvider(pageInfo, dt.Columns, useEntityNames);
            SortValueProvider rowBValueProvider = new SortValueProvider(pageInfo, dt.Columns, useEntityNames);

            Log.GetLogger("Lanvalin Logger").Warn("Doing in memory sort evaluation. This may cause slow performance with large data sets");
            // One cache per sort, indexed like sorts, holding each row's formula result. Keys are
            // the row arrays themselves, compared by reference, so each row's formula runs at most
            // once per sort key however many comparisons it takes part in.
            List<Dictionary<object[], object>> evaluatedValues = new List<Dictionary<object[], object>>();
            foreach (Sort sort in sorts)
            {
                evaluatedValues.Add(new Dictionary<object[], object>());
            }

            using (new PerfLog("FormulaSort", pageInfo, PerfLog.Level.Info))
            {
                rowsAsObjectArrays.Sort(delegate(object[] a, object[] b)
                {
                    foreach (Sort sort in sorts)
                    {
                        IComparable sortValueA;
                        IComparable sortValueB;
                        if (sort.IsFormula)
                        {
                            // Finds the cache slot for this sort by its position in the
                            // collection.
                            int index = sorts.IndexOf(sort);
                            object rowAValue;
                            if (!evaluatedValues[index].TryGetValue(a, out rowAValue))
                            {
                                rowAValueProvider.SetCurrentSortRow(a);
                                rowAValue = sort.Formula.Evaluate(rowAValueProvider, true, false);
                                if (rowAValue is UltraCalcErrorValue)
                                {
                                    // An exception thrown inside the comparison reaches the caller
                                    // of List.Sort wrapped in an InvalidOperationException, with
                                    // this one as the inner exception.
                                    throw new Exception("There is an error in one or more sort formulas on the report, please check the sorts: " + ((UltraCalcErrorValue)rowAValue).Message);
                                }
                                evaluatedValues[index].Add(a, rowAValue);
                            }
                            object rowBValue;
                            if (!evaluatedValues[index].TryGetValue(b, out rowBValue))
                            {
                                rowBValueProvider.SetCurrentSortRow(b);
                                rowBValue = sort.Formula.Evaluate(rowBValueProvider, true, false);
                                if (rowBValue is UltraCalcErrorValue)
                                {
                                    throw new Exception("There is an error in one or more sort formulas on the report, please check the sorts: " + ((UltraCalcErrorValue)rowBValue).Message);
                                }
                                evaluatedValues[index].Add(b, rowBValue);
                            }

                            sortValueA = (IComparable)rowAValue;
                            sortValueB = (IComparable)rowBValue;

                        } else
                        {
                            DataColumn dataColumn = DataObjectBase.GetDataColumnFromSort(pageInfo, dt, sort, useEntityNames);
                            // DBNull is compared as an empty string, so nulls meet non-string
                            // values through the type matching below.
                            sortValueA = (IComparable)((a[dataColumn.Ordinal] == DBNull.Value) ? "" : a[dataColumn.Ordinal]);
                            sortValueB = (IComparable)((b[dataColumn.Ordinal] == DBNull.Value) ? "" : b[dataColumn.Ordinal]);
                        }

                        if (sortValueA.GetType() != sortValueB.GetType())
                        {
                            // When b is a non-empty string starting with '0', the arguments are
                            // swapped so that string is passed first to
                            // ConsolidateTypeForComparison; otherwise a's value is passed first.
                            if (sortValueB.GetType() == typeof(string) && !string.IsNullOrEmpty(sortValueB.ToString()) && sortValueB.ToString()[0] == '0')
                            {
                                DataObjectBase.ConsolidateTypeForComparison(sortValueB, sortValueA, out sortValueB, out sortValueA, true);
                            }
                            else
                            {
                                DataObjectBase.ConsolidateTypeForComparison(sortValueA, sortValueB, out sortValueA, out sortValueB, true);
                            }
                        }
                        int compareValue = sortValueA.CompareTo(sortValueB);
                        if (compareValue != 0)
                        {
                            // Descending order negates the comparison, and the next sort is tried
                            // only on a tie.
                            return sort.AscendingFlag ? compareValue : -compareValue;
                        }
                    }
                    return 0;
                });
            }
            // Rows are re-added in sorted order as new rows built from the saved value arrays.
            foreach (object[] item in rowsAsObjectArrays)
            {
                dt.Rows.Add(item);
            }
        }


    }
}
