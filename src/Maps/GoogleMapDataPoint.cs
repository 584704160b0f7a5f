/*
 * Holds one geocoded location with its coordinates, address parts, display values and colour, and
 * builds combined keys from them when constructed.
 */
namespace QuaneVo.Api.Maps {
    public class GoogleMapDataPoint
    {

        public string LocationName;
        public string PlaceID;
        public double Lat;
        public double Lng;
        public string LatLng;
        public string City;
        public string ZipCode;
        public string Admin2;
        public string Admin1;
        public string Country;
        public string[] Values;
        public string ConditionalColor;

        /// <summary>
        /// Create a Geocoded ready to serialize
        /// </summary>
        /// <param name="locationName"></param>
        /// <param name="placeID"></param>
        /// <param name="lat"></param>
        /// <param name="lng"></param>
        /// <param name="city"></param>
        /// <param name="zipCode"></param>
        /// <param name="admin2"></param>
        /// <param name="admin1"></param>
        /// <param name="country"></param>
        /// <param name="values"></param>
        public GoogleMapDataPoint(string locationName, string placeID, double lat, double lng, string city, string zipCode, string admin2, string admin1, string country, string[] values, string conditionalColor, bool isFromCopyLocation = false)
        {

            LocationName = locationName;
            PlaceID = placeID;
            Lat = lat;
            Lng = lng;
            // Unless isFromCopyLocation is set, each field is joined with its broader parts by
            // ';': zip "10001", admin2 "A", admin1 "B", country "C" give "10001;A;B;C", "A;B;C"
            // and "B;C". A null part becomes empty, as in "10001;;B;C".
            ZipCode = isFromCopyLocation ? zipCode : zipCode + ";" + admin2 + ";" + admin1 + ";" + country; ;
            Admin2 = isFromCopyLocation ? admin2 : admin2 + ";" + admin1 + ";" + country;
            Admin1 = isFromCopyLocation ? admin1 : admin1 + ";" + country;
            Country = country;
            Values = values;
            ConditionalColor = conditionalColor;

            // Uses the combined ZipCode, e.g. "1.5;2.5;10001;A;B;C"; double.ToString follows the
            // current culture, so the decimal separator can vary.
            LatLng = lat.ToString() + ";" + lng.ToString() + ";" + ZipCode;

        }

    }
}
