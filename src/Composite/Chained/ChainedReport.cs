/*
 * Models a chained report, which runs an ordered list of child reports as one output and keeps
 * most of its settings in the serialized Main object. It builds child items by hand
 * (AddReportItem), from a dashboard (LoadFromDashboard), or from saved XML (Load, Deserialize). It
 * then validates, embeds and inspects those children through the factory on PageInfo. Many loads
 * change that factory's Active report, so most methods that load children save Active first and
 * restore it afterwards. Serialize converts child report paths to storage form only for the
 * duration of the XML write.
 */
namespace QuaneVo.Api.Composite.Chained
{
    using System.Text.RegularExpressions;
    using QuaneVo.Api.Common;
    using QuaneVo.Api.Composite.Dashboard;
    using QuaneVo.Api.ExpressView;
    using QuaneVo.Api.Reports;
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;
    using System.Linq;
    using QuaneVo.Api.Charts;

    /// <summary>
    /// Most overridden properties forward to Main so that they reach the XML, while the [XmlIgnore]
    /// ones stay in memory only.
    /// </summary>
    public class ChainedReport : CompositeReport
    {
        /// <summary>
        /// Backing fields for the lazily created getters below; a getter re-creates the object if
        /// null was assigned.
        /// </summary>
        private ChainedReportMain mainField;

        private ChainedReportApiData apiField;

        /// <summary>
        /// Each entry names a child report by path, with optional embedded XML, filters, prompts
        /// and tile position.
        /// </summary>
        private List<ReportItem> reportItemsField;

        /// <summary>
        /// Created on first read of ServerEvents and tied to the PageInfo current at that moment.
        /// </summary>
        private ReportServerEventCollection serverEvents;

        /// <summary>
        /// Shared by every instance; the Serializer getter creates it once and reuses it.
        /// </summary>
        private static XmlSerializer serializer;

        /// <summary>
        /// Never returns null, so the constructor and the forwarding properties can write through
        /// it without checks.
        /// </summary>
        public ChainedReportMain Main
        {
            get
            {
                if (this.mainField == null)
                {
                    this.mainField = new ChainedReportMain();
                }
                return this.mainField;
            }
            set
            {
                this.mainField = value;
            }
        }

        /// <summary>
        /// Carries data only for API serialization: SerializeData(true) copies Name in, and Load
        /// with isApi reads Name back and then replaces this object with an empty one.
        /// </summary>
        public ChainedReportApiData Api
        {
            get
            {
                if (this.apiField == null)
                {
                    this.apiField = new ChainedReportApiData();
                }
                return this.apiField;
            }
            set
            {
                this.apiField = value;
            }
        }

        /// <summary>
        /// Order matters, because LoadFromDashboard sorts the items by tile position and the
        /// children are then processed in this list order.
        /// </summary>
        public List<ReportItem> ReportItems
        {
            get
            {
                if (this.reportItemsField == null)
                {
                    this.reportItemsField = new List<ReportItem>();
                }
                return this.reportItemsField;
            }
            set
            {
                this.reportItemsField = value;
            }
        }

        /// <summary>
        /// Filled by LoadFromDashboard with dashboard-level prompting filters; [XmlIgnore] keeps
        /// them out of the saved XML.
        /// </summary>
        [XmlIgnore]
        public List<FilterPrompt> GlobalFilterPromptDefaultValues = new List<FilterPrompt>();

        /// <summary>
        /// The parameter counterpart of GlobalFilterPromptDefaultValues, filled for dashboard-level
        /// prompting parameters.
        /// </summary>
        [XmlIgnore]
        public List<ParameterPrompt> GlobalParameterPromptDefaultValues = new List<ParameterPrompt>();

        /// <summary>
        /// The serializer needs this parameterless constructor. Main is created here by its getter
        /// and stamped as a Chained report whose HTML output is off.
        /// </summary>
        public ChainedReport()
        {
            this.Name = "";
            this.Main.ExportType = wrExportType.Default;
            this.Main.ReportType = wrReportType.Chained;
            this.Main.AllowHtml = false;
        }

        /// <summary>
        /// Gives a new in-memory report a fresh GUID for its Id, which is stored in Main.
        /// </summary>
        public ChainedReport(PageInfo pageInfo) : this()
        {
            this.PageInfo = pageInfo;
            this.Id = Utilities.GetGuid();
        }

        /// <summary>
        /// Id and ReportId live in Main, so they are serialized even though these overrides are
        /// ignored.
        /// </summary>
        [XmlIgnore]
        public override string Id
        {
            get
            {
                return this.Main.Id;
            }
            set
            {
                this.Main.Id = value;
            }
        }

        [XmlIgnore]
        public override Guid ReportId
        {
            get
            {
                return this.Main.ReportId;
            }
            set
            {
                this.Main.ReportId = value;
            }
        }

        /// <summary>
        /// Never serialized; EmbedChildReports passes it to each child that is a Report.
        /// </summary>
        [XmlIgnore]
        public string DocumentPassword { get; set; }

