/*
 * Represents a dashboard as a composite report whose Layout holds linked and embedded ExpressView
 * tiles, advanced report tiles, visualization tiles, and text, image, URL and filter tiles. Load
 * deserializes stored XML through one shared XmlSerializer, rebuilds older formats into the
 * current layout, converts report paths, gives tiles the caller's PageInfo and validates the
 * children. Serialize reverses the path conversion around writing. Visualization tiles are turned
 * into temporary advanced Report objects with sorts, grouped rows, cells and a chart widget, and
 * validation and entity discovery inspect those. Because these steps change
 * PageInfo.ReportObjectFactory.Active, ValidateData and the Entities getter set it back before
 * returning.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExpressView;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Theme;
using QuaneVo.Api.Composite.Chained;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Composite.Dashboard
{
    /// <summary>
    /// Most persisted state sits in Main, Api, Layout, ParameterModels and CanvasFormat. The
    /// overridden report properties mostly forward to Main or return fixed values, and Name,
    /// ChainedReport and ServerEvents are kept out of the XML. Name is filled by Load from the
    /// caller or from Api.Name, and SerializeData copies it back into Api.Name when writing for the
    /// API.
    /// </summary>
    public class DashboardReport : CompositeReport
    {
        /// <summary>
        /// Shared logger for every dashboard instance. In this class it is written to only when
        /// ValidateNewFeatures resets an interactive filter operator.
        /// </summary>
        static Common.Logger logger = Common.Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Backing field for Main. The property creates it on first read, so callers never get null
        /// from Main.
        /// </summary>
        private DashboardMain mainField;
        /// <summary>
        /// Backing field for Api, created on first read in the same way as mainField.
        /// </summary>
        private DashboardApiData apiField;
        /// <summary>
        /// Cache for the ChainedReport property. It is filled once by
        /// ChainedReport.LoadFromDashboard and never cleared in this class, so layout edits made
        /// after the first read are not reflected in it.
        /// </summary>
        private ChainedReport chainedReport;
        /// <summary>
        /// Cache for ServerEvents, created from PageInfo on first access.
        /// </summary>
        private ReportServerEventCollection serverEvents;
        /// <summary>
        /// Single XmlSerializer for all dashboards. The Serializer property builds it lazily, and
        /// Serialize and Deserialize reuse it.
        /// </summary>
        private static XmlSerializer serializer;
        /// <summary>
        /// Format marker written into the XML. Serialize sets it to "1" before writing, so XML
        /// saved before that deserializes with null here, and ValidateNewFeatures takes null as the
        /// cue to migrate border and background settings. Dashboards built by
        /// ConvertFromLegacyDashboard also start with null here, so they get the same migration.
        /// </summary>
        public string Version;
        /// <summary>
        /// Tile collections of the dashboard. After Deserialize, a null Layout marks the older
        /// layout-less XML, and Load then replaces the whole object with a converted one.
        /// </summary>
        public DashboardLayout Layout;
        /// <summary>
        /// Dashboard-level and report-level parameter models. Load refreshes the ones without their
        /// own default from setup data. Legacy conversion creates them from old prompts and fixed
        /// values and links report-level ones to tiles through ReportTiles.
        /// </summary>
        public List<DashboardParameterModel> ParameterModels = new List<DashboardParameterModel>();
        /// <summary>
        /// Initialised here, so it is non-null on any new object; ConvertFromLegacyDashboard and
        /// ValidateNewFeatures write to it directly.
        /// </summary>
        public DashboardCanvasFormat CanvasFormat = new DashboardCanvasFormat();
        
        /// <summary>
        /// Lazily created, so the constructors and the forwarding properties below can write
        /// through it without a null check. Assigning null only makes the next read create an empty
        /// DashboardMain.
        /// </summary>
        public DashboardMain Main { 
            get { 
                if (mainField == null) {
                    mainField = new DashboardMain();
                }
                return mainField;
            }
            set { mainField = value; }
        }

        /// <summary>
        /// Carries the dashboard name for API round trips. SerializeData(true) copies Name here
        /// before writing, and Load with isApi reads it back into Name and then replaces Api with
        /// an empty object. It is created lazily, like Main.
        /// </summary>
        public DashboardApiData Api { 
            get { 
                if (apiField == null) {
                    apiField = new DashboardApiData();
                }
                return apiField;
            }
            set { apiField = value; }
        }

        /// <summary>
        /// Parameterless constructor, which XmlSerializer needs to create the object before it
        /// fills fields from XML. The defaults set here (empty Name, HTML export and dashboard
        /// report type on Main) stay unless the XML supplies a Main with other values; Name is
        /// never in the XML, so it stays empty until Load sets it.
        /// </summary>
        public DashboardReport()
        {
            Name = "";
            Main.ExportType = wrExportType.Html;
            Main.ReportType = wrReportType.Dashboard;
        }
        
        /// <summary>
        /// Builds a new, unsaved dashboard for the given page. Defaults come from the parameterless
        /// constructor, and then a fresh GUID is stored as the ReportId on Main.
        /// </summary>
        public DashboardReport(PageInfo pageInfo)
            : this()
        {
            this.PageInfo = pageInfo;
            this.ReportId = Utilities.NewGuid();
        }

        #region Properties
        //NOTICE: the setter of any property below that is not used should be implemented
        //or an exception thrown because it could be accessed by the serialization code at runtime or in a web service
        public override string Id {
            // Id and ReportId read and write Main, so the identifier travels with the Main object
            // rather than being held on the dashboard itself.
            get { return Main.Id; }
            set { Main.Id = value; }
        }

        public override Guid ReportId {
            get { return Main.ReportId; }
            set { Main.ReportId = value; }
        }

        //NOTICE: Normally we don't populate 'Name' on all of these classes
        //but since executing a dashboard chain of subreports requires quick
        //access to the child reports names we're breaking with the pattern here
        //for performance reasons
        [XmlIgnore]
        public override string Name { get; set; }

        [XmlIgnore]
        public override string Description {
            // The stored description is whatever Utilities.RemoveScriptAttacks returns for the
            // assigned value, and the getter returns that stored text unchanged. FilterDescription
            // below follows the same rule.
            get { return Main.Description; }
            set { Main.Description = Utilities.RemoveScriptAttacks(value); }
        }

        [XmlIgnore]
        public override string FilterDescription {
            get { return Main.FilterDescription; }
            set { Main.FilterDescription = Utilities.RemoveScriptAttacks(value); }
        }

        [XmlIgnore]
        public override wrReportType ReportType {
            // Always Dashboard, whatever Main.ReportType holds, and assignments are ignored. The
            // other empty setters in this region discard values in the same way, so only their
            // getters decide what callers see.
            get { return wrReportType.Dashboard; }
            set { }
        }

        [XmlIgnore]
        public override wrExportType ExportType {
            get { return Main.ExportType; }
            set { Main.ExportType = value; }
        }

        [XmlIgnore]
        public override Report.TreeShortcut ReportTreeShortcut {
            get { return Report.TreeShortcut.Run; }
            set { }
        }

        [XmlIgnore]
        public override bool AllowOutputHtml {
            // HTML output is always allowed. The PDF, CSV, Excel and RTF flags below defer to the
            // chained report.
            get { return true; }
            set { }
        }

        [XmlIgnore]
        public override bool AllowOutputPdf {
            // Reading this flag, or the CSV, Excel and RTF flags, touches ChainedReport, which
            // loads the chained report from this dashboard and PageInfo on first access.
            get { return ChainedReport.AllowOutputPdf; }
            set { }
        }

        [XmlIgnore]
        public override bool AllowOutputCsv {
            get { return ChainedReport.AllowOutputCsv; }
            set { }
        }

        [XmlIgnore]
        public override bool AllowOutputExcel {
            get { return ChainedReport.AllowOutputExcel; }
            set { }
        }

        [XmlIgnore]
        public override bool AllowOutputRtf {
            get { return ChainedReport.AllowOutputRtf; }
            set { }
        }

        [XmlIgnore]
        public override ReportEntityCollection Entities {
            get
            {
                // The factory's Active object is captured here and put back at the end, so callers
                // see the same active object after the child loads and lookups below. When there
                // was none, a blank DashboardReport is stored back instead of null.
                ReportObject oldActiveSheet = this.PageInfo.ReportObjectFactory.Active;
                if (oldActiveSheet == null)
                {
                    oldActiveSheet = new DashboardReport();
                }
                // entities is the result, and addedEntities records every id already in it, so an
                // entity shared by several tiles is added only once. Every later step checks the
                // same set before adding.
                ReportEntityCollection entities = new ReportEntityCollection(this.PageInfo);
                HashSet<string> addedEntities = new HashSet<string>();
                
                //Combine the report entities of all child reports in this dashboard tile
                foreach (DashboardAdvancedReportItem arTile in this.Layout.AdvancedReportItems)
                {
                    // The child is cast with 'as', and a tile whose child report does not load is
                    // skipped.
                    Report childReport = this.PageInfo.ReportObjectFactory.LoadFromRepository(arTile.Report, arTile.UdfData, true) as Report;
                    // Tiles whose report cannot be loaded, or that load as something other than a
                    // Report, contribute nothing.
                    if (childReport == null)
                        continue;
                    foreach (Entity ent in childReport.Entities)
                    {
                        if (!addedEntities.Contains(ent.Id))
                        {
                            addedEntities.Add(ent.Id);
                            entities.Add(ent);
                        }
                    }
                }

                // create directional links
                Graph<Join> graph = ReportJoinCollection.GenerateEntityJoinGraph(this.PageInfo, null, false);


                // Two further sets split entities by the side that reached them:
                // addedStartingEntities for ExpressView tiles and addedFinalEntities for
                // visualization tiles. They decide which join searches below apply to an entity,
                // while addedEntities still guards the result.
                HashSet<string> addedStartingEntities = new HashSet<string>();
                HashSet<string> addedFinalEntities = new HashSet<string>();
                foreach (DashboardVisualizationItem visTile in Layout.VisualizationItems)
                {
                    // A visualization tile has no stored report, so its entities come from the
                    // field texts returned by GetVisualizationFields. A tile with no fields is
                    // skipped.
                    List<string> tileFields = GetVisualizationFields(new DashboardVisualizationConverterOptions()
                        {
                            PageInfo = this.PageInfo,
                            VisualizationItem = visTile
                        });

                    if (tileFields.Count == 0)
                        continue;

                    foreach (string tileField in tileFields)
                    {


                        List<string> entityNames = new List<string>();
                        // Formula fields start with "=", and every DataFieldRegex match inside the
                        // formula is treated as an entity reference; a plain field text is used
                        // whole. Utilities.GetEntityName then reduces each reference to the entity
                        // name used as the key.
                        if (tileField.StartsWith("="))
                        {
                            MatchCollection columnMatches = EntityColumnsCollection.DataFieldRegex.Matches(tileField);
                            foreach (Match columnMatch in columnMatches)
                            {
                                entityNames.Add(columnMatch.Value);
                            }
                        }
                        else
                        {
                            entityNames.Add(tileField);
                        }
                        foreach (string entity in entityNames)
                        {
                            string entityName = Utilities.GetEntityName(entity);
                            // Names from visualization tiles are recorded on the visualization
                            // side. A name not yet in the result is looked up in setup data and
                            // added, using the name as an id, and it shares addedEntities with the
                            // ids added from child reports above.
                            if (!addedFinalEntities.Contains(entityName))
                            {
                                addedFinalEntities.Add(entityName);
                                if (!addedEntities.Contains(entityName))
                                {
                                    addedEntities.Add(entityName);
                                    entities.Add(this.PageInfo.SetupData.Entities.GetById(entityName));
                                }
                            }
                        }
                        
                    }


                }

                // ExpressView tiles put their entities on the ExpressView side, skipping any
                // already reached from a visualization tile. An ExpressView whose entity list is
                // empty contributes nothing.
                foreach (DashboardExpressViewItem evTile in Layout.ExpressViewItems)
                {
                    ExpressView.ExpressView childReport = this.PageInfo.ReportObjectFactory.LoadFromRepository(evTile.ReportName, evTile.UdfData, true) as ExpressView.ExpressView;
                    if (childReport.Entities.Count != 0)
                    {
                        foreach (Entity ent in childReport.Entities)
                        {
                            if (!addedStartingEntities.Contains(ent.Id) && !addedFinalEntities.Contains(ent.Id))
                            {
                                addedStartingEntities.Add(ent.Id);
                                if (!addedEntities.Contains(ent.Id))
                                {
                                    addedEntities.Add(ent.Id);
                                    entities.Add(ent);
                                }
                            }
                        }

                    }
                }


                // Entity collections for each side are built once, from the two sets as they stand
                // here. Entities added to the sets during the loop below are not added to these
                // collections, so every join search starts from the entities that the tiles name
                // directly.
                ReportEntityCollection evTileTables = new ReportEntityCollection(this.PageInfo);
                ReportEntityCollection vizTileTables = new ReportEntityCollection(this.PageInfo);

                foreach(string entId in addedStartingEntities)
                {
                    evTileTables.Add(this.PageInfo.SetupData.Entities.GetById(Utilities.GetEntityName(entId)));
                }
                foreach(string entId in addedFinalEntities)
                {
                    vizTileTables.Add(this.PageInfo.SetupData.Entities.GetById(Utilities.GetEntityName(entId)));
                }
                // Every entity in setup data is tested for a join to each side. The visualization
                // side accepts any join path in the graph. The ExpressView side accepts any path,
                // or only a direct join when ExpressViewDataFieldsDisplay is Direct.
                foreach (Entity ent in this.PageInfo.SetupData.Entities)
                {

                    // in case another viz tile needs this entity already
                    ReportJoinCollection joinPath;
                    // When a path exists, both ends of every join on it go onto the visualization
                    // side and into the result, so the intermediate tables needed to reach the
                    // entity are included too.
                    if (!addedFinalEntities.Contains(ent.Id) && vizTileTables.DoesJoinAnyPath(ent.Id, graph, out joinPath))
                    {
                        // try to connect to existing path
                        // add all the entities to the graph
                        foreach (Join join in joinPath)
                        {
                            if (!addedFinalEntities.Contains(join.FromEntity.Id))
                            {
                                addedFinalEntities.Add(join.FromEntity.Id);
                                if (!addedEntities.Contains(join.FromEntity.Id))
                                {
                                    addedEntities.Add(join.FromEntity.Id);
                                    entities.Add(join.FromEntity);
                                }
                            }

                            if (!addedFinalEntities.Contains(join.ToEntity.Id))
                            {
                                addedFinalEntities.Add(join.ToEntity.Id);
                                if (!addedEntities.Contains(join.ToEntity.Id))
                                {
                                    addedEntities.Add(join.ToEntity.Id);
                                    entities.Add(join.ToEntity);
                                }
                            }
                        }
                    }

                    // for the expressview, tile, if this entity is not already in the graph or directly joinable to it, try to join
                    if (!addedStartingEntities.Contains(ent.Id) && !addedFinalEntities.Contains(ent.Id))
                    {
                        // This test runs after the visualization step in the same iteration, so an
                        // entity that step has just added is not also joined to the ExpressView
                        // side.
                        ReportJoinCollection joinPath2;
                        if (this.PageInfo.SetupData.General.ExpressViewDataFieldsDisplay != DataFieldsDisplay.Direct
                            && evTileTables.DoesJoinAnyPath(ent.Id, graph, out joinPath2))
                        {
                            // try to connect to existing path
                            // add all the entities to the graph
                            foreach (Join join in joinPath2)
                            {
                                if (!addedStartingEntities.Contains(join.FromEntity.Id))
                                {
                                    addedStartingEntities.Add(join.FromEntity.Id);
                                    if (!addedEntities.Contains(join.FromEntity.Id))
                                    {
                                        addedEntities.Add(join.FromEntity.Id);
                                        entities.Add(join.FromEntity);
                                    }
                                }

                                if (!addedStartingEntities.Contains(join.ToEntity.Id))
                                {
                                    addedStartingEntities.Add(join.ToEntity.Id);
                                    if (!addedEntities.Contains(join.ToEntity.Id))
                                    {
                                        addedEntities.Add(join.ToEntity.Id);
                                        entities.Add(join.ToEntity);
                                    }
                                }
                            }
                        }
                        else if (this.PageInfo.SetupData.General.ExpressViewDataFieldsDisplay == DataFieldsDisplay.Direct
                            && evTileTables.DoesDirectlyJoinById(ent.Id))
                        {
                            // try to connect to existing path
                            // add all the entities to the graph
                            addedStartingEntities.Add(ent.Id);
                            // In Direct mode only the entity itself is added, not a path of
                            // intermediate tables.
                            if (!addedEntities.Contains(ent.Id))
                            {
                                addedEntities.Add(ent.Id);
                                entities.Add(ent);
                            }
                        }
                    }

                }
                
                this.PageInfo.ReportObjectFactory.Active = oldActiveSheet;
                return entities;
            }

            // Entities are always derived from the tiles, so assignment is refused with
            // NotSupportedException.
            set { throw new NotSupportedException(); }
        }
        #endregion

        /// <summary>
        /// Dashboards are editable and executable without further checks: both overrides return
        /// true unconditionally.
        /// </summary>
        protected override bool CanEdit()
        {
            return true;
        }

        protected override bool CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Loads the chained form of this dashboard once, through ChainedReport.LoadFromDashboard,
        /// and keeps it in chainedReport. It is kept out of the XML.
        /// </summary>
        [XmlIgnore]
        public ChainedReport ChainedReport
        {
            get {
                if (this.chainedReport == null)
                {
                    this.chainedReport = ChainedReport.LoadFromDashboard(PageInfo, this, true);
                }
                return this.chainedReport;
            }
        }
        
        [XmlIgnore]
        public override ReportServerEventCollection ServerEvents
        {
            // Created from PageInfo on the first read and reused afterwards.
            get { return serverEvents ?? (serverEvents = new ReportServerEventCollection(PageInfo)); }
        }

        #region Validation
        /// <summary>
        /// Gathers validation errors from all tile kinds into this dashboard's ValidationErrors,
        /// copying each one as a new ReportValidationError with the same type and data. Linked
        /// ExpressView tiles and advanced report tiles are reloaded and revalidated, and
        /// visualization tiles are rebuilt as temporary reports and validated.
        /// </summary>
        protected override void ValidateData(bool removeAllStaleData)
        {
            foreach (DashboardExpressViewItem evTile in this.Layout.ExpressViewItems)
            {
                // Only linked ExpressView tiles, those with a ReportName, are reloaded. When the
                // child is missing, ChildReportNotFound is recorded with the name, and the
                // continue also skips copying that tile's embedded ExpressView errors below.
                if (!string.IsNullOrEmpty(evTile.ReportName)) {
                    ReportObject child = this.PageInfo.ReportObjectFactory.LoadFromRepository(evTile.ReportName, evTile.UdfData, true);
                    if (child == null) {
                        this.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ChildReportNotFound, new[] { evTile.ReportName }));
                        continue;
                    }
                    //repeat the child's internal validation and import those errors, so that we are consistently checking that
                    //the report reference is valid and all validation of that dataset is applied in the current context
                    child.Validate(false);
                    foreach (ReportValidationError error in child.ValidationErrors)
                    {
                        this.ValidationErrors.Add(new ReportValidationError(error.ReportErrorType, error.Data));
                    }
                }
                
                //Put any validation errors onto the dashboard so that the user will know that the data inside of the dashboard tile is stale
                foreach (ReportValidationError error in evTile.ExpressView.ValidationErrors)
                {
                    // Errors already held by the tile's embedded ExpressView are copied too, such
                    // as those from the Validate call that Load makes on it.
                    this.ValidationErrors.Add(new ReportValidationError(error.ReportErrorType, error.Data));
                }
            }
            // Advanced report tiles are always reloaded by their Report path and UdfData. A
            // missing one records ChildReportNotFound with that path.
            foreach (DashboardAdvancedReportItem arTile in this.Layout.AdvancedReportItems)
            {
                //Ensure that the report still exists. 
                ReportObject child = this.PageInfo.ReportObjectFactory.LoadFromRepository(arTile.Report, arTile.UdfData, true);
                if (child == null) {
                    this.ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ChildReportNotFound, new[] { arTile.Report }));
                    continue;
                }
                //repeat the child's internal validation and import those errors, so that we are consistently checking that
                //the report reference is valid and all validation of that dataset is applied in the current context
                child.Validate(false);
                foreach (ReportValidationError error in child.ValidationErrors)
                {
                    this.ValidationErrors.Add(new ReportValidationError(error.ReportErrorType, error.Data));
                }
            }

            // ConvertVisualizationToAdvancedReport makes the temporary report the factory's Active
            // object. That is why Active is pointed back at this dashboard after the loops.
            foreach (DashboardVisualizationItem visTile in this.Layout.VisualizationItems)
            {
                Report tempReport = ConvertVisualizationToAdvancedReport(new DashboardVisualizationConverterOptions()
                {
                    PageInfo = this.PageInfo,
                    VisualizationItem = visTile
                });
                
                tempReport.Validate(false);
                foreach (ReportValidationError error in tempReport.ValidationErrors)
                {
                    this.ValidationErrors.Add(new ReportValidationError(error.ReportErrorType, error.Data));
                }
            }

            //Ensure that we keep the PageInfo.ReportObjectFactory.Active pointing back to the current report
            this.PageInfo.ReportObjectFactory.Active = this;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// GetXml, GetOuterXml and SerializeData(false) all end in Serialize and return the same
        /// XML.
        /// </summary>
        public override string GetXml()
        {
            return GetOuterXml();
        }
        
        public override string GetOuterXml()
        {
            return SerializeData(false);
        }

        public override string SerializeData(bool serializeForApi, bool embedExternals = false)
        {
            // Name is kept out of the XML, so for API output it is first copied into Api.Name and
            // travels inside the Api element. Load with isApi reads it back.
            if (serializeForApi) {
                this.Api.Name = this.Name;
            }
            return Serialize();
        }
        #endregion
        
        /// <summary>
        /// Loads the stored XML for reportName from the repository and deserializes it only to read
        /// Main.Description. PageInfo is not attached, no legacy conversion or validation runs, and
        /// the report type returned by GetReportXml is discarded.
        /// </summary>
        public static string GetDescriptionSearchText(PageInfo pageInfo, string reportName)
        {
            ReportMgmtBase repo = ReportMgmtBase.GetObject(pageInfo, null);

            wrReportType? reportType;
            string data = repo.GetReportXml(reportName, out reportType, null);

            DashboardReport dash = Deserialize(data);
            return dash.Main.Description;
        }

        /// <summary>
        /// Builds a usable dashboard from stored XML in a fixed order. It deserializes, attaches
        /// PageInfo and the name, refreshes parameters, converts legacy content and report paths,
        /// gives every tile the page context, and fixes up embedded ExpressViews and visualizations
        /// while collecting their validation errors. ValidateNewFeatures runs last. Every step
        /// after the legacy branch relies on Layout being non-null, which that branch guarantees.
        /// </summary>
        public static DashboardReport Load(PageInfo pageInfo, string name, bool isApi, string data)
        {
            DashboardReport report = Deserialize(data);
            report.PageInfo = pageInfo;
            // API loads take the name from the XML's Api element and then reset Api to an empty
            // object. Other loads use the name the caller passes.
            if (isApi)
            {
                report.Name = report.Api.Name;
                report.Api = new DashboardApiData();
            }
            else
            {
                report.Name = name;
            }

            // Each filter prompt is given the caller's PageInfo.
            foreach (FilterPrompt prompt in report.FilterPrompts)
            {
                prompt.PageInfo = pageInfo;
            }

            foreach (DashboardParameterModel param in report.ParameterModels)
            {
                // Parameters without their own default take their current value and types from
                // setup data. GetParameter is called with true, and a parameter missing from
                // setup data leaves the model as it is.
                if (!param.HasDefaultValue)
                {
                    Parameter parameter = pageInfo.SetupData.Parameters.GetParameter(param.Name, true);
                    if (parameter == null)
                        continue;
                    param.Value = parameter.Value;
                    param.DisplayValue = parameter.DisplayValue;
                    param.DataType = parameter.DataType;
                    param.DisplayDataType = parameter.DisplayDataType;
                }
            }

            // A null Layout marks the older layout-less format. ConvertFromLegacyDashboard then
            // rebuilds the whole dashboard as a new object that replaces the deserialized one, so
            // the name is passed along, and the prompt and parameter steps above only touched the
            // replaced object. Otherwise, if any ExpressView tile has no ReportName, the same XML
            // is read again as a LegacyDashboard and those tiles become visualization tiles.
            if (report.Layout == null)
            {
                report = ConvertFromLegacyDashboard(data, report.Name, pageInfo);
            } else if (report.Layout.ExpressViewItems.Any(ev => string.IsNullOrEmpty(ev.ReportName))) {
                LegacyDashboard ld
                = LegacyDashboard.Deserialize(data);
                report = ConvertLegacyVisualizations(pageInfo, report, ld);
            }

            //Convert paths from Storage to the proper Separator per PageInfo
            foreach (DashboardAdvancedReportItem advancedReportItem in report.Layout.AdvancedReportItems)
            {
                // Stored report paths use the storage separator. They are converted to the page's
                // form here, and Serialize converts them back only while it writes.
                advancedReportItem.Report = Utilities.ConvertPathFromStorage(advancedReportItem.Report);
            }

            //Convert paths from Storage to the proper Separator per PageInfo
            foreach (DashboardExpressViewItem expressViewItem in report.Layout.ExpressViewItems)
            {
                if (!String.IsNullOrEmpty(expressViewItem.ReportName)) {
                    expressViewItem.ReportName = Utilities.ConvertPathFromStorage(expressViewItem.ReportName);
                }
            }
            
            //Update the embedded report items to have a reference to the proper page info
            foreach (DashboardAdvancedReportItem advancedReportItem in report.Layout.AdvancedReportItems)
            {
                foreach (FilterValue fv in advancedReportItem.FilterValues)
                {
                    fv.PageInfo = pageInfo;
                }
                foreach (FilterPrompt fp in advancedReportItem.FilterPrompts)
                {
                    fp.PageInfo = pageInfo;
                }
            }

            //Update the embedded express view items to have a reference to the proper page info
            //and to also validate their children
            foreach (DashboardExpressViewItem expressViewItem in report.Layout.ExpressViewItems)
            {
                // The embedded ExpressView gets the page context before OnDeserialization, chart
                // field conversion and Validate run, so those later steps see this page's context.
                expressViewItem.ExpressView.UpdatePageInfo(pageInfo);
                expressViewItem.ExpressView.OnDeserialization();
                ExpressView.ExpressView.ConvertChartFieldObjects(expressViewItem.ExpressView);
                expressViewItem.ExpressView.Validate(false);

                // Set NoData rendering to default of "3" (show report) since dashboards don't have a UI option to set this
                if (string.IsNullOrEmpty(expressViewItem.ReportName))
                {
                    expressViewItem.ExpressView.ExportSettings.NoDataQualifiedMode = Report.ReportNoDataRenderType.ShowReport;
                }

                //For any ExpressView charts that are on a dashboard and have no colors, use the chart theme colors
                if (expressViewItem.ExpressView.Chart != null)
                {
                    ExpressViewChartDataColorInfo ci = expressViewItem.ExpressView.Chart.Appearance.DataColorInfo;
                    // Only a theme-coloured chart with an empty color list is filled, from
                    // ColorTheme.GetColors for its ThemeName. Explicit lists are left as stored.
                    if (ci.Type == Charts.ChartDataColorType.Theme && ci.ThemeColors.Count == 0)
                    {
                        ci.ThemeColors = ColorTheme.GetColors(pageInfo, ci.ThemeName, ReportTheme.ReportThemeType.Chart).ToList();
                    }
                }

                // The embedded ExpressView's errors, including those from the Validate call above,
                // are added to the dashboard.
                report.AddValidationErrorsFromChildReports(expressViewItem.ExpressView.ValidationErrors);
            }

            //Update the visualization items to be valid
            foreach (var viz in report.Layout.VisualizationItems)
            {
                // Visualization tiles with missing color settings get the defaults from
                // ColorTheme. CustomColors receives a new list built from the defaults.
                if (viz.VizStyle.DataColorInfo.LinearRangeColors == null)
                {
                    viz.VizStyle.DataColorInfo.LinearRangeColors = ColorTheme.DefaultLinearRangeColors;
                }
                if (viz.VizStyle.DataColorInfo.CustomColors == null)
                {
                    viz.VizStyle.DataColorInfo.CustomColors = ColorTheme.DefaultCustomColors.ToList();
                }

                // Each visualization tile is rebuilt as a temporary advanced report and validated,
                // so its errors also reach the dashboard. The temporary report itself is not kept.
                Report tempReport = ConvertVisualizationToAdvancedReport(new DashboardVisualizationConverterOptions()
                {
                    PageInfo = pageInfo,
                    VisualizationItem = viz
                });

                tempReport.Validate(false);
                report.AddValidationErrorsFromChildReports(tempReport.ValidationErrors);
            }

            // Runs last, so it also sees the dashboards produced by the legacy conversions above.
            ValidateNewFeatures(pageInfo, report);
            return report;
        }

        /// <summary>
        /// Upgrades settings that older saves lack. Only a null Version triggers the border and
        /// background migration; the TileFit, ShowChart, filter operator and filter DataType fixes
        /// below run on every call.
        /// </summary>
        private static void ValidateNewFeatures(PageInfo pageInfo, DashboardReport dashboard)
        {
            if (dashboard.Version == null)
            {
                //Report is created before the addition of border attributes and showborders
                foreach (DashboardItem item in dashboard.Layout.AllItems)
                {
                    // Borders count as shown when any side has a positive weight. For example,
                    // weights 0, 0, 2 and 0 give true, and all zeros give false.
                    item.Format.Borders.ShowBorders = (((item.Format.Borders.TopBorderWeight > 0) || (item.Format.Borders.RightBorderWeight > 0)) || (item.Format.Borders.BottomBorderWeight > 0)) || (item.Format.Borders.LeftBorderWeight > 0);

                    // Uniform borders take their single color and weight from the top side.
                    // Otherwise the uniform fields get a fixed grey color and weight 0.
                    if (item.Format.Borders.UniformBorders)
                    {
                        //if the old border is active and uniform copy it to the new attribute
                        item.Format.Borders.UniformBorderColor = item.Format.Borders.TopBorderColor;
                        item.Format.Borders.UniformBorderWeight = item.Format.Borders.TopBorderWeight;
                    }
                    else
                    {
                        //if an old border is inactive set the new attributes to the default value
                        item.Format.Borders.UniformBorderColor = "#d7d7d7";
                        item.Format.Borders.UniformBorderWeight = 0;
                    }
                }

                // A tile background counts as present when the default opacity is above 0.
                dashboard.CanvasFormat.DefaultTileHasBackground = dashboard.CanvasFormat.DefaultTileBackgroundOpacity > 0;
            }


            //Add TileFit to DashboardLayoutFit attributes since older reports will not have a value for TileFit data member
            foreach (var embeddedTextItem in dashboard.Layout.TextItems)
            {
                // Only Unknown is changed; any fit already stored is kept.
                if (embeddedTextItem.Format.TileFit == DashboardLayoutFit.Unknown) { embeddedTextItem.Format.TileFit = DashboardLayoutFit.None; }
            }
            //Update embedded expressview charts and embedded expressview Tabulars to show the ChartShow flag to being enabled
            foreach (var embeddedExpressViewItem in dashboard.Layout.ExpressViewItems)
            {
                // ShowChart is forced on for every embedded ExpressView that has a chart, on every
                // load, whatever the Version.
                if (embeddedExpressViewItem.ExpressView.Chart != null)
                {
                    embeddedExpressViewItem.ExpressView.Chart.ShowChart = true;
                }
            }

            // validate old interactive filter operators
            foreach (var filterItem in dashboard.Layout.FilterItems)
            {
                // validate the operator
                if (filterItem.Bounds == null && !filterItem.IsFromReport)
                {
                    // Applies to interactive filters that have no Bounds and did not come from a
                    // report. When the operator is one of the listed codes, it is logged at Debug
                    // level with the report, field and operator name. The operator is then set to
                    // 1, with a single empty value.
                    if (filterItem.Operator == 6
                        || filterItem.Operator == 7
                        || filterItem.Operator == 8
                        || filterItem.Operator == 9
                        || filterItem.Operator == 10
                        || filterItem.Operator == 11
                        || filterItem.Operator == 13
                        || filterItem.Operator == 15)
                    {
                        logger.Debug("Found interactive filter using unsupported operator: Report: " + dashboard.Name 
                        + ", Filter Field: " + filterItem.FieldName + ", Unsupported Operator: " + ((wrFilterOperator)filterItem.Operator).ToString());
                        filterItem.Operator = 1;
                        filterItem.Values = new List<string> { "" };
                    }
                }

                //FilterItems in Dashboards don't have a DataType member because when they are converted from old reports the DataType to was not being assigned
                var fieldEntityCol = pageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(pageInfo, filterItem.FieldName), false);
                // Every filter item, whatever its operator, gets the DataType of the setup column
                // found through its alias. When no column matches, the current DataType is kept.
                if (fieldEntityCol != null) { filterItem.DataType = fieldEntityCol.DataType; }
            }
        }

        #region Legacy Code To Be Moved To Data Layer Module
        /// <summary>
        /// Rebuilds a dashboard from legacy XML into a new object. Prompts become parameter models
        /// and filter items; text, report, visualization, filter, image and URL items become tiles;
        /// and the canvas is sized to fit them. Report and visualization tiles must be converted
        /// before the legacy filter items, because those items reference tiles by position in the
        /// id lists built along the way.
        /// </summary>
        internal static DashboardReport ConvertFromLegacyDashboard(string data, string reportName, PageInfo pageInfo)
        {
            DashboardReport report = new DashboardReport();

            //Do not change the default canvas size fit or layout syncing for legacy dashboards (otherwise tile positioning is off and the closed group heights are off)
            report.CanvasFormat.CanvasFit = DashboardLayoutFit.None;
            report.CanvasFormat.IsGridSnappingEnabled = false;
            report.CanvasFormat.IsDashboardReflowEnabled = false;
            // Name is not in the XML, so the caller's name is set explicitly.
            report.Name = reportName;

            report.PageInfo = pageInfo;
            report.Layout = new DashboardLayout();

            LegacyDashboard legacyReport = LegacyDashboard.Deserialize(data);
            report.Id = legacyReport.Main.Id;
            // Null legacy values fall back to an empty description and a white canvas background.
            report.Description = legacyReport.Main.Description == null ? "" : legacyReport.Main.Description;
            report.CanvasFormat.CanvasBackgroundColor = legacyReport.Main.BackgroundColor == null ? "#ffffff" : legacyReport.Main.BackgroundColor;
            report.Main.PromptAtExecution = legacyReport.Main.PromptAtExecution;

            // create parameter model objects from the legacy parameter prompts
            foreach (LegacyParameterPrompt legacyParamPrompt in legacyReport.ParameterPrompts)
            {
                DashboardParameterModel paramPrompt = new DashboardParameterModel();
                paramPrompt.ParameterLevel = "Dashboard";
                paramPrompt.Name = legacyParamPrompt.Name;
                paramPrompt.Description = legacyParamPrompt.PromptText;
                // Prompting follows the legacy PromptAtExecution value: Default uses the setup
                // flag IsDashboardPromptAtExecution, True gives true and False gives false. Every
                // prompt converted below uses the same rule.
                paramPrompt.Prompting = (legacyReport.Main.PromptAtExecution == DefaultBoolean.Default ? pageInfo.SetupData.General.IsDashboardPromptAtExecution : legacyReport.Main.PromptAtExecution == DefaultBoolean.True);
                paramPrompt.Interactive = true;

                // When setup data knows the parameter, its current value, display value and both
                // types are copied. Otherwise the model keeps its own defaults.
                Parameter param = pageInfo.SetupData.Parameters.GetParameter(paramPrompt.Name, true);
                if (param != null)
                {
                    paramPrompt.DisplayValue = param.DisplayValue;
                    paramPrompt.DisplayDataType = param.DisplayDataType;
                    paramPrompt.Value = param.Value;
                    paramPrompt.DataType = param.DataType;
                }
                report.ParameterModels.Add(paramPrompt);
            }

            // create filter item objects for the legacy filter prompts
            foreach (LegacyFilterPrompt legacyFiltrPrompt in legacyReport.FilterPrompts)
            {
                // Dashboard-level legacy filter prompts become filter items with IsFromReport set
                // and no Bounds. The operator check in ValidateNewFeatures skips items that come
                // from a report, so it leaves these alone.
                DashboardFilterItem fi = new DashboardFilterItem();
                fi.FilterLevel = "Dashboard";
                fi.IsFromReport = true;
                fi.FieldName = legacyFiltrPrompt.Name;
                fi.Prompting = (legacyReport.Main.PromptAtExecution == DefaultBoolean.Default ? pageInfo.SetupData.General.IsDashboardPromptAtExecution : legacyReport.Main.PromptAtExecution == DefaultBoolean.True);
                fi.Interactive = true;
                fi.PullReportSettings = true;

                report.Layout.FilterItems.Add(fi);
            }




            // calculating the total size of all the widgets of the legacy dashboard, so that we can resize the canvas to fit all the tiles
            int rightmostLocation = 0, bottommostLocation = 0;

            // create embedded text items from the legacy ones
            foreach (LegacyTextItem legacyTxtItem in legacyReport.TextItems)
            {
                DashboardTextItem newTextItem = new DashboardTextItem();
                newTextItem.Text = legacyTxtItem.Text;
                newTextItem.Format.TileFit = DashboardLayoutFit.None;
                // A missing Style is replaced by an empty one before use, because
                // LoadLegacyTileStyle and the alignment switches below read it.
                if (legacyTxtItem.Style == null)
                {
                    legacyTxtItem.Style = new LegacyDashboardItemStyle();
                }



                LoadLegacyTileStyle(legacyTxtItem.Style, newTextItem.Format, pageInfo);
                // Font defaults apply when legacy values are missing: the setup default font, size
                // 8 and color #545454. A non-null FontSize is read with Int32.Parse, which throws
                // on text that is not a whole number.
                if (!String.IsNullOrEmpty(legacyTxtItem.FontName))
                    newTextItem.TextSettings.FontFamily = legacyTxtItem.FontName;
                else
                    newTextItem.TextSettings.FontFamily = pageInfo.SetupData.General.DefaultFont;

                // handled this null for origin zero dashboards, and this somehow isn't being handled by Xml Serializer, null is different from empty string so I can't rely on that
                if (legacyTxtItem.FontSize != null)
                    newTextItem.TextSettings.FontSize = Int32.Parse(legacyTxtItem.FontSize);
                else
                    newTextItem.TextSettings.FontSize = 8;

                if (!String.IsNullOrEmpty(legacyTxtItem.ForegroundColor))
                    newTextItem.TextSettings.FontColor = legacyTxtItem.ForegroundColor;
                else
                    newTextItem.TextSettings.FontColor = "#545454";

                // Bold and italic together map to BoldItalic. With neither flag set, the weight
                // keeps its default.
                if (legacyTxtItem.Bold && legacyTxtItem.Italic)
                    newTextItem.TextSettings.FontWeight = DashboardTileFormatFontWeight.BoldItalic;
                else if (legacyTxtItem.Bold)
                    newTextItem.TextSettings.FontWeight = DashboardTileFormatFontWeight.Bold;
                else if (legacyTxtItem.Italic)
                    newTextItem.TextSettings.FontWeight = DashboardTileFormatFontWeight.Italic;

                if (legacyTxtItem.Underline)
                    newTextItem.TextSettings.Underline = DashboardTileFormatUnderline.Single;

                // Left, Justify and Right map directly, and any other horizontal alignment becomes
                // Center. Any vertical alignment other than Top or Bottom becomes Middle.
                switch (legacyTxtItem.Style.HorizontalAlign)
                {
                    case wrHorizontalAlign.Left:
                        newTextItem.TextSettings.HorizontalAlign = DashboardTileFormatHorizontalAlign.Left;
                        break;
                    case wrHorizontalAlign.Justify:
                        newTextItem.TextSettings.HorizontalAlign = DashboardTileFormatHorizontalAlign.Justify;
                        break;
                    case wrHorizontalAlign.Right:
                        newTextItem.TextSettings.HorizontalAlign = DashboardTileFormatHorizontalAlign.Right;
                        break;
                    default:
                        newTextItem.TextSettings.HorizontalAlign = DashboardTileFormatHorizontalAlign.Center;
                        break;
                }

                switch (legacyTxtItem.Style.VerticalAlign)
                {
                    case wrVerticalAlign.Top:
                        newTextItem.TextSettings.VerticalAlign = DashboardTileFormatVerticalAlign.Top;
                        break;
                    case wrVerticalAlign.Bottom:
                        newTextItem.TextSettings.VerticalAlign = DashboardTileFormatVerticalAlign.Bottom;
                        break;
                    default:
                        newTextItem.TextSettings.VerticalAlign = DashboardTileFormatVerticalAlign.Middle;
                        break;
                }

                newTextItem.TextSettings.WrapText = true;
                // Size and top are copied, and left is shifted right by 10. For example, X=100,
                // Y=40, Width=300 and Height=200 give left 110 and top 40.
                newTextItem.Bounds = new DashboardTileDimensions();
                newTextItem.Bounds.height = legacyTxtItem.Height;
                newTextItem.Bounds.width = legacyTxtItem.Width;
                newTextItem.Bounds.left = legacyTxtItem.X + 10;
                newTextItem.Bounds.top = legacyTxtItem.Y;
                report.Layout.TextItems.Add(newTextItem);

                // The extent uses the unshifted legacy position, so the example above gives right
                // 400 and bottom 240. The 30 of padding added at the end covers the 10-unit shift.
                if (legacyTxtItem.X + legacyTxtItem.Width > rightmostLocation)
                    rightmostLocation = legacyTxtItem.X + legacyTxtItem.Width;
                if (legacyTxtItem.Y + legacyTxtItem.Height > bottommostLocation)
                    bottommostLocation = legacyTxtItem.Y + legacyTxtItem.Height;
            }


            // Ids of the new report tiles, in legacy order; a legacy filter item's ReportIndex is
            // a position in this list. Each Id is read right after construction, so it is the
            // value the constructor assigns.
            List<Int32> advancedReportItemIds = new List<Int32>();
            // create embedded adv report items from the legacy ones
            foreach (LegacyReportItem advReportItem in legacyReport.ReportItems)
            {
                DashboardAdvancedReportItem newAdvReportItem = new DashboardAdvancedReportItem();

                advancedReportItemIds.Add(newAdvReportItem.Id);

                newAdvReportItem.Report = advReportItem.Report;
                newAdvReportItem.UdfData = advReportItem.UdfData;
                // The tile's prompt, value and filter lists start empty. The legacy ones become
                // dashboard parameter models and filter items that point at this tile through
                // ReportTiles.
                newAdvReportItem.FilterValues = new List<FilterValue>();
                newAdvReportItem.ParameterValues = new List<ParameterValue>();
                newAdvReportItem.FilterPrompts = new List<FilterPrompt>();
                newAdvReportItem.ParameterPrompts = new List<ParameterPrompt>();

                newAdvReportItem.Format.TileFit = DashboardLayoutFit.Width;
                newAdvReportItem.AllowSearching = advReportItem.AllowSearching;
                newAdvReportItem.AllowScrolling = advReportItem.AllowScrolling;

                //legacy reports didn't have these titles, new reports default to the report's name
                newAdvReportItem.Format.Title = "";

                if (advReportItem.Style == null)
                {
                    advReportItem.Style = new LegacyDashboardItemStyle();
                }
                LoadLegacyTileStyle(advReportItem.Style, newAdvReportItem.Format, pageInfo);

                // create parameter prompts for the embedded legacy param prompts
                foreach (LegacyParameterPrompt legacyParamPrompt in advReportItem.ParameterPrompts)
                {
                    // Report-level prompts are tied to this tile only, through its Id in
                    // ReportTiles.
                    DashboardParameterModel paramPrompt = new DashboardParameterModel();
                    paramPrompt.ParameterLevel = "Report";
                    paramPrompt.Name = legacyParamPrompt.Name;
                    paramPrompt.Description = legacyParamPrompt.PromptText;
                    paramPrompt.Prompting = (legacyReport.Main.PromptAtExecution == DefaultBoolean.Default ? pageInfo.SetupData.General.IsDashboardPromptAtExecution : legacyReport.Main.PromptAtExecution == DefaultBoolean.True);
                    paramPrompt.Interactive = true;
                    paramPrompt.ReportTiles.Add(newAdvReportItem.Id);

                    Parameter param = pageInfo.SetupData.Parameters.GetParameter(paramPrompt.Name, true);
                    if (param != null)
                    {
                        paramPrompt.DisplayValue = param.DisplayValue;
                        paramPrompt.DisplayDataType = param.DisplayDataType;
                        paramPrompt.Value = param.Value;
                        paramPrompt.DataType = param.DataType;
                    }
                    report.ParameterModels.Add(paramPrompt);
                }

                // create parameter prompts for the embedded legacy param values
                foreach (LegacyParameterValue legacyParamVal in advReportItem.ParameterValues)
                {
                    // Fixed legacy parameter values become models that neither prompt nor interact
                    // and carry the stored value and display value.
                    DashboardParameterModel paramPrompt = new DashboardParameterModel();
                    
                    paramPrompt.ParameterLevel = "Report";
                    paramPrompt.Name = legacyParamVal.Name;
                    paramPrompt.Prompting = false;
                    paramPrompt.Interactive = false;
                    paramPrompt.ReportTiles.Add(newAdvReportItem.Id);
                    paramPrompt.Value = legacyParamVal.Value;
                    paramPrompt.DisplayValue = legacyParamVal.DisplayValue;
                    
                    report.ParameterModels.Add(paramPrompt);
                }

                // create filter prompts from the embedded legacy filter prompts
                foreach (LegacyFilterPrompt legacyFilterPrompt in advReportItem.FilterPrompts)
                {
                    // Report-level filter prompts keep their field name and take their settings
                    // from the report, since PullReportSettings is set.
                    DashboardFilterItem fi = new DashboardFilterItem();
                    fi.FilterLevel = "Report";
                    fi.IsFromReport = true;
                    fi.FieldName = legacyFilterPrompt.Name;
                    fi.Prompting = (legacyReport.Main.PromptAtExecution == DefaultBoolean.Default ? pageInfo.SetupData.General.IsDashboardPromptAtExecution : legacyReport.Main.PromptAtExecution == DefaultBoolean.True);
                    fi.Interactive = true;
                    fi.ReportTiles.Add(newAdvReportItem.Id);
                    fi.PullReportSettings = true;
                    report.Layout.FilterItems.Add(fi);
                }

                // create filter items for the embedded legacy filters
                foreach (LegacyFilterValue fv in advReportItem.FilterValues)
                {
                    // Fixed legacy filters keep their operator, cast to its integer code, and
                    // every value in order. They are neither prompted nor interactive.
                    DashboardFilterItem fi = new DashboardFilterItem();
                    fi.FilterLevel = "Report";
                    fi.IsFromReport = true;
                    fi.Operator = (int) fv.Operator;

                    foreach (string val in fv.Values)
                    {
                        fi.Values.Add(val);
                    }
                    fi.FieldName = fv.Name;
                    fi.Prompting = false;
                    fi.Interactive = false;
                    fi.ReportTiles.Add(newAdvReportItem.Id);
                   
                    report.Layout.FilterItems.Add(fi);
                }
                newAdvReportItem.Bounds = new DashboardTileDimensions();
                newAdvReportItem.Bounds.height = advReportItem.Height;
                newAdvReportItem.Bounds.width = advReportItem.Width;
                newAdvReportItem.Bounds.left = advReportItem.X + 10;
                newAdvReportItem.Bounds.top = advReportItem.Y;
                report.Layout.AdvancedReportItems.Add(newAdvReportItem);

                if (advReportItem.X + advReportItem.Width > rightmostLocation)
                    rightmostLocation = advReportItem.X + advReportItem.Width;
                if (advReportItem.Y + advReportItem.Height > bottommostLocation)
                    bottommostLocation = advReportItem.Y + advReportItem.Height;
            }
            



            // create embedded viz items from the legacy ones
            List<Int32> visualizationItemIds = new List<Int32>();
            // Each visualization tile's Id is recorded in legacy order; a legacy filter item's
            // EmbeddedVisualizationIndex is a position in this list.
            foreach (LegacyEmbeddedVizItem legacyVizItem in legacyReport.EmbeddedVisualizationItems)
            {
                DashboardVisualizationItem newVizItem = BuildVizTileFromLegacy(legacyVizItem, report, pageInfo);
                
                visualizationItemIds.Add(newVizItem.Id);
                
                newVizItem.Format.TileFit = DashboardLayoutFit.All;

                if (legacyVizItem.Style == null)
                    legacyVizItem.Style = new LegacyDashboardItemStyle();
                LoadLegacyTileStyle(legacyVizItem.Style, newVizItem.Format, pageInfo);

                // Legacy visualization filters hold an alias in Name. FilterText is set to the id
                // that ConvertAliasToId returns for it, and the filter is then kept on the tile.
                foreach (SerializableFilter item in legacyVizItem.Visualization.Filters)
                {
                    item.FilterText = Utilities.ConvertAliasToId(pageInfo, item.Name);
                    newVizItem.AdvancedVisualizationFilters.Add(item);
                }

                newVizItem.Bounds = new DashboardTileDimensions();
                newVizItem.Bounds.height = legacyVizItem.Height;
                newVizItem.Bounds.width = legacyVizItem.Width;
                newVizItem.Bounds.left = legacyVizItem.X + 10;
                newVizItem.Bounds.top = legacyVizItem.Y;
                report.Layout.VisualizationItems.Add(newVizItem);

                if (legacyVizItem.X + legacyVizItem.Width > rightmostLocation)
                    rightmostLocation = legacyVizItem.X + legacyVizItem.Width;
                if (legacyVizItem.Y + legacyVizItem.Height > bottommostLocation)
                    bottommostLocation = legacyVizItem.Y + legacyVizItem.Height;
            }

            // create embedded filter items from the legacy ones
            foreach (LegacyFilterItem legacyFilterItem in legacyReport.FilterItems)
            {
                // Legacy filter items become interactive dashboard filters. The legacy type string
                // picks the control style and operator, and their tile links are rebuilt from
                // index lists.
                var filter = new DashboardFilterItem();
                filter.FieldName = legacyFilterItem.Text;
                filter.Break = legacyFilterItem.Break;
                
                // Only these four type strings are known. Any other type throws, which stops the
                // whole conversion.
                switch (legacyFilterItem.Type)
                {
                    case "SingleChoice":
                        filter.InteractiveBasicStyle = DashboardFilterInteractiveBasicStyle.SingleSelect;
                        filter.Operator = (int)wrFilterOperator.EqualTo;
                        break;
                    case "MultiChoice":
                        filter.InteractiveBasicStyle = DashboardFilterInteractiveBasicStyle.MultiSelect;
                        filter.Operator = (int)wrFilterOperator.OneOf;
                        break;
                    case "RangeSlider":
                        filter.InteractiveBasicStyle = DashboardFilterInteractiveBasicStyle.RangeSlider;
                        filter.Operator = (int)wrFilterOperator.Between;
                        break;
                    case "SingleSlider":
                        filter.InteractiveBasicStyle = DashboardFilterInteractiveBasicStyle.SingleSlider;
                        filter.Operator = (int)wrFilterOperator.EqualTo;
                        break;
                    default:
                        throw new Exception("Unknown filter type");
                }

                filter.Values = new List<string>();
                filter.FilterLevel = "Dashboard";
                filter.Prompting = false;
                filter.Interactive = true;
                // legacy dashboards don't have the option to disallow operators from interactive filters so we explicitly set withoperator to false.
                filter.WithOperator = false;
                
                var fieldEntityCol = pageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(pageInfo, filter.FieldName), true);
                if (fieldEntityCol != null) { filter.DataType = fieldEntityCol.DataType; }

                // mapping their assigned report and report EV tiles in the legacy format (zero-index positioning from the above list of size matching index to Dataports) to the (1-index referencing element array) format in the new format
                filter.ReportTiles = new List<Int32>();
                // ReportIndex and EmbeddedVisualizationIndex are zero-based positions in the two
                // id lists, and both map into the same ReportTiles list. For example, ReportIndex
                // [1] with two converted report tiles adds the second tile's Id. An index past the
                // end throws ArgumentOutOfRangeException.
                foreach (int reportTile in legacyFilterItem.ReportIndex)
                {
                    filter.ReportTiles.Add(advancedReportItemIds[reportTile]);
                }
                foreach (int reportEVTile in legacyFilterItem.EmbeddedVisualizationIndex)
                {
                    filter.ReportTiles.Add(visualizationItemIds[reportEVTile]);
                }

                filter.IsFromReport = false;
                // Only "Vertical" stays vertical; any other style, including null, becomes
                // "Horizontal". Likewise, only "Ascending" gives an ascending sort, and anything
                // else gives descending.
                filter.Orientation = legacyFilterItem.FilterStyle == "Vertical" ? "Vertical" : "Horizontal";

                filter.ContentFormatting = new DashboardTileTextFormatting();

                filter.SelectorColor = filter.InteractiveBasicStyle == DashboardFilterInteractiveBasicStyle.MultiSelect ? "#808080" : "#F7F7F7";
                // The number and date formatting of the filter values is mapped field by field
                // from the legacy data format.
                filter.DataFormat = ConvertLegacyFilterDataFormat(legacyFilterItem.Format, pageInfo);
                filter.SortDirection = legacyFilterItem.SortDirection == "Ascending" ? "ascending" : "descending";
                filter.PullFromDatabase = false;
                filter.FilterTitle = "";

                // As with the other tile types, a missing filter Style is replaced with an
                // empty one before use.
                if (legacyFilterItem.Style == null)
                    legacyFilterItem.Style = new LegacyDashboardItemStyle();
                LoadLegacyTileStyle(legacyFilterItem.Style, filter.Format, pageInfo);

                if (!String.IsNullOrEmpty(legacyFilterItem.FontName))
                    filter.ContentFormatting.FontFamily = legacyFilterItem.FontName;
                else
                    filter.ContentFormatting.FontFamily = pageInfo.SetupData.General.DefaultFont;
                
                // handled this null for origin zero dashboards, and this somehow isn't being handled by Xml Serializer, null is different from empty string so I can't rely on that
                if (legacyFilterItem.FontSize != null)
                    filter.ContentFormatting.FontSize = Int32.Parse(legacyFilterItem.FontSize);
                else
                    filter.ContentFormatting.FontSize = 8;

                if (!String.IsNullOrEmpty(legacyFilterItem.ForegroundColor))
                    filter.ContentFormatting.FontColor = legacyFilterItem.ForegroundColor;
                else
                    filter.ContentFormatting.FontColor = "#545454";

                if (legacyFilterItem.Bold && legacyFilterItem.Italic)
                    filter.ContentFormatting.FontWeight = DashboardTileFormatFontWeight.BoldItalic;
                else if (legacyFilterItem.Bold)
                    filter.ContentFormatting.FontWeight = DashboardTileFormatFontWeight.Bold;
                else if (legacyFilterItem.Italic)
                    filter.ContentFormatting.FontWeight = DashboardTileFormatFontWeight.Italic;

                if (legacyFilterItem.Underline)
                    filter.ContentFormatting.Underline = DashboardTileFormatUnderline.Single;

                switch (legacyFilterItem.Style.HorizontalAlign)
                {
                    case wrHorizontalAlign.Left:
                        filter.ContentFormatting.HorizontalAlign = DashboardTileFormatHorizontalAlign.Left;
                        break;
                    case wrHorizontalAlign.Justify:
                        filter.ContentFormatting.HorizontalAlign = DashboardTileFormatHorizontalAlign.Justify;
                        break;
                    case wrHorizontalAlign.Right:
                        filter.ContentFormatting.HorizontalAlign = DashboardTileFormatHorizontalAlign.Right;
                        break;
                    default:
                        filter.ContentFormatting.HorizontalAlign = DashboardTileFormatHorizontalAlign.Center;
                        break;
                }

                switch (legacyFilterItem.Style.VerticalAlign)
                {
                    case wrVerticalAlign.Top:
                        filter.ContentFormatting.VerticalAlign = DashboardTileFormatVerticalAlign.Top;
                        break;
                    case wrVerticalAlign.Bottom:
                        filter.ContentFormatting.VerticalAlign = DashboardTileFormatVerticalAlign.Bottom;
                        break;
                    default:
                        filter.ContentFormatting.VerticalAlign = DashboardTileFormatVerticalAlign.Middle;
                        break;
                }
                
                filter.Bounds = new DashboardTileDimensions();
                filter.Bounds.height = legacyFilterItem.Height;
                filter.Bounds.width = legacyFilterItem.Width;
                filter.Bounds.left = legacyFilterItem.X + 10;
                filter.Bounds.top = legacyFilterItem.Y;
                report.Layout.FilterItems.Add(filter);

                if (legacyFilterItem.X + legacyFilterItem.Width > rightmostLocation)
                {
                    rightmostLocation = legacyFilterItem.X + legacyFilterItem.Width;
                }
                if (legacyFilterItem.Y + legacyFilterItem.Height > bottommostLocation)
                {
                    bottommostLocation = legacyFilterItem.Y + legacyFilterItem.Height;
                }
            }

            // create embedded image items from the legacy ones
            foreach (LegacyImageItem legacyImgItem in legacyReport.ImageItems)
            {
                DashboardImageItem imgItem = new DashboardImageItem();


                // The image bytes are embedded as a base64 data URI. Convert.ToBase64String throws
                // when the byte array is null.
                imgItem.Image = "data:image;base64," + Convert.ToBase64String(legacyImgItem.Image);
                imgItem.ImageName = "";
                // Justify alignment gives TileFit Width, and any other alignment or a missing
                // Style gives None. This check runs before a missing Style is replaced.
                if (legacyImgItem.Style != null && legacyImgItem.Style.HorizontalAlign == wrHorizontalAlign.Justify)
                    imgItem.Format.TileFit = DashboardLayoutFit.Width;
                else
                    imgItem.Format.TileFit = DashboardLayoutFit.None;

                if (legacyImgItem.Style == null)
                {
                    legacyImgItem.Style = new LegacyDashboardItemStyle();
                }
                LoadLegacyTileStyle(legacyImgItem.Style, imgItem.Format, pageInfo);
                imgItem.Bounds = new DashboardTileDimensions();
                imgItem.Bounds.height = legacyImgItem.Height;
                imgItem.Bounds.width = legacyImgItem.Width;
                imgItem.Bounds.left = legacyImgItem.X + 10;
                imgItem.Bounds.top = legacyImgItem.Y;
                report.Layout.ImageItems.Add(imgItem);

                if (legacyImgItem.X + legacyImgItem.Width > rightmostLocation)
                    rightmostLocation = legacyImgItem.X + legacyImgItem.Width;
                if (legacyImgItem.Y + legacyImgItem.Height > bottommostLocation)
                    bottommostLocation = legacyImgItem.Y + legacyImgItem.Height;
            }

            // create embedded url items from the legacy ones
            foreach (LegacyUrlItem legacyUrlItem in legacyReport.UrlItems)
            {
                DashboardUrlItem urlItem = new DashboardUrlItem();
                urlItem.Url = legacyUrlItem.Url;
                urlItem.Format.TileFit = DashboardLayoutFit.None;

                if (legacyUrlItem.Style == null)
                {
                    legacyUrlItem.Style = new LegacyDashboardItemStyle();
                }
                LoadLegacyTileStyle(legacyUrlItem.Style, urlItem.Format, pageInfo);
                urlItem.Bounds = new DashboardTileDimensions();
                urlItem.Bounds.height = legacyUrlItem.Height;
                urlItem.Bounds.width = legacyUrlItem.Width;
                urlItem.Bounds.left = legacyUrlItem.X + 10;
                urlItem.Bounds.top = legacyUrlItem.Y;
                report.Layout.UrlItems.Add(urlItem);

                if (legacyUrlItem.X + legacyUrlItem.Width > rightmostLocation)
                    rightmostLocation = legacyUrlItem.X + legacyUrlItem.Width;
                if (legacyUrlItem.Y + legacyUrlItem.Height > bottommostLocation)
                    bottommostLocation = legacyUrlItem.Y + legacyUrlItem.Height;
            }

            // calculating the total size of all the widgets of the new dashboard, setting the new dashboard's canvas size to the lower bound of 1350 x 550 with padding
            report.CanvasFormat.CanvasWidth = Math.Max(1350, rightmostLocation + 30);
            // Canvas width and height are the largest extent plus 30, with minimums of 1350 and
            // 550. For example, a rightmost extent of 1500 and a bottom extent of 400 give 1530 by
            // 550.
            report.CanvasFormat.CanvasHeight = Math.Max(550, bottommostLocation + 30);

            return report;
        }

        /// <summary>
        /// Maps a legacy tile style onto a new tile format. Title settings always come from setup
        /// defaults, and title backgrounds and shadows are switched off. Background and border
        /// values come from the legacy style, with colors copied only when non-empty.
        /// </summary>
        private static void LoadLegacyTileStyle(LegacyDashboardItemStyle oldStyle, DashboardTileFormat newStyle, PageInfo pageInfo)
        {
            newStyle.TitleFont = pageInfo.SetupData.General.DefaultFont;
            newStyle.TitleFontSize = pageInfo.SetupData.General.DefaultFontSize;
            newStyle.TitleFontColor = "#545454";
            newStyle.TitleHorizontalAlign = DashboardTileFormatHorizontalAlign.Center;
            newStyle.TitleUnderline = DashboardTileFormatUnderline.None;
            
            newStyle.TileBackgroundOpacity = 100;
            // A non-empty legacy background color turns the tile background on at full opacity.
            // Otherwise the background is white and switched off.
            if (!String.IsNullOrEmpty(oldStyle.BackgroundColor))
            {
                newStyle.TileBackgroundColor = oldStyle.BackgroundColor;
                newStyle.HasTileBackground = true;
            }
            else
            {
                newStyle.TileBackgroundColor = "#ffffff";
                newStyle.HasTileBackground = false;
            }

            // no longer supported legacy feature, needs to be called off in new report to match behavior
            newStyle.HasTileTitleBackground = false;
            newStyle.TileTitleBackgroundColor = "#ffffff";
            newStyle.TileTitleBackgroundOpacity = 100;
            
            if (!String.IsNullOrEmpty(oldStyle.BorderBottomColor))
            {
                newStyle.Borders.BottomBorderColor = oldStyle.BorderBottomColor;
            }
            newStyle.Borders.BottomBorderWeight = oldStyle.BorderBottomWidth;
            
            if (!String.IsNullOrEmpty(oldStyle.BorderLeftColor))
            {
                newStyle.Borders.LeftBorderColor = oldStyle.BorderLeftColor;
            }
            newStyle.Borders.LeftBorderWeight = oldStyle.BorderLeftWidth;

            if (!String.IsNullOrEmpty(oldStyle.BorderRightColor))
            {
                newStyle.Borders.RightBorderColor = oldStyle.BorderRightColor;
            }
            newStyle.Borders.RightBorderWeight = oldStyle.BorderRightWidth;

            // The top border also supplies the uniform color and weight. The uniform color is set
            // only when the top color is non-empty.
            if (!String.IsNullOrEmpty(oldStyle.BorderTopColor))
            {
                newStyle.Borders.TopBorderColor = oldStyle.BorderTopColor;
                newStyle.Borders.UniformBorderColor = oldStyle.BorderTopColor;
            }
            newStyle.Borders.TopBorderWeight = oldStyle.BorderTopWidth;
            //legacy reports have only one border weight, set the new format's independent border weights to the legacy weight
            newStyle.Borders.UniformBorderWeight = oldStyle.BorderTopWidth;
            

            //If old border isn't 0,map it to the new border attributes
            //those attributes will only be applied to the tile if uniform borders is true
            newStyle.Borders.ShowBorders = true;
            //Compare the bottom border of legacy dashboards to the other three
            bool uniform = !(String.IsNullOrEmpty(oldStyle.BorderTopColor))
                && oldStyle.BorderTopColor == oldStyle.BorderRightColor
                && oldStyle.BorderTopColor == oldStyle.BorderBottomColor
                && oldStyle.BorderTopColor == oldStyle.BorderLeftColor
                && oldStyle.BorderTopWidth == oldStyle.BorderRightWidth
                && oldStyle.BorderTopWidth == oldStyle.BorderBottomWidth
                && oldStyle.BorderTopWidth == oldStyle.BorderLeftWidth;
            // Borders are uniform only when the top color is non-empty and all four colors and
            // widths match. For example, four sides of one color at width 1 give true, and a
            // bottom width of 2 gives false. For converted dashboards, whose Version is null,
            // ValidateNewFeatures later recomputes ShowBorders from the weights and resets the
            // uniform fields when this is false.
            newStyle.Borders.UniformBorders = uniform;

            // Rounded legacy edges map to a radius of 20, and square ones to 0.
            newStyle.Borders.BorderRadius = oldStyle.RoundedEdges ? 20 : 0;

            newStyle.HasTileShadow = false;
        }

        /// <summary>
        /// Copies the legacy filter data format into a CellFormat for the page; each Has flag maps
        /// to the matching Use flag.
        /// </summary>
        private static CellFormat ConvertLegacyFilterDataFormat(LegacyDashboardFilterDataFormat oldFormat, PageInfo pageInfo)
        {
            return new CellFormat(pageInfo)
            {
                Type = oldFormat.Type,
                DecimalPlaces = oldFormat.DecimalPlaces,
                DecimalSymbol = oldFormat.DecimalSymbol,
                UseSeparator = oldFormat.HasSeparator,
                SeparatorSymbol = oldFormat.SeparatorSymbol,
                UseCurrency = oldFormat.HasCurrency,
                CurrencySymbol = oldFormat.CurrencySymbol,
                UsePercentSign = oldFormat.HasPercentSign,
                UseNegativeSymbol = oldFormat.HasNegativeSymbol,
                UseNegativeParens = oldFormat.HasNegativeParens,
                DateTimeFormat = oldFormat.DateTimeFormat
            };
        }

        /// <summary>
        /// Converts each embedded legacy ExpressView item without a report name into a visualization tile
        /// and removes the ExpressView item from the new dashboard's layout
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="newReport"></param>
        /// <param name="legacyReport"></param>
        internal static DashboardReport ConvertLegacyVisualizations(PageInfo pageInfo, DashboardReport newReport, LegacyDashboard legacyReport)
        {
            // Walks the legacy ExpressView list backwards, so RemoveAt(i) on the new layout does
            // not shift items not yet visited. Index i is applied to both lists. This relies on
            // the legacy and new layouts listing the same ExpressView items in the same order,
            // which holds because Load reads both from the same XML.
            for (int i = legacyReport.Layout.ExpressViewItems.Count - 1; i >= 0; i--)
            {
                LegacyExpressViewItem item = legacyReport.Layout.ExpressViewItems[i];
                if (string.IsNullOrEmpty(item.ReportName))
                {
                    ExpressView.ExpressView.ConvertChartFieldObjects(item.ExpressView);
                    DashboardVisualizationItem visualizationItem = new DashboardVisualizationItem();
                    
                    // TileState 0 (Chart) means a chart type, otherwise, it's tabular
                    visualizationItem.ChartType = (item.TileState == DashboardExpressViewTileState.Chart) ? item.ExpressView.Chart.ChartType.ToLower() : "tabular";
                    visualizationItem.Id = item.Id;
                    if (visualizationItem.ChartType == "tabular")
                    {
                        // converting group by fields to dasboard visualization data objects in the dataLabels section
                        foreach (ExpressViewGroupByField groupByField in item.ExpressView.GroupByFields)
                        {
                            // Tabular: each group-by field becomes a data label counted with Count
                            // and sorted by its IsSortedAscending flag.
                            DashboardVisualizationDataObject dataObject = new DashboardVisualizationDataObject();
                            dataObject.FieldText = groupByField.BreakText;
                            dataObject.AggType = CellAggFunction.AggMethod.Count;
                            dataObject.Sort = groupByField.IsSortedAscending ? DashboardVisualizationItem.DashboardVizDatObjectSort.Asc : DashboardVisualizationItem.DashboardVizDatObjectSort.Desc;
                            dataObject.SeriesName = groupByField.FormulaTitle;
                            visualizationItem.DataLabels.Add(dataObject);
                        }
                        
                        // converting breaks into dataValues
                        foreach (ExpressViewColumn column in item.ExpressView.Columns)
                        {
                            // Each column becomes a data value. Its sort comes from the
                            // ExpressView sort with the same text, or is None when there is no
                            // such sort.
                            DashboardVisualizationDataObject vizDataObject = new DashboardVisualizationDataObject();
                            vizDataObject.FieldText = column.ColumnText;
                            vizDataObject.AggType = column.AggType;
                            vizDataObject.SeriesName = column.FormulaTitle;
                            ExpressViewSort sortBy = item.ExpressView.Sorts.Find(sort => sort.SortText == vizDataObject.FieldText);
                            if (sortBy != null)
                            {
                                vizDataObject.Sort = sortBy.IsAscending ? DashboardVisualizationItem.DashboardVizDatObjectSort.Asc : DashboardVisualizationItem.DashboardVizDatObjectSort.Desc;
                            }
                            else
                            {
                                vizDataObject.Sort = DashboardVisualizationItem.DashboardVizDatObjectSort.None;
                            }
                            visualizationItem.DataValues.Add(vizDataObject);
                        }
                    }
                    else
                    {
                        // Chart: labels and values are cloned into one list, and positions below
                        // LabelsFields.Count are labels. The first label becomes the data label,
                        // and each further label overwrites SeriesLabel, so labels A, B and C give
                        // data label A and series label C. Values follow in order.
                        List<ExpressViewChartFieldObject> labels = item.ExpressView.Chart.LabelsFields.ConvertAll<ExpressViewChartFieldObject>(label => label.Clone());
                        labels = labels.Concat(item.ExpressView.Chart.ValuesFields.Select(value => value.Clone())).ToList<ExpressViewChartFieldObject>();
                        for (int xIndex = 0; xIndex < labels.Count(); xIndex++) 
                        {
                            ExpressViewChartFieldObject label = labels[xIndex];
                            DashboardVisualizationDataObject dataObject = new DashboardVisualizationDataObject();
                            dataObject.FieldText = label.GetFieldName(item.ExpressView);
                            dataObject.AggType = label.AggType;
                            dataObject.SeriesName = label.SeriesName;
                            if (xIndex < item.ExpressView.Chart.LabelsFields.Count)
                            {
                                // if more than one data label, treat the second as series label for tiles
                                if (visualizationItem.DataLabels.Count >= 1)
                                {
                                    visualizationItem.SeriesLabel = dataObject;
                                }
                                else
                                {
                                    visualizationItem.DataLabels.Add(dataObject);
                                }
                            }
                            else
                            {
                                visualizationItem.DataValues.Add(dataObject);
                            }
                        }
                    }

                    foreach (SerializableFilter filter in item.DashboardVisualizationFilters)
                    {
                        // copying Filter (aka Advanced Viz Filter) name to the FilterText field, because they're now supposed to contain field IDs (Deserialization is a bit funny)
                        if (String.IsNullOrEmpty(filter.FilterText) && !String.IsNullOrEmpty(filter.Name))
                        {
                            filter.FilterText = filter.Name;
                        }
                        // Filters whose FilterText is empty take their Name, and the text is then
                        // converted from alias to id.
                        filter.FilterText = Utilities.ConvertAliasToId(pageInfo, filter.FilterText);
                        visualizationItem.AdvancedVisualizationFilters.Add(filter);
                    }

                    // Formatting and the reload interval are copied, and the tile format is
                    // cloned. Bounds are copied without the 10-unit shift that
                    // ConvertFromLegacyDashboard applies.
                    visualizationItem = ApplyLegacyFormattingToVisualization(pageInfo, visualizationItem, item);
                    visualizationItem.Format = DashboardTileFormat.CloneFromObject(item.Format);
                    visualizationItem.ReloadInterval = item.ReloadInterval;
                    visualizationItem.Bounds = new DashboardTileDimensions();
                    visualizationItem.Bounds.height = item.Bounds.height;
                    visualizationItem.Bounds.width = item.Bounds.width;
                    visualizationItem.Bounds.left = item.Bounds.left;
                    visualizationItem.Bounds.top = item.Bounds.top;
                    newReport.Layout.VisualizationItems.Add(visualizationItem);
                    // and remove the item (otherwise dashboard requires it to exist and do extra work)
                    newReport.Layout.ExpressViewItems.RemoveAt(i);
                }
            }
            return newReport;
        }

        /// <summary>
        /// legend formatting in legacy visualizations exist, but are mostly ignored, the format attribute is the only value that affects charts. TableFormat can affect tabular visualization items, but they are already set at this point
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="newVizTile"></param>
        /// <param name="evTile"></param>
        /// <returns>DashboardVisualizationItem</returns>
        private static DashboardVisualizationItem ApplyLegacyFormattingToVisualization(PageInfo pageInfo, DashboardVisualizationItem newVizTile, LegacyExpressViewItem evTile)
        {
            // Copies chart appearance into the new style. Titles and subtitles are shown only when
            // non-empty, and axis labels when either axis title is non-empty.
            newVizTile.VizStyle.ShowChartTitle = !(String.IsNullOrEmpty(evTile.ExpressView.Chart.Appearance.Title));
            newVizTile.VizStyle.ChartTitle = evTile.ExpressView.Chart.Appearance.Title;
            newVizTile.VizStyle.ChartTitlePosition = evTile.ExpressView.Chart.Appearance.Style.TitlePosition;
            newVizTile.VizStyle.ChartTitleFontFamily = evTile.ExpressView.Chart.Appearance.Style.TitleFontFamily;
            newVizTile.VizStyle.ChartTitleFontColor = evTile.ExpressView.Chart.Appearance.Style.TitleFontColor;
            newVizTile.VizStyle.ChartTitleFontSize = evTile.ExpressView.Chart.Appearance.Style.TitleFontSize;
            newVizTile.VizStyle.ShowSubtitle = !(String.IsNullOrEmpty(evTile.ExpressView.Chart.Appearance.Subtitle));
            newVizTile.VizStyle.Subtitle = evTile.ExpressView.Chart.Appearance.Subtitle;
            newVizTile.VizStyle.SubtitleFontFamily = evTile.ExpressView.Chart.Appearance.Style.SubtitleFontFamily;
            newVizTile.VizStyle.SubtitleFontColor = evTile.ExpressView.Chart.Appearance.Style.SubtitleFontColor;
            newVizTile.VizStyle.SubtitleFontSize = evTile.ExpressView.Chart.Appearance.Style.SubtitleFontSize;
            newVizTile.VizStyle.ShowAxesLabels = !(String.IsNullOrEmpty(evTile.ExpressView.Chart.Appearance.XAxisTitle)) || !(String.IsNullOrEmpty(evTile.ExpressView.Chart.Appearance.YAxisTitle));
            newVizTile.VizStyle.XAxisTitle = evTile.ExpressView.Chart.Appearance.XAxisTitle;
            newVizTile.VizStyle.YAxisTitle = evTile.ExpressView.Chart.Appearance.YAxisTitle;
            newVizTile.VizStyle.AxisLabelFontFamily = evTile.ExpressView.Chart.Appearance.Style.LabelsFontFamily;
            newVizTile.VizStyle.AxisLabelFontColor = evTile.ExpressView.Chart.Appearance.Style.LabelsFontColor;
            newVizTile.VizStyle.AxisLabelFontSize = evTile.ExpressView.Chart.Appearance.Style.LabelsFontSize;
            newVizTile.VizStyle.AxisLabelDisplay = evTile.ExpressView.Chart.Appearance.LabelDisplay;
            newVizTile.VizStyle.PointLabelsContent = evTile.ExpressView.Chart.Appearance.PointLabelsContent;
            newVizTile.VizStyle.LegendDisplay = evTile.ExpressView.Chart.Appearance.LegendDisplay;
            newVizTile.VizStyle.Is3D = evTile.ExpressView.Chart.Appearance.Is3D;
            if (newVizTile.ChartType == "tabular")
            {
                // Tabular tiles take their colors from the ExpressView format theme. A name that
                // resolves to a chart theme is used as a theme. Otherwise custom colors come from
                // the group header backgrounds of the ExpressView theme with that name, or from
                // the tile's own formatting when no such theme exists. With no theme name, the
                // tile's own group header colors are used.
                if (!String.IsNullOrEmpty(evTile.ExpressView.Formatting.FormatTheme))
                {
                    if ((ColorTheme)ReportTheme.GetTheme(pageInfo, ReportTheme.ReportThemeType.Chart, evTile.ExpressView.Formatting.FormatTheme) != null)
                    {
                        newVizTile.VizStyle.DataColorInfo.Type = Charts.ChartDataColorType.Theme;
                        newVizTile.VizStyle.DataColorInfo.ThemeName = evTile.ExpressView.Formatting.FormatTheme;
                    }
                    else
                    {
                        newVizTile.VizStyle.DataColorInfo.Type = Charts.ChartDataColorType.CustomColors;
                        ExpressViewTheme theme = (ExpressViewTheme)ReportTheme.GetTheme(pageInfo, ReportTheme.ReportThemeType.ExpressView, evTile.ExpressView.Formatting.FormatTheme);
                        if (theme != null)
                        {
                            newVizTile.VizStyle.DataColorInfo.CustomColors = theme.ReportFormat.GroupHeaderFormats.Select(gh => gh.BackgroundColor).ToList();
                        }
                        else
                        {
                            newVizTile.VizStyle.DataColorInfo.CustomColors = evTile.ExpressView.Formatting.GroupHeaderFormats.Select(gh => gh.BackgroundColor).ToList();
                        }
                    }
                }
                else
                {
                    newVizTile.VizStyle.DataColorInfo.Type = Charts.ChartDataColorType.CustomColors;
                    List<String> customColors = evTile.ExpressView.Formatting.GroupHeaderFormats.Select(gh => gh.BackgroundColor).ToList();
                    newVizTile.VizStyle.DataColorInfo.CustomColors = customColors;
                }
            }
            else
            {
                // Chart tiles copy the chart's color settings, with the linear and custom colors
                // copied into a new array and list.
                newVizTile.VizStyle.DataColorInfo.Type = evTile.ExpressView.Chart.Appearance.DataColorInfo.Type;
                newVizTile.VizStyle.DataColorInfo.ThemeName = evTile.ExpressView.Chart.Appearance.DataColorInfo.ThemeName;
                newVizTile.VizStyle.DataColorInfo.LinearRangeColors = evTile.ExpressView.Chart.Appearance.DataColorInfo.LinearRangeColors.Select(color => color).ToArray();
                newVizTile.VizStyle.DataColorInfo.CustomColors = evTile.ExpressView.Chart.Appearance.DataColorInfo.CustomColors.Select(color => color).ToList();
            }

            newVizTile.VizStyle.NumberFormat.KPIValueFormat = evTile.ExpressView.Chart.Appearance.KPIValueFormat;
            // Decimals are used only when DecimalPlaces is above 0, and negative places are
            // clamped to 0. For example, -1 gives UseDecimal false and 0 places, while 2 gives
            // true and 2 places.
            newVizTile.VizStyle.NumberFormat.UseDecimal = evTile.ExpressView.Chart.Appearance.NumberFormat.DecimalPlaces > 0;
            newVizTile.VizStyle.NumberFormat.DecimalSymbol = evTile.ExpressView.Chart.Appearance.NumberFormat.DecimalSymbol;
            newVizTile.VizStyle.NumberFormat.DecimalPlaces = Math.Max(0, evTile.ExpressView.Chart.Appearance.NumberFormat.DecimalPlaces);
            newVizTile.VizStyle.NumberFormat.UseSeparator = evTile.ExpressView.Chart.Appearance.NumberFormat.UseSeparator;
            newVizTile.VizStyle.NumberFormat.SeparatorSymbol = evTile.ExpressView.Chart.Appearance.NumberFormat.SeparatorSymbol;
            newVizTile.VizStyle.NumberFormat.UseCurrency = evTile.ExpressView.Chart.Appearance.NumberFormat.UseCurrency;
            newVizTile.VizStyle.NumberFormat.CurrencySymbol = evTile.ExpressView.Chart.Appearance.NumberFormat.CurrencySymbol;
            newVizTile.VizStyle.NumberFormat.UsePercentSign = evTile.ExpressView.Chart.Appearance.NumberFormat.UsePercentSign;

            // The limit and exclude flags turn on when either bound is present. Only the bounds
            // that are present are copied, so a missing bound keeps the tile's default.
            newVizTile.VizAdvanced.LimitValues = evTile.ExpressView.Chart.Appearance.ValueAxisMin.HasValue || evTile.ExpressView.Chart.Appearance.ValueAxisMax.HasValue;
            if (evTile.ExpressView.Chart.Appearance.ValueAxisMin.HasValue)
            {
                newVizTile.VizAdvanced.ValueAxisMin = evTile.ExpressView.Chart.Appearance.ValueAxisMin.Value;
            }
            if (evTile.ExpressView.Chart.Appearance.ValueAxisMax.HasValue)
            {
                newVizTile.VizAdvanced.ValueAxisMax = evTile.ExpressView.Chart.Appearance.ValueAxisMax.Value;
            }
            newVizTile.VizAdvanced.ExcludeValues = evTile.ExpressView.Chart.Appearance.ExcludeLessThan.HasValue || evTile.ExpressView.Chart.Appearance.ExcludeGreaterThan.HasValue;
            if (evTile.ExpressView.Chart.Appearance.ExcludeLessThan.HasValue)
            {
                newVizTile.VizAdvanced.ExcludeLessThan = evTile.ExpressView.Chart.Appearance.ExcludeLessThan.Value;
            }
            if (evTile.ExpressView.Chart.Appearance.ExcludeGreaterThan.HasValue)
            {
                newVizTile.VizAdvanced.ExcludeGreaterThan = evTile.ExpressView.Chart.Appearance.ExcludeGreaterThan.Value;
            }
            // Both the short spellings and the SortBy-prefixed ones are accepted; any other value
            // means no sorting. The direction is ascending only for the exact text "Ascending".
            switch (evTile.ExpressView.Chart.Appearance.SortDataBy)
            {
                case "DataLabels":
                case "SortByDataLabels":
                    newVizTile.VizAdvanced.SortDataBy = Charts.ChartDataSortType.SortByDataLabels;
                    break;
                case "DataValues":
                case "SortByDataValues":
                    newVizTile.VizAdvanced.SortDataBy = Charts.ChartDataSortType.SortByDataValues;
                    break;
                case "None":
                default:
                    newVizTile.VizAdvanced.SortDataBy = Charts.ChartDataSortType.None;
                    break;

            }
            newVizTile.VizAdvanced.SortDataByDirection = (evTile.ExpressView.Chart.Appearance.SortDataByDirection == "Ascending" ? Charts.ChartDataSortDirection.Ascending : Charts.ChartDataSortDirection.Descending);
            newVizTile.VizAdvanced.UseScroll = evTile.ExpressView.Chart.Appearance.UseScroll;

            return newVizTile;

        }

        /// <summary>
        /// Gather data fields these elements: SeriesLabel, DataLabels, DataValues, JoinableEntities, AdvancedVisualizationFilters
        /// Unlike the method SerializableFilter.GetFieldsNotInReport(), this method handles aggregate functions properly
        /// </summary>
        /// <param name="options"></param>
        /// <returns>List<string></returns>
        private static List<string> GetVisualizationFields(DashboardVisualizationConverterOptions options)
        {
            // Returns field texts from the series label when present, then the data labels and
            // data values, skipping empty texts. These are followed by the joinable entities
            // converted from alias to id and the FilterText of each advanced visualization filter.
            // Duplicates are kept and filter texts are not checked for emptiness; callers treat
            // every entry as a field or entity reference.
            DashboardVisualizationItem item = options.VisualizationItem;
            var dashboardVizFields = new List<DashboardVisualizationDataObject>() { item.SeriesLabel }
                .Concat(item.DataLabels)
                .Concat(item.DataValues);
            return dashboardVizFields.Where(dObject => dObject != null && !string.IsNullOrEmpty(dObject.FieldText)).Select(dObject => dObject.FieldText)
                // add in the entities from the join circle
                .Concat(options.JoinableEntities.Select(ent => Utilities.ConvertAliasToId(options.PageInfo, ent)))
                // add in the viz's entities (from its dataobjects and filters)
                .Concat(item.AdvancedVisualizationFilters.Select(filter => filter.FilterText))
                .ToList<string>();
        }

        public static Report ConvertVisualizationToAdvancedReport(DashboardVisualizationConverterOptions options)
        {
            // The new report becomes the factory's Active object and stays so after return.
            // Callers that need another active object set it back themselves, as ValidateData
            // does.
            Report advancedReport = new Report(options.PageInfo);
            options.PageInfo.ReportObjectFactory.Active = advancedReport;
            advancedReport.ShowGrid = false;
            advancedReport.NoDataRenderType = Report.ReportNoDataRenderType.ShowReport;
            advancedReport.FitToPageWidth = true;
            DashboardVisualizationItem item = options.VisualizationItem;
            // scatter and zoomscatter share one layout, in which each data value is paired with
            // the data label at the same position.
            var isScatterType = item.ChartType == "scatter" || item.ChartType == "zoomscatter";
            // add dataObjects to the report
            List<string> dataFields = GetVisualizationFields(options);

            foreach (string column in dataFields)
            {
                List<string> entityNames = new List<string>();
                // Entity names for each field: for a formula, the part before the first '.' of
                // every DataFieldRegex match; otherwise the result of Utilities.GetEntityName.
                // Each entity not already in the report is cloned from setup data, and unknown
                // names are skipped.
                if (column.StartsWith("="))
                {
                    MatchCollection columnMatches = EntityColumnsCollection.DataFieldRegex.Matches(column);
                    foreach (Match columnMatch in columnMatches)
                    {
                        entityNames.Add(columnMatch.Value.Split('.')[0]);
                    }
                }
                else
                {
                    entityNames.Add(Utilities.GetEntityName(column));
                }
                foreach (string entityName in entityNames)
                {
                    if (advancedReport.Entities.GetEntity(entityName, true, false) == null)
                    {
                        Entity ent = options.PageInfo.SetupData.Entities.GetEntity(entityName, true, false);
                        if (ent != null)
                        {
                            advancedReport.Entities.Add(ent.Clone());
                        }
                    }
                }
            }

            // perform join algorithm, integrate it into report entities, joins are needed, or the results will be chaotic and almost certainly not properly rendering.
            Graph<Join> graph = ReportJoinCollection.GenerateEntityJoinGraph(options.PageInfo, null, default(bool?));
            ReportJoinCollection joinPath;
            // The join algorithm follows the setup option: Standard searches the entity graph, and
            // anything else uses the older pathway search. The joins found are then integrated
            // into the report.
            if (options.PageInfo.SetupData.General.ExpressviewJoinAlgorithm == wrExpressViewJoinAlgorithm.Standard)
            {
                joinPath = ReportJoinCollection.GetJoinPathway(options.PageInfo, advancedReport.Entities, graph, true);
            }
            else
            {
                joinPath = ReportJoinCollection.GetJoinPathwayOld(options.PageInfo, advancedReport.Entities, null);
            }
            advancedReport.IntegrateJoins(joinPath);

            var sortedColumns = new List<DashboardVisualizationDataObject>();
            // Grouping columns, in order: scatter charts with a series label group only by it.
            // Other tiles with a series label group by it and then by the data labels. Otherwise
            // the data labels alone are used.
            if (isScatterType && item.SeriesLabel != null)
            {
                sortedColumns = new List<DashboardVisualizationDataObject>() { item.SeriesLabel };
            }
            else if (!isScatterType && item.SeriesLabel != null)
            {
                sortedColumns = new List<DashboardVisualizationDataObject>() { item.SeriesLabel }
                    .Concat(item.DataLabels)
                    .ToList<DashboardVisualizationDataObject>();
            }
            else
            {
                sortedColumns = new List<DashboardVisualizationDataObject>(item.DataLabels);
            }

            var values = new List<DashboardVisualizationDataObject>(item.DataValues);
            if (isScatterType)
            {
                // For scatter charts, data labels are interleaved before the values, so positions
                // 2i and 2i+1 form an x, y pair. Tracing values [V0, V1] with labels [L0]: x=1
                // inserts null at 1, giving [V0, null, V1], then x=0 inserts L0 at 0, giving [L0,
                // V0, null, V1]. The footer and detail helpers use the same merge, so their id
                // lists line up with this one.
                for (int x = values.Count - 1; x >= 0; x--)
                {
                    values.Insert(x, item.DataLabels.Count > x ? item.DataLabels[x] : null);
                }
            }

            foreach (DashboardVisualizationDataObject vizColumn in sortedColumns)
            {
                // A sort is added for each grouping column unless one with the same text already
                // exists. Tabular tiles take the direction from the column; chart tiles keep the
                // Sort as constructed.
                Sort sort = new Sort(options.PageInfo, Utilities.ConvertIdToAlias(options.PageInfo, vizColumn.FieldText), true);
                if (advancedReport.Sorts.GetSort(sort.SortText) == null)
                {
                    if (item.ChartType == "tabular")
                    {
                        sort.AscendingFlag = vizColumn.Sort == DashboardVisualizationItem.DashboardVizDatObjectSort.Asc;
                    }
                    advancedReport.Sorts.Add(sort);
                }
            }
            if (item.ChartType == "tabular")
            {
                // Tabular data values that have a sort are added after the grouping sorts, and
                // only when no sort with the same text exists.
                foreach (DashboardVisualizationDataObject vizColumn in item.DataValues)
                {
                    if (vizColumn != null && vizColumn.Sort != DashboardVisualizationItem.DashboardVizDatObjectSort.None)
                    {
                        Sort sort = new Sort(options.PageInfo, Utilities.ConvertIdToAlias(options.PageInfo, vizColumn.FieldText), true);
                        if (advancedReport.Sorts.GetSort(sort.SortText) == null)
                        {
                            sort.AscendingFlag = vizColumn.Sort == DashboardVisualizationItem.DashboardVizDatObjectSort.Asc;
                            advancedReport.Sorts.Add(sort);
                        }
                    }
                }
            }
            
            //PC1 viz items allow the user to add filters that are used in the report.
            // they only exist in JSON format like SerializableFilters (in the VisualizationItem.VisualizationFilters attribute)
            // because the advanced reports (dashboards and explore) might not have the fields that the visualization requires for some reason
            if (item.AdvancedVisualizationFilters != null)
            {
                // Advanced visualization filters are added to the report with their field text
                // converted from id to alias.
                foreach (SerializableFilter filterStruct in item.AdvancedVisualizationFilters)
                {
                    Filter filter = new Filter(options.PageInfo, filterStruct);
                    filter.FilterText = Utilities.ConvertIdToAlias(options.PageInfo, filter.FilterText);
                    advancedReport.Filters.Add(filter);
                }
            }

            // determine number of columns for the viz, arbitrary rule is the number of visualized fields multiplied by 200 unless passed into the constructor
            int currentRowIndex = 0;
            int height;
            // Width is options.Width when given, otherwise 200 per value entry and grouping
            // column. A chart with two data labels, three values and no series label gets (3 + 2)
            // * 200 = 1000. Null scatter slots are counted too.
            int width = (options.Width != null) ? (int)options.Width : (values.Count + sortedColumns.Count()) * 200;
            
            // add columns to the report
            foreach (DashboardVisualizationDataObject vizColumn in sortedColumns.Concat(values))
            {
                // One report column, 200 wide, is added for each non-null entry, grouping columns
                // first.
                if (vizColumn != null) {
                    Column reportColumn = new Column(options.PageInfo);
                    reportColumn.Width = 200;
                    advancedReport.Columns.Add(reportColumn);
                }
            }

            int seriesCellId = -1;
            List<int> dataLabelCellIds = new List<int>();
            // One id per value entry, starting at -1. The steps below fill these with detail,
            // group footer or report footer cell ids.
            List<int> dataValueCellIds = new List<int>(values.Select(cv => -1));
            // Local layout choice: 2 with a series label, 0 with data labels, 1 with neither.
            // Scatter charts without a series label always use 1. Only the value 1 is checked
            // again below, to take cell ids from the report footer.
            int dataMethod = item.SeriesLabel != null ? 2 : item.DataLabels.Count > 0 ? 0 : 1; // series-columns(0) || points-rows(1) || 3-column-legacy(2)
            if (isScatterType && item.SeriesLabel == null)
            {
                dataMethod = 1;
            }

            //formatting stage
            List<String> groupColors = new List<String>();
            // Colors used for group borders and for chart rendering. Theme name "-2" reads the
            // setup ChartColors list, split on commas or semicolons, with '#' added where missing,
            // so "abc123;#def456" gives "#abc123" and "#def456". Other theme names load the named
            // chart theme. Color types not listed leave the list empty.
            switch (item.VizStyle.DataColorInfo.Type) {
                case Charts.ChartDataColorType.CustomColors :
                    groupColors = item.VizStyle.DataColorInfo.CustomColors;
                    break;
                case Charts.ChartDataColorType.LinearRange :
                    groupColors = item.VizStyle.DataColorInfo.LinearRangeColors.ToList();
                    break;
                case Charts.ChartDataColorType.Theme :
                    if (item.VizStyle.DataColorInfo.ThemeName == "-2") {
                        groupColors = (from c in options.PageInfo.SetupData.General.ChartColors.Split(',', ';')
                                        select c.StartsWith("#") ? c : "#" + c).ToList();
                    }
                    else {
                        groupColors = ((ColorTheme)ReportTheme.GetTheme(options.PageInfo, ReportTheme.ReportThemeType.Chart, item.VizStyle.DataColorInfo.ThemeName))
                            .Colors.ToList();
                    }
                    break;
            }
            // create the header and detail sections/rows of the tabular viz tiles report (most of the rest are in the report footer section-ish)
            int colIndex = 0;
            // Tabular tiles get two page header rows: captions on the first, and aggregation
            // descriptions for value columns on the second. A caption is the SeriesName; without
            // one it is the alias, without its leading '=' for formulas and without its entity
            // prefix otherwise, so an alias "Orders.Total" shows as "Total".
            if (item.ChartType == "tabular")
            {
                // tabular reports have a header row for each column (tabular ev tiles don't have column headers)
                // rows/sections got created automatically prior to this but with the 2018.1 EV Overhaul, we now need to manually create them to provide a more consistent experience
                Row pageHeaderRow1 = new Row(options.PageInfo);
                advancedReport.Rows.Add(pageHeaderRow1);
                pageHeaderRow1.SectionType = "Page Header";
                Row pageHeaderRow2 = new Row(options.PageInfo);
                advancedReport.Rows.Add(pageHeaderRow2);
                pageHeaderRow2.SectionType = "Page Header";
                var columnHeaders = new List<DashboardVisualizationDataObject>(sortedColumns);
                columnHeaders = columnHeaders.Concat(item.DataValues).ToList();
                for (int dataLabelIndex = 0; dataLabelIndex < columnHeaders.Count(); dataLabelIndex++)
                {
                    Cell cell = new Cell(options.PageInfo);
                    advancedReport.Cells.Add(cell);
                    cell.Type = CellType.Text;
                    if (String.IsNullOrEmpty(columnHeaders[dataLabelIndex].SeriesName)) {
                        string label = Utilities.ConvertIdToAlias(options.PageInfo, columnHeaders[dataLabelIndex].FieldText);
                        if (label.StartsWith("=")) {
                            cell.Text = label.Substring(1);
                        }
                        else {
                            cell.Text = label.Substring(label.IndexOf('.') + 1);
                        }
                    }
                    else {
                        cell.Text = columnHeaders[dataLabelIndex].SeriesName;
                    }
                    cell.Style.Name = item.VizStyle.AxisLabelFontFamily;
                    cell.Style.ForegroundColor = item.VizStyle.AxisLabelFontColor;
                    cell.Style.Bold = true;
                    cell.Style.Size = 12;
                    cell.Row = currentRowIndex;
                    cell.Col = dataLabelIndex;

                    Cell cell2 = new Cell(options.PageInfo);
                    advancedReport.Cells.Add(cell2);
                    cell2.Type = CellType.Text;
                    // Only columns after the grouping columns are values, and only those get an
                    // aggregation description.
                    if (dataLabelIndex >= sortedColumns.Count())
                    {
                        cell2.Text = CellAggFunction.GetAggDescription(CellAggFunction.GetAggMethodNameFromEnum(columnHeaders[dataLabelIndex].AggType));
                    }
                    cell2.Style.Name = item.VizStyle.AxisLabelFontFamily;
                    cell2.Style.ForegroundColor = item.VizStyle.AxisLabelFontColor;
                    cell2.Style.Size = 10;

                    // Numeric columns, and aggregates that always return numbers, use the tile's
                    // numeric format.
                    if (Constants.DataType.IsNumeric(columnHeaders[dataLabelIndex].DataType) || CellAggFunction.AggAlwaysReturnsNumeric(columnHeaders[dataLabelIndex].AggType))
                    {
                        cell2.Format = item.VizStyle.NumberFormat.GetNumericCellFormat();
                    }
                    cell2.Row = currentRowIndex + 1;
                    cell2.Col = dataLabelIndex;
                }
                currentRowIndex += 2;
            }

            /////////////
            // add data sections to the report
            if (item.SeriesLabel != null)
            {
                // Group headers: the series label at column 0, then each data label in the next
                // column. Scatter charts skip label headers, because their labels are paired with
                // values instead.
                seriesCellId = AddVisualizationGroupHeader(options.PageInfo, advancedReport, item, item.SeriesLabel, groupColors, ref currentRowIndex, colIndex);
                colIndex++;
            }

            if (!isScatterType)
            {
                for (int dataLabelIndex = 0; dataLabelIndex < item.DataLabels.Count; dataLabelIndex++)
                {
                    DashboardVisualizationDataObject vizInput = item.DataLabels[dataLabelIndex];
                    int dataLabelCellId = AddVisualizationGroupHeader(options.PageInfo, advancedReport, item, vizInput, groupColors, ref currentRowIndex, colIndex);
                    dataLabelCellIds.Add(dataLabelCellId);
                    colIndex++;
                }
            }

            // Tabular tiles with data labels get one more header row, 8 high, grouped on the last
            // label.
            if (item.ChartType == "tabular" && item.DataLabels.Count > 0)
            {
                Row dataLabelHeaderRow = new Row(options.PageInfo);
                advancedReport.Rows.Add(dataLabelHeaderRow);
                dataLabelHeaderRow.SectionType = "Header";
                dataLabelHeaderRow.GroupBreakName = Utilities.ConvertIdToAlias(options.PageInfo, item.DataLabels[item.DataLabels.Count - 1].FieldText);
                dataLabelHeaderRow.Height = 8;
                currentRowIndex++;
            }

            // detail
            List<int> dataValueCells = AddVisualizationDetail(options.PageInfo, advancedReport, item, currentRowIndex);

            // The detail row takes one row index, and its cell ids line up with values.
            currentRowIndex++;
            // if there's a aggregate data value, keep its id for the data value cell ids, only add the cell to dataValueCellIds list for when the chart renders
            for (int i = 0; i < values.Count; i++)
            {
                // Non-aggregated values are charted from their detail cells, and those ids are
                // also appended to dataLabelCellIds.
                if (values[i] != null && !values[i].IsAggFormula && values[i].AggType == CellAggFunction.AggMethod.None)
                {
                    dataValueCellIds[i] = dataValueCells[i];
                    dataLabelCellIds.Add(dataValueCells[i]);
                }
            }

            // only add the group footers for rendered charts (tabular visualizations obviously don't use them)
            if (!isScatterType && item.ChartType != "tabular")
            {
                // Chart group footers are added innermost label first. Each pass overwrites the
                // ids of aggregated values, so after the loop those ids point at the footer of
                // data label 0.
                for (int dataLabelIndex = item.DataLabels.Count - 1; dataLabelIndex >= 0; dataLabelIndex--)
                {
                    DashboardVisualizationDataObject vizInput = item.DataLabels[dataLabelIndex];
                    List<int> dataLabelGroupCellIds = AddVisualizationGroupFooter(options.PageInfo, advancedReport, item, vizInput, currentRowIndex);
                    currentRowIndex++;

                    // if there's a aggregate data value, keep its id for the data value cell ids, only add the cell to dataValueCellIds list for when the chart renders
                    for (int valueIndex = 0; valueIndex < values.Count; valueIndex++)
                    {
                        if (values[valueIndex] != null && (values[valueIndex].IsAggFormula || values[valueIndex].AggType != CellAggFunction.AggMethod.None))
                        {
                            dataValueCellIds[valueIndex] = dataLabelGroupCellIds[valueIndex];
                        }
                    }
                }
            }
            else if (item.SeriesLabel != null && item.ChartType != "tabular")
            {
                // treat the series label as the last datalabel for scatter-multiserries as well as legacy mode (totalsbyseries non-scatter renders also here)
                List<int> dataLabelGroupCellIds = AddVisualizationGroupFooter(options.PageInfo, advancedReport, item, item.SeriesLabel, currentRowIndex);
                // Reached only by scatter charts with a series label, because the branch above
                // takes every other chart type and tabular is excluded. The series label gets a
                // group footer, whose cells supply the aggregated value ids.
                currentRowIndex++;

                // if there's a aggregate data value, keep its id for the data value cell ids, only add the cell to dataValueCellIds list for when the chart renders
                for (int valueIndex = 0; valueIndex < values.Count; valueIndex++)
                {
                    if (values[valueIndex] != null && (values[valueIndex].IsAggFormula || values[valueIndex].AggType != CellAggFunction.AggMethod.None))
                    {
                        dataValueCellIds[valueIndex] = dataLabelGroupCellIds[valueIndex];
                    }
                }
            }

            if (item.ChartType != "tabular")
            {
                // Charts suppress every row built so far, so that only the chart output shows.
                for (int valueIndex = 0; valueIndex < currentRowIndex; valueIndex++)
                {
                    advancedReport.Rows[valueIndex].SuppressFlag = true;
                }
            }

            // report footer aggregates
            List<int> dataReportCellIds = AddVisualizationReportFooter(options.PageInfo, advancedReport, item, groupColors, currentRowIndex);
            // The report footer helper returns two ids per value entry: the value cell first and
            // the caption cell second.
            currentRowIndex++;
            // all datalabels for scatter plots at this point in execution will be merged into one group level
            if (dataMethod == 1)
            {
                // In layout 1, aggregated values take their report footer cells. Entry i uses
                // index 2i for the value and index 2i+1 for the caption, which is appended to
                // dataLabelCellIds; for i=1 these are indexes 2 and 3.
                for (int valueIndex = 0; valueIndex < values.Count; valueIndex++)
                {
                    if (values[valueIndex] != null && (values[valueIndex].IsAggFormula || values[valueIndex].AggType != CellAggFunction.AggMethod.None))
                    {
                        dataValueCellIds[valueIndex] = dataReportCellIds[valueIndex * 2];
                        dataLabelCellIds.Add(dataReportCellIds[(valueIndex * 2) + 1]);
                    }
                }
            }

            // note: the data value detail set needs to be deleted/suppressed and the data cell ids moved/re-created
            // when there's a chart attached, as the footers are measured by order of cell ids
            if (item.ChartType == "tabular")
            {
                // Tabular tiles are complete here; only charts get the widget row.
                return advancedReport;
            }

            // ExpressView charts need widgets, adding a chart ExpressView widget to the report
            height = options.Height ?? 400;

            // Chart height defaults to 400 when options.Height is null.
            AddChart(options.PageInfo, advancedReport, item, groupColors, currentRowIndex, seriesCellId, dataLabelCellIds, dataValueCellIds, height, width, options.InvertData);
            return advancedReport;
        }

        /// <summary>
        /// Adds two report footer rows and, for each value entry, a caption cell on the first row
        /// and a value cell on the second. Both rows are suppressed unless the tile is tabular and
        /// has an aggregated value. Ids are returned in pairs, value then caption, with -1 and -1
        /// for null scatter slots.
        /// </summary>
        internal static List<int> AddVisualizationReportFooter(PageInfo pageInfo, Report advancedReport, DashboardVisualizationItem vizItem, List<string> groupColors, int currentRowIndex)
        {
            List<int> dataCellIds = new List<int>();

            bool isTabular = vizItem.ChartType == "tabular";
            Boolean hasAggFormula = vizItem.DataValues.Any<DashboardVisualizationDataObject>(dv => ((dv.AggType != CellAggFunction.AggMethod.None) || dv.IsAggFormula));

            Row reportFooter1 = new Row(pageInfo);
            advancedReport.Rows.Add(reportFooter1);
            reportFooter1.SectionType = "Report Footer";
            //tabular charts need to suppress totals as they are assumed to be 0.
            reportFooter1.SuppressFlag = !isTabular || !hasAggFormula;
            Row reportFooter2 = new Row(pageInfo);
            advancedReport.Rows.Add(reportFooter2);
            reportFooter2.SectionType = "Report Footer";
            reportFooter2.SuppressFlag = !isTabular || !hasAggFormula;

            // Tabular tiles also get a totals caption from the language dictionary in column 0,
            // spanning the series and label columns. With data labels it sits on the second footer
            // row, otherwise on the first.
            if (vizItem.ChartType == "tabular")
            {
                pageInfo.LoadLanguageDict();
                Cell empty = new Cell(pageInfo);
                advancedReport.Cells.Add(empty);
                empty.Type = CellType.Text;
                empty.Text = pageInfo.LanguageDict.GetInfo("ExpressViewReportTotals", false).Html;
                empty.Style.Name = vizItem.VizStyle.AxisLabelFontFamily;
                empty.Style.ForegroundColor = vizItem.VizStyle.AxisLabelFontColor;
                empty.Style.Size = 12;
                empty.Style.Bold = true;
                empty.Row = vizItem.DataLabels.Count == 0 ? currentRowIndex : currentRowIndex + 1;
                empty.Col = 0;
                int dataLabelsCol = vizItem.SeriesLabel == null ? 0 : 1;
                int colSpan = dataLabelsCol + vizItem.DataLabels.Count;
                empty.ColSpan = (colSpan);
                // The border color index is the label count modulo the color count; with 2 labels
                // and 3 colors that is index 2.
                if (groupColors.Count > 0)
                {
                    empty.Style.BorderBottomWidth = 1;
                    empty.Style.BorderBottomColor = groupColors[vizItem.DataLabels.Count % groupColors.Count];
                }
            }
            bool isScatterType = vizItem.ChartType == "scatter" || vizItem.ChartType == "zoomscatter";
            // Value columns start after the series column and, except for scatter charts, after
            // the label columns.
            int colIndex = (vizItem.SeriesLabel == null ? 0 : 1) + (isScatterType ? 0 : vizItem.DataLabels.Count);

            // merge the datalabel and datavalue lists
            var values = new List<DashboardVisualizationDataObject>(vizItem.DataValues);
            if (isScatterType)
            {
                for (int x = values.Count - 1; x >= 0; x--)
                {
                    values.Insert(x, vizItem.DataLabels.Count > x ? vizItem.DataLabels[x] : null);
                }
            }

            for (int i = 0; i < values.Count; i++)
            {
                DashboardVisualizationDataObject vizInput = values[i];
                if (vizInput == null)
                {
                    dataCellIds.Add(-1);
                    dataCellIds.Add(-1);
                    continue;
                }
                string label = Utilities.ConvertIdToAlias(pageInfo, vizInput.FieldText);

                Cell dataCell2 = new Cell(pageInfo);
                advancedReport.Cells.Add(dataCell2);
                dataCell2.Type = CellType.Formula;

                // Chart captions: the leading '=' is dropped, and the braces around each field
                // match are removed. With a SeriesName, the caption is that name. With no
                // aggregation, the label is quoted as a formula string, with aggregate function
                // names replaced by "Agg_". With an aggregation, the description and the label are
                // joined, after double quotes are removed from the label.
                if (!isTabular)
                {
                    string groupedLabel = label;
                    if (label.StartsWith("="))
                    {
                        groupedLabel = groupedLabel.Substring(1);
                        MatchCollection columnMatches = EntityColumnsCollection.DataFieldRegex.Matches(label);
                        foreach (Match columnMatch in columnMatches)
                        {
                            string columnName = columnMatch.Value;
                            string curly = "{" + columnName + "}";
                            groupedLabel = groupedLabel.Replace(curly, columnName);
                        }
                    }

                    if (String.IsNullOrEmpty(vizInput.SeriesName))
                    {
                        if (vizInput.AggType == CellAggFunction.AggMethod.None)
                        {
                            if (vizInput.IsAggFormula)
                            {
                                foreach (AggFunctionMatch aggMatch in AggFunctionParser.Matches(pageInfo, groupedLabel))
                                {
                                    groupedLabel = groupedLabel.Replace(aggMatch.ToString().Substring(0, aggMatch.ToString().IndexOf('(')), "Agg_");
                                }
                            }
                            dataCell2.Text = "='" + groupedLabel + "'";
                            dataCell2.Type = CellType.Formula;
                        }
                        else
                        {
                            string aggDescription = CellAggFunction.GetAggDescription(CellAggFunction.GetAggMethodNameFromEnum(vizInput.AggType));
                            groupedLabel = groupedLabel.Replace('"'.ToString(), "");
                            dataCell2.Text = string.Format("=Concatenate(\"{0}:\", \"{1}\")", aggDescription, groupedLabel);
                        }
                    }
                    else
                    {
                        dataCell2.Text = string.Format("=\"{0}\"", vizInput.SeriesName);
                    }
                }

                dataCell2.Row = currentRowIndex;
                dataCell2.Col = colIndex + i;

                // add/continue to build the data values columns, styled according to the number format attributes in viz (contains percent and currency symbols, etc.)
                Cell dataCell = new Cell(pageInfo);
                advancedReport.Cells.Add(dataCell);
                dataCell.Type = CellType.Formula;
                // Value formula operand: plain fields are wrapped in braces, and formulas lose
                // their leading '='. An alias "Orders.Total" with an aggregation becomes "=", the
                // method name and "({Orders.Total})".
                if (!label.StartsWith("="))
                {
                    label = "{" + label + "}";
                }
                else
                {
                    label = label.Substring(1);
                }

                // Aggregate formulas use the field alias as it is. Non-aggregated values become an
                // empty text cell for tabular tiles and a data cell with the alias for charts.
                // Aggregated values use the formula built from the operand.
                if (vizInput.IsAggFormula)
                {
                    dataCell.Text = Utilities.ConvertIdToAlias(pageInfo, vizInput.FieldText);
                }
                else if (vizInput.AggType == CellAggFunction.AggMethod.None)
                {
                    dataCell.Text = vizItem.ChartType == "tabular" ? "" : Utilities.ConvertIdToAlias(pageInfo, vizInput.FieldText);
                    dataCell.Type = vizItem.ChartType == "tabular" ? CellType.Text : (vizInput.IsAggFormula ? CellType.Formula : CellType.Data);
                }
                else
                {
                    dataCell.Text = string.Format("={0}({1})", CellAggFunction.GetAggMethodNameFromEnum(vizInput.AggType), label);
                }

                if (isTabular)
                {
                    dataCell.Style.Name = vizItem.VizStyle.AxisLabelFontFamily;
                    dataCell.Style.ForegroundColor = vizItem.VizStyle.AxisLabelFontColor;
                    dataCell.Style.Size = 12;
                    dataCell.Style.Italic = true;
                    // Tabular value cells take the border color at label count modulo color count,
                    // and only when there are labels.
                    if (groupColors.Count > 0 && vizItem.DataLabels.Count > 0)
                    {
                        dataCell.Style.BorderBottomWidth = 1;
                        dataCell.Style.BorderBottomColor = groupColors[vizItem.DataLabels.Count % groupColors.Count];
                    }
                    if (Constants.DataType.IsNumeric(vizInput.DataType) || CellAggFunction.AggAlwaysReturnsNumeric(vizInput.AggType))
                    {
                        dataCell.Format = vizItem.VizStyle.NumberFormat.GetNumericCellFormat();
                    }
                }
                // The value sits on the second footer row, in the same column as its caption.
                dataCell.Row = currentRowIndex + 1;
                dataCell.Col = colIndex + i;
                // Order matters: ConvertVisualizationToAdvancedReport reads the value at index 2i
                // and the caption at index 2i+1.
                dataCellIds.Add(dataCell.Id);
                dataCellIds.Add(dataCell2.Id);
            }
            return dataCellIds;
        }

        /// <summary>
        /// Builds a chart widget from the tile's style and the cell ids the caller gathered, and
        /// stores it as the report's widget collection. It then adds a report footer row whose
        /// single widget cell spans all columns and is as tall as the chart.
        /// </summary>
        private static void AddChart(PageInfo pageInfo, Report advancedReport, DashboardVisualizationItem vizItem, List<string> groupColors, int currentRowIndex, int seriesCellId, List<int> dataLabelCellIds, List<int> dataValueCellIds, int height, int width, bool invertData)
        {
            ReportWidgetCollection widgets = new ReportWidgetCollection(pageInfo);

            bool isScatterType = vizItem.ChartType == "scatter" || vizItem.ChartType == "zoomscatter";

            WidgetParcel widgetParcel = new WidgetParcel
            {
                fitToCell = true,
                height = height,
                width = width,
                name = "Chart",
                clientWidgetClassName = "wrFusionChartWidgetClass",
            };
            List<int> dataCells = new List<int>();
            widgetParcel.id = Utilities.GetGuidInt();
            Charts.ChartWidgetDataParcel data = new Charts.ChartWidgetDataParcel();
            widgetParcel.data = data;
            // Convert the dataset from the JSON-esque form to Charts.ChartWidgetDataParcel's form
            data.isTransposeData = invertData;
            // invertData maps to isTransposeData, and the chart type is sent in lower case.
            data.chartType = vizItem.ChartType.ToLower();

            data.is3d = vizItem.VizStyle.Is3D;
            data.title = vizItem.VizStyle.ShowChartTitle ? vizItem.VizStyle.ChartTitle : "";
            data.xAxisTitle = vizItem.VizStyle.ShowAxesLabels ? vizItem.VizStyle.XAxisTitle : "";
            data.yAxisTitle = vizItem.VizStyle.ShowAxesLabels ? vizItem.VizStyle.YAxisTitle : "";

            // Data method: a series label gives Legacy, and data labels give SeriesInColumns. With
            // neither, SeriesInColumns is used when some value is a plain non-aggregated field,
            // and PointsInCells otherwise. This differs from the caller's local numbering, which
            // only decides where aggregated ids come from.
            data.dataMethod = (vizItem.SeriesLabel != null ? (int)Charts.ChartDataMethod.Legacy :
                (vizItem.DataLabels.Count > 0 ? (int)Charts.ChartDataMethod.SeriesInColumns :
                  (vizItem.DataValues.Exists(dv => !dv.IsAggFormula && dv.AggType == CellAggFunction.AggMethod.None) ? (int)Charts.ChartDataMethod.SeriesInColumns : (int)Charts.ChartDataMethod.PointsInCells)));
            // Labels are aligned unless several series are drawn and sorting is by data values.
            // Several series means SeriesInColumns with more than one value, or Legacy.
            bool multipleSeriesDisplayed = (data.dataMethod == (int)Charts.ChartDataMethod.SeriesInColumns && vizItem.DataValues.Count > 1) || (data.dataMethod == (int)Charts.ChartDataMethod.Legacy && vizItem.SeriesLabel != null);
            data.alignDataLabels = !multipleSeriesDisplayed || vizItem.VizAdvanced.SortDataBy != Charts.ChartDataSortType.SortByDataValues;
            // Every data container starts empty; only the one matching dataMethod is filled below.
            data.dataForSeriesInColumns = new Charts.ChartDataSeriesInColumns();
            data.dataForPointsInCells = new Charts.ChartDataPointsInCells[0];
            data.dataForLegacy = new Charts.ChartDataLegacy();
            data.dataForScatterMultiSeries = new Charts.ChartDataScatterMultiSeries[0];
            data.conditionalFormats = new List<Charts.ConditionalFormatItem>();
            data.labelFont = vizItem.VizStyle.AxisLabelFontFamily;

            data.yAxes = new Charts.ChartYAxesCollection();
            data.yAxes.axisCount = 1;
            data.yAxes.axis1 = new Charts.ChartYAxis();
            data.yAxes.axis1.yAxisTitle = vizItem.VizStyle.ShowAxesLabels ? vizItem.VizStyle.YAxisTitle : "";

            // Axis bounds and plot exclusions are sent only when their flags are on; otherwise
            // these fields keep their defaults.
            if (vizItem.VizAdvanced.LimitValues)
            {
                data.axisLowerBound = vizItem.VizAdvanced.ValueAxisMin;
                data.axisUpperBound = vizItem.VizAdvanced.ValueAxisMax;
            }
            if (vizItem.VizAdvanced.ExcludeValues)
            {
                data.minPlotDataValue = vizItem.VizAdvanced.ExcludeLessThan;
                data.maxPlotDataValue = vizItem.VizAdvanced.ExcludeGreaterThan;
            }

            data.kpiValueFormat = vizItem.VizStyle.NumberFormat.KPIValueFormat;
            data.scroll = vizItem.VizAdvanced.UseScroll;
            // The color type is sent as the name of the matching ChartColorType. Linear range
            // colors use theme name "-1" and custom colors "-3", the same codes that
            // BuildVizTileFromLegacy reads back.
            data.colorType = ((Charts.ChartColorType)vizItem.VizStyle.DataColorInfo.Type).ToString();
            switch (vizItem.VizStyle.DataColorInfo.Type) {
                case Charts.ChartDataColorType.LinearRange :
                    data.themeName = "-1";
                    break;
                case Charts.ChartDataColorType.CustomColors :
                    data.themeName = "-3";
                    break;
                default :
                    data.themeName = vizItem.VizStyle.DataColorInfo.ThemeName;
                    break;
            }
            
            data.linearColors = vizItem.VizStyle.DataColorInfo.LinearRangeColors;
            data.customColors = vizItem.VizStyle.DataColorInfo.CustomColors.ToArray();
            data.renderColors = groupColors.ToArray();

            // chart title alignment and top-bottom from enum
            string chartTitleAlignment;
            // The title position splits into an alignment and a top flag. Positions not listed as
            // left or center fall through to right.
            if (vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.BottomLeft || vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.TopLeft)
            {
                chartTitleAlignment = "left";
            }
            else if (vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.BottomCenter || vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.TopCenter)
            {
                chartTitleAlignment = "center";
            }
            else
            {
                chartTitleAlignment = "right";
            }
              
            bool chartTitleTop = vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.TopLeft || vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.TopCenter || vizItem.VizStyle.ChartTitlePosition == Charts.ChartTitlePosition.TopRight;
            // Fusion charts expects a string that evaluates to true or false for the boolean, but the overlays are horribly out of sync
            // Axis Label formatting was lifted from the XML-center composite report infrastructure to match behavior (flipping the X/Y Axes)
            Charts.FusionChartAttribute chartTitleAlignmentAttr = new Charts.FusionChartAttribute();
            chartTitleAlignmentAttr.fusionName = "captionAlignment";
            chartTitleAlignmentAttr.value = chartTitleAlignment;
            Charts.FusionChartAttribute chartTitleTopAttr = new Charts.FusionChartAttribute();
            chartTitleTopAttr.fusionName = "captionOnTop";
            chartTitleTopAttr.value = chartTitleTop ? "1" : "0"; // beware it's a 1 or 0 in the XML config and has to be converted to a true or false in the overlay when populating the checkbox
            Charts.FusionChartAttribute chartTitleFont = new Charts.FusionChartAttribute();
            chartTitleFont.fusionName = "captionFont";
            chartTitleFont.value = vizItem.VizStyle.ChartTitleFontFamily;
            Charts.FusionChartAttribute chartTitleFontSize = new Charts.FusionChartAttribute();
            chartTitleFontSize.fusionName = "captionFontSize";
            chartTitleFontSize.value = vizItem.VizStyle.ChartTitleFontSize.ToString();
            Charts.FusionChartAttribute chartTitleFontColor = new Charts.FusionChartAttribute();
            chartTitleFontColor.fusionName = "captionFontColor";
            chartTitleFontColor.value = vizItem.VizStyle.ChartTitleFontColor;

            Charts.FusionChartAttribute subChartTitleFont = new Charts.FusionChartAttribute();
            subChartTitleFont.fusionName = "subCaptionFont";
            subChartTitleFont.value = vizItem.VizStyle.SubtitleFontFamily;
            Charts.FusionChartAttribute subChartTitleFontSize = new Charts.FusionChartAttribute();
            subChartTitleFontSize.fusionName = "subCaptionFontSize";
            subChartTitleFontSize.value = vizItem.VizStyle.SubtitleFontSize.ToString();
            Charts.FusionChartAttribute subChartTitleFontColor = new Charts.FusionChartAttribute();
            subChartTitleFontColor.fusionName = "subCaptionFontColor";
            subChartTitleFontColor.value = vizItem.VizStyle.SubtitleFontColor;

            //In reports, this property sets both the new subcaption, caption, and axis titles (ClientXML.cs)
            Charts.FusionChartAttribute axisFontSize = new Charts.FusionChartAttribute();
            axisFontSize.fusionName = "baseFontSize";
            axisFontSize.value = vizItem.VizStyle.AxisLabelFontSize.ToString();
            Charts.FusionChartAttribute axisFontColor = new Charts.FusionChartAttribute();
            axisFontColor.fusionName = "baseFontColor";
            axisFontColor.value = vizItem.VizStyle.AxisLabelFontColor;

            // Title, subtitle and base font settings go into the advanced attribute list. Label
            // display and the subtitle text go into the plain attribute list below.
            data.advancedFusionAttributes = new Charts.FusionChartAttribute[] { chartTitleAlignmentAttr, chartTitleTopAttr, chartTitleFont, chartTitleFontSize, chartTitleFontColor, subChartTitleFont, subChartTitleFontSize, subChartTitleFontColor, axisFontSize, axisFontColor };
            Charts.FusionChartAttribute axisShowLabels = new Charts.FusionChartAttribute();
            

            // An axis label display of "none", in any letter case, hides the labels with
            // showLabels set to 0. Other values are sent upper-cased as labelDisplay, so "wrap"
            // becomes "WRAP".
            if (vizItem.VizStyle.AxisLabelDisplay.ToLower() != "none") {
                axisShowLabels.fusionName = "labelDisplay";
                axisShowLabels.value = vizItem.VizStyle.AxisLabelDisplay.ToUpper();
            }
            else {
                axisShowLabels.fusionName = "showLabels";
                axisShowLabels.value = "0";
            }
            
            // The subtitle attribute is added only when the subtitle is both shown and non-empty.
            if (vizItem.VizStyle.ShowSubtitle && !String.IsNullOrEmpty(vizItem.VizStyle.Subtitle))
            {
                Charts.FusionChartAttribute chartSubtitle = new Charts.FusionChartAttribute();
                chartSubtitle.fusionName = "subCaption";
                chartSubtitle.value = vizItem.VizStyle.Subtitle;
                data.fusionAttributes = new Charts.FusionChartAttribute[] { axisShowLabels, chartSubtitle };
            }
            else
            {
                data.fusionAttributes = new Charts.FusionChartAttribute[] { axisShowLabels };
            }
            
            data.pointLabelsDisplayType = vizItem.VizStyle.PointLabelsContent;
            // Legend None is sent as "No"; other values are sent by enum name.
            data.legendLocation = (vizItem.VizStyle.LegendDisplay == Charts.ChartLegendDisplay.None) ? "No" : vizItem.VizStyle.LegendDisplay.ToString();

            data.dataSortType = vizItem.VizAdvanced.SortDataBy.ToString();
            data.dataSortDirection = vizItem.VizAdvanced.SortDataByDirection.ToString();

            var valueFormat = new ClientCellFormat();
            // Decimals are sent only when UseDecimal is on, otherwise 0. The value format fills
            // the first of four cell formats and also the y-axis number settings.
            valueFormat.DecimalPlaces = vizItem.VizStyle.NumberFormat.UseDecimal ? vizItem.VizStyle.NumberFormat.DecimalPlaces : 0;
            valueFormat.UseSeparator = vizItem.VizStyle.NumberFormat.UseSeparator;
            valueFormat.UseCurrency = vizItem.VizStyle.NumberFormat.UseCurrency;
            valueFormat.CurrencySymbol = vizItem.VizStyle.NumberFormat.CurrencySymbol;
            valueFormat.UsePercentSign = vizItem.VizStyle.NumberFormat.UsePercentSign;
            valueFormat.SeparatorSymbol = vizItem.VizStyle.NumberFormat.SeparatorSymbol;
            valueFormat.DecimalSymbol = vizItem.VizStyle.NumberFormat.DecimalSymbol;
            
            data.cellFormats = new ClientCellFormat[] { valueFormat, new ClientCellFormat(), new ClientCellFormat(), new ClientCellFormat() };
            data.yAxes.axis1.decPlace = valueFormat.DecimalPlaces;
            data.yAxes.axis1.thousandsSepCheck = valueFormat.UseSeparator;
            data.yAxes.axis1.currencyCheck = valueFormat.UseCurrency;
            data.yAxes.axis1.currencySymbol = valueFormat.CurrencySymbol;
            data.yAxes.axis1.percentCheck = valueFormat.UsePercentSign;
            data.yAxes.axis1.thousandsSepInput = valueFormat.SeparatorSymbol;
            data.yAxes.axis1.decSymbol = valueFormat.DecimalSymbol;

            data.benchmarkLines = new Charts.BenchmarkLine[] { };

            switch (data.dataMethod)
            {
                case (int)Charts.ChartDataMethod.SeriesInColumns:
                    // Scatter series read x and y from positions 2i and 2i+1 of the interleaved
                    // ids. With labels [L0] and values [V0, V1], the ids are for [L0, V0, null,
                    // V1], so series 0 uses the cells of L0 and V0, and series 1 uses -1 and V1.
                    // Unnamed series get the language label ChartSeriesLbl plus the index. Each
                    // series adds four entries to dataCells.
                    if (isScatterType)
                    {
                        List<Charts.ChartDataScatterMultiSeries> datas = new List<Charts.ChartDataScatterMultiSeries>();
                        if (pageInfo.LanguageDict == null)
                        {
                            pageInfo.LoadLanguageDict();
                        }

                        for (int i = 0; i < vizItem.DataValues.Count; i++)
                        {
                            var longData = new Charts.ChartDataScatterMultiSeries();
                            longData.seriesName = (String.IsNullOrEmpty(vizItem.DataValues[i].SeriesName) ? pageInfo.LanguageDict.GetInfo("ChartSeriesLbl", false).Html + " " + i.ToString() : vizItem.DataValues[i].SeriesName);
                            longData.yValuesCellId = dataValueCellIds[i * 2 + 1];
                            longData.xValuesCellId = dataValueCellIds[i * 2];
                            longData.bubbleLabelsCellId = -1;
                            longData.bubbleSizesCellId = -1;
                            datas.Add(longData);
                            dataCells.Add(dataValueCellIds[i * 2]);
                            dataCells.Add(dataValueCellIds[i * 2 + 1]);
                            dataCells.Add(-1);
                            dataCells.Add(-1);
                        }

                        data.dataForScatterMultiSeries = datas.ToArray();
   
                    }
                    else
                    {
                        // Other charts share one label cell, the first id in dataLabelCellIds, and
                        // add one line series per data value, named by GetDefaultSeriesName.
                        data.dataForSeriesInColumns.dataLabelsCellId = dataLabelCellIds[0];
                        dataCells.Add(dataLabelCellIds[0]);
                        data.dataForSeriesInColumns.seriesInfos = new List<Charts.SeriesInColumnsSeries>();
                        for (int i = 0; i < vizItem.DataValues.Count; i++)
                        {
                            var seriesData = new Charts.SeriesInColumnsSeries();
                            seriesData.dataValuesCellId = dataValueCellIds[i];
                            seriesData.yAxis = 1;
                            seriesData.renderAs = Charts.RenderType.line;
                            seriesData.seriesName = GetDefaultSeriesName(vizItem.DataValues[i], pageInfo);
                            data.dataForSeriesInColumns.seriesInfos.Add(seriesData);
                            dataCells.Add(dataValueCellIds[i]);
                        }
                    }
                    break;

                case (int)Charts.ChartDataMethod.PointsInCells:
                    // Each value is paired with the label id at the same position. In its layout
                    // 1, the caller fills dataLabelCellIds with report footer captions.
                    List<Charts.ChartDataPointsInCells> cells = new List<Charts.ChartDataPointsInCells>();
                    for (int i = 0; i < vizItem.DataValues.Count; i++)
                    {
                        Charts.ChartDataPointsInCells pointStruct = new Charts.ChartDataPointsInCells();
                        pointStruct.dataValueCellId = dataValueCellIds[i];
                        pointStruct.dataLabelCellId = dataLabelCellIds[i];
                        dataCells.Add(dataValueCellIds[i]);
                        dataCells.Add(dataLabelCellIds[i]);
                        cells.Add(pointStruct);
                    }
                    data.dataForPointsInCells = cells.ToArray();
                    break;

                case (int)Charts.ChartDataMethod.Legacy:
                    // Legacy: scatter charts take labels and values from the first two value ids,
                    // and other charts take the first label id and the first value id. Missing ids
                    // stay -1.
                    int dataLabelsCellId = -1;
                    if (isScatterType && dataValueCellIds.Count > 0)
                    {
                        dataLabelsCellId = dataValueCellIds[0];
                    }
                    else if (!isScatterType && dataLabelCellIds.Count > 0)
                    {
                        dataLabelsCellId = dataLabelCellIds[0];
                    }
                    int dataValuesCellId = -1;
                    if (isScatterType && dataValueCellIds.Count > 1) {
                        dataValuesCellId = dataValueCellIds[1];
                    }
                    else if (!isScatterType && dataValueCellIds.Count > 0) {
                        dataValuesCellId = dataValueCellIds[0];
                    }
                    data.dataForLegacy.dataLabelsCellId = dataLabelsCellId;
                    data.dataForLegacy.seriesLabelsCellId = seriesCellId;
                    data.dataForLegacy.dataValuesCellId = dataValuesCellId;
                    dataCells.Add(dataValuesCellId);
                    dataCells.Add(dataLabelsCellId);
                    dataCells.Add(seriesCellId);
                    break;
                default:
                    throw new Exception("Unhandled data method");
            }

            // dataCells is padded with -1 to at least five entries. Longer lists, such as scatter
            // charts with two series, keep their length.
            while (dataCells.Count < 5)
            {
                dataCells.Add(-1);
            }
            widgetParcel.dataCellIds = dataCells.ToArray(); //array of 5
            widgets.Add(WidgetFactory.LoadFromWidgetParcel(new SessionInfo(pageInfo), "Chart", widgetParcel));

            // The widget row is added as a report footer after all other rows, and currentRowIndex
            // moves onto it so that the widget cell lands there.
            Row reportFooter = new Row(pageInfo);
            advancedReport.Rows.Add(reportFooter);
            currentRowIndex++; //increment for row add
            reportFooter.SectionType = "Report Footer";
            reportFooter.Height = height;
            Cell cell = new Cell(pageInfo);
            advancedReport.Cells.Add(cell);
            advancedReport.Widgets = widgets;
            cell.Row = currentRowIndex;
            cell.Col = 0;
            // The widget cell spans every report column and points at the first widget in the
            // collection, which is the chart added above.
            cell.ColSpan = advancedReport.Columns.Count;
            cell.Type = CellType.Widget;
            //Set report widgets instead for all report footer sections to refer to
            cell.WidgetId = advancedReport.Widgets[0].Id;
        }

        /// <summary>
        /// Sets a default series name for a given viz data value which doesn't have one
        /// The default series name is the field text or field text with agg description of the viz data reference
        /// 
        /// </summary>
        /// <param name="dataValue">value to get the name from</param>
        /// <param name="pageInfo">Session information for label conversions</param>
        /// <returns>modified seriesName</returns>
        private static string GetDefaultSeriesName(DashboardVisualizationDataObject dataValue, PageInfo pageInfo)
        {
            // An empty or null SeriesName is replaced by a name derived from the field text. A
            // plain field keeps its last dot-separated segment, so "Orders.Total" gives "Total",
            // and an aggregated one is prefixed with its aggregation display text and ": ".
            // Formula fields keep their whole text. A SeriesName that is already set is returned
            // unchanged.
            if (dataValue.SeriesName == "" || dataValue.SeriesName == null)
            {
                string valueFieldName = dataValue.FieldText;

                if (dataValue.AggType == CellAggFunction.AggMethod.None) {
                    if (!valueFieldName.StartsWith("=")) {
                        //extract the column's name from the entity that is prefixed on it
                        var path = dataValue.FieldText.Split('.');
                        var columnName = path[path.Length - 1];
                        return valueFieldName = columnName;
                    }
                    return valueFieldName;
                }
                else {
                    string aggDescription = dataValue.GetAggTypeDisplayText(pageInfo);
                    if (!valueFieldName.StartsWith("=")) {
                        //extract the column's name from the entity that is prefixed on it
                        var path = dataValue.FieldText.Split('.');
                        var columnName = path[path.Length - 1];
                        return (aggDescription + ": " + columnName);
                    }
                    else {
                        return (aggDescription + ": " + valueFieldName);
                    }
                }
            }
            return dataValue.SeriesName;
        }

        private static int AddVisualizationGroupHeader(PageInfo pageInfo, Report advancedReport, DashboardVisualizationItem vizItem, DashboardVisualizationDataObject vizInput, List<string> groupColors, ref int currentRowIndex, int colIndex)
        {
            // Tabular tiles first get a spacer header row 8 high, so this call advances
            // currentRowIndex by 2 for tabular tiles and by 1 otherwise. The group header cell
            // holds the label alias as a data cell, or as a formula when the alias starts with
            // '='.
            if (vizItem.ChartType == "tabular")
            {
                // (groupheader adjacent to a datavalue header on same row)
                Row dataLabelHeaderRow = new Row(pageInfo);
                advancedReport.Rows.Add(dataLabelHeaderRow);
                dataLabelHeaderRow.SectionType = "Header";
                dataLabelHeaderRow.GroupBreakName = Utilities.ConvertIdToAlias(pageInfo, vizInput.FieldText);
                dataLabelHeaderRow.Height = 8;
                currentRowIndex++;
            }
            Row row = new Row(pageInfo);
            advancedReport.Rows.Add(row);
            row.SectionType = "Header";
            string label = Utilities.ConvertIdToAlias(pageInfo, vizInput.FieldText);
            row.GroupBreakName = label;

            Cell dataCell = new Cell(pageInfo);
            advancedReport.Cells.Add(dataCell);
            if (label.StartsWith("="))
            {
                dataCell.Type = CellType.Formula;
            }
            else
            {
                dataCell.Type = CellType.Data;
            }
            dataCell.Text = label;
            dataCell.Row = currentRowIndex;
            dataCell.Col = colIndex;
            // The cell spans from its own column to the last label column. With a series label and
            // two data labels that end is 3, so a header at column 1 spans 2.
            int dataLabelsCol = vizItem.SeriesLabel == null ? 0 : 1;
            int colSpan = dataLabelsCol + vizItem.DataLabels.Count;
            dataCell.ColSpan = (colSpan - colIndex);
            if (vizItem.ChartType == "tabular")
            {
                if (Constants.DataType.IsNumeric(vizInput.DataType))
                {
                    dataCell.Format = vizItem.VizStyle.NumberFormat.GetNumericCellFormat();
                }
                AddTabularGroupHeader(pageInfo, advancedReport, vizItem, vizInput, groupColors, currentRowIndex, dataCell);
            }
            currentRowIndex++;
            return dataCell.Id;
        }

        private static void AddTabularGroupHeader(PageInfo pageInfo, Report advancedReport, DashboardVisualizationItem vizItem, DashboardVisualizationDataObject vizInput, List<string> groupColors, int currentRowIndex, Cell cell)
        {
            // tabular report group header visual attributes
            cell.Style.Name = vizItem.VizStyle.AxisLabelFontFamily;
            cell.Style.ForegroundColor = vizItem.VizStyle.AxisLabelFontColor;
            cell.Style.Size = 12;
            cell.Style.Bold = true;
            // index is the label's position plus 1, or 0 for an item not in DataLabels, such as
            // the series label. The color is taken at (label count - index) modulo the color
            // count; with 3 labels and 3 colors, label 0 uses color 2 and the series label uses
            // color 0.
            int index = vizItem.DataLabels.IndexOf(vizInput) + 1;
            if (groupColors.Count > 0)
            {
                cell.Style.BorderBottomWidth = 1;
                cell.Style.BorderBottomColor = groupColors[(vizItem.DataLabels.Count - index) % groupColors.Count];
            }
            bool isScatterType = vizItem.ChartType == "scatter" || vizItem.ChartType == "zoomscatter";
            int colIndex = (vizItem.SeriesLabel == null ? 0 : 1) + (isScatterType ? 0 : vizItem.DataLabels.Count);

            var values = new List<DashboardVisualizationDataObject>(vizItem.DataValues);
            // Each value gets a cell on the group header row. Aggregate formulas show the alias,
            // aggregated values a formula over the operand, and plain values an empty text cell.
            for (int i = 0; i < values.Count; i++)
            {
                DashboardVisualizationDataObject vizValue = values[i];
                if (vizValue != null)
                {
                    Cell dataCell = new Cell(pageInfo);
                    advancedReport.Cells.Add(dataCell);
                    dataCell.Type = CellType.Formula;
                    string label = Utilities.ConvertIdToAlias(pageInfo, vizValue.FieldText);
                    if (!label.StartsWith("="))
                    {
                        label = "{" + label + "}";
                    }
                    else
                    {
                        label = label.Substring(1);
                    }
                    if (vizValue.IsAggFormula)
                    {
                        dataCell.Text = Utilities.ConvertIdToAlias(pageInfo, vizValue.FieldText);
                    }
                    else if (vizValue.AggType == CellAggFunction.AggMethod.None)
                    {
                        dataCell.Text = "";
                        dataCell.Type = CellType.Text;
                    }
                    else
                    {
                        dataCell.Text = string.Format("={0}({1})", CellAggFunction.GetAggMethodNameFromEnum(vizValue.AggType), label);
                    }
                    dataCell.Row = currentRowIndex;
                    dataCell.Col = colIndex + i;
                    dataCell.Style.Name = vizItem.VizStyle.AxisLabelFontFamily;
                    dataCell.Style.ForegroundColor = vizItem.VizStyle.AxisLabelFontColor;
                    dataCell.Style.Italic = true;
                    dataCell.Style.Size = 12;
                    if (groupColors.Count > 0)
                    {
                        dataCell.Style.BorderBottomWidth = 1;
                        dataCell.Style.BorderBottomColor = groupColors[(vizItem.DataLabels.Count - index) % groupColors.Count];
                    }

                    if (Constants.DataType.IsNumeric(vizInput.DataType) || CellAggFunction.AggAlwaysReturnsNumeric(vizInput.AggType))
                    {
                        dataCell.Format = vizItem.VizStyle.NumberFormat.GetNumericCellFormat();
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Adds one footer row grouped on the label, suppressed unless the tile is tabular with an
        /// aggregated value, and one cell per value entry. The returned ids line up with the merged
        /// value list, with -1 for null scatter slots.
        /// </summary>
        private static List<int> AddVisualizationGroupFooter(PageInfo pageInfo, Report advancedReport, DashboardVisualizationItem vizItem, DashboardVisualizationDataObject vizInput, int currentRowIndex)
        {
            string label = Utilities.ConvertIdToAlias(pageInfo, vizInput.FieldText);
            Row dataLabelFooterRow = new Row(pageInfo);
            advancedReport.Rows.Add(dataLabelFooterRow);
            dataLabelFooterRow.SectionType = "Footer";
            dataLabelFooterRow.GroupBreakName = label;

            // aggregate data cells
            List<int> dataCellIds = new List<int>();
            bool isScatterType = vizItem.ChartType == "scatter" || vizItem.ChartType == "zoomscatter";

            // collapsing empty formula based footers
            int colIndex = (vizItem.SeriesLabel == null ? 0 : 1) + (isScatterType ? 0 : vizItem.DataLabels.Count);
            Boolean hasAggFormula = vizItem.DataValues.Any<DashboardVisualizationDataObject>(dv => ((dv.AggType != CellAggFunction.AggMethod.None) || dv.IsAggFormula));
            dataLabelFooterRow.SuppressFlag = !(vizItem.ChartType == "tabular" && hasAggFormula);

            // merge the datalabel and datavalue lists
            var values = new List<DashboardVisualizationDataObject>(vizItem.DataValues);
            if (isScatterType)
            {
                for (int x = values.Count - 1; x >= 0; x--)
                {
                    values.Insert(x, vizItem.DataLabels.Count > x ? vizItem.DataLabels[x] : null);
                }
            }

            for (int i = 0; i < values.Count; i++)
            {
                DashboardVisualizationDataObject vizValue = values[i];
                if (vizValue == null)
                {
                    dataCellIds.Add(-1);
                    continue;
                }


                Cell dataCell = new Cell(pageInfo);
                advancedReport.Cells.Add(dataCell);
                dataCell.Type = CellType.Formula;
                string valueLabel = Utilities.ConvertIdToAlias(pageInfo, vizValue.FieldText);
                if (!valueLabel.StartsWith("="))
                {
                    valueLabel = "{" + valueLabel + "}";
                } else {
                    valueLabel = valueLabel.Substring(1);
                }
                // Non-aggregated values are empty text for tabular tiles. Otherwise they hold the
                // alias, as a formula cell for aggregate formulas or as a data cell. Aggregated
                // values get the aggregation formula.
                if (vizValue.AggType == CellAggFunction.AggMethod.None)
                {
                    dataCell.Text = vizItem.ChartType == "tabular" ? "" : Utilities.ConvertIdToAlias(pageInfo, vizValue.FieldText);
                    dataCell.Type = vizItem.ChartType == "tabular" ? CellType.Text : (vizValue.IsAggFormula ? CellType.Formula : CellType.Data);
                }
                else
                {
                    dataCell.Text = string.Format("={0}({1})", CellAggFunction.GetAggMethodNameFromEnum(vizValue.AggType), valueLabel);
                }

                dataCell.Row = currentRowIndex;
                dataCell.Col = colIndex + i;
                dataCellIds.Add(dataCell.Id);
            }
            return dataCellIds;
        }

        //HTML reports with DataLabels and DataValueRows do NOT support Group Order in the Detail Sections, there is no Group Order attribute in HTML reports so there's no cell styling to depend on, reverting to an empty vizValue
        //HTML reports with DataLabels and DataValueRows do NOT support Group Colors in the Detail Sections there is no group color attribute associated with HTML reports while running, so there's no cell styling to depend on
        /// <summary>
        /// New step in the Visualization Tile validation process, creating the viz's detail section 
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="advancedReport"></param>
        /// <param name="vizItem"></param>
        /// <param name="currentRowIndex"></param>
        /// <returns></returns>
        internal static List<int> AddVisualizationDetail(PageInfo pageInfo, Report advancedReport, DashboardVisualizationItem vizItem, int currentRowIndex)
        {
            // Adds the single detail row with one cell per value entry, suppressed for tabular
            // tiles that set SuppressDetail. The returned ids line up with the merged value list,
            // with -1 for null scatter slots.
            Row row = new Row(pageInfo);
            advancedReport.Rows.Add(row);
            row.SectionType = "Detail";

            // aggregate data cells
            List<int> dataCellIds = new List<int>();

            if (vizItem.ChartType == "tabular")
            {
                if (vizItem.SuppressDetail)
                {
                    // reports suppress the detail sections when there are totalsbysection or totalsbydatalabel groups
                    row.SuppressFlag = true;
                }
            }

            bool isScatterType = vizItem.ChartType == "scatter" || vizItem.ChartType == "zoomscatter";
            int colIndex = (vizItem.SeriesLabel == null ? 0 : 1) + (isScatterType ? 0 : vizItem.DataLabels.Count);
            var values = new List<DashboardVisualizationDataObject>(vizItem.DataValues);
            if (isScatterType)
            {
                for (int x = values.Count - 1; x >= 0; x--)
                {
                    values.Insert(x, vizItem.DataLabels.Count > x ? vizItem.DataLabels[x] : null);
                }
            }

            for (int i = 0; i < values.Count; i++)
            {
                DashboardVisualizationDataObject vizValue = values[i];
                if (vizValue == null)
                {
                    // fills the place of the data label that is missing for these x-value only scatter plot mode, with a null default
                    dataCellIds.Add(-1);
                    continue;
                }
                Cell dataCell = new Cell(pageInfo);
                advancedReport.Cells.Add(dataCell);
                // The cell text is the alias; text starting with '=' makes a formula cell, and any
                // other text a data cell.
                dataCell.Text = Utilities.ConvertIdToAlias(pageInfo, vizValue.FieldText);
                if (dataCell.Text.StartsWith("="))
                {
                    dataCell.Type = CellType.Formula;
                }
                else
                {
                    dataCell.Type = CellType.Data;
                }

                if (vizItem.ChartType == "tabular")
                {
                    dataCell.Style.Name = vizItem.VizStyle.AxisLabelFontFamily;
                    dataCell.Style.ForegroundColor = vizItem.VizStyle.AxisLabelFontColor;
                    dataCell.Style.Size = 12;
                    if (Constants.DataType.IsNumeric(vizValue.DataType))
                    {
                        dataCell.Format = vizItem.VizStyle.NumberFormat.GetNumericCellFormat();
                    }
                }
                dataCell.Row = currentRowIndex;
                dataCell.Col = colIndex + i;
                dataCellIds.Add(dataCell.Id);
            }
            // Row shading is added only for tabular tiles whose background is on and whose color
            // is exactly "#FFFFFF". The comparison is case-sensitive, so "#ffffff" adds no
            // shading.
            if (vizItem.ChartType == "tabular" && (vizItem.Format.HasTileBackground))
            {
                if (vizItem.Format.TileBackgroundColor == "#FFFFFF")
                {
                    row.ShadingColors.Add("#FFFFFF");
                    row.ShadingColors.Add("#F1F1F1");
                }
            }
            return dataCellIds;
        }

        /// <summary>
        /// Builds a visualization tile from a legacy embedded visualization. Group-by columns
        /// become data labels. Of the other columns, the first that qualifies becomes the data
        /// value, and the rest become data labels, or the series label when any column is grouped.
        /// Chart widget data supplies the chart type and styling; without it, the tile is tabular.
        /// </summary>
        internal static DashboardVisualizationItem BuildVizTileFromLegacy(LegacyEmbeddedVizItem oldViz, DashboardReport convertedReport, PageInfo pageInfo)
        {
            DashboardVisualizationItem viz = new DashboardVisualizationItem();
            viz.ReloadInterval = oldViz.ReloadInterval;
            viz.Format.Title = oldViz.Name;

            //check to see if data is grouped on one or many attributes (SeriesLabel row attribute)
            Boolean multiseries = false;

            // Any group-by column makes the tile multiseries, which sends non-value columns to
            // SeriesLabel. Each one overwrites the previous, so only the last remains.
            foreach (LegacyVizColumn column in oldViz.Visualization.Columns) {
                if (column.GroupBy) {
                    multiseries = true;
                    break;
                }
            }
            foreach (LegacyVizColumn col in oldViz.Visualization.Columns)
            {
                if (col.GroupBy)
                {
                    // Group-by columns are counted and sorted by their AscendingOrder flag.
                    // DataType comes from the matching setup column's FormatDataType, or is 0 when
                    // no column matches.
                    DashboardVisualizationDataObject columnData = new DashboardVisualizationDataObject();
                    columnData.AggType = CellAggFunction.AggMethod.Count;
                    columnData.FieldText = col.DataObjectName + "." + col.FieldName;
                    int dataType = 0;
                    var fieldEntityCol = pageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(pageInfo, columnData.FieldText), false);
                    if (fieldEntityCol != null) { dataType = fieldEntityCol.FormatDataType; }
                    columnData.DataType = dataType; 
                    // otherwise in old GroupBy fields, columns not in AggregateType have AggregateType Count for some reason (hence using the type from metadata)
                    columnData.Sort = col.AscendingOrder ? DashboardVisualizationItem.DashboardVizDatObjectSort.Asc : DashboardVisualizationItem.DashboardVizDatObjectSort.Desc; // just make it easier to sort it and render the tiles properly
                    viz.DataLabels.Add(columnData);
                } else {  
                    DashboardVisualizationDataObject columnData = new DashboardVisualizationDataObject();
                    columnData.Id = Utilities.GetGuid().ToString();
                    // AggregateType is parsed case-insensitively with Enum.Parse, which throws for
                    // a null or unknown name. Count is then changed to DistinctCount.
                    columnData.FieldText = col.DataObjectName + "." + col.FieldName;
                    // legacy apis now uppercase, new api needs data format
                    columnData.AggType = (CellAggFunction.AggMethod)Enum.Parse(typeof(CellAggFunction.AggMethod), col.AggregateType, true);
                    // EV is very odd, if no agg is chosen for a data label, it uses count (which we don't want)
                    if (columnData.AggType == CellAggFunction.AggMethod.Count)
                    {
                        columnData.AggType = CellAggFunction.AggMethod.DistinctCount;
                    }
                    columnData.FieldText = col.DataObjectName + "." + col.FieldName;
                    int dataType = 0;
                    var fieldEntityCol = pageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(pageInfo, columnData.FieldText), false);
                    if (fieldEntityCol != null) { dataType = fieldEntityCol.FormatDataType; }
                    columnData.DataType = dataType; 
                    if (col.OrderBy) {
                        columnData.Sort = col.AscendingOrder ? DashboardVisualizationItem.DashboardVizDatObjectSort.Asc : DashboardVisualizationItem.DashboardVizDatObjectSort.Desc;
                    }
                    else {
                        columnData.Sort = DashboardVisualizationItem.DashboardVizDatObjectSort.None;
                    }
                    // first DataValue is AlwaysARow... if not for scatter plots then null

                    if (viz.DataValues.Count() < 1)
                    {
                        // Only while no data value exists, a column that is numeric or counted
                        // becomes the value, with None or Unknown turned into Count. For example,
                        // a numeric column with aggregate None is added with Count, while a text
                        // column with aggregate Sum falls through to the data labels or the series
                        // label.
                        if ((Constants.DataType.IsNumeric(dataType)) || (columnData.AggType == CellAggFunction.AggMethod.Count) || (columnData.AggType == CellAggFunction.AggMethod.DistinctCount))
                        {
                            // there's no none in string-based metadata aggtype so count really doesn't stop null returns on non-numeric/date/amount fields
                            if ((columnData.AggType == CellAggFunction.AggMethod.None) || (columnData.AggType == CellAggFunction.AggMethod.Unknown))
                            {
                                columnData.AggType = CellAggFunction.AggMethod.Count;
                            }
                            viz.DataValues.Add(columnData);
                            continue;
                        }
                    }
                    if (multiseries)
                    {
                        viz.SeriesLabel = columnData;
                    }
                    else
                    {
                        viz.DataLabels.Add(columnData);
                    }
                }
            }

            // Chart widget data supplies the chart type, legend, 3D flag, colors and sort
            // settings. The number format symbols come from setup data.
            if (oldViz.Visualization.WidgetData is Charts.ChartWidgetDataParcel)
            {
                Charts.ChartWidgetDataParcel widgetData = (Charts.ChartWidgetDataParcel)oldViz.Visualization.WidgetData;

                viz.ChartType = widgetData.chartType;
                // Legend strings other than Right, Bottom and No leave the default.
                switch (widgetData.legendLocation) {
                    case "Right" :
                        viz.VizStyle.LegendDisplay = Charts.ChartLegendDisplay.Right;
                        break;
                    case "Bottom" :
                        viz.VizStyle.LegendDisplay = Charts.ChartLegendDisplay.Bottom;
                        break;
                    case "No" :
                        viz.VizStyle.LegendDisplay = Charts.ChartLegendDisplay.None;
                        break;
                }
                viz.VizStyle.Is3D = widgetData.is3d;
                viz.VizStyle.DataColorInfo.ThemeName = widgetData.themeName;

                if (widgetData.linearColors != null) {
                    viz.VizStyle.DataColorInfo.LinearRangeColors = widgetData.linearColors;
                }
                if (widgetData.customColors != null) {
                    viz.VizStyle.DataColorInfo.CustomColors = widgetData.customColors.ToList();
                }
                // Theme name "-1" means linear range colors, "-3" means custom colors, and
                // anything else means a named theme.
                switch (widgetData.themeName) {
                    case "-1" :
                        viz.VizStyle.DataColorInfo.Type = Charts.ChartDataColorType.LinearRange;
                        break;
                    case "-3" :
                        viz.VizStyle.DataColorInfo.Type = Charts.ChartDataColorType.CustomColors;
                        break;
                    default:
                        viz.VizStyle.DataColorInfo.Type = Charts.ChartDataColorType.Theme;
                        break;
                }
                switch (widgetData.dataSortType)
                {
                    case "DataLabels" :
                    case "SortByDataLabels" :
                        viz.VizAdvanced.SortDataBy = Charts.ChartDataSortType.SortByDataLabels;
                        break;
                    case "DataValues" :
                    case "SortByDataValues" :
                        viz.VizAdvanced.SortDataBy = Charts.ChartDataSortType.SortByDataValues;
                        break;
                    case "None":
                    default :
                        viz.VizAdvanced.SortDataBy = Charts.ChartDataSortType.None;
                        break;
                }

                viz.VizAdvanced.SortDataByDirection = (widgetData.dataSortDirection == "Ascending" ? Charts.ChartDataSortDirection.Ascending : Charts.ChartDataSortDirection.Descending);

                // Pie, doughnut, pyramid and funnel charts show both labels and values on their
                // points.
                if (viz.ChartType == "pie" || viz.ChartType == "doughnut" || viz.ChartType == "pyramid" || viz.ChartType == "funnel" )
                {
                    viz.VizStyle.PointLabelsContent = "DataLabelsAndDataValues";
                }
                
                viz.VizStyle.NumberFormat.DecimalSymbol = pageInfo.SetupData.General.DecimalSymbol;
                viz.VizStyle.NumberFormat.DecimalPlaces = pageInfo.SetupData.General.DecimalPlaces;
                viz.VizStyle.NumberFormat.CurrencySymbol = pageInfo.SetupData.General.CurrencySymbol;
                viz.VizStyle.NumberFormat.SeparatorSymbol = pageInfo.SetupData.General.SeparatorSymbol;

            }
            else
            {
                viz.ChartType = "tabular";
            }

            return viz;
        }
        #endregion

        /// <summary>
        /// Built once, with the chart, tabular and gauge widget data parcel types as extra types,
        /// so that WidgetData holding those types can be written and read. Unknown XML elements go
        /// to ExpressView.HandleUnknownElement.
        /// </summary>
        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(DashboardReport),
                                                    new Type[] {typeof(Charts.ChartWidgetDataParcel),
                                                                typeof(TabularReports.TabularReportWidgetDataParcel),
                                                                typeof(Gauges.GaugeWidgetDataParcel)});
                    serializer.UnknownElement += ExpressView.ExpressView.HandleUnknownElement;
                }
                return serializer;
            }
        }

        /// <summary>
        /// Writes the dashboard to XML. Report paths are converted to the storage separator only
        /// while writing and are restored afterwards. Version is stamped "1", so later loads skip
        /// the border migration.
        /// </summary>
        private string Serialize()
        {
            string retVal;

            //Convert paths to the storage Separator
            foreach (DashboardAdvancedReportItem advancedReportItem in Layout.AdvancedReportItems)
            {
                advancedReportItem.Report = Utilities.ConvertPathToStorage(advancedReportItem.Report);
            }

            //Convert paths to the storage Separator
            foreach (DashboardExpressViewItem expressViewItem in Layout.ExpressViewItems)
            {
                if (!String.IsNullOrEmpty(expressViewItem.ReportName)) {
                    expressViewItem.ReportName = Utilities.ConvertPathToStorage(expressViewItem.ReportName);
                }
            }

            this.Version = "1"; // upgrade from legacy composite report format
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, this);
                // The stream is rewound before reading back what the serializer wrote.
                stream.Seek(0, SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(stream))
                {
                    retVal = reader.ReadToEnd();
                }
            }

            //Convert paths from Storage to the proper Separator per PageInfo
            foreach (DashboardAdvancedReportItem advancedReportItem in Layout.AdvancedReportItems)
            {
                advancedReportItem.Report = Utilities.ConvertPathFromStorage(advancedReportItem.Report);
            }

            //Convert paths from Storage to the proper Separator per PageInfo
            foreach (DashboardExpressViewItem expressViewItem in Layout.ExpressViewItems)
            {
                if (!String.IsNullOrEmpty(expressViewItem.ReportName)) {
                    expressViewItem.ReportName = Utilities.ConvertPathFromStorage(expressViewItem.ReportName);
                }
            }
            return retVal;
        }

        public static DashboardReport Deserialize(string xml)
        {
            DashboardReport report;
            using (var stringReader = new StringReader(xml))
            {
                // Deserializes through the shared serializer and does nothing more; PageInfo, Name
                // and legacy conversion are left to Load.
                report = (DashboardReport) Serializer.Deserialize(System.Xml.XmlReader.Create(stringReader));
            }
            return report;
        }

        /// <summary>
        /// Reads a whole file and passes its text to Deserialize, with no PageInfo or conversion.
        /// </summary>
        private static DashboardReport LoadSimpleFromFile(string fileName)
        {
            DashboardReport dashboard;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader reader = new StreamReader(fs))
                {
                    dashboard = Deserialize(reader.ReadToEnd());
                }
            }
            return dashboard;
        }

        /// <summary>
        /// Unions the widget types of advanced report tiles and of ExpressView tiles that have a
        /// ReportName, loading each child through a new ReportObjectFactory. Children that load as
        /// null add nothing, and visualization tiles and embedded ExpressView tiles are not
        /// consulted.
        /// </summary>
        public override HashSet<Type> ContainsWidgetTypes()
        {
            HashSet<Type> types = new HashSet<Type>();
            foreach (DashboardAdvancedReportItem tile in Layout.AdvancedReportItems)
            {
                ReportObjectFactory factory = new ReportObjectFactory(PageInfo);
                ReportObject child = factory.LoadFromRepository(tile.Report, tile.UdfData, false);
                if (child != null)
                {
                    types.UnionWith(child.ContainsWidgetTypes());
                }
            }

            foreach (DashboardExpressViewItem tile in Layout.ExpressViewItems)
            {
                if (!String.IsNullOrEmpty(tile.ReportName))
                {
                    ReportObjectFactory factory = new ReportObjectFactory(PageInfo);
                    ReportObject child = factory.LoadFromRepository(tile.ReportName, tile.UdfData, false);
                    if (child != null)
                    {
                        types.UnionWith(child.ContainsWidgetTypes());
                    }
                }
            }
            return types;
        }
    }
}
