/*
 * Holds one cell's linked-report settings and moves them between DataRows, the UI's JSON and
 * report validation. The row-based constructor reads the name, UDF data, condition and the child
 * "cell_linked_field" rows, while GetObject fills an empty instance from client JSON. SaveData
 * writes the same values back, and Validate hands field checks to CellLinkedReportFields. The
 * PageInfo passed in is shared with the field collection, which needs it to map stored field ids
 * to mnemonics and back.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports {
    /// <summary>
    /// Encapsulates cell link report data from cell_linked_report, cell_linked_report_field tables.
    /// Also gets and serialzes json for all UI_ContextMenuCellLinkedReport functions.
    /// </summary>
    public class CellLinkedReportData {
        /// <summary>
        /// Get-only, and both constructors create it, so callers never see null and can count or
        /// iterate it directly.
        /// </summary>
        public CellLinkedReportFields LinkedReportFields { get; }

        [ScriptIgnore]
        private PageInfo pageInfo;

        public string LinkedReportName { get; set; } = "";
        public string LinkedReportUdfData { get; set; } = "";
        public string LinkedReportCondition { get; set; } = "";
        public string ExecuteLinkedReportCondition { get; set; } = "";

        //
        // constructor
        //
        public CellLinkedReportData(PageInfo pageInfo) {
            this.pageInfo = pageInfo;
            this.LinkedReportFields = new CellLinkedReportFields(pageInfo);
        }

        /// <summary>
        /// cellDr must belong to a DataSet with a "cell_linked_field" relation, because its child
        /// rows become the field list.
        /// </summary>
        public CellLinkedReportData(PageInfo pageInfo, DataRow cellDr) {
            this.pageInfo = pageInfo;
            this.LinkedReportName = cellDr["linked_report"].ToString();
            this.LinkedReportUdfData = cellDr["linked_udf"].ToString();
            this.LinkedReportCondition = cellDr["linked_condition"].ToString();
            this.LinkedReportFields = new CellLinkedReportFields(
                pageInfo,
                cellDr.GetChildRows("cell_linked_field"));
        }

        //
        // Save data
        //
        public void SaveData(DataRow parentDr, DataTable linkedFieldDt) {
            // A blank LinkedReportName means there is no link, so nothing is written, not even the
            // field rows.
            if (this.HasData) {
                parentDr["linked_report"] = this.LinkedReportName;
                // Blank UDF data or a blank condition leaves the column's existing value in place
                // instead of writing an empty string.
                if (!String.IsNullOrWhiteSpace(this.LinkedReportUdfData))
                    parentDr["linked_udf"] = this.LinkedReportUdfData;
                if (!String.IsNullOrWhiteSpace(this.LinkedReportCondition))
                    parentDr["linked_condition"] = this.LinkedReportCondition;

                this.LinkedReportFields.SaveData(parentDr, linkedFieldDt);
            }
        }

        //
        // Validate
        //
        public void Validate(bool removeStaleData) {
            this.LinkedReportFields.Validate(removeStaleData);
        }

        [ScriptIgnore]
        public bool HasData => !String.IsNullOrWhiteSpace(LinkedReportName);

        [ScriptIgnore]
        public bool HasLinkedReportCondition => !String.IsNullOrWhiteSpace(LinkedReportCondition);

        [ScriptIgnore]
        public bool HasSpecficFields => LinkedReportFields.Count>0;

        [ScriptIgnore]
        public string UIString => Json.Serialize(this, false, Json.Encoding.HtmlAttribute);

        /// <summary>
        /// A blank payload gives an empty link. The JSON never carries a pageInfo, so its values
        /// fill an object built with the one passed in.
        /// </summary>
        public static CellLinkedReportData GetObject(PageInfo pageInfo, string jsonData) {
            CellLinkedReportData data = new CellLinkedReportData(pageInfo);
            // Whitespace-only JSON is treated like no JSON and returns the empty object built
            // above.
            if (!String.IsNullOrWhiteSpace(jsonData))
                JsonConvert.PopulateObject(Json.Deserialize(jsonData, typeof(JObject)).ToString(), data);
            return data;
        }
    }
}