        /// <summary>
        /// Not kept in the XML; Load fills it from the name argument or, for API data, from
        /// Api.Name.
        /// </summary>
        [XmlIgnore]
        public override string Name { get; set; }

        [XmlIgnore]
        public override string Description
        {
            get
            {
                return this.Main.Description;
            }
            set
            {
                this.Main.Description = Utilities.RemoveScriptAttacks(value);
            }
        }

        [XmlIgnore]
        public override string FilterDescription
        {
            get
            {
                return this.Main.FilterDescription;
            }
            set
            {
                this.Main.FilterDescription = Utilities.RemoveScriptAttacks(value);
            }
        }

        /// <summary>
        /// Always reports Chained; assignments are ignored.
        /// </summary>
        [XmlIgnore]
        public override wrReportType ReportType
        {
            get
            {
                return wrReportType.Chained;
            }
            set
            {
            }
        }

        /// <summary>
        /// Writing sets the output type, Main's export type and ExecExportType together; reading
        /// uses only Main.OutputType.
        /// </summary>
        [XmlIgnore]
        public override wrExportType ExportType
        {
            get
            {
                return this.Main.OutputType;
            }
            set
            {
                this.Main.OutputType = value;
                this.Main.ExportType = value;
                this.ExecExportType = value;
            }
        }

        [XmlIgnore]
        public override bool AllowOutputHtml
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        [XmlIgnore]
        public override Report.TreeShortcut ReportTreeShortcut
        {
            get
            {
                return Report.TreeShortcut.Export;
            }
            set
            {
            }
        }

        [XmlIgnore]
        public override bool AllowOutputPdf
        {
            get
            {
                return this.Main.AllowPdf;
            }
            set
            {
                this.Main.AllowPdf = value;
            }
        }

        [XmlIgnore]
        public override bool AllowOutputCsv
        {
            get
            {
                return this.Main.AllowCsv;
            }
            set
            {
                this.Main.AllowCsv = value;
            }
        }

        [XmlIgnore]
        public override bool AllowOutputExcel
        {
            get
            {
                return this.Main.AllowExcel;
            }
            set
            {
                this.Main.AllowExcel = value;
            }
        }

        [XmlIgnore]
        public override bool AllowOutputRtf
        {
            get
            {
                return this.Main.AllowRtf;
            }
            set
            {
                this.Main.AllowRtf = value;
            }
        }

        /// <summary>
        /// Each read returns a new collection built from PageInfo and assignments are ignored;
        /// merged child entities come from GetEntities.
        /// </summary>
        [XmlIgnore]
        public override ReportEntityCollection Entities
        {
            get
            {
                return new ReportEntityCollection(this.PageInfo);
            }
            set
            {
            }
        }

        [XmlIgnore]
        public bool Collate
        {
            get
            {
                return this.Main.Collate;
            }
            set
            {
                this.Main.Collate = value;
            }
        }

        [XmlIgnore]
        public string CollateColumn
        {
            get
            {
                return this.Main.CollateColumn;
            }
            set
            {
                this.Main.CollateColumn = value;
            }
        }

        [XmlIgnore]
        public bool PageBreak
        {
            get
            {
                return this.Main.PageBreak;
            }
            set
            {
                this.Main.PageBreak = value;
            }
        }

        [XmlIgnore]
        public override ReportServerEventCollection ServerEvents
        {
            get
            {
                if (this.serverEvents == null)
                {
                    this.serverEvents = new ReportServerEventCollection(this.PageInfo);
                }
                return this.serverEvents;
            }
        }

        protected override bool CanEdit()
        {
            return true;
        }

        protected override bool CanExecute()
        {
            return true;
        }

        public override string GetXml()
        {
            return this.GetOuterXml();
        }

        /// <summary>
        /// Runs the full serialization and parses the result, then returns only the markup inside
        /// the root ChainedReport element, without the element itself.
        /// </summary>
        public string GetInnerXml()
        {
            XmlDoc xd = new XmlDoc();
            xd.LoadXml(this.GetOuterXml());
            return xd.GetNode("/ChainedReport").InnerXml;
        }

        /// <summary>
        /// Loads each child that has no embedded XML yet and stores its XML in the item, so later
        /// loads can skip the repository. UseSecondaryReport is set only for the length of the
        /// loop. Children that fail to load are left unembedded.
        /// </summary>
        public void EmbedChildReports()
        {
            this.PageInfo.UseSecondaryReport = true;
            foreach (ReportItem item in this.ReportItems)
            {
                if (item.EmbeddedReport == null)
                {
                    ReportObject ro = this.PageInfo.ReportObjectFactory.LoadFromRepository(item.Report, false, item.UdfData, false);
                    if (ro == null)
                    {
                        continue;
                    }
                    if (ro is Report)
                    {
                        ((Report)ro).DocumentPassword = this.DocumentPassword;
                    }
                    // Records the type for ExpressView children, because later loads parse
                    // ReportType and would otherwise treat the XML as Advanced.
                    if (ro is global::QuaneVo.Api.ExpressView.ExpressView)
                    {
                        item.ReportType = "ExpressView";
                    }
                    item.EmbeddedReport = ro.GetOuterXml();
                    // The item Id takes the loaded child's Id, so it matches the embedded XML.
                    item.Id = ro.Id;
                }
            }
            this.PageInfo.UseSecondaryReport = false;
        }

