using System.Collections.Generic;
using System.Data;
using System.Text;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The parameters a report runs with: copies of the setup parameters its parts use, with the
    /// values given for this execution.
    /// </summary>
    public class ReportParameterCollection : ParameterCollection
    {
        /// <summary>Creates a collection that holds only the internal page number.</summary>
        public ReportParameterCollection(PageInfo pageInfo) : base()
        {
        }

        /// <summary>
        /// Adds a copy of the setup parameter with this id (a ".value" or ".displayValue" suffix
        /// is allowed). Ids already present, and ids that are not setup parameters, are skipped.
        /// </summary>
        public void Add(string paramId)
        {
            Parameter setupParameter = FindSetupParameter(paramId);
            if (setupParameter != null && RetrieveParameter(setupParameter.Id) == null)
            {
                Add(new Parameter(setupParameter));
            }
        }

        /// <summary>
        /// Adds the setup parameters that the values and dropdown queries of the parameters
        /// already here refer to, and so on until none is missing.
        /// </summary>
        public void AddDependentParameters()
        {
            List<Parameter> toCheck = ToList();
            for (int i = 0; i < toCheck.Count; i++)
            {
                Parameter parameter = toCheck[i];
                foreach (string text in new[] { parameter.SaveValue, parameter.DropdownSqlStmt, parameter.StoredProcParams })
                {
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }

                    foreach (string paramId in pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(text))
                    {
                        Parameter setupParameter = FindSetupParameter(paramId);
                        if (setupParameter != null && RetrieveParameter(setupParameter.Id) == null)
                        {
                            toCheck.Add(Add(new Parameter(setupParameter)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the values (and display values) of the given parameters for the parameters of
        /// the same id here. With addMissing set, given parameters this collection lacks are
        /// added as copies; internal parameters are left alone.
        /// </summary>
        public void SetFromCollection(ParameterCollection parameters, bool addMissing)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (Parameter given in parameters)
            {
                if (given.IsInternal)
                {
                    continue;
                }

                Parameter parameter = RetrieveParameter(given.Id);
                if (parameter == null)
                {
                    if (addMissing)
                    {
                        Add(new Parameter(given));
                    }
                }
                else if (!parameter.IsInternal)
                {
                    parameter.Value = given.SaveValue;
                    parameter.DisplayValue = given.SaveDisplayValue;
                }
            }
        }

        /// <summary>
        /// The parameters that are not internal, as text: parameters separated by "|~|", fields by
        /// "|^|" in the order id, value, display value, data type, hidden flag. Setting it
        /// replaces the collection; an empty display value reads back as none.
        /// </summary>
        public string ExecDelimitedString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (Parameter parameter in this)
                {
                    if (parameter.IsInternal)
                    {
                        continue;
                    }
                    if (sb.Length > 0)
                    {
                        sb.Append("|~|");
                    }
                    sb.Append(parameter.Id);
                    sb.Append("|^|").Append(parameter.SaveValue);
                    sb.Append("|^|").Append(parameter.SaveDisplayValue);
                    sb.Append("|^|").Append(parameter.DataTypeStr);
                    sb.Append("|^|").Append(parameter.IsHidden);
                }
                return sb.ToString();
            }
            set
            {
                Clear();
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                foreach (string item in Utilities.SplitString(value, "|~|"))
                {
                    string[] fields = Utilities.SplitString(item, "|^|");
                    string displayValue = fields.Length > 2 && fields[2] != "" ? fields[2] : null;
                    bool isHidden = fields.Length > 4 && bool.Parse(fields[4]);
                    Parameter parameter = new Parameter(fields[0], fields[1], false, isHidden, displayValue);
                    if (fields.Length > 3 && fields[3] != "")
                    {
                        parameter.DataTypeStr = fields[3];
                    }
                    AddOrReplace(parameter);
                }
            }
        }

        /// <summary>
        /// The parameters that are not internal in the "parameter" and "parameter_dropdown" tables
        /// of a new report schema dataset, as LoadData reads them back.
        /// </summary>
        public DataSet GetData()
        {
            DataSet ds = Report.GetReportSchema();
            DataTable dataTable = ds.Tables["parameter"];
            DataTable dropdownTable = ds.Tables["parameter_dropdown"];

            foreach (Parameter parameter in this)
            {
                if (parameter.IsInternal)
                {
                    continue;
                }

                DataRow newRow = dataTable.NewRow();
                dataTable.Rows.Add(newRow);
                newRow["id"] = parameter.Id;
                newRow["value"] = parameter.SaveValue;
                newRow["hidden"] = parameter.IsHidden;
                newRow["data_type"] = parameter.DataTypeStr;
                newRow["prompt_text"] = parameter.PromptText;

                // The display value is only read back from the dropdown row.
                if (parameter.HasDropdownData || parameter.HasDisplayValue)
                {
                    DataRow ddRow = dropdownTable.NewRow();
                    dropdownTable.Rows.Add(ddRow);
                    ddRow["datasource_id"] = parameter.DropdownDataSourceId;
                    ddRow["db_name"] = parameter.DropdownDbName;
                    ddRow["sql_stmt"] = parameter.DropdownSqlStmt;
                    ddRow["object_type"] = parameter.DropdownObjectType;
                    ddRow["schema"] = string.IsNullOrWhiteSpace(parameter.DropdownSchemaName) ? null : parameter.DropdownSchemaName;
                    ddRow["value_field"] = parameter.DropdownValueField;
                    ddRow["display_value_field"] = parameter.DropdownDisplayValueField;
                    ddRow["display_data_type"] = parameter.DisplayDataTypeStr;
                    ddRow["display_value"] = parameter.HasDisplayValue ? parameter.SaveDisplayValue : null;
                    ddRow["sp_params"] = parameter.StoredProcParams;
                    ddRow.SetParentRow(newRow);
                }
            }

            return ds;
        }

        /// <summary>
        /// The setup parameter with this id, looked up in the setup collection itself only.
        /// </summary>
        private Parameter FindSetupParameter(string paramId)
        {
            string id = paramId;
            string[] arr = paramId.Split('.');
            if (arr.Length > 1)
            {
                switch (arr[arr.Length - 1].ToLower())
                {
                    case "value":
                        id = paramId.Substring(0, paramId.Length - 6);
                        break;
                    case "displayvalue":
                        id = paramId.Substring(0, paramId.Length - 13);
                        break;
                }
            }

            foreach (Parameter parameter in pageInfo.SetupData.Parameters)
            {
                if (parameter.Id == id)
                {
                    return parameter;
                }
            }
            return null;
        }
    }
}
