using System;

namespace Mimerex.API.SD.Exceptions
{
    /// <summary>
    /// Raised when section inheritance can't be set up (a section would inherit from its own subtree).
    /// </summary>
    public class InheritanceException : Exception
    {
        public InheritanceException(string message)
            : base(message)
        {
        }
    }
}
