using System;
using System.Collections.Generic;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// A loaded language dictionary shared by every LanguageDictionary built for the same
    /// language string, with the files it came from so a change to one of them can mark it for
    /// reload.
    /// </summary>
    public class LanguageInfoCache
    {
        /// <summary>Entries by element id.</summary>
        public Dictionary<string, LanguageInfo> dict;

        /// <summary>Full paths of the language files loaded.</summary>
        public HashSet<string> FileList = new HashSet<string>();

        /// <summary>The language string the files were loaded for, e.g. "en-us,en-us-tooltips".</summary>
        public string languageNames;

        /// <summary>Identifies this load of the dictionary; a reload gets a new one.</summary>
        public Guid LanguageGuid { get; } = Guid.NewGuid();

        /// <summary>Set when one of the files changed; the next use reloads the dictionary.</summary>
        public bool ReloadNeeded { get; set; }
    }
}
