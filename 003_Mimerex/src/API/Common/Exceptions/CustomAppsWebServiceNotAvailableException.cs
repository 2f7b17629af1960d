using System;

namespace Mimerex.API.Common.Exceptions
{
    /// <summary>
    /// Raised when the custom applications web service (property CustomAppsWebService.Url) is not
    /// set, can't be reached or fails.
    /// </summary>
    public class CustomAppsWebServiceNotAvailableException : Exception
    {
        public CustomAppsWebServiceNotAvailableException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
