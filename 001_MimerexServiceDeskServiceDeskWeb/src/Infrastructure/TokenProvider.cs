/*
 * Hands a fixed bearer token to Kiota-based clients: the token given to the constructor is
 * returned for every request URI, and the context and cancellation arguments are ignored.
 */
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class TokenProvider : IAccessTokenProvider
    {
        private readonly string token;

        public TokenProvider(string token)
        {
            this.token = token;
        }
        public AllowedHostsValidator AllowedHostsValidator { get; }

        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(token);
        }
    }
}
