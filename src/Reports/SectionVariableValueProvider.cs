/*
 * Holds the current values of one section's cell variables, keyed by variable token, and supplies
 * them to cells. While the report is written, LoadValuesFromDataRow fills them from the data row.
 * SaveValuesIntoArray then returns them for one output line, or null when a page section has
 * nothing new. While the file is read back, LoadValuesFromArray restores them from a parsed line
 * in the same variable order. UpdateAggregates and ClearAggregatesForSectionBreak pass row and
 * section events on to aggregate variables.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
    public class SectionVariableValueProvider : ICellVariableValueProvider
    {
        private PageInfo pageInfo;
        private CellVariableCollection sectionVariables;
        private bool isDetailSection;
        /// <summary>
        /// Token to value; keeps the last written values between rows, which is how page sections
        /// detect a change.
        /// </summary>
        private Dictionary<string, string> sectionVariableValues = new Dictionary<string, string>();
        private bool isPageSection;
        /// <summary>
        /// Set by LoadValuesFromDataRow and read by SaveValuesIntoArray, so each write calls them
        /// in that order.
        /// </summary>
        private bool didVariableChange;

        public SectionVariableValueProvider(PageInfo pageInfo, CellVariableCollection sectionVariables, bool isPageSection, bool isDetailSection)
        {
            this.pageInfo = pageInfo;
            this.isDetailSection = isDetailSection;
            this.sectionVariables = sectionVariables;
            this.isPageSection = isPageSection;
        }

        public bool HasVariables
        {
            get { return sectionVariables.Variables.Length > 0; }
        }

        public void AddLinkedReportVariable(CellLinkedReport variable)
        {
            sectionVariables.Add(variable);
        }

        public void ClearSectionVariables()
        {
            sectionVariableValues.Clear();
        }

        /// <summary>
        /// Returns true if any aggregate took in this row, which the caller or-s into
        /// Section.HasAggregated; manual-reset aggregates clear themselves on a break before
        /// aggregating.
        /// </summary>
        public bool UpdateAggregates(ExecuteDataTable executeDt)
        {
            bool didAggregate = false;

            foreach (CellVariable cellVar in sectionVariables.Variables)
            {
                // Updates aggregate and checks for break  
                if (cellVar is CellAggFunction)
                {
                    if (cellVar is CellManualResetAggFunction)
                    {
                        // Checks for break and clears aggregate if there is one, resetting for the next group
                        ((CellManualResetAggFunction)cellVar).ClearAggregateIfBreak(executeDt);
                    }
                    didAggregate |= ((CellAggFunction)cellVar).AggregateIfBreak(executeDt);
                }

                if (cellVar is CellLinkedReport && ((CellLinkedReport)cellVar).HasCondition)
                {
                    ((CellLinkedReport)cellVar).SetConditionalValues(executeDt);
                }
            }
            return didAggregate;
        }

        public void ClearAggregatesForSectionBreak()
        {
            // When a section has finished its processing, we will let listening cell vars know about this event
            foreach (CellVariable cellVar in sectionVariables.Variables)
            {
                if (cellVar is CellSectionResetAggFunction)
                {
                    ((CellSectionResetAggFunction)cellVar).SectionBreak();
                }
            }
        }

        /// <summary>
        /// Non-page sections always count as changed, and so does a section with no variables. A
        /// page section counts as changed only when some value differs from the one stored, with a
        /// missing token comparing as null. A page header showing East, East, West therefore writes
        /// on the first and third rows only.
        /// </summary>
        public void LoadValuesFromDataRow(ExecuteDataTable executeDt)
        {
            didVariableChange = !isPageSection;

            if (sectionVariables.Variables.Length == 0)
            {
                didVariableChange = true;
                return;
            }
            foreach (CellVariable variable in sectionVariables.Variables)
            {
                string variableValue = variable.GetValue(executeDt,true,true);
                string variableSavedTextExpr;
                bool found = sectionVariableValues.TryGetValue(variable.Token, out variableSavedTextExpr);
                if (isPageSection && variableSavedTextExpr != variableValue)
                {
                    didVariableChange = true;
                }

                if (found)
                {
                    sectionVariableValues[variable.Token] = variableValue;
                }
                else
                {
                    sectionVariableValues.Add(variable.Token, variableValue);
                }
            }
        }

        /// <summary>
        /// Order must match SaveValuesIntoArray: values are taken from startIdx onward, one per
        /// variable in collection order, and any trailing fields are ignored.
        /// </summary>
        public void LoadValuesFromArray(string[] values, int startIdx)
        {
            sectionVariableValues.Clear();

            int idx = startIdx;
            foreach (CellVariable cellVariable in sectionVariables.Variables)
            {
                sectionVariableValues.Add(cellVariable.Token, values[idx++]);
            }

        }
        public void UpdateValuesFromArrays(string[] keys, string[] values)
        {
            if (keys.Length != values.Length)
            {
                throw new Exception("Mismatched key/value arrays");
            }

            // Keys without vtok!: followed by digits are skipped, and a token found in a key must
            // already have a value or an exception is thrown; for example the key x vtok!:12
            // updates token vtok!:12.
            Regex r = new Regex(@"vtok!:\d+");
            for (int i = 0; i < keys.Length; i++)
            {
                string key;
                Match match = r.Match(keys[i]);
                if (match.Success)
                {
                    string token = match.Value;
                    if (sectionVariableValues.TryGetValue(token, out key))
                    {
                        sectionVariableValues[token] = values[i];
                    }
                    else
                    {
                        throw new Exception(String.Format("Variable Token \"{0}\" does not exist!", token));
                    }
                }
            }
        }

        /// <summary>
        /// Null tells WriteReportSection to skip the line, and comes back when
        /// LoadValuesFromDataRow found no change.
        /// </summary>
        public string[] SaveValuesIntoArray(ExecuteDataTable executeDt)
        {
            if (!didVariableChange)
            {
                return null;
            }

            string[] variableValues = new string[sectionVariableValues.Count];
            int idx = 0;

            foreach (CellVariable variable in sectionVariables.Variables)
            {
                string value;

                if (variable is CellDataField)
                {
                    CellDataField cellDataField = (CellDataField)variable;

                    // In a detail section, a data field from a group-by entity whose value did not
                    // break at this row is written as the !sup! marker instead of its value.
                    if (isDetailSection &&
                        cellDataField.Entity.GroupByFlag &&
                        !cellDataField.Entity.IsExecuteValueBreak(executeDt))
                    {
                        value = "!sup!";
                    }
                    else
                    {
                        value = sectionVariableValues[variable.Token];
                    }
                }
                else
                {
                    value = sectionVariableValues[variable.Token];
                }


                variableValues[idx++] = value;
            }
            return variableValues;
        }

        /// <summary>
        /// A token with no stored value gives an empty string, or null when convertNullToBlank is
        /// false.
        /// </summary>
        public string GetValue(CellVariable variable, bool convertNullToBlank = true)
        {
            string result = null;
            sectionVariableValues.TryGetValue(variable.Token, out result);
            if (result == null & convertNullToBlank)
            {
                result = "";
            }
            return result;
        }

        public string GetValueFromString(string keyName, bool convertNullToBlank = true)
        {
            string result = null;
            sectionVariableValues.TryGetValue(keyName, out result);
            if (result == null & convertNullToBlank)
            {
                result = "";
            }
            return result;
        }
    }
}
