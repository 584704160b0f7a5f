/*
 * Describes a parameter prompt as plain strings: name, prompt text, a default value and its
 * display form.
 */
using System.Xml.Serialization;
using System.ComponentModel;


namespace QuaneVo.Api.Composite
{
    public class ParameterPrompt
    {
        private string nameField;
        private string promptTextField;
        private string defaultValue;
        private string defaultDisplayValue;

        /// <summary>
        /// Name and PromptText start empty, while the two default strings stay null. The
        /// DefaultValue("") attributes let XmlSerializer leave out any of the three properties
        /// whose value is an empty string.
        /// </summary>
        public ParameterPrompt()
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
        public string DefaultValue
        {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }


        [DefaultValue("")]
        public string DefaultDisplayValue
        {
            get
            {
                return defaultDisplayValue;
            }
            set
            {
                defaultDisplayValue = value;
            }
        }
    }
}
