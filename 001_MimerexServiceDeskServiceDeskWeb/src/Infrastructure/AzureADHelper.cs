// Stand-in for the Microsoft Entra (Azure AD) sign-in settings, which the product takes from its maker's
// web service (GetAzureApplicationOptions). Here the application (client) id is the AzureApplicationId
// property, its secret the "AzureApplicationSecret" app setting of Web.config, and the tenant the one
// registered in AzureAdTenant (none: multi-tenant, "common"). Tokens come from Microsoft.Identity.Client.
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Identity.Client;
using Mimerex.API.Common;
using Mimerex.API.Context;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class AzureADHelper
    {
        private const string TenantCacheKey = "WA_AzureAdTenantId";
        private const string GraphScope = "https://graph.microsoft.com/.default";

        /// <summary>
        /// The registered tenant, or null when none is (multi-tenant sign-in). Cached until ClearCache.
        /// </summary>
        public static string GetTenantId()
        {
            var tenantId = CacheUtil.GetOrCreateCachedItem(TenantCacheKey, () =>
            {
                using (var scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<string>("SELECT AzureTenantId FROM AzureAdTenant ORDER BY id", transaction: scope.Transaction).FirstOrDefault() ?? string.Empty;
                }
            });
            return string.IsNullOrEmpty(tenantId) ? null : tenantId;
        }

        public static string GetClientId()
        {
            return DbProperty.AzureApplicationId;
        }

        /// <summary>
        /// Where Microsoft sign-in posts the id token and code back: Account/LoginMicrosoftEndpoint.
        /// </summary>
        public static string GetRedirectUri()
        {
            return (DbProperty.WebAppUrl ?? string.Empty).TrimEnd('/') + "/Account/LoginMicrosoftEndpoint";
        }

        /// <summary>
        /// Forgets the cached tenant, e.g. after the first user registration stored one.
        /// </summary>
        public static void ClearCache()
        {
            CacheUtil.RemoveItem(TenantCacheKey);
        }

        /// <summary>
        /// The confidential client of the application, for the registered tenant (else "common").
        /// </summary>
        public static IConfidentialClientApplication GetApp()
        {
            return ConfidentialClientApplicationBuilder.Create(GetClientId())
                .WithClientSecret(ConfigurationManager.AppSettings["AzureApplicationSecret"])
                .WithRedirectUri(GetRedirectUri())
                .WithTenantId(GetTenantId() ?? "common")
                .Build();
        }

        /// <summary>
        /// Gives the service library application tokens for Microsoft Graph (client credentials).
        /// </summary>
        public static IWebServiceAuthenticationProvider GetApiAuthProvider()
        {
            return new ApiAuthProvider();
        }

        private class ApiAuthProvider : IWebServiceAuthenticationProvider
        {
            public async Task<string> GetApplicationAccessTokenAsync(IWebServiceAuthenticationProvider.ApplicationType applicationType, CancellationToken cancellationToken)
            {
                if (GetTenantId() == null)
                {
                    throw new InvalidOperationException("No Microsoft Entra tenant is registered: application tokens need one.");
                }
                var result = await GetApp().AcquireTokenForClient(new[] { GraphScope }).ExecuteAsync(cancellationToken);
                return result.AccessToken;
            }
        }
    }
}
