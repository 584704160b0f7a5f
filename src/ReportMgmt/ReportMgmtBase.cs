/*
 * Provides report storage operations on top of abstract storage calls that subclasses implement,
 * such as FillReportList, GetReportItem, SaveReportItem and DeleteReportItem. Public operations
 * first resolve a report's type with GetReportType, then build the stored name with GetFullName,
 * which appends a type suffix. They then call the storage method, keep the per-session report XML
 * cache in step and write an audit entry. Report lists are XML trees of "entity" elements, each
 * with name, leaf_flag, readonly_flag and optionally type children. GetReportList clones a cached
 * list, prunes it by role privileges, optionally flattens it into search results and records
 * ReportListResult. Both caches are static and shared by every instance and thread, and the static
 * GetObject picks the subclass from the report path's kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;
using System.Net;
using QuaneVo.Api.Common;
using wr = QuaneVo.Api.Data;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Roles;
using QuaneVo.Api.ExpressView;
using System.Web;

namespace QuaneVo.Api.ReportMgmt
{
  public abstract class ReportMgmtBase
  {
    private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
    /// <summary>
    /// Keyed by GetCacheKey, which combines session id, session number and the plain report name;
    /// entries expire after the timeout passed to each AddValue call.
    /// </summary>
    private static TimedCache<CachedReport> reportXmlCache = new TimedCache<CachedReport>();
    
    public enum wrReportListResult { Success, Error, NoFolders, NoWriteFolders }
    // ReportListCache: a temporary (in memory) storage for Report List
    private static Dictionary<string, XmlDocument> ReportListCache = new Dictionary<string, XmlDocument>();

    protected PageInfo pageInfo;
    protected string reportPath;
    /// <summary>
    /// Starts as Error and changes only when ParseReportList runs, so reading ReportListResult
    /// before any GetReportList call yields Error.
    /// </summary>
    protected wrReportListResult reportListResult = wrReportListResult.Error;

    public ReportMgmtBase(PageInfo pageInfo, string reportPath)
    {
      this.pageInfo = pageInfo;
      // The setup path is read only when reportPath is null.
      this.reportPath = reportPath ?? pageInfo.SetupData.ReportPath;
    }

    public abstract void TestConnection();

    // Report Operations
    /// <summary>
    /// Get the list of reports and folders.
    /// </summary>
    /// <param name="searchText">Searches all report and folders for match.</param>
    /// <param name="includeAllFolders">Get all folders and reports. False indicates filter by access.</param>
    /// <param name="reportPath">Path to get the report from.</param>
    /// <returns></returns>
    public virtual XmlDocument GetReportList(string searchText, bool includeAllFolders, string reportPath,
                                             bool searchReportDescription = true)
    {
      // A null reportPath is passed to FillReportList unchanged, while the cache key substitutes
      // this.reportPath for it.
      return ParseReportList(GetCachedReportList(reportPath), searchText, includeAllFolders, searchReportDescription);
    }

    protected virtual XmlDocument GetCachedReportList(string reportPath)
    {
      // With caching off or in admin mode, each call reads straight from storage.
      if (!pageInfo.SetupData.General.IsReportListCacheEnabled || pageInfo.SetupData.IsAdmin)
      {
        if (logger.IsDebugEnabled) logger.Debug("ReportList Cache is Disabled or we are in Admin mode");
        return FillReportList(reportPath);
      }

      string sessionId = null;
      if (HttpContext.Current != null && HttpContext.Current.Session != null)
      {
        sessionId = HttpContext.Current.Session.SessionID;
      }

      // Without a session there is nothing to scope the key to, so the list is read from storage
      // and not stored.
      if (string.IsNullOrEmpty(sessionId))
      {
        if (logger.IsDebugEnabled) logger.Debug("No HttpContext, getting report list from storage");
        return FillReportList(reportPath);
      }
      // Example: session "abc", null reportPath with instance path "Reports", user 7 and company 3
      // give the key "abc~Reports~7~3".
      string key = sessionId + "~" + (reportPath ?? this.reportPath) + "~" + pageInfo.SetupData?.UserId + "~" + pageInfo.SetupData?.CompanyId;
      if (logger.IsDebugEnabled) logger.Debug("Report List Cache Key " + key);

      lock (ReportListCache)
      {
        if (!ReportListCache.ContainsKey(key))
        {
          if (logger.IsDebugEnabled) logger.Debug("Reloading Cache " + key);
          // FillReportList runs inside the lock, so callers for any key wait while storage is
          // read.
          ReportListCache[key] = FillReportList(reportPath);
        }
        // A clone is returned because ParseReportList removes nodes, rewrites readonly flags and
        // adds type elements. Handing out the cached instance would let those edits leak into
        // later calls.
        return (XmlDocument)ReportListCache[key].Clone();
      }
    }

    protected abstract XmlDocument FillReportList(string reportPath);

    /// <summary>
    /// Clears the entries of all sessions and users, not only the current one.
    /// </summary>
    protected void ClearReportListCache()
    {
      lock (ReportListCache)
      {
        ReportListCache.Clear();
      }
    }

    // convenient function used by AJAX
    public String GetReportListXml()
    {
      // No search text, privilege filtering on, default report path.
      return GetReportList(null, false, null).OuterXml;
    }

    /// <summary>
    /// Determine if the report exists.
    /// </summary>
    /// <param name="reportName">The report to determine.</param>
    /// <param name="udfData">The user defined field data for stored procs in methods.</param>
    /// <returns></returns>
    public bool ExistReport(string reportName, string udfData)
    {
      // Any resolved type counts as existing, whatever it is.
      return GetReportType(reportName, udfData) != null;
    }

    public abstract wrReportType? GetReportType(string reportName, string udfData);

    public DataSet GetReport(string reportName, string udfData)
    {
      var type = GetReportType(reportName, udfData);
      if (type == null)
      {
        return null;
      }
      // Example: "Sales" resolved as Express is read as "Sales.wrx"; an unresolved name returns
      // null without touching storage.
      return GetReportItem(GetFullName(reportName, (wrReportType)type));
    }

    protected abstract DataSet GetReportItem(string fullReportName);

    public string GetReportXml(string reportName, out wrReportType? reportType, string udfData = null)
    {
      // On a cache hit the method returns before GetReportType runs, so udfData plays no part, and
      // reportType is filled from the cached entry.
      string cacheKey = GetCacheKey(reportName);
      if (pageInfo.SetupData.General.EffectiveReportXmlCacheEnabled)
      {
        var cachedReport = reportXmlCache.GetValue(cacheKey);
        if (cachedReport != null)
        {
          reportType = cachedReport.ReportType;
          return cachedReport.ReportXml;
        }
      }

      // The type is looked up even with caching off; an unresolved name leaves reportType null and
      // nothing is cached, so repeated misses reach storage each time.
      reportType = GetReportType(reportName, udfData);
      if (reportType != null)
      {
        string xml = GetReportItemXml(GetFullName(reportName,(wrReportType) reportType), udfData);
        if (pageInfo.SetupData.General.EffectiveReportXmlCacheEnabled)
        {
          CachedReport cachedReport = new CachedReport()
          {ReportType = reportType, ReportXml = xml};
          // The timeout comes from PageInfoCache.GetPageInfo(true) rather than from this
          // instance's pageInfo.
          reportXmlCache.AddValue(cacheKey,cachedReport, PageInfoCache.GetPageInfo(true).SetupData.General.ReportXmlCacheTimeout);
        }
        return xml;
      }

      // reportType is also null on this path.
      return null;
    }

    private string GetCacheKey(string reportName)
    {
      // Example: session "abc", SessionNum 2 and report "Sales" give "abc_2_Sales"; with no HTTP
      // context or session the key is "_2_Sales". The plain name is used, so one name saved under
      // different types maps to one entry.
      return HttpContext.Current?.Session?.SessionID + "_" + pageInfo.SessionNum + "_" + reportName;
    }
    /// <summary>
    /// Pairs the XML with its type so a cache hit can still fill GetReportXml's out parameter.
    /// </summary>
    private class CachedReport
    {
      public string ReportXml;
      public wrReportType? ReportType;
    }

    protected abstract string GetReportItemXml(string fullReportName, string udfData = null);


    public void SaveReportXml(wrReportType type, string reportName, string xml)
    {
      // Storage is written first; if SaveReportItemXml throws, the cache is left unchanged and no
      // audit entry is made.
      SaveReportItemXml(GetFullName(reportName, type), xml);
      // The new XML replaces the cache entry rather than removing it, so the next GetReportXml for
      // this name is served from memory.
      if (pageInfo.SetupData.General.EffectiveReportXmlCacheEnabled)
      {
        string cacheKey = GetCacheKey(reportName);
        CachedReport cachedReport = new CachedReport() {ReportType = type, ReportXml = xml};
        reportXmlCache.AddValue(cacheKey,cachedReport, PageInfoCache.GetPageInfo(true).SetupData.General.ReportXmlCacheTimeout);
      }
      Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.SaveReportXml, null, -1);
    }

    protected abstract void SaveReportItemXml(string fullReportName, string xml);

    public void SaveReport(wrReportType type, string reportName, string udfData, DataSet ds)
    {
      wrReportType? existingType = GetReportType(reportName, udfData);
      // A report with the same name but another type is deleted first, so the old-type item does
      // not stay in storage beside the new one; DeleteReport looks it up with null udfData.
      if (type != existingType && existingType != null)
      {
        DeleteReport(reportName, null);
      }

      SaveReportItem(GetFullName(reportName, type), ds);
      // Only a DataSet is at hand here, not XML, so the cache entry is dropped instead of
      // refreshed.
      if (pageInfo.SetupData.General.EffectiveReportXmlCacheEnabled)
      {
        reportXmlCache.RemoveValue(GetCacheKey(reportName));
      }
      Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.SaveReport, null, -1);
    }

    protected abstract void SaveReportItem(string fullReportName, DataSet ds);

    public void DuplicateReport(wrReportType type, string reportName, string xml)
    {
      // No existence check and no cache update; the XML is written straight under the suffixed
      // name.
      reportName = GetFullName(reportName, type);
      SaveReportItemXml(reportName, xml);
      Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.DuplicateReport, null, -1);
    }

    public void DeleteReport(string reportName, string udfData=null)
    {
      wrReportType? type = GetReportType(reportName, udfData);
      // Unknown reports are ignored, with no audit entry.
      if (type == null)
      {
        return;
      }
      if (pageInfo.SetupData.General.EffectiveReportXmlCacheEnabled)
      {
        string cacheKey = GetCacheKey(reportName);
        reportXmlCache.RemoveValue(cacheKey);
      }

      // The audit entry is written before DeleteReportItem runs.
      Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.DeleteReport, null, -1);
      DeleteReportItem(GetFullName(reportName, (wrReportType)type), udfData);
    }

    protected abstract void DeleteReportItem(string fullReportName, string udfData = null);

    /// <summary>
    /// Both names keep the existing type's suffix, for example "A.wrd" becomes "B.wrd".
    /// </summary>
    public void RenameReport(string oldName, string newName, string udfData = null)
    {
      wrReportType? type = GetReportType(oldName, udfData);
      if (type == null)
      {
        return;
      }

      // Plain names are kept because cache keys use them, while storage calls need the suffixed
      // names built below.
      string oldReportName = oldName;
      string newReportName = newName;

      oldName = GetFullName(oldName, (wrReportType) type);
      newName = GetFullName(newName, (wrReportType)type);

      // Any cached XML moves to the new name's key, and the old key is removed whether or not an
      // entry existed.
      if (pageInfo.SetupData.General.EffectiveReportXmlCacheEnabled)
      {
        string cacheKey = GetCacheKey(oldReportName);
        CachedReport report = reportXmlCache.GetValue(cacheKey);
        if (report != null)
        {
          reportXmlCache.AddValue(GetCacheKey(newReportName),report, pageInfo.SetupData.General.ReportXmlCacheTimeout);
        }
        reportXmlCache.RemoveValue(cacheKey);
      }
      // Subclasses without a native rename get the same effect by reading the DataSet, deleting
      // the old item and saving it under the new name.
      if (UseRenameMethod)
      {
        RenameReportItem(oldName, newName, udfData);
      }
      else
      {
        DataSet ds = GetReportItem(oldName);
        DeleteReportItem(oldName);
        SaveReportItem(newName, ds);
      }
      Utilities.SystemAuditMgr(pageInfo, AuditTransactionType.RenameReport, null, -1);
    }

    protected abstract bool UseRenameMethod { get; }

    protected abstract void RenameReportItem(string fullOldName, string fullNewName, string udfData = null);

    /// <summary>
    /// Moves an Advanced report, stored without a suffix, to the Express name, for example "Sales"
    /// to "Sales.wrx". No cache change, audit entry or udfData is involved.
    /// </summary>
    internal void ConvertExpress(string name)
    {
      string oldName = GetFullName(name, wrReportType.Advanced);
      string newName = GetFullName(name, wrReportType.Express);

      if (UseRenameMethod)
      {
        RenameReportItem(oldName, newName);
      }
      else
      {
        DataSet ds = GetReportItem(oldName);
        DeleteReportItem(oldName);
        SaveReportItem(newName, ds);
      }
    }

    /// <summary>
    /// Privileges are applied before the search, so search only sees permitted entries. A search
    /// returns a new flat document holding only report entries, and GetReportListResult then finds
    /// no folders in it and reports NoFolders.
    /// </summary>
    protected XmlDocument ParseReportList(XmlDocument xmlDoc, string searchText, bool includeAllFolders, bool searchReportDescription)
    {
      if (!includeAllFolders)
        xmlDoc = CheckPrivileges(xmlDoc);
      if (!string.IsNullOrEmpty(searchText))
        xmlDoc = SearchReports(xmlDoc, searchText, searchReportDescription);
      reportListResult = GetReportListResult(xmlDoc);
      return xmlDoc;
    }

    public wrReportListResult ReportListResult { get { return reportListResult; } }

    // CheckPrivileges
    protected XmlDocument CheckPrivileges(XmlDocument xmlDoc)
    {
      // Starts at the root with an empty folder path.
      CheckPrivilegesRecursive(xmlDoc.DocumentElement, "");
      return xmlDoc;
    }
    /// <summary>
    /// Only folders are checked here. Reports directly under the root are never removed, while
    /// reports inside a folder go with it or are stripped from it.
    /// </summary>
    private void CheckPrivilegesRecursive(XmlElement parentElem, string parentName)
    {
      HashSet<XmlElement> nodesToRemove = new HashSet<XmlElement>();
      // Removals are collected and applied after the loop, because removing children while
      // enumerating ChildNodes would disturb the iteration.
      foreach (XmlElement entityElem in parentElem.ChildNodes)
      {
        if (entityElem.Name != "entity")
          continue;
        // Every entity needs a leaf_flag of "true" or "false" in any case; a missing element or
        // other text throws.
        if (bool.Parse(entityElem.SelectSingleNode("leaf_flag").InnerText))
          continue;
        string name = entityElem.SelectSingleNode("name").InnerText;
        // Folder paths are joined with a backslash, for example "Finance" and "Q1" give
        // "Finance\Q1".
        string fullName = parentName + (parentName == ""?"":"\\") + name;
        FolderAttributes folderAttributes = pageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(fullName);
        // CanViewChild without CanView keeps the folder so its subfolders stay reachable, but its
        // own reports are removed below.
        if (folderAttributes.CanView || folderAttributes.CanViewChild)
        {
          // Recursion runs before SetReadOnly, so a read-only folder marks itself and its direct
          // reports, while subfolders keep the flags their own attributes give them.
          CheckPrivilegesRecursive(entityElem, fullName);
          if (!folderAttributes.CanView)
            RemoveReportsInFolder(entityElem);
          if (folderAttributes.ReadOnly)
            SetReadOnly(entityElem);
        }
        else
        {
          nodesToRemove.Add(entityElem);
        }
      }
      foreach (XmlElement elemToRemove in nodesToRemove)
        parentElem.RemoveChild(elemToRemove);
    }

    void SetReadOnly(XmlElement parentElem)
    {
      // Writes lowercase "true", matching what bool.Parse reads back elsewhere; the folder must
      // already have a readonly_flag element.
      parentElem.SelectSingleNode("readonly_flag").InnerText = true.ToString().ToLower();
      foreach (XmlElement entityElem in parentElem.ChildNodes)
      {
        if (entityElem.Name != "entity")
          continue;
        if (!bool.Parse(entityElem.SelectSingleNode("leaf_flag").InnerText))
          continue;
        entityElem.SelectSingleNode("readonly_flag").InnerText = true.ToString().ToLower();
      }
    }

    /// <summary>
    /// Removes only direct report children; subfolders and their contents stay.
    /// </summary>
    void RemoveReportsInFolder(XmlElement parentElem)
    {
      HashSet<XmlElement> nodesToRemove = new HashSet<XmlElement>();
      foreach (XmlElement entityElem in parentElem.ChildNodes)
      {
        if (entityElem.Name != "entity")
          continue;
        if (!bool.Parse(entityElem.SelectSingleNode("leaf_flag").InnerText))
          continue;
        nodesToRemove.Add(entityElem);
      }
      foreach (XmlElement elemToRemove in nodesToRemove)
        parentElem.RemoveChild(elemToRemove);
    }

    // SearchReports
    protected XmlDocument SearchReports(XmlDocument xmlDoc, string text, bool searchReportDescription)
    {
      // The search text is lowercased here and every candidate name before Search, so both sides
      // are compared in lowercase.
      wr.SearchText searchTextObj = new wr.SearchText(text.ToLower());
      XmlDocument xmlDocOut = new XmlDocument();
      xmlDocOut.AppendChild(xmlDocOut.CreateElement("reportlist"));
      SearchReportsRecursive(xmlDoc.DocumentElement, xmlDocOut.DocumentElement, "", searchTextObj, searchReportDescription);
      return xmlDocOut;
    }
    /// <summary>
    /// Folders are walked but not copied into the output; each matching report is appended straight
    /// under the output root with its full path.
    /// </summary>
    private void SearchReportsRecursive(XmlElement parentElem, XmlElement searchElem, string parentName, wr.SearchText searchTextObj,
                                        bool searchReportDescription)
    {
      foreach (XmlElement entityElem in parentElem.ChildNodes)
      {
        if (entityElem.Name != "entity")
          continue;
        if (!bool.Parse(entityElem.SelectSingleNode("leaf_flag").InnerText))
        {
          string name = entityElem.SelectSingleNode("name").InnerText;
          string fullName = parentName + (parentName == "" ? "" : "\\") + name;
          SearchReportsRecursive(entityElem, searchElem, fullName, searchTextObj, searchReportDescription);
        }
        else
        {
          NormalizeReportElement(entityElem);
          wrReportType type = GetReportTypeFromElemTypeStr(entityElem.SelectSingleNode("type").InnerText);
          // Example: report "Sales" of type express in folder "Finance" gives "Finance\Sales.wrx";
          // the suffix lets AddItemToReportList recover the type and store the name
          // "Finance\Sales".
          string fullName = parentName + (parentName == "" ? "" : "\\") + GetFullName(entityElem.SelectSingleNode("name").InnerText, type);

          // && binds tighter than ||, and evaluation stops at the first true operand, so the
          // description search runs only when searchReportDescription is set and the name did not
          // match.
          if (searchTextObj.Search(fullName.ToLower()) ||
              searchReportDescription && SearchReportDescription(fullName, type, searchTextObj, entityElem))
            AddItemToReportList(searchElem, fullName, true, bool.Parse(entityElem.SelectSingleNode("readonly_flag").InnerText));
        }
      }
    }
    protected abstract bool SearchReportDescription(string fullReportName, wrReportType reportType, wr.SearchText searchTextObj, XmlElement reportElem);

    private void NormalizeReportElement(XmlElement elem)
    {
      // Entries without a type element carry their type as a name suffix. Entries that already
      // have one are left unchanged, so normalizing twice does nothing more.
      if (elem.SelectSingleNode("type") == null) // needed since sql provider stores type as part of the name
      {
        string fullName = elem.SelectSingleNode("name").InnerText;
        // Example: name "Sales.wrd" becomes "Sales" with a Dashboard type element; a name with no
        // known suffix becomes Advanced.
        elem.SelectSingleNode("name").InnerText = GetReportNameFromFullName(fullName);
        AddXmlElem(elem, "type", Utilities.GetElemTypeStrFromReportType(GetReportTypeFromFullName(fullName)));
      }
    }

    protected XmlElement AddItemToReportList(XmlElement parentElem, string fullName, bool reportFlag, bool readonlyFlag)
    {
      // The element is appended before its children are added, so it is already in the tree when
      // this method returns.
      XmlElement entityElem = parentElem.OwnerDocument.CreateElement("entity");
      parentElem.AppendChild(entityElem);

      // For reports the type is taken from the suffix and the name stored without it; for folders
      // the given name is stored as is.
      if (reportFlag)
      {
        AddXmlElem(entityElem, "type", Utilities.GetElemTypeStrFromReportType(GetReportTypeFromFullName(fullName)));
        AddXmlElem(entityElem, "name", GetReportNameFromFullName(fullName));
      }
      else
      {
        AddXmlElem(entityElem, "name", fullName);
      }
      // Flags are written as lowercase "true" or "false" so bool.Parse can read them back.
      AddXmlElem(entityElem, "leaf_flag", reportFlag.ToString().ToLower());
      AddXmlElem(entityElem, "readonly_flag", readonlyFlag.ToString().ToLower());
      return entityElem;
    }

    protected string GetFullName(string reportName, wrReportType type)
    {
      // Advanced maps to an empty suffix, so its stored name equals the plain name.
      return String.Format("{0}{1}", reportName, GetReportExtension(type));
    }

    protected string DecodeReportName(string fullReportName)
    {
      // Example: "A&amp;B" becomes "A&B".
      return WebUtility.HtmlDecode(fullReportName);
    }

    public string GetReportExtension(wrReportType type)
    {
      switch (type)
      {
        case wrReportType.Dashboard:      return ".wrd";
        case wrReportType.Express:        return ".wrx";
        case wrReportType.Chained:        return ".wrc";
        case wrReportType.Visualization:  return ".wrv";
        case wrReportType.ExpressView:    return ".wrq";
        case wrReportType.Advanced:       return "";
        // A new report type needs a case here and the matching suffix in GetReportNameFromFullName
        // and GetReportTypeFromFullName, or the names will not round-trip.
        default: throw new Exception("Unrecognized report type");
      }
    }
    public string GetReportNameFromFullName(string fullName)
    {
      // EndsWith with a string argument is case-sensitive, so "Sales.WRX" keeps its full name and
      // is treated as Advanced.
      if (fullName.EndsWith(".wrd"))
        return fullName.Substring(0, fullName.Length - ".wrd".Length);
      if (fullName.EndsWith(".wrx"))
        return fullName.Substring(0, fullName.Length - ".wrx".Length);
      if (fullName.EndsWith(".wrc"))
        return fullName.Substring(0, fullName.Length - ".wrc".Length);
      if (fullName.EndsWith(".wrv"))
        return fullName.Substring(0, fullName.Length - ".wrv".Length);
      if (fullName.EndsWith(".wrq"))
        return fullName.Substring(0, fullName.Length - ".wrq".Length);
      return fullName;
    }

    public wrReportType GetReportTypeFromFullName(string fullName)
    {
      if (fullName.EndsWith(".wrd"))
        return wrReportType.Dashboard;
      if (fullName.EndsWith(".wrx"))
        return wrReportType.Express;
      if (fullName.EndsWith(".wrc"))
        return wrReportType.Chained;
      if (fullName.EndsWith(".wrv"))
        return wrReportType.Visualization;
      if (fullName.EndsWith(".wrq"))
        return wrReportType.ExpressView;
      return wrReportType.Advanced;
    }

    protected wrReportType GetReportTypeFromElemTypeStr(string type)
    {
      switch (type)
      {
        case "dashboard":        return wrReportType.Dashboard;
        case "express":          return wrReportType.Express;
        case "chained":          return wrReportType.Chained;
        case "visualization":    return wrReportType.Visualization;
        case "expressview":      return wrReportType.ExpressView;
        // Any unlisted string, including null, maps to Advanced.
        default:                 return wrReportType.Advanced;
      }
    }

    protected void RemoveItemFromReportList(XmlElement elem)
    {
      try
      {
        // Any exception here is ignored, for example the one thrown when the element has no
        // parent.
        elem.ParentNode.RemoveChild(elem);
      }
      catch
      { }
    }

    public abstract bool MoveFolderMethodExists { get; }

    // Folder Operations
    public abstract void AddFolder(string parentName, string name);

    public abstract void RenameFolder(string oldName, string newName);
    
    public abstract void MoveFolder(string oldName, string newName);

    public abstract void DeleteFolder(string folderName);

    public abstract bool ExistFolder(string folderName);

    // Template Operations
    public abstract List<string> GetTemplateList();

    public abstract byte[] GetTemplate(string templateName);

    public abstract void SaveTemplate(string templateName, byte[] templateData);


    // Theme Operations
    public abstract List<string> GetThemeList(string themeType);

    public abstract bool ExistTheme(string themeType, string themeName);

    public abstract string GetTheme(string themeType, string themeName);

    public abstract void SaveTheme(string themeType, string themeName, DataSet ds);

    public abstract void SaveTheme(string themeType, string themeName, ExpressViewReportFormatting theme);

    
    // Security

    /// <summary>
    /// See if the logged in user has appropriate rights to the path.
    /// </summary>
    /// <param name="reportName"></param>
    /// <param name="udfData"></param>
    /// <param name="askQuestions">ask questions about rights beyond what is passed in</param>
    public abstract void ValidateReportName(string reportName, string udfData, bool askQuestions = false);

    public abstract bool IsReadOnly(string folderPath);

    protected void AddXmlElem(XmlElement parentElem, string name, object value)
    {
      XmlElement xmlElem = parentElem.OwnerDocument.CreateElement(name);
      // value must not be null, since ToString is called on it.
      xmlElem.InnerText = value.ToString();
      parentElem.AppendChild(xmlElem);
    }

    private wrReportListResult GetReportListResult(XmlDocument xmlDoc)
    {
      bool isAnyFolders = false;
      bool isAnyWriteFolders = false;
      GetReportsResultRecursive(xmlDoc.DocumentElement, ref isAnyFolders, ref isAnyWriteFolders);
      // NoFolders takes priority; Success needs at least one writable folder anywhere in the tree.
      if (!isAnyFolders)
        return wrReportListResult.NoFolders;
      if (!isAnyWriteFolders)
        return wrReportListResult.NoWriteFolders;
      return wrReportListResult.Success;
    }

    /// <summary>
    /// Folders set the flags and are walked further, and reports are normalized as a side effect;
    /// once a flag is true it stays true.
    /// </summary>
    private void GetReportsResultRecursive(XmlElement parentElem, ref bool isAnyFolders, ref bool isAnyWriteFolders)
    {
      foreach (XmlElement entityElem in parentElem.ChildNodes)
      {
        if (entityElem.Name != "entity")
          continue;
        if (!bool.Parse(entityElem.SelectSingleNode("leaf_flag").InnerText))
        {
          isAnyFolders = true;
          if (!bool.Parse(entityElem.SelectSingleNode("readonly_flag").InnerText))
            isAnyWriteFolders = true;
          GetReportsResultRecursive(entityElem, ref isAnyFolders, ref isAnyWriteFolders);
        }
        else
        {
          NormalizeReportElement(entityElem);
        }
      }
    }

    protected Object[] GetParams(wr.MethodData methodData, Object[] additionalParam)
    {
      List<Object> paramObjList = new List<Object>();
      // A method whose first parameter is SessionInfo gets one session object; otherwise company
      // id and user id fill the first two slots.
      if (methodData.Parameters.Count > 0 && methodData.Parameters[0].Type == typeof(SessionInfo))
      {
        paramObjList.Add(new SessionInfo(pageInfo));
      }
      else
      {
        paramObjList.Add(pageInfo.SetupData.Parameters.CompanyId);
        paramObjList.Add(pageInfo.SetupData.Parameters.UserId);
      }
      // additionalParam must not be null, and extra arguments beyond the declared count are passed
      // on unchanged.
      paramObjList.AddRange(additionalParam);
      if (paramObjList.Count < methodData.Parameters.Count)
      {
        // Missing trailing arguments get defaults by type name: 0 for int32, default DateTime for
        // datetime, null for anything else. Example: five declared parameters with one additional
        // argument adds two defaults.
        for (int i = paramObjList.Count; i < methodData.Parameters.Count; i++)
        {
          Object paramObj = null;
          switch (methodData.Parameters[i].Type.Name.ToLower())
          {
            case "string":
              paramObj = null;
                break;
            case "int32":
              paramObj = 0;
              break;
            case "datetime":
              paramObj = new DateTime();
              break;
            case "object":
              paramObj = null;
              break;
          }
          paramObjList.Add(paramObj);
        }
      }
      return paramObjList.ToArray();
    }

    public string GetFullReportName(string reportName, string udfData)
    {
      var type = GetReportType(reportName, udfData);
      if (type != null)
      {
        return GetFullName(reportName, (wrReportType)type);
      }
      return null;
    }

    public void RenameFolderStartEvent(string oldName, string newName)
    {
      string retErrMsg = pageInfo.SetupData.ServerEvents.Execute(ServerEventType.OnRenameFolderStart, null,
                                                                 new object[] { oldName, newName }) as string;
      if (retErrMsg != null)
        throw new WrUserMessage(retErrMsg, WrUserMessageType.IdOrText, pageInfo);
    }
    public void RenameFolderEndEvent(string oldName, string newName)
    {
      // The handler's return value is ignored.
      pageInfo.SetupData.ServerEvents.Execute(ServerEventType.OnRenameFolderEnd, null,
                                                                 new object[] { oldName, newName });
    }

    //-------------------------------------------------------------------------
    // Factory methods

    public static string GetFullReportName(PageInfo pageInfo, string reportName, string udfData)
    {
      // Builds a manager for the configured report path on each call.
      return GetObject(pageInfo, null).GetFullReportName(reportName, udfData);
    }

    public static PathKindType GetPathKind(PageInfo pageInfo, string reportPathIn = null)
    {
      ParameterString pathString = new ParameterString(reportPathIn ?? pageInfo.SetupData.ReportPath);
      // A "pathtype" parameter selects a cloud kind, compared in lowercase; any other value
      // throws.
      if (pathString.IsParam("pathtype"))
      {
        string pathtypeStr = pathString.GetParam("pathtype", ';').ToLower();
        switch (pathtypeStr)
        {
          case "azure": return PathKindType.Azure;
          case "s3": return PathKindType.S3;
          default: throw new Exception($"Invalid pathtype: {pathtypeStr}");
        }
      }
      else if (reportPathIn==null)
        return pageInfo.SetupData.ReportPathKind;
      else
        return PathInfo.GetPathKind(reportPathIn);
    }
    public static bool IsProgrammableKind(PageInfo pageInfo, string reportPathIn = null)
    {
      PathKindType pathKind = GetPathKind(pageInfo, reportPathIn);
      // These are the kinds that GetObject serves with ReportMgmtMethod.
      return pathKind == PathKindType.Assembly || pathKind == PathKindType.Url;
    }
    public static ReportMgmtBase GetObject(PageInfo pageInfo, string reportPathIn= null)
    {
      // reportPath is already resolved here, so GetPathKind classifies it through PathInfo unless
      // it carries a pathtype parameter or the setup path is null.
      string reportPath = reportPathIn ?? pageInfo.SetupData.ReportPath;
      switch(GetPathKind(pageInfo, reportPath))
      {
        case PathKindType.Virt:
        case PathKindType.Abs:
          return new ReportMgmtFileSystem(pageInfo, reportPath);
        case PathKindType.Url:
        case PathKindType.Assembly:
          return new ReportMgmtMethod(pageInfo, reportPath);
        case PathKindType.Azure:
        case PathKindType.S3:
          return new ReportMgmtCloud(pageInfo, reportPath);
        default:
          // Kinds not listed fall back to the file system manager.
          return new ReportMgmtFileSystem(pageInfo, reportPath);
      }
    }
  }
}
