using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// The API hand-off named in a request: the id of the saved api file
    /// ("&lt;Temp&gt;/&lt;ApiId&gt;.api[.enc]") and the configuration file it builds on.
    /// </summary>
    [Serializable]
    public class ApiUrlData
    {
        /// <summary>Creates empty hand-off data.</summary>
        public ApiUrlData()
        {
        }

        /// <summary>Creates hand-off data for an api id and a configuration file.</summary>
        public ApiUrlData(string apiId, string configFn)
        {
            ApiId = apiId;
            ConfigFn = configFn;
        }

        /// <summary>Id of the api file saved by the host.</summary>
        public string ApiId { get; set; }

        /// <summary>Configuration file the api file builds on ("" for the default).</summary>
        public string ConfigFn { get; set; }
    }

    /// <summary>
    /// Pages the web application can show embedded.
    /// </summary>
    public enum wrEmbeddedPage
    {
        LanvalinHome
    }
}
