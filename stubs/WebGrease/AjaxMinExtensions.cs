// Stand-in for the extension methods of Microsoft.Ajax.Utilities (in WebGrease / AjaxMin, not served here).
using System;
using System.Collections.Generic;

namespace Microsoft.Ajax.Utilities
{
    public static class AjaxMinExtensions
    {
        /// <summary>Runs action on each item of the sequence, in order.</summary>
        public static void ForEach<TObject>(this IEnumerable<TObject> sequence, Action<TObject> action)
        {
            if (sequence == null || action == null) return;
            foreach (var item in sequence)
                action(item);
        }
    }
}
