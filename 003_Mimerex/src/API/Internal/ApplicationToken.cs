// Stand-in for the sign-in service (Microsoft Entra ID / Azure AD) and Microsoft Graph, which tell
// which application roles the application registration was granted. They can't be reached here:
// the application is reported as holding no role, so features that need one (such as importing
// profile photos) report the missing right.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mimerex.API.Context;

namespace Mimerex.API.Internal
{
    public static class ApplicationToken
    {
        /// <summary>
        /// The ids of the application roles granted to the application of the given part; none
        /// here.
        /// </summary>
        public static Task<IEnumerable<string>> GetAssignedApplicationRoleIdsAsync(IWebServiceAuthenticationProvider.ApplicationType applicationType, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(Enumerable.Empty<string>());
        }
    }
}
