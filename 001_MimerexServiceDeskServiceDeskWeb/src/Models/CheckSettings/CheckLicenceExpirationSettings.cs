/*
 * Warns about licences that have expired or will expire within 30 days, for the Asset Management,
 * ServiceDesk, combined ServiceDesk and SWLib modules. Run first looks for an expired module in
 * that fixed order and reports only the first one found, as an Error. Only when none has expired
 * does it test every module against the 30-day window, appending one line per module to
 * ProductsExpiration. All decisions go through GetDaysLeft, which turns a missing module or a
 * missing expiration date into double.MaxValue, so it falls outside both ranges. The report
 * methods read HttpContext.Current, so Run needs an active web request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ActivationKey.Modules;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    public class CheckLicenceExpirationSettings : CheckSettingsItem
    {
        /// <summary>
        /// Holds one formatted line per module nearing expiry; Run only appends to it.
        /// </summary>
        public List<string> ProductsExpiration { get; set; }

        public CheckLicenceExpirationSettings()
        {
            ProductsExpiration = new List<string>();
            Name = Localization.LicenceWillExpireSoon;
            Consequence = "";
            Retrieval = "";
            Type = CheckSettingsType.Warning;
        }

        public override CheckSettingsItem Run()
        {
            var licenseDetailModel = new LicenseDetailModel();

            var assLic = (AssetLicense)licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int)enModules.AssetManagement);
            var sdLic = (ServiceDeskLicense)licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int)enModules.ServiceDesk);
            var sdCombinedLic = (ServiceDeskCombinedLicense)licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int)enModules.ServiceDeskCombinedLicense);
            var swlibLic = (SWLibLicense)licenseDetailModel.Modules.SingleOrDefault(x => x.GetModuleNo() == (int)enModules.SWLib);

            //resetovat stav
            Type = CheckSettingsType.Ok;

            // The else-if chain stops at the first expired module, so two expired products give
            // one Error that names only the earlier one in this order.
            if (Expired(assLic))
                ReportExpired(assLic);
            else if (Expired(sdLic))
                ReportExpired(sdLic);
            else if (Expired(sdCombinedLic))
                ReportExpired(sdCombinedLic);
            else if (Expired(swlibLic))
                ReportExpired(swlibLic);
            else
            {
                // kontrola aproximace skoceni platnosti
                double days = double.MaxValue;
                // These are separate ifs, so every module inside the window is listed; days is
                // overwritten by each call.
                if (ApproachingExpiration(assLic, out days))
                    ReportApproachingExpiration(assLic, days);
                if (ApproachingExpiration(sdLic, out days))
                    ReportApproachingExpiration(sdLic, days);
                if (ApproachingExpiration(sdCombinedLic, out days))
                    ReportApproachingExpiration(sdCombinedLic, days);
                if (ApproachingExpiration(swlibLic, out days))
                    ReportApproachingExpiration(swlibLic, days);
            }

            return this;
        }

        private bool Expired(LicenseModule lic)
        {
            if (lic == null)
                return false;

            var days = GetDaysLeft(lic);
            // Zero counts as expired, so a licence whose expiration date is today is reported as
            // expired, not as approaching.
            return days <= 0;
        }

        private bool ApproachingExpiration(LicenseModule lic, out double daysLeft)
        {
            daysLeft = GetDaysLeft(lic);
            if (lic == null)
                return false;

            // The window is (0, 30] days: 30 days left warns, 31 does not, and 0 has already gone
            // to the expired branch.
            return daysLeft <= 30 && daysLeft > 0;
        }

        private double GetDaysLeft(LicenseModule lic)
        {
            double days = double.MaxValue;
            if (lic != null)
            {
                var dt = lic.GetExpirationDate();
                // Subtracts today's date at midnight from the stored date, so a date 10 days ahead
                // gives 10; any time part of the expiration date shows up as a fraction.
                days = dt != null ? (dt.Value - DateTime.Now.Date).TotalDays : days;
            }

            return days;
        }

        private void ReportExpired(LicenseModule lic)
        {
            if (lic == null)
                return;

            var productName = GetModuleName(lic);

            var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            // UrlHelper.Content resolves the application-relative path of the key entry page into
            // the link placed in the message.
            Retrieval = string.Format(Localization.CheckYourEmailForLicenceKey, urlHelper.Content("~/License/EnterKey"));
            Consequence = Localization.AfterExpirationCannotUse;

            Type = CheckSettingsType.Error;
            Name = string.Format(Localization.ProductExpired, productName);
        }

        private void ReportApproachingExpiration(LicenseModule lic, double daysLeft)
        {
            if (lic == null)
                return;

            var productName = GetModuleName(lic);
            // Only the first approaching module builds the Retrieval link; later modules keep it.
            if (string.IsNullOrEmpty(Retrieval))
            {
                var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
                Retrieval = string.Format(Localization.CheckYourEmailForLicenceKey, urlHelper.Content("~/License/EnterKey"));
            }

            ProductsExpiration.Add(string.Format(Localization.ModuleExpirationDaysLeft, productName, daysLeft));
            Consequence = Localization.AfterExpirationWillCannotUse;

            // Seven days or fewer escalates to Error. For example, 5 days on ServiceDesk and 20 on
            // Asset Management ends as Error, because SetType never downgrades an Error to
            // Warning.
            if (daysLeft <= 7)
            {
                SetType(CheckSettingsType.Error);
                return;
            }

            SetType(CheckSettingsType.Warning);
        }

        private void SetType(CheckSettingsType type)
        {
            // pokud byla jiz nastavena chyba nema smysl menit ji na warning
            if (Type == CheckSettingsType.Error)
                return;

            Type = type;
        }

        private string GetModuleName(LicenseModule lic)
        {
            string productName;
            switch (lic.GetModuleNo())
            {
                case (int)enModules.AssetManagement:
                    productName = Localization.MIMEREX + " " + Localization.AssetManagement;
                    break;
                case (int)enModules.ServiceDesk:
                case (int)enModules.ServiceDeskCombinedLicense:
                    productName = Localization.MIMEREX + " " + Localization.ServiceDesk;
                    break;
                case (int)enModules.SWLib:
                    productName = Localization.MIMEREX + " " + Localization.SwLib2;
                    break;
                default:
                    // Reached only for module numbers outside the four handled above; Run passes
                    // only those four.
                    throw new ArgumentException("Neznámá licence");
            }

            return productName;
        }
    }
}
