/*
 * Holds three string lists for a map: location values, data values and piecewise color values. The
 * constructor stores the given lists by reference in public fields.
 */
using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Maps
{
    public class GoogleMapData
    {
        public List<String> LocationData;
        public List<String> DataValues;
        public List<String> PiecewiseColorValues;
        public GoogleMapData(List<String> locationValues, List<String> dataValues, List<String> piecewiseColorValues)
        {
            this.LocationData = locationValues;
            this.DataValues = dataValues;
            this.PiecewiseColorValues = piecewiseColorValues;
        }
    }
}
