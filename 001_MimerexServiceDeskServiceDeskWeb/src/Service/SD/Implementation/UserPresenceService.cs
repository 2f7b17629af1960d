/*
 * Looks up users' presence through Microsoft Graph using an access token held for the current
 * person. Presence values sit in a map keyed by Azure object id, and the map is kept in the cache
 * under a fixed key. The map fills missing entries through GetUserPresenceApiCall, which runs the
 * async Graph request synchronously and turns any failure into null. The availability check uses
 * the same client factory and only tests whether a presence-scoped token exists.
 */
using System;
using System.Threading.Tasks;
using Mimerex.API.Common.Exceptions;
using Mimerex.API.Internal;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using static Mimerex.API.Common.DbProperty;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class UserPresenceService : IUserPresenceService
    {
        private const string UserPresenceCacheKey = "UserPresenceCache";
        private const string PresenceReadAllScope = "https://graph.microsoft.com/presence.read.all";
        private const string PermissionScopeUrl = "https://graph.microsoft.com/.default";

        /// <summary>
        /// Returns UserPresence field in the UserPresence class with information about user's presence
        /// </summary>
        /// <param name="azureAdObjectId">the Azure Id of the user</param>
        public UserPresence GetUserPresence(string azureAdObjectId)
        {
            // Gives null when the setting is off or no id is given, but an empty UserPresence when
            // Graph returned nothing, so callers can tell a disabled feature from a failed lookup.
            if (WebApp_ShowUsersPresence && !string.IsNullOrEmpty(azureAdObjectId))
            {
                var presence = CacheUtil.GetOrCreateCachedItem(UserPresenceCacheKey,
                        () => new LazyLoadMap<string, Presence>(GetUserPresenceApiCall))
                    .GetOrCreateValue(azureAdObjectId);

                return presence != null 
                    ? new UserPresence(azureAdObjectId, presence)
                    : new UserPresence();
            }

            return null;
        }

        /// <summary>
        /// Ensures settings for using the user presence API
        /// </summary>
        /// <returns>if presence check available</returns>
        public bool IsUserPresenceAvailable()
        {
            try
            {
                // A null client, from an empty token, counts as unavailable.
                return CreateGraphApiClient(PersonPrincipal.CurrentPersonId, PresenceReadAllScope) != null;
            }
            catch (UserTokenServiceError)
            {
                return false;
            }
        }
        
        
        private Presence GetUserPresenceApiCall(string azureObjectId)
        {
            try
            {
                // The person id is read on the calling thread and passed into the task. Blocking
                // on Result waits for Graph, and any exception, including one from a null client,
                // ends here as null.
                var personId = PersonPrincipal.CurrentPersonId;
                return Task.Run(() => GetUserPresenceAsync(azureObjectId, personId)).Result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<Presence> GetUserPresenceAsync(string azureObjectId, int personId)
        {
            // Uses the .default scope, unlike the availability check; a null client throws on use
            // and is caught by the caller.
            var graphClient = CreateGraphApiClient(personId, PermissionScopeUrl);
            return await graphClient.Users[azureObjectId].Presence.GetAsync();
        }
        
        private GraphServiceClient CreateGraphApiClient(int personId, string scope)
        {
            try
            {
                // Errors of type UserTokenServiceError become null; other exceptions still
                // propagate.
                var accessToken = UserToken.GetToken(personId, scope);
                if (string.IsNullOrEmpty(accessToken))
                {
                    return null;
                }

                var authProvider = new BaseBearerTokenAuthenticationProvider(new TokenProvider(accessToken));
                var hdClient = new GraphServiceClient(authProvider);
                return hdClient;
            }
            catch (UserTokenServiceError)
            {
                return null;
            }
        }
    }

    
}
