/*
 * Paints a 4-wide colored left border on the group columns of a converted report, so each grouping
 * level shows as a vertical color bar. AddGroupColors walks the report rows once. It sends group
 * header and footer rows to ProcessGroupHeaderOrFooter and detail rows to ProcessDetailRow, and it
 * stretches page header cells across all columns. Both helpers pick a color by counting back from
 * the number of group levels, so column 0 gets the highest index and the colors wrap when levels
 * outnumber colors.
 */
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExpressView
{
    internal class ExpressViewConverterGroupColorAdder
    {
        public static void AddGroupColors(PageInfo pageInfo, ExpressView expressView, Report advancedReport)
        {
            // Only the first row that sits directly above a Detail row is styled as a detail row;
            // later rows like it are handled by their own section type.
            bool detailRowProcessed = false;
            for (int rowIndex = 0; rowIndex < advancedReport.Rows.Count; rowIndex++)
            {
                var row = advancedReport.Rows[rowIndex];
                // Finds the next row through the row's Index, not the loop counter, so Index is
                // expected to match the row's list position.
                var nextRow = advancedReport.Rows.ElementAtOrDefault(row.Index + 1);
                if (!detailRowProcessed && nextRow != null && nextRow.SectionType == "Detail")
                {
                    ProcessDetailRow(pageInfo, expressView.Formatting.GroupColors, advancedReport, expressView, row);
                    detailRowProcessed = true;
                    // Skipping the switch means this row's own section handling never runs.
                    continue;
                }
                switch (row.SectionType)
                {
                    case "Report Footer":
                        break;
                    case "Page Header":
                        foreach (var cell in row.Cells)
                        {
                            cell.ColSpan = advancedReport.Columns.Count;
                        }
                        break;
                    case "Header":
                        ProcessGroupHeaderOrFooter(pageInfo, expressView.Formatting.GroupColors, advancedReport, row);
                        break;
                    case "Detail":
                        ProcessDetailRow(pageInfo, expressView.Formatting.GroupColors, advancedReport, expressView, row);
                        break;
                    case "Footer":
                        ProcessGroupHeaderOrFooter(pageInfo, expressView.Formatting.GroupColors, advancedReport, row);
                        break;
                }
            }
        }


        private static void ProcessGroupHeaderOrFooter(PageInfo pageInfo,
            List<string> groupColors, Report advancedReport, Row row)
        {
            if (row.Cells.Count == 0)
            {
                return;
            }

            var section = advancedReport.Sections.GetSection(row.Index);
            var groupBreakNames = GetGroupBreakNames(pageInfo, advancedReport);
            // Group breaks are numbered in the order their header sections appear. A break missing
            // from the list gives -1, and then the loop below does nothing.
            int sectionBreakIndex = groupBreakNames.IndexOf(section.GroupBreakName);
            for (int groupBreakIndex = 0; groupBreakIndex <= sectionBreakIndex; groupBreakIndex++)
            {
                var cell = advancedReport.Cells.GetCell(row.Index, groupBreakIndex);
                if (cell != null)
                {
                    // The bar is left off only for a non-data cell in the section's own column on
                    // the first row of a group header, which keeps that header's label cell
                    // without a border.
                    if (cell.Type == CellType.Data ||
                        section.Type != Section.SectionType.GroupHeader ||
                        groupBreakIndex != sectionBreakIndex ||
                        row.Index != section.StartRowNum)
                    {
                        cell.Style.BorderLeftWidth = 4;
                        // With 3 breaks and 5 colors, column 0 takes colors[3] and column 2 takes
                        // colors[1].
                        cell.Style.BorderLeftColor =
                            groupColors[(groupBreakNames.Count - groupBreakIndex) % groupColors.Count];
                    }
                }
            }
        }

        private static void ProcessDetailRow(PageInfo pageInfo, List<string> groupColors, Report advancedReport, ExpressView expressView, Row row)
        {
            // Walks one column per group-by field, so the colors line up with the header bars only
            // when the field count equals the number of group header sections.
            for (int sectionBreakIndex = 0; sectionBreakIndex < expressView.GroupByFields.Count; sectionBreakIndex++)
            {
                var cell = advancedReport.Cells.GetCell(row.Index, sectionBreakIndex);
                // Positions with no cell are skipped, as in group headers and footers.
                if (cell == null)
                {
                    continue;
                }
                cell.Style.BorderLeftWidth = 4;
                cell.Style.BorderLeftColor = groupColors[(expressView.GroupByFields.Count - sectionBreakIndex) % groupColors.Count];
            }
        }

        private static List<string> GetGroupBreakNames(PageInfo pageInfo, Report advancedReport)
        {
            var groupBreakNames = new List<string>();
            foreach (Section section in advancedReport.Sections)
            {
                if (section.Type == Section.SectionType.GroupHeader)
                {
                    groupBreakNames.Add(section.GroupBreakName);
                }
            }
            return groupBreakNames;
        }

    }
}
