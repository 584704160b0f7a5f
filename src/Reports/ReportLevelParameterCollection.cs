/*
 * Holds report-level parameters and loads them from, and saves them to, the "parameter" table of a
 * report DataSet. Validate drops any whose id is already in the setup parameter pool.
 * GetParameters then merges the remaining ones into a report's parameter collection without
 * replacing entries already there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports {
    /// <summary>
    /// A collection of report-level parameters - some might not be save-able until the
    /// report XML is completely loaded. These are not delcared in the parameter pool,
    /// but they may override existing params.
    /// </summary>
    public class ReportLevelParameterCollection : List<Parameter> {
        public ReportLevelParameterCollection() { }

        public void SaveData(DataSet ds) {
            DataTable parameterDt = ds.Tables["parameter"];
            foreach (Parameter param in this) {
                DataRow dr = parameterDt.NewRow();
                dr["id"] = param.Id;
                dr["data_type"] = param.DataTypeStr;
                dr["value"] = param.SaveValue;
                dr["prompt_flag"] = param.Prompt;
                dr["prompt_text"] = param.PromptText;
                parameterDt.Rows.Add(dr);
            }
        }


        /// <summary>
        /// A null DataSet keeps the current items, while a DataSet without a "parameter" table
        /// leaves the collection empty.
        /// </summary>
        public void LoadData(DataSet ds) {
            if (ds == null) return;
            Clear();
            DataTable parameterDt = ds.Tables["parameter"];
            if (parameterDt != null)
                foreach (DataRow dr in parameterDt.Rows) {
                    Parameter param = new Parameter();
                    param.Id = dr["id"].ToString();
                    param.DataTypeStr = dr["data_type"].ToString();
                    param.Value = dr["value"].ToString();
                    // prompt_flag must hold a value Convert.ToBoolean accepts, such as a bool or
                    // the string "True".
                    param.Prompt = Convert.ToBoolean(dr["prompt_flag"]);
                    param.PromptText = dr["prompt_text"].ToString();
                    param.IsHidden = false;
                    this.Add(param);
                }
        }

        //
        // Validate
        //
        public void Validate(PageInfo pageInfo) {
            // Walking backward lets RemoveAt drop item i without shifting the unvisited items at
            // lower indexes.
            for (int i=Count-1; i>=0; i--)
                if (pageInfo.SetupData.Parameters.GetParameter(this[i].Id, false)!=null) {
                    pageInfo.Report.ValidationErrors.Add(
                        new ReportValidationError(
                            ReportValidationErrorType.ReportParameterNameUsed, this[i].Id));
                    RemoveAt(i);
            }
        }

        /// <summary>
        /// For example, if parameters already holds "Region", a report-level "Region" is skipped
        /// and the existing one stays.
        /// </summary>
        public void GetParameters(ReportParameterCollection parameters) {
            foreach (Parameter p in this)
                if (parameters.GetParameter(p.Id, false) == null)
                    parameters.Add(p);
        }
    }
}
