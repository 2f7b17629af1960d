using System;

namespace Mimerex.API.SD.Exceptions
{
    /// <summary>
    /// Raised when a ticket is resolved with a back date that its process doesn't allow.
    /// </summary>
    public class BackResolveException : Exception
    {
        public BackResolveException(string message)
            : base(message)
        {
        }
    }
}
