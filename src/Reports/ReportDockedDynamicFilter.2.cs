using System;
using System.Data;
using System.Xml.Serialization;

namespace QuaneVo.Api.Reports
{
	[Serializable()]
	public class ReportDockedDynamicFilter : ReportDynamicFilter
    {
        internal static ReportDockedDynamicFilter LoadSpecific(DataRow dr)
        {
            return new ReportDockedDynamicFilter();
        }
        
        public override wrFilterType FilterType
        {
            get
            {
                return wrFilterType.Docked;
            }
        }

        public override wrFilterOperator FilterOperator
        {
            get
            {
                // Unlike the slider, a docked filter keeps the operation chosen for it.
                return this.Operation;
            }
        }
    }
}
