/*
 * Loads localized text entries from XML language files into an id-keyed dictionary and serves
 * them, with a fallback when an id is missing. Initialize picks a Languages folder based on the
 * host kind, reads each listed file through LoadDictionary, and stores the result in a static
 * cache keyed by the language string, all under LockObject. A FileSystemWatcher on that folder
 * calls OnChanged, which flags every cached entry that read the changed file, so the next
 * Initialize for that language rebuilds it. GetInfo returns entries and, when a web app base URL
 * is configured, prefixes relative src and href values inside them.
 */
using System;
using System.IO;
using System.Web;
using System.Diagnostics;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Reflection;

namespace QuaneVo.Api.Common {
	public class LanguageDictionary {
        /// <summary>
        /// Shared with the static cache, so every instance built for the same language string reads
        /// the same dictionary and LanguageInfo objects. It stays null until a constructor loads
        /// data, which makes Dict null and ContainsKey false.
        /// </summary>
        private LanguageInfoCache cacheInfo;
        public Dictionary<string, LanguageInfo> Dict => cacheInfo?.dict;
        public Guid LanguageGuid => cacheInfo.LanguageGuid;
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
		/// <summary>
		/// Keyed by the whole, unsplit language string, so "a,b" and "a;b" load the same files into
		/// separate entries. A null value marks an entry that is being loaded or has been
		/// discarded.
		/// </summary>
		private static readonly ConcurrentDictionary<string, LanguageInfoCache> DictionaryCache =
		            new ConcurrentDictionary<string, LanguageInfoCache>();
		/// <summary>
		/// Guards cache lookups and loads, the set of watched directories, and invalidation in
		/// OnChanged.
		/// </summary>
		private static readonly object LockObject = new object();
		/// <summary>
		/// Matches a double-quoted src= or href= value that does not start with # and has no ://
		/// after the opening quote. Group 2 is that value, and its index is where a base URL gets
		/// inserted.
		/// </summary>
		public static Regex RelativeUrls = new Regex("(src=|href=){1}\"((?!(.*:\\/\\/|#))(.*?))\"");
		public LanguageDictionary() {
            string settingsValue = Settings.GetValue("Language").ToString();
            Initialize(settingsValue, HttpContext.Current);
			ObjectReferenceTracker.Register(this);
		}
        /// <summary>
        /// Builds a dictionary from an already loaded document, using the same element rules as
        /// LoadDictionary. The result is not cached, has no file list and is not watched for
        /// changes.
        /// </summary>
        public LanguageDictionary(XmlDocument xmlDoc)
        {
			Dictionary<string, LanguageInfo> dict = new Dictionary<string, LanguageInfo>();
			foreach (XmlNode node in xmlDoc.SelectNodes("//element"))
            {
                if (node.Attributes["id"] != null)
                {
                    string id = node.Attributes["id"].Value;
					string innerInfo = node.InnerXml.Contains("<") ? node.InnerXml : node.InnerText;
                    var tooltip = node.Attributes["tooltip"];
                    var image = node.Attributes["image"];

                    if (dict.ContainsKey(id))
                    {
                        dict[id].MergeData(innerInfo, tooltip, image);
                    } else
                    {
                        dict.Add(id, new LanguageInfo(innerInfo, tooltip, image));
                    }
                }
            }

            cacheInfo = new LanguageInfoCache() {
                dict = dict 
            };


        }
		public LanguageDictionary(string language, string configPath = null) {
            Initialize(language, HttpContext.Current, configPath);
			ObjectReferenceTracker.Register(this);
		}
        public LanguageDictionary(string language, HttpContext httpContext) {
            Initialize(language, httpContext);
			ObjectReferenceTracker.Register(this);
        }
		public void Initialize(string language, HttpContext httpContext, string configPath = null) {
			StringBuilder sbTimestamp = new StringBuilder();

            // Example: "en-us, en-us-tooltips" gives two names, each trimmed and loaded in order
            // from en-us.xml and en-us-tooltips.xml. Ids in the later file merge into the ones
            // already read.
            string[] languageNames = language.Split(new char[] { ',', ';' });
			HashSet<string> fileList = new HashSet<string>();
            string languageFolder;
			// The folder depends on the host: the mapped Config folder for a web app, the entry
			// assembly's folder for the scheduler service, and otherwise configPath or the current
			// directory.
			if (PageInfo.IsWebApp) {
                languageFolder = Path.Combine(PathInfo.MapPath("Config", true), "Languages");
            } else if (PageInfo.IsSchedulerService) {
                languageFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Languages");
            } else {
                if (configPath != null) {
                    languageFolder = Path.Combine(configPath, "Languages");
                } else {
                    languageFolder = Path.Combine(Environment.CurrentDirectory, "Languages");
                }
            }

            lock (LockObject) {
                // A cached entry is reused unless OnChanged has flagged it. A flagged entry is set
                // to null and rebuilt below while the lock is still held.
                if (DictionaryCache.ContainsKey(language)) {
                    var cache = DictionaryCache[language];
                    if (cache != null && !cache.ReloadNeeded) {
                        if(logger.IsDebugEnabled) {
					        logger.Debug("Getting language from cache:" + language);
                        }
                        cacheInfo = cache;
                        return;
                    }
                    DictionaryCache[language] = null;
                }
                // TryAdd only adds a null placeholder for a new key; an existing key keeps the
                // null set above.
                DictionaryCache.TryAdd(language, null);

				if(logger.IsDebugEnabled) {
					logger.Debug($"Loading Dictionary:{language}; timeStamp={sbTimestamp}");
				}
				Dictionary<string, LanguageInfo> dict = new Dictionary<string, LanguageInfo>();
				foreach (string item in languageNames) {
                    // The full path matters here, because OnChanged compares these list entries
                    // with the watcher's full paths.
                    string languageFilePath = Path.GetFullPath(Path.Combine(languageFolder, item.Trim() + ".xml"));
					if (logger.IsDebugEnabled) {
						logger.Debug("Loading language dictionary " +
						            item + " from '" + languageFilePath + "'");
					}
					LoadDictionary(dict, languageFilePath);
					fileList.Add(languageFilePath);
				}
                cacheInfo = new LanguageInfoCache() {
                    dict = dict, FileList = fileList, languageNames=language
                };

                DictionaryCache[language] = cacheInfo;
                // This runs on every load, but CreateFileWatcher starts at most one watcher per
                // folder.
                CreateFileWatcher(languageFolder);
			}

		}
        private void LoadDictionary(Dictionary<string, LanguageInfo> dict, string filePath) {
			XmlDocument doc = new XmlDocument();
			// A null resolver keeps the XML loader from fetching external resources such as DTDs.
			doc.XmlResolver = null;
            try {
    			doc.Load(filePath);
            } catch {
                if (PageInfo.IsSchedulerService) {
                    throw;  // terminate the scheduler
                }

                var isAdmin = Settings.GetValue("IsAdmin");
                if (isAdmin != null && (bool)isAdmin) {
                    Settings.SetValue("InvalidLanguageFn", filePath);
                } else if (!PageInfo.IsApi) {
                    throw; // terminate on Management
                }
            }


			foreach (XmlNode node in doc.SelectNodes("//element")) {
				if (node.Attributes["id"] != null) {
					string id = node.Attributes["id"].Value;
                    // Content that contains markup is kept as raw inner XML; plain text uses
                    // InnerText, so entities are decoded. An id seen again, in this file or an
                    // earlier one, is merged through MergeData rather than replaced.
                    string innerInfo = node.InnerXml.Contains("<") ? node.InnerXml : node.InnerText;
                    var tooltip = node.Attributes["tooltip"];
                    var image = node.Attributes["image"];

                    if (dict.ContainsKey(id)) {
                        dict[id].MergeData(innerInfo, tooltip, image);
                    } else {
                        dict.Add(id, new LanguageInfo(innerInfo, tooltip, image));
                    }
				}
			}
		}
		
