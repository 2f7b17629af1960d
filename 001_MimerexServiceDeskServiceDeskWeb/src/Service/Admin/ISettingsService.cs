/*
 * Declares a getter and a setter for each of three web service URLs: asset, service desk and
 * custom apps, each read and written as a plain string.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin
{
    public interface ISettingsService
    {
        string GetAssetWebServiceUrl();
        string GetServiceDeskWebServiceUrl();
        string GetCustomAppsWebServiceUrl();
        void SetAssetWebServiceUrl(string amWsUrl);
        void SetServiceDeskWebServiceUrl(string sdWsUrl);
        void SetCustomAppsWebServiceUrl(string caWsUrl);
    }
}
