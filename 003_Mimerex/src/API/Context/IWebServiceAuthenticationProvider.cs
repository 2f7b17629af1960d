using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.API.Context
{
    /// <summary>
    /// Gives the library the access tokens it calls web services (Microsoft Graph) with, on behalf
    /// of the application registered for the given part of the product.
    /// </summary>
    public interface IWebServiceAuthenticationProvider
    {
        public enum ApplicationType
        {
            ServiceDesk,
            AssetManagement
        }

        Task<string> GetApplicationAccessTokenAsync(ApplicationType applicationType, CancellationToken cancellationToken);
    }
}
