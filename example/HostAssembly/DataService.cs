using System;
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

        /// <summary>The report list of StoreMethods, the web-service report store (ReportMgmtMethod).</summary>
        [WebMethod]
        public string GetReportList(string companyId, string userId)
        {
            return new StoreMethods().GetReportList(companyId, userId);
        }

        [WebMethod]
        public string GetReport(string companyId, string userId, string reportName)
        {
            return new StoreMethods().GetReport(companyId, userId, reportName);
        }

        [WebMethod]
        public string SaveReport(string companyId, string userId, string reportName, string xml)
        {
            return new StoreMethods().SaveReport(companyId, userId, reportName, xml);
        }

        [WebMethod]
        public string DeleteReport(string companyId, string userId, string reportName)
        {
            return new StoreMethods().DeleteReport(companyId, userId, reportName);
        }

        [WebMethod]
        public string RenameReport(string companyId, string userId, string oldName, string newName)
        {
            return new StoreMethods().RenameReport(companyId, userId, oldName, newName);
        }

        [WebMethod]
        public string AddFolder(string companyId, string userId, string folderName)
        {
            return new StoreMethods().AddFolder(companyId, userId, folderName);
        }

        /// <summary>A temp file's bytes (StoreMethods.GetValue), the web-service temp-file store.</summary>
        [WebMethod]
        public byte[] GetValue(string companyId, string userId, string key)
        {
            return new StoreMethods().GetValue(companyId, userId, key);
        }

        [WebMethod]
        public void SetValue(string companyId, string userId, string key, byte[] value)
        {
            new StoreMethods().SetValue(companyId, userId, key, value);
        }

        [WebMethod]
        public void DeleteValue(string companyId, string userId, string key)
        {
            new StoreMethods().DeleteValue(companyId, userId, key);
        }

        [WebMethod]
        public DateTime GetValueWriteTime(string companyId, string userId, string key)
        {
            return new StoreMethods().GetValueWriteTime(companyId, userId, key);
        }

        [WebMethod]
        public void Cleanup(string companyId, string userId, int maxTempFileAge)
        {
            new StoreMethods().Cleanup(companyId, userId, maxTempFileAge);
        }
    }
}
