/*
 * A Map subclass whose constructors pass the session and optional id to Map, differing only in the
 * script class name it reports.
 */
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Maps
{
    [Serializable()]
    public class GeoChart : Map
    {
        public GeoChart(SessionInfo sessionInfo)
            : base(sessionInfo)
        {
        }


        public GeoChart(SessionInfo sessionInfo, int id)
            : base(sessionInfo, id)
        {
        }




        public override string JavascriptClassName
        {
            get { return "wrGeoChartClass"; }
        }







    }



}
