/*
 * Gives each input name a unique output name that carries the modifier as a prefix or suffix, is
 * no longer than maxLength and is absent from existingNames. Each result goes into mappedNames and
 * is appended to existingNames, so later names in the same call, and later calls sharing the list,
 * avoid it. A clash or an overlong name is resolved by truncating and inserting "~n", counting n
 * up from 0 until a free name fits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Qualefen.Chp.Communication.Offload;

namespace DordaVio.Toolset.Offload
{
    internal static class NameMapper
    {
        /// <summary>
        /// Applies processing required to ensure unique names where the modifier is to be prepended or appended to the name
        /// </summary>
        internal static void MapNames(IEnumerable<string> namesToMap, IDictionary<string, string> mappedNames, IList<string> existingNames, int maxLength, string modifier, bool modifierIsPrefix)
        {
            if (modifierIsPrefix)
            {
                foreach (string inputName in namesToMap)
                {
                    // A name that already starts with the modifier keeps it as is, so the prefix
                    // is never doubled.
                    string nameToAttemptToMap = ((inputName.StartsWith(modifier, StringComparison.CurrentCulture)) ? inputName : modifier + inputName);
                    string mappedName = nameToAttemptToMap;
                    int mappedNameOriginalLength = nameToAttemptToMap.Length;
                    int numberOfIterationsFoundDuplicate = 0;

                    while (existingNames.Contains(mappedName) || (mappedName.Length > maxLength))
                    {
                        // This reserves room for "~" plus the counter's digits: 2 for counters 0
                        // to 9, and 3 from 10 because Log10 of 10 is 1.
                        int additionalPadding = (numberOfIterationsFoundDuplicate == 0) ? 2 : (int)Math.Log10(numberOfIterationsFoundDuplicate) + 2;
                        // For example, maxLength 8, prefix "P_" and name "LONGNAME" give
                        // "P_LONGNAME" (10 characters), cut to "P_LONG" plus "~0" to make
                        // "P_LONG~0".
                        mappedName = nameToAttemptToMap.Substring(0, Math.Min(mappedNameOriginalLength, maxLength - additionalPadding)) + "~" + numberOfIterationsFoundDuplicate.ToString(CultureInfo.InvariantCulture);
                        numberOfIterationsFoundDuplicate++;
                    }

                    // Each input name is a dictionary key, so IDictionary.Add rejects an input
                    // that is already mapped.
                    mappedNames.Add(inputName, mappedName);
                    existingNames.Add(mappedName);
                }
            }
            else
            {
                foreach (string inputName in namesToMap)
                {
                    string nameToAttemptToMap = ((inputName.EndsWith(modifier, StringComparison.CurrentCulture)) ? inputName : inputName + modifier);
                    string mappedName = nameToAttemptToMap;
                    int numberOfModifierCharacters = modifier.Length;
                    // The suffix branch truncates the bare input name and then appends the
                    // modifier after the "~n" tag, so the modifier always ends the name.
                    int mappedNameOriginalLength = inputName.Length;
                    int numberOfIterationsFoundDuplicate = 0;

                    while (existingNames.Contains(mappedName) || (mappedName.Length > maxLength))
                    {
                        int additionalPadding = (numberOfIterationsFoundDuplicate == 0) ? 2 : (int)Math.Log10(numberOfIterationsFoundDuplicate) + 2;
                        // For example, maxLength 8 and suffix "_S" with "ABCDEF_S" already taken
                        // give "ABCD" + "~0" + "_S" = "ABCD~0_S".
                        mappedName = inputName.Substring(0, Math.Min(mappedNameOriginalLength, maxLength - additionalPadding - numberOfModifierCharacters)) + "~" + numberOfIterationsFoundDuplicate.ToString(CultureInfo.InvariantCulture) + modifier;
                        numberOfIterationsFoundDuplicate++;
                    }

                    mappedNames.Add(inputName, mappedName);
                    existingNames.Add(mappedName);
                }
            }
        }
    }
}
