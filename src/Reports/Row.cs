/*
 * Models one row of a report layout: its section type, group break, subreport, page break,
 * collapse, repeat, height and shading settings. ReportSectionCollection reads the section type,
 * group break name and subreport flags to group rows into sections. Group break text comes in
 * three kinds, set apart by its content: a formula starting with '=', a dotted column reference
 * that comes from sorts, or an undotted entity break. SaveGroupBreakName converts between the
 * stored form and the display form. Index and Cells work by scanning the report's row and cell
 * lists on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using System.Web.Configuration;

namespace QuaneVo.Api.Reports
{
    public class Row
    {
        #region Local Data

        private PageInfo pageInfo;

        #endregion

        #region Constructors

        public Row(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Copies every setting into a new row bound to the given pageInfo. ShadingColors gets its
        /// own list, so editing the clone's colors leaves the source row unchanged.
        /// </summary>
        public static Row DeepClone(PageInfo pageInfo, Row row)
        {
            Row clone = new Row(pageInfo)
            {
                sectionType = row.SectionType,
                groupField = row.groupField,
                subreportFlag = row.SubreportFlag,
                subreportStartFlag = row.SubreportStartFlag,
                subreportEndFlag = row.SubreportEndFlag,
                pagebreakFlag = row.PagebreakFlag,
                suppressFlag = row.SuppressFlag,
                collapseHeaderFlag = row.CollapseHeaderFlag,
                collapseLevelNum = row.CollapseLevelNum,
                repeatFlag = row.RepeatFlag,
                height = row.Height,
                shadingColors = new RowShadingColors(row.ShadingColors)
            };

            return clone;
        }
        #endregion

        // zero-based index
        public int Index
        {
            // Found with a linear search of the report's rows on each call, and -1 when the row is
            // not in that list.
            get { return pageInfo.Report.Rows.IndexOf(this); }
        }

        #region Section Type

        private string sectionType = "Detail";
        
        public string SectionType
        {
            get { return sectionType; }
            set { sectionType = value; }
        }

        public class RowSectionType
        {
            public const string Detail = "Detail";
            public const string ReportHeader = "Report Header";
            public const string ReportFooter = "Report Footer";
            public const string PageHeader = "Page Header";
            public const string PageFooter = "Page Footer";
            public const string GroupHeader = "Header";
            public const string GroupFooter = "Footer";
            public const string Subreport = "Subreport";
        }

        public class RowSectionTypeName
        {
        }

        /// <summary>
        /// Maps the section type to a language-dictionary key. Group header and footer keys differ
        /// when subreport is true. Only exact matches are handled, so any other type text, such as
        /// the Subreport constant, looks up an empty key.
        /// </summary>
        public string GetSectionTypeName(bool subreport)
        {
            string ret = "";

            switch (sectionType)
            {
                case RowSectionType.Detail:
                    ret = "SectionDetailTxt";
                    break;
                case RowSectionType.ReportHeader:
                    ret = "SectionReportHeaderTxt";
                    break;
                case RowSectionType.ReportFooter:
                    ret = "SectionReportFooterTxt";
                    break;
                case RowSectionType.PageHeader:
                    ret = "SectionPageHeaderTxt";
                    break;
                case RowSectionType.PageFooter:
                    ret = "SectionPageFooterTxt";
                    break;
                case RowSectionType.GroupHeader:
                    ret = subreport ? "SectionRepeatHeaderTxt" : "SectionGroupHeaderTxt";
                    break;
                case RowSectionType.GroupFooter:
                    ret = subreport ? "SectionRepeatFooterTxt" : "SectionGroupFooterTxt";
                    break;
            }

            return pageInfo.LanguageDict.GetInfo(ret, false).Html;
        }

        #endregion

        #region Group Break

        private string groupField;

        public string GroupBreakName
        {
            get
            {
                // An empty group field is reported as null, so callers only need to test for null.
                return !string.IsNullOrEmpty(groupField) ? groupField : null;
            }
            set
            {
                groupField = string.IsNullOrEmpty(value) ? null : value;
            }
        }

        #endregion

        #region Subreport

        private bool subreportStartFlag = false;
        private bool subreportEndFlag = false;
        private bool subreportFlag = false;

        public bool SubreportStartFlag
        {
            get { return subreportStartFlag; }
            set { subreportStartFlag = value; }
        }
        public bool SubreportEndFlag
        {
            get { return subreportEndFlag; }
            set { subreportEndFlag = value; }
        }
        public bool SubreportFlag
        {
            get { return subreportFlag; }
            set { subreportFlag = value; }
        }
        #endregion

        #region Pagebreak
        private bool pagebreakFlag = false;

        public bool PagebreakFlag
        {
            get { return pagebreakFlag; }
            set { pagebreakFlag = value; }
        }
        #endregion

        #region Suppress
        private bool suppressFlag = false;

        public bool SuppressFlag
        {
            get { return suppressFlag; }
            set { suppressFlag = value; }
        }
        #endregion

        #region CollapseHeader
        private bool collapseHeaderFlag = false;

        public bool CollapseHeaderFlag
        {
            get { return collapseHeaderFlag; }
            set { collapseHeaderFlag = value; }
        }

        private int collapseLevelNum = -1;

        public int CollapseLevelNum
        {
            get { return collapseLevelNum; }
            set { collapseLevelNum = value; }
        }

        /// <summary>
        /// CollapseLevelNum starts at -1, which means not collapsed; level 0 and above means
        /// collapsed.
        /// </summary>
        public bool IsCollapsed { get { return collapseLevelNum >= 0; } }

        #endregion

        #region Repeat

        private bool repeatFlag = false;

        public bool RepeatFlag
        {
            get { return repeatFlag; }
            set { repeatFlag = value; }
        }


        #endregion

        #region Height
        private int height = -1;

        public int Height
        {
            get { return height; }
            set { height = value; }
        }
        #endregion

        #region ShadingColors
        private RowShadingColors shadingColors = new RowShadingColors();

        public RowShadingColors ShadingColors
        {
            get { return shadingColors; }
        }

        /// <summary>
        /// Color strings in order, kept as a list in memory and stored as one delimited string.
        /// </summary>
        public class RowShadingColors : List<string>
        {
            public RowShadingColors()
                : base()
            {
            }

            public RowShadingColors(RowShadingColors rowShadingColors)
                : base(rowShadingColors)
            {
            }

            public string DelimitedString
            {
                get
                {
                    // Entries are joined with "|~|"; for example ["a","b"] gives "a|~|b", and an
                    // empty list gives "".
                    StringBuilder builder = new StringBuilder("");

                    foreach (string s in this)
                    {
                        if (builder.Length > 0)
                        {
                            builder.Append("|~|");
                        }

                        builder.Append(s);
                    }

                    return builder.ToString();
                }
                set
                {
                    // Assigning replaces the whole list; a null or empty value leaves it empty.
                    this.Clear();

                    if (!string.IsNullOrEmpty(value))
                    {
                        foreach (string colorString in Utilities.SplitString(value, "|~|"))
                        {
                            this.Add(colorString);
                        }
                    }
                }
            }
        }

        #endregion

        #region Special Flags
        /// <summary>
        /// Gives and accepts the stored form of the group break: a formula with stored field names
        /// or a plain id, mirroring how ReportSortCollection loads and saves sort names.
        /// </summary>
        public string SaveGroupBreakName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(groupField))
                {
                    return null;
                }

                if (this.IsFormula)
                {
                    return CellFormula.ConvertAliasToDbNames(pageInfo, groupField);
                }
                else
                {
                    return pageInfo.GetIdFromMnemonic(groupField);
                }
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    groupField = null;
                }
                else if (value.StartsWith("="))
                {
                    groupField = CellFormula.ConvertDbToAliasNames(pageInfo, value);
                }
                else
                {
                    groupField = pageInfo.GetMnemonicFromId(value);
                }
            }
        }

        /// <summary>
        /// A header or footer counts as a group only when it also has a group field; without one it
        /// is neither IsGroupHeader nor IsGroupFooter.
        /// </summary>
        public bool IsGroupHeader { get { return sectionType == RowSectionType.GroupHeader && !string.IsNullOrEmpty(groupField); } }
        public bool IsGroupFooter { get { return sectionType == RowSectionType.GroupFooter && !string.IsNullOrEmpty(groupField); } }
        public bool IsReportHeader { get { return sectionType == RowSectionType.ReportHeader; } }
        public bool IsReportFooter { get { return sectionType == RowSectionType.ReportFooter; } }
        public bool IsDetailSection { get { return sectionType == RowSectionType.Detail || IsGroup; } }
        
        // Is group header or footer that also has a group break by a field/column
        public bool IsGroup { get { return IsGroupHeader || IsGroupFooter; } }

        // Is group header or footer that does not have a group break from sorts
        public bool IsGroupKey { get { return this.IsGroup && GroupBreakName.IndexOf('.') == -1; } }
        
        public bool ValidSubreportSection { get { return IsDetailSection; } }
        
        // Row section is an entity break
        public bool IsEntityBreak { get { return string.IsNullOrEmpty(groupField) || groupField.IndexOf('.') == -1; } }

        public bool IsSortBreak { get { return !this.IsEntityBreak; } }
        
        public bool IsFormula
        {
            get
            {
                return groupField != null && groupField.StartsWith("=");
            }
        }

        #endregion

        public void SetGroupFooter(string dataName)
        {
            sectionType = RowSectionType.GroupFooter;
            // Stored directly without the empty-to-null step of the GroupBreakName setter;
            // GroupBreakName still returns null for an empty name.
            groupField = dataName;
        }

        public ReportCellCollection Cells
        {
            get
            {
                ReportCellCollection cells = new ReportCellCollection(pageInfo);

                // Compares each cell's row number with Index, and Index repeats its row search for
                // every cell.
                foreach (Cell c in pageInfo.Report.Cells)
                {
                    if (c.Row == this.Index)
                    {
                        cells.Add(c);
                    }
                }

                return cells;
            }
        }
    }
}
