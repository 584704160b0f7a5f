/*
 * Keeps theme lists per theme type and theme bodies per type and name in memory, with one cache
 * object per report path held in a static dictionary. Entries carry their creation time and are
 * ignored once they are older than the age limit, but they stay in memory until overwritten or
 * cleared. One static lock shared by every instance serializes all reads and writes, including
 * creation of per-path caches. A caller is expected to fill a list with AddThemeList before
 * ExistTheme can report a theme as present, and to call ClearTheme after a change so the next read
 * refetches.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.ReportMgmt
{
    internal class ThemeCache
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Both lists and bodies use this age limit.
        /// </summary>
        private const int C_THEME_CACHE_AGE_LIMIT = 60;  // in minutes
        private static readonly object lockObject = new object();
        /// <summary>
        /// Caches are added here per path and never removed for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, ThemeCache> CacheList= new Dictionary<string, ThemeCache>();

        private class ThemeList
        {
            public List<string> themes;
            /// <summary>
            /// The timestamp is set once at construction; overwriting an entry replaces the object
            /// and so resets its age.
            /// </summary>
            public readonly DateTime createTimeStamp = DateTime.Now;
        }

        private readonly Dictionary<string, ThemeList> ThemeLists= new Dictionary<string, ThemeList>();

        private class ThemeDetail
        {
            public string details;
            public readonly DateTime createTimeStamp = DateTime.Now;
        }

        private readonly Dictionary<string, ThemeDetail> ThemeDetails= new Dictionary<string, ThemeDetail>();

        //----------------------------------------------------------------------
        public List<string> GetThemeList(string themeType)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("GetThemeList('" + themeType + "')");
            }

            lock (lockObject) // ensure multiple calls to GetCache for the same path only get one ThemeCache object
            {
                // An expired list reads as a miss, which makes the caller refetch and replace it.
                return ThemeLists.ContainsKey(themeType) && CheckAge(ThemeLists[themeType].createTimeStamp)
                    ? ThemeLists[themeType].themes
                    : null;
            }
        }

        //----------------------------------------------------------------------
        public void AddThemeList(string themeType, List<string> themes)
        {
            lock (lockObject) // ensure multiple calls to GetCache for the same path only get one ThemeCache object
            {
                // The list is stored by reference, so later changes made by the caller to that
                // list show up in the cache.
                ThemeLists[themeType] = new ThemeList { themes = themes };
            }
        }

        //----------------------------------------------------------------------
        public string GetTheme(string themeType, string themeName)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("GetTheme('" + themeType + "','" + themeName + "')");
            }

            lock (lockObject) // ensure multiple calls to GetCache for the same path only get one ThemeCache object
            {
                // Type and name are joined with "|" to form one dictionary key, so
                // ("report","Blue") is stored as "report|Blue".
                string key = themeType + "|" + themeName;
                return ThemeDetails.ContainsKey(key) && CheckAge(ThemeDetails[key].createTimeStamp)
                    ? ThemeDetails[key].details
                    : null;
            }
        }

        //----------------------------------------------------------------------
        public bool ExistTheme(string themeType, string themeName)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ExistTheme('" + themeType + "','" + themeName + "')");
            }

            try
            {
                lock (lockObject) // ensure multiple calls to GetCache for the same path only get one ThemeCache object
                {
                    // A type with no cached list yields false and an error log rather than an
                    // exception.
                    if (!ThemeLists.ContainsKey(themeType)) // should never get here
                    {
                        logger.Error("ThemeLists does not contain themeType '" + themeType + "'");
                        return false;
                    }

                    // No age check is made here, so a list past the limit still answers; the name
                    // comparison is case-sensitive.
                    return ThemeLists[themeType].themes.Contains(themeName);
                }
            }
            catch(Exception e)
            {
                logger.Error("Exception ExistTheme('" + themeType + "','" + themeName + "')", e);
                throw;
            }
        }

        //----------------------------------------------------------------------
        public void AddTheme(string themeType, string themeName, string themeData)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AddTheme('" + themeType + "','" + themeName + "')");
            }

            string key = themeType + "|" + themeName;

            lock (lockObject) // ensure multiple calls to GetCache for the same path only get one ThemeCache object
            {
                ThemeDetails[key] = new ThemeDetail { details = themeData };
            }
        }

        //----------------------------------------------------------------------
        public void ClearTheme(string themeType, string themeName)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ClearTheme('" + themeType + "','" + themeName + "')");
            }

            string key = themeType + "|" + themeName;

            // Like the other members, this runs under the shared lock.
            lock (lockObject)
            {
                // Dropping the type's list along with the body makes the next GetThemeList
                // refetch, so a newly saved name appears in it.
                if (ThemeDetails.ContainsKey(key))
                {
                    ThemeDetails.Remove(key);
                }

                if (ThemeLists.ContainsKey(themeType))
                {
                    ThemeLists.Remove(themeType);
                }
            }
        }

        //----------------------------------------------------------------------
        private bool CheckAge(DateTime createTimeStamp)
        {
            // For example, with the 60-minute limit, an entry made 59 minutes ago is still after
            // the cutoff and counts as fresh, while one made 61 minutes ago is before it and
            // counts as stale.
            return createTimeStamp > (DateTime.Now.AddMinutes(-C_THEME_CACHE_AGE_LIMIT));
        }

        //----------------------------------------------------------------------
        public static ThemeCache GetCache(string path)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("GetCache('" + path + "')");
            }

            lock (lockObject) // ensure multiple calls to GetCache for the same path only get one ThemeCache object
            {
                // Checking and adding under one lock ensures concurrent first calls for the same
                // path end up sharing one ThemeCache.
                if (!CacheList.ContainsKey(path))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Create new ThemeCache for '" + path + "'");
                    }
                    CacheList.Add(path, new ThemeCache());
                }

                return CacheList[path];
            }
        }

    }
}
