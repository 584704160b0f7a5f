/*
 * Wraps one filter value string, written as the text content of its XML element rather than as a
 * child element.
 */
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite
{
    public class FilterValueItem
    {
        private string valueField;

        [XmlText]
        public string Value
        {
            get
            {
                return valueField;
            }
            set
            {
                valueField = value;
            }
        }
    }
}
