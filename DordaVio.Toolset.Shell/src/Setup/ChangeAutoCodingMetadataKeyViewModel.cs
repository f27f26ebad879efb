/*
 * Describes one auto-coding model version that a setup's metadata could be switched to, and
 * classifies that switch against the setup's current key. The base constructor checks the keys and
 * stores the potential key as Key. This constructor then records the model version and calls
 * CheckVersions. CheckVersions sets IsSame from the model versions, and IsDowngrade or
 * IsAutoCodingChangeOnly from the metadata versions. How the metadata versions are compared
 * depends on whether automatic metadata updating is on.
 */
using System;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ChangeAutoCodingMetadataKeyViewModel : ChangeMetadataKeyViewModel
    {
        internal ChangeAutoCodingMetadataKeyViewModel (MetadataKey currentKey, MetadataKey potentialCombinedKey, Version minimumToolsetVersion, Boolean automaticallyUpdateMetadata)
            : base (currentKey, potentialCombinedKey, minimumToolsetVersion)
        {
            // Must be set before CheckVersions runs, because IsSame compares against it.
            ModelVersion = potentialCombinedKey.AutoCodingKey.ModelVersion;
            ModelVersionText = ModelVersion.ToString (2);
            CheckVersions (currentKey, automaticallyUpdateMetadata);
        }

        internal void CheckVersions (MetadataKey currentKey, Boolean automaticallyUpdateMetadata)
        {
            // current key and potential key are same

            if (currentKey.IsAutoCoding)
            {
                // IsSame reflects only the model version, and it stays false when the current key
                // is not auto-coding.
                IsSame = ModelVersion == currentKey.AutoCodingKey.ModelVersion;
            }

            if (automaticallyUpdateMetadata)
            {
                // With automatic updating only major and minor count, so build and revision are
                // ignored. Current 3.2.1 against potential 3.2.5 gives IsAutoCodingChangeOnly, and
                // potential 3.1.9 against current 3.2.0 gives IsDowngrade.
                Int32 currentMajor = currentKey.MetadataVersion.Major;
                Int32 currentMinor = currentKey.MetadataVersion.Minor;
                Int32 potentialMajor = Key.MetadataVersion.Major;
                Int32 potentialMinor = Key.MetadataVersion.Minor;

                if ((potentialMajor < currentMajor) ||
                    ((potentialMajor == currentMajor) && (potentialMinor < currentMinor)))
                {
                    IsDowngrade = true;
                    return;
                }

                if ((potentialMajor == currentMajor) && (potentialMinor == currentMinor))
                {
                    IsAutoCodingChangeOnly = true;
                    return;
                }
            }
            else
            {
                // Without automatic updating the full Version is compared, so potential 3.2.5
                // against current 3.2.1 sets neither flag and counts as an upgrade.
                if (Key.MetadataVersion < currentKey.MetadataVersion)
                {
                    IsDowngrade = true;
                    return;
                }
                
                if (Key.MetadataVersion == currentKey.MetadataVersion)
                {
                    IsAutoCodingChangeOnly = true;
                }
            }
        }

        public Version ModelVersion { get; private set; }
        public String ModelVersionText { get; private set; }
    }
}
