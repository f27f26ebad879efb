/*
 * Decides whether switching from the current metadata key to a proposed base key is a downgrade,
 * the same version or neither, and builds the auto-coding project choices offered for that switch.
 * The constructor stores the metadata cache, then runs the version check, then groups the
 * compatible auto-coding keys by project name into one project view model each. The cache supplies
 * the automatic-update option that changes how versions are compared, and it also supplies the
 * pre-release tag, which is fetched on first read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ChangeBaseMetadataKeyViewModel : ChangeMetadataKeyViewModel
    {
        #region Constants

        /// <summary>
        /// Placeholder auto-coding key with a zero version. When it is added, it joins the grouping
        /// and gets its own project view model, or shares one with a key of the same project name.
        /// </summary>
        private static readonly AutoCodingKey s_nullKey = new AutoCodingKey(MetadataResources.CreateSetup_NullAutoCodingKeyProjectName,
                                                                            MetadataResources.CreateSetup_NullAutoCodingKeyProjectName,
                                                                            new Version());

        #endregion



        #region Instance Fields

        private String m_preReleaseTag;
        private readonly IMetadataCache m_metadataCache;
        private readonly Collection<AutoCodingProjectViewModel> m_autoCodingProjectViewModels = new Collection<AutoCodingProjectViewModel>();
        private List<AutoCodingKey> m_nullKeyList = new List<AutoCodingKey>();

        #endregion Fields



        #region Constructors

        internal ChangeBaseMetadataKeyViewModel(IMetadataCache metadataCache, MetadataKey currentKey, MetadataKey potentialBaseKey, Version minimumToolsetVersion, IEnumerable<AutoCodingKey> compatibleAutoCodingKeys)
            : base(currentKey, potentialBaseKey, minimumToolsetVersion)
        {
            if (metadataCache == null)
            {
                throw new ArgumentNullException("metadataCache");
            }

            m_metadataCache = metadataCache;
            // Must run after m_metadataCache is assigned, because it reads
            // AutomaticallyUpdateMetadata. It must also run before the IsSame test below.
            CheckVersions(currentKey);
            // With no compatible keys, no project view models are built, and the placeholder is
            // not offered either.
            if (compatibleAutoCodingKeys.Any())
            {
                // The placeholder choice is offered when the current key is auto-coding or when
                // the versions differ.
                if (currentKey.IsAutoCoding || IsSame == false)
                {
                    m_nullKeyList.Add(s_nullKey);
                }

                // Groups are ordered by project name, so each distinct name gives exactly one
                // project view model.
                foreach (var nextGrouping in compatibleAutoCodingKeys.Union(m_nullKeyList).GroupBy(c => c.ProjectName).OrderBy(g => g.Key))
                {
                    m_autoCodingProjectViewModels.Add(new AutoCodingProjectViewModel(currentKey, potentialBaseKey,
                                                                                         nextGrouping, minimumToolsetVersion, AutomaticallyUpdateMetadata));
                }
            }
        }

        /// <summary>
        /// Compares Key against currentKey and only ever sets IsDowngrade or IsSame to true; an
        /// upgrade sets neither. With automatic updating on, only major and minor count: current
        /// 2.3.5 against Key 2.3.1 gives IsSame. With it off, the same pair gives IsDowngrade.
        /// </summary>
        internal void CheckVersions(MetadataKey currentKey)
        {
            if (AutomaticallyUpdateMetadata)
            {
                var currentMajor = currentKey.MetadataVersion.Major;
                var currentMinor = currentKey.MetadataVersion.Minor;

                var keyMajor = Key.MetadataVersion.Major;
                var keyMinor = Key.MetadataVersion.Minor;

                if (keyMajor < currentMajor || (keyMajor == currentMajor && keyMinor < currentMinor))
                {
                    IsDowngrade = true;
                    return;
                }

                if (keyMajor == currentMajor && keyMinor == currentMinor)
                {
                    IsSame = true;
                    return;
                }
            }
            else
            {
                if (Key.MetadataVersion < currentKey.MetadataVersion)
                {
                    IsDowngrade = true;
                    return;
                }

                if (Key.MetadataVersion == currentKey.MetadataVersion)
                {
                    IsSame = true;
                }
            }
        }

        #endregion

        #region Properties

        public Boolean AutomaticallyUpdateMetadata => m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata;

        /// <summary>
        /// The tag is cached after the first lookup. A null result is not cached, so the cache is
        /// asked again on the next read.
        /// </summary>
        public String PreReleaseTag => m_preReleaseTag ?? (m_preReleaseTag = m_metadataCache.GetPreReleaseTag(Key));

        public Collection<AutoCodingProjectViewModel> AutoCodingProjectViewModels => m_autoCodingProjectViewModels;



        #endregion Properties
    }
}
