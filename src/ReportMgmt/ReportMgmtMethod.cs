/*
 * Connects report and folder management to a set of extensibility methods found and invoked by
 * name through a MethodObject, so reports, folders, templates and themes are stored wherever those
 * methods keep them. Nearly every operation first checks with IsMethod that the needed method
 * exists, then calls the private Invoke helper. Invoke either instantiates the configured class
 * itself (when the method's first parameter is a SessionInfo) or delegates to MethodObject. Write
 * operations treat a non-empty returned string as a user message and, on success, clear the
 * report-list cache. Theme reads go through a ThemeCache shared per report path, which the theme
 * save methods invalidate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.ExpressView;

namespace QuaneVo.Api.ReportMgmt
{
    public class ReportMgmtMethod : ReportMgmtBase
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        // we won't always instantiate this object, but when we need to
        // it's a valid object, defined for the rest of the object life cycle
        private readonly MethodObject method;

        public ReportMgmtMethod(PageInfo pageInfo, string reportPath = null) : base(pageInfo, reportPath)
        {
            // Uses this.reportPath, the field the base constructor has already set, rather than
            // the raw argument, so the method lookup sees whatever path the base resolved.
            method = MethodObject.GetMethod(pageInfo, this.reportPath);
        }

        //----------------------------------------------------------------------
        public override void TestConnection()
        {
            this.method.TestConnection(false);
        }

        //----------------------------------------------------------------------
        #region Reportlist methods

        protected override XmlDocument FillReportList(string reportPathIn)
        {
            // GetReportList is preferred; GetReportListXml is only tried when GetReportList is
            // absent, and either one must return the whole report tree as an XML string.
            string rl = IsMethod("GetReportList")
                ? (string) Invoke("GetReportList")
                : (string) Invoke("GetReportListXml"); // Backwards compatibility

            // Whitespace counts as empty here, so a blank reply fails with a descriptive message
            // instead of an XmlException from LoadXml.
            if (string.IsNullOrWhiteSpace(rl))
            {
                throw new Exception("The extensibility method, GetReportList, returned null or an empty string.  Please make sure GetReportList returns an XML string in the correct format.");
            }

            XmlDocument rx = new XmlDocument();
            // Malformed XML from the extensibility method surfaces as the XmlException thrown by
            // LoadXml.
            rx.LoadXml(rl);

            return rx;
        }

        //----------------------------------------------------------------------
        protected override bool SearchReportDescription(string fullReportName, wrReportType reportType, SearchText searchTextObj, XmlElement reportElem)
        {
            // The description is read from the report element's own child, so a report without one
            // never matches.
            XmlElement desc = (XmlElement)reportElem.SelectSingleNode("description");
            // The text is lowercased before searching, so the match succeeds regardless of the
            // description's casing.
            return desc != null && searchTextObj.Search(desc.InnerText.ToLower());
        }

        //----------------------------------------------------------------------
        public override void ValidateReportName(string reportName, string udfData, bool askQuestions = false)
        {
            // Will it be overwritten?
            if (GetReportType(reportName, udfData) != null)
            {
                // With askQuestions the message is raised as a question the caller can confirm to
                // overwrite; otherwise it is a plain existence error.
                throw new WrUserMessage(askQuestions ? "ReportNameExistsMsgQ" : "ReportNameExistsMsg", new[] { reportName })
                {
                    IsQuestion = askQuestions
                };
            }

            // Check for readonly
            int lastSep = reportName.LastIndexOf('\\');
            // For "Sales\East\Q1" the last backslash splits off "Sales\East" as the parent; a name
            // with no backslash has no parent and skips the read-only check.
            string parentFolder = (lastSep == -1) ? null : reportName.Substring(0, lastSep);
            if (parentFolder != null)
            {
                // The folder is rejected if either the active role marks it read-only or the
                // report-management object for this page reports it read-only.
                if (pageInfo.SetupData.Roles.ActiveRole.Security.Folders.GetFolderAttributes(parentFolder).ReadOnly ||
                    ReportMgmtBase.GetObject(pageInfo).IsReadOnly(parentFolder))
                {
                    throw new WrUserMessage("ReportFolderReadOnlyMsg");
                }
            }
        }

        /// <summary>
        /// Walks the report-list XML one folder level at a time and returns the readonly_flag of
        /// the final folder, throwing if the path does not resolve.
        /// </summary>
        public override bool IsReadOnly(string folderPath)
        {
            XmlDoc doc = new XmlDoc();
            doc.LoadXml(GetReportListXml());

            string[] folders = folderPath.Split('\\');
            string xpath = "";
            foreach (string folder in folders)
            {
                // XPath 1.0 string literals cannot escape a single quote, so a name like "Bob's"
                // becomes concat('Bob',"'",'s'), which rebuilds the same string.
                string folderEntry = folder.Contains("'")
                    ? "concat('" + folder.Replace("'", "',\"'\",'") + "')"
                    : "'" + folder + "'";

                // Each segment adds one step that matches only folder entities (leaf_flag
                // False/false), so "A\B" yields entity[... name = 'A']/entity[... name = 'B']/
                // followed by readonly_flag.
                xpath += "entity[(leaf_flag = 'False' or leaf_flag = 'false') and name = " + folderEntry + "]/";
            }
            xpath += "readonly_flag";

            XmlNode n = doc.GetNode(xpath);
            if (n == null)
            {
                throw new Exception("Folder not found '" + folderPath + "'");
            }

            // Boolean.Parse ignores case, so flag text of "True" or "true" both read as read-only.
            return Boolean.Parse(n.FirstChild.Value);
        }
        #endregion Reportlist methods

        //----------------------------------------------------------------------
        #region load/save/delete methods
        public override wrReportType? GetReportType(string reportName, string udfData)
        {
            // When the extensibility method exists it decides the type on its own, and the
            // report-list walk below is skipped.
            if (IsMethod("GetReportType"))
            {
                // The extensibility method will determine if the report type
                object retVal = !string.IsNullOrEmpty(udfData)
                    ? Invoke("GetReportType", reportName, udfData)
                    : Invoke("GetReportType", reportName);

                // Only an int, a wrReportType or null is accepted; anything else is logged and
                // shown to the user as the general error.
                if (retVal != null && !(retVal is int || retVal is wrReportType))
                {
                    logger.Error("GetReportType must return an int, wrReportType, or null");

                    // Set to general error message
                    throw new WrUserMessage("GeneralErrorMsg");
                }

                // null means the report does not exist, which is how ValidateReportName tells a
                // new name from an overwrite.
                return retVal != null ? (wrReportType) (int) retVal : (wrReportType?) null;
            }

            // Get the reportList, and see what type the entity is
            XmlDocument xmlDoc = GetReportList(null, false, null, true);
            // RemoveEmptyEntries drops blanks from leading or doubled backslashes, so
            // "\Finance\\Q1\Summary" gives ["Finance","Q1","Summary"].
            string[] path = reportName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            XmlNodeList entityNodes = xmlDoc.DocumentElement.SelectNodes("entity");

            // Every segment except the last must match a folder entity by name, ignoring case;
            // each match narrows entityNodes to that folder's children. For the example above,
            // "Finance" and then "Q1" are descended into.
            for (int i = 0; i < path.Length - 1; i++)
            {
                bool found = false;
                foreach (XmlNode node in entityNodes)
                {
                    if (!Boolean.Parse(node.SelectSingleNode("leaf_flag").InnerText) &&
                        String.Equals(node.SelectSingleNode("name").InnerText, path[i], StringComparison.OrdinalIgnoreCase))
                    {
                        entityNodes = node.SelectNodes("entity");
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // A missing intermediate folder means the report cannot exist, so no type is
                    // returned.
                    return null;
                }
            }

            // The last segment must match a leaf entity among the current children, and the
            // entity's type text is mapped to the enum.
            string leafName = path[path.Length - 1];
            foreach (XmlNode node in entityNodes)
            {
                if (Boolean.Parse(node.SelectSingleNode("leaf_flag").InnerText) &&
                    String.Equals(node.SelectSingleNode("name").InnerText, leafName, StringComparison.OrdinalIgnoreCase))
                {
                    return GetReportTypeFromElemTypeStr(node.SelectSingleNode("type").InnerText);
                }
            }
            return null;
        }

        //----------------------------------------------------------------------
        protected override DataSet GetReportItem(string fullReportName)
        {
            // Loads the report XML through the extensibility method and turns it into a DataSet
            // with the product's Serialize helper.
            string xml = GetReportItemXml(fullReportName);

            Serialize s = new Serialize(pageInfo);
            return s.FromMemory(xml, false, false);
        }

        //----------------------------------------------------------------------
        protected override string GetReportItemXml(string fullReportName, string udfData = null)
        {
            string methodToUse;
            // GetReport takes precedence over GetReportXml when both exist.
            if (IsMethod("GetReport"))
            {
                methodToUse = "GetReport";
            }
            else if (IsMethod("GetReportXml"))
            {
                methodToUse = "GetReportXml";
            }
            else
            {
                throw new Exception(
                    "Must implement the GetReport/GetReportXml folder management method. Please refer to the technical guide for more info.");
            }

            // Let's call it!
            string xml = !string.IsNullOrEmpty(udfData)
                ? (string) Invoke(methodToUse, fullReportName, udfData)
                : (string) Invoke(methodToUse, fullReportName);

            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new Exception("Error loading report from: ReportMgmtWebService.GetReport");
            }

            return xml;
        }

        //----------------------------------------------------------------------
        protected override void SaveReportItemXml(string fullReportName, string xml)
        {
            if (!IsMethod("SaveReport"))
            {
                throw new Exception(
                    "Must implement the SaveReport folder management method. Please refer to the technical guide for more info.");
            }

            // Let's call it!
            string retVal = (string) Invoke("SaveReport", fullReportName, xml);

            // Any non-blank return is raised as a user message that can be either a resource ID or
            // literal text; null or blank means success.
            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            // Clearing the cache after a successful save lets the next report-list read include
            // the new or changed report.
            ClearReportListCache();
        }

        //----------------------------------------------------------------------
        protected override void SaveReportItem(string fullReportName, DataSet ds)
        {
            // The DataSet is saved as its XML through the same path as raw XML saves.
            SaveReportItemXml(fullReportName, ds.GetXml());
        }

        //----------------------------------------------------------------------
        protected override void DeleteReportItem(string fullReportName, string udfData = null)
        {
            if (!IsMethod("DeleteReport"))
            {
                throw new Exception(
                    "Must implement the DeleteReport folder management method. Please refer to the technical guide for more info.");
            }

            // Let's call it!
            string retVal = !string.IsNullOrEmpty(udfData)
                ? (string) Invoke("DeleteReport", fullReportName, udfData)
                : (string) Invoke("DeleteReport", fullReportName);

            // The same error convention as SaveReport applies, and the report list is refreshed
            // only after a successful delete.
            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            ClearReportListCache();
        }
        #endregion load/save/delete methods

        //----------------------------------------------------------------------
        #region Rename/Add/Delete folder methods

        protected override bool UseRenameMethod => IsMethod("RenameReport");

        /// <summary>
        /// The rename and move flags let callers check whether the optional RenameReport and
        /// MoveFolder methods exist before relying on them.
        /// </summary>
        public override bool MoveFolderMethodExists => IsMethod("MoveFolder");

        protected override void RenameReportItem(string fullOldName, string fullNewName, string udfData = null)
        {
            if (!IsMethod("RenameReport"))
            {
                throw new Exception("Must implement the RenameReport folder management method. Please refer to the technical guide for more info.");
            }
            
            // Let's call it!
            string retVal = !string.IsNullOrEmpty(udfData)
                ? (string)Invoke("RenameReport", fullOldName, fullNewName, udfData)
                : (string)Invoke("RenameReport", fullOldName, fullNewName);

            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            ClearReportListCache();
        }

        public override void AddFolder(string parentName, string name)
        {
            if (!IsMethod("AddFolder"))
            {
                throw new Exception(
                    "Must implement the AddFolder folder management method. Please refer to the technical guide for more info.");
            }

            // Path.Combine joins parent and name with the platform directory separator, adding
            // none if the parent already ends in one.
            string enough = System.IO.Path.Combine(parentName, name);

            // Invoke it
            string retVal = (string) Invoke("AddFolder", enough);
            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            ClearReportListCache();
        }

        public override void RenameFolder(string oldName, string newName)
        {
            if (!IsMethod("RenameFolder"))
            {
                throw new Exception(
                    "Must implement the RenameFolder folder management method. Please refer to the technical guide for more info.");
            }

            // The start event is raised before the extensibility call, but the end event and the
            // cache clear happen only when the rename returns no error.
            RenameFolderStartEvent(oldName, newName);

            string retVal = (string) Invoke("RenameFolder", oldName, newName);
            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            RenameFolderEndEvent(oldName, newName);
            ClearReportListCache();
        }

        public override void MoveFolder(string oldName, string newName)
        {
            if (!IsMethod("MoveFolder"))
            {
                throw new Exception(
                    "Must implement the MoveFolder folder management method. Please refer to the technical guide for more info.");
            }

            string retVal = (string)Invoke("MoveFolder", oldName, newName);

            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            ClearReportListCache();
        }

        public override void DeleteFolder(string folderName)
        {
            if (!IsMethod("DeleteFolder"))
            {
                throw new Exception(
                    "Must implement the DeleteFolder folder management method. Please refer to the technical guide for more info.");
            }

            string retVal = (string) Invoke("DeleteFolder", folderName);

            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }

            ClearReportListCache();
        }

        public override bool ExistFolder(string folderName)
        {
            if (!IsMethod("ExistFolder"))
            {
                throw new Exception(
                    "Must implement the ExistFolder folder management method. Please refer to the technical guide for more info.");
            }

            // Invoke it
            return (bool)Invoke("ExistFolder", folderName);
        }
        #endregion Rename/Add/Delete folder methods

        //----------------------------------------------------------------------
        #region Template methods

        public override List<string> GetTemplateList()
        {
            if (!IsMethod("GetTemplateList"))
            {
                throw new Exception(
                    "Must implement the GetTemplateList folder management method. Please refer to the technical guide for more info.");
            }

            object result = Invoke("GetTemplateList");

            if (result == null)
            {
                throw new Exception("The extensibility method, GetTemplateList, returned null.  Please make sure GetTemplateList returns an object reference of type string[] or List<string>.");
            }

            // Only an exact runtime type of List<string> or string[] is accepted; a string[] is
            // copied into a new list.
            Type retType = result.GetType();

            if (retType == typeof(List<string>))
            {
                return (List<string>)result;
            }

            if (retType == typeof(string[]))
            {
                List<string> templateList = new List<string>();
                templateList.AddRange((string[])result);
                return templateList;
            }

            throw new Exception("Invalid GetTemplateList return value: " + retType.Name + "; expecting string[] or List<string>.");
        }

        //----------------------------------------------------------------------
        public override byte[] GetTemplate(string templateName)
        {
            if (!IsMethod("GetTemplate"))
            {
                throw new Exception(
                    "Must implement the GetTemplate folder management method. Please refer to the technical guide for more info.");
            }

            // Invoke it
            object result = Invoke("GetTemplate", templateName);

            // The cast demands a byte[] result; a null or zero-length array is treated as a failed
            // load.
            byte[] data = (byte[]) result;

            if (data == null || data.Length == 0)
            {
                throw new Exception("Error in GetTemplate: return data invalid");
            }

            return data;
        }

        //----------------------------------------------------------------------
        public override void SaveTemplate(string templateName, byte[] templateData)
        {
            if (!IsMethod("SaveTemplate"))
            {
                throw new Exception(
                    "Must implement the SaveTemplate folder management method. Please refer to the technical guide for more info.");
            }

            // Invoke it
            string retVal = (string)Invoke("SaveTemplate", templateName, templateData);
            // Templates are not cached, so there is nothing to invalidate after a save.
            if (!string.IsNullOrWhiteSpace(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }
        }
        #endregion Template methods

        //----------------------------------------------------------------------
        #region Theme methods

        private ThemeCache themeCache;

        /// <summary>
        /// The ThemeCache is fetched lazily and is shared by every instance using the same
        /// reportPath, since GetCache hands out one cache per path.
        /// </summary>
        private ThemeCache ThemeCache => this.themeCache ?? (this.themeCache = ThemeCache.GetCache(reportPath));

        public override List<string> GetThemeList(string themeType)
        {
            // A cached list that has not expired is returned without calling the extensibility
            // method.
            List<string> retVal = this.ThemeCache.GetThemeList(themeType);
            if (retVal != null)
            {
                return retVal;
            }

            if (!IsMethod("GetThemeList"))
            {
                logger.Warn("No GetThemeList folder management method is available. Returning empty list");
                // This empty fallback is not cached, so every call repeats the IsMethod check.
                return new List<string>();
            }

            object result = Invoke("GetThemeList", themeType);

            if (result == null)
            {
                throw new Exception(
                    "The extensibility method, GetThemeList, returned null.  Please make sure GetThemeList returns an object reference of type string[] or List<string>.");
            }

            Type retType = result.GetType();

            if (retType == typeof(List<string>))
            {
                retVal = (List<string>) result;
            }
            else if (retType == typeof(string[]))
            {
                retVal = new List<string>();
                retVal.AddRange((string[]) result);
            }
            else
            {
                throw new Exception("Invalid GetThemeList return value: " + retType.Name +
                                    "; expecting string[] or List<string>.");
            }

            // Caching the list here is what ExistTheme later depends on, so GetThemeList must run
            // for a theme type before ExistTheme can answer true.
            this.ThemeCache.AddThemeList(themeType, retVal);

            return retVal;
        }

        //----------------------------------------------------------------------
        public override bool ExistTheme(string themeType, string themeName)
        {
            // Answers only from the cached list for this type and never calls the extensibility
            // method.
            return this.ThemeCache.ExistTheme(themeType, themeName);
        }

        //----------------------------------------------------------------------
        public override string GetTheme(string themeType, string themeName)
        {
            // Theme bodies are cached under the key "type|name" and expire on the same age limit
            // as lists.
            string retVal = this.ThemeCache.GetTheme(themeType, themeName);
            if (retVal != null)
            {
                return retVal;
            }

            string methodToUse;
            if (IsMethod("GetTheme"))
            {
                methodToUse = "GetTheme";
            }
            else if (IsMethod("GetThemeXml"))
            {
                methodToUse = "GetThemeXml"; // Backwards compatible
            }
            else
            {
                throw new Exception(
                    "Must implement the GetTheme/GetThemeXml folder management method. Please refer to the technical guide for more info.");
            }

            // Let's call it!
            retVal = (string) Invoke(methodToUse, themeType, themeName);
            // Unlike the report loader, only null or "" fails here; a whitespace-only theme is
            // accepted and cached.
            if (string.IsNullOrEmpty(retVal))
            {
                throw new Exception("Error loading theme from: ReportMgmtWebService.GetTheme");
            }

            this.ThemeCache.AddTheme(themeType, themeName, retVal);

            return retVal;
        }

        //----------------------------------------------------------------------
        public override void SaveTheme(string themeType, string themeName, DataSet ds)
        {
            // The cached body and the type's whole list are dropped before the method check, so
            // the cache is invalidated even when the save then fails.
            this.ThemeCache.ClearTheme(themeType, themeName);

            if (!IsMethod("SaveTheme"))
            {
                throw new Exception(
                    "Must implement the SaveTheme folder management method. Please refer to the technical guide for more info.");
            }

            // Let's call it!
            string retVal = (string)Invoke("SaveTheme", themeType, themeName, ds.GetXml());
            // Any non-empty string, including whitespace, is raised as a user message.
            if (!string.IsNullOrEmpty(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }
        }

        //----------------------------------------------------------------------
        public override void SaveTheme(string themeType, string themeName, ExpressViewReportFormatting theme)
        {
            // This overload sends the formatting object as JSON instead of DataSet XML; cache
            // handling and error handling are the same.
            this.ThemeCache.ClearTheme(themeType, themeName);

            if (!IsMethod("SaveTheme"))
            {
                throw new Exception(
                    "Must implement the SaveTheme folder management method. Please refer to the technical guide for more info.");
            }

            // Let's call it!
            string retVal = (string)Invoke("SaveTheme", themeType, themeName, Json.Serialize(theme, false, Json.Encoding.None));
            if (!string.IsNullOrEmpty(retVal))
            {
                throw new WrUserMessage(retVal, WrUserMessageType.IdOrText);
            }
        }
        #endregion Theme methods

        //----------------------------------------------------------------------
        #region Mehtod Helpers

        private bool IsMethod(string methodName)
        {
            // Existence is checked by method name alone; parameters are not compared.
            return this.method.IsMethod(methodName);
        }

        //----------------------------------------------------------------------
        private object Invoke(string methodName, params object[] additionalParam)
        {
            logger.Info("Invoke " + methodName);

            // The method's metadata provides both its parameter list and, through GetParams, the
            // final argument array built with the extra arguments.
            MethodData data = this.method.GetMethodData(methodName);

            object[] arr = GetParams(data, additionalParam);

            // if the first parameter is a sessionInfo object, Invoke executing through an instance of WrSessionInfo
            if (data.Parameters.Count > 0 && data.Parameters[0].Type == typeof(SessionInfo))
            {
                var module = System.Reflection.Assembly.LoadFrom(this.method.DataSource.Assembly);
                var instance = module.CreateInstance(this.method.DataSource.Class);

                // Reflection looks the method up by name only, so an overloaded name would make
                // GetMethod throw AmbiguousMatchException.
                return instance.GetType().GetMethod(methodName)
                    .Invoke(instance, arr);
            }

            // All other methods are invoked through MethodObject with the same argument array.
            return method.Invoke(methodName, arr, false);
        }

        #endregion Mehtod Helpers
    }
}
