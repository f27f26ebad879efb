/*
 * Tracks a setup's user version and manufacturer version through a changelog wrapper. Each
 * increment first refuses to run while the setup has unsaved changes. It then appends a log entry,
 * re-reads the version from the changelog, raises the matching event and passes itself to the save
 * callback. Reset rolls the changelog back and re-reads the versions. The lock and protection
 * flags are captured once at construction and are not refreshed afterwards.
 */
using System;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
    internal sealed class SetupVersion : ISetupVersion
    {
        private readonly IUnsavedChanges m_unsavedChanges;
        private readonly bool m_isLocked;
        private readonly bool m_protectionCodeMatchesLicense;
        private readonly SetupChangelog m_changelog;
        private readonly Action<ISetupVersion> m_saveChanges;

        /// <summary>
        /// The setup acts as the unsaved-changes source and supplies both flags. It is null-checked
        /// before its flags are read, so a null setup throws ArgumentNullException.
        /// </summary>
        public SetupVersion(ISetup setup, IChangelog changelog, Action<ISetupVersion> saveChanges)
            : this(setup ?? throw new ArgumentNullException(nameof(setup)), changelog, saveChanges, setup.IsLocked,
                setup.ProtectionCodeMatchesLicense)
        {
        }

        public SetupVersion(IUnsavedChanges unsavedChanges, IChangelog changelog, Action<ISetupVersion> saveChanges,
            bool isLocked, bool protectionCodeMatchesLicense)
        {
            if (changelog == null)
            {
                throw new ArgumentNullException(nameof(changelog));
            }

            m_unsavedChanges = unsavedChanges ?? throw new ArgumentNullException(nameof(unsavedChanges));
            m_saveChanges = saveChanges ?? throw new ArgumentNullException(nameof(saveChanges));
            m_isLocked = isLocked;
            m_protectionCodeMatchesLicense = protectionCodeMatchesLicense;
            m_changelog = new SetupChangelog(changelog);
            // Starting values come from the raw changelog passed in, not from the wrapper built
            // above.
            Version = changelog.GetVersion();
            ManufacturerVersion = changelog.GetManufacturerVersion();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing releases the changelog wrapper this object owns.
                m_changelog.Dispose();
            }
        }

        public int Version { get; private set; }
        public int ManufacturerVersion { get; private set; }

        public ISetupChangelog Changelog => m_changelog;

        public event EventHandler VersionChanged;
        public event EventHandler ManufacturerVersionChanged;

        public void IncrementVersion()
        {
            ThrowIfUnsavedChanges();
            // Version + 1 is only what gets logged. Version is then re-read from the changelog, so
            // the changelog's answer wins: for example, from 3 the entry records 4, and Version
            // becomes whatever GetVersion returns.
            m_changelog.AddUserLog(ManufacturerVersion, Version + 1);
            Version = m_changelog.GetVersion();
            VersionChanged?.Invoke(this, EventArgs.Empty);

            // The save runs after the event, so handlers see the new value before it is persisted.
            m_saveChanges.Invoke(this);
        }

        public void IncrementManufacturerVersion()
        {
            ThrowIfUnsavedChanges();
            // This check comes after the unsaved-changes check, so unsaved changes are reported
            // first.
            if (!m_protectionCodeMatchesLicense)
            {
                throw new NotSupportedException(
                    "Must have a valid protection code and license to be able to set manufacturer version."
                );
            }

            m_changelog.AddManufactureLog(ManufacturerVersion + 1);
            ManufacturerVersion = m_changelog.GetManufacturerVersion();
            ManufacturerVersionChanged?.Invoke(this, EventArgs.Empty);

            m_saveChanges.Invoke(this);
        }

        internal void MarkAsSaved() => m_changelog.MarkAsSaved();

        internal void Reset()
        {
            // A setup locked at construction keeps its manufacturer version; only the user version
            // is reset.
            bool resetManufacturerVersion = !m_isLocked;

            m_changelog.Reset(resetManufacturerVersion);

            Version = m_changelog.GetVersion();
            // This event is raised even when the reset leaves Version unchanged.
            VersionChanged?.Invoke(this, EventArgs.Empty);

            if (resetManufacturerVersion)
            {
                ManufacturerVersion = m_changelog.GetManufacturerVersion();
                ManufacturerVersionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ThrowIfUnsavedChanges()
        {
            if (m_unsavedChanges.HasUnsavedChanges)
            {
                throw new NotSupportedException("The setup has unsaved changes.");
            }
        }
    }
}
