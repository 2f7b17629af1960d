/*
 * Compares the number of active ServiceDesk solvers stored in the database with the solver count
 * the licence allows. When the count is exceeded it reports an Error with the counts, the last
 * evaluation time and a link to the license page; otherwise it reports Ok. The allowed count comes
 * from the ServiceDesk module when its activation type is solver based, else from the combined
 * licence, and otherwise stays 0.
 */
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ActivationKey.Modules;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    /// <summary>
    /// Kontrola počtu solverů v ServiceDesk. V ServiceDesk není překročena licence.
    /// </summary>
    public class CheckSDSolversLicenceSettings : CheckSettingsItem
    {
        public CheckSDSolversLicenceSettings()
        {
            Name = Localization.SDSolverLicenceExceeded;
            Consequence = "";
            Retrieval = "";
            Type = CheckSettingsType.Error;
        }

        public override CheckSettingsItem Run()
        {
            var actived = DbProperty.ServiceDesk_SolverCount;
            var licence = 0;

            var licenseDetailModel = new LicenseDetailModel();
            var sdLicence = (ServiceDeskLicense)licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int)enModules.ServiceDesk);

            // Any other activation type, including user-based ones, falls through to the combined
            // licence. With neither licence, the limit stays 0 and a single active solver already
            // exceeds it.
            if (sdLicence != null && (sdLicence.GetActivationType() == ServiceDeskLicense.SDActivationTypes.OnlySolvers || sdLicence.GetActivationType() == ServiceDeskLicense.SDActivationTypes.SolversSubscription))
            {
                licence = sdLicence.GetObjectCount();
            }
            else
            {
                var combinedLicence = (ServiceDeskCombinedLicense)licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int)enModules.ServiceDeskCombinedLicense);
                if (combinedLicence != null)
                    licence = combinedLicence.GetSolverCount();
            }

            if (actived > licence)
            {
                var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
                Retrieval = Localization.ChangeUsersRights + "<br />" + string.Format(Localization.MoreInformationOn, "<a href='" + urlHelper.Content("~/License/Index") + "'>" + Localization.License + "</a>");
                Type = CheckSettingsType.Error;
                // NumberOfSolvers receives four arguments: active count, licensed count,
                // last-evaluation text and the update-in-progress suffix; the resource string
                // decides which of them appear. The timestamp comes from the user count update.
                Consequence = string.Format(Localization.NumberOfSolvers, actived, licence, string.Format(Localization.LastEvaluation, ActivationHelper.GetSdDbUserCountLastUpdate()), string.Format(", {0}", Localization.UpdateInProgress));
            }
            else
            {
                Type = CheckSettingsType.Ok;
            }

            return this;
        }
    }
}
