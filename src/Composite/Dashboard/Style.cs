/*
 * Holds the per-side border widths and colors, background color, horizontal and vertical alignment
 * and a rounded-edges flag used by a dashboard report item, each kept in a private field behind a
 * property.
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
    public class Style
    {
        /// <summary>
        /// Widths are plain ints with no range check here; any value assigned, including a negative
        /// one, is stored as given.
        /// </summary>
        private int borderTopWidthField;

        private int borderBottomWidthField;

        private int borderLeftWidthField;

        private int borderRightWidthField;

        private string borderTopColorField;

        private string borderBottomColorField;

        private string borderLeftColorField;

        private string borderRightColorField;

        private string backgroundColorField;

        private wrHorizontalAlign horizontalAlignField;

        private wrVerticalAlign verticalAlignField;

        private bool roundedEdgesField;

        /// <summary>
        /// Starts with zero-width borders, empty color strings, Center and Middle alignment and
        /// RoundedEdges off. Each value matches the property's DefaultValueAttribute, which
        /// XmlSerializer uses to skip properties still at their default.
        /// </summary>
        public Style()
        {
            this.borderTopWidthField = 0;

            this.borderBottomWidthField = 0;

            this.borderLeftWidthField = 0;

            this.borderRightWidthField = 0;

            // Colors start as empty strings rather than null, so an unset color reads back as "".
            this.borderTopColorField = "";

            this.borderBottomColorField = "";

            this.borderLeftColorField = "";

            this.borderRightColorField = "";

            this.backgroundColorField = "";

            // Center and Middle must stay equal to the attributes on HorizontalAlign and
            // VerticalAlign. Otherwise a value omitted on write would be read back as the
            // constructor's choice instead of the one that was set.
            this.horizontalAlignField = wrHorizontalAlign.Center;

            this.verticalAlignField = wrVerticalAlign.Middle;

            this.roundedEdgesField = false;
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int BorderTopWidth
        {
            get
            {
                return this.borderTopWidthField;
            }
            set
            {
                this.borderTopWidthField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int BorderBottomWidth
        {
            get
            {
                return this.borderBottomWidthField;
            }
            set
            {
                this.borderBottomWidthField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int BorderLeftWidth
        {
            get
            {
                return this.borderLeftWidthField;
            }
            set
            {
                this.borderLeftWidthField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(0)]
        public int BorderRightWidth
        {
            get
            {
                return this.borderRightWidthField;
            }
            set
            {
                this.borderRightWidthField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string BorderTopColor
        {
            get
            {
                return this.borderTopColorField;
            }
            set
            {
                this.borderTopColorField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string BorderBottomColor
        {
            get
            {
                return this.borderBottomColorField;
            }
            set
            {
                this.borderBottomColorField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string BorderLeftColor
        {
            get
            {
                return this.borderLeftColorField;
            }
            set
            {
                this.borderLeftColorField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
        public string BorderRightColor
        {
            get
            {
                return this.borderRightColorField;
            }
            set
            {
                this.borderRightColorField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute("")]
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

        [System.ComponentModel.DefaultValueAttribute(wrHorizontalAlign.Center)]
        public wrHorizontalAlign HorizontalAlign
        {
            get
            {
                return this.horizontalAlignField;
            }
            set
            {
                this.horizontalAlignField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(wrVerticalAlign.Middle)]
        public wrVerticalAlign VerticalAlign
        {
            get
            {
                return this.verticalAlignField;
            }
            set
            {
                this.verticalAlignField = value;
            }
        }

        /// <summary>
        /// Like every property in this class, the setter stores the value unchanged, and the getter
        /// returns it without any check or conversion.
        /// </summary>
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool RoundedEdges
        {
            get
            {
                return this.roundedEdgesField;
            }
            set
            {
                this.roundedEdgesField = value;
            }
        }
    }
}
