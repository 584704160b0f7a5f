/*
 * Describes one report tile as a CompositeReportItem: its position, size, style, title and
 * behavior flags, each kept in a private field behind a plain property.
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
    public class ReportItem : CompositeReportItem
    {
        /// <summary>
        /// Position and size are unsigned, so they cannot hold negative values.
        /// </summary>
        private uint xField;

        private uint yField;

        private uint heightField;

        private uint widthField;

        private Style styleField;

        private string titleTextField;

        private bool allowSearchingField;

        private bool allowScrollingField;

        private int reloadIntervalField;

        private bool designSuppressExecutionField;

        private bool autoSizeExecutionField;

        private string udfDataField;

        /// <summary>
        /// Starts each tile at X 0 and Y 0 with a height and width of 100, searching and scrolling
        /// on, a reload interval of 0, both execution flags off, and empty TitleText and UdfData.
        /// These values match the DefaultValueAttribute on each property, which XmlSerializer uses
        /// to omit values still at their default, so a change in one place must be repeated in the
        /// other.
        /// </summary>
        public ReportItem()
        {
            this.xField = ((uint)(0));

            this.yField = ((uint)(0));

            this.heightField = ((uint)(100));

            this.widthField = ((uint)(100));

            this.titleTextField = "";

            this.allowSearchingField = true;

            this.allowScrollingField = true;

            this.reloadIntervalField = 0;

            this.designSuppressExecutionField = false;

            this.autoSizeExecutionField = false;

            this.udfDataField = "";
        }

        /// <summary>
        /// Id has no backing field and no initializer, so it stays 0 until set.
        /// </summary>
        public uint Id { get; set; }

        public uint X
        {
            get
            {
                return this.xField;
            }
            set
            {
                this.xField = value;
            }
        }

        public uint Y
        {
            get
            {
                return this.yField;
            }
            set
            {
                this.yField = value;
            }
        }

        public uint Height
        {
            get
            {
                return this.heightField;
            }
            set
            {
                this.heightField = value;
            }
        }

        public uint Width
        {
            get
            {
                return this.widthField;
            }
            set
            {
                this.widthField = value;
            }
        }

        /// <summary>
        /// Creates a default Style on first read, so the getter never returns null. Assigning null
        /// only makes the next read create a fresh Style, and any settings of the earlier one are
        /// lost.
        /// </summary>
        public Style Style
        {
            get
            {
                if ((this.styleField == null))
                {
                    this.styleField = new Style();
                }
                return this.styleField;
            }
            set
            {
                this.styleField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string TitleText
        {
            get
            {
                return this.titleTextField;
            }
            set
            {
                this.titleTextField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool AllowSearching
        {
            get
            {
                return this.allowSearchingField;
            }
            set
            {
                this.allowSearchingField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool AllowScrolling
        {
            get
            {
                return this.allowScrollingField;
            }
            set
            {
                this.allowScrollingField = value;
            }
        }

        /// <summary>
        /// The attribute's 0 matches the constructor, so a tile that never reloads writes no
        /// ReloadInterval when serialized to XML.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute(0)]
        public int ReloadInterval
        {
            get
            {
                return this.reloadIntervalField;
            }
            set
            {
                this.reloadIntervalField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool DesignSuppressExecution
        {
            get
            {
                return this.designSuppressExecutionField;
            }
            set
            {
                this.designSuppressExecutionField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool AutoSizeExecution
        {
            get
            {
                return this.autoSizeExecutionField;
            }
            set
            {
                this.autoSizeExecutionField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string UdfData
        {
            get
            {
                return this.udfDataField;
            }
            set
            {
                this.udfDataField = value;
            }
        }
    }
}
