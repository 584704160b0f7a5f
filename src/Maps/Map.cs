using System;
using System.Collections.Generic;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Common;
using QuaneVo.Api.Export;
using QuaneVo.Api.Theme;
using System.Linq;
using QuaneVo.Api.Charts;
using System.ComponentModel;
using QuaneVo.Api.Maps;
using QuaneVo.Api.Reports;
using System.Drawing;

namespace QuaneVo.Api.Maps {
    /// <summary>
    /// One completed map row: the tier location names and the indicator values gathered for it.
    /// </summary>
    public class MapData {

        public List<string> LocationData;
        public List<string> DataValues;

        public MapData(List<string> locationData, List<string> dataValues)
        {
            LocationData = locationData;
            DataValues = dataValues;
        }

    }

    [Serializable]
    public abstract class Map : Widget 
    {

        #region Fields

        /// <summary>
        /// Scratch buffers for the row being built. They are NonSerialized, so they are null after
        /// deserialization until ClearData or AddLocationData recreates them.
        /// </summary>
        [NonSerialized]
        private List<string> locationData;

        [NonSerialized]
        private List<string> dataValues;

        [NonSerialized]
        protected List<MapData> data;

        [NonSerialized]
        private int locationsAdded;

        #region Properties

        // Only two values per point per tier.
        public static string DefaultColors = "Lightblue,Navy";

        [NonSerialized]
        protected Boolean isPreviewMode; // If executing from the web page preview

        /// <summary>
        /// True if the legend should be displayed.
        /// </summary>
        private Boolean showLegend;
        public Boolean ShowLegend
        {
            get { return showLegend; }
            set { showLegend = value; }
        }

        private string[] aggTypes;
        /// <summary>
        /// Manages how to combine data values for display on the map.
        /// </summary>
        public string[] AggTypes
        {
            get { return aggTypes; }
            set { aggTypes = value; }
        }

        private string[] dataLabels;
        /// <summary>
        /// Manages the labels on each display level.  Maximum levels for key are 5.
        /// </summary>
        public string[] DataLabels
        {
            get { return dataLabels; }
            set { dataLabels = value; }
        }

        private string themeName;
        /// <summary>
        /// Selects a theme from the administration console.
        /// </summary>
        public string ThemeName
        {
            
            get { return themeName; }
            set { themeName = value; }
        }

        private string[] colors;
        /// <summary>
        /// Colours to use for displaying values on the map.
        /// </summary>
        public string[] Colors
        {
            get { return colors; }
            set { colors = value; }
        }

        private string initialView;
        /// <summary>
        /// Determines what the map will show on load.
        /// </summary>
        public string InitialView
        {
            get { return initialView; }
            set { initialView = value; }
        }

        private string lastTierFormat;
        /// <summary>
        /// Determines what information should be displayed in last tier of the map.
        /// </summary>
        public string LastTierFormat
        {
            get { return lastTierFormat; }
            set { lastTierFormat = value; }
        }

        private string[] displayFormats;
        /// <summary>
        /// Formats how values should be displayed with respect to round, comma separator, currency and percentage symbols.
        /// </summary>
        public string[] DisplayFormats
        {
            get { return displayFormats; }
            set { displayFormats = value; }
        }

        private int[] decimalPlaces;
        /// <summary>
        /// Number of decimal places values should be displayed to.
        /// </summary>
        public int[] DecimalPlaces
        {
            get { return decimalPlaces; }
            set { decimalPlaces = value; }
        }

        [NonSerialized]
        private String error;
        /// <summary>
        /// The response from the map API when trying to convert location names to latitudes and longitudes.
        /// </summary>
        public String Error
        {
            get { return error; }
            set { error = value; }
        }


        #endregion

        #endregion

        /// <summary>
        /// Resets the collection of the map data.
        /// </summary>
        public override void ClearData()
        {
            data = new List<MapData>();
            InitializeLocationData();
            InitializeDataValues();
            locationsAdded = 0;
        }

        [Browsable(false)]
        public override string Name { get { return "Map"; } }

