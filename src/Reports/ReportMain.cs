using System;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// Serialized main settings shared by the report kinds that keep them in a Main element
    /// (dashboards, chained reports, visualizations): their report object reads and writes its
    /// identity, descriptions and output and report types here.
    /// </summary>
    [Serializable]
    public abstract class ReportMain
    {
        private string idField;

        private Guid reportIdField;

        private string descriptionField;

        private string filterDescriptionField;

        private wrExportType exportTypeField;

        private wrReportType reportTypeField;

        /// <summary>
        /// Creates empty main settings.
        /// </summary>
        protected ReportMain()
        {
        }

        /// <summary>
        /// Report id
        /// </summary>
        public string Id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        /// <summary>
        /// Report Guid
        /// </summary>
        public Guid ReportId
        {
            get
            {
                return this.reportIdField;
            }
            set
            {
                this.reportIdField = value;
            }
        }

        /// <summary>
        /// Report description
        /// </summary>
        public string Description
        {
            get
            {
                return this.descriptionField;
            }
            set
            {
                this.descriptionField = value;
            }
        }

        /// <summary>
        /// Description of the filters the report applies
        /// </summary>
        public string FilterDescription
        {
            get
            {
                return this.filterDescriptionField;
            }
            set
            {
                this.filterDescriptionField = value;
            }
        }

        /// <summary>
        /// Output type of the report
        /// </summary>
        public wrExportType ExportType
        {
            get
            {
                return this.exportTypeField;
            }
            set
            {
                this.exportTypeField = value;
            }
        }

        /// <summary>
        /// Kind of report these settings belong to
        /// </summary>
        public wrReportType ReportType
        {
            get
            {
                return this.reportTypeField;
            }
            set
            {
                this.reportTypeField = value;
            }
        }
    }
}
