/*
 * Resolves column references of the form entity.column against a report's entities and extracts
 * such references from brace-delimited expression text. Instance lookups split the name at its
 * first period, find the entity and ask it for the column by name or by actual name. The static
 * helpers scan text with DataFieldRegex and check each reference through the same lookup,
 * converting ids to mnemonics where asked.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using System.Text.RegularExpressions;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Reports
{
    public class EntityColumnsCollection
    {
        private PageInfo pageInfo;

        public EntityColumnsCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Captures the text between a { and the next }, excluding the braces, and skips any span
        /// that contains another brace; "={A.x}+{B.y}" yields A.x and B.y.
        /// </summary>
        public static Regex DataFieldRegex = new Regex(@"(?<={)[^{}]+(?=})", RegexOptions.Compiled);

        public EntityColumn GetColumn(string colNameFull, ReportEntityCollection reportEntities = null)
        {
            return GetColumnProcess(colNameFull, false, reportEntities);
        }

        public EntityColumn GetColumnByActualName(string colNameFull)
        {
            return GetColumnProcess(colNameFull, true);
        }

        private EntityColumn GetColumnProcess(string colNameFull, bool isActual,
            ReportEntityCollection reportEntities = null)
        {
            if (reportEntities == null)
            {
                // With no entity set given, the active report's entities are used, read through
                // the ExpressView type when the active report is one.
                reportEntities = pageInfo.ReportObjectFactory.Active?.ReportType == wrReportType.ExpressView
                    ? ((QuaneVo.Api.ExpressView.ExpressView)pageInfo.ReportObjectFactory.Active).Entities
                    : pageInfo.ReportObjectFactory.Active.Entities;
            }
            // Only the first period splits the name: "A.B.C" looks for column B.C in entity A, and
            // a name with no period gives null.
            int dIdx = colNameFull.IndexOf('.');
            if (dIdx == -1)
            {
                return null;
            }

            string entityName = colNameFull.Substring(0, dIdx);
            string name = colNameFull.Substring(dIdx + 1);

            Entity entity = reportEntities.GetEntity(entityName, false, true);

            if (entity == null)
            {
                return null;
            }

            // The actual-name path is reached only through GetColumnByActualName, which always
            // uses the active report's entities.
            if (!isActual)
            {
                return entity.GetColumn(name);
            }
            else
            {
                return entity.GetColumnByActualName(name);
            }
        }

        /// <summary>
        /// Determines if a column in the active report exists in the ReportEntities.
        /// </summary>
        /// <param name="colNameFull"></param>
        /// <returns></returns>
        public bool DoesColumnExist(string colNameFull)
        {
            return GetColumn(colNameFull) != null;
        }

        public static List<EntityColumn> GetColumns(PageInfo pageInfo, string text)
        {
            List<string> colExpressions= new List<string>();
            List<EntityColumn> cols = new List<EntityColumn>();
            // Text starting with = is treated as an expression whose braced references are each
            // resolved once; any other text is resolved whole as a single column name. Both paths
            // use pageInfo.Report rather than the active report.
            if (text.StartsWith("="))
            {
                MatchCollection colMatches = DataFieldRegex.Matches(text);

                foreach (Match colMatch in colMatches)
                {
                    string colExpression = colMatch.Value;

                    // References that resolve to no column are not recorded, so a repeated invalid
                    // reference is looked up again each time it appears.
                    if (!colExpressions.Contains(colExpression))
                    {
                        EntityColumn column = pageInfo.Report.Entities.EntityColumns.GetColumn(colExpression);
                        if (column != null)
                        {

                            colExpressions.Add(colExpression);
                            cols.Add(column);
                        }
                    }
                }
            }
            else
            {
                EntityColumn column = pageInfo.Report.Entities.EntityColumns.GetColumn(text);
                if (column != null)
                {
                    cols.Add(column);
                }
            }
            return cols;
        }

        /// <summary>
        /// Returns the braced text exactly as written, in first-seen order and without duplicates;
        /// when isMnemonic is false that text is an id, and it is converted only for the validity
        /// check.
        /// </summary>
        public static string[] GetColumnNames(PageInfo pageInfo, string text, bool isMnemonic, bool doNotValidate = false)
        {
            List<string> colExpressions = new List<string>();
            MatchCollection colMatches = DataFieldRegex.Matches(text);

            var reportEntities = pageInfo.ReportObjectFactory.Active?.ReportType == wrReportType.ExpressView
                ? ((QuaneVo.Api.ExpressView.ExpressView)pageInfo.ReportObjectFactory.Active).Entities
                : pageInfo.ReportObjectFactory.Active.Entities;
            
            foreach (Match colMatch in colMatches)
            {
                string colExpression = colMatch.Value;
                string mnemonicName = isMnemonic ? colExpression : pageInfo.GetMnemonicFromId(colExpression);

                // With doNotValidate set, every reference is kept, even one naming no existing
                // column.
                if (doNotValidate || reportEntities.EntityColumns.GetColumn(mnemonicName) != null)
                {
                    if (!colExpressions.Contains(colExpression))
                    {
                        colExpressions.Add(colExpression);
                    }
                }
            }
            return colExpressions.ToArray();
        }

        /// <summary>
        /// Text with no braced references counts as valid, while a single unknown reference makes
        /// the result false.
        /// </summary>
        public static bool IsAllColumnNamesValid(PageInfo pageInfo, string text, bool isMnemonic)
        {
            MatchCollection colMatches = DataFieldRegex.Matches(text);
            foreach (Match colMatch in colMatches)
            {
                string colExpression = colMatch.Value;
                string mnemonicName = isMnemonic ? colExpression : pageInfo.GetMnemonicFromId(colExpression);
                if (pageInfo.Report.Entities.EntityColumns.GetColumn(mnemonicName) == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
