/*
 * Holds a dashboard's top-level settings on top of CompositeMain: background color, whether the
 * report title bar shows, and whether to prompt at execution.
 */
using System.ComponentModel;

using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.IO.Compression;
using NodaTime;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.ExpressView;

namespace QuaneVo.Api.Composite.Dashboard
{
    public class DashboardMain : CompositeMain
    {
        private string backgroundColorField;

        private bool showReportTitleBarField;

        /// <summary>
        /// Starts at DefaultBoolean.Default rather than at an explicit yes or no.
        /// </summary>
        private DefaultBoolean promptAtExecutionField;

        /// <summary>
        /// Each field is set to the same value its DefaultValueAttribute names. XmlSerializer
        /// leaves out a property whose value equals that attribute, so the constructor and the
        /// attribute must change together, or an omitted value would be read back as the
        /// constructor's value.
        /// </summary>
        public DashboardMain()
        {
            this.backgroundColorField = "#FFFFFF";
            this.showReportTitleBarField = true;
            this.promptAtExecutionField = DefaultBoolean.Default;
        }

        [System.ComponentModel.DefaultValueAttribute("#FFFFFF")]
        public string BackgroundColor
        {
            get
            {
                return this.backgroundColorField;
            }
            set
            {
                this.backgroundColorField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool ShowReportTitleBar
        {
            get
            {
                return this.showReportTitleBarField;
            }
            set
            {
                this.showReportTitleBarField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(DefaultBoolean.Default)]
        public DefaultBoolean PromptAtExecution
        {
            get
            {
                return this.promptAtExecutionField;
            }
            set
            {
                this.promptAtExecutionField = value;
            }
        }
    }
}
