using System;

namespace Mimerex.API.Common.Exceptions
{
    /// <summary>
    /// Raised when the person lacks the right that the operation needs; the message says which.
    /// </summary>
    public class MissingPermissionException : Exception
    {
        public MissingPermissionException(string message)
            : base(message)
        {
        }
    }
}
