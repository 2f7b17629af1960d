using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Passes the requests on and hands the refresh_token of each token endpoint answer to the
    /// callback: MSAL does not give its refresh token out, but a delegated mailbox login stores it.
    /// </summary>
    public class RefreshTokenHandler : DelegatingHandler
    {
        private readonly Action<string> onRefreshToken;

        public RefreshTokenHandler(Action<string> onRefreshToken) : base(new HttpClientHandler())
        {
            this.onRefreshToken = onRefreshToken;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            var mediaType = response.Content?.Headers.ContentType?.MediaType;
            if (response.IsSuccessStatusCode && mediaType != null && mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                // Buffered, so MSAL still reads the whole answer afterwards.
                await response.Content.LoadIntoBufferAsync();
                var body = await response.Content.ReadAsStringAsync();
                try
                {
                    var refreshToken = (string)JObject.Parse(body)["refresh_token"];
                    if (!string.IsNullOrEmpty(refreshToken))
                    {
                        onRefreshToken(refreshToken);
                    }
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    // Not a JSON object (e.g. a metadata document array): nothing to read.
                }
            }
            return response;
        }
    }
}
