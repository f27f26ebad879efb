/*
 * Common base for the choices in the change-metadata dialog. It rejects null arguments, keeps the
 * potential key as Key and keeps the minimum toolset version as text, leaving IsDowngrade, IsSame
 * and IsAutoCodingChangeOnly for subclasses to set.
 */
using System;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Shell.Setup
{
    public abstract class ChangeMetadataKeyViewModel
    {
        internal ChangeMetadataKeyViewModel(MetadataKey currentKey, MetadataKey potentialKey, Version minimumToolsetVersion)
        {
            if (currentKey == null) throw new ArgumentNullException("currentKey");
            if (potentialKey == null) throw new ArgumentNullException("potentialKey");
            if (minimumToolsetVersion == null) throw new ArgumentNullException("minimumToolsetVersion");

            Key = potentialKey;
            // ToString(2) keeps only major and minor, so 4.7.2 is shown as 4.7.
            MinimumToolsetVersion = minimumToolsetVersion.ToString(2);
        }

        public String MinimumToolsetVersion { get; private set; }

        public Boolean IsDowngrade { get; protected set; }
        public Boolean IsSame { get; protected set; }
        public Boolean IsAutoCodingChangeOnly { get; protected set; }

        public MetadataKey Key { get; private set; }
    }
}
