using System;
using System.Collections;

namespace DordaVio.Toolset.Extensions
{
    /// <summary>
    /// Helpers for the non-generic collections WPF hands out (item and child collections).
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Determines whether a sequence holds any element.
        /// </summary>
        public static bool Any(this IEnumerable source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            IEnumerator enumerator = source.GetEnumerator();
            try
            {
                return enumerator.MoveNext();
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }
    }
}
