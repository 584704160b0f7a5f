/*
 * Holds the parts of one geocoding result as strings, coordinates included, not numbers.
 */
namespace QuaneVo.Api.Maps {
    public class ParsedGeocodeValues
    {
        public string placeID, 
                      lat,
                      lng,
                      latLng,
                      city,
                      zipCode,
                      admin2,
                      admin1,
                      country;
    }

}
