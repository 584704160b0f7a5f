/*
 * Describes a filter prompt. Name holds an id, or, when it starts with "=", an expression
 * containing ids. It also carries prompt text and default values. DisplayName converts between
 * that stored form and readable mnemonics through PageInfo, which is excluded from XML. PageInfo
 * must be assigned before DisplayName is used.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace QuaneVo.Api.Composite
{
    public class FilterPrompt
    {
        private string nameField;
        private string promptTextField;
        private List<string> defaultValues;

        /// <summary>
        /// A public field excluded from XML, so it is lost on a serialization round trip.
        /// </summary>
        [XmlIgnore]
        public bool HasReportLevelParameter;

        /// <summary>
        /// DefaultValues is not initialized and stays null until set.
        /// </summary>
        public FilterPrompt()
        {
            this.nameField = "";
            this.promptTextField = "";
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

        [DefaultValue("")]
        public string PromptText
        {
            get
            {
                return this.promptTextField;
            }
            set
            {
                this.promptTextField = value;
            }
        }

        [DefaultValue("")]
        public List<string> DefaultValues
        {
            get { return defaultValues; }
            set { defaultValues = value; }
        }

        /// <summary>
        /// Skips the parameterless constructor, so Name is null here. Because the DisplayName
        /// getter calls Name.StartsWith, Name must be set before that getter is read.
        /// </summary>
        public FilterPrompt(PageInfo pageInfo)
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
                // An expression name has each DataFieldRegex match replaced by its mnemonic. Any
                // other name is treated as a single id.
                if (Name.StartsWith("="))
                {
                    string label = this.Name;
                    foreach (System.Text.RegularExpressions.Match m in EntityColumnsCollection.DataFieldRegex.Matches(label))
                    {
                        string mnemonic = this.PageInfo.GetMnemonicFromId(m.Value);
                        label = label.Replace(m.Value, mnemonic);
                    }

                    return label;
                }
                else
                {
                    return this.PageInfo.GetMnemonicFromId(this.Name);
                }
            }

            set
            {
                // Has no expression branch: the whole value is passed to GetIdFromMnemonic as a
                // single mnemonic.
                Name = PageInfo.GetIdFromMnemonic(value);
            }
        }
    }
}
