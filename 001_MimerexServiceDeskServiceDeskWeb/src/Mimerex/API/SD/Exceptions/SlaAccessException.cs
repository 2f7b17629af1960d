using System;

namespace Mimerex.API.SD.Exceptions
{
    /// <summary>
    /// Raised when the requester has no SLA for the ticket's section.
    /// </summary>
    public class SlaAccessException : Exception
    {
        public SlaAccessException(string message)
            : base(message)
        {
        }
    }
}
