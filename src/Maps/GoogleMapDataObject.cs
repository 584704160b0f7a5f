using System.Collections.Generic;

namespace QuaneVo.Api.Maps {
    /// <summary>
    /// A mapping of the given location name to the returned geocoded data
    /// </summary>
    public class GoogleMapDataObject
    {

        public List<string> Loc = new List<string>();

        public string LocationName;
        public string[] Values;
        public GoogleMapDataPoint GeocodedData;
        public string ConditionalColor;

        /// <summary>
        /// Create the object
        /// </summary>
        /// <param name="locationName"></param>
        /// <param name="loc"></param>
        /// <param name="values"></param>
        /// <param name="geocodedData"></param>
        public GoogleMapDataObject(string locationName, List<string> loc, string[] values, GoogleMapDataPoint geocodedData)
        {

            LocationName = locationName;
            Loc = loc;
            Values = values;
            GeocodedData = geocodedData;

        }

        
    }
}
