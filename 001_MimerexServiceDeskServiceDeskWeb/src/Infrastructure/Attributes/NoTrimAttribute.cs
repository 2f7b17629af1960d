/*
 * Marker attribute with no data; only its presence matters.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes
{
    public class NoTrimAttribute : Attribute
    {
        public NoTrimAttribute()
        {
        }
    }
}
