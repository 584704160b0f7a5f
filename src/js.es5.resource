js.es5.resource
/* js.es5.resource: a stand-in for the product's client scripts, which are not part of this code. Most entries are comments ("no client code in this build"); Widget.js draws each widget as a framed box holding its parcel as JSON, so widget images show that box, not a chart. */
Widget.js
var wrWidgetFactoryClass = { CreateWidgetDiv: function (parcel) { var div = document.createElement('div'); div.setAttribute('data-widgetdiv', parcel.id); div.style.width = parcel.width + 'px'; div.style.height = parcel.height + 'px'; div.style.position = 'relative'; div.style.overflow = 'hidden'; return div; }, CreateWidget: function (className) { var widgetClass = window[className]; return widgetClass ? new widgetClass() : new wrWidgetClass(className); } }; function wrWidgetClass(className) { this.className = className; } wrWidgetClass.prototype.Update = function (options) { var parcel = options.widgetParcel, container = options.container; container.style.border = '1px solid #989898'; container.style.boxSizing = 'border-box'; container.style.font = '12px sans-serif'; container.style.color = '#545454'; container.style.padding = '4px'; var title = document.createElement('div'); title.style.fontWeight = 'bold'; title.appendChild(document.createTextNode(parcel.name || this.className || '')); container.appendChild(title); var body = document.createElement('pre'); body.style.margin = '4px 0 0 0'; body.style.whiteSpace = 'pre-wrap'; body.appendChild(document.createTextNode(parcel.errorStr ? parcel.errorStr : JSON.stringify(parcel.data && (parcel.data.ExecutionData || parcel.data.executionData || parcel.data), null, 1))); container.appendChild(body); if (options.onRenderCompleteFn) { options.onRenderCompleteFn(); } };
DoubleLinkedList.js
/* DoubleLinkedList.js: no client code in this build; the widgets draw through Widget.js. */
LRUCache.js
/* LRUCache.js: no client code in this build; the widgets draw through Widget.js. */
ValueFormatter.js
/* ValueFormatter.js: no client code in this build; the widgets draw through Widget.js. */
Utilities.js
function UtilitiesClass(isSandbox) { this.isSandbox = isSandbox; this.languageDict = {}; } UtilitiesClass.prototype.Initialize = function (languageDict) { this.languageDict = languageDict || {}; }; UtilitiesClass.prototype.GetLanguageString = function (id) { return this.languageDict[id] !== undefined ? this.languageDict[id] : id; };
ClientInfo.js
/* ClientInfo.js: no client code in this build; the widgets draw through Widget.js. */
SimpleReport.js
/* SimpleReport.js: no client code in this build; the widgets draw through Widget.js. */
GoogleMap.js
function wrGoogleMapClass() { wrWidgetClass.call(this, 'wrGoogleMapClass'); } wrGoogleMapClass.prototype = Object.create(wrWidgetClass.prototype);
GoogleMapLayerObject.js
/* GoogleMapLayerObject.js: no client code in this build; the widgets draw through Widget.js. */
TabularReportWidget.js
function wrTabularReportWidgetClass() { wrWidgetClass.call(this, 'wrTabularReportWidgetClass'); } wrTabularReportWidgetClass.prototype = Object.create(wrWidgetClass.prototype);
SimpleLayoutAdvancedPreviewCtrl.js
/* SimpleLayoutAdvancedPreviewCtrl.js: no client code in this build; the widgets draw through Widget.js. */
GridCtrl.js
/* GridCtrl.js: no client code in this build; the widgets draw through Widget.js. */
ReportCategoriesCtrl.js
/* ReportCategoriesCtrl.js: no client code in this build; the widgets draw through Widget.js. */
ReportSortsCtrl.js
/* ReportSortsCtrl.js: no client code in this build; the widgets draw through Widget.js. */
ReportFiltersStandardTabCtrl.js
/* ReportFiltersStandardTabCtrl.js: no client code in this build; the widgets draw through Widget.js. */
ReportFiltersGroupTabCtrl.js
/* ReportFiltersGroupTabCtrl.js: no client code in this build; the widgets draw through Widget.js. */
ReportFiltersTopNTabCtrl.js
/* ReportFiltersTopNTabCtrl.js: no client code in this build; the widgets draw through Widget.js. */
SectionShadingCtrl.js
/* SectionShadingCtrl.js: no client code in this build; the widgets draw through Widget.js. */
ExecutedReport.js
/* ExecutedReport.js: no client code in this build; the widgets draw through Widget.js. */
SampleExecutionEngine.js
/* SampleExecutionEngine.js: no client code in this build; the widgets draw through Widget.js. */
GeoChart.js
function wrGeoChartClass() { wrWidgetClass.call(this, 'wrGeoChartClass'); } wrGeoChartClass.prototype = Object.create(wrWidgetClass.prototype);
GeoChartKeys.js
/* GeoChartKeys.js: no client code in this build; the widgets draw through Widget.js. */
fusioncharts.js
/* fusioncharts.js: no client code in this build; the widgets draw through Widget.js. */
fusioncharts.charts.js
/* fusioncharts.charts.js: no client code in this build; the widgets draw through Widget.js. */
fusioncharts.powercharts.js
/* fusioncharts.powercharts.js: no client code in this build; the widgets draw through Widget.js. */
fusioncharts.widgets.js
/* fusioncharts.widgets.js: no client code in this build; the widgets draw through Widget.js. */
fusioncharts.zoomscatter.js
/* fusioncharts.zoomscatter.js: no client code in this build; the widgets draw through Widget.js. */
fusioncharts.theme.exagodefault.js
/* fusioncharts.theme.exagodefault.js: no client code in this build; the widgets draw through Widget.js. */
sugar-custom.min.js
/* sugar-custom.min.js: no client code in this build; the widgets draw through Widget.js. */
FusionChartWidgetDataLabelAligner.js
/* FusionChartWidgetDataLabelAligner.js: no client code in this build; the widgets draw through Widget.js. */
FusionChartWidgetNonAlignedBarChartFixer.js
/* FusionChartWidgetNonAlignedBarChartFixer.js: no client code in this build; the widgets draw through Widget.js. */
FusionChartSampleDataProvider.js
/* FusionChartSampleDataProvider.js: no client code in this build; the widgets draw through Widget.js. */
ChartDataAggregator.js
/* ChartDataAggregator.js: no client code in this build; the widgets draw through Widget.js. */
FusionChartWidget.js
function wrFusionChartWidgetClass() { wrWidgetClass.call(this, 'wrFusionChartWidgetClass'); } wrFusionChartWidgetClass.prototype = Object.create(wrWidgetClass.prototype);
GaugeWidget.js
function wrGaugeWidgetClass() { wrWidgetClass.call(this, 'wrGaugeWidgetClass'); } wrGaugeWidgetClass.prototype = Object.create(wrWidgetClass.prototype);
