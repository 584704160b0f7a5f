/*
 * Holds the JSON metadata saved beside an exported HTML report, together with the types it nests:
 * linked report entries, dynamic filters and their values. The exporter fills a MetaData, and
 * Render writes it as UTF-8 JSON to the package's meta file name. The string constructor rebuilds
 * it from that JSON by copying each field from a temporary deserialized instance. LinkedReports
 * hands out list indices that cells embed in their click handlers, and DynamicFilterValue defines
 * the ordering that keeps filter value lists sorted.
 */
using System;
using System.Collections.Generic;
using System.Web;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;
using QuaneVo.Api.Reports;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using QuaneVo.Api.Execute;
using QuaneVo.Api;
using Newtonsoft.Json;

namespace QuaneVo.Api.Export
{
    public partial class HtmlExporter
    {
        public class MetaData
        {

            public bool HasData = false;
            public bool HasCollapsibleRows = false;
            public bool IsResumable = false;
            public LinkedReports LinkedReports = new LinkedReports();
            public DynamicFilters DynamicFilters = new DynamicFilters();
            public string Style = "";

            public MetaData()
            {
            }
            /// <summary>
            /// Deserializes into a second instance and copies its fields, because a constructor
            /// cannot replace this. A field added to the class must also be copied here, or it is
            /// lost on reload.
            /// </summary>
            public MetaData(string jsonData)
            {
                MetaData md = (MetaData)JsonConvert.DeserializeObject(jsonData, typeof(MetaData));

                LinkedReports = md.LinkedReports;
                DynamicFilters = md.DynamicFilters;

                HasData = md.HasData;
                HasCollapsibleRows = md.HasCollapsibleRows;
                IsResumable = md.IsResumable;

                Style = md.Style;

                md = null;
            }

            /// <summary>
            /// The three overloads write identical JSON; they differ only in the package type that
            /// supplies metaFn.
            /// </summary>
            public void Render(HtmlExportPackage exportPackage)
            {
                File.WriteAllText(exportPackage.metaFn, Json.Serialize(this, false, Json.Encoding.None), Encoding.UTF8);
            }

            public void Render(JsonExportPackage exportPackage)
            {
                File.WriteAllText(exportPackage.metaFn, Json.Serialize(this, false, Json.Encoding.None), Encoding.UTF8);
            }
            public void Render(EmptyExportPackage exportPackage)
            {
                File.WriteAllText(exportPackage.metaFn, Json.Serialize(this, false, Json.Encoding.None), Encoding.UTF8);
            }
        }

        public class LinkedReports : List<LinkedReport>
        {
            /// <summary>
            /// Reuses the entry with the same report name, field names and UDF data and returns its
            /// index. Otherwise it appends a new entry and returns the new last index, so an index
            /// stays valid once handed out.
            /// </summary>
            public int AddLinkedReport(PageInfo pageInfo, string reportName, string fieldNames, string udfData)
            {
                foreach (var item in this)
                {
                    if (reportName == item.ReportName &&
                        fieldNames == item.FieldNames &&
                        udfData == item.UdfData)
                    {
                        return IndexOf(item);
                    }
                }
                Add(new LinkedReport(pageInfo, reportName, fieldNames, udfData));
                return Count - 1;
            }
        }
        public class LinkedReport
        {
            public string ReportName;
            public string FieldNames;
            public string UdfData;
            public wrReportType? ReportType;

            public LinkedReport(PageInfo pageInfo, string reportName, string fieldNames, string udfData)
            {
                ReportName = reportName;
                FieldNames = fieldNames;
                UdfData = udfData;

                // A null pageInfo falls back to the cached page info.
                if (pageInfo == null)
                {
                    pageInfo = PageInfoCache.GetPageInfo(true);
                }


                // The factory's Active report is saved here and restored after the lookup, so
                // loading the linked report leaves the active report as it was.
                Report currentReport = pageInfo.ReportObjectFactory.Active as Report;
                // With remote execution active, ReportType stays null; otherwise it is set only
                // when the repository load returns a report.
                if (pageInfo.SetupData.IsExecuteRemotelyActive)
                {
                    ReportType = null;
                }
                else
                {
                    ReportObject parentReport = pageInfo.ReportObjectFactory.LoadFromRepository(reportName, udfData, false);
                    if (parentReport != null)
                    {
                        ReportType = parentReport.ReportType;
                    }
                }
                pageInfo.ReportObjectFactory.Active = currentReport;
            }
        }

        public class DynamicFilters : List<DynamicFilter>
        {
        }
        public class DynamicFilter
        {
            public string FilterId;
            public string[] SelectedValues;
            public List<DynamicFilterValue> Values = new List<DynamicFilterValue>();

            public DynamicFilter(string filterId)
            {
                FilterId = filterId;
            }

        }
        public class DynamicFilterValue : IComparable<DynamicFilterValue>
        {
            public string Text;
            public string Value;
            public string RawText;
            public string FormatType = "Number";

            /// <summary>
            /// Compares by this value's FormatType only, and a null argument sorts before this
            /// value. "Number" compares parsed decimals, so "9" sorts before "10", unlike plain
            /// string order, and "Date" compares parsed dates. Either falls back to string
            /// comparison when one side fails to parse.
            /// </summary>
            public int CompareTo(DynamicFilterValue value)
            {
                if (value == null)
                {
                    return 1;
                }

                switch (this.FormatType)
                {
                    case "General":
                        // Text with a leading zero followed by a digit, such as "007", is kept out
                        // of the numeric comparison and is compared as a date or as text.
                        var octalNotation = new Regex("^[+-]?0[^\\D]");

                        decimal d1, d2;
                        if (decimal.TryParse(this.RawText, out d1) && decimal.TryParse(value.RawText, out d2) 
                            && !octalNotation.IsMatch(this.RawText) && !octalNotation.IsMatch(value.RawText))
                        {
                            return d1.CompareTo(d2);
                        }

                        DateTime dateTime1, dateTime2;
                        if (DateTime.TryParse(RawText, out dateTime1) && DateTime.TryParse(value.RawText, out dateTime2))
                        {
                            return dateTime1.CompareTo(dateTime2);
                        }
                        break;
                    case "Number":
                        decimal decimalValue1, decimalValue2;
                        if (!decimal.TryParse(this.RawText, out decimalValue1) || !decimal.TryParse(value.RawText, out decimalValue2))
                        {
                            break;
                        }
                        return decimalValue1.CompareTo(decimalValue2);
                    case "Date":
                        DateTime dateTime1Value, dateTime2Value;
                        if (!DateTime.TryParse(RawText, out dateTime1Value) || !DateTime.TryParse(value.RawText, out dateTime2Value))
                        {
                            break;
                        }
                        return dateTime1Value.CompareTo(dateTime2Value);
                    default:
                        break;
                }

                // The last resort for every format type is the string comparison of RawText under
                // the current culture.
                return this.RawText.CompareTo(value.RawText);
            }
        }

    }
}
