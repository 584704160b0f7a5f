using System.Xml.Serialization;
using System.Collections.Generic;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    #region SerializableFilter
    // This class is used only for serialization purposes. It is a serializable
    // static view of a filter, holding only public fields. Information must be
    // copied from a Filter into an instance of this class before serialization.
    public class SerializableFilter
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances when loading.
        /// </summary>
        public SerializableFilter() { }
        public SerializableFilter(Filter fromFilter)
        {
            FilterText = fromFilter.FilterText;
            Operator = fromFilter.Operator;
            PromptFlag = fromFilter.Prompt;
            AndFlag = fromFilter.AndFlag;
            GroupWithNextFlag = fromFilter.GroupWithNext;
            GroupStartCnt = fromFilter.GroupStartCnt;
            GroupEndCnt = fromFilter.GroupEndCnt;
            // Only the Value-type entries are copied, so this holds whatever ValueArray returns
            // for that type.
            Values = fromFilter.ValueArray(DataValue.ValueType.Value);
            Title = fromFilter.Title;
        }

        /// <summary>
        /// Name is never set from the Filter, so it stays null unless assigned afterwards.
        /// </summary>
        public string Name;
        public string FilterText;

        public wrFilterOperator Operator;

        public bool PromptFlag;

        public bool AndFlag;
        public bool GroupWithNextFlag;
        public int GroupStartCnt;
        public int GroupEndCnt;

        /// <summary>
        /// Each list entry is written as a &lt;Value&gt; element inside the Values array element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("Value")]
        public List<string> Values;
        /// <summary>
        /// Defaults to empty so a filter saved without a title still holds a non-null string.
        /// </summary>
        public string Title = "";
    }
    #endregion
}
