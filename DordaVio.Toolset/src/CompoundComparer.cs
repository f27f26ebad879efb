using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset;

/// <summary>
/// Compares by a list of comparers in order: the first one that tells the two items apart decides.
/// </summary>
/// <typeparam name="T">The type of the items compared.</typeparam>
public sealed class CompoundComparer<T> : IComparer<T>, IComparer
{
    private readonly IComparer<T>[] m_comparers;

    /// <summary>
    /// Initializes a new instance of the <see cref="CompoundComparer{T}" /> class.
    /// </summary>
    public CompoundComparer(IEnumerable<IComparer<T>> comparers)
    {
        if (comparers == null)
            throw new ArgumentNullException(nameof(comparers));

        m_comparers = comparers.ToArray();
    }

    /// <inheritdoc />
    public int Compare(object x, object y) => Compare((T)x, (T)y);

    /// <inheritdoc />
    public int Compare(T x, T y)
    {
        foreach (IComparer<T> comparer in m_comparers)
        {
            int result = comparer.Compare(x, y);
            if (result != 0)
                return result;
        }

        return 0;
    }
}
