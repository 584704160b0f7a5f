/*
 * Builds EtlJobObjects from the rows of a DataTable, finds them by name, and writes them back as
 * new rows of the "etl" table in a DataSet. Optional columns get fallbacks on load: name falls
 * back to id, JobId stays Guid.Empty, ScheduleInfo stays null and ClearExistingData defaults to
 * true. SaveData writes every one of these columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Scheduler;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Collection of EtlJobObjects.
    /// </summary>
    public class EtlJobObjectCollection : List<EtlJobObject>
    {
        private PageInfo pageInfo;
        private DataTable dt;

        /// <summary>
        /// Constructor.
        /// </summary>
        public EtlJobObjectCollection(PageInfo pageInfo, DataTable dt)
        {
            this.pageInfo = pageInfo;
            this.dt = dt;

            Clear();

            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    EtlJobObject o = new EtlJobObject(pageInfo);
                    // Tables without a name column use the id value as the job name.
                    if (dt.Columns.Contains("name"))
                    {
                        o.Name = row["name"].ToString();
                    }
                    else
                    {
                        o.Name = row["id"].ToString();
                    }
                    o.DataSourceId = Convert.ToInt32(row["datasource_id"]);
                    o.ObjectName = row["object_name"].ToString();
                    o.ReportName = row["report_name"].ToString();
                    // A missing or blank job_id leaves JobId at Guid.Empty. The all-zero string
                    // that SaveData writes for Guid.Empty parses back to Guid.Empty, so both cases
                    // load the same way.
                    if (dt.Columns.Contains("job_id") && !string.IsNullOrWhiteSpace(row["job_id"].ToString()))
                        o.JobId = new Guid(row["job_id"].ToString());
                    if (dt.Columns.Contains("schedule_info") && row["schedule_info"] != DBNull.Value)
                    {
                        var scheduleInfo = new ReportSchedule(this.pageInfo);
                        // Each stored schedule is parsed through its own ReportSchedule, and only
                        // its ScheduleInfo is kept.
                        scheduleInfo.LoadXml((string)row["schedule_info"]);
                        o.ScheduleInfo = scheduleInfo.ScheduleInfo;
                    }
                    o.IsEnabled = Convert.ToBoolean(row["enabled"]);
                    // Set to true first, so a table without the clear_existing_data column loads
                    // every job with ClearExistingData set to true.
                    o.ClearExistingData = true;
                    if (dt.Columns.Contains("clear_existing_data"))
                        o.ClearExistingData = Convert.ToBoolean(row["clear_existing_data"]);
                    Add(o);
                }
            }
        }

        /// <summary>
        /// Retrieves EtlJobObject from list by ETL name.
        /// </summary>
        /// <param name="id">ETL name.</param>
        /// <returns>EtlJobObject or null if list is empty or ETL is not found.</returns>
        public EtlJobObject GetItem(string id)
        {
            // Linear search comparing Name with ordinal, case-sensitive equality. With duplicate
            // names the first added job wins.
            foreach (EtlJobObject o in this)
            {
                if (o.Name == id)
                    return o;
            }

            return null;
        }

        /// <summary>
        /// Saves and coverts the collection to a DataSet object for storage.
        /// </summary>
        /// <param name="ds">ÐataSet to save collection into.</param>
        public void SaveData(DataSet ds)
        {
            // The DataSet must already contain an "etl" table. The clear_existing_data column is
            // added only when that table lacks it.
            DataTable dt = ds.Tables["etl"];
            if (!dt.Columns.Contains("clear_existing_data"))
                dt.Columns.Add("clear_existing_data", typeof(bool));
            foreach (EtlJobObject o in this)
            {
                // Rows are appended, one per job in list order. Rows already in the table are not
                // removed here.
                DataRow row = dt.NewRow();
                row["name"] = o.Name;
                row["datasource_id"] = o.DataSourceId;
                row["object_name"] = o.ObjectName;
                row["report_name"] = o.ReportName;
                // Every job gets a job_id, and an unscheduled one gets the all-zero Guid string.
                row["job_id"] = o.JobId.ToString();
                // A job without a ScheduleInfo is saved without schedule_info, as loading reads it.
                if (o.ScheduleInfo != null)
                    row["schedule_info"] = o.ScheduleInfo.GetXml();
                row["enabled"] = o.IsEnabled;
                row["clear_existing_data"] = o.ClearExistingData;
                dt.Rows.Add(row);
            }
        }
    }
}
