/*
 * Turns a JSON string into ExpressView report formatting in which each unset value is replaced by
 * a default, and saves new named themes. Load creates the instance and runs LoadData, which
 * deserializes into ExpressViewReportFormatting, gives each section list at least one entry, then
 * replaces unset markers section by section: an empty string for fonts and colors, and -1 for font
 * sizes, border weights and enum settings. Save refuses a name that already exists for the
 * ExpressView theme type, and otherwise passes the formatting to the report management object to
 * store. The font family default comes from the setup's general settings, and every other default
 * is a literal in LoadData.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.Common;
using QuaneVo.Api.ReportMgmt;

namespace QuaneVo.Api.Theme
{
    /// <summary>
    /// Theme kind whose content is a whole formatting object rather than a color list.
    /// </summary>
    public class ExpressViewTheme : ReportTheme
    {
        /// <summary>
        /// Null until LoadData deserializes, and stays null when Load is given null JSON.
        /// </summary>
        private ExpressViewReportFormatting reportFormat;

        /// <summary>
        /// Protected, so outside code obtains instances through Load.
        /// </summary>
        protected ExpressViewTheme(PageInfo pageInfo)
            : base(pageInfo)
        {
        }

        public ExpressViewReportFormatting ReportFormat { get { return reportFormat; } }

        /// <summary>
        /// The result is fully defaulted unless json is null, in which case ReportFormat is null.
        /// </summary>
        public static ExpressViewTheme Load(PageInfo pageInfo, string json)
        {
            ExpressViewTheme ret = new ExpressViewTheme(pageInfo);
            ret.LoadData(pageInfo, json);

            return ret;
        }

        public static void Save(PageInfo pageInfo, ExpressViewReportFormatting theme, String name)
        {
            // The existence check runs before any write, so an existing theme of the same name is
            // never replaced; the caller gets the user message keyed
            // "ExpressViewSaveAsThemeExistsMsg" instead.
            if (ReportTheme.Exists(pageInfo, ReportThemeType.ExpressView, name))
            {
                throw new WrUserMessage("ExpressViewSaveAsThemeExistsMsg");
            }

            ReportMgmtBase exportObj = ReportMgmtBase.GetObject(pageInfo, null);
            // The type is passed as its enum name, matching the type that Exists checked above.
            exportObj.SaveTheme(ReportThemeType.ExpressView.ToString(), name, theme);
        }

        /// <summary>
        /// Changes the deserialized object in place; pageInfo is used only for the default font
        /// family.
        /// </summary>
        private void LoadData(PageInfo pageInfo, string json)
        {
            if (json == null)
                return;

            // Every later step reads the section lists and border objects on the result, so these
            // must be non-null after deserialization.
            reportFormat = (ExpressViewReportFormatting)Json.Deserialize(json, typeof(ExpressViewReportFormatting), false);

            // An empty list gets one blank section before the loop, so the loop turns it into a
            // fully defaulted header instead of leaving the report without one.
            if (reportFormat.GroupHeaderFormats.Count == 0)
            {
                reportFormat.GroupHeaderFormats.Add(new ExpressViewSectionFormatting());
            }

            foreach (ExpressViewSectionFormatting ghf in reportFormat.GroupHeaderFormats)
            {
                // Only an exact empty string or -1 counts as unset; a null string, or any other
                // number including 0, is kept as given.
                ghf.FontFamily = ghf.FontFamily == "" ? pageInfo.SetupData.General.DefaultFont : ghf.FontFamily;
                // For example, a header stored with FontSize -1 and FontColor "" comes out with
                // size 9 and color "#545454", while a stored size of 12 stays 12.
                ghf.FontSize = ghf.FontSize == -1 ? 9 : ghf.FontSize;
                ghf.FontColor = ghf.FontColor == "" ? "#545454" : ghf.FontColor;
                ghf.BackgroundColor = ghf.BackgroundColor == "" ? "#ffffff" : ghf.BackgroundColor;
                // Enum settings use -1 cast to the enum type as their unset marker, so the check
                // works whether or not -1 is a named member; group headers default to bold.
                ghf.Weight = ghf.Weight == (ExpressViewFormattingFontWeight)(-1) ? ExpressViewFormattingFontWeight.Bold : ghf.Weight;
                ghf.Underline = ghf.Underline == (ExpressViewFormattingUnderline)(-1) ? ExpressViewFormattingUnderline.None : ghf.Underline;
                ghf.HorizontalAlign = ghf.HorizontalAlign == (ExpressViewFormattingHorizontalAlign)(-1) ? ExpressViewFormattingHorizontalAlign.Left : ghf.HorizontalAlign;
                ghf.VerticalAlign = ghf.VerticalAlign == (ExpressViewFormattingVerticalAlign)(-1) ? ExpressViewFormattingVerticalAlign.Middle : ghf.VerticalAlign;
                // Border colors default to "#ededed" and unset border weights to 0, and these
                // border defaults are the same in every section type below.
                ghf.BorderFormatting.TopColor = ghf.BorderFormatting.TopColor == "" ? "#ededed" : ghf.BorderFormatting.TopColor;
                ghf.BorderFormatting.TopWeight = ghf.BorderFormatting.TopWeight == -1 ? 0 : ghf.BorderFormatting.TopWeight;
                ghf.BorderFormatting.BottomColor = ghf.BorderFormatting.BottomColor == "" ? "#ededed" : ghf.BorderFormatting.BottomColor;
                ghf.BorderFormatting.BottomWeight = ghf.BorderFormatting.BottomWeight == -1 ? 0 : ghf.BorderFormatting.BottomWeight;
                ghf.BorderFormatting.LeftColor = ghf.BorderFormatting.LeftColor == "" ? "#ededed" : ghf.BorderFormatting.LeftColor;
                ghf.BorderFormatting.LeftWeight = ghf.BorderFormatting.LeftWeight == -1 ? 0 : ghf.BorderFormatting.LeftWeight;
                ghf.BorderFormatting.RightColor = ghf.BorderFormatting.RightColor == "" ? "#ededed" : ghf.BorderFormatting.RightColor;
                ghf.BorderFormatting.RightWeight = ghf.BorderFormatting.RightWeight == -1 ? 0 : ghf.BorderFormatting.RightWeight;
            }

            // Footers are a list of lists; when there are none, one list holding one blank section
            // is added, but an inner list that exists and is empty stays empty.
            if (reportFormat.GroupFooterFormats.Count == 0)
            {
                List<ExpressViewSectionFormatting> list = new List<ExpressViewSectionFormatting>();
                list.Add(new ExpressViewSectionFormatting());
                reportFormat.GroupFooterFormats.Add(list);
            }

            // Each section in each inner list is defaulted; unlike headers, footers default to
            // color "#606060" and normal weight.
            foreach (List<ExpressViewSectionFormatting> list in reportFormat.GroupFooterFormats)
            {
                foreach (ExpressViewSectionFormatting gff in list)
                {
                    gff.FontFamily = gff.FontFamily == "" ? pageInfo.SetupData.General.DefaultFont : gff.FontFamily;
                    gff.FontSize = gff.FontSize == -1 ? 9 : gff.FontSize;
                    gff.FontColor = gff.FontColor == "" ? "#606060" : gff.FontColor;
                    gff.BackgroundColor = gff.BackgroundColor == "" ? "#ffffff" : gff.BackgroundColor;
                    gff.Weight = gff.Weight == (ExpressViewFormattingFontWeight)(-1) ? ExpressViewFormattingFontWeight.Normal : gff.Weight;
                    gff.Underline = gff.Underline == (ExpressViewFormattingUnderline)(-1) ? ExpressViewFormattingUnderline.None : gff.Underline;
                    gff.HorizontalAlign = gff.HorizontalAlign == (ExpressViewFormattingHorizontalAlign)(-1) ? ExpressViewFormattingHorizontalAlign.Left : gff.HorizontalAlign;
                    gff.VerticalAlign = gff.VerticalAlign == (ExpressViewFormattingVerticalAlign)(-1) ? ExpressViewFormattingVerticalAlign.Middle : gff.VerticalAlign;
                    gff.BorderFormatting.TopColor = gff.BorderFormatting.TopColor == "" ? "#ededed" : gff.BorderFormatting.TopColor;
                    gff.BorderFormatting.TopWeight = gff.BorderFormatting.TopWeight == -1 ? 0 : gff.BorderFormatting.TopWeight;
                    gff.BorderFormatting.BottomColor = gff.BorderFormatting.BottomColor == "" ? "#ededed" : gff.BorderFormatting.BottomColor;
                    gff.BorderFormatting.BottomWeight = gff.BorderFormatting.BottomWeight == -1 ? 0 : gff.BorderFormatting.BottomWeight;
                    gff.BorderFormatting.LeftColor = gff.BorderFormatting.LeftColor == "" ? "#ededed" : gff.BorderFormatting.LeftColor;
                    gff.BorderFormatting.LeftWeight = gff.BorderFormatting.LeftWeight == -1 ? 0 : gff.BorderFormatting.LeftWeight;
                    gff.BorderFormatting.RightColor = gff.BorderFormatting.RightColor == "" ? "#ededed" : gff.BorderFormatting.RightColor;
                    gff.BorderFormatting.RightWeight = gff.BorderFormatting.RightWeight == -1 ? 0 : gff.BorderFormatting.RightWeight;
                }
            }

            // Same rule as the other lists: an empty list gets one blank section so that the loop
            // below fills in its defaults.
            if (reportFormat.ColumnHeaderFormats.Count == 0)
            {
                reportFormat.ColumnHeaderFormats.Add(new ExpressViewSectionFormatting());
            }

            // Column headers default to size 9, color "#606060" and bold weight.
            foreach (ExpressViewSectionFormatting chf in reportFormat.ColumnHeaderFormats)
            {
                chf.FontFamily = chf.FontFamily == "" ? pageInfo.SetupData.General.DefaultFont : chf.FontFamily;
                chf.FontSize = chf.FontSize == -1 ? 9 : chf.FontSize;
                chf.FontColor = chf.FontColor == "" ? "#606060" : chf.FontColor;
                chf.BackgroundColor = chf.BackgroundColor == "" ? "#ffffff" : chf.BackgroundColor;
                chf.Weight = chf.Weight == (ExpressViewFormattingFontWeight)(-1) ? ExpressViewFormattingFontWeight.Bold : chf.Weight;
                chf.Underline = chf.Underline == (ExpressViewFormattingUnderline)(-1) ? ExpressViewFormattingUnderline.None : chf.Underline;
                chf.HorizontalAlign = chf.HorizontalAlign == (ExpressViewFormattingHorizontalAlign)(-1) ? ExpressViewFormattingHorizontalAlign.Left : chf.HorizontalAlign;
                chf.VerticalAlign = chf.VerticalAlign == (ExpressViewFormattingVerticalAlign)(-1) ? ExpressViewFormattingVerticalAlign.Middle : chf.VerticalAlign;
                chf.BorderFormatting.TopColor = chf.BorderFormatting.TopColor == "" ? "#ededed" : chf.BorderFormatting.TopColor;
                chf.BorderFormatting.TopWeight = chf.BorderFormatting.TopWeight == -1 ? 0 : chf.BorderFormatting.TopWeight;
                chf.BorderFormatting.BottomColor = chf.BorderFormatting.BottomColor == "" ? "#ededed" : chf.BorderFormatting.BottomColor;
                chf.BorderFormatting.BottomWeight = chf.BorderFormatting.BottomWeight == -1 ? 0 : chf.BorderFormatting.BottomWeight;
                chf.BorderFormatting.LeftColor = chf.BorderFormatting.LeftColor == "" ? "#ededed" : chf.BorderFormatting.LeftColor;
                chf.BorderFormatting.LeftWeight = chf.BorderFormatting.LeftWeight == -1 ? 0 : chf.BorderFormatting.LeftWeight;
                chf.BorderFormatting.RightColor = chf.BorderFormatting.RightColor == "" ? "#ededed" : chf.BorderFormatting.RightColor;
                chf.BorderFormatting.RightWeight = chf.BorderFormatting.RightWeight == -1 ? 0 : chf.BorderFormatting.RightWeight;
            }

            if (reportFormat.DetailFormats.Count == 0)
            {
                reportFormat.DetailFormats.Add(new ExpressViewSectionFormatting());
            }

            // Detail sections default to size 10, larger than the 9 used by every other section,
            // with color "#545454" and normal weight.
            foreach (ExpressViewSectionFormatting df in reportFormat.DetailFormats)
            {
                df.FontFamily = df.FontFamily == "" ? pageInfo.SetupData.General.DefaultFont : df.FontFamily;
                df.FontSize = df.FontSize == -1 ? 10 : df.FontSize;
                df.FontColor = df.FontColor == "" ? "#545454" : df.FontColor;
                df.BackgroundColor = df.BackgroundColor == "" ? "#ffffff" : df.BackgroundColor;
                df.Weight = df.Weight == (ExpressViewFormattingFontWeight)(-1) ? ExpressViewFormattingFontWeight.Normal : df.Weight;
                df.Underline = df.Underline == (ExpressViewFormattingUnderline)(-1) ? ExpressViewFormattingUnderline.None : df.Underline;
                df.HorizontalAlign = df.HorizontalAlign == (ExpressViewFormattingHorizontalAlign)(-1) ? ExpressViewFormattingHorizontalAlign.Left : df.HorizontalAlign;
                df.VerticalAlign = df.VerticalAlign == (ExpressViewFormattingVerticalAlign)(-1) ? ExpressViewFormattingVerticalAlign.Middle : df.VerticalAlign;
                df.BorderFormatting.TopColor = df.BorderFormatting.TopColor == "" ? "#ededed" : df.BorderFormatting.TopColor;
                df.BorderFormatting.TopWeight = df.BorderFormatting.TopWeight == -1 ? 0 : df.BorderFormatting.TopWeight;
                df.BorderFormatting.BottomColor = df.BorderFormatting.BottomColor == "" ? "#ededed" : df.BorderFormatting.BottomColor;
                df.BorderFormatting.BottomWeight = df.BorderFormatting.BottomWeight == -1 ? 0 : df.BorderFormatting.BottomWeight;
                df.BorderFormatting.LeftColor = df.BorderFormatting.LeftColor == "" ? "#ededed" : df.BorderFormatting.LeftColor;
                df.BorderFormatting.LeftWeight = df.BorderFormatting.LeftWeight == -1 ? 0 : df.BorderFormatting.LeftWeight;
                df.BorderFormatting.RightColor = df.BorderFormatting.RightColor == "" ? "#ededed" : df.BorderFormatting.RightColor;
                df.BorderFormatting.RightWeight = df.BorderFormatting.RightWeight == -1 ? 0 : df.BorderFormatting.RightWeight;
            }

            if (reportFormat.ReportFooterFormats.Count == 0)
            {
                reportFormat.ReportFooterFormats.Add(new ExpressViewSectionFormatting());
            }

            // Report footer defaults match the group footer values: size 9, color "#606060",
            // normal weight.
            foreach (ExpressViewSectionFormatting rff in reportFormat.ReportFooterFormats)
            {
                rff.FontFamily = rff.FontFamily == "" ? pageInfo.SetupData.General.DefaultFont : rff.FontFamily;
                rff.FontSize = rff.FontSize == -1 ? 9 : rff.FontSize;
                rff.FontColor = rff.FontColor == "" ? "#606060" : rff.FontColor;
                rff.BackgroundColor = rff.BackgroundColor == "" ? "#ffffff" : rff.BackgroundColor;
                rff.Weight = rff.Weight == (ExpressViewFormattingFontWeight)(-1) ? ExpressViewFormattingFontWeight.Normal : rff.Weight;
                rff.Underline = rff.Underline == (ExpressViewFormattingUnderline)(-1) ? ExpressViewFormattingUnderline.None : rff.Underline;
                rff.HorizontalAlign = rff.HorizontalAlign == (ExpressViewFormattingHorizontalAlign)(-1) ? ExpressViewFormattingHorizontalAlign.Left : rff.HorizontalAlign;
                rff.VerticalAlign = rff.VerticalAlign == (ExpressViewFormattingVerticalAlign)(-1) ? ExpressViewFormattingVerticalAlign.Middle : rff.VerticalAlign;
                rff.BorderFormatting.TopColor = rff.BorderFormatting.TopColor == "" ? "#ededed" : rff.BorderFormatting.TopColor;
                rff.BorderFormatting.TopWeight = rff.BorderFormatting.TopWeight == -1 ? 0 : rff.BorderFormatting.TopWeight;
                rff.BorderFormatting.BottomColor = rff.BorderFormatting.BottomColor == "" ? "#ededed" : rff.BorderFormatting.BottomColor;
                rff.BorderFormatting.BottomWeight = rff.BorderFormatting.BottomWeight == -1 ? 0 : rff.BorderFormatting.BottomWeight;
                rff.BorderFormatting.LeftColor = rff.BorderFormatting.LeftColor == "" ? "#ededed" : rff.BorderFormatting.LeftColor;
                rff.BorderFormatting.LeftWeight = rff.BorderFormatting.LeftWeight == -1 ? 0 : rff.BorderFormatting.LeftWeight;
                rff.BorderFormatting.RightColor = rff.BorderFormatting.RightColor == "" ? "#ededed" : rff.BorderFormatting.RightColor;
                rff.BorderFormatting.RightWeight = rff.BorderFormatting.RightWeight == -1 ? 0 : rff.BorderFormatting.RightWeight;
            }

            // The two shading colors are added only when the list is empty; a list with even one
            // entry is kept unchanged.
            if (reportFormat.RowShading.Count == 0)
            {
                reportFormat.RowShading.Add("#f1f1f1");
                reportFormat.RowShading.Add("#ffffff");
            }

            // Likewise the five group colors are added, in this fixed order, only to an empty
            // list.
            if (reportFormat.GroupColors.Count == 0)
            {
                reportFormat.GroupColors.Add("#4E80F4");
                reportFormat.GroupColors.Add("#68edbd");
                reportFormat.GroupColors.Add("#df81d1");
                reportFormat.GroupColors.Add("#88dd80");
                reportFormat.GroupColors.Add("#ed8168");
            }
        }
    }
}
