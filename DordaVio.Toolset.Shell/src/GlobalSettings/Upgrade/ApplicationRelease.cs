/*
 * Wraps one application release for display: a name, the release data it was built from, and the
 * local installer and release note paths, both of which raise change notifications. The version
 * text is built from the release numbers on first read and kept, with a beta label when the
 * release is a beta. The path setters are internal, so only code in this assembly records
 * downloads.
 */
using DordaVio.Diagnostics;
using DordaVio.Toolset.ViewModels;
using System;
using System.Diagnostics;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    [DebuggerDisplay("{" + nameof(Name) + "} {" + nameof(Version) + "}")]
    public class ApplicationRelease : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Cached version text, filled on the first read of Version. Release is never reassigned,
        /// so the cached text cannot go stale.
        /// </summary>
        private string m_version;
        private string m_installerFilePath;
        private string m_releaseNotePath;

        internal ApplicationRelease(string name, Qualefen.Infrastructure.ApplicationUpdates.Release release)
        {
            Name = name;
            Release = release;
        }

        public string Name { get; }

        public string Version
        {
            get
            {
                if (m_version == null)
                {
                    m_version = VersionInfoHelper.FormatFullVersionNumber(Release.Major, Release.Minor, Release.Build, Release.Patch,
                                                                          Release.IsBeta ? UpgradeResources.Beta : String.Empty);
                }
                return m_version;
            }
        }

        public Qualefen.Infrastructure.ApplicationUpdates.Release Release { get; }

        public string InstallerFilePath
        {
            get => m_installerFilePath;
            internal set
            {
                // Notifies only on a real change, so writing the same path again raises no event.
                if (value != m_installerFilePath)
                {
                    m_installerFilePath = value;
                    OnPropertyChanged(nameof(InstallerFilePath));
                }
            }
        }

        public string ReleaseNotePath
        {
            get => m_releaseNotePath;
            internal set
            {
                if (m_releaseNotePath != value)
                {
                    m_releaseNotePath = value;
                    OnPropertyChanged(nameof(ReleaseNotePath));
                }
            }
        }
    }
}
