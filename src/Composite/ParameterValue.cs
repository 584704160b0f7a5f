/*
 * Holds one parameter setting for a report in a composite: Name, Value, an optional DisplayValue
 * and an IsAssignedValue flag that starts as true. CompositeReportItem.SetParameterValue finds
 * entries by exact Name and overwrites only Value.
 */
using System.Xml.Serialization;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Composite
{
    public class ParameterValue
    {
        private string nameField;
        private string valueField;
        private string displayValue;
        private bool isAssignedValue = true;

        /// <summary>
        /// DisplayValue is not initialized here and stays null until set.
        /// </summary>
        public ParameterValue()
        {
            this.nameField = "";
            this.valueField = "";
        }

        public string DisplayValue
        {
            get
            {
                return this.displayValue;
            }
            set
            {
                this.displayValue = value;
            }
        }
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }

        public bool IsAssignedValue
        {
            get
            {
                return this.isAssignedValue;
            }
            set
            {
                this.isAssignedValue = value;
            }
        }
    }
}
