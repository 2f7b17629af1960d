/*
 * Checks whether the Asset Management licence covers what is recorded in the database. It compares
 * activated computers first and other objects second, and fills the inherited Name, Consequence,
 * Retrieval and Type fields for display. Run loads the licence modules and returns Ok when there
 * is no Asset Management module. Otherwise it hands the first exceeded count to PrepareMessage,
 * which builds the error text and link.
 */
using System.Linq;
using Mimerex.ActivationKey.Modules;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    /// <summary>
    /// Kontrola licence pro AssetManagement. Licence není překročena.
    /// </summary>
    public class CheckAMLicenceSettings : CheckSettingsItem
    {
        public CheckAMLicenceSettings()
        {
            Consequence = "";
            Retrieval = "";
            Type = CheckSettingsType.Error;
        }

        public override CheckSettingsItem Run()
        {
            var actived = 0;
            var licence = 0;

            var licenseDetailModel = new LicenseDetailModel();
            // SingleOrDefault yields null when the module is absent and throws when more than one
            // module carries the Asset Management number.
            var amLicence = (AssetLicense) licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int) enModules.AssetManagement);

            if (amLicence != null)
            {
                actived = ActivationHelper.GetAmDbComputerCount();
                licence = amLicence.GetComputerCount();
            }
            else
            {
                Type = CheckSettingsType.Ok;
                return this;
            }

            // Other objects are checked only when computers are within the limit, so at most one
            // exceeded count is reported. For example, 120 activated against 100 licensed reports
            // computers and never queries other objects.
            if (actived > licence)
            {
                PrepareMessage(Localization.AMLicenceComputersExceeded, Localization.NumberOfComputers, Localization.RemoveExceededComputers, actived, licence);
            }
            else
            {
                actived = ActivationHelper.GetAmDbOtherObjectCount();
                licence = amLicence.GetOtherObjectCount();
                if (actived > licence)
                    PrepareMessage(Localization.AMLicenceOtherObjectsExceeded, Localization.NumberOfOtherObjectsExceeded, Localization.RemoveExceededObjects, actived, licence);
                else
                    Type = CheckSettingsType.Ok;
            }

            return this;
        }

        private void PrepareMessage(string name, string cause, string action, int actualCount, int licenceCount)
        {
            Name = name;
            Retrieval = action + "<br />" + string.Format(Localization.MoreInformationOn, "<a href='" + Help.GetUrl("mimerex-asset-management/implementation/exceeded-license") + "'>" + Localization.ExceededLicenceAM + "</a>");
            Type = CheckSettingsType.Error;
            // The cause resource receives the actual count as {0} and the licensed count as {1},
            // e.g. 120 and 100.
            Consequence = string.Format(cause, actualCount, licenceCount);
        }
    }
}
