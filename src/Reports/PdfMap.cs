/*
 * Maps one field of a PDF or RTF form to a report cell and holds the value computed for it.
 * Setting FieldName splits a trailing numeric suffix into FieldBaseName and Index, which group
 * repeat fields with their base field. CellId encodes whether the field is mapped, unmapped or
 * left alone, and repeat fields form a singly linked chain that NextRepeatMap walks to find the
 * next field still needing a value.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class PdfMap
    {
        private string fieldName;
        private string fieldBaseName;
        private string cellValue;
        private bool allowEdit;
        private bool isRepeatField = false;
        private bool hasRepeatFields = false;
        private PdfMap nextRepeatMap = null;
        private PdfMapType mapType;
        object executeFormulaData;

        public PdfMapDataType FieldType { get; set; }

        public PdfMap()
        { }

        public PdfMap(PdfMapType mapType)
        {
            this.mapType = mapType;
        }

        public string FieldName
        {
            get
            {
                return fieldName;
            }
            set
            {
                fieldName = value;
                // Defaults are set first, so a name with no suffix, or with a suffix that does not
                // parse, keeps the whole name as its base and -1 as its index.
                fieldBaseName = fieldName;
                index = -1;

                // Names of any other map type are never split.
                if (mapType == PdfMapType.Pdf || mapType == PdfMapType.Rtf)
                {
                    // PDF names use a period and RTF names an underscore; with the PDF type,
                    // "Total.3" gives base Total and index 3, while "Total.x" fails to parse, the
                    // exception is swallowed and the defaults stay.
                    int idx = fieldName.LastIndexOf(mapType == PdfMapType.Pdf ? '.' : '_');

                    if (idx != -1)
                    {
                        try
                        {
                            index = int.Parse(fieldName.Substring(idx + 1));
                            fieldBaseName = fieldName.Substring(0, idx);
                        }
                        catch { }
                    }
                }
            }
        }
        public string FieldBaseName
        {
            get
            {
                return fieldBaseName;
            }
        }
        private int index = -1;
        public int Index
        {
            get
            {
                return index;
            }
        }
        private int cellId = -1;
        public int CellId
        {
            get
            {
                return cellId;
            }
            set
            {
                cellId = value;
            }
        }
        public string CellValue
        {
            get
            {
                return cellValue;
            }
            set
            {
                cellValue = value;
            }
        }
        public bool AllowEdit
        {
            get
            {
                return allowEdit;
            }
            set
            {
                allowEdit = value;
            }
        }
        public PdfMapOptionType OptionType
        {
            get
            {
                // -2 means leave alone and -1 means not mapped; every other id counts as cell
                // mapped.
                switch (cellId)
                {
                    case -2:
                        {
                            return PdfMapOptionType.LeaveAlone;
                        }
                    case -1:
                        {
                            return PdfMapOptionType.NotMapped;
                        }
                    default:
                        {
                            return PdfMapOptionType.CellMapped;
                        }
                }
            }
        }

        public object ExecuteFormulaData
        {
            get { return executeFormulaData; }
            set { executeFormulaData = value; }
        }

        public void ClearCellValue()
        {
            cellValue = null;
        }

        public bool IsMappedField
        {
            get
            {
                // Only non-negative ids count, so both -1 and -2 are unmapped here.
                return cellId >= 0;
            }
        }

        public bool IsRepeatField
        {
            get
            {
                return isRepeatField;
            }
            set
            {
                isRepeatField = value;
            }
        }

        public bool HasRepeatFields
        {
            get
            {
                return hasRepeatFields;
            }
            set
            {
                hasRepeatFields = value;
            }
        }

        public bool IsOrphan
        {
            get
            {
                // An orphan has no cell, cannot be edited and is not part of a repeat chain.
                return !IsMappedField && !allowEdit && !IsRepeatField;
            }
        }

        public PdfMap NextRepeatMap
        {
            get
            {
                // gets the next repeat map that needs a value
                PdfMap pdfMap = this;
                // Starts at this map itself, so it returns this map when its own value is still
                // null; for a chain of A with a value, B without one, then C, it returns B, and it
                // returns null when every map has a value.
                while (pdfMap != null)
                {
                    if (pdfMap.CellValue == null)
                    {
                        return pdfMap;
                    }
                    pdfMap = pdfMap.nextRepeatMap;
                }
                return null;
            }
            set
            {
                // The setter sets only the direct link, while the getter returns the first map on
                // the chain that has no value.
                nextRepeatMap = value;
            }
        }

        public bool IsValidValue
        {
            get
            {
                // An editable field counts as valid even when it has no value.
                return allowEdit || CellValue != null;
            }
        }
    }
}
