/*
 * A docked dynamic filter's operator is whatever its Operation property holds, rather than a fixed
 * value.
 */
using System;
using System.Data;
using System.Xml.Serialization;

namespace QuaneVo.Api.Reports
{
	[Serializable()]
	public partial class ReportDockedDynamicFilter : ReportDynamicFilter
    {
        public override wrFilterOperator FilterOperator
        {
            get
            {
                return this.Operation;
            }
        }
    }
}
