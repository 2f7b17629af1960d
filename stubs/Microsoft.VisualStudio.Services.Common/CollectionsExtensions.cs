// Stand-in for Microsoft.VisualStudio.Services.Common's collection extensions (Azure DevOps client
// libraries, not served here).
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Services.Common
{
    public static class CollectionsExtensions
    {
        /// <summary>Adds every item of values to the collection; returns the collection.</summary>
        public static TCollection AddRange<T, TCollection>(this TCollection collection, IEnumerable<T> values)
            where TCollection : ICollection<T>
        {
            if (values != null)
                foreach (var value in values)
                    collection.Add(value);
            return collection;
        }
    }
}
