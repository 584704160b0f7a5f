/*
 * Describes one report inside a composite: Report and EmbeddedReport strings, a ReportType, and
 * lazily created lists of parameter values, filter values and prompts. SetParameterValue and
 * SetFilterValue update an existing entry by name or append a new one. SetFilterValue builds a
 * FilterValue whose DisplayName setter turns a readable name into an id through PageInfo. PageInfo
 * is XmlIgnore, so a deserialized item has none until it is assigned. Setting a filter whose raw
 * name is not already stored needs that PageInfo.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Composite
{
    public abstract class CompositeReportItem
    {
        private string reportField;
        private string embeddedReport;
        private List<ParameterValue> parameterValuesField;
        private List<FilterValue> filterValuesField;
        private List<ParameterPrompt> parameterPromptsField;
        private List<FilterPrompt> filterPromptsField;

        /// <summary>
        /// Defaults to "Advanced" for every constructor, because it is a property initializer; XML
        /// content can overwrite it.
        /// </summary>
        public string ReportType { get; set; } = "Advanced";
        
        public CompositeReportItem()
        {
            // Only Report gets an empty start here; EmbeddedReport stays null.
            this.reportField = "";
        }

        public string EmbeddedReport
        { 
            get
            {
                return this.embeddedReport;
            }

            set
            {
                this.embeddedReport = value;
            }
        }

        public string Report
        {
            get
            {
                return this.reportField;
            }
            set
            {
                this.reportField = value;
            }
        }

        public List<ParameterValue> ParameterValues
        {
            get
            {
                if ((this.parameterValuesField == null))
                {
                    this.parameterValuesField = new List<ParameterValue>();
                }
                return this.parameterValuesField;
            }
            set
            {
                this.parameterValuesField = value;
            }
        }

        public List<FilterValue> FilterValues
        {
            get
            {
                if ((this.filterValuesField == null))
                {
                    this.filterValuesField = new List<FilterValue>();
                }
                return this.filterValuesField;
            }
            set
            {
                this.filterValuesField = value;
            }
        }

        public List<ParameterPrompt> ParameterPrompts
        {
            get
            {
                if ((this.parameterPromptsField == null))
                {
                    this.parameterPromptsField = new List<ParameterPrompt>();
                }
                return this.parameterPromptsField;
            }
            set
            {
                this.parameterPromptsField = value;
            }
        }

        public List<FilterPrompt> FilterPrompts
        {
            get
            {
                if ((this.filterPromptsField == null))
                {
                    this.filterPromptsField = new List<FilterPrompt>();
                }
                return this.filterPromptsField;
            }
            set
            {
                this.filterPromptsField = value;
            }
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so Report stays null here rather than
        /// empty.
        /// </summary>
        public CompositeReportItem(PageInfo pageInfo)
        {
            this.PageInfo = pageInfo;
        }

        /// <summary>
        /// The getter is private, so only this class reads it; it is never written to XML.
        /// </summary>
        [XmlIgnore]
        public PageInfo PageInfo { private get; set; }

        /// <summary>
        /// Works in two passes so that an existing entry can be found either by its stored id or by
        /// a readable name. Example: an entry stores an id and the caller passes its mnemonic. The
        /// first pass misses, the new FilterValue resolves the mnemonic to that id, and the second
        /// pass updates the entry. A new entry is appended only when both passes miss.
        /// </summary>
        public void SetFilterValue(string filterName, wrFilterOperator filterOperator, List<string> filterValues)
        {
            foreach (FilterValue fv in FilterValues)
            {
                // Compares against the stored id, but a new filter sets DisplayName, which turns a
                // readable name into an id; a readable name is matched below after that lookup.
                if (fv.Name == filterName)
                {
                    // The first matching entry is updated in place and the method returns, so no
                    // duplicate is added and no PageInfo lookup happens.
                    fv.Operator = filterOperator;
                    fv.Values = this.ConvertStringToValue(filterValues);
                    return;
                }
            }

            // Built before the second pass because its Name is the translated id to search for.
            // The DisplayName setter dereferences PageInfo here.
            FilterValue newValue = new FilterValue(this.PageInfo) {
                DisplayName = filterName,
                Operator = filterOperator,
                Values = this.ConvertStringToValue(filterValues)
            };
            foreach (FilterValue fv in FilterValues)
            {
                if (fv.Name == newValue.Name)
                {
                    fv.Operator = filterOperator;
                    // Reuses the list already converted for newValue; newValue itself is then
                    // dropped.
                    fv.Values = newValue.Values;
                    return;
                }
            }
            // The appended entry carries FilterValue's initializer defaults: IsAssignedValue true,
            // ReportFilterIndex -1, AddFilterWhenMissing false.
            FilterValues.Add(newValue);
        }

        /// <summary>
        /// Matches Name with exact, case-sensitive string equality and no id translation. The first
        /// match has only Value replaced; DisplayValue and IsAssignedValue are left as they were.
        /// With no match, a new entry is appended.
        /// </summary>
        public void SetParameterValue(string parameterName, string parameterValue)
        {
            foreach (ParameterValue pv in ParameterValues)
            {
                if (pv.Name == parameterName)
                {
                    pv.Value = parameterValue;
                    return;
                }
            }

            ParameterValues.Add(new ParameterValue()
            {
                Name = parameterName, 
                Value = parameterValue
            });
        }

        /// <summary>
        /// Produces one item per string, in order; for example, ["A","B"] gives two items. An empty
        /// list gives an empty result, and a null list throws at the foreach.
        /// </summary>
        private List<FilterValueItem> ConvertStringToValue(List<string> values)
        {
            List<FilterValueItem> filterValues = new List<FilterValueItem>();
            foreach(string s in values)
            {
                filterValues.Add(new FilterValueItem() { Value = s});
            }

            return filterValues;
        }
    }
}
