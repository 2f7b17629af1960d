/*
 * LINQ-style helpers: joining projected items into delimited text, running a callback until it
 * returns false, finding the index of the first match, and a lazy distinct-by-key filter. The
 * first three treat a null source or delegate as a soft case instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class EnumerableExtensions
    {
        public static string Reduce<TSource>(this IEnumerable<TSource> source, string delimiter, Func<TSource, string> func)
        {
            // A null source or func gives null and an empty source gives the empty string; items
            // 1, 2, 3 with delimiter ", " and x => x.ToString() give "1, 2, 3".
            if (func == null || source == null)
            {
                return null;
            }

            var texts = source.Select(func);

            if (texts.Count() < 1)
            {
                return string.Empty;
            }

            var result = texts.Aggregate((sequence, next) => (sequence + delimiter + next));

            return result;
        }

        /// <summary>
        /// Calls func on items in order and stops at the first false; the input sequence itself is
        /// returned, so only func's side effects matter.
        /// </summary>
        public static IEnumerable<TSource> Map<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> func)
        {
            if (func == null || source == null)
            {
                return source;
            }

            foreach (var item in source)
            {
                bool result = func(item);

                if (!result)
                {
                    break;
                }
            }

            return source;
        }

        /// <summary>
        /// Zero-based position of the first item satisfying func; -1 when none does or either
        /// argument is null.
        /// </summary>
        public static int IndexOf<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> func)
        {
            if (func == null || source == null)
            {
                return -1;
            }

            int Index = 0;

            foreach (var item in source)
            {
                bool result = func(item);

                if (result)
                {
                    return Index;
                }

                ++Index;
            }

            return -1;
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                // HashSet.Add returns false for a key already seen, so only the first element per
                // key is yielded; nothing runs until the result is enumerated.
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
