/*
 * Holds the field maps of a report's PDF form, loading and saving them through a pdfmap table of a
 * DataSet. Validate removes maps that point at missing cells, SetRepeatData links each mapped
 * field to its numbered repeat fields, and the populated checks read the values filled in during
 * execution. Name lookups go through a dictionary built on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    public class ReportPdfMapCollection : List<PdfMap>
    {
        private PageInfo pageInfo;

        /// <summary>
        /// Built on the first GetItemByName call and reset only by LoadData, so maps added or
        /// removed through the list afterwards are not seen by later lookups.
        /// </summary>
        private IDictionary<string, PdfMap> fieldNameDictionary = null;

        public ReportPdfMapCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public void LoadData(DataSet ds)
        {
            if (ds == null)
            {
                return;
            }
            this.Clear();
            this.fieldNameDictionary = null;

            DataTable dt = ds.Tables["pdfmap"];
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    PdfMap m = new PdfMap();
                    m.FieldName = dr["field_name"].ToString();
                    // allow_edit is optional in the loaded table, and AllowEdit stays false when
                    // that column is absent.
                    m.CellId = Convert.ToInt32(dr["cell_id"]);
                    if (dr.Table.Columns.Contains("allow_edit"))
                    {
                        m.AllowEdit = Convert.ToBoolean(dr["allow_edit"]);
                    }
                    this.Add(m);
                }
            }
        }

        /// <summary>
        /// Appends rows without clearing the table and always writes allow_edit, so the target
        /// table needs that column.
        /// </summary>
        public void SaveData(DataSet ds)
        {
            DataTable dt = ds.Tables["pdfmap"];
            foreach (PdfMap m in this)
            {
                DataRow dr = dt.NewRow();
                dr["field_name"] = m.FieldName;
                dr["cell_id"] = m.CellId;
                dr["allow_edit"] = m.AllowEdit;
                dt.Rows.Add(dr);
            }
        }

        public void Validate()
        {
            List<PdfMap> removeList = new List<PdfMap>();

            foreach (PdfMap m in this)
            {
                // A map is dropped only when its id is cell-mapped, no cell with that id exists in
                // the report and the map is not editable; removals are collected first because the
                // list cannot change during its own foreach.
                if (m.OptionType == PdfMapOptionType.CellMapped && pageInfo.Report.Cells.GetCellById(m.CellId) == null && !m.AllowEdit)
                {
                    removeList.Add(m);
                }
            }

            foreach (PdfMap m in removeList)
            {
                this.Remove(m);
            }
        }

        public void Sort()
        {
            // Orders by FieldName with string.CompareTo, which is culture-sensitive.
            base.Sort(new PdfMapFieldNameComparer());
        }

        /// <summary>
        /// Sort repeat fields from low to high per index and assign one
        /// repeat field to the next (NextRepeatMap)
        /// </summary>
        public void SetRepeatData()
        {
            // set a unique repeat field (by generating order) for all the mapped fields

            foreach (PdfMap map in this)
            {
                // Only maps with a non-negative cell id start a chain, so unmapped maps are never
                // chain heads.
                if (map.IsMappedField)
                {
                    List<PdfMap> rptFieldList = new List<PdfMap>();
                    foreach (PdfMap rptFieldMap in this)
                    {
                        // Repeat fields share the base name and have an index above zero; for a
                        // mapped Name with Name.2 and Name.1, the chain becomes Name, Name.1,
                        // Name.2 after sorting.
                        if (rptFieldMap.FieldBaseName == map.FieldBaseName && rptFieldMap.Index > 0)
                        {
                            map.HasRepeatFields = true;
                            rptFieldMap.IsRepeatField = true;
                            rptFieldList.Add(rptFieldMap);
                        }
                    }
                    // sort generation order from low to high and assign next fields
                    rptFieldList.Sort(new PdfMapIndexComparer());
                    PdfMap tmpMap = map;
                    foreach (PdfMap rptFieldMap in rptFieldList)
                    {
                        tmpMap.NextRepeatMap = rptFieldMap;
                        tmpMap = rptFieldMap;
                    }
                }
            }
        }

        public PdfMap GetItemByName(string fieldName)
        {
            if (fieldNameDictionary == null)
            {
                fieldNameDictionary = new Dictionary<string, PdfMap>();
                foreach (PdfMap map in this)
                {
                    // The first map with a given name wins, and later duplicates cannot be reached
                    // by name.
                    if (!fieldNameDictionary.ContainsKey(map.FieldName))
                    {
                        fieldNameDictionary.Add(map.FieldName, map);
                    }
                }
            }
            if (fieldNameDictionary.ContainsKey(fieldName))
            {
                return fieldNameDictionary[fieldName];
            }
            return null;
        }

        public bool IsAllMappedFieldsPopulated
        {
            get
            {
                // True when no mapped field lacks a value, which includes an empty list or one
                // with no mapped fields.
                foreach (PdfMap pdfMap in this)
                {
                    if (pdfMap.IsMappedField && pdfMap.CellValue == null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool IsAnyFieldsPopulated
        {
            get
            {
                foreach (PdfMap pdfMap in this)
                {
                    // Any map with a value counts, mapped or not, and an empty list gives false.
                    if (pdfMap.CellValue != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void ClearCellValues()
        {
            foreach (PdfMap pdfMap in this)
            {
                pdfMap.ClearCellValue();
            }
        }

        class PdfMapIndexComparer : IComparer<PdfMap>
        {
            /// <summary>
            /// Compares the parsed numeric index, so Name.10 comes after Name.2, unlike an ordering
            /// by field name.
            /// </summary>
            public int Compare(PdfMap pdfMapX, PdfMap PdfMapY)
            {
                if (pdfMapX.Index > PdfMapY.Index)
                {
                    return 1;
                }
                else if (pdfMapX.Index < PdfMapY.Index)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        class PdfMapFieldNameComparer : IComparer<PdfMap>
        {
            public int Compare(PdfMap pdfMapX, PdfMap PdfMapY)
            {
                if (pdfMapX.FieldName.CompareTo(PdfMapY.FieldName) > 0)
                {
                    return 1;
                }
                else if (pdfMapX.FieldName.CompareTo(PdfMapY.FieldName) < 0)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
