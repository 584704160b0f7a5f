/*
 * Loads a named assembly into its own AppDomain and forwards method lookups and invocations to a
 * worker proxy living in that domain. Each public call first makes sure the domain is current, and
 * rebuilds it when none exists, the debugging flag has changed, or the assembly file's write time
 * differs from the one recorded. After the call, the domain is unloaded again unless service
 * caching is enabled, so without caching every call builds and discards its own domain. The lock
 * is static, so creating and unloading domains is serialized across all instances.
 */
using System;
using System.IO;
using QuaneVo.Api.Common;
using QuaneVo.AssemblyInterface;

namespace QuaneVo.Api.Data
{
	internal class AssemblyService
	{
		public const string AppDomainPrefix = "wrAsm_";

		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
		/// <summary>
		/// Static, so it is shared by every instance, not just this one.
		/// </summary>
		private static object lockObject = new object();

		private string assemblyName;
		private AppDomain appDomain;
		private bool isDebugging;
		private IAssemblyInterfaceWorker worker = null;
		private bool isCacheServices;

		/// <summary>
		/// Write time of the assembly file when the current domain was built; a different time on
		/// disk forces a rebuild.
		/// </summary>
		private DateTime lastWriteTime = DateTime.MinValue;

		public AssemblyService(PageInfo pageInfo, string assemblyName)
		{
			this.assemblyName = assemblyName;
			isCacheServices = pageInfo.SetupData.General.IsCacheServices;
		}

		private void CreateAppDomain(bool isDebugging)
		{
			lock (lockObject)
			{
				//No instance of AppDomain was created or the dll has changed.
				if (appDomain == null || isDebugging != this.isDebugging || File.GetLastWriteTime(assemblyName) != lastWriteTime)
				{
					// The old domain must go first, or it would stay loaded alongside the new one.
					UnloadAppDomain();
					this.isDebugging = isDebugging;
					lastWriteTime = File.GetLastWriteTime(assemblyName);

					var appSetup = new AppDomainSetup();

					appSetup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
					appSetup.PrivateBinPath = AppDomain.CurrentDomain.RelativeSearchPath;
					appSetup.DisallowBindingRedirects = false;
					appSetup.DisallowCodeDownload = true;
					appSetup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
					// With shadow copying the domain loads copies, so the assembly file on disk
					// can be replaced while it is in use.
					appSetup.ShadowCopyFiles = "true";
					appSetup.ShadowCopyDirectories = appSetup.PrivateBinPath;

					appDomain = AppDomain.CreateDomain(AppDomainPrefix + assemblyName + Common.Utilities.GetGuid(), null, appSetup);
					appDomain.InitializeLifetimeService();

					// The returned object is a proxy, so calls on worker run inside the new
					// domain.
					worker = (IAssemblyInterfaceWorker)appDomain.CreateInstanceAndUnwrap("QuaneVoAsmi", "QuaneVo.AssemblyInterface.AssemblyInterfaceWorker");
					worker.Initialize(assemblyName, this.isDebugging);
				} 
			}
		}

		/// <summary>
		/// Unload the AppDomain
		/// </summary>
		public void UnloadAppDomain()
		{
			lock (lockObject)
			{
				if (appDomain != null)
				{
					try
					{
						AppDomain.Unload(appDomain);
					}
					catch (Exception ex)
					{
						// An unload failure is only logged; appDomain is still cleared below, so
						// the next call builds a fresh domain.
						logger.Error(ex);
					}
					appDomain = null;
				} 
			}
		}

		public Method GetMethod(string className, string methodName, bool isDebugging)
		{
			try
			{
				CreateAppDomain(isDebugging);
				return worker.GetMethod(className, methodName);
			}
			finally
			{
				// This runs in finally, so the domain is also dropped when the worker call throws.
				if (!isCacheServices)
				{
					UnloadAppDomain();
				}
			}

		}
		public Method[] GetMethods(string className, bool isDebugging)
		{
			try
			{
				CreateAppDomain(isDebugging);
				return worker.GetMethods(className);
			}
			finally
			{
				if (!isCacheServices)
				{
					UnloadAppDomain();
				}
			}
		}

		public object Invoke(string className, string methodName, object[] param, bool isDebugging)
		{
			try
			{
				CreateAppDomain(isDebugging);
				return worker.Invoke(className, methodName, param);
			}
			finally
			{
				if (!isCacheServices)
				{
					UnloadAppDomain();
				}
			}
		}
	}
}
