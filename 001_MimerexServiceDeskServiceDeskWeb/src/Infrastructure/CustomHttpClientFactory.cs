using System.Net.Http;
using Microsoft.Identity.Client;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Gives MSAL one HttpClient that sends its requests through the given handler (for instance a
    /// RefreshTokenHandler, which reads the refresh token that MSAL keeps to itself).
    /// </summary>
    public class CustomHttpClientFactory : IMsalHttpClientFactory
    {
        private readonly HttpClient httpClient;

        public CustomHttpClientFactory(HttpMessageHandler handler)
        {
            httpClient = new HttpClient(handler);
        }

        public HttpClient GetHttpClient()
        {
            return httpClient;
        }
    }
}
