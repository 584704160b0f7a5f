/*
 * Keeps reports, templates and themes in cloud storage, either Azure (blob or file share) or S3,
 * chosen by named values read from the semicolon-separated string in reportPath. One storage
 * object per category is created on first use and cached in a field for the life of the instance.
 * Report and folder operations go to the report store, and each one that saves, renames, moves or
 * deletes then clears the report list cache. The report list is built by walking the folder tree,
 * and any file ending in ".wr" found on that walk is renamed in storage before it is listed
 * without its extensions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Composite.Dashboard;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.Theme;

namespace QuaneVo.Api.ReportMgmt
{
  public class ReportMgmtCloud : ReportMgmtBase
  {
    /// <summary>
    /// Lazily filled by the matching Get...CloudObject method and reused on later calls, so
    /// reportPath is parsed at most once per category.
    /// </summary>
    protected CloudStorageObject reportStorageObject;
    protected CloudStorageObject templateStorageObject;
    protected CloudStorageObject themeStorageObject;

    // constructor
    public ReportMgmtCloud(PageInfo pageInfo, string reportPath = null) : base(pageInfo, reportPath)
    {
    }

    /// <summary>
    /// Checks connectivity by building the report store. Once that store is cached, later calls do
    /// not build it again.
    /// </summary>
    public override void TestConnection()
    {
      try
      {
        GetReportCloudObject();
      }
      catch (Exception ex)
      {
        // Any failure, including an unsupported service type, reaches the user as plain text
        // holding only the original message.
        throw new WrUserMessage(ex.Message, WrUserMessageType.Text);
      }
    }

    // get the report cloud object
    protected CloudStorageObject GetReportCloudObject()
    {
      if (reportStorageObject == null)
      {
        // Only the report store may use Azure file storage. Templates and themes always use a blob
        // container or S3.
        reportStorageObject = GetCloudObject("Reports", true);
      }

      return reportStorageObject;
    }

    // get the template cloud object
    protected CloudStorageObject GetTemplateCloudObject()
    {
      if (templateStorageObject == null)
      {
        templateStorageObject = GetCloudObject("Templates", false);
      }

      return templateStorageObject;
    }

    // get the theme cloud object
    protected CloudStorageObject GetThemeCloudObject()
    {
      if (themeStorageObject == null)
      {
        themeStorageObject = GetCloudObject("Themes", false);
      }

      return themeStorageObject;
    }

    // get a cloud object
    protected CloudStorageObject GetCloudObject(string storageTag, bool okToUseFileStorage)
    {
      // The values below are looked up by name, with ';' as the separator.
      var filePathArr = new ParameterString(reportPath);

      // Lowercased, so the service type matches regardless of case.
      string type = filePathArr.GetParam("type", ';').ToLower();
      switch (type)
      {
        case "azure":
          string storageKey = filePathArr.GetParam("storagekey", ';');
          // Falls back to "wrreports" when no storage key is given. For example, the template
          // store with no key gets the blob name "wrreports-templates".
          string baseTag = (!String.IsNullOrWhiteSpace(storageKey) ? storageKey : "wrreports");

          // File storage is used only when the caller allows it and "usefilestorage" is "true" in
          // any case. That share uses the base tag with no category suffix.
          if (okToUseFileStorage && filePathArr.GetParam("usefilestorage", ';').ToLower() == "true")
          {
            return new AzureStorageFile(pageInfo, baseTag, filePathArr.GetParam("credentials", ';'));
          }
          else
          {
            return new AzureStorageBlob(pageInfo, String.Format("{0}-{1}", baseTag, storageTag.ToLower()), filePathArr.GetParam("credentials", ';'));
          }

        case "s3":
          // Unlike Azure, S3 gets the category tag unchanged, not lowercased, next to the bucket
          // name.
          return new S3StorageObject(pageInfo, filePathArr.GetParam("region", ';'), 
                                               filePathArr.GetParam("bucketname", ';'), 
                                               storageTag, 
                                               filePathArr.GetParam("accesskey", ';'), 
                                               filePathArr.GetParam("secretkey", ';'),
                                               filePathArr.GetParam("endpoint", ';'));
      }

      // Reached for any type other than azure or s3, including an empty one.
      throw new Exception("Service type not support for file management: " + type);
    }

    // method to fill in a report list
    protected override XmlDocument FillReportList(string reportPath)
    {
      var xmlRet = new XmlDocument();

      // The root element "reportlist" is the parent for the top level of the folder tree.
      xmlRet.AppendChild(xmlRet.CreateElement("reportlist"));
      FillDirectory(GetReportCloudObject().GetFolderList(), xmlRet, xmlRet.DocumentElement);

      return xmlRet;
    }

    // method to recursively fill the directory information
    private void FillDirectory(List<CloudFolder> fileDataList, XmlDocument xmlDoc, XmlElement parentElem)
    {
      foreach (CloudFolder cloudFolder in fileDataList)
      {
        // The name is normalized, which may rename the file in storage, before it is added to the
        // list.
        string reportName = CheckAndStripNameExt(cloudFolder.Name, parentElem);
        // The third argument is true for files and false for folders.
        XmlElement newElem = AddItemToReportList(parentElem, reportName, !cloudFolder.IsFolder, false);

        if (cloudFolder.IsFolder)
        {
          // Recurses with the new element as parent, so the XML nesting matches the folder
          // nesting.
          FillDirectory(cloudFolder.Children, xmlDoc, newElem);
        }
      }
    }

    // method to check the extension of files and rename to the right extension
    private string CheckAndStripNameExt(string name, XmlElement parentElem)
    {
      // Null names and names not ending in ".wr" are listed as they are.
      if (name == null || !name.EndsWith(".wr"))
      {
        return name;
      }

      // get the parent folder path
      string folderPath = "";
      // Builds the folder path by walking up through ancestors that have a "name" child and
      // prepending each name. For a report inside folder A\B this gives "A\B\", outermost folder
      // first, with a trailing backslash.
      while (parentElem != null && parentElem.SelectSingleNode("name") != null)
      {
        folderPath = parentElem.SelectSingleNode("name").InnerText + "\\" + folderPath;
        parentElem = (XmlElement)parentElem.ParentNode;
      }

      // remove .wr
      string newName = name.Substring(0, name.LastIndexOf(".wr"));

      // rename the report
      RenameReport(folderPath + name, folderPath + newName, null);

      // The ".wr" suffix has already been removed and the file renamed in storage, so the stored
      // name keeps its type extension. At most one of .wrd, .wrq, .wrx or .wrc is then stripped
      // for display. For example, "Sales.wrd.wr" is renamed to "Sales.wrd" and listed as "Sales".
      if (newName.EndsWith(".wrd"))
      {
        newName = newName.Substring(0, newName.LastIndexOf(".wrd"));
      }
      else if (newName.EndsWith(".wrq"))
      {
        newName = newName.Substring(0, newName.LastIndexOf(".wrq"));
      }
      else if (newName.EndsWith(".wrx"))
      {
        newName = newName.Substring(0, newName.LastIndexOf(".wrx"));
      }
      else if (newName.EndsWith(".wrc"))
      {
        newName = newName.Substring(0, newName.LastIndexOf(".wrc"));
      }

      return newName;
    }

    // method to search for a report

    protected override bool SearchReportDescription(string fullReportName, wrReportType reportType, SearchText searchTextObj, XmlElement reportElem)
    {
      // The name is decoded first and the description text lowercased before searching. Dashboard
      // and ExpressView have their own loaders, and every other type uses the general Report
      // loader.
      if (reportType == wrReportType.Dashboard)
        return searchTextObj.Search(DashboardReport.GetDescriptionSearchText(pageInfo, DecodeReportName(fullReportName)).ToLower());

      if (reportType == wrReportType.ExpressView)
        return searchTextObj.Search(ExpressView.ExpressView.GetDescriptionSearchText(pageInfo, DecodeReportName(fullReportName)).ToLower());

      return searchTextObj.Search(Report.GetDescriptionSearchText(pageInfo, DecodeReportName(fullReportName)).ToLower());
    }

    // report item methods
    public override void ValidateReportName(string reportName, string udfData, bool askQuestions = false)
    {
      // Checks the name under each of six report types. A file of any type with the same base name
      // blocks the name, and the checks stop at the first hit.
      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Dashboard))) ||
          GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Express))) ||
          GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Chained))) ||
          GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Advanced))) ||
          GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Visualization))) ||
          GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.ExpressView))))
      {
        // The message key and the question flag both follow askQuestions.
        throw new WrUserMessage((askQuestions ? "ReportNameExistsMsgQ" : "ReportNameExistsMsg"), reportName) { IsQuestion = askQuestions };
      }

      // The folder is everything before the last backslash, so "A\B\Rep" gives "A\B". A name with
      // no backslash skips the folder check.
      int index = reportName.LastIndexOf('\\');
      string folderPath = (index == -1 ? null : reportName.Substring(0, index));
      if (folderPath != null)
      {
        // The folder is rejected if the active role's folder security marks it read-only or if the
        // object from GetObject reports it read-only.
        if (pageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(folderPath).ReadOnly ||
            ReportMgmtBase.GetObject(pageInfo).IsReadOnly(folderPath))
        {
          throw new WrUserMessage("ReportFolderReadOnlyMsg");
        }
      }
    }

    /// <summary>
    /// Cloud folders are never read-only here.
    /// </summary>
    public override bool IsReadOnly(string folderPath)
    { return false; }

    /// <summary>
    /// Probes the types in a fixed order and returns the first match. If files of several types
    /// share the name, the earlier type wins. Returns null when none exist.
    /// </summary>
    public override wrReportType? GetReportType(string reportName, string udfData)
    {
      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Dashboard))))
        return wrReportType.Dashboard;

      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Express))))
        return wrReportType.Express;

      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Chained))))
        return wrReportType.Chained;

      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Advanced))))
        return wrReportType.Advanced;

      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.Visualization))))
        return wrReportType.Visualization;

      if (GetReportCloudObject().ExistFile(DecodeReportName(GetFullName(reportName, wrReportType.ExpressView))))
        return wrReportType.ExpressView;

      return null;
    }

    protected override DataSet GetReportItem(string fullReportName)
    {
      // Reports are stored as XML text and rebuilt into a DataSet on load.
      return Serialize.DeserializeDataSet(GetReportCloudObject().GetValue(fullReportName, typeof(string)) as string, false, false);
    }

    protected override string GetReportItemXml(string fullReportName, string udfData = null)
    {
      return GetReportCloudObject().GetValue(fullReportName, typeof(string)) as string;
    }

    protected override void SaveReportItem(string fullReportName, DataSet ds)
    {
      // Stored as the DataSet's XML. The cache is cleared so the next report list shows the
      // change.
      GetReportCloudObject().SaveFile(fullReportName, ds.GetXml());
      ClearReportListCache();
    }

    protected override void SaveReportItemXml(string fullReportName, string xml)
    {
      GetReportCloudObject().SaveFile(fullReportName, xml);
      ClearReportListCache();
    }

    protected override void DeleteReportItem(string fullReportName, string udfData = null)
    {
      GetReportCloudObject().DeleteFile(fullReportName);
      ClearReportListCache();
    }

    protected override bool UseRenameMethod
    {
      get { return true; }
    }

    public override bool MoveFolderMethodExists
    {
      get { return true; }
    }

    protected override void RenameReportItem(string fullOldName, string fullNewName, string udfData = null)
    {
      // The move renames the stored file in place, followed by the cache clear.
      GetReportCloudObject().MoveFile(fullOldName, fullNewName);
      ClearReportListCache();
    }

    public override void AddFolder(string parentName, string name)
    {
      // A false result from the store is reported as the folder already existing.
      if (!GetReportCloudObject().CreateFolder(parentName, name))
      {
        throw new WrUserMessage("ReportFoldersExistFolderMsg", name);
      }

      ClearReportListCache();
    }

    public override void RenameFolder(string oldName, string newName)
    {
      // The start and end events bracket the rename. If the rename fails, the exception skips the
      // end event and the cache clear.
      RenameFolderStartEvent(oldName, newName);

      if (!GetReportCloudObject().RenameFolder(oldName, newName))
      {
        throw new WrUserMessage("ReportFoldersExistFolderMsg", newName);
      }

      RenameFolderEndEvent(oldName, newName);

      ClearReportListCache();
    }

    public override void MoveFolder(string oldName, string newName)
    {
      // A failed move uses the same already-exists message as rename.
      if (!GetReportCloudObject().MoveFolder(oldName, newName))
      {
        throw new WrUserMessage("ReportFoldersExistFolderMsg", newName);
      }

      ClearReportListCache();
    }

    public override void DeleteFolder(string folderName)
    {
      GetReportCloudObject().DeleteFolder(folderName);
      ClearReportListCache();
    }

    public override bool ExistFolder(string folderName)
    {
      return GetReportCloudObject().ExistFolder(folderName);
    }

    public override List<string> GetTemplateList()
    {
      // Every key in the template store is returned, with no filtering.
      return GetTemplateCloudObject().GetAllKeys();
    }

    public override byte[] GetTemplate(string templateName)
    {
      return GetTemplateCloudObject().GetValue(templateName, typeof(byte[])) as byte[];
    }

    public override void SaveTemplate(string templateName, byte[] templateData)
    {
      // Existing templates are never overwritten. The error text is the HTML form of a language
      // dictionary entry.
      if (GetTemplateCloudObject().ExistFile(templateName))
      {
        throw new Exception(pageInfo.LanguageDict.GetInfo("ReportTemplatesFileExistsMsg").Html);
      }

      GetTemplateCloudObject().SetValue(templateName, templateData);
    }

    public override List<string> GetThemeList(string themeType)
    {
      // loop everything looking for the right theme type
      var themeNameList = new List<string>();
      // Matches keys ending in the theme type's extension, ignoring case. Matching names are
      // returned without their last extension.
      var regEx = new Regex(String.Format("{0}$", ReportTheme.GetExtension(themeType)), RegexOptions.IgnoreCase);

      foreach (string name in GetThemeCloudObject().GetAllKeys())
      {
        if (regEx.IsMatch(name))
        {
          themeNameList.Add(Path.GetFileNameWithoutExtension(name));
        }
      }

      return themeNameList;
    }

    public override bool ExistTheme(string themeType, string themeName)
    {
      // Theme keys are the theme name followed by the type's extension. GetTheme and both
      // SaveTheme overloads build keys the same way.
      return GetThemeCloudObject().ExistKey(String.Format("{0}{1}", themeName, ReportTheme.GetExtension(themeType)));
    }

    public override string GetTheme(string themeType, string themeName)
    {
      return GetThemeCloudObject().GetValue(String.Format("{0}{1}", themeName, ReportTheme.GetExtension(themeType)), typeof(string)) as string;
    }

    public override void SaveTheme(string themeType, string themeName, DataSet ds)
    {
      // Chart and map themes are stored as the colors joined by commas, taken from the first cell
      // of the "colors" table, which must hold a string array. Every other theme type is stored as
      // the DataSet's XML.
      string themeXml = ((themeType.ToLower() == "chart" || themeType.ToLower() == "map") ? String.Join(",", (string[])ds.Tables["colors"].Rows[0][0]) 
                                                                      : ds.GetXml());

      GetThemeCloudObject().SetValue(String.Format("{0}{1}", themeName, ReportTheme.GetExtension(themeType)), themeXml);
    }

    public override void SaveTheme(string themeType, string themeName, ExpressViewReportFormatting theme)
    {
      // ExpressView formatting is stored as JSON under the same key scheme.
      string themeXml = Json.Serialize(theme, false, Json.Encoding.None);

      GetThemeCloudObject().SetValue(String.Format("{0}{1}", themeName, ReportTheme.GetExtension(themeType)), themeXml);
    }
  }
}
