// Stand-in for Microsoft.Exchange.WebServices.Data.PropertyException (EWS Managed API, not served here),
// the error raised for a property that can't be used.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class PropertyException : Exception
    {
        public PropertyException(string message) : base(message)
        {
        }
    }
}
