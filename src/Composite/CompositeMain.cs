using QuaneVo.Api.Common;
using System.Web;
using System.Xml.Serialization;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Services;
using QuaneVo.Api.Reports.DynFilter;

namespace QuaneVo.Api.Composite
{
    /// <summary>
    /// Shared base for composite report mains; adds nothing to ReportMain.
    /// </summary>
    public abstract class CompositeMain : ReportMain 
    {
        protected CompositeMain() : base() { }
    }
}
