/*
 * Issues delegated tokens so the file picker can reach SharePoint, OneDrive and Microsoft Graph
 * for the signed-in person. A stored user token for the person's id is exchanged on-behalf-of,
 * through AzureADHelper's app, for a token scoped to the target resource. The SharePoint root site
 * URL is read from Graph's sites/root and cached under one key. Failures are caught, giving null
 * from the JSON action and an empty string from the other methods.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class FilePickerController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
    {
        public FilePickerController() : base(string.Empty, AppIds.SD)
        {
        }

        [HttpGet, Authorize]
        public async Task<JsonResult> GetSharepointAccessData(string resource)
        {
            try
            {
                var userToken = GetUserToken();
                // Without a stored user token, the action returns null instead of JSON.
                if (string.IsNullOrEmpty(userToken))
                    return null;

                var siteUrl = await GetSharepointUrlAsync();
                // The OneDrive host comes from inserting "-my" before ".sharepoint", so
                // tenant.sharepoint.com becomes tenant-my.sharepoint.com.
                var onedriveUrl = siteUrl.Replace(".sharepoint", "-my.sharepoint");
                // Any other requested resource is replaced by the site URL, so tokens are only
                // issued for these two hosts.
                if (!(resource == siteUrl || resource == onedriveUrl))
                    resource = siteUrl;

                var scopes = new string[] { resource + "/.default" };
                var result = await AzureADHelper.GetApp().AcquireTokenOnBehalfOf(scopes, new UserAssertion(userToken)).ExecuteAsync();
                return Json(new { AccessToken = result.AccessToken, SiteUrl = siteUrl }, JsonRequestBehavior.AllowGet);
            }
            catch
            {
                return null;
            }
        }

        [HttpGet, Authorize]
        public string GetGraphApiToken()
        {
            try 
            {
                return GetGraphApiToken(GetUserToken());
            }
            catch
            {
                return string.Empty;
            }
        }

        private string GetGraphApiToken(string userToken)
        {
            if (string.IsNullOrEmpty(userToken))
                return string.Empty;

            var scopes = new string[] { "https://graph.microsoft.com/.default" };
            // The token request is started asynchronously, and Result below blocks until it
            // completes.
            var result = AzureADHelper.GetApp().AcquireTokenOnBehalfOf(scopes, new UserAssertion(userToken)).ExecuteAsync();
            return result.Result.AccessToken;
        }

        private string GetUserToken()
        {
            // The token is found by the current person's id and this app's client-id /.default
            // scope, and it becomes the assertion for the exchange.
            return API.Internal.UserToken.GetToken(
                PersonPrincipal.Current.LocalIdentity.Details.iPersonId,
                AzureADHelper.GetClientId() + "/.default");
        }

        private async Task<string> GetSharepointUrlAsync()
        {
            try
            {
                // A single key serves every user, so one site URL is shared across requests.
                var urlCacheKey = $"WebApp.SharepointUrl";
                if (API.Utils.CacheUtil.TryGetFromCache(urlCacheKey, out string siteUrl))
                    return siteUrl;

                var token = GetGraphApiToken(GetUserToken());
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("Authorization", token);
                    var response = await httpClient.GetAsync("https://graph.microsoft.com/v1.0/sites/root");
                    var content = await response.Content.ReadAsStringAsync();

                    JObject joSite = JObject.Parse(content);
                    // A response without webUrl throws, and the catch then yields an empty string.
                    siteUrl = joSite["webUrl"].ToObject<string>();
                    // The URL is stored with lifetime argument 5, so later calls skip the Graph
                    // request.
                    API.Utils.CacheUtil.UpdateOrCreateItem(urlCacheKey, siteUrl, 5);
                    return siteUrl;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
