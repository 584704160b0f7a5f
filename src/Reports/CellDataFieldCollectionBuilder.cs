/*
 * Turns the field references found in a cell's text into CellDataField tokens, with one token per
 * distinct field name. It reads the active report's entities and asks EntityColumnsCollection for
 * the column names in the text. It then adds a variable for any new name and lets each variable
 * rewrite the text in turn.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class CellDataFieldCollectionBuilder : CellVariableCollectionBuilder
    {
        public CellDataFieldCollectionBuilder(PageInfo pageInfo) : base(pageInfo, "vtok!:") { }

        public override string AddVariablesFromText(string text, Cell cell = null)
        {
            // ExpressView reports keep their entity list on the ExpressView type, so the active
            // object is cast to read it; other report types use their own Entities.
            var entities = pageInfo.ReportObjectFactory.Active?.ReportType == wrReportType.ExpressView
                ? ((QuaneVo.Api.ExpressView.ExpressView)pageInfo.ReportObjectFactory.Active).Entities
                : pageInfo.ReportObjectFactory.Active.Entities;

            // A null cell counts as not dynamic, but a report with zero entities forces dynamic
            // mode anyway.
            var isDynamicData = (cell?.IsDynamicDataField ?? false) || entities.Count == 0;

            foreach (var fld in EntityColumnsCollection.GetColumnNames(pageInfo, text, true, isDynamicData))
            {
                var tok = "{" + fld + "}";
                CellVariable cv;
                // A field seen twice reuses the first variable, so duplicates add only one
                // CellDataField.
                if ((cv = GetFirstByName(tok)) == null)
                {
                    cv = new CellDataField(pageInfo, tok, UniqueToken);
                    Add(cv);
                }
                // Each Tokenize call works on the text already rewritten by earlier fields, so the
                // returned string carries every replacement.
                text = cv.Tokenize(text);
            }
            return text;
        }

        public override void FinalizeCollection()
        {
        }
    }
}
