// Stand-in for the maker's licence component (see ActivationKey.cs): the error of a key that cannot be loaded.
using System;

namespace Mimerex.ActivationKey
{
    public class ActivationKeyException : Exception
    {
        public ActivationKeyException(string message)
            : base(message)
        {
        }
    }
}
