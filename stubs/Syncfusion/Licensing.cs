// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.Licensing):
// the library this replaces needed a licence key; the replacement, handing its work on to NPOI, needs none.
namespace Syncfusion.Licensing
{
    /// <summary>
    /// Takes the licence key the code registers at start-up. The NPOI-based replacement has no licence to check.
    /// </summary>
    public static class SyncfusionLicenseProvider
    {
        /// <summary>
        /// Accepts the key and does nothing with it: no licence applies to this replacement.
        /// </summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
