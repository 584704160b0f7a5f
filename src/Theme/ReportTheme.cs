using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.ReportMgmt;

namespace QuaneVo.Api.Theme
{
    /// <summary>
    /// Base of the saved themes (colour themes and ExpressView themes). Themes are kept by the
    /// report management store of the page, under their name plus the extension of their type.
    /// </summary>
    public abstract class ReportTheme
    {
        /// <summary>
        /// The kinds of saved theme; the name of each is the theme type the store is given.
        /// </summary>
        public enum ReportThemeType
        {
            Chart,
            Map,
            Gauge,
            GoogleMap,
            ExpressView
        }

        protected PageInfo pageInfo;

        /// <summary>
        /// Keeps the page the theme belongs to.
        /// </summary>
        protected ReportTheme(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Returns the file extension themes of the given type are stored under.
        /// </summary>
        public static string GetExtension(ReportThemeType themeType)
        {
            switch (themeType)
            {
                case ReportThemeType.Chart:
                    return ".wrct";
                case ReportThemeType.Map:
                    return ".wrmt";
                case ReportThemeType.Gauge:
                    return ".wrgt";
                case ReportThemeType.GoogleMap:
                    return ".wrgm";
                default:
                    return ".wrev";
            }
        }

        /// <summary>
        /// Returns the file extension for a theme type given by its name.
        /// </summary>
        public static string GetExtension(string themeType)
        {
            return GetExtension((ReportThemeType)Enum.Parse(typeof(ReportThemeType), themeType));
        }

        /// <summary>
        /// Returns the names of the saved themes of the given type.
        /// </summary>
        public static List<string> GetThemeList(PageInfo pageInfo, ReportThemeType themeType)
        {
            return ReportMgmtBase.GetObject(pageInfo, null).GetThemeList(themeType.ToString());
        }

        /// <summary>
        /// Tells whether a theme of the given type and name is saved.
        /// </summary>
        public static bool Exists(PageInfo pageInfo, ReportThemeType themeType, string themeName)
        {
            ReportMgmtBase mgmt = ReportMgmtBase.GetObject(pageInfo, null);
            // The method store answers from its cached list, so the list is loaded first.
            mgmt.GetThemeList(themeType.ToString());
            return mgmt.ExistTheme(themeType.ToString(), themeName);
        }

        /// <summary>
        /// Loads a saved theme: an ExpressViewTheme for ExpressView, else a ColorTheme read from
        /// its comma separated colours. Returns null when no such theme is saved.
        /// </summary>
        public static ReportTheme GetTheme(PageInfo pageInfo, ReportThemeType themeType, string themeName)
        {
            if (!Exists(pageInfo, themeType, themeName))
                return null;

            string data = ReportMgmtBase.GetObject(pageInfo, null).GetTheme(themeType.ToString(), themeName);
            if (themeType == ReportThemeType.ExpressView)
                return ExpressViewTheme.Load(pageInfo, data);

            return ColorTheme.Load(pageInfo, data.Split(','));
        }
    }
}
