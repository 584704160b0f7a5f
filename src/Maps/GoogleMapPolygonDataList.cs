using System.Collections.Generic;

namespace QuaneVo.Api.Maps {
    /// <summary>
    /// A list of polygon strings to submit through JSON
    /// </summary>
    public class GoogleMapPolygonDataList
    {

        /// <summary>
        /// Each entry is one polygon serialized as a string for the JSON payload.
        /// </summary>
        public List<string> PolygonStrings = new List<string>();

    }

}
