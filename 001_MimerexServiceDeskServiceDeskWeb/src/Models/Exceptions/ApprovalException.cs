using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    /// <summary>
    /// An approval that can't be made (no approval step waits for the person).
    /// </summary>
    public class ApprovalException : Exception
    {
        public ApprovalException(string message) : base(message)
        {
        }
    }
}
