using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;

namespace Mimerex.API.SD.Exceptions
{
    /// <summary>
    /// A validation that fails while an operation runs (the ticket changed under the user);
    /// handlers show it as a page-level message, and catch it before ValidationException.
    /// </summary>
    public class ValidationInExecuteException : ValidationException
    {
        public ValidationInExecuteException(string message)
            : base(message)
        {
        }
    }
}
