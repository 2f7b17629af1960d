/*
 * Declares an empty marker attribute with no members or settings.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class NoTrimAttribute : Attribute
    {
        public NoTrimAttribute()
        {
        }
    }
}
