using System;

namespace Mimerex.API.SD.Exceptions
{
    /// <summary>
    /// Raised when a ticket's state or solver can't change because an approval is running on it.
    /// </summary>
    public class ApprovalInProgressException : Exception
    {
        public ApprovalInProgressException(string message)
            : base(message)
        {
        }
    }
}
