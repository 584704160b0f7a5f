using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    /// <summary>
    /// The report's group filters (keep the row with the minimum or maximum value of a field in
    /// each group), loaded from and saved to the "groupfilter" table of the report schema dataset.
    /// </summary>
    public class ReportGroupFilterCollection : List<GroupFilter>
    {
        private PageInfo pageInfo;

        private const string C_TABLE = "groupfilter";
        private const string C_NAME = "name";
        private const string C_GROUPNAME = "group_name";
        private const string C_OPERATOR = "operator";
        private const string C_IGNOREOTHERGROUPS = "ignore_other_groups";

        /// <summary>Creates an empty collection.</summary>
        public ReportGroupFilterCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Replaces the collection with the rows of the "groupfilter" table; a null dataset or a
        /// missing table gives an empty collection.
        /// </summary>
        public void LoadData(DataSet ds)
        {
            Clear();
            if (ds == null || !ds.Tables.Contains(C_TABLE))
            {
                return;
            }

            DataTable dt = ds.Tables[C_TABLE];
            foreach (DataRow dr in dt.Rows)
            {
                GroupFilter filter = new GroupFilter(pageInfo);
                filter.SaveName = dr[C_NAME].ToString();
                filter.SaveGroupName = dr[C_GROUPNAME].ToString();
                filter.OperatorText = dr[C_OPERATOR].ToString();
                if (dt.Columns.Contains(C_IGNOREOTHERGROUPS) && !string.IsNullOrWhiteSpace(dr[C_IGNOREOTHERGROUPS].ToString()))
                {
                    filter.IgnoreOtherGroups = Convert.ToBoolean(dr[C_IGNOREOTHERGROUPS]);
                }
                Add(filter);
            }
        }

        /// <summary>
        /// Adds one "groupfilter" row per group filter, with names in their id form.
        /// </summary>
        public void SaveData(DataSet ds)
        {
            DataTable dt = ds.Tables[C_TABLE];
            foreach (GroupFilter filter in this)
            {
                DataRow dr = dt.NewRow();
                dr[C_NAME] = filter.SaveName;
                dr[C_GROUPNAME] = filter.SaveGroupName;
                dr[C_OPERATOR] = filter.OperatorText;
                dr[C_IGNOREOTHERGROUPS] = filter.IgnoreOtherGroups;
                dt.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Removes the group filters whose field or group no longer exists in the report, adding
        /// a validation error for each.
        /// </summary>
        public void Validate(bool removeStaleData)
        {
            for (int i = 0; i < Count; i++)
            {
                GroupFilter filter = this[i];
                bool isValid = pageInfo.Report.Entities.EntityColumns.GetColumn(filter.Name, null) != null;

                if (isValid && !filter.IsEntireDataSet)
                {
                    isValid = filter.GroupColumnName == null
                        ? pageInfo.Report.Entities.GetEntity(filter.GroupName, false, true) != null
                        : pageInfo.Report.Entities.EntityColumns.GetColumn(filter.GroupName, null) != null;
                }

                if (!isValid)
                {
                    pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.FilterDataFieldNotFound, filter.Name));
                    RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// True when a group filter groups on the whole named entity.
        /// </summary>
        public bool IsEntityBreak(string entityName)
        {
            foreach (GroupFilter filter in this)
            {
                if (filter.IsEntityBreak(entityName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The group filters as text: filters separated by "|~|", fields by "|^|" in the order
        /// name, operator ("min" or "max"), group name, ignore-other-groups flag. Setting it
        /// replaces the collection; the flag may be left out.
        /// </summary>
        public string DelimitedString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (GroupFilter filter in this)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append("|~|");
                    }
                    sb.Append(filter.Name);
                    sb.Append("|^|").Append(filter.OperatorText);
                    sb.Append("|^|").Append(filter.GroupName);
                    sb.Append("|^|").Append(filter.IgnoreOtherGroups);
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
                    GroupFilter filter = new GroupFilter(pageInfo);
                    filter.Name = fields[0];
                    filter.OperatorText = fields[1];
                    filter.GroupName = fields[2];
                    if (fields.Length > 3 && !string.IsNullOrWhiteSpace(fields[3]))
                    {
                        filter.IgnoreOtherGroups = bool.Parse(fields[3]);
                    }
                    Add(filter);
                }
            }
        }
    }
}
