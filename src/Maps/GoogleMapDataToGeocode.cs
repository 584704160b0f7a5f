using System.Collections.Generic;
using QuaneVo.Api.Maps;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Maps {
    /// <summary>
    /// A list containing all the GoogleMapLocationData items needing geocoding.
    /// Submitted to server as JSON and returned as GEOCODE_SERVER_JSON_ guid js variable
    /// </summary>
    public class GoogleMapDataToGeocode
    {

        /// <summary>
        /// Starts empty and is filled before the list is serialized to the server.
        /// </summary>
        public List<GoogleMapLocationData> Locations = new List<GoogleMapLocationData>();
        
    }

}