        /// <summary>
        /// Merges entities across all child reports, using the first child's cloned collection as
        /// the base. With onlyCommonEntities, base entities missing from a later child are queued
        /// for removal; with it off, entities not in the base are added. Returns null when there
        /// are no items.
        /// </summary>
        public ReportEntityCollection GetEntities(bool onlyCommonEntities = true)
        {
            // Stays null until a child loads; if every child fails to load, null is returned.
            var primaryEntityCollection = (ReportEntityCollection)null;
            // Removals are collected here and applied after the loop, because the base collection
            // is being enumerated while they are found. Example with children A{x,y}, B{x} and
            // C{x,y,z}: common mode queues y while checking B and returns {x}; the other mode
            // returns {x,y,z}.
            var nonCommonEntities = new List<Entity>();

            var isFirst = true;
            // Loading children can change the factory's Active report, so it is restored before
            // returning.
            var activeReport = this.PageInfo.ReportObjectFactory.Active;

            foreach (var reportItem in this.ReportItems)
            {
                ReportObject ro = null;
                if (string.IsNullOrEmpty(reportItem.EmbeddedReport))
                {
                    ro = this.PageInfo.ReportObjectFactory.LoadFromRepository(
                        reportItem.Report,
                        reportItem.UdfData);
                }
                else
                {
                    // An empty type falls back to Advanced and parsing ignores case, as in
                    // ValidateData; an unknown value throws here.
                    ro = this.PageInfo.ReportObjectFactory.LoadFromXml(
                        reportItem.EmbeddedReport,
                        !string.IsNullOrEmpty(reportItem.ReportType)
                            ? (wrReportType)Enum.Parse(typeof(wrReportType), reportItem.ReportType, true)
                            : wrReportType.Advanced,
                        reportItem.Report,
                        false);
                }

                if (ro == null)
                {
                    continue;
                }

                // The first child that loads, not necessarily the first item, supplies the base
                // collection.
                if (isFirst)
                {
                    primaryEntityCollection = ro.Entities.Clone(false);
                    isFirst = false;
                    continue;
                }

                var childEntities = ro.Entities;
                if (onlyCommonEntities)
                {
                    foreach (var entityItem in primaryEntityCollection)
                    {
                        // The Contains check keeps an entity from being queued twice when several
                        // later children lack it.
                        if (childEntities.GetEntity(entityItem.Id, true) == null && !nonCommonEntities.Contains(entityItem))
                        {
                            nonCommonEntities.Add(entityItem);
                        }
                    }
                    // In common mode, entities that appear only in later children are never added.
                    continue;
                }

                foreach (var entityItem in childEntities)
                {
                    if (!primaryEntityCollection.Contains(entityItem))
                    {
                        primaryEntityCollection.Add(entityItem);
                    }
                }
            }

            foreach (var entityItem in nonCommonEntities)
            {
                primaryEntityCollection.Remove(entityItem);
            }

            this.PageInfo.ReportObjectFactory.Active = activeReport;
            return primaryEntityCollection;
        }
        public override string GetOuterXml()
        {
            return this.SerializeData(false);
        }

        /// <summary>
        /// Unions the widget types of all children, loading each child from the repository by name
        /// with a separate factory; embedded XML is not consulted and children that fail to load
        /// add nothing.
        /// </summary>
        public override HashSet<Type> ContainsWidgetTypes()
        {
            var widgetSet = new HashSet<Type>();
            foreach (var reportItem in this.ReportItems)
            {
                var report = new ReportObjectFactory(this.PageInfo)
                    .LoadFromRepository(reportItem.Report, reportItem.UdfData, false);
                if (report != null)
                {
                    widgetSet.UnionWith(report.ContainsWidgetTypes());
                }
            }

            return widgetSet;
        }
        /// <summary>
        /// For API output only the name is copied into Api first, because Name itself is not
        /// serialized; embedExternals is not used here.
        /// </summary>
        public override string SerializeData(bool serializeForApi, bool embedExternals = false)
        {
            if (serializeForApi)
            {
                this.Api.Name = this.Name;
            }

            return this.Serialize();
        }

