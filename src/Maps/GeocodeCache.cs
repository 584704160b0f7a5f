/*
 * Keeps a size-bounded, in-memory cache from location strings to coordinates and saves it as JSON
 * in the temp folder. A dictionary answers lookups while a list keeps keys ordered most recently
 * used first. Both are static, shared by every caller and only touched under one lock. Lookup and
 * Add move a hit to the front, and Add drops entries from the back at the size limit, then
 * rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Maps {
    public static class GeocodeCache {

        /// <summary>
        /// Pairs the dictionary and recency list so both go into one JSON document; the constructor
        /// stores the live collections themselves.
        /// </summary>
        [Serializable]
        private class CacheData
        {

            public Dictionary<string, LatLng> cacheDict;
            public List<string> cacheList;

            public CacheData(Dictionary<string, LatLng> cacheDict, List<string> cacheList)
            {
                this.cacheDict = cacheDict;
                this.cacheList = cacheList;
            }

        }

        private static string filePath;

        private static Dictionary<string, LatLng> cacheDict;
        private static List<string> cacheList;

        /// <summary>
        /// Counts additions since the last write; with writeThreshold at 0 the first Add makes it
        /// 1, 1 &gt; 0, so every new entry triggers a write and resets it.
        /// </summary>
        private static int addCount;

        private static object cacheLock;
        private static int maxSize;
        private static int writeThreshold;

        static GeocodeCache() {
            // cacheLock, filePath, cacheDict and cacheList are assigned here, before Lookup or Add
            // runs.
            cacheLock = new object();
            filePath = Path.Combine(Path.GetTempPath(), "GeocodeCache.json");
            cacheDict = new Dictionary<string, LatLng>();
            cacheList = new List<string>();
            maxSize = 1000;
            writeThreshold = 0;
        }

        private static void TouchItem(string location)
        {
            // Linear remove and insert at index 0, which keeps the least recently used key at the
            // end of the list.
            cacheList.Remove(location);
            cacheList.Insert(0, location);
        }

        public static LatLng Lookup(string location)
        {

            lock (cacheLock)
            {

                // A null location throws here, because Dictionary rejects null keys; a miss
                // returns null rather than throwing.
                if (cacheDict.ContainsKey(location))
                {

                    TouchItem(location);
                    return cacheDict[location];
                }
                else
                    return null;
            }

        }

        public static void Add(string location, LatLng latLng)
        {
            lock (cacheLock)
            {

                // An existing key keeps its old coordinates; the new latLng is ignored and only
                // its recency changes.
                if (cacheDict.ContainsKey(location))
                {
                    TouchItem(location);
                    return;
                }

                // With maxSize 1000 and 1000 entries, the last key is dropped from both
                // collections before inserting, so the count never exceeds 1000.
                while (cacheList.Count >= maxSize)
                {

                    string oldLocation = cacheList[cacheList.Count - 1];
                    cacheList.RemoveAt(cacheList.Count - 1);
                    cacheDict.Remove(oldLocation);

                }

                cacheDict.Add(location, latLng);
                cacheList.Insert(0, location);

                addCount++;
                if (addCount > writeThreshold)
                {
                    // Runs while the lock is held, so the dictionary and list are written in a
                    // matching state; FileMode.Create overwrites the previous file.
                    WriteToFile();
                    addCount = 0;
                }

            }
        }

        private static void WriteToFile()
        {
            string json = JsonConvert.SerializeObject(new CacheData(cacheDict, cacheList));
            FileStream fs = new FileStream(filePath, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            sw.Write(json);
            sw.Close();
            fs.Close();
        }


    }

    /// <summary>
    /// Reproduce a Google LatLng object that we can serialize
    /// </summary>
    [Serializable]
    public class LatLng
    {

        public double Lat;
        public double Lng;

        public LatLng(double lat, double lng)
        {
            this.Lat = lat;
            this.Lng = lng;
        }

    }

}
