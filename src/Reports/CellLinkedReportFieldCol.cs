/*
 * Keeps the from/to field pairs that link a cell to another report. It converts them between three
 * forms: child DataRows holding field ids, in-memory mnemonics, and a delimited string. Ids become
 * mnemonics through PageInfo when rows are read, and SaveData turns them back into ids, so the
 * same PageInfo must resolve both directions. Validate reports pairs whose from-field has no
 * entity column and can drop them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports {
    /// <summary>
    /// Collection of LinkedReportField items
    /// </summary>
    public class CellLinkedReportFields : List<LinkedReportField> {
        private const string C_FIELD_FROM = "linked_from";
        private const string C_FIELD_TO = "linked_to";

        private PageInfo pageInfo;

        public CellLinkedReportFields(PageInfo pageInfo) {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Each row's linked_from and linked_to ids are mapped to mnemonics, keeping row order.
        /// </summary>
        public CellLinkedReportFields(PageInfo pageInfo, DataRow[] linkedFieldDrs) {
            this.pageInfo = pageInfo;
            foreach (DataRow dr in linkedFieldDrs) {
                this.Add(new LinkedReportField(
                                 pageInfo.GetMnemonicFromId(dr[C_FIELD_FROM].ToString()),
                                 pageInfo.GetMnemonicFromId(dr[C_FIELD_TO].ToString())));
            }
        }

        public List<string> GetFromFieldNames() {
            List<string> list = new List<string>();
            foreach (LinkedReportField f in this) {
                list.Add(f.FromField);
            }
            return list;
        }

        public List<string> GetToFieldNames() {
            List<string> list = new List<string>();
            foreach (LinkedReportField f in this) {
                list.Add(f.ToField);
            }
            return list;
        }

        //
        // Save data
        //
        public void SaveData(DataRow parentDr, DataTable linkedFieldDt) {
            // Each pair becomes a new child row of parentDr, with its mnemonics turned back into
            // ids.
            foreach (LinkedReportField lrf in this) {
                DataRow lrfDr = linkedFieldDt.NewRow();
                lrfDr[C_FIELD_FROM] = pageInfo.GetIdFromMnemonic(lrf.FromField);
                lrfDr[C_FIELD_TO] = pageInfo.GetIdFromMnemonic(lrf.ToField);
                linkedFieldDt.Rows.Add(lrfDr);
                lrfDr.SetParentRow(parentDr);
            }
        }

        //
        // Validate
        //
        public void Validate(bool removeStaleData) {
            List<LinkedReportField> invalidList = new List<LinkedReportField>();
            foreach (LinkedReportField lrf in this) {
                // Only FromField is looked up. A missing column is always reported, but the pair
                // is removed only when removeStaleData is true.
                if (pageInfo.Report.Entities.EntityColumns.GetColumn(lrf.FromField) == null) {
                    pageInfo.Report.ValidationErrors.Add(
                            new ReportValidationError(
                                    ReportValidationErrorType.LinkedDataFieldNotFound,
                                    lrf.FromField));
                    if (removeStaleData) { invalidList.Add(lrf); }
                }
            }
            // Removal waits until the scan is over because removing from a List while enumerating
            // it with foreach throws.
            foreach (LinkedReportField lrf in invalidList) {
                this.Remove(lrf);
            }
        }

        /// <summary>
        /// Pairs are joined as from|^|to and separated by |~|. For example, pairs (A,B) and (C,D)
        /// give "A|^|B|~|C|^|D", and an empty list gives "".
        /// </summary>
        public string DelimitedString {
            get {
                StringBuilder sb = new StringBuilder("");
                foreach (LinkedReportField lrf in this) {
                    if (sb.Length > 0) { sb.Append("|~|"); }
                    sb.Append(lrf.FromField);
                    sb.Append("|^|");
                    sb.Append(lrf.ToField);
                }
                return sb.ToString();
            }
            set {
                // The setter replaces the whole list, and a blank value leaves it empty.
                Clear();
                if (String.IsNullOrWhiteSpace(value)) {
                    return;
                }
                foreach (string outerStr in Utilities.SplitString(value, "|~|")) {
                    string[] fields = Utilities.SplitString(outerStr, "|^|");
                    // Each piece is expected to split into a from part and a to part, and only the
                    // first two parts are used.
                    this.Add(new LinkedReportField(fields[0], fields[1]));
                }
            }
        }
    }

    //
    // CellLinkedReportField
    //
    public class LinkedReportField {
        public string FromField;
        public string ToField;

        public LinkedReportField(string fromField, string toField) {
            FromField = fromField;
            ToField = toField;
        }
    }
}
