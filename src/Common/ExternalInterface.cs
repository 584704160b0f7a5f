namespace QuaneVo.Api.Common
{
    using System;
    using System.Linq;
    using System.Xml;
    using S = System;
    using QuaneVo.Api.Data;

    /// <summary>
    /// Represents external interface that allows developers to invoke 
    /// methods on external assembly to do custom operations and accomplish 
    /// integration requirements. 
    /// </summary>
    public class ExternalInterface
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Page info object to consult process information from
        /// </summary>
        protected PageInfo pageInfo;

        /// <summary>
        /// Method object that implements methods in external interface
        /// </summary>
        protected MethodObject Method;

        /// <summary>
        /// Create instance of ExternalInterface for invoking external implementation
        /// </summary>
        /// <param name="pageInfo">PageInfo object</param>
        public ExternalInterface(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;

            // Method stays null when no interface is configured, which makes IsActive false.
            if (!string.IsNullOrEmpty(pageInfo.SetupData.General.ExternalInterface))
            {
                Method = MethodObject.GetMethod(this.pageInfo, this.pageInfo.SetupData.General.ExternalInterface);
            }
        }

        /// <summary>
        /// Returns true if passed method name exists in external interface
        /// </summary>
        /// <param name="methodName">Method Name to check</param>
        /// <returns>True if method exists</returns>
        protected bool IsMethod(string methodName)
        {
            try
            {
                // If looking up the method throws, the error is logged and the method is treated
                // as absent.
                return IsActive ? Method.IsMethod(methodName) : false;
            }
            catch (S.Exception ex)
            {
                logger.ErrorFormat("Error invoking external interface method: {0}.{1}. {2}",
                    pageInfo.SetupData.General.ExternalInterface, methodName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Invoke method defined in external interface explicitly
        /// </summary>
        /// <param name="methodName">Method name to invoke</param>
        /// <param name="param">Parameters to pass to the method</param>
        /// <returns>Object return from the invoked method</returns>
        protected object InvokeMethod(string methodName, params object[] param)
        {
            return InvokeMethod(methodName, false, param);
        }

        /// <summary>
        /// Invoke method defined in external interface explicitly
        /// </summary>
        /// <param name="methodName">Method name to invoke</param>
        /// <param name="param">Parameters to pass to the method</param>
        /// <returns>Object return from the invoked method</returns>
        protected object InvokeMethod(string methodName, bool passApiData, params object[] param)
        {
            // Returns null when the interface is inactive or the method is missing. Callers that
            // cast the result must allow for this.
            if (!IsActive || !IsMethod(methodName)) return null;

            try
            {
                // Check to see if Util is expecting the config and report xml as the extra parameter.
                if (passApiData)
                {
                    // The config/report XML is passed only when the target takes exactly
                    // param.Length + 3 parameters and the last one is a string. For example, with
                    // one param the target must have 4 parameters ending in a string.
                    MethodData method = Method.GetMethodData(methodName);
                    // Check last parameter for an additional string arg
                    passApiData = method.Parameters.Count == param.Length + 3 &&
                        method.Parameters[method.Parameters.Count - 1].Type == typeof(System.String);
                }
                // Argument layout: company id, user id, the caller's params, then the XML string
                // when passApiData is kept.
                object[] itemList = new object[param.Length + (passApiData ? 3 : 2)];

                itemList[0] = pageInfo.SetupData.Parameters.CompanyId;
                itemList[1] = pageInfo.SetupData.Parameters.UserId;

                for (int i = 0; i < param.Length; i++)
                {
                    itemList[i + 2] = param[i];
                }

                if (passApiData)
                {
                    // Get the current config and serialize it, then pass it into the method
                    // Get the current report and serialize it, then pass it into the method
                    XmlDoc xmlDoc = new XmlDoc("quanevo");
                    XmlNode node = xmlDoc.AddDocumentElement("config");
                    node.InnerXml = pageInfo.SetupData.GetInnerXml(false);

                    node = xmlDoc.AddDocumentElement("report");
                    node.InnerXml = pageInfo.Report.GetInnerXml(true, false);

                    // needs to be at the end of the parameter list
                    itemList[itemList.Length - 1] = xmlDoc.OuterXml;
                }

                return Method.Invoke(methodName, itemList, true);
            }
            catch (S.Exception ex)
            {
                // Logged in full here. The exception that is thrown carries only the message text.
                logger.Error("Making External Interface Call Method=" + methodName, ex);

                // Throw a custom exception to be caught elsewhere
                throw GetException(methodName, ex);
            }
        }

        /// <summary>
        /// Determines whether or not the external interface is active
        /// </summary>
        protected bool IsActive
        {
            get { return Method != null; }
        }

        /// <summary>
        /// Invoke method within external interface implementation
        /// </summary>
        /// <param name="methodName">Method name to invoke</param>
        /// <param name="ex">Exception to parse information from</param>
        /// <returns>Exception object from external implementation</returns>
        private S.Exception GetException(string methodName, S.Exception ex)
        {
            // The new exception keeps only the outer and inner messages; the original exception is
            // not attached as its inner exception.
            logger.ErrorFormat("Error invoking external interface method: {0}.{1}. {2} {3}",
                pageInfo.SetupData.General.ExternalInterface, methodName, ex.Message,
                ex.InnerException != null ? ex.InnerException.Message : "");

            return new S.Exception(
                string.Format("Error invoking external interface method: {0}.{1}\n\n{2}\n\n{3}",
                    pageInfo.SetupData.General.ExternalInterface, methodName, ex.Message,
                    ex.InnerException != null ? ex.InnerException.Message : ""));
        }

        #region Static Implementation helper methods

        /// <summary>
        /// Invoke implementation of ReportEecuteStart method
        /// </summary>
        /// <param name="pageInfo">Current page info object</param>
        public static void ReportExecuteStart(PageInfo pageInfo)
        {
            // Just Fail out if the external interface is not set up
            if (string.IsNullOrEmpty(pageInfo.SetupData.General.ExternalInterface)) return;
            ExternalInterface external = new ExternalInterface(pageInfo);
            // Passes the report name. The config/report XML is added only when the hook's
            // signature accepts it.
            external.InvokeMethod("ReportExecuteStart", true, pageInfo.Report.Name);
        }

        /// <summary> Invoke the report execution complete callback function. </summary>
        public static void ScheduledReportExecutionComplete(PageInfo pageInfo, string reportName, string exportFileName, int statusCode, string statusMsg)
        {
            // Just Fail out if the external interface is not set up
            if (string.IsNullOrEmpty(pageInfo.SetupData.General.ExternalInterface)) return;
            var external = new ExternalInterface(pageInfo);

            external.InvokeMethod("ScheduledReportExecutionComplete", reportName, exportFileName, statusCode, statusMsg);
        }

        /// <summary>
        /// Invoke implementation of ConvertToServerDateTime method
        /// </summary>
        /// <param name="pageInfo">Current page info object</param>
        /// <param name="clientDateTime">Current date and time on the client</param>
        /// <returns>Date and time on the server</returns>
        public static DateTime ConvertToServerDateTime(PageInfo pageInfo, DateTime clientDateTime)
        {
            // Just Fail out if the external interface is not set up
            if (string.IsNullOrEmpty(pageInfo.SetupData.General.ExternalInterface)) return clientDateTime;
            ExternalInterface external = new ExternalInterface(pageInfo);
            // Returns the input time unchanged when the hook is not defined.
            return (DateTime)(!external.IsMethod("ConvertToServerDateTime") ? clientDateTime : external.InvokeMethod("ConvertToServerDateTime", clientDateTime));
        }

        /// <summary>
        /// Invoke implementation of ConvertToClientDateTime method
        /// </summary>
        /// <param name="pageInfo">Current page info object</param>
        /// <param name="serverDateTime">Current date and time on the server</param>
        /// <returns>Date and time on the client</returns>
        public static DateTime ConvertToClientDateTime(PageInfo pageInfo, DateTime serverDateTime)
        {
            // Just Fail out if the external interface is not set up
            if (string.IsNullOrEmpty(pageInfo.SetupData.General.ExternalInterface)) return serverDateTime;

            ExternalInterface external = new ExternalInterface(pageInfo);
            // Returns the input time unchanged when the hook is not defined.
            return (DateTime)(!external.IsMethod("ConvertToClientDateTime") ? serverDateTime : external.InvokeMethod("ConvertToClientDateTime", serverDateTime));
        }

        /// <summary>
        /// Persists a user preference via the external interface
        /// </summary>
        /// <param name="id">Identifier for the user preference</param>
        /// <param name="value">Value to set</param>
        public static void SetUserPreference(PageInfo pageInfo, string id, string value)
        {
            // Quietly does nothing when no interface is configured or the method is missing.
            ExternalInterface external = new ExternalInterface(pageInfo);
            if (external.IsMethod("SetUserPreference"))
            {
                external.InvokeMethod("SetUserPreference", id, value);
            }
        }

        /// <summary>
        /// Retrieves a user preference via the external interface
        /// </summary>
        /// <param name="id">Identifier for the user preference to retrieve</param>
        /// <returns>User preference value</returns>
        public static string GetUserPreference(PageInfo pageInfo, string id)
        {
            ExternalInterface external = new ExternalInterface(pageInfo);
            string result = null;

            // Unlike SetUserPreference, this throws when the hook cannot be used.
            if (external.IsActive && external.IsMethod("GetUserPreference"))
            {
                result = (string)external.InvokeMethod("GetUserPreference", id);
            }
            else
            {
                // User preferences are configured to come from the external interface,
                // but the external interface is not set up properly.
                logger.Error("Tried to load user preference from external interface, but the external interface is not setup properly");
                throw new Exception("Tried to load user preference from external interface, but the external interface is not setup properly");
            }

            return result;
        }
        #endregion
    }
}
