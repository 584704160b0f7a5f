/*
 * Abstract base for per-execution custom data, with the report subtype registered for XML
 * serialization.
 */
using System.Xml.Serialization;

namespace QuaneVo.Api.Execute
{
    [XmlInclude(typeof(ExecuteReport.ReportCustomData))]
    public abstract class ExecuteCustomData
    {
        protected ExecuteCustomData() { }
    }

}
