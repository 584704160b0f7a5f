/*
 * Resolves the ordered color lists used by chart, map, Google map and gauge themes, as
 * "#RRGGBB"-style strings. GetColors takes one of two routes: for the ColorType.Default name "-2"
 * it reads a separated list from the setup's general settings, and for any other name it loads the
 * theme through the inherited GetTheme and normalizes that theme's colors. Load is the factory
 * that wraps a color array in a theme instance. GetThemeListObj calls GetColors repeatedly to
 * build a lookup from theme type, then theme name, to colors.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.ReportMgmt;
using System.Web;

namespace QuaneVo.Api.Theme
{
    public class ColorTheme : ReportTheme
    {
        private string[] colors;
        /// <summary>
        /// The static properties below return these arrays themselves, not copies, so a write
        /// through them changes the value every later caller sees.
        /// </summary>
        private static string[] defaultLinearRangeColors = { "#ff0000", "#0000ff" };
        private static string[] defaultCustomColors = { "#ecdfbd", "#20457c", "#3b3a35", "#fb6648", "#5e3448" };
        
        /// <summary>
        /// Theme-name strings for choices that are not named themes; GetColors compares the name
        /// only against Default.
        /// </summary>
        public static class ColorType
        {
            public const string CustomColors = "-3";
            public const string Default = "-2";
            public const string LinearRange = "-1";
        }

        /// <summary>
        /// Protected, so outside code obtains instances through Load.
        /// </summary>
        protected ColorTheme(PageInfo pageInfo) : base(pageInfo)
        { }

        public string[] Colors { get { return colors; } }
        public static string[] DefaultLinearRangeColors { get { return defaultLinearRangeColors; } }
        public static string[] DefaultCustomColors { get { return defaultCustomColors; } }

        public static ColorTheme Load(PageInfo pageInfo, string[] colors)
        {
            // Keeps the given array itself; GetColors later rewrites its entries in place.
            return new ColorTheme(pageInfo) { colors = colors };
        }

        public static string[] GetColors(PageInfo pageInfo, string themeName, ReportThemeType themeType)
        {
            // Only these four theme types carry color lists, so any other type, such as a designer
            // theme, is rejected before any lookup.
            if (themeType != ReportThemeType.Chart && themeType != ReportThemeType.Map &&
                themeType != ReportThemeType.Gauge && themeType != ReportThemeType.GoogleMap)
            {
                throw new ArgumentException("Theme type must be a color theme, not a designer theme", "themeType");
            }

            if (themeName == ColorType.Default)
            {
                string colorsHex;
                switch (themeType)
                {
                    case ReportThemeType.GoogleMap:
                        colorsHex = pageInfo.SetupData.General.GoogleMapColors;
                        break;
                    case ReportThemeType.Map:
                        colorsHex = pageInfo.SetupData.General.MapColors;
                        break;
                    case ReportThemeType.Chart:
                        colorsHex = pageInfo.SetupData.General.ChartColors;
                        break;
                    // The guard above leaves Gauge as the only type that reaches this branch.
                    default:
                        colorsHex = pageInfo.SetupData.General.GaugeColors;
                        break;
                }
                
                // Splits on either ',' or ';', so "a,b;c" yields three entries; an empty entry
                // from a doubled or trailing separator is kept and still passed to the converter.
                var colors = colorsHex.Split(',', ';');
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i] = Utilities.CSSColorStringToHex(colors[i]);
                }
                return colors;
            }
            else
            {
                // The as-cast yields null both when GetTheme returns nothing and when it returns a
                // theme of another kind, and both cases end in a null result.
                var themeInfo = GetTheme(pageInfo, themeType, themeName) as ColorTheme;

                if (themeInfo != null)
                {
                    for (int i = 0; i < themeInfo.Colors.Length; i++)
                    {
                        // standardize themes colors, since themes can have colors like "black"
                        System.Drawing.Color color =  Utilities.GetColorFromName(themeInfo.Colors[i], true);
                        // Each channel becomes two uppercase hex digits, so R=255, G=0, B=16 gives
                        // "#FF0010" and any alpha is dropped; the theme's own array is overwritten
                        // and that same array is returned.
                        themeInfo.Colors[i] = String.Format("#{0}{1}{2}", color.R.ToString("X2"), color.G.ToString("X2"), color.B.ToString("X2"));
                    }
                    return themeInfo.Colors;
                }
            
                return null;
            }
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string[]>> GetThemeListObj(PageInfo pageInfo)
        {
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string[]>> ret = new System.Collections.Generic.Dictionary<string,System.Collections.Generic.Dictionary<string,string[]>>();

            // Outer keys are the type names as strings; each inner map goes from theme name to
            // that theme's colors.
            ret["Chart"] = new System.Collections.Generic.Dictionary<string,string[]>();
            ret["Map"] = new System.Collections.Generic.Dictionary<string, string[]>();
            ret["GoogleMap"] = new System.Collections.Generic.Dictionary<string, string[]>();
            ret["Gauge"] = new System.Collections.Generic.Dictionary<string, string[]>();

            // Named themes are listed only for Chart and Map, so the GoogleMap and Gauge maps hold
            // only the "-2" default entry.
            List<string> chartThemes = GetThemeList(pageInfo, ReportThemeType.Chart);
            List<string> mapThemes = GetThemeList(pageInfo, ReportThemeType.Map);

            ret["Chart"]["-2"] = GetColors(pageInfo, "-2", ReportThemeType.Chart);
            ret["Map"]["-2"] = GetColors(pageInfo, "-2", ReportThemeType.Map);
            ret["GoogleMap"]["-2"] = GetColors(pageInfo, "-2", ReportThemeType.GoogleMap);
            ret["Gauge"]["-2"] = GetColors(pageInfo, "-2", ReportThemeType.Gauge);

            // i runs from 1 to Count and indexes i-1, covering each list element once; a repeated
            // name overwrites the earlier entry, and a theme that does not resolve stores null.
            for (int i = 1; i <= chartThemes.Count; i++)
            {
                ret["Chart"][chartThemes[i-1]] = GetColors(pageInfo, chartThemes[i-1], ReportThemeType.Chart);
            }

            for (int i = 1; i <= mapThemes.Count; i++)
            {
                ret["Map"][mapThemes[i-1]] = GetColors(pageInfo, mapThemes[i-1], ReportThemeType.Map);
            }

            return ret;
        }
    }
}
