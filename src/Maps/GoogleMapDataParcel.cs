using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Charts;

namespace QuaneVo.Api.Maps {
    /// <summary>
    /// Plain field bag serialized to the browser for the Google map widget; field names are kept in
    /// lower camel case because the client script reads them by these exact names.
    /// </summary>
    public class GoogleMapDataParcel
    {
        public int initialZoom; // init map zoom level
        public double startLat; // The initial latitude for the map
        public double startLong; // The initial longitude for the map
        public string baseMapType; // The base map type selected in the Map Design UI
        /// <summary>
        /// Drives how many of the location fields below the client uses to build each point's
        /// address.
        /// </summary>
        public int locationCellCount; // The number of cells specified for data points locations (1,2 or 3)

        public string appearanceCtrl; // Theme or piecewise
        public string appearanceThemeSelect; // Selected theme, e.g. "100"
        public string linearRangeStart; // First color of the linear range
        public string linearRangeEnd; // Last color of the linear range

        public string[] themeColors; // The string[] of colors for the selected theme

        public string piecewiseColorBy; // Piecewise color by integer
        public string[] piecewiseColors; // The array of string to color map points
        public int[] piecewiseBoundaries; // The color breaks for the piecewise color appearance
        /// <summary>
        /// Used with piecewiseColorBy to pick the array index of the colour-by value out of each
        /// point's Values.
        /// </summary>
        public int piecewiseCellIdCount; // Num cells in the piecewise color by grid cell (so we know which array index to retrieve)

        public string[] drillDownLevels; // The Pin, Bubble, Color, Shape appearance drilldown components, "Marker" or "Value" currently

        public bool showDropPins; // Show drop pins on the map
        public int primaryMetric; // The index of the decision variable making up the points on the map

        public string[] regionTypes; // The types of regions drawn on the map, "Marker", "Bubble", "Color", "Shape"
        public string[] dataLabels; // The array of labels to display on the map
        public string[] aggTypes; // Aggregate types, displayed next to the aggregated indicator surface
        public int[] decPlaces; // Number of decimal places for rounding on a per indicator basis
        public string[] decSymbol; // '.' currently, but may be updated for specialized situations, like currency output
        public bool[] useSep; // Whether or not to show thousands seperators, by default, won't show them for geomap
        public string[] sepSymbol; // ',' by default, for 1,000,000.00 type seperation display
        public bool[] useCurrency; // Whether or not to show currency symbols, no by default for geomap
        public string[] currencySymbol; // '$' by default
        public bool[] usePercent; // Whether or not gauge is displaying a percentage value

        /// <summary>
        /// Declared dynamic so any JSON-shaped value can be assigned; its shape is whatever the
        /// producer assigns.
        /// </summary>
        public dynamic data; // Indicators/metric pairs that match the locations specified for the geomap

        public string errorText; // Error text from the server side if there's any problem generating the points

        /// <summary>
        /// Dynamic for the same reason as data; read alongside polygonNames, where each name
        /// matches one shape.
        /// </summary>
        public dynamic polygons; // An array of coordinates, defining shape regions on the geomap
        public string[] polygonNames; // The name of each shape to match up to the given region name

        public List<ConditionalFormatItem> conditionalFormats;

        public bool showLegend;

    }
}