        /// <summary>
        /// Gives the number of location tiers specified so far.  Represents the number of elements in LocationData array that aren't null.
        /// </summary>
        private int NumTiers 
        {
            get 
            {
                // Preview always assumes all three tiers, so a row completes only after three
                // locations are added.
                if (isPreviewMode)
                    return 3;

                int numTiers = 0;
                foreach (int locationDataId in LocationDataIds)
                {

                    if (locationDataId != -1)
                        numTiers++;

                }
                return numTiers;
                
            }
        }

        /// <summary>
        /// List of location data cell ids.
        /// </summary>
        public int[] LocationDataIds
        {
            // DataCellIds slots 0-2 are the country, region and city location cells; -1 marks an
            // unset slot. This needs at least 3 entries, and the constructor guarantees 5.
            get { return DataCellIds.GetRange(0, 3).ToArray(); }
        }

        /// <summary>
        /// List of data value cell ids.
        /// </summary>
        public int[] DataValueIds
        {
            // Slots 3 and 4 are the two indicator value cells.
            get { return DataCellIds.GetRange(3, 2).ToArray(); }
        }

        /// <summary>
        /// API constructor
        /// </summary>
        public Map(SessionInfo sessionInfo)
            : this(sessionInfo, Utilities.GetGuidInt()) { }

        /// <summary>
        /// Web constructor
        /// </summary>
        public Map(SessionInfo sessionInfo, int id)
            : base(sessionInfo, id)
        {
            data = new List<MapData>();

            Height = 200;
            Width = 300;
            InitialView = "world";
            ThemeName = "-2";
            Colors = ColorTheme.DefaultLinearRangeColors;
            ShowLegend = true;
            LastTierFormat = "Markers";
            Error = null;

            // Five slots, all unset: three location tiers followed by two values. The index ranges
            // in LocationDataIds and DataValueIds depend on this layout.
            DataCellIds = new List<int> { -1, -1, -1, -1, -1 };
        }

        public override void AddData(int dataCellIndex, string value, string linkedValue)
        {
            if (BaseExporter.GetStyledPhrase(value) != null)
                value = Utilities.RemoveFormattingTags(value);
            switch (dataCellIndex)
            {
                case 0: // 1st tier (country)
                case 1: // 2nd tier (region)
                case 2: // 3rd tier (city)
                    AddLocationData(value, dataCellIndex);
                    break;
                case 3: // 1st indicator value (applies to 1st and 2nd tier)
                case 4: // 2nd indicator value (applies to 2nd and 3rd tier)
                    // Shifts the cell index to the value index, so 3 becomes 0 and 4 becomes 1.
                    AddDataValue(value, dataCellIndex - 3);
                    break;
                default:
                    throw new Exception("Tried to add more than two dimensions of data to a map");
            }
        }

        private class MapDataPoint
        {
            public String[] Locations = new String[3];
            public int[] Values = new int[2];
        }

        public override void GetParameters(ReportParameterCollection parameters) 
        {
        }

        /// <summary>
        /// This function gets called once for each cell tiered onto a map.
        /// </summary>
        /// <param name="location"></param>
        /// <param name="position"></param>
        private void AddLocationData(string location, int position)
        {
            if (locationData == null)
                InitializeLocationData();
            locationData[position] = location;
            // Counts every call, not distinct positions, so adding the same tier twice also counts
            // toward NumTiers.
            locationsAdded++;
            CheckSubmitData();

        }

        /// <summary>
        /// This function gets called once for each cell tiered onto a map.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="position"></param>
        private void AddDataValue(String value, int position)
        {
            if (dataValues == null)
                InitializeDataValues();
            // The list holds only the configured value cells, so with slot 3 unset the second
            // value moves to index 0.
            if (position == 1 && DataValueIds[0] == -1)
                position = 0;
            dataValues[position] = value;
            CheckSubmitData();
        }

        private String GetCellIdsError()
        {

            // The same message is returned whether no cell is configured or a configured cell no
            // longer exists in the report.
            String genericError = String.Format("{0} {1}", sessionInfo.PageInfo.LanguageDict.GetInfo("MapError", false).Html, sessionInfo.PageInfo.LanguageDict.GetInfo("MapErrorMissingCell", false).Html);

            bool anyDataCellsDefined = false;
            foreach (int cellId in DataCellIds)
            {

                if (cellId != -1)
                    anyDataCellsDefined = true;

                if (cellId != -1 && sessionInfo.Report.Cells.GetCellById(cellId) == null)
                    return genericError;
            }

            if (!anyDataCellsDefined)
                return genericError;

            return null;

        }

