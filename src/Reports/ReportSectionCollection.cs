/*
 * Splits a report's flat row list into typed sections (headers, footers, groups, detail and
 * subreports) and answers lookups over them. The public constructor walks every row once; each
 * time a row starts a subreport, the private constructor builds a nested collection for that
 * subreport's rows, and the parent then resumes after the subreport's last row. The header and
 * footer fields and the nested collections are all filled during that one walk. The other members
 * only read the resulting list, apart from ValidateSectionBreaks, which adds errors to the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using Microsoft.AnalysisServices.AdomdClient;

namespace QuaneVo.Api.Reports
{
    public class ReportSectionCollection : List<Section>
    {
        // Copy constructor
        public ReportSectionCollection(ReportSectionCollection sections) : base(sections) { }

        // Parent report section collection
        public ReportSectionCollection(PageInfo pageInfo, ReportRowCollection rows, ReportCellCollection cells) 
        {
            Initialize(pageInfo, rows, cells, "");
        }
        
        // Create a sub-report section collection linked to the parent's sections
        private ReportSectionCollection(PageInfo pageInfo, ReportRowCollection rows, ReportCellCollection cells, Section subReportSection, string sectionPrepend) 
        {
            // Set before Initialize, which reads it to choose its starting row and to treat the
            // subreport's own start row as an ordinary row.
            subReport = subReportSection;
            Initialize(pageInfo, rows, cells, sectionPrepend);
        }

        // Group sections by row
        void Initialize(PageInfo pageInfo, ReportRowCollection rows, ReportCellCollection cells, string sectionPrepend)
        {
            this.pageInfo = pageInfo;
            this.WriteQueue = new Queue<Section>();

            // A nested collection starts at its subreport's first row; the top-level collection
            // starts at row 0.
            int iRowNum = this.subReport != null ? this.subReport.StartRowNum : 0;

            // Counts sections within this collection only; each nested collection restarts at 0
            // and tells its sections apart through sectionPrepend.
            int iSectionCount = 0;

            Section s = null;

            for (int r = iRowNum; r < rows.Count; r++)
            {
                Row row = rows[r];

                Section section;

                // A start flag opens a new nested subreport, except on the very row where the
                // current subreport began; that row is parsed as normal content here.
                if (row.SubreportStartFlag && (this.subReport == null || r != iRowNum))
                {
                    section = new Section(pageInfo, Section.SectionType.SubReport, row.GroupBreakName, r, iSectionCount++, row.ShadingColors, sectionPrepend);
                    // The nested prefix is the parent prefix plus this section's index and a
                    // comma: a subreport at index 3 under "" gets "3,", and one at index 1 inside
                    // that gets "3,1,".
                    section.Sections = new ReportSectionCollection(pageInfo, rows, cells, section, string.Format("{0}{1},", sectionPrepend, section.SectionIdx.ToString()));
                    this.Add(section);
                    // Skips past the rows the nested collection consumed; the loop's r++ then
                    // moves to the first row after the subreport.
                    r = section.EndRowNum;
                    // Clearing s means the next ordinary row always opens a new section and never
                    // merges into one from before the subreport.
                    s = null;
                }
                else
                {
                    Section.SectionType sectionType;
                    string rowSectionType = row.SectionType;

                    if (rowSectionType == Row.RowSectionType.ReportHeader)
                        sectionType = Section.SectionType.ReportHeader;
                    else if (rowSectionType == Row.RowSectionType.ReportFooter)
                        sectionType = Section.SectionType.ReportFooter;
                    else if (rowSectionType == Row.RowSectionType.PageHeader)
                        sectionType = Section.SectionType.PageHeader;
                    else if (rowSectionType == Row.RowSectionType.PageFooter)
                        sectionType = Section.SectionType.PageFooter;
                    else if (rowSectionType.StartsWith(Row.RowSectionType.GroupHeader))
                        sectionType = Section.SectionType.GroupHeader;
                    else if (rowSectionType.StartsWith(Row.RowSectionType.GroupFooter))
                        sectionType = Section.SectionType.GroupFooter;
                    else
                        sectionType = Section.SectionType.Detail;
                
                    // Create a new section if last section is null or a different type
                    // or a different group name

                    if (s == null || sectionType != s.Type || s.GroupBreakName != row.GroupBreakName)
                    {
                        // Consecutive rows with the same type and break name share one section.
                        // For example, two Detail rows followed by a group header row give two
                        // sections.
                        s = new Section(pageInfo, sectionType, row.GroupBreakName, r, iSectionCount++, row.ShadingColors, sectionPrepend);
                        this.Add(s);

                        // If several sections of the same type are created, each one overwrites
                        // the field, so the property returns the last of them.
                        if (sectionType == Section.SectionType.PageHeader) this.pageHeader = s;
                        else if (sectionType == Section.SectionType.PageFooter) this.pageFooter = s;
                        else if (sectionType == Section.SectionType.ReportHeader) this.reportHeader = s;
                        else if (sectionType == Section.SectionType.ReportFooter) this.reportFooter = s;
                    }

                    s.AddRow(row, cells.GetCellsByRow(row.Index));

                    if (this.subReport != null)
                    {
                        // Every row parsed inside a subreport is also added to the enclosing
                        // subreport section, so that section holds the body of its subreport.
                        subReport.AddRow(row, cells.GetCellsByRow(row.Index));
                    }

                    if (row.SubreportEndFlag)
                    {
                        // Ends this collection's walk at the row flagged as the subreport end;
                        // control returns to the parent loop, which continues from the section's
                        // EndRowNum.
                        break;
                    }
                }
            }
        }
        
        public Section PageHeader { get { return this.pageHeader; } }

        public Section PageFooter { get { return this.pageFooter; } }

        public Section ReportHeader { get { return this.reportHeader; } }

        public Section ReportFooter { get { return this.reportFooter; } }

        // This section belongs to a subreport
        public bool IsSubReport { get { return this.subReport != null; } }
        
        public bool DetailWritten { get; set; }

        public Queue<Section> WriteQueue { get; private set; }
        
        // Get section by row number        
        public Section GetSection(int rowNum)
        {
            return GetSection(rowNum, false);
        }

        /// <summary>
        /// Returns the first section whose StartRowNum..EndRowNum range contains rowNum. With
        /// drillDown, it recurses into a subreport's nested collection and returns whatever that
        /// finds, which can be null even though the outer section matched.
        /// </summary>
        public Section GetSection(int rowNum, bool drillDown)
        {
            foreach (Section s in this)
            {
                if (rowNum >= s.StartRowNum && rowNum <= s.EndRowNum)
                {
                    return (drillDown && s.Sections != null) ? s.Sections.GetSection(rowNum, drillDown) : s;
                }
            }

            return null;
        }

        // Get section by section type
        public Section[] GetSection(Section.SectionType sectionType)
        {
            List<Section> arrayList = new List<Section>();

            foreach (Section s in this)
            {
                if (s.Type == sectionType)
                {
                    arrayList.Add(s);
                }
            }

            return arrayList.ToArray();
        }

        // Check if any section has a break
        public bool IsReportBreak(ExecuteDataTable executeDt)
        {
            // Only a subreport collection can report a break here, and it delegates the check to
            // its own subreport section.
            if (this.subReport != null && this.subReport.IsReportBreak(executeDt))
            {
                return true;
            }

            return false;
        }

        public void SetExecutionReady(CellVariableCollection cellVariableCollection)
        {
            foreach (Section s in this)
            {
                s.SetExecutionReady(cellVariableCollection);
            }
        }

        public void ResetDetailShadingColor()
        {
            foreach (Section s in this)
            {
                s.ResetDetailShadingColor();
            }
        }

        public bool IsEntityBreak(string entityName)
        {
            foreach (Section s in this)
            {
                if (s.IsEntityBreak(entityName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides which of two sections encloses the other, or returns null when neither does.
        /// Rank is the position of each section's entity in the report's sort entity list, and the
        /// lower position is outer. For example, with sort entities [Customer, Order], s0 on Order
        /// gives n0=1 and s1 on Customer gives n1=0; since n0 &gt;= n1, s1 is returned. On a tie,
        /// s1 is returned.
        /// </summary>
        public static Section OuterSection(PageInfo pageInfo, Section s0, Section s1)
        {
            int n0 = 0, 
                n1 = 0;

            string ent0 = s0.GroupBreakEntityName,
                   ent1 = s1.GroupBreakEntityName;

            // Header of group above a detail is always the outer section
            if (s0.IsGroup && s1.IsDetail)
            {
                return s0;
            }
            else if (s1.IsGroup && s0.IsDetail)
            {
                return s1;
            }
            else if (s0.GroupBreakName == s1.GroupBreakName)
            {
                return null;
            }

            if (s0.IsFormula)
            {
                // A formula break has no entity of its own, so it is ranked by the entity of the
                // first column the formula refers to.
                ent0 = EntityColumnsCollection.GetColumns(pageInfo, s0.GroupBreakName)[0].EntityName;
            }

            if (s1.IsFormula)
            {
                ent1 = EntityColumnsCollection.GetColumns(pageInfo, s1.GroupBreakName)[0].EntityName;
            }

            for (int i = 0; pageInfo.Report.Sorts.EntityNames[i] != ent0; i++)
            {
                n0++;
            }

            for (int i = 0; pageInfo.Report.Sorts.EntityNames[i] != ent1; i++)
            {
                n1++;
            }

            return n0 >= n1 ? s1 : s0;
        }

        // Check that all the report's breaks are found in the datasource
        public bool ValidateSectionBreaks()
        {
            bool bValid = true;

            foreach (Section s in this)
            {
                if (s.IsGroup)
                {
                    // Only formula breaks and dotted column breaks are checked, and each must
                    // match the text of an existing sort. The loop keeps going after a failure, so
                    // one error is recorded for each missing break.
                    if (s.IsFormula || s.GroupBreakName.IndexOf(".") != -1)
                    {   
                        if (!pageInfo.SetupData.General.IsShowGroupHeadersFormulaButton && !pageInfo.Report.Sorts.Exists(delegate(Sort sort) { return sort.SortText == s.GroupBreakName; }))
                        {
                            pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.RowGroupNameNotFound, new string[] { s.GroupBreakName }));
                            bValid = false;
                        }
                    }
                }
            }

            return bValid;
        }

        public bool HasDetailSection
        {
            get
            {
                foreach (Section section in this)
                {
                    if (section.IsDetail)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool HasSubReport
        {
            get
            {
                foreach (Section section in this)
                {
                    if (section.IsSubreport)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool HasGroup
        {
            get
            {
                foreach (Section section in this)
                {
                    if (section.IsGroup)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        
        public bool HasReportFooter
        {
            get
            {
                foreach (Section section in this)
                {
                    if (section.IsReportFooter)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool HasReportHeader
        {
            get
            {
                foreach (Section section in this)
                {
                    if (section.IsReportHeader)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool ContainsDataField(string dataField)
        {
            return GetSectionsByDataField(dataField).Count > 0;
        }

        public List<Section> GetSectionsByDataField(string dataField)
        {
            List<Section> sections = new List<Section>();

            foreach (Section section in this)
            {
                if (section.ContainsDataField(dataField))
                {
                    sections.Add(section);
                }
            }

            return sections;
        }

        /// <summary>
        /// Group footers and the report footer, in the collection's order.
        /// </summary>
        public Section[] FooterSections
        {
            get
            {
                List<Section> sections = new List<Section>();

                foreach (Section section in this)
                {
                    if (section.IsFooterGroup || section.IsReportFooter)
                    {
                        sections.Add(section);
                    }
                }

                return sections.ToArray();
            }
        }

        /// <summary>
        /// The enclosing subreport section; it stays null for the top-level collection.
        /// </summary>
        private Section subReport;
        private PageInfo pageInfo;
        private Section pageHeader;
        private Section pageFooter;
        private Section reportHeader;
        private Section reportFooter;
    }
}
