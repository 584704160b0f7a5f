using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Caches one PageInfo per static configuration name, loaded from "&lt;name&gt;.xml" under the
    /// app path. An entry is reloaded once its life span has passed.
    /// </summary>
    public static class StaticConfig
    {
        static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        static Dictionary<string, PageInfoData> Configurations = new Dictionary<string, PageInfoData>();
        private static object LockObject = new object();

        /// <summary>
        /// Internal Class to store loaded static config files
        /// and the time the file was loaded.
        /// </summary>
        class PageInfoData
        {
            public PageInfo pageInfo;
            /// <summary>
            /// Local wall-clock time, compared against LifeSpan in seconds.
            /// </summary>
            public DateTime loadTime;
            internal PageInfoData(PageInfo pageInfo)
            {
                this.pageInfo = pageInfo;
                loadTime = DateTime.Now;
            }
        }
        private static void Load(string name, string appPath)
        {
            try
            {
                logger.Warn("Loading Static Configuration '" + name + "'");
                using (var pageInfoActive = new PageInfoActive("StaticConfig.Load"))
                {
                    PageInfo pageInfo = pageInfoActive.PageInfo;
                    pageInfo.LoadStaticConfig(name + ".xml", appPath);
                    // Add throws if the name is already cached, so Load is only called under the
                    // lock after a missing-key check.
                    Configurations.Add(name, new PageInfoData(pageInfo));
                }
            }
            catch (Exception ex)
            {
                logger.Error("Unable to load static configuration for " + name, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the static pageInfo (configuration) based off the
        ///  current pageInfo's Setup Options configOptions
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public static SetupData GetConfig(PageInfo pageInfo)
        {
            return GetConfig(pageInfo.SetupData.ConfigOptions.Parent, pageInfo.SetupData.RawData.appPath);
        }
        public static SetupData GetConfig(string name, string appPath)
        {
            if (string.IsNullOrEmpty(name))
            { // if this is null or empty, there is 0 reason to have to go through this, so we return null as that is 0 work
                return null;
            }
            #region Unload Old Config
            lock (LockObject)
            { // we lock it
                if (Configurations.ContainsKey(name))
                { // we have this value cached
                    // LifeSpan is read from the cached configuration itself and is in seconds.
                    // Zero or negative keeps the entry for the life of the process.
                    int lifeSpan = 0;
                    using (var pageInfoActive = new PageInfoActive(Configurations[name].pageInfo, "StaticConfig.GetConfig"))
                    {
                        lifeSpan = pageInfoActive.PageInfo.SetupData.ConfigOptions.LifeSpan;
                    }
                    if (lifeSpan > 0)
                    { // only if life span is valid
                        DateTime loadTime = Configurations[name].loadTime;
                        // check if we need to unload this config
                        if ((DateTime.Now - loadTime).TotalSeconds > lifeSpan)
                        {
                            logger.Warn(string.Format("Unloading Static Config '{0}' loaded '{1:s}'", name, loadTime));
                            Configurations.Remove(name);
                        }
                    }
                }
            }
            #endregion

            #region Load
            // A failed load rethrows, so nothing is cached and the next call tries again.
            PageInfoData data;
            //If PageInfo was not found for the currently loaded config file, create it
            lock (LockObject)
            {
                if (!Configurations.ContainsKey(name))
                {
                    Load(name, appPath);
                }
                data = Configurations[name];
            }
            #endregion

            using (var pageInfoActive = new PageInfoActive(data.pageInfo, "StaticConfig.GetConfig"))
                return pageInfoActive.PageInfo.SetupData;
        }
    }
}
