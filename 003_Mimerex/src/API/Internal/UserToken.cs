// Stand-in for the sign-in service (Microsoft Entra ID / Azure AD) that issues access tokens on
// behalf of users. That service can't be reached here: an authorization code can't be redeemed
// and no token is held for any user, so GetToken raises UserTokenServiceError, which callers
// treat as "no token" (no presence, no file picker). It keeps to the members callers use.
using Mimerex.API.Common.Exceptions;

namespace Mimerex.API.Internal
{
    public static class UserToken
    {
        /// <summary>
        /// The access token of the user for the scope. Always UserTokenServiceError here: no token
        /// is held, as no authorization code could be redeemed.
        /// </summary>
        public static string GetToken(int personId, string scope)
        {
            throw new UserTokenServiceError("No access token is held for person " + personId + " (scope " + scope + "): the sign-in service is not available.");
        }

        /// <summary>
        /// Would exchange the code that the sign-in service returned for the user's tokens; the
        /// service is not available, so no token is kept and later GetToken calls raise
        /// UserTokenServiceError.
        /// </summary>
        public static void RedeemAuthorizationCode(int personId, string code, string redirectUri)
        {
        }
    }
}
