/*
 * Creates, loads, saves, deletes, renames and copies report objects of several types, and keeps
 * the one most recently handled in Active. Loading runs through the private Load, which takes
 * serialized report text from an API temp file, from session storage or from the report management
 * store, then passes it to the static LoadReport to build the object for its type. Saving runs
 * through the private Save, which writes either an API temp file that is also pushed to cloud temp
 * storage, or the store. API loads and saves both build the temp file name from
 * SetupData.ActiveReportId, so SaveToApi must run before LoadFromApi or CheckApiReportWasSaved for
 * that id.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Common;
using QuaneVo.Api.Composite.Chained;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Scheduler;
using QuaneVo.Api.Visualization;

namespace QuaneVo.Api.Reports
{
    public class ReportObjectFactory
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        ReportObject _active;

        /// <summary>
        /// The report the factory last created, loaded or was handed; Delete, Rename and Save act
        /// on it through this property rather than taking the object again.
        /// </summary>
        public ReportObject Active
        {
            get
            {
                return _active;
            }
            // Assigning also passes the new report's Id to Log.SetThreadReportId, so later log
            // lines on this thread carry it; the value must be non-null because its Id is read
            // before it is stored.
            set
            {
                Log.SetThreadReportId(value.Id);
                _active = value;
            }
        }

        /// <summary>
        /// Shared context for every operation; methods both read settings from SetupData and write
        /// the active report id, type and export type back into it.
        /// </summary>
        PageInfo PageInfo { get; set; }

        internal ReportObjectFactory(PageInfo pageInfo)
        {
            PageInfo = pageInfo;
        }

        /// <summary>
        /// Express and Advanced share the Report class and are told apart only by ReportType; any
        /// other value, including Visualization, which LoadReport does handle, throws. The new
        /// object becomes Active before IsNew is set on it.
        /// </summary>
        public ReportObject Create(wrReportType reportType, bool isNew = false)
        {
            switch (reportType)
            {
                case wrReportType.Express:
                case wrReportType.Advanced:
                    Report report = new Report(PageInfo);
                    report.ReportType = reportType;
                    Active = report;
                    break;
                case wrReportType.Dashboard:
                    Active = new DashboardReport(PageInfo);
                    break;
                case wrReportType.Chained:
                    Active = new ChainedReport(PageInfo);
                    break;
                case wrReportType.ExpressView:
                    Active = new ExpressView.ExpressView(PageInfo);
                    break;
                default:
                    throw new Exception("Report Type not recognized: " + reportType);
            }

            Active.IsNew = isNew;

            return Active;
        }

        /// <summary>
        /// Repository load that never validates; isApi and deleteOnLoad are always false on this
        /// path.
        /// </summary>
        public ReportObject LoadFromRepository(string name, string udfData, bool setActive = true)
        {
            return this.Load(this.NormalizeReportName(name), false, false, false, udfData, setActive);
        }

        public ReportObject LoadFromRepository(
            string name,
            bool validate = false,
            string udfData = null,
            bool setActive = true)
        {
            return this.Load(this.NormalizeReportName(name), validate, false, false, udfData, setActive);
        }

        /// <summary>
        /// Uses the id SaveToApi stored in SetupData.ActiveReportId, so it only finds data after a
        /// SaveToApi for the same id.
        /// </summary>
        public ReportObject LoadFromApi(bool validate = false, bool deleteOnLoad = true)
        {
            return this.LoadFromApi(PageInfo.SetupData.ActiveReportId, validate, deleteOnLoad);
        }

        /// <summary>
        /// Runs the same non-API path as LoadFromRepository: session data is used only when
        /// IsSaveOnFinish is off and the session holds "reportdata", otherwise the store is read.
        /// </summary>
        public ReportObject LoadFromSession(string name, bool validate = false)
        {
            return this.Load(this.NormalizeReportName(name), validate, false, false);
        }

        /// <summary>
        /// The name is passed without NormalizeReportName, because it is the API id itself and
        /// becomes both ActiveReportId and part of the temp file name.
        /// </summary>
        public ReportObject LoadFromApi(string name, bool validate = false, bool deleteOnLoad = true)
        {
            return this.Load(name, validate, true, deleteOnLoad);
        }

        /// <summary>
        /// Goes through Create, so the new Advanced report becomes Active with IsNew false before
        /// the client-side data string is applied to it.
        /// </summary>
        public Report LoadFromData(string reportData)
        {
            var report = Create(wrReportType.Advanced) as Report;
            report.SetClientSideData(reportData);

            return report;
        }

        /// <summary>
        /// Unlike the repository loads, Active is left alone unless setActive is true; a null
        /// reportType falls through to Report.Load.
        /// </summary>
        public ReportObject LoadFromXml(
            string reportXml,
            wrReportType? reportType,
            string name,
            bool setActive = false,
            bool isApi = false)
        {
            var reportObject = LoadReport(this.PageInfo, reportType, name, reportXml, isApi);
            if (setActive)
            {
                Active = reportObject;
            }

            return reportObject;
        }

        /// <summary>
        /// Picks a data source, builds the object, then optionally makes it Active, validates it
        /// and converts its stored type; a missing report gives null instead of an exception.
        /// </summary>
        private ReportObject Load(
            string name,
            bool validate,
            bool isApi,
            bool deleteOnLoad,
            string udfData = null,
            bool setActive = true)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    $"Load('{name}', validate:{validate}, isApi:{isApi}, deleteOnLoad:{deleteOnLoad}, udfData:{udfData}, setActive:{setActive}");
            }

            wrReportType? reportType = null;
            var reportdata = string.Empty;
            var reportMgmt = ReportMgmtBase.GetObject(this.PageInfo);

            // ActiveReportId and ActiveReportType are written before the file name is built,
            // because GetApiFileName reads ActiveReportId. The file is fetched from cloud temp
            // storage first, then read as UTF-8.
            if (isApi)
            {
                this.PageInfo.SetupData.ActiveReportId = name;
                reportType = reportMgmt.GetReportTypeFromFullName(name);
                this.PageInfo.SetupData.ActiveReportType = reportType.ToString();
                var fileName = ReportObjectFactory.GetApiFileName(this.PageInfo);

                CloudStorageBase.RetrieveTempFile(this.PageInfo, fileName);
                reportdata = File.ReadAllText(fileName, Encoding.UTF8);
                // With deleteOnLoad both the local file and its cloud copy are removed after
                // reading.
                if (deleteOnLoad)
                {
                    logger.DebugFormat("ApiDelete: {0}", fileName);
                    File.Delete(fileName);
                    CloudStorageBase.DeleteTempFile(this.PageInfo, fileName);
                }
            }
            else if (!this.PageInfo.SetupData.General.IsSaveOnFinish && HttpContext.Current != null &&
                     HttpContext.Current.Session != null && HttpContext.Current.Session["reportdata"] != null)
            {
                // The session entry is removed once read, so it feeds only one load. reportType
                // stays null on this path, which makes LoadReport use Report.Load.
                reportdata = HttpContext.Current.Session["reportdata"] as string;
                HttpContext.Current.Session.Remove("reportdata");
            }
            else
            {
                // Only this branch gets the stored report type, through the out parameter.
                reportdata = reportMgmt.GetReportXml(name, out reportType, udfData);
            }

            // Callers such as Delete, Rename and Copy pass this null straight on to their
            // overloads taking a ReportObject.
            if (reportdata == null)
            {
                logger.Warn("Tried to load a report that doesn't exist: " + name);
                return null;
            }

            var reportObject = ReportObjectFactory.LoadReport(this.PageInfo, reportType, name, reportdata, isApi);
            if (isApi)
            {
                // Mirrors SaveToApi, which records the export type when it creates a new API id.
                this.PageInfo.SetupData.ActiveReportExportType = reportObject.ExportType.ToString();
            }

            if (setActive)
            {
                Active = reportObject;
            }

            if (validate)
            {
                reportObject.Validate(false);
            }

            // The store said Advanced while the loaded object says Express, so ConvertExpress is
            // called with the loaded name.
            if (reportObject.ReportType == wrReportType.Express &&
                reportType == wrReportType.Advanced)
            {
                reportMgmt.ConvertExpress(reportObject.Name);
            }

            return reportObject;
        }

        /// <summary>
        /// Loading makes the report Active, which the parameterless Delete relies on; scheduled
        /// runs are always included here.
        /// </summary>
        public void Delete(string name, string udfData = null)
        {
            this.Delete(this.Load(this.NormalizeReportName(name), false, false, false, udfData), true, udfData);
        }

        public void Delete(ReportObject reportObject, bool deleteScheduledReports = true, string udfData = null)
        {
            Active = reportObject;

            this.Delete(deleteScheduledReports, udfData);
        }

        /// <summary>
        /// Deletes whatever Active is. Schedules are removed first, and only when scheduling is
        /// enabled, delete-on-removal is set and a remoting host is configured.
        /// </summary>
        public void Delete(bool deleteScheduledReports = true, string udfData = null)
        {
            if (deleteScheduledReports && this.PageInfo.SetupData.General.IsEnableScheduling &&
                this.PageInfo.SetupData.General.IsDeleteSchedulesUponReportDeletion &&
                !string.IsNullOrEmpty(this.PageInfo.SetupData.General.ScheduleRemotingHost))
            {
                var scheduler = new ReportScheduler(this.PageInfo, false);
                scheduler.DeleteReport();
            }

            ReportMgmtBase.GetObject(this.PageInfo).DeleteReport(this.Active.Name, udfData);
        }

        /// <summary>
        /// Always loads with setActive true, so the renamed report is Active afterwards.
        /// </summary>
        public void Rename(string name, string newName, string udfData)
        {
            this.Rename(this.Load(this.NormalizeReportName(name), false, false, false, udfData, true), newName, udfData);
        }

        public void Rename(ReportObject reportObject, string newName, string udfData = null)
        {
            Active = reportObject;
            newName = this.NormalizeReportName(newName);
            var reportMgmt = ReportMgmtBase.GetObject(this.PageInfo);
            // Name checks are skipped when old and new names differ only in letter case, so a
            // case-only rename is not rejected as a duplicate.
            if (!Active.Name.ToLower().Equals(newName.ToLower()))
            {
                reportMgmt.ValidateReportName(newName, udfData, false);
            }

            reportMgmt.RenameReport(Active.Name, newName, udfData);
            // The object's name changes only after the store rename succeeds; the scheduler is
            // told afterwards when scheduling is active.
            Active.Name = newName;

            if (this.PageInfo.SetupData.General.IsReportSchedulingActive)
            {
                var scheduler = new ReportScheduler(this.PageInfo, false);
                scheduler.RenameReport();
            }
        }

        public void Copy(string name, string newName, string udfData = null)
        {
            this.Copy(this.Load(this.NormalizeReportName(name), false, false, false, udfData), newName, udfData);
        }

        /// <summary>
        /// The passed object is changed in place (type, Id, copy reset) and serialized under the
        /// new name; Active is not changed by this overload.
        /// </summary>
        public void Copy(ReportObject reportObject, string newName, string udfData)
        {
            newName = this.NormalizeReportName(newName);

            var reportMgmt = ReportMgmtBase.GetObject(this.PageInfo);
            reportMgmt.ValidateReportName(newName, udfData, false);

            try
            {
                if (reportObject.ReportType == wrReportType.Advanced && !this.PageInfo.SetupData.General.IsShowAdvancedReports)
                {
                    throw new WrUserMessage("ReportAccessDeniedMsg");
                }
                // An Express report copied while Express reports are hidden but Advanced ones are
                // shown is saved as Advanced; with both hidden access is denied.
                if (reportObject.ReportType == wrReportType.Express && !this.PageInfo.SetupData.General.IsShowExpressReports)
                {
                    if (!this.PageInfo.SetupData.General.IsShowAdvancedReports)
                    {
                        throw new WrUserMessage("ReportAccessDeniedMsg");
                    }
                    else
                    {
                        reportObject.ReportType = wrReportType.Advanced;
                    }
                }

                // A fresh id and ResetForCopy are applied before serializing, so the duplicate
                // does not carry the source's identity.
                reportObject.Id = Utilities.GetGuid();
                reportObject.ResetForCopy();
                reportMgmt.DuplicateReport(reportObject.ReportType, newName, reportObject.SerializeData(false));
            }
            catch (WrUserMessage)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in Report.SaveData: " + ex.Message);
            }
        }

        public void SaveToRepository(ReportObject reportObject)
        {
            this.Save(reportObject, false);
        }

        /// <summary>
        /// Chooses a file-name suffix by report type, Advanced and other types getting none, and
        /// makes up an id only when none is active. Example: a Dashboard with an empty id gets
        /// "&lt;guid&gt;.wrd", stored as TempPath + "Report_&lt;guid&gt;.wrd.wr"; with an id
        /// already set, that id's file is overwritten.
        /// </summary>
        public void SaveToApi(ReportObject reportObject)
        {
            if (reportObject == null)
            {
                throw new ArgumentNullException(nameof(reportObject));
            }

            string ext;
            switch (reportObject.ReportType)
            {
                case wrReportType.Dashboard:
                    ext = ".wrd";
                    break;
                case wrReportType.Express:
                    ext = ".wrx";
                    break;
                case wrReportType.Chained:
                    ext = ".wrc";
                    break;
                case wrReportType.ExpressView:
                    ext = ".wrq";
                    break;
                default:
                    ext = string.Empty;
                    break;
            }

            var active = this.PageInfo.SetupData.ActiveReportId;
            if (string.IsNullOrEmpty(active))
            {
                var name = $"{Utilities.GetGuid()}{ext}";
                this.PageInfo.SetupData.ActiveReportId = name;
                this.PageInfo.SetupData.ActiveReportType = reportObject.ReportType.ToString();
                this.PageInfo.SetupData.ActiveReportExportType = reportObject.ExportType.ToString();
            }

            this.Save(reportObject, true);
        }

        /// <summary>
        /// Only an empty name is rejected here. Repository saves also check read-only status, run
        /// the OnReportSaveStart server event, validate and set Active; API saves skip all of
        /// these.
        /// </summary>
        private void Save(ReportObject reportObject, bool isApiSave)
        {
            if (reportObject.Name == "")
            {
                logger.Error("SaveData: report name is empty");
                throw new Exception("Report Name is empty");
            }
            if (!isApiSave && reportObject.IsReadOnly)
            {
                throw new WrUserMessage("ReportFolderReadOnlyMsg");
            }

            if (!isApiSave)
            {
                Active = reportObject;

                var errorText = reportObject.ServerEvents.Execute(
                        Programmability.ServerEventType.OnReportSaveStart,
                        null) as string;

                // A non-blank string returned by the save-start event aborts the save and is shown
                // to the user as an id or text.
                if (!string.IsNullOrWhiteSpace(errorText))
                {
                    throw new WrUserMessage(errorText, WrUserMessageType.IdOrText, PageInfo);
                }

                reportObject.Validate(false);
            }

            var xml = reportObject.SerializeData(isApiSave);
            var userId = PageInfo.SetupData.Parameters.GetParameter("userId", true);
            var companyId = PageInfo.SetupData.Parameters.GetParameter("companyId", true);
            logger.InfoFormat("Report saved: Name: {0}, UserId: {1}, CompanyId: {2}", reportObject.Name, userId?.Value, companyId?.Value);
            if (isApiSave)
            {
                var fileName = GetApiFileName(this.PageInfo);
                // Locking on the interned name makes every save to the same path in this process
                // share one lock object, so writes to one file do not overlap; the cloud upload
                // runs after the lock is released.
                lock (string.Intern(fileName))
                {
                    File.WriteAllBytes(
                        fileName,
                        Encoding.UTF8.GetBytes(xml));
                }
                CloudStorageBase.StoreTempFile(this.PageInfo, fileName);
            }
            else
            {
                ReportMgmtBase mgmt = ReportMgmtBase.GetObject(PageInfo);
                mgmt.SaveReportXml(reportObject.ReportType, reportObject.Name, xml);
            }
        }

        private static string GetApiFileName(PageInfo pageInfo)
        {
            // Plain concatenation, so TempPath must end with a separator; id "abc.wrd" with
            // TempPath "C:\tmp\" gives "C:\tmp\Report_abc.wrd.wr".
            return pageInfo.SetupData.TempPath + @"Report_" + pageInfo.SetupData.ActiveReportId + ".wr";
        }

        public static void CheckApiReportWasSaved(PageInfo pageInfo, wrApiAction action)
        {
            // Checks only that an id is set and the local file exists, not the cloud copy.
            if (string.IsNullOrEmpty(pageInfo.SetupData.ActiveReportId) ||
                !File.Exists(ReportObjectFactory.GetApiFileName(pageInfo)))
            {
                throw new Exception("Before calling " + action + " the report must be saved by calling SaveToApi()");
            }
        }

        /// <summary>
        /// Strips only one leading backslash: "\\Sales" becomes "\Sales", "Sales" is returned
        /// unchanged; a null name throws on StartsWith.
        /// </summary>
        private string NormalizeReportName(string report)
        {
            if (report.StartsWith(@"\"))
            {
                return report.Substring(1);
            }
            else
            {
                return report;
            }
        }

        /// <summary>
        /// Dashboard, Visualization, Chained and ExpressView use their own loaders; a null type,
        /// Express, Advanced or any other value is built by Report.Load.
        /// </summary>
        public static ReportObject LoadReport(
            PageInfo pageInfo,
            wrReportType? reportType,
            string name,
            string data,
            bool isApi = false)
        {
            if (reportType != null)
            {
                switch (reportType)
                {
                    case wrReportType.Dashboard:
                        return DashboardReport.Load(pageInfo, name, isApi, data);
                    case wrReportType.Visualization:
                        return VisualizationReport.Load(pageInfo, name, isApi, data);
                    case wrReportType.Chained:
                        return ChainedReport.Load(pageInfo, name, isApi, data);
                    case wrReportType.ExpressView:
                        return ExpressView.ExpressView.Load(pageInfo, name, isApi, data);
                    default:
                        break;
                }
            }

            return Report.Load(pageInfo, name, isApi, data);

        }
    }
}
