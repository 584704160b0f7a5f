/*
 * Turns report cell values into map data for a client-side map widget. AddData sorts each incoming
 * cell into location, metric or piecewise buffers by its place in DataCellIds, and CheckSubmitData
 * stores a GoogleMapData row once every buffer slot is filled. GetWidgetDataParcel checks the
 * bindings and metric values, builds one location name per row, and can color drop pins by
 * evaluating conditional formulas on per-location aggregates. On static execution it geocodes the
 * names through a SQLite cache backed by the Google Geocoding web service, then loads region
 * polygons from a second SQLite file. The settings and results go back together in a
 * GoogleMapDataParcel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Charts;
using System.Threading;

namespace QuaneVo.Api.Maps
{
	/// <summary>
	/// A map widget that gathers rows of bound cell values and prepares them, with its display
	/// settings, for the client map class named by JavascriptClassName.
	/// </summary>
	public class GoogleMap : Widget
	{
		/// <summary>
		/// Completed rows in arrival order, one GoogleMapData per row; CheckSubmitData appends to
		/// it and ClearData replaces it.
		/// </summary>
		protected List<GoogleMapData> data;
		/// <summary>
		/// Counts AddLocationData calls for the row being built; CheckSubmitData compares it with
		/// LocationCellCount, so it counts calls, not distinct positions.
		/// </summary>
		private int locationsAdded;
		/// <summary>
		/// Buffer for the row being built, one slot per location cell; a null slot means that cell
		/// has not arrived yet.
		/// </summary>
		private List<string> locationData;
		/// <summary>
		/// Buffer with one slot per bound metric id (unbound -1 ids get no slot); null means not
		/// yet received.
		/// </summary>
		private List<string> dataValues;
		/// <summary>
		/// Buffer with one slot per piecewise cell; it is empty when PiecewiseCellIdCount is zero,
		/// so it never blocks a row from being stored.
		/// </summary>
		private List<string> piecewiseColorValues;
		/// <summary>
		/// Set by GetImage when it is called with no report cell.
		/// </summary>
		protected bool isPreviewMode;
		private int initialZoom;
		private double startLat;
		private double startLong;
		private string baseMapType;
		private int locationCellCount;
		private string appearanceCtrl;
		private string appearanceThemeSelect;
		private string linearRangeStart;
		private string linearRangeEnd;
		private string[] themeColors;
		private string piecewiseColorBy;
		private string[] piecewiseColors;
		private int[] piecewiseBoundaries;
		/// <summary>
		/// Number of ids at the end of DataCellIds that feed piecewise coloring rather than
		/// metrics.
		/// </summary>
		private int piecewiseCellIdCount;
		private string[] drillDownLevels;
		private bool showDropPins;
		private int primaryMetric;
		/// <summary>
		/// One region type per location cell, in the same order as each row's location values, e.g.
		/// "city", "zipcode", "admin1", "country"; BuildLocationName, CanIgnore and
		/// GetConditionalPointColor look values up by this index.
		/// </summary>
		private string[] regionTypes;
		private string[] dataLabels;
		/// <summary>
		/// One aggregation name per metric, matched to data values by index: Sum, Avg, Min, Max,
		/// Count, DistinctCount or None.
		/// </summary>
		private string[] aggTypes;
		private int[] decPlaces;
		private string[] decSymbol;
		private bool[] useSep;
		private string[] sepSymbol;
		private bool[] useCurrency;
		private string[] currencySymbol;
		private bool[] usePercent;
		/// <summary>
		/// Text shown instead of the map; GetImage returns no image while it is set.
		/// </summary>
		private string error;

		public int InitZoom
		{
			get { return this.initialZoom; }
			set { this.initialZoom = value; }
		}

		public double StartLat
		{
			get { return this.startLat; }
			set { this.startLat = value; }
		}

		public double StartLong
		{
			get { return this.startLong; }
			set { this.startLong = value; }
		}

		public string BaseMapType
		{
			get { return this.baseMapType; }
			set { this.baseMapType = value; }
		}

		/// <summary>
		/// Also fixes where DataCellIds is split, so DataCellIds must hold at least this many ids
		/// or LocationDataIds throws.
		/// </summary>
		public int LocationCellCount
		{
			get { return this.locationCellCount; }
			set { this.locationCellCount = value; }
		}

		public string AppearanceCtrl
		{
			get { return this.appearanceCtrl; }
			set { this.appearanceCtrl = value; }
		}

		public string AppearanceThemeSelect
		{
			get { return this.appearanceThemeSelect; }
			set { this.appearanceThemeSelect = value; }
		}

		public string LinearRangeStart
		{
			get { return this.linearRangeStart; }
			set { this.linearRangeStart = value; }
		}

		public string LinearRangeEnd
		{
			get { return this.linearRangeEnd; }
			set { this.linearRangeEnd = value; }
		}

		public string[] ThemeColors
		{
			get { return this.themeColors; }
			set { this.themeColors = value; }
		}

		public string PiecewiseColorBy
		{
			get { return this.piecewiseColorBy; }
			set { this.piecewiseColorBy = value; }
		}

		public string[] PiecewiseColors
		{
			get { return this.piecewiseColors; }
			set { this.piecewiseColors = value; }
		}

		public int[] PiecewiseBoundaries
		{
			get { return this.piecewiseBoundaries; }
			set { this.piecewiseBoundaries = value; }
		}

		/// <summary>
		/// Must stay consistent with DataCellIds; DataValueIds and AddData subtract it from the end
		/// of that list.
		/// </summary>
		public int PiecewiseCellIdCount
		{
			get { return this.piecewiseCellIdCount; }
			set { this.piecewiseCellIdCount = value; }
		}

		public string[] DrillDownLevels
		{
			get { return this.drillDownLevels; }
			set { this.drillDownLevels = value; }
		}

		public bool ShowDropPins
		{
			get { return this.showDropPins; }
			set { this.showDropPins = value; }
		}

		public int PrimaryMetric
		{
			get { return this.primaryMetric; }
			set { this.primaryMetric = value; }
		}

		public string[] RegionTypes
		{
			get { return this.regionTypes; }
			set { this.regionTypes = value; }
		}

		public string[] DataLabels
		{
			get { return this.dataLabels; }
			set { this.dataLabels = value; }
		}

		public string[] AggTypes
		{
			get { return this.aggTypes; }
			set { this.aggTypes = value; }
		}

		public int[] DecimalPlaces
		{
			get { return this.decPlaces; }
			set { this.decPlaces = value; }
		}

		public string[] DecSymbol
		{
			get { return this.decSymbol; }
			set { this.decSymbol = value; }
		}

		public bool[] UseSep
		{
			get { return this.useSep; }
			set { this.useSep = value; }
		}

		public string[] SepSymbol
		{
			get { return this.sepSymbol; }
			set { this.sepSymbol = value; }
		}

		public bool[] UseCurrency
		{
			get { return this.useCurrency; }
			set { this.useCurrency = value; }
		}

		public string[] CurrencySymbol
		{
			get { return this.currencySymbol; }
			set { this.currencySymbol = value; }
		}

		public bool[] UsePercent
		{
			get { return this.usePercent; }
			set { this.usePercent = value; }
		}

		public bool ShowLegend
		{
			get { return this.showLegend; }
			set { this.showLegend = value; }
		}

		public string Error
		{
			get { return this.error; }
			set { this.error = value; }
		}

		/// <summary>
		/// Rebuilds the row buffers from the current DataCellIds layout, so it should run after the
		/// layout and counts are set and before the first AddData of an execution.
		/// </summary>
		public override void ClearData()
		{
			this.data = new List<GoogleMapData>();
			this.InitializeLocationData();
			this.InitializeDataValues();
			this.InitializePiecewiseColorValues();
			this.locationsAdded = 0;
		}

		public override string Name
		{
			get { return "GoogleMap"; }
		}

		public override string JavascriptClassName
		{
			get { return "wrGoogleMapClass"; }
		}

		public int[] LocationDataIds
		{
			// The first LocationCellCount ids; GetRange throws if DataCellIds is shorter.
			get { return this.DataCellIds.GetRange(0, LocationCellCount).ToArray(); }
		}

		public int[] DataValueIds
		{
			get
			{
				// The ids between the location block and the piecewise block. For example, 6 ids
				// with 2 location cells and 1 piecewise cell gives indices 2 to 4. Unbound ids
				// stay in the slice as -1.
				return this.DataCellIds
					.GetRange(LocationCellCount, DataCellIds.Count - LocationCellCount - PiecewiseCellIdCount)
					.ToArray();
			}
		}


		/// <summary>
		/// Gets a fresh id from Utilities.GetGuidInt.
		/// </summary>
		public GoogleMap(SessionInfo sessionInfo) : this(sessionInfo, Utilities.GetGuidInt())
		{

		}

		/// <summary>
		/// Checked in list order by GetConditionalPointColor; the first format whose formula
		/// evaluates to true supplies the pin color.
		/// </summary>
		public List<ConditionalFormatItem> ConditionalFormats = new List<ConditionalFormatItem>();
		/// <summary>
		/// Parsed formulas, kept per format item for the life of this widget, so each formula is
		/// created only once across all points.
		/// </summary>
		private Dictionary<ConditionalFormatItem, CellFormula> conditionalFormulaCache = new Dictionary<ConditionalFormatItem, CellFormula>();
		private bool showLegend = true;

		/// <summary>
		/// Sets defaults: a 300 by 200 pixel widget at zoom 1, centered at latitude 45 and
		/// longitude 120, on a roadmap base map.
		/// </summary>
		public GoogleMap(SessionInfo sessionInfo, int id) : base(sessionInfo, id)
		{
			this.data = new List<GoogleMapData>();

			this.Height = 200; //pixels
			this.Width = 300; //pixels
			this.InitZoom = 1;
			this.StartLat = 45;
			this.StartLong = 120;
			this.BaseMapType = "roadmap";
			this.Error = null;
			this.LocationCellCount = 2;
			this.PrimaryMetric = 0;

			// Default layout: two location cells followed by one metric cell, all unbound (-1)
			// until the user binds them.
			this.DataCellIds = new List<int>(3)
				{
					-1, //location cell
					-1, //location cell
					-1  //data cell
				};
		}

		/// <summary>
		/// Routes one cell value into the location, metric or piecewise slot using the DataCellIds
		/// layout. With 2 location cells, 3 bound metrics and 1 piecewise cell (6 ids), index 4 goes
		/// to metric slot 2 and index 5 goes to piecewise slot 0. Metric slots count only the bound
		/// metric ids, as InitializeDataValues does.
		/// </summary>
		public override void AddData(int dataCellIndex, string value, string linkedValue)
		{
			// Removes styling markup so that later numeric parsing and name matching see the plain
			// text.
			if (BaseExporter.GetStyledPhrase(value) != null)
			{
				value = Utilities.RemoveFormattingTags(value);
			}

			if (dataCellIndex < this.LocationCellCount)
			{
				this.AddLocationData(value, dataCellIndex);
			}
			else if (dataCellIndex < DataCellIds.Count - PiecewiseCellIdCount)
			{
				this.AddDataValue(value, DataValueIds.Take(dataCellIndex - LocationCellCount).Count(id => id != -1));
			}
			else
			{
				// Everything past the metric block is piecewise; the offset is the distance from
				// the first piecewise index.
				this.AddPiecewiseColorValue(value, (dataCellIndex - DataCellIds.Count + PiecewiseCellIdCount));
			}
		}

		/// <summary>
		/// The map adds no report parameters.
		/// </summary>
		public override void GetParameters(ReportParameterCollection parameters)
		{
			//return nothing
		}


		//ADD DATA METHODS
		private void AddDataValue(string value, int position){
			// Creates the buffer on first use if ClearData has not done so yet.
			if (this.dataValues == null)
			{
				this.InitializeDataValues();
			}
			// Overwrites the slot. Every add checks for a complete row, so cells may arrive in any
			// order.
			this.dataValues[position] = value;
			this.CheckSubmitData();
		}

		private void AddLocationData(string location, int position){
			if (this.locationData == null)
			{
				this.InitializeLocationData();
			}
			this.locationData[position] = location;
			// Counts the call and not the position, so writing the same location slot twice also
			// advances the count.
			this.locationsAdded++;
			this.CheckSubmitData();
		}

		private void AddPiecewiseColorValue(string value, int position){
			if (this.piecewiseColorValues == null)
			{
				this.InitializePiecewiseColorValues();
			}
			this.piecewiseColorValues[position] = value;
			this.CheckSubmitData();
			
		}
		//END ADD DATA METHODS


		//CHECK SETUP ERROR
		private string GetCellIdsError()
		{
			// The message joins a general map error with a missing-cell error from the page
			// language dictionary.
			string errorStr = string.Format(
				"{0} {1}",
				this.sessionInfo.PageInfo.LanguageDict.GetInfo("MapError").Html,
				this.sessionInfo.PageInfo.LanguageDict.GetInfo("MapErrorMissingCell").Html
			);

			// Check that 1 data cell is bound at least.
			bool sawBoundCell = false;
			// Unbound ids (-1) are skipped. The first bound id whose cell no longer exists in the
			// report fails the check, and it also fails when nothing at all is bound.
			foreach (int cellId in this.DataCellIds)
			{
				if (cellId != -1) { sawBoundCell = true; }
				if (cellId != -1 && this.sessionInfo.Report.Cells.GetCellById(cellId) == null)
				{
					return errorStr;
				}
			}

			return sawBoundCell ? null : errorStr;
		}
		//END CHECK SETUP ERROR


		public override object GetWidgetDataParcel(bool isSampleMode, Report report, bool isStaticExecution = false){
			// The polygon results stay null unless this is a static execution.
			List<PolygonObject> polygonObjs = null;
			List<string> polygonNames = null;

			// One slot per stored row. Slots after a row that fails validation stay null, because
			// the loop stops there.
			var objs = new GoogleMapDataObject[this.data.Count];
			if (!isSampleMode)
			{
				string dataError = this.GetCellIdsError();
				var valueDictionary = new Dictionary<string, List<List<object>>>();
				// Pins get conditional colors only when drop pins are shown and at least one
				// conditional format exists.
				bool shouldSetConditionalDropPinColors = this.ShowDropPins && this.ConditionalFormats.Count > 0;

				if (dataError == null) // IF THERE ARE NO FORMATTING ERRORS
				{
					for (var i = 0; i < this.data.Count; i++)
					{
						var d = this.data[i];

						// Ensure that there are no null locations (which can happen during a BI/Dashboard sample execute).
						this.data[i].LocationData.RemoveAll(e => e == null);

						// Validate user entered metrics.
						for (var j = 0; j < d.DataValues.Count; j++)
						{
							var n = d.DataValues[j];
							double _;
							// Sum, Avg, Min and Max need text that parses as a number; Count,
							// DistinctCount and None accept any text. The first non-numeric value
							// becomes a language-dictionary error naming that value.
							if (this.AggTypes[j] != GoogleMapAggType.Count.ToString()
								&& this.AggTypes[j] != GoogleMapAggType.DistinctCount.ToString()
								&& this.AggTypes[j] != GoogleMapAggType.None.ToString()
								&& !double.TryParse(n, out _))
							{
								// Don't pass blank data values as errors.
								if (n == "")
								{
									// A blank value counts as zero, so "" under Sum adds 0 and
									// does not raise an error.
									d.DataValues[j] = "0";
									continue;
								}
								dataError = string.Format(
									this.sessionInfo.PageInfo.LanguageDict.GetInfo("NonNumericDataValueError").Html,
									n);
								break;
							}
							else if (this.AggTypes[j] == GoogleMapAggType.None.ToString() && !double.TryParse(n, out _))
							{
								string formatted;
								// Non-numeric text under None is passed through general
								// formatting; numeric text is left as it is.
								CellFormat.GetFormattedGeneralValue(this.sessionInfo.PageInfo, null, d.DataValues[j], out formatted, false);
								
								d.DataValues[j] = formatted;
							}
						}
						// The first invalid value stops the whole row loop and becomes the widget
						// error.
						if (dataError != null)
						{
							this.Error = dataError;
							break;
						}

						// Stays null here; GeocodeData fills it in on static execution.
						GoogleMapDataPoint geocodedData = null;
						string locationName = this.BuildLocationName(this.data[i].LocationData);
						
						objs[i] = new GoogleMapDataObject(locationName, this.data[i].LocationData, d.DataValues.ToArray(), geocodedData);

						// Rows with the same location name are grouped, so their metric values are
						// aggregated together later.
						if (shouldSetConditionalDropPinColors)
						{
							// Add or update values in the dictionary that will be used to set drop pin colors.
							if (!valueDictionary.ContainsKey(locationName))
							{
								// One inner list per metric, each collecting that metric's raw
								// values across the grouped rows.
								valueDictionary.Add(locationName, new List<List<object>>());
								//each data point will have a list of doubles of the corresponding values
								for (var j = 0; j < this.aggTypes.Count(); j++)
								{
									valueDictionary[locationName].Add(new List<object>());
								}
							}
							for (var j = 0; j < d.DataValues.Count(); j++)
							{
								// Values are stored as strings; CalculateAggregates converts the
								// numeric ones.
								valueDictionary[locationName][j].Add(d.DataValues[j]);
							}
						}
					}
				}
				else
				{
					this.Error = dataError;
				}

				// Set drop pin colors.
				if (this.Error == null & shouldSetConditionalDropPinColors)
				{
					// A null array means some formula produced a non-boolean result, and that is
					// reported as a formula error.
					objs = SetConditionalDropPinColors(objs, valueDictionary);
					if (objs == null)
					{
						this.Error = this.sessionInfo.PageInfo.LanguageDict.GetInfo("ConditionalFormatFormulaError").Html;
					}
				}


				// Static execution resolves coordinates and polygons on the server before the
				// parcel is returned.
				if (isStaticExecution)
				{
					List<string> getPolygonNames = new List<string>();
					//Was a column name/header of any kind bound?
					bool columnsAreLocations = this.RegionTypes.Any(r => r == "latitude" || r == "longitude" || r  == "latitude, longitude" || r == "house number" || r == "street name" ||  r == "street address");
					
					if(this.Error == null){
						// The flag tells GeocodeData that latitude/longitude or street-level parts
						// are bound, which turns on the extra city lookup in
						// GetFullParsedGoogleGeocodeResult.
						objs = GeocodeData(this.sessionInfo.PageInfo, objs, ref getPolygonNames, columnsAreLocations);
					}

					// Runs even when an error is set, in which case the name list is empty; it
					// still throws if the polygon database file is missing.
					GetPolygonsReturnObject getPolygonsReturnObj = GetPolygons(getPolygonNames, this.sessionInfo.PageInfo.SetupData.MapCachePath);
					polygonObjs = getPolygonsReturnObj.polygonObjs;
					polygonNames = getPolygonsReturnObj.polygonNames;
				}
			}
			else
			{
				// Sample mode returns the settings with no data points.
				objs = null;
			}

			return new GoogleMapDataParcel
			{
				initialZoom = this.InitZoom,
				startLat = this.StartLat,
				startLong = this.StartLong,
				baseMapType = this.BaseMapType,
				locationCellCount = this.LocationCellCount,
				appearanceCtrl = this.AppearanceCtrl,
				appearanceThemeSelect = this.AppearanceThemeSelect,
				linearRangeStart = this.LinearRangeStart,
				linearRangeEnd = this.LinearRangeEnd,
				themeColors = this.ThemeColors,
				piecewiseColorBy = this.PiecewiseColorBy,
				piecewiseColors = this.PiecewiseColors,
				piecewiseBoundaries = this.PiecewiseBoundaries,
				piecewiseCellIdCount = this.PiecewiseCellIdCount,
				drillDownLevels = this.DrillDownLevels,
				showDropPins = this.ShowDropPins,
				primaryMetric = this.PrimaryMetric,
				regionTypes = this.RegionTypes,
				dataLabels = this.DataLabels,
				aggTypes = this.AggTypes,
				decPlaces = this.DecimalPlaces,
				decSymbol = this.DecSymbol,
				useSep = this.UseSep,
				sepSymbol = this.SepSymbol,
				useCurrency = this.UseCurrency,
				currencySymbol = this.CurrencySymbol,
				usePercent = this.UsePercent,
				data = objs,
				errorText = this.Error,
				polygons = polygonObjs,
				polygonNames = polygonNames == null ? null : polygonNames.ToArray(),
				conditionalFormats = this.ConditionalFormats,
				showLegend = this.ShowLegend
			};
		}

		/// <summary>
		/// Aggregates the values per location, then asks GetConditionalPointColor for each point's
		/// color. An empty string means no format matched and leaves the color null. A null result
		/// stops the loop and returns null for the whole array.
		/// </summary>
		private GoogleMapDataObject[] SetConditionalDropPinColors(GoogleMapDataObject[] objs, Dictionary<string, List<List<object>>> valueDictionary)
		{
			//calculate the aggregates
			var locationAggregates = this.CalculateAggregates(valueDictionary);

			// Get the conditional color for each point based on conditional formats and aggregates.
			for (var i = 0; i < objs.Count(); i++)
			{
				var color = GetConditionalPointColor(objs[i].Loc, this.dataLabels, locationAggregates[objs[i].LocationName]);
				if (color == null)
				{
					return null;
				}
				if (color == "")
				{
					objs[i].ConditionalColor = null;
				}
				else
				{
					objs[i].ConditionalColor = color;
				}
			}

			return objs;
		}

		/// <summary>
		/// Reduces each location's grouped values to one value per metric. For example, a location
		/// with Sum values "2" and "3" gets 5.0; with Avg values 2 and 4 it first sums to 6 and
		/// counts 2, and the final pass turns that into 3.
		/// </summary>
		private Dictionary<string, List<object>> CalculateAggregates(Dictionary<string, List<List<object>>> valueDictionary)
		{
			var aggregates = new Dictionary<string, List<object>>();
			var distinctValuesDictionary = new Dictionary<string, List<object>>();
			var countDictionary = new Dictionary<string, List<int>>();
			foreach (string key in valueDictionary.Keys)
			{
				if (!aggregates.ContainsKey(key))
				{
					aggregates.Add(key, new List<object>()); //empty list to add the values to
					distinctValuesDictionary.Add(key, new List<object>()); //empty list to add the values to
					countDictionary.Add(key, new List<int>()); //empty list to increment
				}

				var aggregate = aggregates[key];
				var distinctValues = distinctValuesDictionary[key];
				var countList = countDictionary[key];

				// Metrics are handled in index order, so the first value appended to aggregate for
				// a metric lands at that metric's index.
				for (var aggTypeIndex = 0; aggTypeIndex < this.aggTypes.Count(); aggTypeIndex++)
				{
					if (valueDictionary[key][aggTypeIndex] != null)
					{
						for (var metricIndex = 0; metricIndex < valueDictionary[key][aggTypeIndex].Count();
							metricIndex++)
						{
							if (this.aggTypes[aggTypeIndex] != "Count"
								&& this.aggTypes[aggTypeIndex] != "DistinctCount"
								&& this.aggTypes[aggTypeIndex] != "None")
							{
								// Numeric aggregations convert each stored string to a double in
								// place, so later comparisons and sums are done on numbers.
								valueDictionary[key][aggTypeIndex][metricIndex] =
									Convert.ToDouble(valueDictionary[key][aggTypeIndex][metricIndex]);
							}
							switch (this.aggTypes[aggTypeIndex])
							{
								case "Sum":
									if (aggregate.Count() > aggTypeIndex)
									{
										aggregate[aggTypeIndex] = Convert.ToDouble(aggregate[aggTypeIndex]) +
										                          Convert.ToDouble(
											                          valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									else
									{
										aggregate.Add(valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									break;
								case "Avg":
									if (aggregate.Count() > aggTypeIndex)
									{
										aggregate[aggTypeIndex] = Convert.ToDouble(aggregate[aggTypeIndex]) +
										                          Convert.ToDouble(
											                          valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									else
									{
										aggregate.Add(valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									if (countList.Count() > aggTypeIndex)
									{
										countList[aggTypeIndex] = countList[aggTypeIndex] + 1;
									}
									else
									{
										// Pads the count list up to this metric's index with 1s;
										// the padding at non-Avg indices is never read.
										while (countList.Count() <= aggTypeIndex)
										{
											countList.Add(1);
										}
									}
									break;
								case "Min":
									// Keeps the smaller value; the first value seen for the metric
									// seeds the aggregate.
									if (aggregate.Count() > aggTypeIndex &&
									    Convert.ToDouble(valueDictionary[key][aggTypeIndex][metricIndex]) <
									    Convert.ToDouble(aggregate[aggTypeIndex]))
									{
										aggregate[aggTypeIndex] = valueDictionary[key][aggTypeIndex][metricIndex];
									}
									else if (aggregate.Count() <= aggTypeIndex)
									{
										aggregate.Add(valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									break;
								case "Max":
									if (aggregate.Count() > aggTypeIndex &&
									    Convert.ToDouble(valueDictionary[key][aggTypeIndex][metricIndex]) >
									    Convert.ToDouble(aggregate[aggTypeIndex]))
									{
										aggregate[aggTypeIndex] = valueDictionary[key][aggTypeIndex][metricIndex];
									}
									else if (aggregate.Count() <= aggTypeIndex)
									{
										aggregate.Add(valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									break;
								case "Count":
									if (aggregate.Count() > aggTypeIndex)
									{
										// Count counts rows, whatever their values are.
										aggregate[aggTypeIndex] = ((int)aggregate[aggTypeIndex] + 1);
									}
									else
									{
										aggregate.Add((object)1);
									}
									break;
								case "DistinctCount":
									// The distinct set of a location holds (metric, value) pairs, so
									// each metric counts its own distinct values.
									if (!distinctValues.Contains(Tuple.Create(aggTypeIndex, valueDictionary[key][aggTypeIndex][metricIndex])))
									{
										if (aggregate.Count() > aggTypeIndex)
										{
											aggregate[aggTypeIndex] = ((int)aggregate[aggTypeIndex] + 1);
										}
										else
										{
											aggregate.Add((object)1);
										}
										distinctValues.Add(Tuple.Create(aggTypeIndex, valueDictionary[key][aggTypeIndex][metricIndex]));
									}
									break;
								case "None":
									// None keeps the value of the last row in the group.
									if (aggregate.Count() > aggTypeIndex)
									{
										aggregate[aggTypeIndex] =
											valueDictionary[key][aggTypeIndex][metricIndex];
									}
									else
									{
										aggregate.Add(valueDictionary[key][aggTypeIndex][metricIndex]);
									}
									break;
								default:
									// Any aggregation name outside the handled set stops the
									// calculation with an exception.
									throw new Exception("Unknown AggType \"" + this.aggTypes[aggTypeIndex] + "\"");
							}
						}
					}
				}
			}
			// Second pass: turns each Avg sum into a mean by dividing by its row count.
			for (var aggTypeIndex = 0; aggTypeIndex < this.aggTypes.Count(); aggTypeIndex++)
			{
				if (this.aggTypes[aggTypeIndex] == "Avg")
				{
					foreach (string key in aggregates.Keys)
					{
						// Round-trips the sum through text with double.Parse, which uses the
						// current culture.
						var avg = double.Parse(aggregates[key][aggTypeIndex].ToString())/countDictionary[key][aggTypeIndex];
						aggregates[key][aggTypeIndex] = avg;
					}
				}
			}
			return aggregates;
		}


		public override string WidgetRenderErrorText
		{
			get { return this.sessionInfo.PageInfo.LanguageDict.GetInfo("MapRenderError").Html; }
		}

		/// <summary>
		/// Publishes this point's location parts and aggregated metrics as page parameters, then
		/// evaluates the conditional formulas against them. It returns the first matching color, ""
		/// when none match, or null when a formula result is not a boolean.
		/// </summary>
		private string GetConditionalPointColor(List<string> locationData, string[] metricLabels, List<object> metricValues)
		{
			// The parameters live in shared page setup data, so the lock keeps one point's
			// parameter values from mixing with another's while its formulas run.
			lock (this.sessionInfo.PageInfo.SetupData.Parameters.GoogleMapModifyLock)
			{
				//update the parameters that are to be queried
				var latIndex = Array.IndexOf(regionTypes, "latitude");
				if (latIndex != -1)
				{
					var temp = new Parameter("lat_value", locationData[latIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var longIndex = Array.IndexOf(regionTypes, "longitude");
				if (longIndex != -1)
				{
					var temp = new Parameter("long_value", locationData[longIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var latLongIndex = Array.IndexOf(regionTypes, "latitude, longitude");
				if (latLongIndex != -1)
				{
					var temp = new Parameter("lat_long_value", locationData[latLongIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var houseNumIndex = Array.IndexOf(regionTypes, "house number");
				if (houseNumIndex != -1)
				{
					var temp = new Parameter("house_num_value", locationData[houseNumIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var streetNameIndex = Array.IndexOf(regionTypes, "street name");
				if (streetNameIndex != -1)
				{
					var temp = new Parameter("street_name_value", locationData[streetNameIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var streetAddressIndex = Array.IndexOf(regionTypes, "street address");
				if (streetAddressIndex != -1)
				{
					var temp = new Parameter("street_address_value", locationData[streetAddressIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var cityIndex = Array.IndexOf(regionTypes, "city");
				if (cityIndex != -1)
				{
					var temp = new Parameter("city_value", locationData[cityIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var stateIndex = Array.IndexOf(regionTypes, "admin1");
				if (stateIndex != -1)
				{
					var temp = new Parameter("state_value", locationData[stateIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var cityStateIndex = Array.IndexOf(regionTypes, "city, admin1");
				if (cityStateIndex != -1)
				{
					var temp = new Parameter("city_state_value", locationData[cityStateIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var zipCodeIndex = Array.IndexOf(regionTypes, "zipcode");
				if (zipCodeIndex != -1)
				{
					var temp = new Parameter("zipcode_value", locationData[zipCodeIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var countyIndex = Array.IndexOf(regionTypes, "admin2");
				if (countyIndex != -1)
				{
					var temp = new Parameter("county_value", locationData[countyIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}
				var countryIndex = Array.IndexOf(regionTypes, "country");
				if (countryIndex != -1)
				{
					var temp = new Parameter("country_value", locationData[countryIndex]);
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}

				// Metrics are numbered from 1, so two labels set metric_value_1 and
				// metric_value_2.
				for (var i = 0; i < metricLabels.Count(); i++)
				{
					var temp = new Parameter("metric_value_" + (i + 1), metricValues[i].ToString());
					WidgetParcel.UpdateParameter(this.sessionInfo.PageInfo, temp);
				}

				for (var i = 0; i < ConditionalFormats.Count; i++)
				{
					var conditionalFormatBlock = ConditionalFormats.ElementAt(i);
					// Formulas are evaluated with the section variables of the row that holds the
					// first location cell.
					var cell = this.sessionInfo.PageInfo.Report.Cells.GetCellById(DataCellIds[0]);
					var provider = sessionInfo.PageInfo.Report.Sections.GetSection(cell.Row).SectionVariableValueProvider;

					// If we don't have a cached copy of the formula, then store one.
					CellFormula conditionalFormula;
					if (this.conditionalFormulaCache.ContainsKey(conditionalFormatBlock))
					{
						conditionalFormula = this.conditionalFormulaCache[conditionalFormatBlock];
					}
					else
					{
						conditionalFormula = CellFormula.CreateFormula(
							this.sessionInfo.PageInfo,
							 conditionalFormatBlock.formula,
							 CellVariableCollectionFilter.Parameter); 
						this.conditionalFormulaCache.Add(conditionalFormatBlock, conditionalFormula);
					}

					bool evaluatesToTrue = false;
					// The result is read through its text; "True" or "False" parse as booleans,
					// and anything else makes the whole call return null.
					if (Boolean.TryParse(conditionalFormula.Evaluate(provider, true, false).ToString(), out evaluatesToTrue))
					{
					if (evaluatesToTrue)
						{
							return conditionalFormatBlock.color;
						}
					}
					else
					{
						return null;
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Joins the location parts into one search name. For example, types ["city","admin1"] with
		/// values ["Springfield","Illinois"] give "Springfield City, Illinois": the city gains "
		/// City", and admin1 is kept because no zipcode is bound.
		/// </summary>
		public string BuildLocationName(List<string> locationData)
		{
			int numBlankCells = 0;
			string locationName = locationData[0];

			if (locationName == "")
			{
				numBlankCells++;
			}

			for (var i = 1; i < locationData.Count; i++)
			{
				//City and Zipcode requires a unit "City" or "Zipcode" to be bound.
				if (this.regionTypes[i-1] == "city" && !locationData[i-1].ToLower().Contains("city") && locationName != "")
				{
					locationName += " City";
				}
				else if(this.regionTypes[i-1] == "zipcode" && !locationData[i-1].Contains("zipcode") && !CanIgnore("zipcode") && locationName != "")
				{
					locationName += " zipcode";
				}


				// Blank parts are counted for the country rule below and add no text.
				if (locationData[i] == "")
				{
					numBlankCells++;
				}
				//In Lanvalin, zipcode can act as a filter and shouldn't be used unless there is Admin2 or Admin1 is bound
				//In Lanvalin, Admin2 should only be used if there is not already a zipcode
				//In Lanvalin, Admin1 should only be used if there is not already a zipcode
				else if (this.regionTypes[i] == "zipcode" && CanIgnore("zipcode")){ }
				else if (this.regionTypes[i] == "admin2" && CanIgnore("admin2")) { }
				else if (this.regionTypes[i] == "admin1" && CanIgnore("admin1")) { }
				else if (this.regionTypes[i] == "house number" || this.regionTypes[i] == "street name"){
					// Street-level parts join with a space so that a house number and street read
					// as one address, e.g. "12 Main Street".
					locationName = locationName + " " + locationData[i];
				}
				else
				{
					locationName = locationName + ", " + locationData[i];
				}
			}

			//Country should have a unit "country" only if there is more than one binding...or if there's only a country bound
			//If it's the only binding, only add if the entry isn't blank
			//If it's the last binding, only add if its not blank and there are other blank bindings	
			if (this.regionTypes[this.regionTypes.Length - 1] == "country" && locationName != "")
			{
				if (locationData.Count == 1 || (numBlankCells == (locationData.Count - 1) && locationData[locationData.Count - 1] != ""))
				{
					locationName += " country";
				}
			}

			return locationName;
		}

		/// <summary>
		/// Decides when a bound region level is left out of the name. Zipcode is dropped when a
		/// finer place such as a city or street is bound. Admin2 is dropped when zipcode is dropped
		/// or when zipcode is bound at all. Admin1 is dropped when zipcode is bound and kept.
		/// </summary>
		private bool CanIgnore(string regionType)
		{
			switch (regionType)
			{
				case "zipcode":
					return regionTypes.Contains("city") || regionTypes.Contains("street name") ||
					       regionTypes.Contains("street address") || regionTypes.Contains("city, admin1") ;
				case "admin2":
					return CanIgnore("zipcode") ? true : regionTypes.Contains("zipcode") && !CanIgnore("zipcode");
				case "admin1":
					return regionTypes.Contains("zipcode") && !CanIgnore("zipcode");
				default:
					throw new Exception("Invalid regionType passed into CanIgnore()");
			}
		}
		
		/// <summary>
		/// An existing widget error is copied onto the report cell, which is marked as an execution
		/// error, and no image is produced.
		/// </summary>
		public override Bitmap GetImage(Cell reportCell, bool isStaticExecution = false, double zoomFactor = 1.0)
		{
			if (this.Error != null)
			{
				if (reportCell != null)
				{
					reportCell.IsExecuteError = true;
					reportCell.WidgetExecutionDataErrorText = this.Error;
				}
				return null;
			}

			//set the error, if any
			if (reportCell != null && reportCell.WidgetExecutionDataErrorText != null)
			{
				this.Error = reportCell.WidgetExecutionDataErrorText;
			}

			if (reportCell == null)
			{
				this.isPreviewMode = true;
			}
			// A missing cell means preview rendering; the other GetImage overload draws the image.
			return this.GetImage(isStaticExecution, zoomFactor);
		}

		/// <summary>
		/// A row is complete when no metric or piecewise slot is null and the location count
		/// matches. For example, with 2 location cells, 1 metric and no piecewise cells, the row is
		/// stored right after its third cell arrives, in any order.
		/// </summary>
		private void CheckSubmitData()
		{
			if (!this.dataValues.Contains(null) &&
			    this.locationsAdded == this.LocationCellCount &&
				!this.piecewiseColorValues.Contains(null)
			   )
			{
				//Add the GoogleMapData to a list. if there are piecewise values, store those
				this.data.Add(new GoogleMapData(locationData, dataValues, piecewiseColorValues));
				this.InitializeDataValues();
				this.InitializeLocationData();
				this.InitializePiecewiseColorValues();
				this.locationsAdded = 0;
			}
		}

		private void InitializeLocationData()
		{
			//for each location Data Id, make a data value
			this.locationData = new List<string>(this.LocationDataIds.Length);
			for (var i = 0; i < this.LocationDataIds.Length; i++)
			{
				this.locationData.Add(null);
			}
		}

		/// <summary>
		/// Only bound ids get a slot; DataValueIds [7, -1, 9] gives two slots.
		/// </summary>
		private void InitializeDataValues()
		{
			int valueIdCount = 0;
			foreach (var valueId in this.DataValueIds)
			{
				if (valueId != -1)
				{
					valueIdCount++;
				}
			}

			this.dataValues = new List<string>(valueIdCount);
			for (var i = 0; i < valueIdCount; i++)
			{
				this.dataValues.Add(null);
			}
		}

		private void InitializePiecewiseColorValues(){
			this.piecewiseColorValues = new List<string>(this.PiecewiseCellIdCount);
			for(var i = 0; i < this.PiecewiseCellIdCount; i++){
				this.piecewiseColorValues.Add(null);
			}
		}


		protected static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
		/// <summary>
		/// A comma-separated pair of color names.
		/// </summary>
		public static string DefaultColors = "Lightblue,Navy";

		#region Geocode/GetPolygons

		/// <summary>
		/// Gives coordinates to every point that has a non-blank name. Names found in the SQLite
		/// location cache are used directly; the rest are requested from the geocoding service and
		/// then written to the cache. Zip, admin1, admin2 and country names are gathered into
		/// getPolygonNames along the way. Only the non-blank points are returned, in their input
		/// order.
		/// </summary>
		public static GoogleMapDataObject[] GeocodeData(PageInfo pageInfo, GoogleMapDataObject[] dataPoints, ref List<string> getPolygonNames, bool locationsAreStreetAddresses)
		{
			//FindFromCache
			var fullDataPoints = new List<GoogleMapDataObject>();
			for (var i = 0; i < dataPoints.Count(); i++)
			{
				if (dataPoints[i].LocationName != "")
				{
					fullDataPoints.Add(dataPoints[i]);
				}
			}

			// Creates the cache file and table on first use and returns the connection string.
			string db = SetUpSQLiteLocationDatabase(pageInfo.SetupData.MapCachePath);
			var dataQueryStrings = new List<string>();
			var checkDistinctList = new HashSet<string>();
			var searchStrings = new List<string>();
			var foundStrings = new HashSet<string>();
			var addedIndices = new HashSet<int>();

			// dataQueryStrings holds each name once, ignoring case and keeping its first spelling.
			// searchStrings holds every name in lower case, with the same order and indexes as
			// fullDataPoints.
			foreach (var point in dataPoints)
			{
				if (point.LocationName != "")
				{
					if (!checkDistinctList.Contains(point.LocationName.ToLower()))
					{
						dataQueryStrings.Add(point.LocationName);
						checkDistinctList.Add(point.LocationName.ToLower());
					}
					searchStrings.Add(point.LocationName.ToLower());
				}
			}

			int cacheHitCount = 0;

			int stringIndex = 0;

			while (stringIndex < dataQueryStrings.Count())
			{
				// Queries in batches of at most 990 names, so 2000 names become batches of 990,
				// 990 and 20.
				var subList = dataQueryStrings.GetRange(stringIndex, Math.Min(990, dataQueryStrings.Count() - stringIndex));

				stringIndex = stringIndex + subList.Count();

				using (var conn = new SQLiteConnection(db))
				{
					conn.Open();

					//sqlite only supports variable length parameter list up unto 1000, choose 990 to be safe
					var cmd = new SQLiteCommand();
					cmd.CommandText = "select * from mapLocations where name in ("
						+ BuildPlaceHolderString(subList, ref cmd)
						+ ")";
					cmd.Connection = conn;

					using (cmd)
					{
						//Execute Query, store results in a GoogleMapDataLocation List				
						using (SQLiteDataReader r = cmd.ExecuteReader())
						{
							while (r.Read())
							{
								string name = r["name"].ToString();
								string placeID = r["placeID"].ToString();
								// Coordinates are stored as text and parsed with the current
								// culture.
								double lat = double.Parse(r["lat"].ToString());
								double lng = double.Parse(r["lng"].ToString());
								string city = r["city"].ToString();
								string zipCode = r["zipCode"].ToString();
								string county = r["admin2"].ToString();
								string state = r["admin1"].ToString();
								string country = r["country"].ToString();

								// One cached row serves every point with the same lower-cased
								// name. IndexOf restarts after each match, and addedIndices keeps
								// a point from being counted twice.
								var indexOfCachedData = searchStrings.IndexOf(name.ToLower());

								GoogleMapDataPoint gmdp = null;
								while (indexOfCachedData != -1 && !addedIndices.Contains(indexOfCachedData))
								{
									gmdp = new GoogleMapDataPoint(name, placeID, lat, lng, city, zipCode, county, state,
										country, fullDataPoints[indexOfCachedData].Values,
										fullDataPoints[indexOfCachedData].ConditionalColor, false);
									fullDataPoints[indexOfCachedData].GeocodedData = gmdp;									
									// Counts matched points, not names, so it can be compared with
									// fullDataPoints.Count below.
									cacheHitCount++;
									addedIndices.Add(indexOfCachedData);
									indexOfCachedData = searchStrings.IndexOf(name.ToLower(), indexOfCachedData + 1);
								}

								//get the polygons
								if (!getPolygonNames.Contains(gmdp.ZipCode))
								{
									getPolygonNames.Add(gmdp.ZipCode);
								}
								if (!getPolygonNames.Contains(gmdp.Admin1))
								{
									getPolygonNames.Add(gmdp.Admin1);
								}
								if (!getPolygonNames.Contains(gmdp.Admin2))
								{
									getPolygonNames.Add(gmdp.Admin2);
								}
								if (!getPolygonNames.Contains(gmdp.Country))
								{
									getPolygonNames.Add(gmdp.Country);
								}

								//Mark it as found in the cache
								foundStrings.Add(name.ToLower());
							}
						}
					}
				}
			}

			//Google Geocode endpoint can handle a search string encoded in a url
			List<GoogleMapDataObject> searchGeocodeAPILocations = new List<GoogleMapDataObject>();
			// Only points whose name had no cache row go to the web service.
			if (cacheHitCount < fullDataPoints.Count())
			{
				for (var i = 0; i < fullDataPoints.Count(); i++)
				{
					if (foundStrings.Contains(fullDataPoints[i].LocationName.ToLower()))
					{
						continue;
					}
					searchGeocodeAPILocations.Add(fullDataPoints[i]);
				}
			}

			// Both counters run for the whole call rather than per location. zeroCount counts
			// non-OK retries and errorCount counts null (protocol error) responses.
			int zeroCount = 0, errorCount = 0;

			//Google api limitation
			var toWriteToDB = new List<ParsedGeocodeValues>();
			var stringsToWriteToDB = new List<string>();
			var addedPointNames = new List<string>();
			var addedPointDetails = new List<GoogleMapDataPoint>();
			var notFoundList = new List<string>();

			for (var i = 0; i < searchGeocodeAPILocations.Count; i++)
			{
				bool fileNotFound = false;
				GoogleGeocodeReturn geocodeReturn = null;
				var originalSearchString = searchGeocodeAPILocations[i].LocationName;

				//Only geocode locations that have not been geocoded already
				if (addedPointNames.IndexOf(searchGeocodeAPILocations[i].LocationName) == -1)
				{
					geocodeReturn = null;
					//get it from geocode
					string search_status = null;
					// Repeats until the status is OK. After four null responses in this call, the
					// next null throws; each retry waits 1.5 seconds.
					while (search_status == null || search_status != "OK")
					{
						geocodeReturn = GoogleGeocodeRequest(pageInfo, searchGeocodeAPILocations[i].LocationName, pageInfo.SetupData.General.GoogleMapGeocodeAPIKey);

						if (geocodeReturn == null)
						{
							if (errorCount > 3)
							{
								throw new Exception("Multiple protocol exceptions thrown in Geocoding response");
							}
							errorCount++;
							Thread.Sleep(1500);
							continue;
						}

						search_status = geocodeReturn.SearchStatus;

						//to prevent the error of sending too many requests in a short amount of time
						if (search_status != "OK")
						{
							// Statuses such as OVER_QUERY_LIMIT wait and retry. Once eleven
							// retries are used up, the next non-OK status throws a user message
							// naming the location.
							if (zeroCount > 10)
							{
								throw new WrUserMessage(string.Format("{0}: {1}", pageInfo.LanguageDict.GetInfo("GoogleMapGeocodeZeroResultsMsg").Html, searchGeocodeAPILocations[i].LocationName));
							}
							if (search_status == "INVALID_REQUEST")
							{
								//If this is going to happen, it'll be in testing and of our own doing
								throw new Exception("The geocoding request was formatted incorrectly. Please contact your administrator.");
							}
							else if (search_status == "ZERO_RESULTS")
							{
								fileNotFound = true;
								break;
							}
							zeroCount++;
							Thread.Sleep(1500);
						}
					}

					// Retries with the text after the first ", ", dropping the most specific part; a
					// single-part name is retried whole. Names that still return ZERO_RESULTS are only logged.
					if (fileNotFound)
					{
						// For example, "Springfield City, Illinois" is retried as "Illinois".
						var newSubstring = searchGeocodeAPILocations[i].LocationName.Substring(searchGeocodeAPILocations[i].LocationName.IndexOf(',') + 1).TrimStart();
						geocodeReturn = null;
						//get it from geocode
						search_status = null;
						while (search_status == null || search_status != "OK")
						{
							geocodeReturn = GoogleGeocodeRequest(pageInfo, newSubstring, pageInfo.SetupData.General.GoogleMapGeocodeAPIKey);
							if (geocodeReturn == null)
							{
								if (errorCount > 3)
								{
									throw new Exception("Multiple protocol exceptions thrown in Geocoding response");
								}
								errorCount++;
								Thread.Sleep(1500);
								continue;
							}

							search_status = geocodeReturn.SearchStatus;

							if (search_status == "OK")
							{
								break;
							}
							else if (search_status == "OVER_QUERY_LIMIT" && zeroCount <= 10)
							{
								zeroCount++;
								Thread.Sleep(1500);
								continue;
							}
							else if (search_status == "ZERO_RESULTS")
							{
								notFoundList.Add(searchGeocodeAPILocations[i].LocationName);
								break;
							}
							else
							{
								throw new WrUserMessage(string.Format("{0}: {1}", pageInfo.LanguageDict.GetInfo("GoogleMapGeocodeZeroResultsMsg").Html, searchGeocodeAPILocations[i].LocationName));
							}
						}
					}

					// Result is null when the response has no result element, so a name that still
					// finds nothing is left without geocoded data.
					if (geocodeReturn.Result != null)
					{
						//Decode the result
						var geocodeReturnValues = GetFullParsedGoogleGeocodeResult(pageInfo, geocodeReturn, pageInfo.SetupData.General.GoogleMapGeocodeAPIKey, locationsAreStreetAddresses, true);						
						
						if (geocodeReturnValues == null)
						{
							//Should never happen
							zeroCount += 1;
						}
						else
						{
							//write it
							GoogleMapDataPoint gmdp = new GoogleMapDataPoint(
								originalSearchString,
								geocodeReturnValues.placeID,
								double.Parse(geocodeReturnValues.lat),
								double.Parse(geocodeReturnValues.lng),
								geocodeReturnValues.city,
								geocodeReturnValues.zipCode,
								geocodeReturnValues.admin2,
								geocodeReturnValues.admin1,
								geocodeReturnValues.country,
								searchGeocodeAPILocations[i].Values,
								searchGeocodeAPILocations[i].ConditionalColor,
								false);

							//Add it to the final result
							searchGeocodeAPILocations[i].GeocodedData = gmdp;
							// toWriteToDB and stringsToWriteToDB are filled together, so index i
							// in both refers to the same location.
							toWriteToDB.Add(geocodeReturnValues);
							stringsToWriteToDB.Add(originalSearchString);
							//get the polygons
							if (!getPolygonNames.Contains(gmdp.ZipCode))
							{
								getPolygonNames.Add(gmdp.ZipCode);
							}
							if (!getPolygonNames.Contains(gmdp.Admin1))
							{
								getPolygonNames.Add(gmdp.Admin1);
							}
							if (!getPolygonNames.Contains(gmdp.Admin2))
							{
								getPolygonNames.Add(gmdp.Admin2);
							}
							if (!getPolygonNames.Contains(gmdp.Country))
							{
								getPolygonNames.Add(gmdp.Country);
							}

							//Add to the list so that it can be checked for values
							addedPointNames.Add(searchGeocodeAPILocations[i].LocationName);
							addedPointDetails.Add(gmdp);
						}
					}
				}
				else
				{
					//Get the already decoded value
					var priorGeocodedDataPoint = addedPointDetails[addedPointNames.IndexOf(searchGeocodeAPILocations[i].LocationName)];
					//make a new one based on the previous geocode
					var gmdp = new GoogleMapDataPoint(originalSearchString, priorGeocodedDataPoint.PlaceID,
														priorGeocodedDataPoint.Lat, priorGeocodedDataPoint.Lng, priorGeocodedDataPoint.City,
														priorGeocodedDataPoint.ZipCode, priorGeocodedDataPoint.Admin2,
														priorGeocodedDataPoint.Admin1, priorGeocodedDataPoint.Country,
														searchGeocodeAPILocations[i].Values, searchGeocodeAPILocations[i].ConditionalColor,
														false);

					//Add it to the final result
					searchGeocodeAPILocations[i].GeocodedData = gmdp;

					//get the polygons
					if (!getPolygonNames.Contains(gmdp.ZipCode))
					{
						getPolygonNames.Add(gmdp.ZipCode);
					}
					if (!getPolygonNames.Contains(gmdp.Admin1))
					{
						getPolygonNames.Add(gmdp.Admin1);
					}
					if (!getPolygonNames.Contains(gmdp.Admin2))
					{
						getPolygonNames.Add(gmdp.Admin2);
					}
					if (!getPolygonNames.Contains(gmdp.Country))
					{
						getPolygonNames.Add(gmdp.Country);
					}
				}
			}

			//Write the new values to the db
			if (stringsToWriteToDB.Count > 0)
			{
				// Inserts at most 99 rows per command; at ten parameters per row that is 990
				// parameters, within the same limit used for the lookups.
				int index = 0;
				while (index < stringsToWriteToDB.Count())
				{
					int count = Math.Min(99, stringsToWriteToDB.Count() - index);
					var subListNames = stringsToWriteToDB.GetRange(index, count);
					var subListDetails = toWriteToDB.GetRange(index, count);

					index = index + subListNames.Count();

					// Insert the new locations into the database with the current timestamp.
					using (var conn = new SQLiteConnection(db))
					{
						conn.Open();

						var cmd = new SQLiteCommand();
						// One INSERT ... SELECT combines the rows with UNION ALL, stamping each
						// with the current time; the unique name index rejects a name already in
						// the table.
						cmd.CommandText = "insert into mapLocations (name, placeID, lat, lng, city, zipCode, admin2, admin1, country, timeStamp) select "
							+ BuildBatchInsertString(subListNames, subListDetails, ref cmd);
						cmd.Connection = conn;
						using (cmd)
						{
							cmd.ExecuteNonQuery();
						}
					}
				}
			}

			if (notFoundList.Count > 0)
			{
				// Joins the names with " ; " for a single log line.
				string notFoundString = notFoundList[0];
				for (var i = 1; i < notFoundList.Count; i++)
				{
					notFoundString = notFoundString + " ; " + notFoundList[i];
				}
				logger.InfoFormat("The following locations could not be geocoded: {0}", notFoundString);	
			}

			// Returns the filtered points, so the caller's array loses its blank-named entries.
			return fullDataPoints.ToArray();
		}

		/// <summary>
		/// Looks up the given region names in the polygon SQLite database, in batches of 990. Each
		/// geometry JSON is deserialized as a multi or single polygon, and its id, name, view
		/// bounds and center are copied from the row. The names come back in the same order as the
		/// polygons.
		/// </summary>
		public static GetPolygonsReturnObject GetPolygons(List<string> polygonNames, string GoogleMapCachePath)
		{
			GetPolygonsReturnObject returnObj = new GetPolygonsReturnObject();

			var polygonObjs = new List<PolygonObject>();
			var polygonNameList = new List<string>();

			//setup  SQLITE DB
			if (!File.Exists(string.Format("{0}MapPolygonDataBase.sqlite", GoogleMapCachePath)))
			{
				logger.Error("The file \"MapPolygonDataBase.sqlite\" could not be found. Please download this file from the Lanvalin Downloads page and copy it into the \"MapCache\" folder before using Google Maps.");
				throw new Exception("There was an error rendering the map image.  Please contact your administrator.");
			}

			//This is done to remove the duplicates while keeping the ordering.
			var distinctPolygonNames = new List<string>();
			// Removes duplicates while keeping first-seen order; IndexOf makes this quadratic in
			// the number of names.
			for (var j = 0; j < polygonNames.Count; j++)
			{
				if (distinctPolygonNames.IndexOf(polygonNames[j]) == -1)
				{
					distinctPolygonNames.Add(polygonNames[j]);
				}
			}

			var db = string.Format("Data Source={0}MapPolygonDataBase.sqlite;Version=3;", GoogleMapCachePath);

			PolygonObject tempPoly = null;
			var i = 0;
			while (i < distinctPolygonNames.Count())
			{
				var subList = distinctPolygonNames.GetRange(i, Math.Min(990, distinctPolygonNames.Count() - i));

				i = i + subList.Count();

				using (var conn = new SQLiteConnection(db))
				{
					conn.Open();

					//sqlite only supports variable length parameter list up unto 1000, choose 990 to be safe
					var cmd = new SQLiteCommand();
					cmd.CommandText = "select * from mapPolygons where name in ("
						+ BuildPlaceHolderString(subList, ref cmd)
						+ ")";
					cmd.Connection = conn;

					using (cmd)
					{
						using (SQLiteDataReader r = cmd.ExecuteReader())
						{
							while (r.Read())
							{
								//Get the JSON
								string geometry = r["geometry"].ToString();
								// Rows whose geometry text contains "MultiGeometry" are read as
								// multi-polygons, all others as single polygons.
								if (geometry.IndexOf("MultiGeometry") != -1)
								{
									tempPoly = Json
												.Deserialize(geometry, typeof (MultiPolygonObject), false)
												as MultiPolygonObject;
								}
								else
								{
									tempPoly = Json
												.Deserialize(geometry, typeof(SinglePolygonObject), false)
												as SinglePolygonObject;
								}
								
								//copy over the values
								tempPoly.placeID = r["placeID"].ToString();
								tempPoly.name = r["name"].ToString();
								tempPoly.viewBounds = r["viewBounds"].ToString();
								tempPoly.latLng = r["latLng"].ToString();
								// Names follow the order in which rows are returned, matching the
								// polygon list index by index.
								polygonNameList.Add(tempPoly.name);
								polygonObjs.Add(tempPoly);
							}
						}
					}
				}
			}

			returnObj.polygonObjs = polygonObjs;
			returnObj.polygonNames = polygonNameList;
			return returnObj;
		}

		//A lot more details that may be needed later. For images (Street View) and Length/Distance calculations
		//https://developers.google.com/maps/documentation/geocoding/#Results
		#region Geocode Web Request

		public class GoogleGeocodeReturn
		{
			/// <summary>
			/// Text of the response's status element, such as OK, ZERO_RESULTS or OVER_QUERY_LIMIT.
			/// </summary>
			public string SearchStatus;
			/// <summary>
			/// The first result element, or null when the response has none.
			/// </summary>
			public XElement Result;
			/// <summary>
			/// Set only by the asynchronous path, so results gathered in the bag can be matched to
			/// their locations.
			/// </summary>
			public GoogleMapLocationData LocationToSearch;
		}

		/// <summary>
		/// Sends one blocking request to the geocoding service with the search text and key
		/// URL-escaped. It returns null on an HTTP protocol error so callers can retry, and any
		/// other web failure becomes a generic exception.
		/// </summary>
		public static GoogleGeocodeReturn GoogleGeocodeRequest(PageInfo pageInfo, string searchString, string GoogleMapKey)
		{
			var gr = new GoogleGeocodeReturn();

			var geocodeRequest = (HttpWebRequest)WebRequest
					.Create(string.Format("{0}?address={1}&language=en&sensor=false&key={2}", SystemConfiguration.GoogleMapGeocodeUrl, Uri.EscapeDataString(searchString), Uri.EscapeDataString(GoogleMapKey)));

			geocodeRequest.KeepAlive = pageInfo.SetupData.General.WebRequestKeepAlive;
			geocodeRequest.ProtocolVersion = pageInfo.SetupData.General.WebRequestProtocolVersion;

			WebResponse webResponse = null;
			try
			{
				webResponse = geocodeRequest.GetResponse();
			}
			catch (WebException webEx)
			{
				if (webEx.Status == WebExceptionStatus.ProtocolError)
				{
					return null;
				}
				throw new Exception("Exception thrown in Geocoding response");
			}

			XDocument xdoc;
			// Parses the XML with DTDs prohibited and no resolver, so the response cannot pull in
			// outside entities.
			var xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			using (var xmlReader = XmlReader.Create(webResponse.GetResponseStream(), xmlSettings))
			{
				xdoc = XDocument.Load(xmlReader);
			}
			// Closing the response frees its connection for the next request.
			webResponse.Close();
			var result = xdoc.Element("GeocodeResponse").Element("result");
            var status = xdoc.Element("GeocodeResponse").Element("status");
			
			gr.SearchStatus = status.Value;
			gr.Result = result;
			
			return gr;
		}

		/// <summary>
		/// Starts the request and returns at once; RespCallback later adds the parsed result to
		/// geocodeResults. Nothing here waits for completion, so the caller must wait for the bag
		/// to fill.
		/// </summary>
		public static void GoogleGeocodeRequestAsyncCallback(
			PageInfo pageInfo,
			GoogleMapLocationData locationToSearch,
			string GoogleMapKey,
			ref ConcurrentBag<GoogleGeocodeReturn> geocodeResults)
			{
				HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(string.Format("{0}?address={1}&language=en&sensor=false&key={2}", SystemConfiguration.GoogleMapGeocodeUrl, Uri.EscapeDataString(locationToSearch.LocationName), Uri.EscapeDataString(GoogleMapKey))));
				
				request.KeepAlive = pageInfo.SetupData.General.WebRequestKeepAlive;
				request.ProtocolVersion = pageInfo.SetupData.General.WebRequestProtocolVersion;

				var state = new RequestState();
				state.request = request;
				state.geocodeResultList = geocodeResults;
				state.locationToSearch = locationToSearch;

				request.BeginGetResponse(new AsyncCallback(GoogleMap.RespCallback), state);
			}

		/// <summary>
		/// Carries the request, the target location and the shared result bag through to
		/// RespCallback.
		/// </summary>
		public class RequestState
		{
			// This class stores the State of the request.
			public HttpWebRequest request;
			public HttpWebResponse response;
			public GoogleMapLocationData locationToSearch;
			public ConcurrentBag<GoogleGeocodeReturn> geocodeResultList;
			
			public RequestState()
			{
				request = null;
			}
		}

		/// <summary>
		/// Finishes an asynchronous request and adds the parsed status and result to the shared
		/// bag. A WebException is only written to the console, so a failed request adds nothing and
		/// the bag can end up with fewer entries than requests.
		/// </summary>
		private static void RespCallback(IAsyncResult asynchronousResult)
		{
			try
			{
				GoogleGeocodeReturn gr = new GoogleGeocodeReturn();

				RequestState state = (RequestState)asynchronousResult.AsyncState;
				HttpWebRequest request = state.request;
				state.response = (HttpWebResponse)(request.EndGetResponse(asynchronousResult));

				XDocument xdoc;
				var xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				using (var xmlReader = XmlReader.Create(state.response.GetResponseStream(), xmlSettings))
				{
					xdoc = XDocument.Load(xmlReader);
				}
				var result = xdoc.Element("GeocodeResponse").Element("result");
				var status = xdoc.Element("GeocodeResponse").Element("status");

				gr.SearchStatus = status.Value;
				gr.Result = result;
				gr.LocationToSearch = state.locationToSearch;
				state.geocodeResultList.Add(gr);
			}
			catch (WebException e)
			{
				//catch throttling errors
				Console.WriteLine("\nRespCallback Exception raised!");
				Console.WriteLine("\nMessage:{0}", e.Message);
				Console.WriteLine("\nStatus:{0}", e.Status);
			}
		}

		#endregion

		#region SQLite helpers
		/// <summary>
		/// Creates the location cache file and its table on first use; either way it returns the
		/// connection string for that file.
		/// </summary>
		public static string SetUpSQLiteLocationDatabase(string MapCachePath)
		{
			var db = Path.Combine(MapCachePath, "MapLocationDataBase.sqlite");
			var dbConn = string.Format("Data Source={0};Version=3;", db);

			if (!File.Exists(db))
			{
				SQLiteConnection.CreateFile(db);
				using (var conn = new SQLiteConnection(dbConn))
				{
					conn.Open();
					CreateGoogleMapTableWithTimeStamp(conn);
				}
			}

			return dbConn;
		}

		public static void CreateGoogleMapTableWithTimeStamp(SQLiteConnection c)
		{
			// All columns are text, so GeocodeData parses lat and lng back into numbers; SQLite
			// column names ignore case, so reads of zipCode find the zipcode column.
			using (var cmd = new SQLiteCommand(@"CREATE TABLE mapLocations (name VARCHAR(50), placeID VARCHAR(50), lat VARCHAR(50), lng VARCHAR(50), city VARCHAR(50), 
												zipcode VARCHAR(15), admin2 VARCHAR(50), admin1 VARCHAR(50), country VARCHAR(50), timeStamp VARCHAR(30))", c))
			{
				cmd.ExecuteNonQuery();
			}

			// The unique index on name supports the IN lookups and allows only one row per name.
			using (var cmd = new SQLiteCommand(@"CREATE UNIQUE INDEX name_index ON mapLocations(name)", c))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// For street-level bindings with a known city, makes a second lookup on "&lt;city&gt;
		/// City, &lt;admin1&gt; &lt;country&gt;" and takes city, admin1, country and, unless it
		/// repeats the city or admin1, admin2 from that answer. Place id, coordinates and zip code
		/// stay from the first result. A failed second lookup keeps the first values.
		/// </summary>
		public static ParsedGeocodeValues GetFullParsedGoogleGeocodeResult(PageInfo pageInfo, GoogleGeocodeReturn geocodeReturn, string GoogleMapKey, bool locationsAreStreetAddresses, bool keepTrying)
		{
			var parsedValues = ParseGoogleGeocodeReturn(pageInfo, geocodeReturn.Result, GoogleMapKey, keepTrying);

			if (!locationsAreStreetAddresses || (string.IsNullOrEmpty(parsedValues.city)))
			{
				return parsedValues;
			}
			var newSearchString = parsedValues.city + " City, " + parsedValues.admin1 + " " + parsedValues.country;
			var overrideReturn = GoogleGeocodeRequest(pageInfo, newSearchString, GoogleMapKey);

			if(overrideReturn == null || overrideReturn.SearchStatus != "OK")
			{
				return parsedValues;
			}

			var overrideParsedReturn = ParseGoogleGeocodeReturn(pageInfo, overrideReturn.Result, GoogleMapKey, keepTrying);
			parsedValues.city = overrideParsedReturn.city;
			parsedValues.admin1 = overrideParsedReturn.admin1;
			if (overrideParsedReturn.admin2 != overrideParsedReturn.city && overrideParsedReturn.admin2 != overrideParsedReturn.admin1)
			{
				parsedValues.admin2 = overrideParsedReturn.admin2;
			}
			parsedValues.country = overrideParsedReturn.country;
			return parsedValues;
		}

		/// <summary>
		/// Reads place id, coordinates and address parts from one result element by component type;
		/// when several components share a type, the last one wins.
		/// </summary>
		private static ParsedGeocodeValues ParseGoogleGeocodeReturn(PageInfo pageInfo, XElement result, string GoogleMapKey, bool keepTrying)
		{
			var tempPoint = new ParsedGeocodeValues();
			var placeID = result.Element("place_id").Value;

			var geometry = result.Element("geometry").Element("location");
			var lat = geometry.Element("lat").Value;
			var lng = geometry.Element("lng").Value;

			var address = result.Elements("address_component").ToList();
			var types = new List<XElement>();

			var city = "";
			var unofficalCity = "";
			var county = "";
			var state = "";
			var country = "";
			var zipCode = "";

			for (var j = 0; j < address.Count; j++)
			{
				types = address[j].Elements("type").ToList<XElement>();
				for (var k = 0; k < types.Count; k++)
				{
					if (types[k].Value == "locality")
					{
						city = address[j].Element("long_name").Value;
					}
					else if (types[k].Value == "administrative_area_level_2")
					{
						county = address[j].Element("long_name").Value;
					}
					else if (types[k].Value == "administrative_area_level_1")
					{
						state = address[j].Element("long_name").Value;
					}
					else if (types[k].Value == "country")
					{
						country = address[j].Element("long_name").Value;
					}
					else if (types[k].Value == "postal_code")
					{
						zipCode = address[j].Element("long_name").Value;
					}
					else if (types[k].Value == "neighborhood" || types[k].Value == "sublocality" || types[k].Value == "administrative_area_level_3")
					{
						unofficalCity = address[j].Element("long_name").Value;
					}
				}
			}


			// When a zip code came back without a county, a second lookup on the city, or failing
			// that a neighborhood-level name, tries to find one.
			if (zipCode != "" && county == "")
			{
				//A zip code does not always include "County" as one of the address_component returns
				//checking to see if the zipcode has a county here
				if (city != "" || unofficalCity != "")
				{
					var overrideSearchString = "";
					if (city != "")
					{
						overrideSearchString = city + ", " + county + ", USA";
					}
					else
					{
						overrideSearchString = unofficalCity + ", " + county + ", USA";
					}
					string search_status = null;
					var errorCount = 0;
					var limitCount = 0;
					// With keepTrying false, a null response ends the search. Otherwise nulls
					// retry up to four times before the fifth throws, and OVER_QUERY_LIMIT retries
					// up to eleven times, waiting 1.5 seconds each time.
					while (search_status == null || search_status != "OK")
					{
						var geocodeReturn = GoogleGeocodeRequest(pageInfo, overrideSearchString, GoogleMapKey);

						if (geocodeReturn == null)
						{
							if (!keepTrying)
							{
								break;
							}
							//Retry a limited number of times in case the request is throttled.
							if (errorCount > 3)
							{
								throw new Exception("Multiple protocol exceptions thrown in Geocoding response");
							}
							errorCount++;
							Thread.Sleep(1500);
							continue;
						}

						search_status = geocodeReturn.SearchStatus;

						if (search_status == "OK")
						{
							//Parse the additional results to look for a county
							address = geocodeReturn.Result.Elements("address_component").ToList();
							for (var j = 0; j < address.Count; j++)
							{
								types = address[j].Elements("type").ToList<XElement>();
								for (var k = 0; k < types.Count; k++)
								{
									if (types[k].Value == "administrative_area_level_2")
									{
										county = address[j].Element("long_name").Value;
									}
								}
							}
						}
						else if (search_status == "OVER_QUERY_LIMIT" && keepTrying && limitCount++ <= 10)
						{
							Thread.Sleep(1500);
							continue;
						}
						else
						{
							break;
						}
					}
				}
				//If we couldn't find a County based on the request for the city, just move on.
			}

			// Without a county the city is used as admin2, so city "Springfield" with no county
			// gives admin2 "Springfield".
			if (county == "")
			{
				county = city;
			}

			tempPoint.admin1 = state;
			tempPoint.admin2 = county;
			tempPoint.city = city;
			tempPoint.country = country;
			tempPoint.lat = lat;
			tempPoint.lng = lng;
			tempPoint.placeID = placeID;
			tempPoint.zipCode = zipCode;

			return tempPoint;
		}

		//methods for sql lite batch processing
		public static string BuildPlaceHolderString(List<string> searchStrings, ref SQLiteCommand cmd)
		{
			var strBuilder = new StringBuilder(searchStrings.Count() * 2 - 1);

			strBuilder.Append("?");

			// The names start with a letter: a name of digits only (a blank or numeric search
			// string) would bind by its number instead of its position.
			cmd.Parameters.Add(new SQLiteParameter("p" + searchStrings[0] + "0", searchStrings[0]));

			for (var i = 1; i < searchStrings.Count(); i++)
			{
				strBuilder.Append(", ?");

				cmd.Parameters.Add(new SQLiteParameter("p" + searchStrings[i] + i, searchStrings[i]));
			}
			return strBuilder.ToString();
		}

		/// <summary>
		/// The first SELECT names the columns and each further row is added with UNION ALL. Every
		/// row adds ten parameters in placeholder order, so two rows use twenty. The timestamp uses
		/// an invariant, fixed-width format so that it sorts correctly as text.
		/// </summary>
		public static string BuildBatchInsertString(List<string> dataPointNames, List<ParsedGeocodeValues> dataPointDetails, ref SQLiteCommand cmd)
		{
			var strBuilder = new StringBuilder();

			strBuilder.Append("? AS 'name', ? AS 'placeID', ? AS 'lat', ? AS 'lng', ? AS 'city', ? AS 'zipCode', ? AS 'admin2', ? AS 'admin1', ? AS 'country', ? AS 'timeStamp'");

			cmd.Parameters.Add(new SQLiteParameter("name_" + 0, dataPointNames[0]));
			cmd.Parameters.Add(new SQLiteParameter("placeid_" + 0, dataPointDetails[0].placeID));
			cmd.Parameters.Add(new SQLiteParameter("lat_" + 0, dataPointDetails[0].lat));
			cmd.Parameters.Add(new SQLiteParameter("lng_" + 0, dataPointDetails[0].lng));
			cmd.Parameters.Add(new SQLiteParameter("city_" + 0, dataPointDetails[0].city));
			cmd.Parameters.Add(new SQLiteParameter("zipcode_" + 0, dataPointDetails[0].zipCode));
			cmd.Parameters.Add(new SQLiteParameter("admin2_" + 0, dataPointDetails[0].admin2));
			cmd.Parameters.Add(new SQLiteParameter("admin1_" + 0, dataPointDetails[0].admin1));
			cmd.Parameters.Add(new SQLiteParameter("country_" + 0, dataPointDetails[0].country));
			cmd.Parameters.Add(new SQLiteParameter("timeStamp_" + 0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));

			for (var i = 1; i < dataPointNames.Count(); i++)
			{
				strBuilder.Append(" UNION ALL SELECT ?, ?, ?, ?, ?, ?, ?, ?, ?, ?");
				cmd.Parameters.Add(new SQLiteParameter("name_" + i, dataPointNames[i]));
				cmd.Parameters.Add(new SQLiteParameter("placeid_" + i, dataPointDetails[i].placeID));
				cmd.Parameters.Add(new SQLiteParameter("lat_" + i, dataPointDetails[i].lat));
				cmd.Parameters.Add(new SQLiteParameter("lng_" + i, dataPointDetails[i].lng));
				cmd.Parameters.Add(new SQLiteParameter("city_" + i, dataPointDetails[i].city));
				cmd.Parameters.Add(new SQLiteParameter("zipcode_" + i, dataPointDetails[i].zipCode));
				cmd.Parameters.Add(new SQLiteParameter("admin2_" + i, dataPointDetails[i].admin2));
				cmd.Parameters.Add(new SQLiteParameter("admin1_" + i, dataPointDetails[i].admin1));
				cmd.Parameters.Add(new SQLiteParameter("country_" + i, dataPointDetails[i].country));
				cmd.Parameters.Add(new SQLiteParameter("timeStamp_" + i, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));
			}

			return strBuilder.ToString();
		}
		#endregion
		#endregion
	}
}