        /// <summary>
        /// Loads every child, including embedded ones, and reports missing children as
        /// ChildReportNotFound errors. Those items are removed after the loop, since the list
        /// cannot change while it is enumerated. The child's own validation errors are copied in as
        /// new error objects.
        /// </summary>
        protected override void ValidateData(bool removeAllStaleData)
        {
            List<ReportItem> childReportsToRemove = new List<ReportItem>();
            foreach (ReportItem item in this.ReportItems)
            {
                ReportObject childReport;
                if (string.IsNullOrEmpty(item.EmbeddedReport))
                {
                    childReport = this.PageInfo.ReportObjectFactory.LoadFromRepository(
                        item.Report,
                        item.UdfData);
                } 
                else
                {
                    // An empty type falls back to Advanced and parsing ignores case, so older items
                    // without a type still load.
                    var reportType = !string.IsNullOrEmpty(item.ReportType)
                        ? (wrReportType)Enum.Parse(typeof(wrReportType), item.ReportType, true)
                        : wrReportType.Advanced;
                    childReport = this.PageInfo.ReportObjectFactory.LoadFromXml(
                        item.EmbeddedReport,
                        reportType,
                        item.Report,
                        true,
                        false);
                }

                if (childReport == null)
                {
                    this.ValidationErrors.Add(new ReportValidationError(
                        ReportValidationErrorType.ChildReportNotFound,
                        new[] { item.Report }));
                    childReportsToRemove.Add(item);
                }
                else
                {
                    if (!childReport.IsExecuteAllowed)
                    {
                        // A child the user may not execute stops validation entirely instead of
                        // adding an error.
                        throw new WrUserMessage("ReportAccessDeniedMsg");
                    }

                    childReport.Validate();

                    foreach (var reportError in childReport.ValidationErrors)
                    {
                        var reportValidationError = new ReportValidationError(reportError.ReportErrorType, reportError.Data);
                        this.ValidationErrors.Add(reportValidationError);
                    }
                }
            }

            // Loading children changes the factory's active report, so this report is made active
            // again.
            this.PageInfo.ReportObjectFactory.Active = this;

            this.ReportItems.RemoveAll(item => childReportsToRemove.Contains(item));
        }

