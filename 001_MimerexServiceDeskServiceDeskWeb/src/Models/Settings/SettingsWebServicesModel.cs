/*
 * Edits the asset, custom apps and REST API service addresses and the OCR endpoint, key and start
 * date through an ISettingsService. The constructor loads all values at once, along with the
 * current user's admin status, the settings-hidden flag and IsAmActivated, so creating an instance
 * reads storage. Save writes back only when the user is an admin and settings are not hidden.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
    using System;

    public class SettingsWebServicesModel
    {
        public string AssetWebServiceUrl { get; set; }

        public string CustomAppsServiceUrl { get; set; }

        public string RestApiUrl { get; set; }

        public bool IsAdmin { get; set; }

        public bool SaaS_HideSettings { get; set; }

        public bool IsAmActivated { get; set; }

        public string OcrEndpointUrl { get; set; }
        public string OcrKey { get; set; }

        public CustomDateTimeModel OcrStartDate { get; set; }

        /// <summary>
        /// Each instance creates its own SettingsService, which both the constructor and Save use.
        /// </summary>
        private ISettingsService settingsService = new SettingsService();

        public SettingsWebServicesModel()
        {
            AssetWebServiceUrl = settingsService.GetAssetWebServiceUrl();
            CustomAppsServiceUrl = settingsService.GetCustomAppsWebServiceUrl();
            RestApiUrl = settingsService.GetRestApiUrl();

            OcrEndpointUrl = settingsService.GetOcrEndpointUrl();
            OcrKey = settingsService.GetOcrKey();
            var startDateInDb = settingsService.GetOcrStartDate();
            // With no stored start date, today's UTC date is offered.
            var startDate = startDateInDb ?? DateTime.UtcNow.Date;
            OcrStartDate = new CustomDateTimeModel(startDate, true, true) { NoTimezoneConversion = true };

            this.IsAdmin = PersonPrincipal.CurrentPerson.IsAdmin();
            this.SaaS_HideSettings = DbProperty.SaaS_HideSettings;

            this.IsAmActivated = ActivationHelper.IsAmActivated;
        }

        public void Save()
        {
            if (PersonPrincipal.CurrentPerson.IsAdmin() && !DbProperty.SaaS_HideSettings)
            {
                // The asset service URL is written only while IsAmActivated is true, and otherwise
                // the stored value stays as it is.
                if (ActivationHelper.IsAmActivated)
                {
                    settingsService.SetAssetWebServiceUrl(this.AssetWebServiceUrl);
                }
                settingsService.SetCustomAppsWebServiceUrl(this.CustomAppsServiceUrl);
                settingsService.SetRestApiUrl(this.RestApiUrl);
                settingsService.SetOcrEndpointUrl(this.OcrEndpointUrl);
                settingsService.SetOcrKey(OcrKey);
                // When there is no endpoint and no stored date, no date is written, so the default
                // date offered by the constructor is not saved by itself.
                if (!string.IsNullOrEmpty(OcrEndpointUrl) || settingsService.GetOcrStartDate() != null) // if the date was already set, continue updating, even if field was manually cleared out
                {
                    settingsService.SetOcrStartDate(OcrStartDate.Value);
                }
            }
        }
    }
}
