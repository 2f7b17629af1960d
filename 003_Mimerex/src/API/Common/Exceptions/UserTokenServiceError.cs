using System;

namespace Mimerex.API.Common.Exceptions
{
    /// <summary>
    /// Raised when no access token can be had for the user (he never signed in with the sign-in
    /// service, or his stored token can no longer be redeemed).
    /// </summary>
    public class UserTokenServiceError : Exception
    {
        public UserTokenServiceError(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
