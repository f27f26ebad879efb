/*
 * Builds the display names of the channels derived from an input. Each method inserts the input
 * name into its own localized format template from IOResources. Formatting uses the current
 * culture, so the result can differ between user settings. Raw and processed variants read
 * separate templates, so their names for the same input differ only as far as those resource
 * strings do.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Setups.IO
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public static class InputNames
	{
		public static string ConstructCountName(string inputName)
		{
			// Only one argument is passed, so a template may refer only to item {0}; a higher
			// index throws FormatException. A null inputName is formatted as an empty string.
			return string.Format(CultureInfo.CurrentCulture, IOResources.CountChannelName, inputName);
		}

		public static string ConstructFrequencyName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.FrequencyChannelName, inputName);
		}

		public static string ConstructLastEdgeTimeName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.LastEdgeTimeChannelName, inputName);
		}

		public static string ConstructLeadingEdgeTimeName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.LeadingEdgeTimeChannelName, inputName);
		}

		public static string ConstructMillivoltsPerVoltName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.MillivoltsPerVoltChannelName, inputName);
		}

		public static string ConstructPulseDurationName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.PulseDurationChannelName, inputName);
		}

		/// <summary>
		/// The Raw methods mirror their processed counterparts and differ only in the template they
		/// use.
		/// </summary>
		public static string ConstructRawFrequencyName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.RawFrequencyChannelName, inputName);
		}

		public static string ConstructRawLastEdgeTimeName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.RawLastEdgeTimeChannelName, inputName);
		}

		public static string ConstructRawLeadingEdgeTimeName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.RawLeadingEdgeTimeChannelName, inputName);
		}

		public static string ConstructRawMillivoltsPerVoltName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.RawMillivoltsPerVoltChannelName, inputName);
		}

		public static string ConstructRawPulseDurationName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.RawPulseDurationChannelName, inputName);
		}

		public static string ConstructRawVoltageName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.RawVoltageChannelName, inputName);
		}

		public static string ConstructSignalLevelName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.SignalLevelChannelName, inputName);
		}

		public static string ConstructStateName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.StateChannelName, inputName);
		}

		public static string ConstructTrailingEdgeCountName(string inputName)
		{
			return string.Format(CultureInfo.CurrentCulture, IOResources.TrailingEdgeCountChannelName, inputName);
		}

		public static string ConstructVoltageName(string inputName)
		{
			// With inputName "A" and a template such as "{0} Voltage", the result would be "A
			// Voltage"; the real wording comes from the resource.
			return string.Format(CultureInfo.CurrentCulture, IOResources.VoltageChannelName, inputName);
		}
	}
}
