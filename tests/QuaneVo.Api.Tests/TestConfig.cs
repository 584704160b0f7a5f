using System;
using System.IO;
using QuaneVo.Api.Common;
using Xunit;

// A PageInfo belongs to the thread that made it, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneVo.Api.Tests
{
    /// <summary>
    /// The sample configuration (config/ of the repository) in a fresh application folder, loaded as a
    /// host without a web request loads it (PageInfo.LoadFromApi with the application folder).
    /// </summary>
    internal static class TestConfig
    {
        /// <summary>
        /// Mono reads App.config when DbProviderFactories or a setting is first asked; once a web service
        /// description has been read (the web-service store tests), it no longer finds App.config. The
        /// providers and the settings that the library keeps in static fields are read first.
        /// </summary>
        static TestConfig()
        {
            System.Data.Common.DbProviderFactories.GetFactoryClasses();
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SystemConfiguration).TypeHandle);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(AuditTransactionType).TypeHandle);
        }

        /// <summary>The repository's root folder.</summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "QuaneVo.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        /// <summary>Copies config/ into a new temporary application folder and returns its path.</summary>
        public static string NewAppFolder()
        {
            string source = Path.Combine(RepoRoot, "config");
            string target = Path.Combine(Path.GetTempPath(), "quanevo-test-" + Guid.NewGuid().ToString("N"));
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dir.Replace(source, target));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(source, target));
            }
            return target;
        }

        /// <summary>Loads a configuration file of the application folder into a new PageInfo.</summary>
        public static PageInfo Load(string appPath = null, string configFn = "QuaneVo.xml")
        {
            PageInfoCache.Clear();
            var pageInfo = new PageInfo();
            pageInfo.LoadFromApi(SetupData.SetupPath.Config, appPath ?? NewAppFolder(), configFn, null, null);
            return pageInfo;
        }
    }
}
