/*
 * Holds the merger's per-field and per-page state: FieldData ties a map to its template page,
 * FieldDataCollection clears repeat values page by page, and PageData carries each page's render
 * flags.
 */
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    public class FieldData
    {
        public PdfMap pdfMap;
        public int pageIdx;
    }

    public class FieldDataCollection : List<FieldData>
    {
        public void ClearPageRepeatValues(int pageIdx)
        {
            foreach (FieldData fieldData in this)
            {
                if (fieldData.pageIdx == pageIdx)
                {
                    // Maps with repeat fields and maps that are repeat fields are both cleared;
                    // other fields on the page keep their values.
                    if (fieldData.pdfMap.HasRepeatFields || fieldData.pdfMap.IsRepeatField)
                    {
                        fieldData.pdfMap.ClearCellValue();
                    }
                }
            }
        }

        public bool ContainsName(string fieldName)
        {
            foreach (FieldData data in this)
            {
                // Exact, case-sensitive match; stops at the first hit.
                if (data.pdfMap.FieldName == fieldName)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class PageData
    {
        public bool hasAnyFields;
        public bool hasRepeatFields;
        public bool isRendered;
        public bool isAnyFieldPopulated;
    }
}
