using System;

namespace Mimerex.API.Utils
{
    /// <summary>
    /// Marks a property of an entity that is no column of its table: the library's mapping and
    /// SQL building skip it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class IgnoreAttribute : Attribute
    {
    }
}
