using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset;

/// <summary>
/// Compares objects by an integer taken from each, ascending or descending.
/// </summary>
/// <typeparam name="T">The object to extract the comparison value from.</typeparam>
public sealed class IntegerComparer<T> : IComparer<T>, IComparer where T : class
{
    private readonly Func<T, int> m_extractor;
    private readonly bool m_isAscendingOrder;

    /// <summary>
    /// Initializes a new instance of the <see cref="IntegerComparer{T}" /> class.
    /// </summary>
    public IntegerComparer(Func<T, int> extractor, bool isAscendingOrder)
    {
        if (extractor == null)
            throw new ArgumentNullException(nameof(extractor));

        m_extractor = extractor;
        m_isAscendingOrder = isAscendingOrder;
    }

    /// <inheritdoc />
    public int Compare(object x, object y) => Compare(x as T, y as T);

    /// <inheritdoc />
    public int Compare(T x, T y)
    {
        int sortValue;
        // Null items sort after all non-null items in ascending order, as NaturalStringComparer{T} does.
        if (x == null)
            sortValue = y == null ? 0 : 1;
        else if (y == null)
            sortValue = -1;
        else
            sortValue = m_extractor(x).CompareTo(m_extractor(y));

        return m_isAscendingOrder ? sortValue : -sortValue;
    }
}