        public override object GetWidgetDataParcel(bool isSampleMode, Report report, bool isStaticExecution = false) 
        {
            
            // Sized to data.Count, but the loop below stops at the first error, so entries after
            // that row stay null.
            object[] resultData = new object[data.Count];
            String errorText = null;

            if (isSampleMode)
                resultData = null;
            else
            {

                errorText = GetCellIdsError();

                if (errorText == null)
                {

                    // There's really no time that the google maps API should be invoked during report execution, it should all be done in client side..
                    for (int ix = 0; ix < data.Count; ix++)
                    {

                        #region Clean Data to make sure it's valid to be passed back

                        MapData mapData = data[ix];

                        // Drops the unset tiers so only the configured location names are sent;
                        // for example, [US, null, Boston] becomes [US, Boston].
                        data[ix].LocationData.RemoveAll(le => le == null);

                        // Make sure the data values are numeric already or assume "0" and throw an error
                        for (int ydx = 0; ydx < mapData.DataValues.Count; ydx++)
                        {

                            string dataValue = mapData.DataValues[ydx];

                            double doubleValue;

                            // Count and DistinctCount results are left as they are. Every other
                            // aggregate must parse as a double. AggTypes must have an entry for
                            // each value index.
                            if (AggTypes[ydx] != MapAggType.Count.ToString())
                            {

                                if (AggTypes[ydx] != MapAggType.DistinctCount.ToString())
                                {
                                    if (!double.TryParse(dataValue, out doubleValue)) // If it's nominal, set to zero
                                    {
                                        // An empty value becomes "0"; any other non-numeric value
                                        // stops processing with an error naming that value.
                                        if (dataValue == "") // Lots of stacked US states in Uzbekistan / Kazakhstan, etc, when doing testing
                                            mapData.DataValues[ydx] = "0";
                                        else
                                        {
                                            // otherwise, bark about the error and show what the error was for diagnostics
                                            errorText = String.Format(sessionInfo.PageInfo.LanguageDict.GetInfo("NonNumericDataValueError", false).Html, dataValue);
                                            break;
                                        }
                                    }
                                }

                            }

                        }

                        // Breaks out of the row loop too, so no further rows are processed once an
                        // error is recorded.
                        if(errorText != null)
                            break; // exit the outer loop

                        #endregion

                        resultData[ix] = new
                        {
                            locationData = data[ix].LocationData,
                            dataValues = mapData.DataValues.ToArray()
                        };

                    }


                }

            }
            
            String warningText2 = null;
            
            // A deleted theme falls back to the default theme "-2" and adds a warning. This
            // changes the widget's ThemeName and Colors themselves, not just this parcel.
            if (!CurrentThemeExists())
            {
                warningText2 = String.Format(sessionInfo.PageInfo.LanguageDict.GetInfo("DesignWidgetMissingThemeWarning", false).Html, ThemeName);
                ThemeName = "-2";
                Colors = ColorTheme.GetColors(sessionInfo.PageInfo, "-2", QuaneVo.Api.Theme.ReportTheme.ReportThemeType.Map);
            }

            MapWidgetDataParcel parcel = new MapWidgetDataParcel
            {

                themeName = ThemeName,
                colors = GetWidgetParcelColors(),
                showLegend = ShowLegend,
                initialView = InitialView,
                locationDataIds = LocationDataIds,
                dataValueIds = DataValueIds,
                dataLabels = DataLabels,
                aggTypes = AggTypes,
                decimalPlaces = DecimalPlaces,
                displayFormats = DisplayFormats,
                lastTierFormat = LastTierFormat,
                isCountrySpecified = LocationDataIds[0] != -1,
                isRegionSpecified = LocationDataIds[1] != -1,
                isCitySpecified = LocationDataIds[2] != -1,
                data = resultData,
                errorText = errorText,
                designCellWarningText = warningText2,
                mapKey = sessionInfo.PageInfo.SetupData.General.GeochartMapKey,
                OnLoadJavascriptActionData = IsInReportCell() ? sessionInfo.Report.Cells.GetCellByWidgetId(Id).ActionItems.GetInitialJavascriptDataByUserAction(QuaneVo.Api.Programmability.UserActionType.Load) : null
            };

            return parcel;
        }

