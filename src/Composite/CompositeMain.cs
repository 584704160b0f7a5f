/*
 * Abstract base for composite mains that adds nothing to ReportMain beyond a protected
 * constructor.
 */
using QuaneVo.Api.Common;
using System.Web;
using System.Xml.Serialization;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Composite
{
    public abstract class CompositeMain : ReportMain 
    {
        protected CompositeMain() : base() { }
    }
}
