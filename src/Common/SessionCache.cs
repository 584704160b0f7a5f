/*
 * Keeps per-session values of type T in a static concurrent dictionary, so each closed type
 * argument has one dictionary shared by all callers. TryAdd and TryGet build the key from session
 * id and session number through MakeKey, and DeleteConfig drops every entry whose key begins with
 * a given session id.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Timers;


namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Provides a session-aware cache
    /// </summary>
    /// <typeparam name="T">type of objects to store</typeparam>
    public class SessionCache<T>
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private static ConcurrentDictionary<string, T> sessionDSDictionary = new ConcurrentDictionary<string, T>();

        public static void DeleteConfig(string sessionId)
        {
            // Each key is split on hyphens and only its first segment is compared, so "abc-7"
            // belongs to session "abc"; the snapshot array lets entries be removed while
            // iterating.
            var sessionKeys = sessionDSDictionary.Keys.Where(x => x.Split('-')[0] == sessionId).ToArray();

            foreach (var key in sessionKeys)
            {
                logger.Info("Remove from Cache:" + key);
                if (!sessionDSDictionary.TryRemove(key, out _))
                {
                    logger.Error("Unable to remove " + key + " from cache");
                }
            }
            logger.Info($"Removed Session {sessionId} from Cache: { sessionKeys.Count() } records removed, leaving {sessionDSDictionary.Count()} records");
        }

        public static bool TryAdd(string sessionId, string sessionNbr, T data)
        {
            bool success = false;
            string key = MakeKey(sessionId, sessionNbr);

            // An existing key is left untouched and false is returned, so a stored value is never
            // overwritten.
            if (!sessionDSDictionary.ContainsKey(key))
            {
                logger.Info(data.GetType().Name + " Adding To Cache " + key);
                success = sessionDSDictionary.TryAdd(key, data);
                if (!success)
                {
                    logger.Error(data.GetType().Name + " Unable to add " + key + " to cache");
                }
            }
            return success;
        }

        public static bool TryGet(string sessionId, string sessionNbr, out T data)
        {
            return sessionDSDictionary.TryGetValue(MakeKey(sessionId, sessionNbr), out data);
        }

        private static string MakeKey(string sessionId, string sessionNbr)
        {
            return sessionId + "-" + sessionNbr;
        }
    }
}