        private bool CurrentThemeExists()
        {
            // "-1" uses the widget's own Colors, and the scheduler service skips the theme lookup,
            // so both count as existing.
            if (ThemeName == "-1" || PageInfo.IsSchedulerService)
                return true;

            return (ColorTheme.GetColors(sessionInfo.PageInfo, ThemeName, QuaneVo.Api.Theme.ReportTheme.ReportThemeType.Map) != null);
        }

        /// <summary>
        /// Gets the colours to send to the parcel.
        /// </summary>
        /// <returns></returns>
        private string[] GetWidgetParcelColors()
        {
            if (ThemeName == "-1" || PageInfo.IsSchedulerService)
                return Colors;
            else
                return ColorTheme.GetColors(sessionInfo.PageInfo, ThemeName, QuaneVo.Api.Theme.ReportTheme.ReportThemeType.Map);
        }

        [Browsable(false)]
        public override string WidgetRenderErrorText
        {
            get { return sessionInfo.PageInfo.LanguageDict.GetInfo("MapRenderError", false).Html; }
        }

        public override Bitmap GetImage(Cell reportCell, bool isStaticExecution = false, double zoomFactor = 1)
        {

            // The error is recorded on the cell when there is one; either way nothing is rendered.
            if (Error != null)
            {
                if (reportCell != null)
                {
                    reportCell.IsExecuteError = true;
                    reportCell.WidgetExecutionDataErrorText = Error;
                }
                return null;
            }

            // A null cell means a web-page preview, which makes NumTiers assume three tiers for
            // later rows.
            if (reportCell == null)
                isPreviewMode = true;

            return GetImage(isStaticExecution, zoomFactor);
        }

        /// <summary>
        /// Checks if the map data should go in as a unit.
        /// </summary>
        private void CheckSubmitData()
        {
                // A row is committed only when every configured value is set and the number of
                // locations added equals the tier count. The committed lists are handed over and
                // then replaced, not cleared, so stored rows are never shared.
                if (!dataValues.Contains(null) && locationsAdded == this.NumTiers)
                {
                    data.Add(new MapData(locationData, dataValues));
                    InitializeLocationData();
                    InitializeDataValues();
                    locationsAdded = 0;
                }
        }

        /// <summary>
        /// Initializes the place to store the map's tiered location data.
        /// </summary>
        private void InitializeLocationData()
        {
            // Always three slots, one per tier position, so a tier's index matches its cell slot
            // even when earlier tiers are unset.
            locationData = new List<string>(LocationDataIds.Length);
            for (int x = 0; x < LocationDataIds.Length; x++)
                locationData.Add(null);
        }

        /// <summary>
        /// Initializes the place to store the map's tiered data value options.
        /// </summary>
        private void InitializeDataValues()
        {
            // Sized to the configured value cells only, so the null check in CheckSubmitData waits
            // for just those.
            int numValues = 0;
            foreach (int dataValueId in DataValueIds)
                if (dataValueId != -1)
                    numValues++;
            dataValues = new List<string>(numValues);
            for (int x = 0; x < numValues; x++)
                dataValues.Add(null);
        }
    }

    public class MapWidgetDataParcel
    {
        public bool isCountrySpecified;
        public bool isRegionSpecified;
        public bool isCitySpecified;
        public string initialView;
        public string themeName;
        public string[] colors;
        public bool showLegend;
        public int[] locationDataIds;
        public int[] dataValueIds;
        public string[] dataLabels;
        public string[] aggTypes;
        public int[] decimalPlaces;
        public string[] displayFormats;
        public string lastTierFormat;
        public object data;
        public string errorText;
        public string designCellWarningText;
        public string mapKey;
        public Programmability.JavascriptActionData OnLoadJavascriptActionData;
    }
}
