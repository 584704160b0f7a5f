using System;
using QuaneVo.Api.Common;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// This class stores the private data for an assemblies method.
    /// </summary>
    public class AssemblyMethodExternalDomain : MethodObject
    {

        // Log for this class (and static instance creating methods)
        private static Logger logger = Log.GetLogger("Lanvalin Logger");

        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="pageInfo">Page Info object</param>
        /// <param name="dataSourceId">assembly method id</param>
        public AssemblyMethodExternalDomain(PageInfo pageInfo, int dataSourceId) : base(pageInfo, dataSourceId)
        {
        }

        public AssemblyMethodExternalDomain(PageInfo pageInfo, String dataConnStr) : base(pageInfo, dataConnStr)
        {
        }

        /// <summary>
        /// Object type
        /// </summary>
        public override string ObjectType
        {
            get { return "assembly"; }
        }

        /// <summary>
        /// Get the return datatype for this method
        /// </summary>
        protected override Type MethodReturnType
        {
            // Because this method is here we know this is a dataset datasource
            get { return typeof(DataSet); }
        }

        /// <summary>
        /// Get method from the class for the specified method name
        /// </summary>
        /// <param name="methodName">name of method</param>
        /// <returns>method object</returns>
        public override MethodData GetMethodData(string methodName)
        {
            return new MethodData(GetService().GetMethod(DataSource.Class, methodName, pageInfo.SetupData.General.IsDebugging));
        }

        /// <summary>
        /// Get the available methods for this datasource
        /// </summary>
        /// <returns>array of methods</returns>
        protected override MethodData[] GetMethods()
        {
            AssemblyService DB = GetService();
            List<MethodData> methods = new List<MethodData>();

            foreach (QuaneVo.AssemblyInterface.Method method in DB.GetMethods(DataSource.Class, pageInfo.SetupData.General.IsDebugging))
            {
                methods.Add(new MethodData(method));
            }

            return methods.ToArray();
        }

        /// <summary>
        /// Invokes a method and store results in report object
        /// </summary>
        /// <param name="methodName">name of method to invoke</param>
        /// <param name="param">parameters to assembly</param>
        /// <param name="isDataObjectMethod">indicates whether this should be invoked as Data Object code will access it. Default true.</param>
        /// <returns>report of executed method</returns>
        public override object Invoke(string methodName, object[] param, bool isDataObjectMethod = true)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Invoke " + methodName);
            }

            // SetupData may be null here, in which case debugging defaults to false.
            return GetService().Invoke(DataSource.Class, methodName, param, pageInfo.SetupData?.General.IsDebugging ?? false);
        }

        /// <summary>
        /// Invokes a method and store results in report object
        /// </summary>
        /// <param name="methodName">Name of the method to invoke</param>
        /// <param name="param">Parameters for the assembly</param>
        /// <returns>Report from the executed method</returns>
        public override object Invoke2(string methodName, params object[] param)
        {
            // Forwards with isDataObjectMethod set to false.
            return Invoke(methodName, param, false);
        }

        private static object lockObject1 = new object();
        /// <summary>
        /// Gets the compiled service for this data source method.
        /// </summary>
        /// <returns>AssemblyService object</returns>
        private AssemblyService GetService()
        {
            // Work around for double lock issue
            lock (lockObject1)
            {
                AssemblyService service;

                // The key holds only the assembly path, so every data source pointing at the same
                // file shares one service, whatever its class.
                string cacheKey = "AMED:" + DataSource.Assembly;

                if (CompiledServices.ContainsKey(cacheKey))
                {
                    service = (AssemblyService)CompiledServices[cacheKey];
                }
                else
                {
                    // Existence is checked only on a cache miss; a cached service keeps being
                    // returned even if the file later disappears.
                    if (!File.Exists(DataSource.Assembly))
                    {
                        throw new Exception("Error in AssemblyMethod.GetService: Assembly: " + DataSource.Assembly + " does not exist");
                    }
                    service = new AssemblyService(pageInfo, DataSource.Assembly);
                    CompiledServices.Add(cacheKey, service);
                }

                return service;
            }
        }

        private static Object lockObject2 = new Object();

        /// <summary>
        /// Unload any external domains
        /// </summary>
        public static void UnloadAppDomains()
        {
            // Work around for double lock issue
            lock (lockObject2)
            {
                // First, unload external assemblies that CompiledServices still has references to
                foreach (DictionaryEntry item in CompiledServices)
                {
                    // This is an exact type match, so instances of types derived from
                    // AssemblyService are not unloaded here.
                    if (item.Value.GetType() == typeof(AssemblyService))
                    {
                        ((AssemblyService)item.Value).UnloadAppDomain();
                    }
                }

                // Now, unload the AppDomains that CompiledServices has no references to
                foreach (var appDomain in GetAppDomains())
                {
                    AppDomain.Unload(appDomain);
                }
            }
        }

        /// <summary>
        /// Get a list of Iservice appdomains
        /// </summary>
        /// <returns>List of appDomains</returns>
        private static IList<AppDomain> GetAppDomains()
        {
            IList<AppDomain> appDomains = new List<AppDomain>();

            IntPtr enumHandle = IntPtr.Zero;
            mscoree.ICorRuntimeHost host = null;
            try
            {
                // Get a host object.
                host = (mscoree.ICorRuntimeHost)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("CB2F6723-AB3A-11D2-9C40-00C04FA30A3E")));
                host.EnumDomains(out enumHandle);
                object domain = null;
                while (true)
                {
                    host.NextDomain(enumHandle, out domain);
                    // NextDomain returns null once the enumeration is exhausted, which is the only
                    // way this loop ends.
                    if (domain == null) break;
                    AppDomain appDomain = (AppDomain)domain;

                    // Only domains whose friendly name starts with "wrAsm_" are collected; every
                    // other domain in the process is skipped and never unloaded.
                    if (appDomain.FriendlyName.StartsWith("wrAsm_"))
                    {
                        appDomains.Add((AppDomain)domain);
                    }
                }
                return appDomains;
            }
            catch 
            {
                return appDomains;
            }
            finally
            {
                // The host is released on every path, including after a failure.
                if (host != null)
                {
                    host.CloseEnum(enumHandle);
                    Marshal.ReleaseComObject(host);
                }
            }
        }
    }
}
