/*
 * Converts between integer sample rates and their display text. Lists of rates become
 * RateViewModel sequences, optionally with an Off or None entry first and a ChannelMaximum entry
 * last. Single rates get Hz or kHz text, and text is parsed back to an integer. Overloads chain
 * toward the four-argument ConvertRatesToRateViewModels, and the text variants project its Text
 * values. Parsing looks for the same resource suffixes that formatting writes, compared in the
 * current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ViewModels
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class RatesText
    {
        /// <summary>
        /// Marked as a compile error, so callers must choose between Off and None explicitly; the
        /// body forwards false, which would give Off.
        /// </summary>
        [Obsolete("Specify whether to use 'Off' or 'None'", true)]
        public static IEnumerable<string> ConvertRatesToText(IEnumerable<int> rawRates, bool includeRateOff)
        {
            return ConvertRatesToText(rawRates, includeRateOff, false);
        }

        public static IEnumerable<string> ConvertRatesToText(IEnumerable<int> rawRates, bool includeRateOff, bool useNoneRatherThanOff)
        {
            return ConvertRatesToText(rawRates, includeRateOff, useNoneRatherThanOff, false);
        }

        public static IEnumerable<string> ConvertRatesToText(IEnumerable<int> rawRates, bool includeRateOff, bool useNoneRatherThanOff, bool includeChannelMaximum)
        {
            // The projection is deferred, but the list beneath it is built immediately, so a null
            // rawRates or a non-positive rate throws here rather than during enumeration.
            return from e in ConvertRatesToRateViewModels(rawRates, includeRateOff, useNoneRatherThanOff, includeChannelMaximum) select e.Text;
        }


        public static IEnumerable<RateViewModel> ConvertRatesToRateViewModels(IEnumerable<int> rawRates, bool includeRateOff, bool useNoneRatherThanOff)
        {
            return ConvertRatesToRateViewModels(rawRates, includeRateOff, useNoneRatherThanOff, false);
        }

        public static IEnumerable<RateViewModel> ConvertRatesToRateViewModels(IEnumerable<int> rawRates, bool includeRateOff, bool useNoneRatherThanOff, bool includeChannelMaximum)
        {
            if (rawRates == null)
            { throw new ArgumentNullException("rawRates"); }

            var items = new List<RateViewModel>();

            if (includeRateOff)
            { items.Add(useNoneRatherThanOff ? RateViewModel.None : RateViewModel.Off); }

            // AddRange enumerates rawRates at once, keeping input order and duplicates. A rate of
            // zero or less throws from ConvertRateToRateViewModel, and then no list is returned.
            items.AddRange(from rate in rawRates select ConvertRateToRateViewModel(rate));

            if (includeChannelMaximum)
            { items.Add(RateViewModel.ChannelMaximum); }

            return items;
        }

        public static string OffRateText { get { return Properties.Resources.OffRate; } }
        public static string NoneRateText { get { return Properties.Resources.NoneRate; } }
        public static string ChannelMaximumText { get { return Properties.Resources.ChannelMaximum; } }

        public static string ConvertRateToText(int rate)
        {
            return ConvertRateToRateViewModel(rate).Text;
        }

        public static RateViewModel ConvertRateToRateViewModel(int rate)
        {
            if (rate <= 0)
            { throw new ArgumentOutOfRangeException("rate"); }

            return new RateViewModel
                {
                    Text = rate < 1000 ? rate + Properties.Resources.Hz : (rate / 1000) + Properties.Resources.KHz,
                    Rate = rate
                };
        }

        public static int ParseRate(string value)
        {
            // Empty input raises ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(value))
            { throw new ArgumentNullException("value"); }

            var isKiloHz = false;
            // The kHz suffix is searched first, and the Hz suffix only when no kHz suffix is found;
            // the last occurrence is taken and everything after it is dropped.
            var rateSuffixIndex = value.LastIndexOf(Properties.Resources.KHz, StringComparison.CurrentCultureIgnoreCase);
            if (rateSuffixIndex != -1) { isKiloHz = true; }
            if (rateSuffixIndex == -1)
            {
                rateSuffixIndex = value.LastIndexOf(Properties.Resources.Hz, StringComparison.CurrentCultureIgnoreCase);
            }
            var termToParse = rateSuffixIndex >= 0 ? value.Substring(0, rateSuffixIndex) : value;
            // Only surrounding whitespace is allowed, so a sign, a group separator or a decimal
            // point throws FormatException. Text formatted from 44100 parses back as 44000, not
            // the original rate.
            var rate = int.Parse(termToParse, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture);

            return isKiloHz ? rate * 1000 : rate;
        }

        /// <summary>
        /// Uses the same suffix handling as ParseRate, but null, empty or unparsable text returns
        /// false with rate 0 instead of throwing.
        /// </summary>
        public static bool TryParseRate(string value, out int rate)
        {
            var isRateParsed = false;
            rate = 0;
            if (!string.IsNullOrEmpty(value))
            {
                var isKiloHz = false;
                var rateSuffixIndex = value.LastIndexOf(Properties.Resources.KHz, StringComparison.CurrentCultureIgnoreCase);
                if (rateSuffixIndex != -1) { isKiloHz = true; }
                if (rateSuffixIndex == -1)
                {
                    rateSuffixIndex = value.LastIndexOf(Properties.Resources.Hz, StringComparison.CurrentCultureIgnoreCase);
                }
                var termToParse = rateSuffixIndex >= 0 ? value.Substring(0, rateSuffixIndex) : value;
                isRateParsed = int.TryParse(termToParse, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture, out rate);
                if (isRateParsed)
                {
                    if (isKiloHz)
                    { rate = rate * 1000; }
                }
            }
            return isRateParsed;
        }

        [Obsolete("Use IsNumericRate instead", true)]
        public static bool IsRateOff(string value)
        {
            return !IsNumericRate(value);
        }

        public static bool IsNumericRate(string value)
        {
            // A digit run must start at a word boundary, so this is true when a digit begins a
            // word anywhere in the text: "44 kHz" matches, but "x44" does not.
            const string numeralTestRegexPattern = @"\b([0-9])+";
            return (!string.IsNullOrEmpty(value) && Regex.IsMatch(value, numeralTestRegexPattern));
        }
    }
}
