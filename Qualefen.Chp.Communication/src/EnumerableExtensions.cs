using System;
using System.Collections.Generic;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// Index lookups over sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Finds the index of the first element that matches the predicate.
        /// </summary>
        /// <param name="source">The sequence to search.</param>
        /// <param name="predicate">The test applied to each element.</param>
        /// <returns>The zero-based index of the first match, or -1 if none matches.</returns>
        public static int Find<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            int index = 0;
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    return index;
                }
                ++index;
            }

            return -1;
        }
    }
}