		private static string ComputeHash(string text) {
			return Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));
		}
		public bool ContainsKey(string key) {
			return Dict != null ? Dict.ContainsKey(key) : false;
		}
		public LanguageInfo GetInfo(string id, string fallback) {
            if (!String.IsNullOrEmpty(id) && ContainsKey(id)) {
                return Dict[id];
            }
            return new LanguageInfo(fallback);
		}

        /// <summary>
        /// For a known id, the entry itself is returned while locked. If the base URL setting is
        /// not empty, it is first inserted before relative links: the first one in Tooltip and
        /// every one in Html. Example: with base "B/", href="img/a.png" becomes href="B/img/a.png".
        /// </summary>
        public LanguageInfo GetInfo(string id, bool textFallback = false) {
            if (!String.IsNullOrEmpty(id) && ContainsKey(id)) {
                var info = Dict[id];
                lock (info) {
                if (!String.IsNullOrEmpty(SetupData.SetupRawData.webAppBaseUrl)) {
                    if (!String.IsNullOrEmpty(info.Tooltip)) {
                        var tooltipMatch = RelativeUrls.Match(info.Tooltip);
                        if (tooltipMatch.Success) {
                            info.Tooltip = info.Tooltip.Insert(tooltipMatch.Groups[2].Index, SetupData.SetupRawData.webAppBaseUrl);
                        }
                    }
                    if (!String.IsNullOrEmpty(info.Html)) {
                        MatchCollection matches = RelativeUrls.Matches(info.Html);

                        if (matches.Count > 0) {
                            var newHtml = info.Html;
                            // Inserting from the last match back to the first keeps the indices of
                            // earlier matches valid, since each insert only shifts the text after
                            // it.
                            for (int index = matches.Count - 1; index >= 0; index--) {
                                newHtml = newHtml.Insert(matches[index].Groups[2].Index, SetupData.SetupRawData.webAppBaseUrl);
                            }
                            info.Html = newHtml;
                        }
                    }
                }
                }
                return info;
            }

            // A null cache means no constructor loaded data. A missing id in a loaded dictionary
            // is not logged.
            if (cacheInfo == null) {
                logger.Error("Language Cache has not been loaded. id=" + id);
            }
            return textFallback 
                ? new LanguageInfo(id)
                : new LanguageInfo("Language Data not found");
        }
        public static LanguageInfo GetLanguageInfo(string id, bool textFallback = false) {
            // Without a Language setting (always so outside a web app) the id itself is returned
            // and no dictionary is built.
            if (Settings.GetValue("Language") != null) {
                // Each call builds a new instance, but Initialize reuses the static cache, so
                // files are parsed only when the entry is missing or flagged.
                var dictionary = new LanguageDictionary();
                return dictionary.GetInfo(id, textFallback);
            } else {
                return new LanguageInfo(id);
            }
        }
        private static HashSet<string> watchedDirectories = new HashSet<string>();
        public static void CreateFileWatcher(string path) {
            if (!Directory.Exists(path)) {
                logger.Error("Attempt to watch directory which does not exist:" + path);
                return;
            }
            // Normalizing the path lets different spellings of one folder share a single watcher.
            path = Path.GetFullPath(path);
            lock (LockObject) {
                if (watchedDirectories.Contains(path)) {
                    return;
                }
                watchedDirectories.Add(path);
            }

            logger.Info("Starting a dictionary file watcher on " + path);
            // Only the Changed event is handled, and only for .xml files in this folder.
            FileSystemWatcher watcher = new FileSystemWatcher() {
                Path = path,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Security,
                Filter = "*.xml"
            };
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.EnableRaisingEvents = true;
        }
        private static void OnChanged(object source, FileSystemEventArgs e) {

            int invalidations = 0;
            lock (LockObject) {
                foreach (var cache in DictionaryCache.Values) {
                    // The null check skips entries that are still loading. Instances already
                    // holding a flagged entry keep its data until a later Initialize for that
                    // language rebuilds it.
                    if (cache != null && cache.FileList.Contains(e.FullPath)) {
                        cache.ReloadNeeded = true;
                        invalidations++;
                    }
                }
            }

            if(logger.IsDebugEnabled) {
                logger.Debug(
                    $"Dictionary file '{e.FullPath}' has changed, invalidated {invalidations} caches"
                );
            }
        }
    }
}
