/*
 * Holds a report page's widgets as a list tied to one PageInfo, which gives access to the report
 * during validation and is wrapped in a new SessionInfo for each widget loaded. Widgets come in
 * through LoadData, which rebuilds the list from a DataSet, or through LoadFromParcels, and
 * SaveData writes each one back through WidgetFactory. Validate checks every widget against the
 * report's cells and can drop those without one, while SetExecutionReady clears each widget's
 * data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Reports
{
    public class ReportWidgetCollection : List<QuaneVo.Api.Widgets.Widget>
    {
        PageInfo pageInfo;

        public ReportWidgetCollection(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        public void Validate(bool removeStaleData)
        {
            // Removals are gathered first and applied after the loop, because removing from a List
            // while a foreach is enumerating it throws InvalidOperationException.
            var widgetsToRemove = new List<QuaneVo.Api.Widgets.Widget>();
            foreach (var widget in this)
            {
                var cell = pageInfo.Report.Cells.GetCellByWidgetId(widget.Id);
                if (cell == null)
                {
                    // An error is recorded for every widget with no matching cell, whether or not
                    // removeStaleData is set, so a kept widget is still reported.
                    pageInfo.Report.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ChartCellIdNotFound, new string[0]));
                    if (removeStaleData)
                    {
                        widgetsToRemove.Add(widget);
                    }
                }
            }
            foreach (var widget in widgetsToRemove)
            {
                this.Remove(widget);
            }
        }

        public void GetParameters(ReportParameterCollection parameters)
        {
            foreach (var widget in this)
            {
                widget.GetParameters(parameters);
            }
        }

        public QuaneVo.Api.Widgets.Widget GetById(int id)
        {
            // An id of -1 returns null without scanning; otherwise the first widget with a
            // matching Id wins, so later duplicates are never returned.
            if (id == -1)
            {
                return null;
            }
            foreach (var widget in this)
            {
                if (widget.Id == id)
                {
                    return widget;
                }
            }
            return null;
        }

        public QuaneVo.Api.Widgets.Widget GetByIndex(int index)
        {
            // An index outside 0 to Count-1 yields null rather than the
            // ArgumentOutOfRangeException the list indexer would throw.
            if (index < 0 || index >= this.Count)
            {
                return null;
            }
            return this[index];
        }

        public void LoadData(DataSet ds)
        {
            if (ds == null)
            {
                return;
            }
            // The list is cleared only once ds is known to be non-null, so a null DataSet leaves
            // the current widgets untouched.
            this.Clear();
            DataTable table = ds.Tables["widget"];
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    // The type key is read from built_in_type when that column exists, otherwise
                    // from name; if neither exists, the first row throws before anything is added.
                    if (table.Columns.Contains("built_in_type"))
                    {
                        this.Add(QuaneVo.Api.Widgets.WidgetFactory.LoadFromDataRow(row, new SessionInfo(pageInfo), row["built_in_type"].ToString()));
                    }
                    else
                    {
                        if (!table.Columns.Contains("name"))
                        {
                            throw new Exception("Cannot load widget: missing <name> element");
                        }
                        this.Add(QuaneVo.Api.Widgets.WidgetFactory.LoadFromDataRow(row, new SessionInfo(pageInfo), row["name"].ToString()));
                    }
                }
            }
            else
            {
                // Without a widget table, chart rows and then map rows are loaded with fixed
                // types, so all charts come before all maps in the list.
                DataTable charts = ds.Tables["chart"];
                DataTable maps = ds.Tables["map"];
                if (charts != null)
                {
                    foreach (DataRow row in charts.Rows)
                    {
                        this.Add(QuaneVo.Api.Widgets.WidgetFactory.LoadFromDataRow(row, new SessionInfo(pageInfo), BuiltInWidgetType.Chart.ToString()));
                    }
                }
                if (maps != null)
                {
                    foreach (DataRow row in maps.Rows)
                    {
                        this.Add(QuaneVo.Api.Widgets.WidgetFactory.LoadFromDataRow(row, new SessionInfo(pageInfo), BuiltInWidgetType.Map.ToString()));
                    }
                }
            }
        }

        public void SaveData(DataSet ds)
        {
            foreach (Widget widget in this)
            {
                // The widget's Name is passed to WidgetFactory as the key for writing it into ds.
                QuaneVo.Api.Widgets.WidgetFactory.SaveToDataRow(pageInfo, widget, ds, widget.Name);
            }
        }

        public void SetExecutionReady()
        {
            foreach (Widget widget in this)
            {
                widget.ClearData();
            }
        }

        public static ReportWidgetCollection LoadFromParcels(WidgetParcel[] widgetParcels, PageInfo pageInfo)
        {
            ReportWidgetCollection widgets = new ReportWidgetCollection(pageInfo);
            foreach (var wp in widgetParcels)
            {
                // Each parcel's name is used as the type key, and each widget gets its own
                // SessionInfo built from the shared pageInfo.
                widgets.Add(Widgets.WidgetFactory.LoadFromWidgetParcel(new SessionInfo(pageInfo), wp.name, wp));
            }
            return widgets;
        }
    }
}
