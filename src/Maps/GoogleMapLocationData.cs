/*
 * Holds one location's name, location strings, conditional color and value strings; Clone copies
 * it into a new instance with fresh lists, so changing the clone's lists leaves the original
 * untouched.
 */
using System.Collections.Generic;

namespace QuaneVo.Api.Maps
{
    public class GoogleMapLocationData
    {
        public string LocationName;
        public List<string> Loc;
        public string ConditionalColor;
        public List<string> Values = new List<string>();

        public GoogleMapLocationData()
        {
        }

        public GoogleMapLocationData Clone()
        {
            GoogleMapLocationData clone = new GoogleMapLocationData();
            clone.LocationName = LocationName;

            clone.Loc = new List<string>();
            // Loc starts null; an unset Loc gives the clone an empty list.
            if (Loc != null)
            {
                foreach (string location in Loc)
                {
                    clone.Loc.Add(location);
                }
            }

            // Values starts as an empty list, so it is copied without a null check; a null Values
            // would make this loop throw.
            clone.Values = new List<string>();
            foreach (string value in Values)
            {
                clone.Values.Add(value);
            }

            clone.ConditionalColor = ConditionalColor;
            return clone;
        }
    }
}
