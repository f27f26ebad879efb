using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.DataSets
{
    /// <summary>
    /// Defines a set of utility methods extending the <see cref="IEnumerable{T}"/>
    /// interface for <see cref="IByteCompile"/>-based types.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public static class EnumerableOfIByteCompileExtensions
    {
        /// <summary>
        /// Gets the length of the serialized representation of a collection of
        /// <see cref="IByteCompile"/>-based objects.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the items. This must extend <see cref="IByteCompile"/>.
        /// </typeparam>
        /// <param name="items">
        /// The items to be measured.
        /// </param>
        /// <returns>
        /// The length of the serialized representation of the items.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static long GetCompilationLengthOfItems<T>(this IEnumerable<T> items) where T : IByteCompile
        {
            // Sum of each item's compiled length. An empty sequence gives 0. A null sequence is
            // not checked, so the foreach throws NullReferenceException.
            long length = 0;
            foreach (T item in items)
            {
                IByteCompile byteCompile = item;
                length += byteCompile.GetCompiledLength();
            }

            return length;
        }
    }
}
