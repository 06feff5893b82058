// Stand-in for Syncfusion's licence registration (Syncfusion.Licensing): the stand-ins need no licence, so it checks and stores nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
