/*
 * Stores reports, folders, templates and themes as files under one root directory held in
 * reportPath. Report names use '\' between folders: GetReportFn decodes a name, appends ".wr" and
 * passes it to CheckInReportPath, which swaps in the disk's separator and rejects any path outside
 * the root. FillReportList walks the folder tree recursively into an XML "reportlist" document.
 * Operations that add, rename or delete reports or folders call ClearReportListCache afterwards. A
 * report's type is found by testing for the file of each type in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.Theme;


namespace QuaneVo.Api.ReportMgmt {
public class ReportMgmtFileSystem : ReportMgmtBase {
    /// <summary>
    /// Used only by DirectoryAccessibilityError, to log folders that are skipped while inaccessible
    /// folders are being ignored.
    /// </summary>
    private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa365247(v=vs.85).aspx
    protected static List<string> reservedNames = new List<string>() { "con", "prn", "aux", "clock$", "nul",
        "com0", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt0", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" };


    /// <summary>
    /// If the path the base class stored is a parameter string with a "path" entry, reportPath is
    /// replaced by that entry, read with ';' as the separator. Otherwise the value set by the base
    /// constructor stays.
    /// </summary>
    public ReportMgmtFileSystem(PageInfo pageInfo, string reportPath = null) : base(pageInfo, reportPath) {
        ParameterString ps = new ParameterString(this.reportPath);
        if(ps.IsParam("path")) {
            this.reportPath = ps.GetParam("path", ';');
        }
    }


    /// <summary>
    /// Maps reportPath with its second argument set to true. Any failure becomes a text
    /// WrUserMessage that carries the original exception message.
    /// </summary>
    public override void TestConnection() {
        try {
            PathInfo.MapPath(reportPath, true);
        }
        catch(Exception ex) {
            throw new WrUserMessage(ex.Message, WrUserMessageType.Text, (PageInfo)null, new object[0]);
        }
    }


    /// <summary>
    /// Lists from the given path, or from reportPath when the argument is null. If FillDirectory
    /// returns false, reportListResult is set to Error and the partly filled document is still
    /// returned.
    /// </summary>
    protected override XmlDocument FillReportList(string reportPath) {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.AppendChild(xmlDoc.CreateElement("reportlist"));

        DirectoryInfo di = null;

        di = new DirectoryInfo(reportPath != null ? reportPath : this.reportPath);

        if(!FillDirectory(di, xmlDoc.DocumentElement, "", false)) {
            reportListResult = wrReportListResult.Error;
            return xmlDoc;
        }

        return xmlDoc;
    }


    /// <summary>
    /// Chooses where the description text comes from by report type. Dashboards and ExpressViews
    /// have their own helpers, and every other type goes through Reports.Report. The text is
    /// lowercased before it is matched.
    /// </summary>
    protected override bool SearchReportDescription(string fullReportName, wrReportType reportType, Data.SearchText searchTextObj, XmlElement reportElem) {
        if(reportType == wrReportType.Dashboard) {
            return searchTextObj.Search(Composite.Dashboard.DashboardReport.GetDescriptionSearchText(pageInfo, fullReportName).ToLower());
        }
        else if(reportType == wrReportType.ExpressView) {
            return searchTextObj.Search(ExpressView.ExpressView.GetDescriptionSearchText(pageInfo, fullReportName).ToLower());
        }
        else {
            return searchTextObj.Search(Reports.Report.GetDescriptionSearchText(pageInfo, fullReportName).ToLower());
        }
    }


    public override void ValidateReportName(string reportName, string udfData, bool askQuestions = false) {
        // A PathTooLongException raised while the advanced-report file path is built is reported
        // to the user as ReportNameTooLongMsg.
        try {
            FileInfo fi = new FileInfo(GetReportFn(GetFullName(reportName, wrReportType.Advanced)));
        }
        catch(PathTooLongException) {
            throw new WrUserMessage("ReportNameTooLongMsg", new string[1] { reportName });
        }

        // The name must be free under all six report types. SimpleGetReportType returns the first
        // type whose file exists, so a second file with the same name would never be found. When
        // askQuestions is set, the message is the question variant.
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Dashboard))) ||
            File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Express))) ||
            File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Chained))) ||
            File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Advanced))) ||
            File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Visualization))) ||
            File.Exists(GetReportFn(GetFullName(reportName, wrReportType.ExpressView)))) {
            throw new WrUserMessage(askQuestions ? "ReportNameExistsMsgQ" : "ReportNameExistsMsg", new string[1] { reportName }) { IsQuestion = askQuestions };
        }

        // The last '\' splits the folder from the leaf name. For example, "Sales\East\Q1" gives
        // pos 10, leaf "Q1" and folder "Sales\East".
        int pos = reportName.LastIndexOf('\\');
        // When pos is -1, Substring(pos + 1) is Substring(0), the whole name, so both this test
        // and the message use the correct leaf.
        if(IsFilenameReserved(pos == -1 ? reportName : reportName.Substring(pos + 1))) {
            throw new WrUserMessage("ReportFolderReservedNameMsg", new string[1] { reportName.Substring(pos + 1) });
        }

        string folderPath = (pos == -1 ? null : reportName.Substring(0, pos));
        if(folderPath != null) {
            // Names at the root level, with no '\', skip this test. Otherwise the folder is
            // read-only if the active role's folder security marks it so, or if the manager
            // returned by ReportMgmtBase.GetObject reports it read-only.
            if(pageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(folderPath).ReadOnly || ReportMgmtBase.GetObject(pageInfo, null).IsReadOnly(folderPath)) {
                throw new WrUserMessage("ReportFolderReadOnlyMsg");
            }
        }
    }


    public override bool IsReadOnly(string folderPath) {
        // Always return false at the file system level - ReadOnly is handled at the report server level.
        return false;
    }


    /// <summary>
    /// Files on disk are tested first. If none matches, the extension is checked only to reject
    /// names that already carry ".wr" or a report-type extension. In every other case the result is
    /// null.
    /// </summary>
    public override wrReportType? GetReportType(string reportName, string udfData) {
        wrReportType? type = SimpleGetReportType(reportName, udfData);
        if(type != null) {
            return type;
        }

        // Path.GetExtension returns an empty string when there is no dot, so "Sales\Q1" gives ""
        // and returns null.
        string ext = Path.GetExtension(reportName).ToLower();

        // A simple name is passed, so just let it append the first extension found.
        if(string.IsNullOrEmpty(ext)) {
            return null;
        }

        // This should never happen, but just in case they passed the full report name with ".wr"
        // as something other than the report type extension.
        if(ext == ".wr") {
            throw new Exception("Report Name should not include '" + ext + "' extension");
        }

        // Since names are now validated, you shouldn't be able to save a report with a period in it.
        // Makes a check here more cheap, but still throws an error if some weird name is hit.
        foreach(wrReportType reportType in Enum.GetValues(typeof(wrReportType))) {
            // Any name ending in one of the type extensions returned by GetReportExtension throws
            // here instead of returning null.
            if(ext == GetReportExtension(reportType)) {
                throw new Exception("Report Name should not include '" + ext + "' extension");
            }
        }

        // File not found.
        return null;
    }


    /// <summary>
    /// Returns the first type whose file exists, tested in this order: Dashboard, Express, Chained,
    /// Advanced, Visualization, ExpressView.
    /// </summary>
    private wrReportType? SimpleGetReportType(string reportName, string udfData) {
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Dashboard)))) {
            return wrReportType.Dashboard;
        }
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Express)))) {
            return wrReportType.Express;
        }
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Chained)))) {
            return wrReportType.Chained;
        }
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Advanced)))) {
            return wrReportType.Advanced;
        }
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.Visualization)))) {
            return wrReportType.Visualization;
        }
        if(File.Exists(GetReportFn(GetFullName(reportName, wrReportType.ExpressView)))) {
            return wrReportType.ExpressView;
        }
        return null;
    }


    /// <summary>
    /// ReadXml parses the whole .wr file into a new DataSet. The path has already been confined to
    /// reportPath by GetReportFn.
    /// </summary>
    protected override DataSet GetReportItem(string fullReportName) {
        string reportFn = GetReportFn(fullReportName);

        DataSet ds = new DataSet();
        ds.ReadXml(reportFn);

        return ds;
    }


    /// <summary>
    /// Existence is checked first, so a missing report raises FileNotFoundException carrying the
    /// file path. The bytes are decoded as UTF-8.
    /// </summary>
    protected override string GetReportItemXml(string fullReportName, string udfData = null) {
        string reportFn = GetReportFn(fullReportName);

        if(!File.Exists(reportFn)) {
            throw new FileNotFoundException("File not found", reportFn);
        }

        if(!Utilities.IsPathASubPath(reportFn, this.reportPath)) {
            throw new WrUserMessage("ReportFolderNotSubdirectory");
        }

        return Encoding.UTF8.GetString(File.ReadAllBytes(reportFn));
    }


    /// <summary>
    /// Existence is checked before writing because only a newly created file changes the folder
    /// listing. Overwriting an existing report leaves the cache as it is.
    /// </summary>
    protected override void SaveReportItemXml(string fullReportName, string xml) {
        string reportFn = GetReportFn(fullReportName);
        bool reportWasNew = !File.Exists(reportFn);
        File.WriteAllBytes(reportFn, Encoding.UTF8.GetBytes(xml));

        if(reportWasNew) {
            ClearReportListCache();
        }
    }


    /// <summary>
    /// Same rule as SaveReportItemXml: the cache is cleared only when the write creates the file.
    /// </summary>
    protected override void SaveReportItem(string fullReportName, DataSet ds) {
        string reportFn = GetReportFn(fullReportName);
        bool reportWasNew = !File.Exists(reportFn);
        ds.WriteXml(reportFn);

        if(reportWasNew) {
            ClearReportListCache();
        }
    }


    /// <summary>
    /// The cache is cleared after every successful delete.
    /// </summary>
    protected override void DeleteReportItem(string fullReportName, string udfData = null) {
        File.Delete(GetReportFn(fullReportName));
        ClearReportListCache();
    }


    /// <summary>
    /// Both flags are fixed to true for this storage.
    /// </summary>
    protected override bool UseRenameMethod => true;

    public override bool MoveFolderMethodExists {
        get {
            return true;
        }
    }

    /// <summary>
    /// The rename takes two moves through a ".wrtemp" name. This lets a change of letter case only,
    /// such as "q1" to "Q1", go through on file systems that compare names without regard to case.
    /// </summary>
    protected override void RenameReportItem(string fullOldName, string fullNewName, string udfData = null) {
        var oldFn = GetReportFn(fullOldName);
        var newFn = GetReportFn(fullNewName);

        File.Move(oldFn, newFn + ".wrtemp");
        File.Move(newFn + ".wrtemp", newFn);

        ClearReportListCache();
    }


    /// <summary>
    /// Backslashes in parentName are converted before combining. An existing folder raises
    /// ReportFoldersExistFolderMsg, because CreateSubdirectory succeeds without error when the
    /// directory is already there.
    /// </summary>
    public override void AddFolder(string parentName, string name) {
        var parentFullName = Path.Combine(this.reportPath, parentName.Replace('\\', Path.DirectorySeparatorChar));
        if(Directory.Exists(CheckInReportPath(Path.Combine(parentFullName, name)))) {
            throw new WrUserMessage("ReportFoldersExistFolderMsg", new string[] { name });
        }

        DirectoryInfo parentDi = new DirectoryInfo(parentFullName);
        parentDi.CreateSubdirectory(name);

        ClearReportListCache();
    }


    public override void RenameFolder(string oldName, string newName) {
        var oldFullName = CheckInReportPath(Path.Combine(this.reportPath, oldName));
        var newFullName = CheckInReportPath(Path.Combine(this.reportPath, newName));
        // Both paths are lowercased before comparing, so a rename that only changes case is not
        // taken as a clash with itself. For example, "sales" to "Sales" passes even though
        // Directory.Exists is true for the target.
        if(!oldFullName.ToLower().Equals(newFullName.ToLower()) && Directory.Exists(newFullName)) {
            throw new WrUserMessage("ReportFoldersExistFolderMsg", new string[] { newName });
        }

        // The start and end events surround the move. If either move throws, the end event and the
        // cache clear do not run.
        RenameFolderStartEvent(oldName, newName);

        Directory.Move(oldFullName, newFullName + ".wrtemp");
        Directory.Move(newFullName + ".wrtemp", newFullName);

        RenameFolderEndEvent(oldName, newName);

        ClearReportListCache();
    }

    /// <summary>
    /// Same checks and two-step move as RenameFolder, but without the rename events.
    /// </summary>
    public override void MoveFolder(string oldName, string newName) {
        var oldFullName = CheckInReportPath(Path.Combine(this.reportPath, oldName));
        var newFullName = CheckInReportPath(Path.Combine(this.reportPath, newName));
        if(!oldFullName.ToLower().Equals(newFullName.ToLower()) && Directory.Exists(newFullName)) {
            throw new WrUserMessage("ReportFoldersExistFolderMsg", new string[] { newName });
        }

        Directory.Move(oldFullName, newFullName + ".wrtemp");
        Directory.Move(newFullName + ".wrtemp", newFullName);

        ClearReportListCache();
    }


    /// <summary>
    /// A missing folder is left alone. Any file or subfolder raises ReportFoldersEmptyFolderMsg, so
    /// a folder is deleted only when it is empty.
    /// </summary>
    public override void DeleteFolder(string folderName) {
        var folderFullName = CheckInReportPath(Path.Combine(this.reportPath, folderName));

        if(!Directory.Exists(folderFullName)) {
            return;
        }

        DirectoryInfo di = new DirectoryInfo(folderFullName);
        FileInfo[] files = di.GetFiles("*.*");
        DirectoryInfo[] subDirs = di.GetDirectories();
        if(files.Length > 0 || subDirs.Length > 0) {
            throw new WrUserMessage("ReportFoldersEmptyFolderMsg");
        }

        di.Delete();
        ClearReportListCache();
    }


    public override bool ExistFolder(string folderName) {
        var folderFullName = CheckInReportPath(Path.Combine(this.reportPath, folderName));
        return Directory.Exists(folderFullName);
    }


    /// <summary>
    /// Templates are the files directly in reportPath with one of the listed extensions, compared
    /// in lowercase. Names are returned with their extensions.
    /// </summary>
    public override List<string> GetTemplateList() {
        List<string> templateList = new List<string>();

        DirectoryInfo di = new DirectoryInfo(this.reportPath);
        FileInfo[] paths = di.GetFiles();
        string fileExt = null;

        foreach(FileInfo path in paths) {
            fileExt = path.Extension.ToLower();
            if(fileExt == ".pdf" || fileExt == ".rtf" || fileExt == ".xls" || fileExt == ".xlsx" || fileExt == ".xlsm" || fileExt == ".doc" || fileExt == ".docx" || fileExt == ".docm") {
                templateList.Add(path.Name);
            }
        }

        return templateList;
    }


    public override byte[] GetTemplate(string templateName) {
        var templatePath = CheckInReportPath(Path.Combine(this.reportPath, templateName));
        return File.ReadAllBytes(templatePath);
    }

    /// <summary>
    /// This method never overwrites. An existing file raises an exception whose text is the Html of
    /// the language entry ReportTemplatesFileExistsMsg.
    /// </summary>
    public override void SaveTemplate(string templateName, byte[] templateData) {
        var fileName = CheckInReportPath(Path.Combine(this.reportPath, templateName));

        if(File.Exists(fileName)) {
            throw new Exception(pageInfo.LanguageDict.GetInfo("ReportTemplatesFileExistsMsg", false).Html);
        }

        File.WriteAllBytes(fileName, templateData);
    }

    /// <summary>
    /// Collects names without extensions from the shared ThemePath and from reportPath, then sorts
    /// them. A theme stored in both places appears twice. Enum.Parse throws if themeType is not a
    /// ReportThemeType name.
    /// </summary>
    public override List<string> GetThemeList(string themeType) {
        List<string> themeList = new List<string>();

        // Get shared themes.
        DirectoryInfo di = new DirectoryInfo(pageInfo.SetupData.ThemePath);
        ReportTheme.ReportThemeType type = (ReportTheme.ReportThemeType)Enum.Parse(typeof(ReportTheme.ReportThemeType), themeType);
        FileInfo[] paths = di.GetFiles("*" + ReportTheme.GetExtension(type));
        foreach(FileInfo path in paths) {
            themeList.Add(Path.GetFileNameWithoutExtension(path.FullName));
        }

        // Get local report themes
        di = new DirectoryInfo(this.reportPath);
        FileInfo[] paths2 = di.GetFiles("*" + ReportTheme.GetExtension(themeType));
        foreach(FileInfo path2 in paths2) {
            themeList.Add(Path.GetFileNameWithoutExtension(path2.FullName));
        }

        themeList.Sort();
        return themeList;
    }


    /// <summary>
    /// The extension is appended after combining, and the resulting path is then confined to
    /// reportPath.
    /// </summary>
    public override bool ExistTheme(string themeType, string themeName) {
        var themeFn = CheckInReportPath(Path.Combine(this.reportPath, themeName) + ReportTheme.GetExtension(themeType));
        return File.Exists(themeFn);
    }


    public override string GetTheme(string themeType, string themeName) {
        var themeFn = CheckInReportPath(Path.Combine(this.reportPath, themeName + ReportTheme.GetExtension(themeType)));
        return File.ReadAllText(themeFn);
    }


    public override void SaveTheme(string themeType, string themeName, DataSet ds) {
        var themeFn = CheckInReportPath(Path.Combine(this.reportPath, themeName) + ReportTheme.GetExtension(themeType));
        // The type is compared without regard to case. For chart and map themes, the first cell of
        // the "colors" table must hold a string array, which is joined with commas.
        if(themeType.ToLower() == "chart" || themeType.ToLower() == "map") {
            // Chart and map themes are stored as comma delimited text files.
            File.WriteAllText(themeFn, String.Join(",", (string[])ds.Tables["colors"].Rows[0][0]));
        }
        else {
            // Normal QuaneVo themes are stored as xml.
            ds.WriteXml(themeFn);
        }
    }

    /// <summary>
    /// The formatting object is written as JSON text, overwriting any file with the same name.
    /// </summary>
    public override void SaveTheme(string themeType, string themeName, ExpressViewReportFormatting theme) {
        var themeFn = CheckInReportPath(Path.Combine(this.reportPath, themeName) + ReportTheme.GetExtension(themeType));

        var themeJson = Json.Serialize(theme, false, Json.Encoding.None);
        File.WriteAllText(themeFn, themeJson);
    }


    /// <summary>
    /// Builds the XML tree one folder at a time. First the folder's ".wr" files are added as
    /// reports, sorted by name. Then each subfolder, also sorted, is added as a folder element and
    /// filled by recursion, its name joined to parentName with '\'. Files are not listed at the
    /// root call, where parentName is empty. Child folders always receive readOnlyFlag false.
    /// </summary>
    private bool FillDirectory(DirectoryInfo dirInfo, XmlElement parentElem, string parentName, bool readOnlyFlag) {
        if(parentName != "") {
            // Get all reports ending in *.wr
            FileInfo[] fileInfos = null;
            // If reading fails and the error is ignored, the item array stays null and listing
            // goes on to the subfolders.
            try {
                fileInfos = dirInfo.GetFiles("*.wr");
            }
            catch(Exception ex) {
                DirectoryAccessibilityError(ex, parentElem);
            }

            if(fileInfos != null) {
                Array.Sort(fileInfos, (a, b) => a.Name.CompareTo(b.Name));

                foreach(FileInfo fileInfo in fileInfos) {
                    // Get the report name without its extension.
                    var reportName = fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf('.'));
                    AddItemToReportList(parentElem, reportName, true, readOnlyFlag);
                }
            }
        }

        DirectoryInfo[] dirs = null;
        try {
            dirs = dirInfo.GetDirectories();
        }
        catch(Exception ex) {
            DirectoryAccessibilityError(ex, parentElem);
        }

        if(dirs != null) {
            Array.Sort(dirs, (a, b) => a.Name.CompareTo(b.Name));

            foreach(DirectoryInfo dir in dirs) {
                string childName = (parentName != "" ? parentName + "\\" : "") + dir.Name;
                XmlElement xmlChildElem = AddItemToReportList(parentElem, dir.Name, false, false);

                if(!FillDirectory(dir, xmlChildElem, childName, false)) {
                    return false;
                }
            }
        }

        return true;
    }


    /// <summary>
    /// When IgnoreInaccessibleReportFolders is set, the error is logged and the folder's element is
    /// removed from the list. Otherwise the exception is thrown again.
    /// </summary>
    private void DirectoryAccessibilityError(Exception ex, XmlElement elem) {
        if(pageInfo.SetupData.General.IgnoreInaccessibleReportFolders) {
            logger.Error(ex);
            RemoveItemFromReportList(elem);
        }
        else {
            throw ex;
        }
    }


    /// <summary>
    /// Decodes the name, joins it to reportPath, appends ".wr" and confines the result. For
    /// example, on Windows with reportPath "C:\Reports", "Sales\Q1" gives "C:\Reports\Sales\Q1.wr"
    /// if decoding leaves the name unchanged.
    /// </summary>
    private string GetReportFn(string fullReportName) {
        var decFullReportName = DecodeReportName(fullReportName);
        return CheckInReportPath(Path.Combine(this.reportPath, decFullReportName) + ".wr");
    }


    /// <summary>
    /// Every path built from a caller's name passes through here. A path that is not under
    /// reportPath raises ReportFolderNotSubdirectory.
    /// </summary>
    private string CheckInReportPath(string fullPath) {
        // Names separate folders with '\'; the disk may use another separator.
        fullPath = fullPath.Replace('\\', Path.DirectorySeparatorChar);
        if(!Utilities.IsPathASubPath(fullPath, this.reportPath)) {
            throw new WrUserMessage("ReportFolderNotSubdirectory");
        }

        return fullPath;
    }


    /// <summary>
    /// Returns the first character that is not allowed in a file name, as a one-character string,
    /// or null if there is none. On Windows, "a:b" returns ":".
    /// </summary>
    public static string GetInvalidPathChar(string path) {
        int pos = path.IndexOfAny(Path.GetInvalidFileNameChars());
        if(pos == -1) {
            return null;
        }

        return path.Substring(pos, 1);
    }


    /// <summary>
    /// Only a lowercase match of the whole name counts. "COM1" is reserved, but "com1.txt" is not.
    /// </summary>
    public static bool IsFilenameReserved(string path) {
        return reservedNames.Contains(path.ToLower());
    }
}

}
