using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DordaVio
{
    /// <summary>
    /// Makes names for new items: a prefix followed by the lowest number from 1 that gives a name
    /// not already used.
    /// </summary>
    public static class NumberedNameGenerator
    {
        public static string Generate(string prefix, IEnumerable<string> existingNames)
        {
            if (prefix == null)
                throw new ArgumentNullException(nameof(prefix));

            var names = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            for (int number = 1; ; number++)
            {
                string name = prefix + number.ToString(CultureInfo.CurrentCulture);
                if (!names.Contains(name))
                    return name;
            }
        }
    }
}
