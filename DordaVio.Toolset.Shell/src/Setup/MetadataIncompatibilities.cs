/*
 * Holds a fixed table of known incompatibilities between metadata files and component assembly
 * versions, and looks one up for a given metadata key. TryGetValue scans the table in array order
 * and returns the first entry whose Affects check matches the key's metafile name, metafile
 * version and assembly version range. Every entry in the table is marked to prevent loading.
 */
using System;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// A centralised list of incompatibilities between Pi Toolset components and setups.
    /// </summary>
    static class MetadataIncompatibilities
    {
        /// <summary>
        /// Attempts to retrieve a metadata incompatibility by metadata key, if any was found.
        /// </summary>
        internal static bool TryGetValue(MetadataKey key, out MetadataIncompatibility incompatibility)
        {
            // The out value stays null when nothing matches, so callers get null together with
            // false.
            incompatibility = null;

            // Find an exact match, if any
            foreach (MetadataIncompatibility potential in Incompatibilities)
            {
                // Affects needs the same name and metafile version and an assembly version in the
                // half-open range from the minimum affected version up to, but not including, the
                // minimum compatible version.
                if (potential.Affects(key))
                {
                    incompatibility = potential;
                    // The first match wins, so if ranges ever overlap, the earlier entry in the
                    // array takes precedence.
                    break;
                }
            }

            return incompatibility != null;
        }

        internal static readonly MetadataIncompatibility[] Incompatibilities =
            {
                // CLU incompatibilities
                new MetadataIncompatibility(
                    "CLU",
                    1,
                    new Version("1.0.0.0"),
                    new Version("4.0.483.1"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true),
                new MetadataIncompatibility(
                    "CLU",
                    2,
                    new Version("2.0.0.0"),
                    new Version("4.0.483.1"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true),
                new MetadataIncompatibility(
                    "CLU",
                    3,
                    new Version("3.0.0.0"),
                    new Version("4.0.483.1"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true),
                new MetadataIncompatibility(
                    "CLU",
                    4,
                    new Version("4.0.0.0"),
                    new Version("4.0.483.1"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true),
                new MetadataIncompatibility(
                    "CLU",
                    5,
                    new Version("5.0.0.0"),
                    new Version("5.0.531.0"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true),
                new MetadataIncompatibility(
                    "CLU",
                    6,
                    new Version("6.0.0.0"),
                    new Version("6.0.556.1"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true),

                // CLU (6.1.0.0) incompatibilities
                new MetadataIncompatibility(
                    "CLU",
                    6,
                    new Version("6.1.0.0"),
                    new Version("6.1.575.0"),
                    SetupResources.IncompatibilityDescription_HiddenSmartPropertyNotifications,
                    true)
            };
    }
}
