using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Roles
{
    /// <summary>
    /// A role of the configuration: the General settings it overrides while it is active, and
    /// its security (allowed data objects, row filters and report folders).
    /// </summary>
    public class Role : ConfigObj
    {
        private string id;

        /// <summary>Creates a role that overrides nothing and allows everything.</summary>
        public Role()
        {
            General = new RoleGeneral();
            Security = new RoleSecurity();
        }

        /// <summary>Copies another role; the copy is not static.</summary>
        public Role(Role other)
            : base(other)
        {
            this.id = other.id;
            this.Name = other.Name;
            this.IsActive = other.IsActive;
            this.General = new RoleGeneral(other.General);
            this.Security = new RoleSecurity(other.Security);
        }

        /// <summary>The role id is its identity in the collection.</summary>
        public override string ObjectIdentity
        {
            get { return id; }
        }

        /// <summary>Id of the role.</summary>
        public string Id
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    string oldId = id;
                    id = value;

                    if (oldId != null)
                    {
                        IdentityChangeDelegate?.Invoke(this, oldId);
                    }
                }
            }
        }

        /// <summary>Display name of the role.</summary>
        public string Name { get; set; } = "";

        /// <summary>The role is the one made active when no active role id is set.</summary>
        public bool IsActive { get; set; }

        /// <summary>The General settings the role overrides (null values are not overridden).</summary>
        public RoleGeneral General { get; set; }

        /// <summary>What the role may see.</summary>
        public RoleSecurity Security { get; set; }

        /// <summary>Loads the role from a "role" row and its child rows.</summary>
        public void LoadData(DataRow dr)
        {
            id = dr["id"].ToString();
            Name = Value(dr, "name") ?? "";
            IsActive = Value(dr, "active") != null && Convert.ToBoolean(dr["active"]);
            General.LoadData(dr);
            Security.LoadData(dr);
        }

        /// <summary>Adds a "role" row (and its child rows) to the data set.</summary>
        public void SaveData(DataSet ds)
        {
            DataTable dt = ds.Tables["role"];
            DataRow dr = dt.NewRow();
            dr["id"] = Id;
            dr["name"] = Name;
            dr["active"] = IsActive;
            General.SaveData(dr);
            dt.Rows.Add(dr);
            Security.SaveData(dr);
        }

        /// <summary>Returns a copy of the role.</summary>
        public Role Clone()
        {
            return new Role(this);
        }

        public override string ToString()
        {
            return "Role " + Id;
        }

        internal static string Value(DataRow dr, string column)
        {
            if (!dr.Table.Columns.Contains(column) || dr[column] == DBNull.Value)
            {
                return null;
            }
            return dr[column].ToString();
        }
    }

    /// <summary>
    /// The General settings a role overrides. Each value is null when the role keeps the
    /// configuration's value; the *Str values hold the text of non-string settings.
    /// </summary>
    public class RoleGeneral
    {
        /// <summary>Columns of the "role" row holding the settings, with their properties.</summary>
        private static readonly string[] Columns =
        {
            "reportpath", "dateformat", "timeformat", "datetimeformat", "separatorsymbol", "currencysymbol",
            "decimalsymbol", "servertimezoneoffset", "clienttimezonename", "readfiltervalues", "dbtimeout",
            "showgrid", "showexpressreports", "showadvancedreports", "showcrosstabreports", "showcrosstabwizard",
            "showdashboardreports", "showchainedreports", "allowexpressviewliveedit", "showexpressview",
            "showdashboardnewvisualizationbutton", "showexpressreportsstylingtoolbar", "showexpressreportsthemes",
            "showexpressreportsgrouping", "showexpressreportsformulabutton", "allowreportcustomsqlobjects",
            "showschedulereports", "showschedulereportsmanager", "schedulemanagerviewlevel", "cachevisibilitylevel",
            "showschedulereportsemail", "languagefile"
        };

        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>Creates settings that override nothing.</summary>
        public RoleGeneral()
        {
        }

        /// <summary>Copies other settings.</summary>
        public RoleGeneral(RoleGeneral other)
        {
            foreach (var pair in other.values)
            {
                values.Add(pair.Key, pair.Value);
            }
        }

        private string Get(string column)
        {
            return values.TryGetValue(column, out string value) ? value : null;
        }

        private void Set(string column, string value)
        {
            if (value == null)
            {
                values.Remove(column);
            }
            else
            {
                values[column] = value;
            }
        }

        /// <summary>Report folder of the role.</summary>
        public string ReportPath { get => Get("reportpath"); set => Set("reportpath", value); }
        /// <summary>Date format.</summary>
        public string DateFormat { get => Get("dateformat"); set => Set("dateformat", value); }
        /// <summary>Time format.</summary>
        public string TimeFormat { get => Get("timeformat"); set => Set("timeformat", value); }
        /// <summary>Date and time format.</summary>
        public string DateTimeFormat { get => Get("datetimeformat"); set => Set("datetimeformat", value); }
        /// <summary>Thousands separator.</summary>
        public string SeparatorSymbol { get => Get("separatorsymbol"); set => Set("separatorsymbol", value); }
        /// <summary>Currency symbol.</summary>
        public string CurrencySymbol { get => Get("currencysymbol"); set => Set("currencysymbol", value); }
        /// <summary>Decimal symbol.</summary>
        public string DecimalSymbol { get => Get("decimalsymbol"); set => Set("decimalsymbol", value); }
        /// <summary>Server time zone offset in hours, as text.</summary>
        public string ServerTimeZoneOffsetStr { get => Get("servertimezoneoffset"); set => Set("servertimezoneoffset", value); }

        /// <summary>Server time zone offset in hours; null when not set or empty.</summary>
        public decimal? ServerTimeZoneOffset
        {
            get
            {
                string s = ServerTimeZoneOffsetStr;
                return string.IsNullOrWhiteSpace(s) ? (decimal?)null : decimal.Parse(s, PageInfo.InternalCulture);
            }
            set { ServerTimeZoneOffsetStr = value.HasValue ? value.Value.ToString(PageInfo.InternalCulture) : null; }
        }

        /// <summary>Client time zone name.</summary>
        public string ClientTimeZoneName { get => Get("clienttimezonename"); set => Set("clienttimezonename", value); }
        /// <summary>Read filter values (bool text).</summary>
        public string ReadFilterValuesStr { get => Get("readfiltervalues"); set => Set("readfiltervalues", value); }
        /// <summary>Database timeout (int text).</summary>
        public string DbTimeoutStr { get => Get("dbtimeout"); set => Set("dbtimeout", value); }
        /// <summary>Show the grid (bool text).</summary>
        public string ShowGridStr { get => Get("showgrid"); set => Set("showgrid", value); }
        /// <summary>Show express reports (bool text).</summary>
        public string ShowExpressReportsStr { get => Get("showexpressreports"); set => Set("showexpressreports", value); }
        /// <summary>Show advanced reports (bool text).</summary>
        public string ShowAdvancedReportsStr { get => Get("showadvancedreports"); set => Set("showadvancedreports", value); }
        /// <summary>Show crosstab reports (bool text).</summary>
        public string ShowCrosstabReportsStr { get => Get("showcrosstabreports"); set => Set("showcrosstabreports", value); }
        /// <summary>Show the crosstab wizard (bool text).</summary>
        public string ShowCrosstabWizardStr { get => Get("showcrosstabwizard"); set => Set("showcrosstabwizard", value); }
        /// <summary>Show dashboard reports (bool text).</summary>
        public string ShowDashboardReportsStr { get => Get("showdashboardreports"); set => Set("showdashboardreports", value); }
        /// <summary>Show chained reports (bool text).</summary>
        public string ShowChainedReportsStr { get => Get("showchainedreports"); set => Set("showchainedreports", value); }
        /// <summary>Allow live edit of express views (bool text).</summary>
        public string AllowExpressViewLiveEditStr { get => Get("allowexpressviewliveedit"); set => Set("allowexpressviewliveedit", value); }
        /// <summary>Show express views (bool text).</summary>
        public string ShowExpressViewStr { get => Get("showexpressview"); set => Set("showexpressview", value); }
        /// <summary>Show the dashboard's new visualization button (bool text).</summary>
        public string ShowDashboardNewVisualizationButtonStr { get => Get("showdashboardnewvisualizationbutton"); set => Set("showdashboardnewvisualizationbutton", value); }
        /// <summary>Show the express report styling toolbar (bool text).</summary>
        public string ShowExpressReportsStylingToolbarStr { get => Get("showexpressreportsstylingtoolbar"); set => Set("showexpressreportsstylingtoolbar", value); }
        /// <summary>Show express report themes (bool text).</summary>
        public string ShowExpressReportsThemesStr { get => Get("showexpressreportsthemes"); set => Set("showexpressreportsthemes", value); }
        /// <summary>Show express report grouping (bool text).</summary>
        public string ShowExpressReportsGroupingStr { get => Get("showexpressreportsgrouping"); set => Set("showexpressreportsgrouping", value); }
        /// <summary>Show the express report formula button (bool text).</summary>
        public string ShowExpressReportsFormulaButtonStr { get => Get("showexpressreportsformulabutton"); set => Set("showexpressreportsformulabutton", value); }
        /// <summary>Allow custom SQL objects in reports (bool text).</summary>
        public string AllowReportCustomSQLObjectsStr { get => Get("allowreportcustomsqlobjects"); set => Set("allowreportcustomsqlobjects", value); }
        /// <summary>Show scheduled reports (bool text).</summary>
        public string ShowScheduleReportsStr { get => Get("showschedulereports"); set => Set("showschedulereports", value); }
        /// <summary>Show the schedule manager (bool text).</summary>
        public string ShowScheduleReportsManagerStr { get => Get("showschedulereportsmanager"); set => Set("showschedulereportsmanager", value); }
        /// <summary>Schedule manager view level (enum text).</summary>
        public string ScheduleManagerViewLevelStr { get => Get("schedulemanagerviewlevel"); set => Set("schedulemanagerviewlevel", value); }
        /// <summary>Cache visibility level (enum text).</summary>
        public string CacheVisibilityLevelStr { get => Get("cachevisibilitylevel"); set => Set("cachevisibilitylevel", value); }
        /// <summary>Show scheduled report e-mail (bool text).</summary>
        public string ShowScheduleReportsEmailStr { get => Get("showschedulereportsemail"); set => Set("showschedulereportsemail", value); }
        /// <summary>Language file.</summary>
        public string LanguageFile { get => Get("languagefile"); set => Set("languagefile", value); }

        /// <summary>Reads the settings from the columns of a "role" row.</summary>
        public void LoadData(DataRow dr)
        {
            values.Clear();
            foreach (string column in Columns)
            {
                Set(column, Role.Value(dr, column));
            }
        }

        /// <summary>Writes the settings into the columns of a "role" row.</summary>
        public void SaveData(DataRow dr)
        {
            foreach (var pair in values)
            {
                dr[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// What a role may see: data objects, row filters per data object and report folders.
    /// </summary>
    public class RoleSecurity
    {
        /// <summary>Creates security that allows everything.</summary>
        public RoleSecurity()
        {
        }

        /// <summary>Copies other security.</summary>
        public RoleSecurity(RoleSecurity other)
        {
            IncludeReportCustomSQLObjects = other.IncludeReportCustomSQLObjects;
            DataObjects = new DataObjectCollection(other.DataObjects);
            DataObjectRows = new DataObjectRowCollection(other.DataObjectRows);
            Folders = new RoleFolderCollection(other.Folders);
        }

        /// <summary>Custom SQL objects of reports are allowed.</summary>
        public bool IncludeReportCustomSQLObjects { get; set; }

        /// <summary>The data objects allowed.</summary>
        public DataObjectCollection DataObjects { get; set; } = new DataObjectCollection();

        /// <summary>The row filters per data object.</summary>
        public DataObjectRowCollection DataObjectRows { get; set; } = new DataObjectRowCollection();

        /// <summary>The report folders allowed.</summary>
        public RoleFolderCollection Folders { get; set; } = new RoleFolderCollection();

        /// <summary>Loads the security from a "role" row and its child rows.</summary>
        public void LoadData(DataRow dr)
        {
            string customSql = Role.Value(dr, "include_report_custom_sql");
            IncludeReportCustomSQLObjects = customSql != null && Convert.ToBoolean(customSql);

            DataObjects = new DataObjectCollection();
            DataObjects.LoadData(dr.GetChildRows("role_dataobjects"));

            DataObjectRows = new DataObjectRowCollection();
            foreach (DataRow rowDr in dr.GetChildRows("role_dataobjectrow"))
            {
                var dataObjectRow = new DataObjectRow();
                dataObjectRow.LoadData(rowDr);
                DataObjectRows.Add(dataObjectRow);
            }

            Folders = new RoleFolderCollection();
            Folders.LoadData(dr);
        }

        /// <summary>Writes the security into a "role" row (already added) and its child rows.</summary>
        public void SaveData(DataRow dr)
        {
            dr["include_report_custom_sql"] = IncludeReportCustomSQLObjects;
            DataObjects.SaveData(dr);
            foreach (DataObjectRow dataObjectRow in DataObjectRows)
            {
                dataObjectRow.SaveData(dr);
            }
            Folders.SaveData(dr);
        }
    }

    /// <summary>
    /// The row filters of a role, one per data object.
    /// </summary>
    public class DataObjectRowCollection : List<DataObjectRow>
    {
        /// <summary>Creates an empty collection.</summary>
        public DataObjectRowCollection()
        {
        }

        /// <summary>Copies another collection.</summary>
        public DataObjectRowCollection(DataObjectRowCollection other)
        {
            foreach (DataObjectRow row in other)
            {
                Add(new DataObjectRow(row));
            }
        }

        /// <summary>Returns the filter of the data object with the given database name, or null.</summary>
        public DataObjectRow GetDataObjectRow(string dbName)
        {
            return Find(r => string.Equals(r.DbName, dbName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Returns the filter of the data object with the given entity id, or null.</summary>
        public DataObjectRow GetDataObjectRowByEntityId(string entityId)
        {
            return Find(r => r.ObjectName == entityId);
        }
    }
}
