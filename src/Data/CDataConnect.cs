/*
 * Connects to databases through provider drivers described in a JSON config file. CDataConfig
 * holds one driver's settings and lazily resolves its provider factory and decrypted license key.
 * CDataConnect takes the driver name from a db type of the form "cdata[name]" and looks it up in a
 * static driver dictionary, which is reloaded whenever the config file's last write time changes.
 * It then supplies the factory, date format and row-limit SQL to the DbConnect base.
 * CreateTempLicense installs a trial license once per provider and records the providers already
 * used in an encrypted file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;
using System.Data;
using System.Web;

using QuaneVo.Api.Common;

//Json library
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Data
{
    // To access a CData driver, please add a "cdata-*" DbConfig section 
    // and determine the default settings for the driver DbConfig section (e.g. cdata-sqlserver) in the rptConfig.xml

    public class CDataConfig
    {
        public string FriendlyName { get; set; }
        public string DisplayGroup { get; set; }
        public string License { get; set; }

        /// <summary>
        /// Passed to SetColumnDelimiters by the CDataConnect constructor.
        /// </summary>
        public string Delimiter { get; set; }
        public string DateFormat { get; set; }
        /// <summary>
        /// Format string whose {0} receives the row limit; BottomRowLimitSQL works the same way for
        /// the trailing phrase.
        /// </summary>
        public string TopRowLimitSQL { get; set; }
        public string BottomRowLimitSQL { get; set; }
        public DbInfo dbInfo { get; set; }


        // Load-time variables, they don't get persisted
        private Assembly assembly;
        private string rtk;

        /// <summary>
        /// A License of "TRIAL" gives a null key. Any other value is decrypted on first access and
        /// cached in rtk for the life of this object.
        /// </summary>
        public string RTK
        {
            get 
            {
                if( License == "TRIAL")
                {
                    return null;
                }

                if( rtk == null)
                {
                    rtk = SymmetricCryptography.DecryptData(License, false);
                }
                return rtk; 
            }
        }

        /// <summary>
        /// Set only when the factory had to be loaded from a driver DLL, so later calls skip both
        /// the registry lookup and the assembly load.
        /// </summary>
        private Type factoryType;


        /// <summary>
        /// First asks DbProviderFactories for the invariant name in dbInfo.Provider. If that
        /// throws, it loads "&lt;Provider&gt;.dll" from the application's Drivers directory and
        /// takes the type "&lt;AssemblyName&gt;.&lt;LastSegment&gt;ProviderFactory". Example:
        /// assembly "A.B.Sheets" gives "A.B.Sheets.SheetsProviderFactory". Either way, each call
        /// returns a new factory instance.
        /// </summary>
        public DbProviderFactory Factory
        {
            get
            {
                if( factoryType != null)
                {
                    return Activator.CreateInstance(factoryType) as DbProviderFactory;
                }

                try
                {
                    return DbProviderFactories.GetFactory(dbInfo.Provider);
                }
                catch
                {

                    string driverLocation = Path.Combine(Utilities.GetApplicationDir("Drivers"), this.dbInfo.Provider + ".dll");

                    this.assembly = Assembly.LoadFile(driverLocation);

                    AssemblyName assemblyName = assembly.GetName();

                    string driverName = assemblyName.Name;
                    // LastIndexOf returns -1 when there is no dot, so the whole name is used.
                    string driverNameSimple = driverName.Substring(driverName.LastIndexOf('.') + 1);

                    string driverFactoryName = driverName + "." + driverNameSimple + "ProviderFactory";
                    factoryType = this.assembly.GetType(driverFactoryName);

                }

                return Activator.CreateInstance(factoryType) as DbProviderFactory;
            }
        }
        

    }


    public class CDataConnect : DbConnect
    {
        

        private CDataConfig configData;

        // Note: I am keeping the dbType and dbTypeName member variables separate from the
        // dbType and dbName properties for accessing the template drivers because they manage values independently
        private string dbType;
        private string dbTypeName;


        private DbProviderFactory cdataFactory;

        public CDataConnect(PageInfo pageInfo, string connStr, string dbType)
            : base(pageInfo, null, connStr)
        {
            // The exact dbType section is used when one exists, otherwise the generic "cdata"
            // section.
            if (DbConfigKeyExists(dbType))
            {
                effectiveDbConfig = GetDbConfig(dbType);
            }
            else
            {
                effectiveDbConfig = GetDbConfig("cdata");
            }

            // With a non-null dbType, the driver name is extracted and that driver's DbInfo and
            // delimiter are applied. Example: "cdata[sheets]" gives "sheets".
            if (dbType != null)
            {
                this.dbType = dbType;
                this.dbTypeName = GetNameFromDbType(dbType);
                this.SetDbInfo(this.ConfigData.dbInfo);
                this.SetColumnDelimiters(this.ConfigData.Delimiter);
            }

        }

        /// <summary>
        /// Looked up through DriverCollection on each access, so later calls see a reloaded config
        /// file. The result is null when the driver name is not in the dictionary.
        /// </summary>
        public CDataConfig ConfigData
        {
            get
            {
                if (this.configData == null && DriverCollection.ContainsKey(this.DbTypeName))
                {
                    return DriverCollection[this.DbTypeName];
                }
                else
                {
                    return this.configData;
                }
            }
            
        }


        public Dictionary<string, CDataConfig> DriverCollection
        {
            get
            {
                return GetDriverCollection(this.pageInfo);
            }
        }

        /// <summary>
        /// The config file path is resolved once and kept static for all callers. Under the lock,
        /// the dictionary is reloaded when the file's last write time differs from the recorded
        /// one, and a missing file returns the current dictionary unchanged. The time is recorded
        /// only after a load succeeds, so a failed parse is retried on the next call.
        /// </summary>
        public static Dictionary<string, CDataConfig> GetDriverCollection(PageInfo pageInfo)
        {
            if (string.IsNullOrEmpty(CDataConnect.configFile))
            {
                CDataConnect.configFile = Utilities.GetConfigFile(pageInfo, configFileBaseName, "Other", true);
            }

            lock (cdataLockObject)
            {
                
                if (!File.Exists(CDataConnect.configFile))
                {
                    return allDrivers;
                }
                else
                {
                    //2. Let's get the Last Modified date from config file
                    DateTime lastModifed = File.GetLastWriteTime(CDataConnect.configFile);

                    //3. Let's compare the Last Modified file with the one in the static variable 
                    if (lastModifed != cdataLastModified)
                    {
                        //The configuration was changed so it needs to be reloaded
                        CDataConnect.LoadConfigData();

                        cdataLastModified = lastModifed;
                    }
                }
                return allDrivers;
            }

        }

        /// <summary>
        /// Resolved once per connection object and reused afterwards.
        /// </summary>
        protected override DbProviderFactory GetFactory()
        {
            if (this.cdataFactory == null)
            {
                this.cdataFactory = this.ConfigData.Factory;
            }

            return this.cdataFactory;
        }

        /// <summary>
        /// Does nothing unless License is "TRIAL". The trial file holds an encrypted,
        /// comma-separated list of providers that already received a trial, and this method returns
        /// early when the current provider is on it. Otherwise it runs the driver's
        /// SYS_INSTALLTRIALLICENSE procedure, which is given the Drivers directory as the license
        /// location, and then records the provider.
        /// </summary>
        public void CreateTempLicense()
        {
            // Check to see if we're allwoed to use the Trial
            if( this.ConfigData.License != "TRIAL")
            {
                return;
            }

            string filePath = Utilities.GetConfigFile(pageInfo, "trlic.sys", "Other", true);

            string[] usedDrivers = null;
            if (File.Exists(filePath))
            {
                // Items in the trlic file are delimited by commas

                usedDrivers = SymmetricCryptography.DecryptData(File.ReadAllText(filePath), false).Split(',');
                
                // Check to see if we've already used this driver up

                for (int i = 0; i < usedDrivers.Length; i++)
                {
                    if (this.ConfigData.dbInfo.Provider == usedDrivers[i])
                    {
                        // Trial has been used

                        return;
                    }
                }
            }

            string driverLocation = Utilities.GetApplicationDir("Drivers");

            DbProviderFactory factory = GetFactory();
            DbCommand cdataCommand = factory.CreateCommand();
            DbConnection cdataConnection = factory.CreateConnection();


            cdataConnection.ConnectionString = "";
            cdataCommand.Connection = cdataConnection;

            //Create a Stored Procedure Command
            cdataCommand.CommandText = "SYS_INSTALLTRIALLICENSE";
            cdataCommand.CommandType = CommandType.StoredProcedure;

            // Set Parameter Values

            //Name
            DbParameter param = cdataCommand.CreateParameter();
            param.ParameterName = "Name";
            param.Value = "Lanvalin";
            cdataCommand.Parameters.Add(param);

            //Email
            param = cdataCommand.CreateParameter();
            param.ParameterName = "Email";
            param.Value = "support@exagoinc.example";
            cdataCommand.Parameters.Add(param);

            //path for where to save the license file
            param = cdataCommand.CreateParameter();
            param.ParameterName = "FileLocation";
            param.Value = driverLocation;
            cdataCommand.Parameters.Add(param);


            // If execution throws, the provider is not added to the list, so a later call tries
            // again.
            cdataCommand.ExecuteNonQuery();

            // Add this driver to the list

            StringBuilder b = new StringBuilder();
            // The previous entries are written back, followed by this provider. Example: "A,B"
            // plus provider C gives "A,B,C", which is then encrypted.
            if (usedDrivers != null)
            {
                for (int i = 0; i < usedDrivers.Length; i++)
                {
                    b.Append(usedDrivers[i]);
                    b.Append(",");
                }
            }
            b.Append(this.ConfigData.dbInfo.Provider);


            File.WriteAllText(filePath, SymmetricCryptography.EncryptData(b.ToString(), false));
        }

        /// <summary>
        /// Replaces the static dictionary with the file's JSON, read as an object of driver name to
        /// CDataConfig. It is called only from GetDriverCollection while the lock is held.
        /// </summary>
        private static void LoadConfigData()
        {
            if (allDrivers.Count > 0)
            {
                allDrivers.Clear();
            }

            JsonSerializer jss = JsonSerializer.Create();

            TextReader reader = new StringReader(File.ReadAllText(CDataConnect.configFile));

            Dictionary<string, CDataConfig> dict = (Dictionary<string, CDataConfig>)jss.Deserialize(reader, typeof(Dictionary<string, CDataConfig>));

            allDrivers = dict;

        }

        /// <summary>
        /// Captures everything between "cdata[" and a "]" that ends the string; the match is not
        /// anchored at the start. Example: "cdata[sheets]" captures "sheets".
        /// </summary>
        private static Regex dbTypeNameExtraction = new Regex(@"cdata\[(.*)\]$", RegexOptions.Compiled);

        public static string GetNameFromDbType(string dbType)
        {
            string name = null;
            Match m = dbTypeNameExtraction.Match(dbType);
            // A failed match has no captures, so the name stays null.
            if (m.Captures.Count > 0)
            {
                name = m.Groups[1].Value;
            }
            return name;
        }

        public override string GetTop2RowLimitSQLPhrase(bool isFilterDropdown)
        {
            // Filter dropdowns use a fixed limit of 100 rows; other queries use the configured
            // general limit. A limit of zero or less, or an empty template, gives "". Example:
            // template "TOP {0}" with a limit of 500 gives "TOP 500 ".
            int effectiveDbRowLimit = ((isFilterDropdown) ? 100 : this.pageInfo.SetupData.General.EffectiveDbRowLimit);


            string r = "";
            if (effectiveDbRowLimit > 0 && !string.IsNullOrEmpty(ConfigData.TopRowLimitSQL))
            {
                r += string.Format(ConfigData.TopRowLimitSQL, effectiveDbRowLimit) + " ";
            }
            return r;

        }

        public override string GetBottomRowLimitSQLPhrase(bool isFilterDropdown)
        {
            // Same rules as the top phrase, applied to BottomRowLimitSQL for the end of the query.
            int effectiveDbRowLimit = ((isFilterDropdown) ? 100 : this.pageInfo.SetupData.General.EffectiveDbRowLimit);


            string r = "";
            if (effectiveDbRowLimit > 0 && !string.IsNullOrEmpty(ConfigData.BottomRowLimitSQL))
            {
                r += string.Format(ConfigData.BottomRowLimitSQL, effectiveDbRowLimit) + " ";
            }
            return r;
        }
        

        //
        // Actual db properties (public backing properties from the layer that use cdata[] layers
        //    dbType, dbName, friendlyName, defaultDateFormat
        //
        public override string DbType
        {
            // Rebuilt from the stored name in the same "cdata[...]" form that GetNameFromDbType
            // parses.
            get { return "cdata[" + dbTypeName + "]"; }
        }
        public string DbTypeName
        {
            get { return dbTypeName; }
        }

        public string FriendlyName
        {
            get { return ConfigData.FriendlyName; }
        }

        public override string DefaultDateFormat
        {
            get { return ConfigData.DateFormat; }
        }
        

        // CData File Objects

        static private object cdataLockObject = new object();
        /// <summary>
        /// Shared by every instance and thread; GetDriverCollection replaces it under
        /// cdataLockObject.
        /// </summary>
        static Dictionary<string, CDataConfig> allDrivers = new Dictionary<string, CDataConfig>();
        static private string configFile = null;

        static private object cdataLicenseLock = new object();

        /// <summary>
        /// MinValue makes the first comparison differ, so the first call loads the file.
        /// </summary>
        private static DateTime cdataLastModified = DateTime.MinValue;

        /// <summary>
        /// Base name handed to Utilities.GetConfigFile to locate the driver config.
        /// </summary>
        private static string configFileBaseName = "cdataconfig.json";
    }
}
