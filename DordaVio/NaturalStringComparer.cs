namespace DordaVio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Compares strings as a person reads them: runs of digits by their number ("Ch2" before
    /// "Ch10"), the rest by the current culture, ignoring case (<see cref="Instance"/>).
    /// </summary>
    public sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer(CompareOptions.IgnoreCase);

        /// <summary>
        /// The same order, but letters compare with their case (see <see cref="CaseSensitiveNaturalStringComparer"/>).
        /// </summary>
        public static readonly NaturalStringComparer CaseSensitiveInstance = new NaturalStringComparer(CompareOptions.None);

        private readonly CompareOptions m_compareOptions;

        private NaturalStringComparer(CompareOptions compareOptions)
        {
            m_compareOptions = compareOptions;
        }

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int startX = i, startY = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    string digitsX = x.Substring(startX, i - startX).TrimStart('0');
                    string digitsY = y.Substring(startY, j - startY).TrimStart('0');
                    int result = digitsX.Length != digitsY.Length
                        ? digitsX.Length.CompareTo(digitsY.Length)
                        : string.CompareOrdinal(digitsX, digitsY);
                    if (result != 0)
                        return result;
                }
                else
                {
                    int startX = i, startY = j;
                    while (i < x.Length && !char.IsDigit(x[i])) i++;
                    while (j < y.Length && !char.IsDigit(y[j])) j++;

                    int result = string.Compare(x.Substring(startX, i - startX), y.Substring(startY, j - startY),
                        CultureInfo.CurrentCulture, m_compareOptions);
                    if (result != 0)
                        return result;
                }
            }

            return (x.Length - i).CompareTo(y.Length - j);
        }
    }

    /// <summary>
    /// Compares strings in natural order (runs of digits by their number) with case taken into account.
    /// </summary>
    public static class CaseSensitiveNaturalStringComparer
    {
        public static readonly IComparer<string> Instance = NaturalStringComparer.CaseSensitiveInstance;
    }
}
