/*
 * Describes polygon data for a place, which holds either one polygon or a multi-geometry of
 * several. GetPolygons turns both forms into an array, each polygon having an outer ring whose
 * coordinates exist as a string and as a point array. GetPolygonsReturnObject pairs a list of
 * these objects with a list of names.
 */
using System.Collections.Generic;

namespace QuaneVo.Api.Maps
{
    public class PolygonObject {
        
        public string placeID;
        public string name;
        public string viewBounds;
        public string latLng;

        /// <summary>
        /// The base returns null, so callers must handle null when the object is neither subclass.
        /// </summary>
        public virtual PolygonInnerObject[] GetPolygons()
        {
            return null;
        }
    }

    public class MultiPolygonObject : PolygonObject
    {
        public PolygonMultiGeometryObject MultiGeometry;

        public override PolygonInnerObject[] GetPolygons()
        {
            // MultiGeometry must be set before this is called, or the access throws.
            return MultiGeometry.Polygon;
        }

        public class PolygonMultiGeometryObject
        {
            public PolygonInnerObject[] Polygon;
        }
    }

    public class SinglePolygonObject : PolygonObject
    {
        public PolygonInnerObject Polygon;

        public override PolygonInnerObject[] GetPolygons()
        {
            // Wraps the single polygon in a one-element array so callers handle both forms alike;
            // an unset Polygon gives an array holding null.
            return new PolygonInnerObject[] { Polygon };
        }
    }

    public class PolygonCoordinatePointObject
    {
        public double lat;
        public double lng;

        public PolygonCoordinatePointObject()
        {
            lat = 0;
            lng = 0;
        }

        public PolygonCoordinatePointObject(double lat, double lng)
        {
            this.lat = lat;
            this.lng = lng;
        }
    }

    public class PolygonInnerObject
    {
        public PolygonOuterBoundaryObject outerBoundaryIs;
    }

    public class PolygonOuterBoundaryObject
    {
        public PolygonLinearRingObject LinearRing;
    }

    public class PolygonLinearRingObject
    {
        public string coordinates;
        public PolygonCoordinatePointObject[] coordinatePoints;
    }

    public class GetPolygonsReturnObject
    {
        public List<PolygonObject> polygonObjs;
        public List<string> polygonNames;
    }
}
