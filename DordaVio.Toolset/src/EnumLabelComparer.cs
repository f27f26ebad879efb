using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset;

/// <summary>
/// Orders enum values by their labels (<see cref="EnumLabelConverter.Format" />) in natural string order.
/// </summary>
/// <typeparam name="T">The enum type.</typeparam>
public sealed class EnumLabelComparer<T> : IComparer<T>, IComparer where T : struct, Enum
{
    /// <inheritdoc />
    public int Compare(object x, object y) => Compare((T)x, (T)y);

    /// <inheritdoc />
    public int Compare(T x, T y) => DordaVio.NaturalStringComparer.Instance.Compare(EnumLabelConverter.Format(x), EnumLabelConverter.Format(y));
}
