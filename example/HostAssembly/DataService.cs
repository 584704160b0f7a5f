using System.Data;
using System.IO;
using System.Web.Services;

namespace QuaneVo.Example.Host
{
    /// <summary>
    /// The host's data methods as an ASMX web service, a web-service data source of QuaneVoApi
    /// ("url=http://127.0.0.1:8091/DataService.asmx"). A method returns its DataSet as XML text with
    /// the schema. Under IIS it is served by an .asmx page; without one, DataServiceHost.Serve answers
    /// its WSDL and its SOAP 1.1 calls.
    /// </summary>
    [WebService(Namespace = Namespace)]
    public class DataService : WebService
    {
        internal const string Namespace = "http://quanevo.example/host";

        /// <summary>The rows of DataMethods.Products, serialized.</summary>
        [WebMethod]
        public string Products(int callType, string columns, string filter, string sort)
        {
            var writer = new StringWriter();
            new DataMethods().Products(callType, columns, filter, sort).WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }
    }
}
