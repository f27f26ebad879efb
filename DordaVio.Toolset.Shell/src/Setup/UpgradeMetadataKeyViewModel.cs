/*
 * Describes one candidate metadata key for the setup screen. It compares the major and minor parts
 * of the candidate's AssemblyVersion with those of the current key, and the outcome sets IsUpgrade
 * or IsDowngrade and picks a Details message. Build and revision numbers are ignored, so a current
 * 2.3 against a candidate 2.3.5 counts as the same version. The downgradesAllowed flag only
 * changes the message, not IsDowngrade.
 */
using System;
using System.Diagnostics;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Shell.Setup
{
    [DebuggerDisplay("{Key.Name} {MetadataVersionText}")]
    public class UpgradeMetadataKeyViewModel
    {
        internal UpgradeMetadataKeyViewModel(MetadataKey currentKey, MetadataKey potentialKey, Version minimumToolsetVersion, bool downgradesAllowed)
        {
            if (currentKey == null)
                throw new ArgumentNullException("currentKey");
            if (potentialKey == null)
                throw new ArgumentNullException("potentialKey");
            if (minimumToolsetVersion == null)
                throw new ArgumentNullException("minimumToolsetVersion");

            Key = potentialKey;
            MetadataVersion = Key.AssemblyVersion;
            MetadataVersionText = Key.AssemblyVersion.ToString(2);
            MinimumToolsetVersion = minimumToolsetVersion.ToString(2);

            int currentMajor = currentKey.AssemblyVersion.Major;
            int currentMinor = currentKey.AssemblyVersion.Minor;
            int upgradeMajor = MetadataVersion.Major;
            int upgradeMinor = MetadataVersion.Minor;

            // Example: a current 2.3 against a candidate 2.1 or 1.9 is a downgrade. A candidate
            // 2.4 or 3.0 falls through to the upgrade branch.
            if (upgradeMajor < currentMajor || (upgradeMajor == currentMajor && upgradeMinor < currentMinor))
            {
                IsDowngrade = true;
                Details = downgradesAllowed ? SetupResources.UpgradeMetadataKeyViewModel_DowngradeUnadvised : SetupResources.UpgradeMetadataKeyViewModel_CannotDowngrade;
            }
            else if (upgradeMajor == currentMajor && upgradeMinor == currentMinor)
            {
                Details = SetupResources.UpgradeMetadataKeyViewModel_SameVersion;
            }
            else
            {
                IsUpgrade = true;
                Details = SetupResources.UpgradeMetadataKeyViewModel_AbleToUpgrade;
            }
        }

        public Version MetadataVersion { get; private set; }
        public string MetadataVersionText { get; private set; }
        public string MinimumToolsetVersion { get; private set; }
        public string Details { get; private set; }
        public bool IsUpgrade { get; private set; }
        public bool IsDowngrade { get; private set; }
        internal MetadataKey Key { get; private set; }
    }
}