        /// <summary>
        /// Strips one leading backslash, so "\Sales\Q1" becomes "Sales\Q1"; a null name throws. The
        /// item is appended and also returned, so the caller can set filters on it.
        /// </summary>
        public ReportItem  AddReportItem(string reportName)
        {
            if (reportName.StartsWith(@"\"))
            {
                reportName = reportName.Substring(1);
            }
            var newItem = new ReportItem(this.PageInfo) { Report = reportName };
            this.ReportItems.Add(newItem);
            return newItem;
        }

        /// <summary>
        /// Treats reportName as a file path, reads and deserializes the whole file, and returns
        /// only the description stored in Main.
        /// </summary>
        public static string GetDescriptionSearchText(string reportName)
        {
            return LoadSimpleFromFile(reportName).Main.Description;
        }

        /// <summary>
        /// Restores a report from saved XML. PageInfo, which the XML does not carry, is attached to
        /// the report, its prompts and every child item's filters. Each filter prompt is then
        /// flagged when its display name names a report-level parameter.
        /// </summary>
        internal static ChainedReport Load(PageInfo pageInfo, string name, bool isApi, string data)
        {
            ChainedReport cr = Deserialize(data);
            cr.PageInfo = pageInfo;

            if (isApi)
            {
                cr.Name = cr.Api.Name;
                cr.Api = new ChainedReportApiData();
            }
            else
            {
                cr.Name = name;
            }

            // ExecExportType is ignored by the serializer, so it is rebuilt from Main.OutputType.
            cr.ExecExportType = cr.ExportType;

            foreach (var prompt in cr.FilterPrompts)
            {
                prompt.PageInfo = pageInfo;
            }

            // Saved so it can be restored after a child is loaded to find its parameters.
            var activeReport = pageInfo.ReportObjectFactory.Active;

            foreach (var item in cr.ReportItems)
            {
                // Reset for every item, so each child is loaded at most once, however many prompts
                // or matches it has.
                bool hasLoadedReportsWithLoadDataEvents = false;
                item.PageInfo = pageInfo;

                foreach (var filterValue in item.FilterValues)
                {
                    filterValue.PageInfo = pageInfo;
                }

                foreach (var filterPrompt in item.FilterPrompts)
                {
                    filterPrompt.PageInfo = pageInfo;
                    var matches = ParameterCollection.ParamRegex.Matches(filterPrompt.DisplayName);
                    foreach (Match match in matches)
                    {
                        // When a parameter named in the prompt is not yet known, the child is
                        // loaded once and the lookup is retried. The result from that load is not
                        // kept; only its effect on SetupData is used.
                        var parameter = pageInfo.SetupData.Parameters.GetParameter(match.Value);
                        if (parameter == null && !hasLoadedReportsWithLoadDataEvents)
                        {
                            if (string.IsNullOrEmpty(item.EmbeddedReport))
                            {
                                pageInfo.ReportObjectFactory.LoadFromRepository(
                                   item.Report,
                                   item.UdfData);
                            }
                            else
                            {
                                pageInfo.ReportObjectFactory.LoadFromXml(
                                    item.EmbeddedReport,
                                    !string.IsNullOrEmpty(item.ReportType)
                                        ? (wrReportType)Enum.Parse(typeof(wrReportType), item.ReportType, true)
                                        : wrReportType.Advanced,
                                    item.Report,
                                    true,
                                    false);
                            }

                            hasLoadedReportsWithLoadDataEvents = true;
                            parameter = pageInfo.SetupData.Parameters.GetParameter(match.Value);
                        }
                        if (parameter != null && parameter.IsReportLevelParameter)
                        {
                            filterPrompt.HasReportLevelParameter = true;
                            // One report-level parameter is enough; this leaves only the match
                            // loop, and the remaining prompts are still checked.
                            break;
                        }
                    }
                }

                if (hasLoadedReportsWithLoadDataEvents)
                {
                    pageInfo.ReportObjectFactory.Active = activeReport;
                }
            }

            return cr;
        }

        /// <summary>
        /// Turns an interactive dashboard filter into a fixed filter value with the same field,
        /// operator and values. AddFilterWhenMissing is set, so the filter is still applied when
        /// the child has no matching filter.
        /// </summary>
        private static FilterValue ConvertToFilterValue(PageInfo pageInfo, DashboardFilterItem dashboardFilter)
        {
            var filterVal = new FilterValue(pageInfo);
            filterVal.Name = dashboardFilter.FieldName;
            // The dashboard operator is cast directly, so its numeric values must line up with
            // wrFilterOperator.
            filterVal.Operator = (wrFilterOperator)dashboardFilter.Operator;
            filterVal.AddFilterWhenMissing = true;
            foreach (var value in dashboardFilter.Values)
            {
                filterVal.Values.Add(new FilterValueItem() { Value = value });
            }
            return filterVal;
        }

        /// <summary>
        /// Builds the filter that is added to the ExpressView tile itself; the operator is stored
        /// as display text, not as an enum value.
        /// </summary>
        private static ExpressViewFilter ConvertToExpressViewFilter(DashboardFilterItem dashboardFilter)
        {
            var ef = new ExpressViewFilter();
            ef.FilterText = dashboardFilter.FieldName;
            ef.Values = dashboardFilter.Values.ToArray();
            ef.Title = dashboardFilter.FilterTitle;
            ef.Operator = Filter.FilterUIOperatorText((wrFilterOperator)dashboardFilter.Operator);
            return ef;
        }

        /// <summary>
        /// Turns a dashboard into a chained report with one item per tile. Interactive filters are
        /// attached to their tiles first. Advanced, ExpressView and visualization tiles then become
        /// items, keyed by tile id. Report-sourced filters and parameters are then routed to those
        /// items or to the global prompt lists, and finally the items are sorted into reading order
        /// by tile position.
        /// </summary>
        public static ChainedReport LoadFromDashboard(PageInfo pageInfo, DashboardReport dashboard, bool validate = false)
        {
            var newChained = new ChainedReport(pageInfo);
            newChained.Id = dashboard.Id;
            pageInfo.LoadLanguageDict();
            // An empty dashboard name is replaced with the localized title for an unsaved
            // dashboard.
            newChained.Name = dashboard.Name == "" ? pageInfo.LanguageDict.GetInfo("DashboardUnsavedDashboardTitle").Html : dashboard.Name;
            var activeReport = pageInfo.ReportObjectFactory.Active;

            // Export formats start enabled only if the dashboard has tiles, and any child that
            // disallows a format turns it off for the whole chain.
            var hasInteractiveItems = dashboard.Layout.AdvancedReportItems.Count > 0 || dashboard.Layout.ExpressViewItems.Count > 0 || dashboard.Layout.VisualizationItems.Count > 0;
            newChained.AllowOutputHtml = true;
            newChained.AllowOutputExcel = hasInteractiveItems;
            newChained.AllowOutputPdf = hasInteractiveItems;
            newChained.AllowOutputRtf = hasInteractiveItems;
            newChained.AllowOutputCsv = hasInteractiveItems;

            Dictionary<int, ReportItem> tileIdKeyVal = new Dictionary<int, ReportItem>();
            Dictionary<int, List<DashboardFilterItem>> tileFilterList = new Dictionary<int, List<DashboardFilterItem>>();

            // Collects, per tile id, the interactive filters that have values. A tile can end up
            // with several filters, and one filter can be listed under several tiles.
            foreach (var interactiveFilter in dashboard.Layout.FilterItems)
            {
                if (!interactiveFilter.IsFromReport && interactiveFilter.Values.Count > 0)
                {
                    if (interactiveFilter.InteractiveBasicStyle == DashboardFilterInteractiveBasicStyle.MultiSelect ||
                        interactiveFilter.InteractiveBasicStyle == DashboardFilterInteractiveBasicStyle.RangeSlider)
                    {
                        // Multi-select and range-slider filters whose values are all empty strings
                        // are treated as having no selection and are skipped.
                        if (!interactiveFilter.Values.Exists(val => !string.IsNullOrEmpty(val)))
                        {
                            continue;
                        }
                    }

                    foreach (int reportTile in interactiveFilter.ReportTiles)
                    {
                        // Only apply interactive widget filters that have no corresponding report filter
                        if (!dashboard.Layout.FilterItems.Exists(
                            filter =>
                                filter.IsFromReport &&
                                filter.ReportTiles.Contains(reportTile) &&
                                filter.FieldName == interactiveFilter.FieldName))
                        {
                            if (tileFilterList.ContainsKey(reportTile))
                            {
                                tileFilterList[reportTile].Add(interactiveFilter);
                            }
                            else
                            {
                                tileFilterList.Add(reportTile, new List<DashboardFilterItem>() { interactiveFilter });
                            }
                        }
                    }
                }
            }

            foreach (var advReport in dashboard.Layout.AdvancedReportItems)
            {
                // The cast assumes the repository returns a Report for an advanced tile.
                var report = (Report)pageInfo.ReportObjectFactory.LoadFromRepository(advReport.Report, advReport.UdfData, false);
                if (report != null) //might be null if report unpublished
                {
                    // Each child's format permissions are ANDed into the chain's, so one child
                    // without PDF output disables PDF for the whole chain.
                    if (!report.AllowOutputExcel)
                    {
                        newChained.AllowOutputExcel = false;
                    }
                    if (!report.AllowOutputPdf)
                    {
                        newChained.AllowOutputPdf = false;
                    }
                    if (!report.AllowOutputRtf)
                    {
                        newChained.AllowOutputRtf = false;
                    }
                    if (!report.AllowOutputCsv)
                    {
                        newChained.AllowOutputCsv = false;
                    }
                }

                ReportItem newReport = new ReportItem(pageInfo);
                newReport.Report = advReport.Report;
                newReport.FilterPrompts = advReport.FilterPrompts?.ToList();
                newReport.FilterValues = advReport.FilterValues?.ToList();
                newReport.TileBoundsLeft = advReport.Bounds.left;
                newReport.TileBoundsTop = advReport.Bounds.top;
                newReport.UdfData = advReport.UdfData;
                List<DashboardFilterItem> tileFilters;
                if (tileFilterList.TryGetValue(advReport.Id, out tileFilters))
                {
                    foreach (var filter in tileFilters)
                    {
                        newReport.FilterValues.Add(ConvertToFilterValue(pageInfo, filter));
                    }
                }
                newChained.ReportItems.Add(newReport);
                // Dictionary.Add throws if two tiles share an id, across all tile kinds.
                tileIdKeyVal.Add(advReport.Id, newReport);
            }

            foreach (var expView in dashboard.Layout.ExpressViewItems)
            {
                // A tile without a report name skips the permission check but still becomes an
                // item.
                if (! string.IsNullOrEmpty(expView.ReportName))
                {
                    var report = pageInfo.ReportObjectFactory.LoadFromRepository(expView.ReportName, expView.UdfData, false);
                    if (report != null)
                    {
                        if (!report.AllowOutputExcel)
                        {
                            newChained.AllowOutputExcel = false;
                        }
                        if (!report.AllowOutputPdf)
                        {
                            newChained.AllowOutputPdf = false;
                        }
                        if (!report.AllowOutputRtf)
                        {
                            newChained.AllowOutputRtf = false;
                        }
                        if (!report.AllowOutputCsv)
                        {
                            newChained.AllowOutputCsv = false;
                        }
                    }
                }

                var newReport = new ReportItem(pageInfo);
                newReport.ReportType = "ExpressView";
                newReport.TileBoundsLeft = expView.Bounds.left;
                newReport.TileBoundsTop = expView.Bounds.top;
                newReport.UdfData = expView.UdfData;

                var title = expView.Format.Title;

                newReport.Report = expView.ReportName;

                // The tile state is written into the dashboard's own ExpressView model, which
                // changes the dashboard object that was passed in.
                switch (expView.TileState)
                {
                    case DashboardExpressViewTileState.Chart:
                        if (expView.ExpressView.Chart != null)
                        {
                            expView.ExpressView.Chart.ChartLocation = ExpressViewChartDesignPaneLocation.Full;
                        }
                        break;
                    case DashboardExpressViewTileState.Tabular:
                        if (expView.ExpressView.Chart != null)
                        {
                            expView.ExpressView.Chart.ChartLocation = ExpressViewChartDesignPaneLocation.None;
                        }
                        break;
                }

                List<DashboardFilterItem> tileFilters;
                if (tileFilterList.TryGetValue(expView.Id, out tileFilters))
                {
                    foreach (var filter in tileFilters)
                    {
                        // Interactive filters go both into the ExpressView model and onto the item
                        // as filter values.
                        expView.ExpressView.AllFilters.Add(ConvertToExpressViewFilter(filter));
                        newReport.FilterValues.Add(ConvertToFilterValue(pageInfo, filter));
                    }
                }

                newChained.ReportItems.Add(newReport);
                tileIdKeyVal.Add(expView.Id, newReport);
            }

            foreach (var visReport in dashboard.Layout.VisualizationItems)
            {
                // A visualization has no saved report, so it is converted to an advanced report
                // whose XML is embedded in the item. The item is named after the tile title, with
                // a fixed fallback when the title is empty.
                var advReport = DashboardReport.ConvertVisualizationToAdvancedReport(new DashboardVisualizationConverterOptions { PageInfo = pageInfo, VisualizationItem = visReport });

                ReportItem newReport = new ReportItem(pageInfo);
                newReport.TileBoundsLeft = visReport.Bounds.left;
                newReport.TileBoundsTop = visReport.Bounds.top;
                newReport.UdfData = visReport.UdfData;

                var title = string.IsNullOrEmpty(visReport.Format.Title) ? "Unnamed Visualization" : visReport.Format.Title;

                newReport.Report = title;

                List<DashboardFilterItem> tileFilters;
                if (tileFilterList.TryGetValue(visReport.Id, out tileFilters))
                {
                    foreach (var filter in tileFilters)
                    {
                        newReport.FilterValues.Add(ConvertToFilterValue(pageInfo, filter));
                    }
                }

                newReport.EmbeddedReport = advReport.GetOuterXml();
                newChained.ReportItems.Add(newReport);
                tileIdKeyVal.Add(visReport.Id, newReport);
            }

            // Interactive filters were handled above. Report-sourced filters are split by level
            // and prompting: report-level ones attach to their tiles as prompts or fixed values,
            // and dashboard-level fixed values are marked as assigned. Dashboard-level prompts go
            // only to GlobalFilterPromptDefaultValues. The indexer throws if a tile id matches no
            // item.
            foreach (var filter in dashboard.Layout.FilterItems)
            {
                if (filter.IsFromReport)
                {
                    if (filter.FilterLevel == "Report")
                    {
                        if (filter.Prompting)
                        {
                            FilterPrompt newFilterPrompt = new FilterPrompt(pageInfo);
                            newFilterPrompt.Name = Utilities.ConvertIdToAlias(pageInfo, filter.FieldName);
                            newFilterPrompt.DefaultValues = filter.Values;
                            // The prompt text is the localized template filled with the filter
                            // title, or with the prompt's display name when the title is empty.
                            newFilterPrompt.PromptText = string.Format(pageInfo.LanguageDict.GetInfo("CompositeReportOptionsFilterDefaultPromptText").Html, filter.FilterTitle == "" ? newFilterPrompt.DisplayName : filter.FilterTitle);
                            newFilterPrompt.HasReportLevelParameter = filter.HasReportLevelParameter;
                            foreach (var tile in filter.ReportTiles)
                            {
                                // The same prompt object is shared by every listed tile, so a
                                // change to it shows in all of them.
                                tileIdKeyVal[tile].FilterPrompts.Add(newFilterPrompt);
                            }
                        }
                        else
                        {
                            FilterValue newFilter = new FilterValue(pageInfo);
                            newFilter.Name = Utilities.ConvertIdToAlias(pageInfo, filter.FieldName);
                            newFilter.Operator = (wrFilterOperator)filter.Operator;
                            newFilter.ReportFilterIndex = filter.ReportFilterIndex;
                            foreach (var value in filter.Values)
                            {
                                newFilter.Values.Add(new FilterValueItem() { Value = value });
                            }
                            foreach (var tile in filter.ReportTiles)
                            {
                                tileIdKeyVal[tile].FilterValues.Add(newFilter);
                            }
                        }
                    }
                    else //dashboard prompt
                    {
                        if (!filter.Prompting)
                        {
                            FilterValue newFilter = new FilterValue(pageInfo);
                            newFilter.Name = Utilities.ConvertIdToAlias(pageInfo, filter.FieldName);
                            newFilter.Operator = (wrFilterOperator)filter.Operator;
                            newFilter.IsAssignedValue = true;
                            foreach (var value in filter.Values)
                            {
                                newFilter.Values.Add(new FilterValueItem() { Value = value });
                            }
                            foreach (var tile in filter.ReportTiles)
                            {
                                tileIdKeyVal[tile].FilterValues.Add(newFilter);
                            }
                        }
                        else
                        {
                            FilterPrompt newFilterPrompt = new FilterPrompt(pageInfo);
                            newFilterPrompt.Name = Utilities.ConvertIdToAlias(pageInfo, filter.FieldName);
                            newFilterPrompt.DefaultValues = filter.Values;
                            newFilterPrompt.PromptText = string.Format(pageInfo.LanguageDict.GetInfo("CompositeReportOptionsFilterDefaultPromptText").Html, filter.FilterTitle == "" ? newFilterPrompt.DisplayName : filter.FilterTitle);
                            newChained.GlobalFilterPromptDefaultValues.Add(newFilterPrompt);
                        }
                    }

                }
            }

            // Parameters follow the same routing as filters: report-level ones attach to tiles,
            // dashboard-level fixed values are marked assigned, and dashboard-level prompts become
            // global defaults.
            foreach (var parameter in dashboard.ParameterModels)
            {
                if (parameter.ParameterLevel == "Report")
                {
                    if (parameter.Prompting)
                    {
                        ParameterPrompt newParameterPrompt = new ParameterPrompt();
                        newParameterPrompt.Name = parameter.Name;
                        newParameterPrompt.DefaultValue = parameter.Value;
                        newParameterPrompt.DefaultDisplayValue = parameter.DisplayValue;
                        foreach (var tile in parameter.ReportTiles)
                        {
                            tileIdKeyVal[tile].ParameterPrompts.Add(newParameterPrompt);
                        }
                    }
                    else
                    {
                        ParameterValue newParameter = new ParameterValue();
                        newParameter.Name = parameter.Name;
                        newParameter.Value = parameter.Value;
                        newParameter.DisplayValue = parameter.DisplayValue;
                        foreach (var tile in parameter.ReportTiles)
                        {
                            tileIdKeyVal[tile].ParameterValues.Add(newParameter);
                        }
                    }
                }
                else //its a dashboard parameter
                {
                    if (!parameter.Prompting)
                    {
                        ParameterValue newParameter = new ParameterValue();
                        newParameter.Name = parameter.Name;
                        newParameter.Value = parameter.Value;
                        newParameter.DisplayValue = parameter.DisplayValue;
                        newParameter.IsAssignedValue = true;
                        foreach (var tile in parameter.ReportTiles)
                        {
                            tileIdKeyVal[tile].ParameterValues.Add(newParameter);
                        }
                    }
                    else
                    {
                        ParameterPrompt newParameterPrompt = new ParameterPrompt();
                        newParameterPrompt.Name = parameter.Name;
                        newParameterPrompt.DefaultValue = parameter.Value;
                        newParameterPrompt.DefaultDisplayValue = parameter.DisplayValue;
                        newChained.GlobalParameterPromptDefaultValues.Add(newParameterPrompt);
                    }
                }
            }

            if (validate)
            {
                newChained.AddValidationErrorsFromChildReports(dashboard.ValidationErrors);
            }

            // List.Sort is not stable, so tiles at the same position can come out in either order.
            newChained.ReportItems.Sort(CompareTileByBound);

            // Restored because the child loads above may have changed the active report.
            pageInfo.ReportObjectFactory.Active = activeReport;

            return newChained;
        }

        /// <summary>
        /// Orders by top, then left. Tiles at the same place compare equal.
        /// </summary>
        private static int CompareTileByBound(ReportItem newTile, ReportItem addedTile)
        {
            // Example: (top 0, left 100) against (top 0, left 50) returns 1, so the second tile
            // comes first; a smaller top always wins, whatever the left.
            if (newTile.TileBoundsTop < addedTile.TileBoundsTop || (newTile.TileBoundsTop == addedTile.TileBoundsTop && newTile.TileBoundsLeft < addedTile.TileBoundsLeft))
            {
                return -1;
            }
            if (newTile.TileBoundsTop == addedTile.TileBoundsTop && newTile.TileBoundsLeft == addedTile.TileBoundsLeft)
            {
                return 0;
            }
            return 1;
        }

        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(ChainedReport));
                }
                return serializer;
            }
        }

        /// <summary>
        /// Report paths are converted to storage form only while the XML is written, then converted
        /// back so that in-memory items keep their usual form.
        /// </summary>
        private string Serialize()
        {
            string xml = null;
            
            foreach (var reportItem in this.ReportItems)
            {
                reportItem.Report = Utilities.ConvertPathToStorage(reportItem.Report);
            }

            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                // The stream is rewound so the reader starts at the beginning of the written XML.
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader tr = new StreamReader(ms))
                {
                    xml = tr.ReadToEnd();
                }
            }

            foreach (var reportItem in this.ReportItems)
            {
                reportItem.Report = Utilities.ConvertPathFromStorage(reportItem.Report);
            }

            return xml;
        }

        /// <summary>
        /// After reading, the stored paths are converted back, mirroring Serialize. Properties
        /// marked [XmlIgnore], such as Name and PageInfo, are left for the caller to fill, as Load
        /// does.
        /// </summary>
        public static ChainedReport Deserialize(string xml)
        {
            ChainedReport cr;
            using (StringReader sr = new StringReader(xml))
            {
                cr = (ChainedReport)Serializer.Deserialize(XmlReader.Create(sr));
            }

            foreach (var reportItem in cr.ReportItems)
            {
                reportItem.Report = Utilities.ConvertPathFromStorage(reportItem.Report);
            }

            return cr;
        }

        /// <summary>
        /// Opens the file read-only and deserializes its whole content; a missing file throws from
        /// the FileStream.
        /// </summary>
        private static ChainedReport LoadSimpleFromFile(string fileName)
        {
            ChainedReport cr;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (StreamReader tr = new StreamReader(fs))
            {
                cr = ChainedReport.Deserialize(tr.ReadToEnd());
            }

            return cr;
        }

        private static Common.Logger logger = Common.Log.GetLogger("Lanvalin Logger");
    }
}
