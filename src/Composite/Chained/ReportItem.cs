/*
 * A chained-report item that adds an id, a UdfData string, and the top and left tile bounds to
 * CompositeReportItem. The parameterless constructor sets Id to "0" and UdfData to an empty
 * string. The PageInfo constructor leaves both null and passes pageInfo to the base.
 */
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Composite.Chained

{
    public class ReportItem : CompositeReportItem
    {
        private string idField;

        private string udfDataField;

        private double tileBoundsTopField;

        private double tileBoundsLeftField;

        public string Id { get => this.idField; set => this.idField = value; }

        public string UdfData { get => this.udfDataField; set => this.udfDataField = value; }

        public double TileBoundsTop { get => this.tileBoundsTopField; set => this.tileBoundsTopField = value; }

        public double TileBoundsLeft { get => this.tileBoundsLeftField; set => this.tileBoundsLeftField = value; }

        public ReportItem()
        {
            this.idField = "0";
            this.udfDataField = "";
        }

        public ReportItem(PageInfo pageInfo) : base(pageInfo) { }

    }
}
