// Stand-in for the maker's licence component (see ActivationKey.cs): module numbers of the licences.
namespace Mimerex.ActivationKey.Modules
{
    public enum enModules
    {
        // The numbers the web app checks for these modules.
        ServiceDesk = 1443,
        ServiceDeskCombinedLicense = 428,
        AssetManagement = 1253,
        // No number for this module appears in the code; it takes one no other module uses.
        SWLib = 5,
    }
}
