/*
 * Holds the serialized settings of a chained report: output type, permitted export formats, the
 * no-data action, and collation and page-break options. ChainedReport forwards most of its
 * properties here.
 */
namespace QuaneVo.Api.Composite.Chained
{
    using QuaneVo.Api.Common;
    using QuaneVo.Api.Reports;
    using System.ComponentModel;

    /// <summary>
    /// The DefaultValue attributes match the constructor's values; XmlSerializer omits a member
    /// whose value equals its default, which keeps saved XML short.
    /// </summary>
    public class ChainedReportMain : CompositeMain
    {
        private wrExportType outputTypeField;

        private bool allowHtmlField;

        private bool allowPdfField;

        private bool allowCsvField;

        private bool allowExcelField;

        private bool allowRtfField;

        private ReportNoDataRenderAction reportNoDataActionField;

        private bool collate;

        private string collateColumn;

        private bool pageBreak;

        /// <summary>
        /// HTML output, all export formats, the Show no-data action and page breaks start enabled,
        /// and collation starts off.
        /// </summary>
        public ChainedReportMain()
        {
            this.outputTypeField = wrExportType.Html;
            this.allowHtmlField = true;
            this.allowPdfField = true;
            this.allowCsvField = true;
            this.allowExcelField = true;
            this.allowRtfField = true;
            this.reportNoDataActionField = ReportNoDataRenderAction.Show;
            this.collate = false;
            // Starts null rather than the declared default of an empty string; an empty string is
            // omitted on save and reads back as null.
            this.collateColumn = null;
            this.pageBreak = true;
        }

        /// <summary>
        /// ChainedReport.ExportType reads this value and sets it together with the export type.
        /// </summary>
        [DefaultValue(wrExportType.Html)]
        public wrExportType OutputType
        {
            get
            {
                return this.outputTypeField;
            }
            set
            {
                this.outputTypeField = value;
            }
        }

        /// <summary>
        /// ChainedReport's constructor sets this to false, so a new chained report is saved with
        /// the value written out.
        /// </summary>
        [DefaultValue(true)]
        public bool AllowHtml
        {
            get
            {
                return this.allowHtmlField;
            }
            set
            {
                this.allowHtmlField = value;
            }
        }

        [DefaultValue(true)]
        public bool AllowPdf
        {
            get
            {
                return this.allowPdfField;
            }
            set
            {
                this.allowPdfField = value;
            }
        }

        [DefaultValue(true)]
        public bool AllowCsv
        {
            get
            {
                return this.allowCsvField;
            }
            set
            {
                this.allowCsvField = value;
            }
        }

        [DefaultValue(true)]
        public bool AllowExcel
        {
            get
            {
                return this.allowExcelField;
            }
            set
            {
                this.allowExcelField = value;
            }
        }

        [DefaultValue(true)]
        public bool AllowRtf
        {
            get
            {
                return this.allowRtfField;
            }
            set
            {
                this.allowRtfField = value;
            }
        }

        [DefaultValue(ReportNoDataRenderAction.Show)]
        public ReportNoDataRenderAction ReportNoDataAction
        {
            get
            {
                return this.reportNoDataActionField;
            }
            set
            {
                this.reportNoDataActionField = value;
            }
        }

        [DefaultValue(false)]
        public bool Collate
        {
            get
            {
                return this.collate;
            }
            set
            {
                this.collate = value;
            }
        }

        /// <summary>
        /// Used by ChainedReport.CollateColumn; nothing in this class checks the value against
        /// Collate.
        /// </summary>
        [DefaultValue("")]
        public string CollateColumn
        {
            get
            {
                return this.collateColumn;
            }
            set
            {
                this.collateColumn = value;
            }
        }

        [DefaultValue(true)]
        public bool PageBreak
        {
            get
            {
                return this.pageBreak;
            }
            set
            {
                this.pageBreak = value;
            }
        }
    }
}
