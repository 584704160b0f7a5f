/*
 * Holds one filter setting for a report in a composite: the filter id in Name, a comparison
 * Operator and a list of FilterValueItem values. Values is created lazily, and ValuesAsStrings
 * returns a flat copy of the item texts. DisplayName maps between the stored id and a readable
 * mnemonic through PageInfo, which is not serialized. CompositeReportItem.SetFilterValue depends
 * on the DisplayName setter to resolve a readable name into an id.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Composite
{
    public class FilterValue
    {
        private string nameField;
        private wrFilterOperator operatorField;
        private List<FilterValueItem> valuesField;
        public bool AddFilterWhenMissing { get; set; }
        /// <summary>
        /// This initializer and the one for ReportFilterIndex run for both constructors, giving
        /// true and -1 unless they are overwritten.
        /// </summary>
        private bool isAssignedValue = true;
        private int reportFilterIndex = -1;

        public FilterValue()
        {
            this.nameField = "";
            // Only this constructor sets EqualTo explicitly.
            this.operatorField = wrFilterOperator.EqualTo;
        }

        public string Name
        {
            get
            {
                return nameField;
            }

            set
            {
                nameField = value;
            }
        }

        public wrFilterOperator Operator
        {
            get
            {
                return this.operatorField;
            }
            set
            {
                this.operatorField = value;
            }
        }

        public List<FilterValueItem> Values
        {
            get
            {
                if ((this.valuesField == null))
                {
                    this.valuesField = new List<FilterValueItem>();
                }
                return this.valuesField;
            }
            set
            {
                this.valuesField = value;
            }
        }
        public bool IsAssignedValue
        {
            get { return isAssignedValue; }
            set { isAssignedValue = value; }
        }

        public int ReportFilterIndex
        {
            get { return reportFilterIndex; }
            set { reportFilterIndex = value; }
        }

        [XmlIgnore]
        public List<string> ValuesAsStrings
        {
            get
            {
                // Also creates the backing list, so Values is non-null after this getter is read.
                // The result is a new list, so changing it does not change Values.
                if ((this.valuesField == null))
                {
                    this.valuesField = new List<FilterValueItem>();
                }

                List<string> values = new List<string>() ;
                foreach(FilterValueItem v in  this.valuesField)
                {
                    values.Add(v.Value);
                }

                return values;
            }
        }

        /// <summary>
        /// Skips the parameterless constructor, so Name is null and Operator keeps the enum's
        /// default rather than the explicit EqualTo until both are set.
        /// </summary>
        public FilterValue(PageInfo pageInfo)
        {
            this.PageInfo = pageInfo;
        }

        [XmlIgnore]
        public PageInfo PageInfo { private get; set; }

        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                return this.PageInfo.GetMnemonicFromId(this.Name );
            }

            set
            {
                Name = PageInfo.GetIdFromMnemonic(value);
            }
        }
    }
}
