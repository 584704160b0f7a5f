using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Timed cache that allows for a dictionary of any type. Objects are cached 
    /// with a new, extended expiration date if accessed before their original
    /// expiration date.
    /// </summary>
    /// <typeparam name="T">Object to be stored in cache</typeparam>
    public class TimedCache<T>
    {
        /// <summary>
        /// Stored as a struct, so an update replaces the whole entry. Expiration is in whole
        /// seconds counted from DateTime ticks.
        /// </summary>
        private struct Cache
        {
            public T data;
            public Int64 expiration;
        }
        
        /// <summary>
        /// Parallel dictionaries to store cached data. 
        /// cacheData: stores the object and expiration date
        /// cacheExpirations: contains a sorted list of expiration dates 
        ///                   with their associated key.
        /// </summary>
        Dictionary<string, Cache> cacheData;
        /// <summary>
        /// Keys are expiration seconds in ascending order. Each list holds every key due in that
        /// second.
        /// </summary>
        SortedList<Int64, List<string>> cacheExpirations;

        /// <summary>
        /// Timer for expiring cached items
        /// </summary>
        private System.Timers.Timer expirationTimer;

        /// <summary>
        /// Stored value on when the currently used expiration timer is
        /// schedule to fire.
        /// </summary>
        private DateTime timerExpiration;

        /// <summary>
        /// Object to lock on to ensure thread safety
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Constructor for the TimedCache class. Sets up
        /// internal storage, along with an initial timer for
        /// object expiration.
        /// </summary>
        public TimedCache()
        {
            this.cacheData = new Dictionary<string, Cache>();
            this.cacheExpirations = new SortedList<Int64, List<string>>();

            this.expirationTimer = new System.Timers.Timer();
            // One-shot timer: ExpireCache schedules each following run itself.
            this.expirationTimer.AutoReset = false;
            this.expirationTimer.Elapsed += this.ExpireCache;
        }

        /// <summary>
        /// Gets a value from the cache storing it
        /// </summary>
        /// <param name="key">Key of the data to be retrieved</param>
        /// <returns>Data stored at the key, returns default(T) if not found</returns>
        public T GetValue(string key)
        {
            lock (this.lockObj)
            {
                if (this.cacheData.ContainsKey(key))
                {
                    return this.cacheData[key].data;
                }
                else
                {
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Adds a value with the given cacheDuration. If the key is already present
        /// the value is updated, along with the expiration date.
        /// </summary>
        /// <param name="key">Key of the data to be cached</param>
        /// <param name="data">Data to be associated in the cache with the key</param>
        /// <param name="cacheDuration">Amount of seconds to cache the data</param>
        public void AddValue(string key, T data, int cacheDuration)
        {
            // Truncated to whole seconds, so keys added in the same second with the same duration
            // share one bucket. A duration of 30 gives the current second plus 30.
            Int64 expiration = (Int64)TimeSpan.FromTicks(DateTime.Now.Ticks).TotalSeconds + cacheDuration;

            lock (this.lockObj)
            {
                // check if the key is already in cache
                if (this.cacheData.ContainsKey(key))
                {
                    // The key is moved out of its old bucket below. A bucket left empty stays
                    // until ExpireCache passes its time.
                    Int64 oldExpiration = this.cacheData[key].expiration;

                    // overwrite the data
                    this.cacheData[key] = new Cache()
                    {
                        data = data,
                        expiration = expiration
                    };

                    // remove the key from the old sorted list entry
                    this.cacheExpirations[oldExpiration].Remove(key);
                }
                // otherwise just add the data new
                else
                {
                    this.cacheData.Add(key, new Cache()
                    {
                        data = data,
                        expiration = expiration
                    });
                }

                // both paths add the key and expiration to the cacheExpirations

                // check if the expiration key already exists
                if (this.cacheExpirations.ContainsKey(expiration))
                {
                    this.cacheExpirations[expiration].Add(key);
                }
                else
                {
                    var list = new List<string>();
                    list.Add(key);
                    this.cacheExpirations.Add(expiration, list);
                }

                // more to do at this time, if the expiration timer is disabled
                // or the new expiration time is sooner than the 
                // timer expiration
                if (this.expirationTimer.Enabled == false)
                {
                    // A duration of zero or less never starts the timer. Such an entry waits until
                    // a later add starts it.
                    if (cacheDuration > 0)
                    {
                        this.expirationTimer.Interval = (double)(cacheDuration * 1000);
                        this.expirationTimer.Start();
                        this.timerExpiration = DateTime.Now.AddSeconds(cacheDuration);
                    }
                }
                else if (cacheDuration > 0 && DateTime.Now.AddSeconds(cacheDuration) < this.timerExpiration)
                {
                    this.expirationTimer.Stop();
                    this.expirationTimer.Interval = (double)(cacheDuration * 1000);
                    this.expirationTimer.Start();
                    this.timerExpiration = DateTime.Now.AddMilliseconds(this.expirationTimer.Interval);
                }

            }

        }

        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        public void RemoveValue(string key)
        {
            lock (this.lockObj)
            {
                Cache entry;
                if (this.cacheData.TryGetValue(key, out entry))
                {
                    this.cacheExpirations[entry.expiration].Remove(key);
                    this.cacheData.Remove(key);
                }
            }
        }

        /// <summary>
        /// Clears the entire cache
        /// </summary>
        public void ClearEntireCache()
        {
            // The timer is left running. Its next run finds no buckets and stops.
            lock(this.lockObj)
            {
                this.cacheData.Clear();
                this.cacheExpirations.Clear();
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, hence the lock shared with the
        /// public methods.
        /// </summary>
        private void ExpireCache(object source, System.Timers.ElapsedEventArgs e)
        {
            // Read before taking the lock, so time spent waiting for the lock does not move the
            // cutoff.
            Int64 currentTime = (Int64)TimeSpan.FromTicks(DateTime.Now.Ticks).TotalSeconds;
            var removalKeys = new List<Int64>();

            lock (this.lockObj)
            {
                // find all the cached options that are due to expire
                // on and before this time
                foreach (Int64 expiration in this.cacheExpirations.Keys)
                {
                    // because our list is sorted by time, if we find one
                    // that hasn't expired, we will move on to the next
                    if (expiration > currentTime)
                    {
                        break;
                    }

                    // Buckets are removed after the loop, since changing a SortedList while
                    // enumerating its keys throws.
                    removalKeys.Add(expiration);
                    foreach (var key in cacheExpirations[expiration])
                    {
                        this.cacheData.Remove(key);
                    }
                }

                // remove any items that were found to expire next
                // in this time
                foreach (var key in removalKeys)
                {
                    this.cacheExpirations.Remove(key);
                }

                // setup our next timer run
                this.expirationTimer.Stop();
                if (this.cacheExpirations.Count > 0)
                {
                    // Every bucket at or before currentTime is gone, so the earliest one left is
                    // at least one second ahead. For example, next 105 at current 100 gives 5000
                    // ms.
                    Int64 nextExpiration = this.cacheExpirations.Keys[0];
                    this.expirationTimer.Interval = (double)((nextExpiration - currentTime) * 1000);
                    this.expirationTimer.Start();
                    this.timerExpiration = DateTime.Now.AddMilliseconds(this.expirationTimer.Interval);
                }
                else
                {
                    this.expirationTimer.Stop();
                }

            }
        }
    }
}
