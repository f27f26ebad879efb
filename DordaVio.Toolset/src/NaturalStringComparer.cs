using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset;

/// <summary>
/// Compares two strings according to the culture-sensitive rules of <see cref="StringComparer.CurrentCulture" />,
/// and treats sequences of numeric digits as whole numbers instead of digits. This mean that, for example, 
/// "File2.txt" will sort before "File10.txt".
/// </summary>
/// <typeparam name="T">The object to extract the comparison value from.</typeparam>
/// <seealso cref="DordaVio.NaturalStringComparer" />
public sealed class NaturalStringComparer<T> : IComparer<T>, IComparer where T : class
{
    private readonly Func<T, string> m_extractor;
    private bool m_isAscendingOrder;

    /// <summary>
    /// Initializes a new instance of the <see cref="NaturalStringComparer{T}" /> class.
    /// </summary>
    public NaturalStringComparer(Func<T, string> extractor) : this(extractor, true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NaturalStringComparer{T}" /> class.
    /// </summary>
    public NaturalStringComparer(Func<T, string> extractor, bool isAscendingOrder)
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
        // Null items sort after all non-null items in ascending order.
        if (x == null)
        {
            if (y == null)
                sortValue = 0;
            else
                sortValue = 1;
        }
        else if (y == null)
        {
            sortValue = -1;
        }
        else
            sortValue = DordaVio.NaturalStringComparer.Instance.Compare(m_extractor(x), m_extractor(y));

        // Negating the result reverses the order, which also moves null items to the front when
        // descending.
        return m_isAscendingOrder ? sortValue : -sortValue;
    }
}
