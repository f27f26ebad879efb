namespace DordaVio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Compares strings as a person reads them: runs of digits by their number ("Ch2" before
    /// "Ch10"), the rest by the current culture, ignoring case.
    /// </summary>
    public sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

        private NaturalStringComparer()
        {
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
                        CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                    if (result != 0)
                        return result;
                }
            }

            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
