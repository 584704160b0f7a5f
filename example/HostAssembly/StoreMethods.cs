using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuaneVo.Example.Host
{
    /// <summary>
    /// The host's report store and temp-file store, called by QuaneVoApi's ReportMgmtMethod (report path
    /// "assembly=QuaneVoExampleHost.dll;class=QuaneVo.Example.Host.StoreMethods") and CloudStorageMethod
    /// (TempCloudService "assembly=...;class=...;type=assembly"). Every method gets the company id and the
    /// user id first. Reports are files named as QuaneVoApi names them (with the type's extension) under
    /// a folder of the machine's temp folder per company; a null or empty return means success.
    /// </summary>
    public class StoreMethods
    {
        private static string Root(string companyId, string kind)
        {
            string dir = Path.Combine(Path.GetTempPath(), "QuaneVoExampleHost", string.IsNullOrEmpty(companyId) ? "default" : companyId, kind);
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string ReportFile(string companyId, string reportName)
        {
            return Path.Combine(Root(companyId, "reports"), reportName.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>The report list: one entity element per folder (with its children) and per report.</summary>
        public string GetReportList(string companyId, string userId)
        {
            return new XElement("reportlist", Entities(Root(companyId, "reports"))).ToString();
        }

        private static XElement[] Entities(string dir)
        {
            return Directory.GetDirectories(dir).OrderBy(d => d)
                .Select(d => new XElement("entity", Entity(Path.GetFileName(d), false), Entities(d)))
                .Concat(Directory.GetFiles(dir).OrderBy(f => f).Select(f => new XElement("entity", Entity(Path.GetFileName(f), true))))
                .ToArray();
        }

        private static XElement[] Entity(string name, bool leaf)
        {
            return new[] { new XElement("name", name), new XElement("leaf_flag", leaf ? "true" : "false"), new XElement("readonly_flag", "false") };
        }

        /// <summary>The report's XML, or null when there is none.</summary>
        public string GetReport(string companyId, string userId, string reportName)
        {
            string fn = ReportFile(companyId, reportName);
            return File.Exists(fn) ? File.ReadAllText(fn) : null;
        }

        public string SaveReport(string companyId, string userId, string reportName, string xml)
        {
            string fn = ReportFile(companyId, reportName);
            Directory.CreateDirectory(Path.GetDirectoryName(fn));
            File.WriteAllText(fn, xml);
            return null;
        }

        public string DeleteReport(string companyId, string userId, string reportName)
        {
            File.Delete(ReportFile(companyId, reportName));
            return null;
        }

        public string RenameReport(string companyId, string userId, string oldName, string newName)
        {
            if (!File.Exists(ReportFile(companyId, oldName)))
            {
                return "Report not found: " + oldName;
            }
            File.Move(ReportFile(companyId, oldName), ReportFile(companyId, newName));
            return null;
        }

        public string AddFolder(string companyId, string userId, string folderName)
        {
            Directory.CreateDirectory(ReportFile(companyId, folderName));
            return null;
        }

        public bool ExistFolder(string companyId, string userId, string folderName)
        {
            return Directory.Exists(ReportFile(companyId, folderName));
        }

        /// <summary>A temp file's bytes, or null when there is none.</summary>
        public byte[] GetValue(string companyId, string userId, string key)
        {
            string fn = Path.Combine(Root(companyId, "temp"), key);
            return File.Exists(fn) ? File.ReadAllBytes(fn) : null;
        }

        public void SetValue(string companyId, string userId, string key, byte[] value)
        {
            File.WriteAllBytes(Path.Combine(Root(companyId, "temp"), key), value);
        }

        public void DeleteValue(string companyId, string userId, string key)
        {
            File.Delete(Path.Combine(Root(companyId, "temp"), key));
        }

        public DateTime GetValueWriteTime(string companyId, string userId, string key)
        {
            return File.GetLastWriteTime(Path.Combine(Root(companyId, "temp"), key));
        }

        /// <summary>Deletes the temp files older than the given number of minutes.</summary>
        public void Cleanup(string companyId, string userId, int maxTempFileAge)
        {
            foreach (string fn in Directory.GetFiles(Root(companyId, "temp")))
            {
                if (File.GetLastWriteTime(fn) < DateTime.Now.AddMinutes(-maxTempFileAge))
                {
                    File.Delete(fn);
                }
            }
        }
    }
}
