/*
 * Holds the state kept for one session: a config file name, a config diffgram, a config object, an
 * admin flag, a Guid token and a loaded-scripts string. The parameterless constructor creates a
 * new token, the file-name constructor sets no token, and the copy constructor copies every field.
 * The diffgram is kept compressed and is compressed or decompressed on each property access.
 */
using System;

namespace QuaneVo.Api.Common
{
    [Serializable]
    public class SessionData
    {
        string configFn;
        string configDiffGram;
        object fullConfig;
        bool isAdmin;
        Guid securityToken;
        string loadedScripts;

        /// <summary>
        /// basic constructor - no file name
        /// </summary>

        public SessionData()
        {
            // no setup file required - we just need some base session data
            // all further settings can exist

            securityToken = QuaneVo.Api.Common.Utilities.NewSecureGuid();
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="sessionData"></param>
        public SessionData(SessionData sessionData)
        {
            configFn = sessionData.configFn;
            configDiffGram = sessionData.configDiffGram;
            // Only the reference is copied, so both sessions share the same config object.
            fullConfig = sessionData.fullConfig;
            isAdmin = sessionData.isAdmin;
            securityToken = sessionData.securityToken;
            loadedScripts = sessionData.loadedScripts;
        }

        public SessionData(string configFn)
        {
            this.configFn = configFn;
        }

        public string ConfigFn
        {
            get { return configFn; }
            set { configFn = value; }
        }
        public string ConfigDiffGram
        {
            get
            {
                // Null or empty values skip decompression and come back exactly as stored.
                if (!string.IsNullOrEmpty(configDiffGram))
                    return CompressString.Decompress(configDiffGram);

                return configDiffGram;
            }

            set
            {
                // Null or empty values are stored without compression, which is what the getter
                // checks for.
                configDiffGram = string.IsNullOrEmpty(value) ? value : CompressString.Compress(value);
            }
        }
        public SetupData FullConfig
        {
            get {return (SetupData)fullConfig;}
            set {fullConfig = value;}
        }

        public bool IsAdmin
        {
            get { return isAdmin; }
            set { isAdmin = value; }
        }

        public string SecurityToken
        {
            get { return securityToken.ToString(); }
            // new Guid throws if the value is null or not in a Guid format.
            set { securityToken = new Guid(value); }
        }
        public bool ValidateSecurityToken { get; set; }

        public string LoadedScripts { get => loadedScripts; set => loadedScripts = value; }
    }
}
