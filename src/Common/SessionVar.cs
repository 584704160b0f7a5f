using System;
using System.Linq;
using System.Web;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Class used to manipulate session variables
    /// </summary>
    public class SessionVar
    {
        const string PageInfoVarName = "pageinfo";
        const string LoginVarName = "login";

        /// <summary>
        /// Get sessionid from current user context
        /// </summary>
        /// <returns>sessionId</returns>
        public static string SessionId
        {
            get
            {
                return System.Web.HttpContext.Current?.Session?.SessionID;
            }
        }

        /// <summary>
        /// Get a new session number
        /// </summary>
        public static string GetNewSessionNum()
        {
            // Numbers start at 0, and the first one with no stored "pageinfo{n}" entry is
            // returned. Freed numbers are therefore reused, and the scan grows with the number of
            // live sessions.
            int num = 0;

            while (true)
            {
                string n = num.ToString();

                // GetVar reads HttpContext.Current.Session directly, so this needs a live request
                // with session state.
                if (GetVar(GetVarName(PageInfoVarName, n)) == null)
                {
                    return n;
                }

                num++;
            }
        }

        /// <summary>
        /// Returns the client session to the PageInfo.
        /// Depending on if the request came from the web app or scheduler, looks it up in different ways.
        /// </summary>
        /// <remarks>
        /// useCache will store the 1st pageinfo with all the loaded settings from setup.config/xml.
        /// </remarks>
        public static PageInfo GetPageInfo(Boolean useCache = true)
        {
            // The cached PageInfo is preferred. Otherwise the "SessionNum" setting must exist, or
            // the ToString call throws.
            if (useCache && PageInfoCache.IsPageInfoAvailable)
            {
                var pageInfo = PageInfoCache.GetPageInfo(true);
                Logger.Instance("Lanvalin Logger").Info(String.Format($"Getting PageInfo from cache {pageInfo.PageInfoId} #{System.Threading.Thread.CurrentThread.ManagedThreadId}"));
                
                return pageInfo;
            }

            return GetPageInfo(Settings.GetValue("SessionNum").ToString());
        }

        /// <summary>
        /// Go to the session and get the session object
        /// </summary>
        public static SessionData GetSessionData(string sessionNum)
        {
            return (SessionData)GetVar(GetVarName(PageInfoVarName, sessionNum));
        }

        /// <summary>
        /// Create page info based on a specific session number
        /// </summary>
        public static PageInfo GetPageInfo(string sessionNum)
        {
            var sessionData = (SessionData)GetVar(GetVarName(PageInfoVarName, sessionNum));

            if (sessionData == null)
            {
                // A missing session entry is reported to the user through the "SessionErrorMsg"
                // message key rather than by returning null.
                throw new WrUserMessage("SessionErrorMsg");
            }
            else
            {
                // The session number is set and registered before loading, because Initialize uses
                // SessionNum as the in-memory cache key and skips assigning a new one when it is
                // already set.
                var pageInfo = new PageInfo(sessionNum);
                pageInfo.LoadFromSession(sessionData);
                return pageInfo;
            }
        }

        public static void SetPageInfo(PageInfo pageInfo, SessionData sessionData)
        {
            SetVar(GetVarName(PageInfoVarName, pageInfo.SessionNum), sessionData);
        }

        /// <summary>
        /// Delete the page info
        /// </summary>
        public static void DeletePageInfo(string sessionNum)
        {
            if (HttpContext.Current != null)
                DeleteVar(GetVarName(PageInfoVarName, sessionNum));
        }

        //
        // Login
        //
        /// <summary>
        /// Get the login previously saved by an admin
        /// </summary>
        /// <returns>Login</returns>
        public static string GetLogin()
        {
            return (string)GetVar(LoginVarName);
        }

        /// <summary>
        /// Add a login to the session
        /// </summary>
        public static void SetLogin(string sessionValue)
        {
            SetVar(LoginVarName, sessionValue);
        }

        /// <summary>
        /// Remove a login from the session
        /// </summary>
        public static void DeleteLogin()
        {
            DeleteVar(LoginVarName);
        }

        private static string GetVarName(string sessionVarName, string sessionNum)
        {
            // Example: "pageinfo" with session "3" gives "pageinfo3". The number is appended with
            // no separator.
            return string.Format("{0}{1}", sessionVarName, sessionNum);
        }

        private static object GetVar(string sessionVarName)
        {
            object sessionVal = HttpContext.Current.Session[sessionVarName];
            if (sessionVal == null)
                return null;
            else if (sessionVal.GetType() == typeof(string))
                return CompressString.Decompress(sessionVal.ToString());
            else
                return sessionVal;
        }

        private static void SetVar(string sessionVarName, object sessionValue)
        {
            // Storing null removes the entry instead of keeping a null value.
            if (sessionValue == null)
            {
                DeleteVar(sessionVarName);
                return;
            }

            HttpContext.Current.Session[sessionVarName] = sessionValue.GetType() == typeof(string) ? CompressString.Compress(sessionValue.ToString(), false) : sessionValue;
        }

        private static void DeleteVar(string sessionVar)
        {
            // Remove is called only when GetVar finds a value, so a missing key does nothing;
            // GetVar still needs a current HttpContext.
            if (GetVar(sessionVar) != null)
                HttpContext.Current.Session.Remove(sessionVar);
        }
    }
}
