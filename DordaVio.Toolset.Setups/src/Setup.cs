/*
 * Keeps one device setup: a tree of nodes created from the device's modules under a root folder,
 * together with the resources, resource requirements, validation results, undo and redo history
 * and identity that span that tree. Edits run inside transactions: GetUndoToken opens a record and
 * a validation batch, changed elements join it through AddSetupElementForUndo, and EndTransaction
 * publishes accumulated resource changes, stores the record and ends the batch so that queued
 * elements are validated once. Error results clear CanCompile, which Compile requires before nodes
 * fill the dataset stores. Save and Load handle a versioned binary layout, and each switch to
 * unsaved assigns a new UniqueIdentifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Implements INotifyPropertyChanged by raising PropertyChanged from each On...Changed method
    /// with a cached event-args instance, alongside a dedicated event for each of those properties.
    /// </summary>
    public class Setup : ISetup, Interfaces.IHasName, Interfaces.IUnsavedChanges, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Create a new setup for the given device type.
        /// </summary>
        /// <param name="device">The device to which the setup will apply.</param>
        public Setup(Device device)
            : this(
                device: device,
                capabilitiesToken: null,
                fileName: string.Empty,
                deviceDisplayName: string.Empty,
                setupProtectionCode: null,
                manufacturerNameToProtectionCode: new System.Collections.Generic.Dictionary<string, byte[]>(),
                userLevel: UserGroup.MostPrivilegedLevel,
                isLittleEndian: false,
                isLocked: false)
        {
        }

        /// <summary>
        /// Public overload that loads no binary content and no blobs and forwards an empty tag
        /// list; because the private constructor then sees a null reader, the new setup starts with
        /// HasUnsavedChanges set.
        /// </summary>
        public Setup(
            Device device,
            IVariant capabilitiesToken,
            string fileName,
            string deviceDisplayName,
            MemoryStream setupProtectionCode,
            System.Collections.Generic.Dictionary<string, byte[]> manufacturerNameToProtectionCode,
            int userLevel,
            bool isLittleEndian,
            bool isLocked)
            : this(
                device,
                capabilitiesToken,
                fileName,
                deviceDisplayName,
                setupProtectionCode,
                manufacturerNameToProtectionCode,
                userLevel,
                isLittleEndian,
                isLocked,
                Enumerable.Empty<string>())
        {
        }

        /// <summary>
        /// Same as the overload above but with caller-supplied tags, which must not be null or the
        /// private constructor throws ArgumentNullException. Passing null for blobs and reader
        /// means a fresh, unsaved setup.
        /// </summary>
        public Setup(
            Device device,
            IVariant capabilitiesToken,
            string fileName,
            string deviceDisplayName,
            MemoryStream setupProtectionCode,
            System.Collections.Generic.Dictionary<string, byte[]> manufacturerNameToProtectionCode,
            int userLevel,
            bool isLittleEndian,
            bool isLocked,
            IEnumerable<string> tags)
            : this(
                device,
                capabilitiesToken,
                fileName,
                deviceDisplayName,
                setupProtectionCode,
                manufacturerNameToProtectionCode,
                userLevel,
                isLittleEndian,
                isLocked,
                tags,
                null,
                null)
        {
        }

        /// <summary>
        /// Loading overload that restores a saved setup: blobs may be null, but the reader is
        /// required.
        /// </summary>
        internal Setup(
            Device device,
            IVariant capabilitiesToken,
            BlobStore blobs,
            BinaryReader reader,
            string fileName,
            string deviceDisplayName,
            MemoryStream setupProtectionCode,
            System.Collections.Generic.Dictionary<string, byte[]> manufacturerNameToProtectionCode,
            int userLevel,
            bool isLittleEndian,
            bool isLocked,
            IEnumerable<string> tags) :
                this(
                    device,
                    capabilitiesToken,
                    fileName,
                    deviceDisplayName,
                    setupProtectionCode,
                    manufacturerNameToProtectionCode,
                    userLevel,
                    isLittleEndian,
                    isLocked,
                    tags,
                    blobs,
                    reader)
        {
            // This check runs only after the chained constructor has finished, so a null reader
            // first builds a complete fresh setup and only then throws.
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
        }

        /// <summary>
        /// Does all construction work. The device must carry parameters with at least one system
        /// rate and a non-negative MinimumSystemRate. The remaining steps run in a fixed order
        /// because each depends on the previous one: nodes exist before blobs load, datasets are
        /// gathered before validation is queued, and content loads before the tree is bound to this
        /// setup.
        /// </summary>
        private Setup(
            Device device,
            IVariant capabilitiesToken,
            string fileName,
            string deviceDisplayName,
            MemoryStream setupProtectionCode,
            System.Collections.Generic.Dictionary<string, byte[]> manufacturerNameToProtectionCode,
            int userLevel,
            bool isLittleEndian,
            bool isLocked,
            IEnumerable<string> tags,
            BlobStore blobs,
            BinaryReader reader)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (device.Parameters == null)
            {
                throw new ArgumentException("Parameters have not been set on the device.", nameof(device));
            }

            if (device.Parameters.SystemRates.Count == 0)
            {
                throw new ArgumentException("At least one system rate must be set on the device.", nameof(device));
            }

            if (device.Parameters.MinimumSystemRate < 0)
            {
                throw new ArgumentException("All system rates must be positive.", nameof(device));
            }

            if (tags == null)
            {
                throw new ArgumentNullException(nameof(tags));
            }

            m_capabilitiesToken = capabilitiesToken;

            // Without a capabilities token there are no variant properties, so ProtectionCode
            // stays null and HasProtectionCode, HasSeriesProtectionCode and IsLocked keep their
            // false defaults.
            if (m_capabilitiesToken != null)
            {
                m_variantProperties = m_capabilitiesToken.ReadVerifiedVariantProperties();

                // ProtectionCode reads m_variantProperties, so these checks must follow the line
                // above; IsNullProtectionCode decides whether the encrypted code counts as
                // present.
                HasProtectionCode = !SetupPackage.IsNullProtectionCode(ProtectionCode);
                HasSeriesProtectionCode = !SetupPackage.IsNullProtectionCode(SeriesProtectionCode);

                // The isLocked argument only takes effect when the variant carries a protection
                // code; with no code the setup is never locked.
                IsLocked = HasProtectionCode && isLocked;
            }

            UserLevel = userLevel;
            // Name is the file name without folder or extension, e.g. a fileName of
            // setups/Stage.bin gives Name Stage; a null or empty fileName gives an empty name.
            m_name = string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetFileNameWithoutExtension(fileName);
            // FileName keeps the full value passed in, with null stored as empty.
            FileName = fileName ?? string.Empty;
            m_deviceDisplayName = deviceDisplayName;
            m_manufacturerNameToProtectionCode = manufacturerNameToProtectionCode;
            IsLittleEndian = isLittleEndian;

            // The dummy token is handed out for nested GetUndoToken calls while a record is
            // already open.
            m_dummyToken = new UndoRedoToken(this, false);
            m_protectionCodeResourceValidator = new ProtectionCodeResourceValidator(this);

            DeviceParameters = device.Parameters;
            Tags = tags;
            // Both views wrap the live linked lists, so they reflect later pushes and pops without
            // being reassigned.
            UndoItems = new StackEnumerator(m_undoRecords);
            RedoItems = new StackEnumerator(m_redoRecords);

            // Registers the resolver for root-folder URIs: the description after the namespace
            // separator has RootFolderMarker's length cut from its front, and the root folder
            // resolves the rest. Resource key types register their own resolvers later, in
            // GetResourceCache.
            m_uriResolver.Add(RootFolder.UriNamespace, x => m_rootFolder.Resolve(x.Substring(RootFolder.RootFolderMarker.Length)));

            Log.Add(Severity.Debug, s_logSource, "Loading setup...");

            // All construction edits happen inside one undo token, and GetUndoToken begins a
            // validation batch for it, so the Revalidate call below and any validations raised
            // while nodes are created, loaded and bound are deferred while it is open.
            using (GetUndoToken(Resources.LoadingSetupUndoToken))
            {
                Log.Add(Severity.Debug, s_logSource, "Creating setup nodes");
                // Each device module creates one top-level node, added to the root folder in
                // module order.
                foreach (DeviceModule module in device.Modules)
                {
                    SetupNode node = module.Create();
                    m_rootFolder.Add(node);
                }

                // Blobs are loaded only into nodes that implement IBlobProvidingSetupNode; a null
                // store means none are loaded.
                if (blobs != null)
                {
                    Log.Add(Severity.Debug, s_logSource, "Loading setup blobs");
                    foreach (IBlobProvidingSetupNode node in SetupNodes.OfType<IBlobProvidingSetupNode>())
                    {
                        node.LoadBlobs(blobs);
                    }
                }

                Log.Add(Severity.Debug, s_logSource, "Obtaining dynamic datasets");
                // Must run after the nodes exist; AddDynamicDataSet throws if two nodes offer
                // datasets with the same name, which aborts construction.
                ObtainDynamicDataSets();

                Log.Add(Severity.Debug, s_logSource, "Marking setup for validation");
                // Queues the root folder for validation; with the batch open this only marks and
                // records it.
                Revalidate(m_rootFolder);

                // When the variant has no protection code of its own and exactly one manufacturer
                // code was supplied, that code becomes the license code; otherwise the caller's
                // setupProtectionCode is used, and it may be null. E.g. two manufacturer entries
                // and no variant code keep setupProtectionCode.
                if (!HasProtectionCode && m_manufacturerNameToProtectionCode.Count() == 1)
                {
                    LicenseProtectionCode = new MemoryStream(m_manufacturerNameToProtectionCode.Values.Single());
                }
                else
                {
                    LicenseProtectionCode = setupProtectionCode;
                }

                if (reader != null)
                {
                    // Load setup
                    Log.Add(Severity.Debug, s_logSource, "Loading setup content");
                    // Reads the persisted content into the nodes created above; Load also decides
                    // whether the stored UniqueIdentifier is kept.
                    Load(reader);
                }

                Log.Add(Severity.Debug, s_logSource, "Initializing setup");
                // While this scope is open, any protection-code validation triggered by
                // AddResourceRequirement or RemoveResourceRequirement is collected by name and
                // runs once when the scope ends.
                using (new ResourceRequirementsChangeScope(m_protectionCodeResourceValidator))
                {
                    m_rootFolder.Setup = this;
                }

                Log.Add(Severity.Debug, s_logSource, "Initialized setup, marking setup as In Use");
                // ProcessValidations and the other validation loops skip elements whose InUse is
                // false, so the root folder is marked in use before the token ends and its
                // deferred validation runs.
                m_rootFolder.InUse = true;

                Log.Add(Severity.Debug, s_logSource, "Validating setup");
            }

            Log.Add(Severity.Debug, s_logSource, "Validated setup");

            // Clear undo / redo so we can't undo restoring the setup
            ClearUndo();

            // Subscribed only after loading, so changes raised during construction do not reach
            // HasUnsavedChanges through this handler; the next lines set the initial flag
            // directly.
            m_rootFolder.HasUnsavedChangesChanged += m_rootFolder_HasUnsavedChangesChanged;

            // A fresh setup (no reader) always starts unsaved, and a loaded one starts unsaved
            // only if the root folder already reports unsaved changes. Setting the flag also
            // assigns a new UniqueIdentifier through OnHasUnsavedChangesChanged.
            if (reader == null || m_rootFolder.HasUnsavedChanges)
            {
                HasUnsavedChanges = true;
            }

            m_haveSetProtectDiagnosticResources = true;
        }

        ///<summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        ///</summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposing { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Managed cleanup may run once: a second call, or a call while already disposing, throws
        /// ObjectDisposedException. The tree is taken out of use and each node's parent detached
        /// under an undo token. The call then fails with NotSupportedException if resource changes
        /// or validations are still pending, and finally both histories are emptied.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (IsDisposing || IsDisposed)
                {
                    throw new ObjectDisposedException(s_logSource);
                }

                IsDisposing = true;

                // Unsubscribed first so the teardown below cannot change HasUnsavedChanges.
                m_rootFolder.HasUnsavedChangesChanged -= m_rootFolder_HasUnsavedChangesChanged;

                // IsDisposing is already true here, so RemoveResource and
                // OnResourceRequirementChanged skip their revalidation and change bookkeeping
                // while the nodes leave use.
                using (GetUndoToken(Resources.DisposingSetupUndoToken))
                {
                    m_rootFolder.InUse = false;
                    foreach (SetupNode node in SetupNodes)
                    {
                        // We detach the parent to null, but we don't go through the
                        // mutable process.
                        node.Parent = null;
                    }
                }

                // Pending resource changes, or an open or non-empty validation batch, abort
                // disposal at this point.
                if (m_accumulatedResourceChanges.Any())
                {
                    throw new NotSupportedException("Change to setup resource is in progress");
                }

                if (HaveValidationsToProcess())
                {
                    throw new NotSupportedException("Validation of setup is in progress");
                }

                ClearUndo();
                ClearRedo();
                // With no open record, a later AddSetupElementForUndo outside undo or redo throws.
                m_currentUndoRecord = null;

                IsDisposed = true;
            }
        }

        /// <summary>
        /// Derived from the file name at construction; the internal setter rejects null or empty
        /// and raises PropertyChanged and NameChanged only when the value differs.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }

            internal set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException(nameof(value));
                }

                if (value != m_name)
                {
                    m_name = value;
                    OnNameChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets the file the setup was opened from or last saved as (its setup package); empty for a setup without one.
        /// </summary>
        public string FileName { get; internal set; }

        public event EventHandler NameChanged;

        protected virtual void OnNameChanged(EventArgs e)
        {
            OnPropertyChanged(s_nameEventArgs);

            NameChanged?.Invoke(this, e);
        }

        public string DeviceDisplayName => m_deviceDisplayName;

        /// <summary>
        /// Format version written by Save and the highest one Load accepts; older files are read
        /// with only the fields their version had.
        /// </summary>
        private const int s_currentVersion = 5;

        /// <summary>
        /// Reads the record written by Save: version, stored identifier, root folder content, then
        /// fields added per version. From 2 come the capabilities name and version, from 3 the
        /// last-sent identifier, from 4 the metadata version, and from 5 the auto-coding flag and
        /// an optional model version. E.g. a version 3 file restores LastSentIdentifier but never
        /// the stored identifier, because the comparison needs the version 4 metadata field.
        /// </summary>
        internal void Load(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            // A newer file throws PersistenceVersionTooNewException before anything is read into
            // the tree.
            if (version > s_currentVersion)
            {
                throw new PersistenceVersionTooNewException(Resources.PersistenceToolsetVersionTooNew);
            }

            // The stored identifier is read now but applied only at the end, if the file matches
            // the current variant and metadata.
            var identifier = reader.ReadGuid();

            m_rootFolder.Load(reader);

            if (version > 1)
            {
                string capabilitiesName = reader.ReadString();
                Version capabilitiesVersion = reader.ReadVersion();
                if (version > 2)
                {
                    // Written to the field directly, so LastSentIdentifierChanged is not raised
                    // while loading.
                    m_lastSentIdentifier = reader.ReadGuid();
                    if (version > 3)
                    {
                        Version metadataVersion = reader.ReadVersion();
                        var currentKey = MetadataContext.Current.Key;

                        // The stored identifier survives only if the file was saved for the same
                        // variant name, the file's variant version cut to major.minor equals the
                        // token's VariantVersion, and the metadata version equals the current
                        // key's. Without a capabilities token the file must hold an empty name and
                        // version 0.0.
                        bool setIdentifier = capabilitiesName == (m_capabilitiesToken?.VariantName ?? string.Empty) &&
                            new Version(capabilitiesVersion.Major, capabilitiesVersion.Minor) == (m_capabilitiesToken?.VariantVersion ?? new Version()) &&
                            metadataVersion == currentKey.MetadataVersion;

                        if (version > 4)
                        {
                            var minorMetadataVersion = new Version();
                            bool coding = reader.ReadBoolean();
                            if (coding)
                            {
                                minorMetadataVersion = reader.ReadVersion();
                            }

                            // Version 5 adds auto-coding: the stored flag must equal the current
                            // key's IsAutoCoding, and when the current key has an AutoCodingKey
                            // its ModelVersion must equal the stored model version cut to
                            // major.minor. A file without coding compares as 0.0.
                            setIdentifier &= coding == currentKey.IsAutoCoding && 
                                (currentKey.AutoCodingKey == null ||
                                new Version(minorMetadataVersion.Major, minorMetadataVersion.Minor) == currentKey.AutoCodingKey.ModelVersion);
                        }

                        // Otherwise UniqueIdentifier keeps the value generated by the field
                        // initializer for this instance.
                        if (setIdentifier)
                        {
                            UniqueIdentifier = identifier;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the layout Load reads, always at s_currentVersion, then clears HasUnsavedChanges.
        /// With updateLastSentIdentifier set, the current UniqueIdentifier is copied to
        /// LastSentIdentifier first, so the written file records the two as equal.
        /// </summary>
        internal void Save(BinaryWriter writer, bool updateLastSentIdentifier)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (updateLastSentIdentifier)
            {
                LastSentIdentifier = UniqueIdentifier;
            }

            writer.Write(s_currentVersion);

            writer.Write(m_uniqueIdentifier);

            m_rootFolder.Persist(writer);

            // Without a capabilities token, an empty name and version 0.0 are written, which are
            // the values Load compares against for a setup without a token.
            string capabilitiesName = m_capabilitiesToken != null ? m_capabilitiesToken.VariantName : string.Empty;
            Version capabilitiesVersion = m_capabilitiesToken != null ? m_capabilitiesToken.VariantVersion : new Version();

            writer.Write(capabilitiesName);
            writer.Write(capabilitiesVersion);
            writer.Write(m_lastSentIdentifier);
            var key = MetadataContext.Current.Key;
            writer.Write(key.MetadataVersion);
            // The model version is written only when auto-coding is on, matching the conditional
            // read in Load.
            bool coding = key.IsAutoCoding;
            writer.Write(coding);
            if (coding)
            {
                writer.Write(key.AutoCodingKey.ModelVersion);
            }

            // Clearing the flag leaves UniqueIdentifier unchanged; only a switch to true assigns a
            // new one.
            HasUnsavedChanges = false;
        }

        /// <summary>
        /// Collects blobs into a new store from every IBlobProvidingSetupNode, including nodes
        /// nested in folders, each adding its own entries.
        /// </summary>
        internal BlobStore SaveBlobs()
        {
            var result = new BlobStore();
            foreach (IBlobProvidingSetupNode node in this.SetupNodesOfType<IBlobProvidingSetupNode>())
            {
                node.SaveBlobs(result);
            }

            return result;
        }

        /// <summary>
        /// The private setter raises events only on a real change; the root folder's own flag is
        /// mirrored through m_rootFolder_HasUnsavedChangesChanged, and Save clears it.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get
            {
                return m_hasUnsavedChanges;
            }

            private set
            {
                if (m_hasUnsavedChanges != value)
                {
                    m_hasUnsavedChanges = value;
                    OnHasUnsavedChangesChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler HasUnsavedChangesChanged;

        /// <summary>
        /// Every switch to unsaved issues a new UniqueIdentifier after listeners have been told, so
        /// content edited after a save carries an identifier different from the saved one.
        /// </summary>
        protected virtual void OnHasUnsavedChangesChanged(EventArgs e)
        {
            OnPropertyChanged(s_hasUnsavedChangesEventArgs);

            HasUnsavedChangesChanged?.Invoke(this, e);

            if (HasUnsavedChanges)
            {
                UniqueIdentifier = Guid.NewGuid();
            }
        }

        private void m_rootFolder_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            // The sender is cast to SetupNode, and the setup's flag simply copies that node's
            // flag.
            var node = (SetupNode)sender;
            HasUnsavedChanges = node.HasUnsavedChanges;
        }

        /// <summary>
        /// The setter raises events even if the value is unchanged, unlike LastSentIdentifier.
        /// </summary>
        public Guid UniqueIdentifier
        {
            get
            {
                return m_uniqueIdentifier;
            }

            private set
            {
                m_uniqueIdentifier = value;
                OnUniqueIdentifierChanged(EventArgs.Empty);
            }
        }

        public event EventHandler UniqueIdentifierChanged;

        protected virtual void OnUniqueIdentifierChanged(EventArgs e)
        {
            OnPropertyChanged(s_uniqueIdentifierEventArgs);

            UniqueIdentifierChanged?.Invoke(this, e);
        }

        public Guid LastSentIdentifier
        {
            get
            {
                return m_lastSentIdentifier;
            }

            private set
            {
                if (value != m_lastSentIdentifier)
                {
                    m_lastSentIdentifier = value;
                    OnLastSentIdentifierChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler LastSentIdentifierChanged;

        protected virtual void OnLastSentIdentifierChanged(EventArgs e)
        {
            OnPropertyChanged(s_lastSentIdentifierEventArgs);

            LastSentIdentifierChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Assigns a new identity without touching HasUnsavedChanges.
        /// </summary>
        internal void CreateUniqueIdentifier()
        {
            UniqueIdentifier = Guid.NewGuid();
        }

        public DeviceParameters DeviceParameters { get; private set; }

        public bool IsLittleEndian { get; private set; }

        /// <summary>
        /// True only for an unlocked setup whose variant protection code is not null by
        /// IsNullProtectionCode and whose user level equals UserGroup.MostPrivilegedLevel.
        /// </summary>
        public virtual bool IsMasterUser =>
            !IsLocked
            && !SetupPackage.IsNullProtectionCode(ProtectionCode)
            && UserLevel == UserGroup.MostPrivilegedLevel;

        /// <summary>
        /// Obsolete with the error flag set, so any code still using this member fails to compile;
        /// it forwards to LicenseProtectionCode, as the other obsolete members below forward to
        /// their replacements.
        /// </summary>
        [Obsolete("Use LicenseProtectionCode instead", true)]
        public MemoryStream DongleProtectionCode => LicenseProtectionCode;

        public MemoryStream LicenseProtectionCode { get; private set; }

        [Obsolete("Use HasProtectionCodeFromLicense instead", true)]
        public bool DongleProtectionCodeExists => HasProtectionCodeFromLicense;

        /// <summary>
        /// Present only when the constructor chose a non-null stream holding at least one byte.
        /// </summary>
        public bool HasProtectionCodeFromLicense => LicenseProtectionCode != null && LicenseProtectionCode.Length > 0;

        [Obsolete("Use LicenseMatchesProtectionCode instead", true)]
        public bool CheckDongleProtectionCode(MemoryStream protectionCode) => LicenseMatchesProtectionCode(protectionCode);

        /// <summary>
        /// Compares the whole buffer of protectionCode, since ToArray ignores the stream position,
        /// byte for byte against every manufacturer code; the result is true if any code matches.
        /// </summary>
        public bool LicenseMatchesProtectionCode(MemoryStream protectionCode)
        {
            if (protectionCode == null)
            {
                throw new ArgumentNullException(nameof(protectionCode));
            }

            return (m_manufacturerNameToProtectionCode?.Values.Any(x => x.SequenceEqual(protectionCode.ToArray()))).Value;
        }

        [Obsolete("Use ProtectionCodeMatchesLicense instead", true)]
        public bool ProtectionCodeMatchesDongle => ProtectionCodeMatchesLicense;

        public bool ProtectionCodeMatchesLicense
        {
            get
            {
                // Both codes must be present; the license stream is copied with ToArray and
                // compared with the variant's encrypted code, so length and every byte must agree.
                return HasProtectionCodeFromLicense && HasProtectionCode && LicenseProtectionCode.ToArray().SequenceEqual(ProtectionCode);
            }
        }

        public int UserLevel { get; private set; }

        public ChannelProtectionConfigurability ChannelProtections { get; internal set; }

        public ManufacturerItemConfigurability ManufacturerItems { get; internal set; }

        /// <summary>
        /// Static, so the flag is shared by every Setup instance in the process.
        /// </summary>
        public static bool IsPerformingImportOrExport
        {
            get;
            internal set;
        }

        #region Tree Navigation
        /// <summary>
        /// Gets the root folder followed by the setup nodes it contains.
        /// </summary>
        public IEnumerable<SetupNode> SetupNodes
        {
            get
            {
                yield return m_rootFolder;
                foreach (SetupNode node in m_rootFolder.Contents)
                {
                    yield return node;
                }
            }
        }
        #endregion

        #region Undo / Redo related members
        /// <summary>
        /// Read-only view over one history list that hands out the list's enumerator without
        /// exposing the list itself. Items come out oldest first, so the next undo or redo is the
        /// last item.
        /// </summary>
        private sealed class StackEnumerator : IEnumerable<UndoRedoRecord>
        {
            private readonly LinkedList<UndoRedoRecord> m_stack;

            public StackEnumerator(LinkedList<UndoRedoRecord> stack)
            {
                m_stack = stack;
            }

            public IEnumerator<UndoRedoRecord> GetEnumerator()
            {
                return m_stack.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable)m_stack).GetEnumerator();
            }
        }

        /// <summary>
        /// Cap on the undo history: when EndTransaction pushes a 33rd record, the oldest is
        /// dropped. The redo list has no cap.
        /// </summary>
        private const int s_maxUndoStackSize = 32;

        private readonly LinkedList<UndoRedoRecord> m_undoRecords = new LinkedList<UndoRedoRecord>();
        private readonly LinkedList<UndoRedoRecord> m_redoRecords = new LinkedList<UndoRedoRecord>();

        public IEnumerable<UndoRedoRecord> UndoItems { get; private set; }

        public IEnumerable<UndoRedoRecord> RedoItems { get; private set; }

        public event EventHandler UndoItemsChanged;

        protected virtual void OnUndoItemsChanged(EventArgs e)
        {
            OnPropertyChanged(s_undoItemsEventArgs);
            UndoItemsChanged?.Invoke(this, e);
        }

        public event EventHandler RedoItemsChanged;

        protected virtual void OnRedoItemsChanged(EventArgs e)
        {
            OnPropertyChanged(s_redoItemsEventArgs);

            RedoItemsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Opens an undo transaction. The outermost call begins a validation batch, creates the
        /// real token, recycles the shared dummy token, asks ProvideUndoRecordData handlers for the
        /// view-model type and state to restore on undo, opens a new record and discards the redo
        /// history. Calls made while a record is open get the dummy token, so nested edits join the
        /// outer record.
        /// </summary>
        public UndoRedoToken GetUndoToken(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                throw new ArgumentNullException(nameof(label));
            }

            if (IsPerformingUndoOrRedo)
            {
                throw new InvalidOperationException("Adding undo information is not possible whilst an undo / redo operation is in progress");
            }

            UndoRedoToken result;
            if (m_currentUndoRecord == null)
            {
                // At the outer level the validation counter must be zero and no elements may be
                // queued; otherwise this call throws.
                if (HaveValidationsToProcess())
                {
                    throw new InvalidOperationException("Adding undo information as part of validating the setup is not allowed.");
                }

                BeginBatchingValidations();

                result = new UndoRedoToken(this, true);

                m_dummyToken.Recycle();

                var undoRecordEventArgs = new ProvideUndoRecordDataEventArgs();
                OnProvideUndoRecordData(undoRecordEventArgs);

                m_currentUndoRecord = new UndoRedoRecord(label, undoRecordEventArgs.RootViewModelType, undoRecordEventArgs.State);

                // Any new transaction discards the redo history, even one that later records no
                // elements.
                ClearRedo();
            }
            else
            {
                result = m_dummyToken;
            }

            return result;
        }

        public bool IsPerformingUndoOrRedo { get; private set; }

        /// <summary>
        /// Convenience overloads: these and the next one discard the view-model type and state
        /// outputs.
        /// </summary>
        public SetupElement Undo()
        {
            Type dummy = null;
            return Undo(out dummy);
        }

        public SetupElement Undo(out Type rootViewModelType)
        {
            object state;
            return Undo(out rootViewModelType, out state);
        }

        /// <summary>
        /// Pops the newest undo record and undoes each of its elements in the order Children
        /// enumerates them. It then raises their pending events, revalidates resources, queues the
        /// elements, moves the record to the redo list and commits resource changes, all inside a
        /// validation batch that is flushed in the finally block. It returns the last element of
        /// Children and the state captured when the record was opened; with an empty history it
        /// returns null and both outputs are null.
        /// </summary>
        public SetupElement Undo(out Type rootViewModelType, out object state)
        {
            if (IsPerformingUndoOrRedo)
            {
                throw new InvalidOperationException("Already performing an undo / redo action");
            }

            if (m_currentUndoRecord != null)
            {
                throw new InvalidOperationException("Undo is not possible while adding items to the undo stack");
            }

            SetupElement result = null;

            try
            {
                BeginBatchingValidations();

                rootViewModelType = null;
                state = null;
                if (m_undoRecords.Any())
                {
                    // ReSharper disable once InvertIf
                    if (m_accumulatedResourceChanges.Any())
                    {
                        // Undo will not start while resource changes from an earlier edit are
                        // still waiting to be committed.
                        throw new InvalidOperationException("Resource change is already in operation");
                    }

                    IsPerformingUndoOrRedo = true;

                    UndoRedoRecord undoRecord = m_undoRecords.Last.Value;
                    m_undoRecords.RemoveLast();

                    rootViewModelType = undoRecord.RootViewModelType;
                    state = undoRecord.State;

                    result = undoRecord.Children.Last();

                    // Copied to a list so that undoing, raising events and validation all use the
                    // same sequence.
                    IEnumerable<SetupElement> elementsToValidate = undoRecord.Children.ToList();

                    foreach (SetupElement element in elementsToValidate)
                    {
                        element.Undo();
                    }

                    // Events are raised only after every element has been undone, so handlers
                    // observe the fully restored record rather than a partly undone one.
                    foreach (SetupElement element in elementsToValidate)
                    {
                        element.RaisePendingEvents();
                    }

                    ValidateResources();

                    BatchValidations(elementsToValidate);

                    m_redoRecords.AddLast(undoRecord);

                    OnUndoItemsChanged(EventArgs.Empty);
                    OnRedoItemsChanged(EventArgs.Empty);

                    // CanRedo turns true exactly when the redo list grows to one, and CanUndo
                    // turns false when the undo list empties, so the change events fire only on
                    // those transitions.
                    if (m_redoRecords.Count == 1)
                    {
                        OnCanRedoChanged(EventArgs.Empty);
                    }

                    if (!m_undoRecords.Any())
                    {
                        OnCanUndoChanged(EventArgs.Empty);
                    }

                    // Resource additions and removals made by the undone elements were
                    // accumulated, and they are published here, before IsPerformingUndoOrRedo is
                    // cleared.
                    CommitAggregatedResourceChanges();

                    IsPerformingUndoOrRedo = false;
                }
            }
            finally
            {
                EndBatchingValidations();
            }

            return result;
        }

        public SetupElement Redo()
        {
            Type dummy = null;
            return Redo(out dummy);
        }

        public SetupElement Redo(out Type rootViewModelType)
        {
            object state;
            return Redo(out rootViewModelType, out state);
        }

        /// <summary>
        /// Mirror of Undo: pops the newest redo record, redoes its elements in reverse Children
        /// order, returns the same element Undo returns for that record, and hands back FinalState,
        /// captured when the transaction ended, instead of the opening state.
        /// </summary>
        public SetupElement Redo(out Type rootViewModelType, out object state)
        {
            if (IsPerformingUndoOrRedo)
            {
                throw new InvalidOperationException("Already performing an undo / redo action");
            }

            if (m_currentUndoRecord != null)
            {
                throw new InvalidOperationException("Redo is not possible while adding items to the undo stack");
            }

            SetupElement result = null;
            try
            {
                BeginBatchingValidations();

                rootViewModelType = null;
                state = null;
                if (m_redoRecords.Any())
                {
                    // ReSharper disable once InvertIf
                    if (m_accumulatedResourceChanges.Any())
                    {
                        throw new InvalidOperationException("Resource change is already in operation");
                    }

                    IsPerformingUndoOrRedo = true;

                    UndoRedoRecord redoRecord = this.m_redoRecords.Last.Value;
                    this.m_redoRecords.RemoveLast();

                    rootViewModelType = redoRecord.RootViewModelType;
                    state = redoRecord.FinalState;

                    result = redoRecord.Children.Last();

                    // Reversed relative to Undo, so a redo replays the record's elements in the
                    // opposite sequence to the one its undo used.
                    IEnumerable<SetupElement> elementsToValidate = redoRecord.Children.Reverse().ToList();

                    foreach (SetupElement node in elementsToValidate)
                    {
                        node.Redo();
                    }

                    foreach (SetupElement node in elementsToValidate)
                    {
                        node.RaisePendingEvents();
                    }

                    ValidateResources();

                    BatchValidations(elementsToValidate);

                    // The record returns to the end of the undo list, so a following Undo takes it
                    // again.
                    m_undoRecords.AddLast(redoRecord);

                    OnRedoItemsChanged(EventArgs.Empty);
                    OnUndoItemsChanged(EventArgs.Empty);

                    if (!m_redoRecords.Any())
                    {
                        OnCanRedoChanged(EventArgs.Empty);
                    }

                    if (m_undoRecords.Count == 1)
                    {
                        OnCanUndoChanged(EventArgs.Empty);
                    }

                    CommitAggregatedResourceChanges();

                    IsPerformingUndoOrRedo = false;
                }
            }
            finally
            {
                EndBatchingValidations();
            }

            return result;
        }

        public bool CanUndo
        {
            get { return m_undoRecords.Any(); }
        }

        public bool CanRedo
        {
            get { return m_redoRecords.Any(); }
        }

        public event EventHandler CanUndoChanged;

        protected virtual void OnCanUndoChanged(EventArgs e)
        {
            OnPropertyChanged(s_canUndoEventArgs);

            CanUndoChanged?.Invoke(this, e);
        }

        public event EventHandler CanRedoChanged;

        protected virtual void OnCanRedoChanged(EventArgs e)
        {
            OnPropertyChanged(s_canRedoEventArgs);

            CanRedoChanged?.Invoke(this, e);
        }

        public event EventHandler<ProvideUndoRecordDataEventArgs> ProvideUndoRecordData;

        protected virtual void OnProvideUndoRecordData(ProvideUndoRecordDataEventArgs e)
        {
            ProvideUndoRecordData?.Invoke(this, e);
        }

        /// <summary>
        /// Outside undo or redo, the element is pushed onto the open record and true is returned;
        /// during undo or redo nothing is recorded and false is returned. Outside undo or redo with
        /// no open record it throws, so edits must happen under a token from GetUndoToken.
        /// </summary>
        internal bool AddSetupElementForUndo(SetupElement setupElement)
        {
            bool addedForUndo = false;

            if (!IsPerformingUndoOrRedo)
            {
                if (m_currentUndoRecord == null)
                {
                    throw new InvalidOperationException("No UndoToken in use");
                }

                m_currentUndoRecord.Children.Push(setupElement);
                addedForUndo = true;
            }

            return addedForUndo;
        }

        /// <summary>
        /// Closes a transaction. Accumulated resource changes are committed and new requirements
        /// applied even when no record is open; the remaining steps run only for an open record.
        /// They store the closing view-model state as FinalState, keep the record only if it has
        /// elements, revalidate resources, queue the elements, and end the validation batch opened
        /// by GetUndoToken, which runs the queued validations.
        /// </summary>
        internal void EndTransaction()
        {
            // Commit any outstaning changes
            CommitAggregatedResourceChanges();

            // Update requirements if any have been modified
            ApplyRequirementsToResources();

            m_dummyToken.Clear();

            if (m_currentUndoRecord != null)
            {
                UndoRedoRecord completedRecord = m_currentUndoRecord;
                m_currentUndoRecord = null;

                var undoRecordEventArgs = new ProvideUndoRecordDataEventArgs();
                OnProvideUndoRecordData(undoRecordEventArgs);
                completedRecord.FinalState = undoRecordEventArgs.State;

                if (completedRecord.Children.Any())
                {
                    m_undoRecords.AddLast(completedRecord);
                    // Example: with 32 records held, a new one makes 33 and the oldest is removed,
                    // keeping 32.
                    if (m_undoRecords.Count > s_maxUndoStackSize)
                    {
                        m_undoRecords.RemoveFirst();
                    }
                }

                ValidateResources();
                BatchValidations(completedRecord.Children);

                EndBatchingValidations();

                OnUndoItemsChanged(EventArgs.Empty);

                // A count of 1 means the history was empty before this push, the case in which
                // CanUndo turns true.
                if (m_undoRecords.Count == 1)
                {
                    OnCanUndoChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Tells every recorded element to drop its undo data, empties the records and the list,
        /// then clears redo as well; CanUndoChanged fires only if there was something to clear,
        /// while UndoItemsChanged always fires.
        /// </summary>
        public void ClearUndo()
        {
            foreach (var record in m_undoRecords)
            {
                foreach (var element in record.Children)
                {
                    element.ClearUndo();
                }
                record.Children.Clear();
            }

            if (m_undoRecords.Any())
            {
                m_undoRecords.Clear();

                OnCanUndoChanged(EventArgs.Empty);
            }

            OnUndoItemsChanged(EventArgs.Empty);

            ClearRedo();
        }

        /// <summary>
        /// Same as ClearUndo for the redo list; CanRedoChanged fires only if the list was
        /// non-empty.
        /// </summary>
        private void ClearRedo()
        {
            foreach (var record in m_redoRecords)
            {
                foreach (var element in record.Children)
                {
                    element.ClearRedo();
                }
                record.Children.Clear();
            }

            if (m_redoRecords.Any())
            {
                m_redoRecords.Clear();

                OnCanRedoChanged(EventArgs.Empty);
            }

            OnRedoItemsChanged(EventArgs.Empty);
        }
        #endregion

        #region Validation related members

        #region Batch Processing
        /// <summary>
        /// Elements waiting for validation; a set, so an element queued many times in one batch is
        /// validated once.
        /// </summary>
        private HashSet<SetupElement> m_batchedElementsToBeValidated = new HashSet<SetupElement>();

        /// <summary>
        /// True while any batch is open or elements are waiting; GetUndoToken and Dispose use it to
        /// refuse work at those times.
        /// </summary>
        private bool HaveValidationsToProcess()
        {
            return m_validationBatchLevel > 0 || m_batchedElementsToBeValidated.Count != 0;
        }

        /// <summary>
        /// Nesting depth of validation batches; queued elements are validated only when it returns
        /// to zero.
        /// </summary>
        private int m_validationBatchLevel;

        private void BeginBatchingValidations()
        {
            ++m_validationBatchLevel;
        }

        /// <summary>
        /// At depth zero the queued set is swapped for an empty one before processing, so elements
        /// queued during validation land in the new set. ProcessValidations opens its own batch,
        /// and its closing call processes that new set, repeating until a pass queues nothing.
        /// Example: ending at depth 1 with {A}, validating A queues B, the inner end returns to
        /// zero with {B} and validates B. After that, if an error result was removed, CanCompile is
        /// recomputed.
        /// </summary>
        private void EndBatchingValidations()
        {
            --m_validationBatchLevel;

            if (m_validationBatchLevel == 0 && m_batchedElementsToBeValidated.Count > 0)
            {
                HashSet<SetupElement> batchedElementsToValidate = m_batchedElementsToBeValidated;
                m_batchedElementsToBeValidated = new HashSet<SetupElement>();

                ProcessValidations(batchedElementsToValidate);

                if (m_removedSignificantErrorsDuringBatchOperation)
                {
                    UpdateCanCompile();

                    m_removedSignificantErrorsDuringBatchOperation = false;
                }
            }
        }

        /// <summary>
        /// Validates only elements still in use; elements taken out of use after being queued are
        /// skipped.
        /// </summary>
        private void ProcessValidations(IEnumerable<SetupElement> elementsToValidate)
        {
            try
            {
                BeginBatchingValidations();

                foreach (SetupElement element in elementsToValidate)
                {
                    if (element.InUse)
                    {
                        element.Validate();
                    }
                }
            }
            finally
            {
                EndBatchingValidations();
            }
        }


        private void BatchValidations(IEnumerable<SetupElement> elements)
        {
            foreach (SetupElement element in elements)
            {
                m_batchedElementsToBeValidated.Add(element);
            }
        }

        private void BatchValidation(SetupElement element)
        {
            m_batchedElementsToBeValidated.Add(element);
        }

        /// <summary>
        /// Marks the element and queues it. Outside any batch the begin and end pair makes it
        /// validate at once; inside a batch it only queues, and the element is validated when the
        /// outermost batch ends.
        /// </summary>
        public void Revalidate(SetupElement setupElement)
        {
            if (setupElement == null)
            {
                throw new ArgumentNullException(nameof(setupElement));
            }

            setupElement.MarkAsNeedingValidation();
            try
            {
                BeginBatchingValidations();
                BatchValidation(setupElement);
            }
            finally
            {
                EndBatchingValidations();
            }
        }
        #endregion

        #region Resources

        /// <summary>
        /// Walks every name of every key type, where a name shared by more than one resource makes
        /// each of them a duplicate. Resources for which UpdateIsDuplicate returns true, or that
        /// have new requirements, are validated, and ValidationResultsChanged is raised once
        /// afterwards. Example: two resources named Out1 under one key type are both passed true;
        /// after one is removed, the other is passed false.
        /// </summary>
        private void ValidateResources()
        {
            foreach (Dictionary<string, List<Resource>> dictionary in m_resourceCache.Values)
            {
                foreach (List<Resource> resources in dictionary.Values)
                {
                    bool isDuplicate = resources.Count > 1;
                    foreach (Resource resource in resources)
                    {
                        if (resource.UpdateIsDuplicate(isDuplicate) || resource.HasNewRequirements)
                        {
                            resource.Validate();
                        }
                    }
                }
            }

            OnValidationResultsChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Repeats full passes until one finds no resource with new requirements, so requirements
        /// that appear while others are applied are applied as well.
        /// </summary>
        private void ApplyRequirementsToResources()
        {
            bool hasResourcesWithNewRequirements;
            do
            {
                hasResourcesWithNewRequirements = false;
                foreach (Dictionary<string, List<Resource>> dictionary in m_resourceCache.Values)
                {
                    foreach (List<Resource> resources in dictionary.Values)
                    {
                        foreach (Resource resource in resources)
                        {
                            if (resource.HasNewRequirements)
                            {
                                hasResourcesWithNewRequirements = true;
                                resource.ApplyRequirements();
                            }
                        }
                    }
                }
            }
            while (hasResourcesWithNewRequirements);
        }
        #endregion

        #region Validation Results
        internal void AddValidationResult(ValidationResult error)
        {
            AddValidationResults(Enumerable.Repeat(error, 1));
        }

        /// <summary>
        /// Stores each result under its Source element. Error or Critical results clear CanCompile
        /// at once, Informational and Warning results leave it alone, and any other severity value
        /// throws. ValidationResultsChanged is raised once per call, even for an empty sequence.
        /// </summary>
        internal void AddValidationResults(IEnumerable<ValidationResult> errors)
        {
            bool significantErrorAttained = false;

            foreach (ValidationResult error in errors)
            {
                GetValidationsResultsForSetupElement(error.Source).Add(error);

                switch (error.Severity)
                {
                    case ValidationSeverity.Informational:
                        // Don't do anything - this is only for logging
                        break;
                    case ValidationSeverity.Warning:
                        // Don't do anything - because it doesn't have an impact on compilation
                        break;
                    case ValidationSeverity.Error:
                    case ValidationSeverity.Critical:
                        // You can't compile until you fix it.
                        significantErrorAttained = true;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(error.Severity), (int)error.Severity, typeof(ValidationSeverity));
                }
            }

            OnValidationResultsChanged(EventArgs.Empty);

            if (significantErrorAttained)
            {
                CanCompile = false;
            }
        }

        /// <summary>
        /// Set when an Error or Critical result is removed; EndBatchingValidations reads it at
        /// depth zero and recomputes CanCompile once per batch rather than once per removal.
        /// </summary>
        private bool m_removedSignificantErrorsDuringBatchOperation;

        /// <summary>
        /// Removes results from their Source's list but keeps the element's entry, so an element
        /// may hold an empty list in m_elementValidationResults.
        /// </summary>
        internal void RemoveValidationResults(IEnumerable<ValidationResult> errors)
        {
            foreach (ValidationResult error in errors)
            {
                GetValidationsResultsForSetupElement(error.Source).Remove(error);

                switch (error.Severity)
                {
                    case ValidationSeverity.Informational:
                        // Don't do anything - this is only for logging
                        break;
                    case ValidationSeverity.Warning:
                        // Don't do anything - because it doesn't have an impact on compilation
                        break;
                    case ValidationSeverity.Error:
                    case ValidationSeverity.Critical:
                        // There may now be no errors to prevent compilation
                        m_removedSignificantErrorsDuringBatchOperation = true;
                        break;
                    default:
                        throw new UnexpectedEnumValueException(nameof(error.Severity), (int)error.Severity, typeof(ValidationSeverity));
                }
            }

            // Don't update CanCompile - we have been batching the changes upto this point so that we don't get spurious messages
            // telling us if we can compile - we now want to make an informed decision once the batch is complete.
            OnValidationResultsChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Flattens the per-element lists lazily over the live dictionary, so enumerating it while
        /// results are added for a new element throws, as Dictionary enumeration does.
        /// </summary>
        public IEnumerable<ValidationResult> ValidationResults
        {
            get
            {
                foreach (List<ValidationResult> results in m_elementValidationResults.Values)
                {
                    foreach (ValidationResult result in results)
                    {
                        yield return result;
                    }
                }
            }
        }

        public event EventHandler ValidationResultsChanged;

        protected virtual void OnValidationResultsChanged(EventArgs e)
        {
            OnPropertyChanged(s_validationResultsEventArgs);
            ValidationResultsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Creates the list for an element on first use.
        /// </summary>
        private List<ValidationResult> GetValidationsResultsForSetupElement(SetupElement setupElement)
        {
            if (!m_elementValidationResults.TryGetValue(setupElement, out List<ValidationResult> results))
            {
                results = new List<ValidationResult>();
                m_elementValidationResults.Add(setupElement, results);
            }

            return results;
        }

        internal bool CanCompile
        {
            get
            {
                return m_canCompile;
            }

            private set
            {
                if (m_canCompile != value)
                {
                    m_canCompile = value;
                    OnCanCompileChanged(EventArgs.Empty);
                }
            }
        }

        internal event EventHandler CanCompileChanged;

        protected virtual void OnCanCompileChanged(EventArgs e)
        {
            CanCompileChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Recomputes from scratch: CanCompile becomes true only if no stored result has Error or
        /// Critical severity.
        /// </summary>
        private void UpdateCanCompile()
        {
            bool newValue = true;
            foreach (KeyValuePair<SetupElement, List<ValidationResult>> kvp in m_elementValidationResults)
            {
                if (kvp.Value.Any(
                    result => result.Severity == ValidationSeverity.Critical ||
                              result.Severity == ValidationSeverity.Error))
                {
                    newValue = false;
                }
            }

            CanCompile = newValue;
        }
        #endregion
        #endregion

        #region Compilation Related Members
        /// <summary>
        /// Fills the given stores from the setup's nodes. At least one store is required,
        /// CanCompile must be true, the setup must be saved unless sendingUpdates is set, and
        /// compiles cannot overlap. A static failure stops that loop and skips the dynamic pass,
        /// and a dynamic failure stops its own loop. Returns false if any step failed; the progress
        /// args and the compiling flag are reset even when a node throws.
        /// </summary>
        internal bool Compile(IDataSetStore rootStore, IDataSetStore dynamicRootStore, bool sendingUpdates)
        {
            if (rootStore == null && dynamicRootStore == null)
            {
                throw new ArgumentNullException(nameof(rootStore), "rootStore or dynamicRootStore must be supplied");
            }

            if (!CanCompile)
            {
                throw new NotSupportedException();
            }

            if (!sendingUpdates && HasUnsavedChanges)
            {
                throw new InvalidOperationException("You must save all changes before compiling a setup.");
            }

            if (m_compiling)
            {
                throw new NotSupportedException("A compile is already underway.");
            }

            var success = true;
            m_compiling = true;
            try
            {
                var staticNodes = rootStore == null ? new List<IStaticDataSetProvidingSetupNode>() : SetupNodesOfType<IStaticDataSetProvidingSetupNode>();
                var dynamicNodes = dynamicRootStore == null ? new List<IDynamicDataSetProvidingSetupNode>() : SetupNodesOfType<IDynamicDataSetProvidingSetupNode>();

                // One step for cache preparation, one per static node plus a finalize step when
                // rootStore is given, and one per dynamic node when dynamicRootStore is given.
                // Example: 3 static and 2 dynamic nodes with both stores give 1 + 4 + 2 = 7.
                int totalCompileSteps = 1 + (rootStore == null ? 0 : staticNodes.Count + 1) + (dynamicRootStore == null ? 0 : dynamicNodes.Count);

                InitializeProgress(totalCompileSteps);

                int completedSteps = 0;

                // Every registered compilation cache is prepared before any node writes datasets.
                foreach (InformationCacheDictionary compilationCache in m_compilationCache.Values)
                {
                    compilationCache.PrepareForCompilation();
                }

                ++completedSteps;
                UpdateProgress(completedSteps);

                var staticNodestoFinalize = new List<IStaticDataSetProvidingSetupNode>();
                foreach (IStaticDataSetProvidingSetupNode node in staticNodes)
                {
                    if (node.PopulateStaticDataSets(rootStore))
                    {
                        staticNodestoFinalize.Add(node);
                        ++completedSteps;
                        UpdateProgress(completedSteps);
                    }
                    else
                    {
                        Log.Add(Severity.Error, s_logSource, "'{0}' failed to compile", node.Name);
                        success = false;
                        break;
                    }
                }

                if (success)
                {
                    foreach (IDynamicDataSetProvidingSetupNode node in dynamicNodes)
                    {
                        if (node.PopulateDynamicDataSets(dynamicRootStore))
                        {
                            ++completedSteps;
                            UpdateProgress(completedSteps);
                        }
                        else
                        {
                            Log.Add(Severity.Error, s_logSource, "'{0}' failed to compile dynamic datasets", node.Name);
                            success = false;
                            break;
                        }
                    }
                }

                // Finalization runs even after a dynamic failure, but only for static nodes that
                // populated; each failure sets the result false without stopping the rest.
                if (rootStore != null)
                {
                    foreach (IStaticDataSetProvidingSetupNode node in staticNodestoFinalize)
                    {
                        if (!node.FinalizeStaticDataSets())
                        {
                            success = false;
                        }
                    }

                    ++completedSteps;
                    UpdateProgress(completedSteps);
                }
            }
            finally
            {
                m_progressEventArgs = null;

                m_compiling = false;
            }

            return success;
        }

        private VariantProperties m_variantProperties;

        internal event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Looks up the cache registered for the TKey type and returns null if none is registered
        /// or if the registered cache is not a TInformationCache.
        /// </summary>
        public TInformationCache GetCompilationCache<TInformationCache, TKey>()
            where TInformationCache : InformationCacheDictionary
            where TKey : ResourceKey
        {
            TInformationCache result = default(TInformationCache);
            var compilationKey = typeof(TKey);
            if (m_compilationCache.TryGetValue(compilationKey, out InformationCacheDictionary cache))
            {
                result = cache as TInformationCache;
            }

            return result;
        }

        public bool HasCompilationCacheForKey<TKey>()
            where TKey : ResourceKey
        {
            return m_compilationCache.ContainsKey(typeof(TKey));
        }

        public void AddCompilationCache(InformationCacheDictionary cache)
        {
            m_compilationCache.Add(cache);
        }

        /// <summary>
        /// Lets Setup update Completed on the one args instance it reuses for every Progress event
        /// during a compile.
        /// </summary>
        private sealed class InternalProgressEventArgs : ProgressEventArgs
        {
            public InternalProgressEventArgs(int total)
                : base(0, total)
            {
            }

            public new int Completed
            {
                get
                {
                    return base.Completed;
                }

                set
                {
                    base.Completed = value;
                }
            }
        }

        private void OnProgress(ProgressEventArgs args)
        {
            Progress?.Invoke(this, args);
        }

        private void InitializeProgress(int total)
        {
            m_progressEventArgs = new InternalProgressEventArgs(total);
            OnProgress(m_progressEventArgs);
        }

        /// <summary>
        /// Raises Progress only when the completed count actually changes.
        /// </summary>
        private void UpdateProgress(int completed)
        {
            if (completed != m_progressEventArgs.Completed)
            {
                m_progressEventArgs.Completed = completed;
                OnProgress(m_progressEventArgs);
            }
        }

        /// <summary>
        /// Walks the tree from SetupNodes and descends into folders; folders are never returned
        /// themselves, even if they implement T.
        /// </summary>
        private List<T> SetupNodesOfType<T>() where T : class
        {
            var nodes = new List<T>();
            SetupNodesOfType(SetupNodes, nodes);
            return nodes;
        }

        private static void SetupNodesOfType<T>(IEnumerable<SetupNode> nodes, List<T> result) where T : class
        {
            foreach (SetupNode node in nodes)
            {
                if (node is Folder folder)
                {
                    // ReSharper disable once TailRecursiveCall
                    SetupNodesOfType(folder.SetupNodes, result);
                    continue;
                }

                if (node is T t)
                {
                    result.Add(t);
                }
            }
        }
        #endregion

        #region Dynamic DataSet related Members
        /// <summary>
        /// Dataset descriptions collected from the nodes at construction; every name is non-empty
        /// and unique.
        /// </summary>
        private readonly List<IDynamicDataSetInfo> m_dynamicDataSetInfo = new List<IDynamicDataSetInfo>();

        public IEnumerable<IDynamicDataSetInfo> DynamicDataSets => m_dynamicDataSetInfo;

        private void ObtainDynamicDataSets()
        {
            foreach (IDynamicDataSetProvidingSetupNode node in this.SetupNodesOfType<IDynamicDataSetProvidingSetupNode>())
            {
                foreach (IDynamicDataSetInfo dynamicDataSetInfo in node.DynamicDataSets)
                {
                    AddDynamicDataSet(dynamicDataSetInfo);
                }
            }
        }

        /// <summary>
        /// Rejects null, unnamed and duplicate-named entries; names are compared with ==, which is
        /// ordinal and case-sensitive.
        /// </summary>
        private void AddDynamicDataSet(IDynamicDataSetInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            if (string.IsNullOrEmpty(info.Name))
            {
                throw new ArgumentException("The supplied info must have a name", nameof(info));
            }

            if (m_dynamicDataSetInfo.Any(i => i.Name == info.Name))
            {
                throw new ArgumentException("Duplicate dynamic dataset name", nameof(info));
            }

            m_dynamicDataSetInfo.Add(info);
        }

        public void CacheSentDynamicDataSetValues()
        {
            foreach (IDynamicDataSetProvidingSetupNode node in this.SetupNodesOfType<IDynamicDataSetProvidingSetupNode>())
            {
                node.CacheSentValues();
            }
        }

        /// <summary>
        /// Restores all nodes under a single undo token, so one undo reverts the whole restore.
        /// When there are no such nodes no token is taken, so the redo history is kept.
        /// </summary>
        public void RestoreSentDynamicDataSetValues()
        {
            List<IDynamicDataSetProvidingSetupNode> nodes = this.SetupNodesOfType<IDynamicDataSetProvidingSetupNode>();
            if (nodes.Any())
            {
                using (GetUndoToken(SetupsResources.UndoToken_RestoreSentDynamicDataSetValues))
                {
                    foreach (IDynamicDataSetProvidingSetupNode node in nodes)
                    {
                        node.RestoreSentValues();
                    }
                }
            }
        }
        #endregion

        #region Ancillary devices related Members
        private readonly List<SetupAncillaryDevice> m_ancillaryDevices = new List<SetupAncillaryDevice>();

        public IReadOnlyList<SetupAncillaryDevice> AncillaryDevices => m_ancillaryDevices.AsReadOnly();

        public event EventHandler AncillaryDevicesChanged;

        private void OnAncillaryDevicesChanged()
        {
            AncillaryDevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An empty name is refused. Non-auxiliary names must be unique among non-auxiliary
        /// entries, while auxiliary entries may repeat a name or share one with a non-auxiliary
        /// entry. AncillaryDevicesChanged is raised after each add.
        /// </summary>
        public void RegisterAncillaryDevice(string name, bool isAuxiliary)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The main device should not be registered", nameof(name));
            }

            if ((isAuxiliary == false) && m_ancillaryDevices.Any(ancillary => (ancillary.Name == name) && !ancillary.IsAuxiliary))
            {
                throw new ArgumentException("An ancillary with this name has already been registered", nameof(name));
            }

            m_ancillaryDevices.Add(new SetupAncillaryDevice(name, isAuxiliary));

            OnAncillaryDevicesChanged();
        }

        /// <summary>
        /// Removes only the first auxiliary entry with this name; non-auxiliary entries and unknown
        /// names are left in place and raise no event.
        /// </summary>
        public void UnRegisterAncillaryDevice(string name)
        {
            SetupAncillaryDevice oldAncillaryDevice =
                m_ancillaryDevices.FirstOrDefault(
                    ancillary => (ancillary.Name == name) && ancillary.IsAuxiliary);
            if (oldAncillaryDevice != null)
            {
                if (m_ancillaryDevices.Remove(oldAncillaryDevice))
                {
                    OnAncillaryDevicesChanged();
                }
            }
        }
        #endregion

        #region Resource Management
      
        public event EventHandler<ResourcesChangedEventArgs> ResourcesChanged;

        private void OnResourcesChanged(ResourcesChangedEventArgs e)
        {
            ResourcesChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Shared empty result; callers receive this one instance.
        /// </summary>
        private static readonly List<Resource> s_emptyResources = new List<Resource>();

        /// <summary>
        /// Registers a resource under its key type and name. Several resources may share a name;
        /// each whose duplicate flag changes is revalidated, and every requirement with that name
        /// is revalidated, all in one batch. The resource is then told its requirements changed,
        /// and the addition is recorded for the next CommitAggregatedResourceChanges rather than
        /// announced at once.
        /// </summary>
        internal void AddResource(Resource resource)
        {
            ResourceKey key = resource.Key;
            string name = key.Name;

            Dictionary<string, List<Resource>> resourceCache = GetResourceCache(key);

            if (!resourceCache.TryGetValue(name, out List<Resource> resources))
            {
                resources = new List<Resource>();
                resourceCache.Add(name, resources);
            }

            resources.Add(resource);

            try
            {
                BeginBatchingValidations();
                bool isDuplicate = resources.Count > 1;
                foreach (Resource r in resources)
                {
                    if (r.UpdateIsDuplicate(isDuplicate))
                    {
                        Revalidate(r);
                    }
                }

                Type resourceType = resource.GetType();
                Type keyType = key.GetType();
                // The first resource of a concrete type records its key type, and base classes up
                // to Resource are mapped to the same key type, skipping abstract ones and stopping
                // at one already mapped. This lets GetResolvedResources find resources when
                // TResource is a non-abstract base of the registered type.
                if (!m_resourceKeyLookup.ContainsKey(resourceType))
                {
                    m_resourceKeyLookup.Add(resourceType, keyType);

                    // Register all the known concrete types that correspond
                    // to the requirement key if it's not already registered.
                    // This allows custom implementations of the resource key
                    // such as variant specific versions to be resolved correctly
                    resourceType = resourceType.BaseType;
                    while (resourceType != typeof(Resource))
                    {
                        if (!resourceType.IsAbstract)
                        {
                            if (m_resourceKeyLookup.ContainsKey(resourceType))
                            {
                                // If the entry already exists, we don't need to go up any further.
                                break;
                            }

                            m_resourceKeyLookup.Add(resourceType, keyType);
                        }

                        resourceType = resourceType.BaseType;
                    }
                }

                // The indexer finds an entry because GetResourceCache created the requirement map
                // for this key type together with the resource map.
                if (m_requirementsCache[keyType].TryGetValue(name, out List<ResourceRequirement> requirements))
                {
                    foreach (ResourceRequirement requirement in requirements)
                    {
                        Revalidate(requirement);
                    }
                }
            }
            finally
            {
                EndBatchingValidations();
            }

            resource.RequirementsChanged();

            GetAccumulatedResourceChanges(key).RegisterAddedResource(key);
        }

        /// <summary>
        /// Reverses AddResource. While disposing, the duplicate updates, revalidation and change
        /// record are skipped; otherwise the remaining resources with the name are rechecked for
        /// duplication and that name's requirements revalidated. The name keeps its possibly empty
        /// list in the cache.
        /// </summary>
        internal void RemoveResource(Resource resource)
        {
            ResourceKey key = resource.Key;
            string name = key.Name;

            if (GetResourceCache(key).TryGetValue(name, out List<Resource> resources))
            {
                if (resources.Remove(resource))
                {
                    if (!IsDisposing)
                    {
                        try
                        {
                            BeginBatchingValidations();

                            bool isDuplicate = resources.Count > 1;
                            foreach (Resource r in resources)
                            {
                                if (r.UpdateIsDuplicate(isDuplicate))
                                {
                                    Revalidate(r);
                                }
                            }

                            if (m_requirementsCache[key.GetType()].TryGetValue(name, out List<ResourceRequirement> requirements))
                            {
                                foreach (ResourceRequirement requirement in requirements)
                                {
                                    Revalidate(requirement);
                                }
                            }
                        }
                        finally
                        {
                            EndBatchingValidations();
                        }

                        GetAccumulatedResourceChanges(key).RegisterRemovedResource(key);
                    }
                }
            }

            if (!IsDisposing)
            {
                // As it's apparently possible for deallocate to occur before removal.
                resource.RequirementsChanged();
            }
        }

        /// <summary>
        /// Returns the first resource registered under the key's exact type and name, or null;
        /// duplicates are not reported.
        /// </summary>
        public Resource ResolveResource(ResourceKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            return ResolveResource(key.GetType(), key.Name);
        }

        /// <summary>
        /// Also null when the resolved resource is not a TResource.
        /// </summary>
        public TResource ResolveResource<TResource>(ResourceKey key) where TResource : Resource
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            return ResolveResource(key.GetType(), key.Name) as TResource;
        }

        /// <summary>
        /// Maps TResource to its key type through m_resourceKeyLookup, then yields the first
        /// resource of each name; nothing is yielded until a resource of that type or a subclass
        /// has been added.
        /// </summary>
        public IEnumerable<TResource> GetResolvedResources<TResource>()
            where TResource : Resource
        {
            if (m_resourceKeyLookup.TryGetValue(typeof(TResource), out Type resourceKeyType))
            {
                foreach (KeyValuePair<string, List<Resource>> resources in m_resourceCache[resourceKeyType])
                {
                    if (resources.Value.Any())
                    {
                        yield return resources.Value.First() as TResource;
                    }
                }
            }
        }

        public IEnumerable<TResourceKey> GetResolvableResourceKeys<TResourceKey>() where TResourceKey : ResourceKey
        {
            return GetResolvableResourceKeys(typeof(TResourceKey)).Cast<TResourceKey>();
        }

        /// <summary>
        /// Yields keys only for names held by exactly one resource, so duplicated names and names
        /// whose resources were all removed are left out.
        /// </summary>
        public IEnumerable<ResourceKey> GetResolvableResourceKeys(Type resourceKeyType)
        {
            if (m_resourceCache.TryGetValue(resourceKeyType, out Dictionary<string, List<Resource>> availableResources))
            {
                foreach (KeyValuePair<string, List<Resource>> resources in availableResources)
                {
                    if (resources.Value.Count == 1)
                    {
                        yield return resources.Value.First().Key;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a copy, so the caller may keep it while resources change; with no match it
        /// returns the shared empty list.
        /// </summary>
        public IEnumerable<Resource> GetAllResourcesMatchingKey(ResourceKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            List<Resource> result;
            if (m_resourceCache.TryGetValue(key.GetType(), out Dictionary<string, List<Resource>> resources) &&
                resources.TryGetValue(key.Name, out List<Resource> resourcesWithKey))
            {
                result = new List<Resource>(resourcesWithKey);
            }
            else
            {
                result = s_emptyResources;
            }

            return result;
        }

        public IEnumerable<TResourceKey> GetResourceKeys<TResourceKey>() where TResourceKey : ResourceKey
        {
            return GetResourceKeys(typeof(TResourceKey)).Cast<TResourceKey>();
        }

        /// <summary>
        /// Yields one key per name: first the key of each name that has requirements, taken from
        /// its first requirement, then the key of each name that has resources but no requirement.
        /// Example: requirements on A and B with resources named B and C yield A, B, C. A key type
        /// never seen yields nothing.
        /// </summary>
        public IEnumerable<ResourceKey> GetResourceKeys(Type resourceKeyType)
        {
            if (m_requirementsCache.TryGetValue(resourceKeyType, out Dictionary<string, List<ResourceRequirement>> requirements))
            {
                foreach (List<ResourceRequirement> requirementsForKey in requirements.Values)
                {
                    ResourceRequirement requirement = requirementsForKey.FirstOrDefault();
                    if (requirement != null)
                    {
                        yield return requirement.ResourceKey;
                    }
                }

                foreach (KeyValuePair<string, List<Resource>> resources in m_resourceCache[resourceKeyType])
                {
                    Resource resource = resources.Value.FirstOrDefault();

                    if ((resource != null) && !requirements.ContainsKey(resources.Key))
                    {
                        yield return resource.Key;
                    }
                }
            }
        }

        /// <summary>
        /// Yields GetResourceKeys for each key type seen so far.
        /// </summary>
        public IEnumerable<ResourceKey> ResourceKeys
        {
            get
            {
                foreach (KeyValuePair<Type, Dictionary<string, List<ResourceRequirement>>> requirements in m_requirementsCache)
                {
                    foreach (ResourceKey key in GetResourceKeys(requirements.Key))
                    {
                        yield return key;
                    }
                }
            }
        }

        /// <summary>
        /// Registers a consumer of a named resource; several requirements may share one name.
        /// Changed is subscribed once per requirement, through a handler kept in m_handlerCache
        /// that captures the key type and name at that time. Protection-code keys with matching
        /// resources go to the validator, which defers them while a ResourceRequirementsChangeScope
        /// is open, and the named resources are then notified.
        /// </summary>
        internal void AddResourceRequirement(ResourceRequirement requirement)
        {
            ResourceKey key = requirement.ResourceKey;
            string name = key.Name;
            Type type = key.GetType();

            Dictionary<string, List<Resource>> resourceCache = GetResourceCache(key);
            Dictionary<string, List<ResourceRequirement>> requirementCache = m_requirementsCache[type];

            if (!requirementCache.TryGetValue(name, out List<ResourceRequirement> requirements))
            {
                requirements = new List<ResourceRequirement>();
                requirementCache.Add(name, requirements);
            }

            // This allows multiple consumers for a single resource.
            requirements.Add(requirement); 
            // A requirement added twice is listed twice but keeps a single handler.
            if (!m_handlerCache.ContainsKey(requirement))
            {
                EventHandler handler = (x, y) => OnResourceRequirementChanged(type, name);
                requirement.Changed += handler;
                m_handlerCache.Add(requirement, handler);
            }

            if (type == typeof(ProtectionCodeKey) && resourceCache.TryGetValue(name, out List<Resource> resources))
            {
                m_protectionCodeResourceValidator.Validate(name, resources);
            }

            OnResourceRequirementChanged(type, name);
        }

        /// <summary>
        /// One handler per requirement, kept so RemoveResourceRequirement can unsubscribe the same
        /// delegate instance.
        /// </summary>
        private readonly Dictionary<ResourceRequirement, EventHandler> m_handlerCache =
            new Dictionary<ResourceRequirement, EventHandler>();

        /// <summary>
        /// Takes the key separately from the requirement and uses it for every lookup, so removal
        /// follows the type and name the caller passes.
        /// </summary>
        internal void RemoveResourceRequirement(ResourceRequirement requirement, ResourceKey key)
        {
            string name = key.Name;
            Type type = key.GetType();

            Dictionary<string, List<Resource>> resourceCache = GetResourceCache(key);
            Dictionary<string, List<ResourceRequirement>> requirementCache = m_requirementsCache[type];

            // Not all controls will have associated resource requirements.
            if (requirementCache.TryGetValue(name, out List<ResourceRequirement> requirements))
            {
                requirements.Remove(requirement);
                if (m_handlerCache.TryGetValue(requirement, out EventHandler handler))
                {
                    requirement.Changed -= handler;
                    m_handlerCache.Remove(requirement);
                }
                // Keeping an empty list would allow for all named resources to be retrieved.
                // We are removing the empty list as it gets really worrying to have an empty key within the GUI, even though you have removed all references.
                if (requirements.Count == 0)
                {
                    requirementCache.Remove(name);
                }
            }

            if (type == typeof(ProtectionCodeKey) && resourceCache.TryGetValue(name, out List<Resource> resources))
            {
                m_protectionCodeResourceValidator.Validate(name, resources);
            }

            OnResourceRequirementChanged(type, name);
        }

        /// <summary>
        /// Skipped while disposing or when no resource list exists for the name. Each resource is
        /// notified from a copy of the list, so the list may change during the calls; then
        /// ResourceConsumersChanged is raised with the first resource's key, and each in-use
        /// element that handlers put in AffectedElements is validated in one batch.
        /// </summary>
        private void OnResourceRequirementChanged(Type type, string name)
        {
            if (!IsDisposing && m_resourceCache[type].TryGetValue(name, out List<Resource> resources))
            {
                ResourceKey resourceKey = null;

                foreach (Resource resource in resources.ToList())
                {
                    resourceKey = resourceKey ?? resource.Key;
                    resource.RequirementsChanged();
                }

                if (resourceKey != null)
                {
                    try
                    {
                        BeginBatchingValidations();

                        var consumersChangedEventArgs = new ResourceConsumersChangedEventArgs(resourceKey);
                        OnResourceConsumersChanged(consumersChangedEventArgs);

                        foreach (SetupElement element in consumersChangedEventArgs.AffectedElements)
                        {
                            if (element.InUse)
                            {
                                element.Validate();
                            }
                        }
                    }
                    finally
                    {
                        EndBatchingValidations();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the per-key-type structures the first time a key type appears: the name map, a
        /// URI resolver under the type's namespace and an empty requirement map, then raises
        /// ResourceKeyTypesChanged. Other methods index m_requirementsCache and m_resourceCache by
        /// key type and rely on this having run.
        /// </summary>
        private Dictionary<string, List<Resource>> GetResourceCache(ResourceKey key)
        {
            Type keyType = key.GetType();

            if (!m_resourceCache.TryGetValue(keyType, out Dictionary<string, List<Resource>> resourcesOfType))
            {
                resourcesOfType = new Dictionary<string, List<Resource>>();
                m_resourceCache.Add(keyType, resourcesOfType);

                m_uriResolver.Add(ResourceKey.GetUriNamespace(keyType), x => ResolveResourceUri(keyType, x));

                m_requirementsCache.Add(keyType, new Dictionary<string, List<ResourceRequirement>>());

                OnResourceKeyTypesChanged(EventArgs.Empty);
            }

            return resourcesOfType;
        }

        /// <summary>
        /// Looks up by the resource's Name rather than its key's name; a null key, an unknown type
        /// or an unknown name gives the shared empty list.
        /// </summary>
        internal IEnumerable<ResourceRequirement> GetRequirementsForResource(Resource resource)
        {
            List<ResourceRequirement> result;
            if ((resource.Key == null) || !m_requirementsCache.TryGetValue(resource.Key.GetType(), out Dictionary<string, List<ResourceRequirement>> requirementsCache) || !requirementsCache.TryGetValue(resource.Name, out result))
            {
                result = s_emptyRequirements;
            }

            return result;
        }

        public bool ContainsRequirementForResource(Resource resource, Func<ResourceRequirement, bool> predicate)
        {
            return GetRequirementsForResource(resource).Any(predicate);
        }

        /// <summary>
        /// Publishes accumulated ResourcesChanged events, one per key type. The dictionary is
        /// copied and cleared before raising and the loop repeats, so changes recorded by handlers
        /// are published in the same call. Resources are then revalidated and each in-use affected
        /// element is validated once, inside one batch.
        /// </summary>
        private void CommitAggregatedResourceChanges()
        {
            var affectedElementsAsValidationOnly = new HashSet<SetupElement>();

            try
            {
                BeginBatchingValidations();

                while (m_accumulatedResourceChanges.Values.Any())
                {
                    var outstandingRequests = new List<ResourcesChangedEventArgs>(m_accumulatedResourceChanges.Values);
                    m_accumulatedResourceChanges.Clear();

                    foreach (ResourcesChangedEventArgs resourcesChangedEventArgs in outstandingRequests)
                    {
                        OnResourcesChanged(resourcesChangedEventArgs);

                        foreach (SetupElement element in resourcesChangedEventArgs.AffectedElements)
                        {
                            affectedElementsAsValidationOnly.Add(element);
                        }
                    }
                }

                ValidateResources();

                foreach (SetupElement element in affectedElementsAsValidationOnly)
                {
                    if (element.InUse)
                    {
                        element.Validate();
                    }
                }
            }
            finally
            {
                EndBatchingValidations();
            }
        }

        /// <summary>
        /// Key type, then name, then every resource registered under that name in registration
        /// order; the first one is what resolves.
        /// </summary>
        private readonly Dictionary<System.Type, Dictionary<string, List<Resource>>> m_resourceCache = new Dictionary<System.Type, Dictionary<string, List<Resource>>>();

        /// <summary>
        /// Key type, then name, then the requirements consuming it; created alongside
        /// m_resourceCache, and a name's entry is removed when its last requirement goes.
        /// </summary>
        private readonly Dictionary<System.Type, Dictionary<string, List<ResourceRequirement>>> m_requirementsCache = new Dictionary<System.Type, Dictionary<string, List<ResourceRequirement>>>();

        private Resource ResolveResource(Type type, string name)
        {
            Resource result = null;
            if (m_resourceCache.TryGetValue(type, out Dictionary<string, List<Resource>> resourcesOfType) && resourcesOfType.TryGetValue(name, out List<Resource> resources))
            {
                result = resources.FirstOrDefault();
            }

            return result;
        }

        /// <summary>
        /// Yields the Parent of each requirement, so an element holding two requirements on the key
        /// is yielded twice.
        /// </summary>
        public IEnumerable<SetupElement> GetResourceConsumers(ResourceKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (m_requirementsCache.TryGetValue(key.GetType(), out Dictionary<string, List<ResourceRequirement>> requirementsCacheForType) && requirementsCacheForType.TryGetValue(key.Name, out List<ResourceRequirement> requirements))
            {
                foreach (ResourceRequirement requirement in requirements)
                {
                    yield return requirement.Parent;
                }
            }
        }

        /// <summary>
        /// Returns the pending change record for the key's type, creating it on first use, so all
        /// changes of one key type share one record until the next commit.
        /// </summary>
        private ResourcesChangedEventArgs GetAccumulatedResourceChanges(ResourceKey key)
        {
            ResourcesChangedEventArgs result;
            var type = key.GetType();
            if (!m_accumulatedResourceChanges.TryGetValue(type, out result))
            {
                result = new ResourcesChangedEventArgs(type);
                m_accumulatedResourceChanges.Add(type, result);
            }

            return result;
        }

        public event EventHandler<ResourceConsumersChangedEventArgs> ResourceConsumersChanged;

        private void OnResourceConsumersChanged(ResourceConsumersChangedEventArgs args)
        {
            ResourceConsumersChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Live view of the dictionary's keys, so it grows as new key types appear.
        /// </summary>
        public IEnumerable<System.Type> ResourceKeyTypes
        {
            get
            {
                return m_resourceCache.Keys;
            }
        }

        public event EventHandler ResourceKeyTypesChanged;

        protected virtual void OnResourceKeyTypesChanged(EventArgs args)
        {
            ResourceKeyTypesChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Exactly one resource gives its own description; several give the multiple-resource text,
        /// and none gives the no-resource text, both formatted with the key type's display name and
        /// the key name.
        /// </summary>
        public string GetResourceDescription(ResourceKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            Type type = key.GetType();

            string result;
            if (m_resourceCache.TryGetValue(type, out Dictionary<string, List<Resource>> cacheForType) &&
                cacheForType.TryGetValue(key.Name, out List<Resource> resources) &&
                resources.Any())
            {
                if (resources.Count == 1)
                {
                    result = resources.Single().GetDisplayDescription();
                }
                else
                {
                    result = string.Format(CultureInfo.CurrentCulture, SetupsResources.Setup_ResourceDescription_MultipleResource, ResourceKey.GetTypeDisplayName(type), key.Name);
                }
            }
            else
            {
                result = string.Format(CultureInfo.CurrentCulture, SetupsResources.Setup_ResourceDescription_NoResource, ResourceKey.GetTypeDisplayName(type), key.Name);
            }

            return result;
        }
        #endregion

        #region Uri Resolution
        /// <summary>
        /// Splits namespace from description and passes the description to the resolver registered
        /// for that namespace. A URI without a namespace, with an unknown one, or that resolves to
        /// nothing falls back to the root folder, so the result is never null.
        /// </summary>
        public SetupElement ResolveUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentNullException(nameof(uri));
            }

            SetupElement result = null;
            if (TryExtractUriComponents(uri, out string type, out string description) && m_uriResolver.ContainsKey(type))
            {
                result = m_uriResolver[type].Invoke(description);
            }

            return result ?? m_rootFolder;
        }

        /// <summary>
        /// Splits at the first NamespaceSeparator, and both halves must be non-empty: a:b:c gives
        /// type a and description b:c, while :x and a: fail.
        /// </summary>
        private static bool TryExtractUriComponents(string uri, out string type, out string description)
        {
            bool result = false;

            type = null;
            description = null;

            int separatorIndex = uri.IndexOf(NamespaceSeparator);

            if (separatorIndex > 0)
            {
                type = uri.Substring(0, separatorIndex);
                description = uri.Substring(separatorIndex + 1);

                result = !(string.IsNullOrEmpty(type) || string.IsNullOrEmpty(description));
            }

            return result;
        }

        /// <summary>
        /// The part before the first SetupElement.Separator is the resource name, and the rest,
        /// separator included, is resolved relative to the first resource with that name. An
        /// unknown name gives null, which ResolveUri turns into the root folder.
        /// </summary>
        private SetupElement ResolveResourceUri(Type type, string uri)
        {
            SetupElement result = null;

            int separatorIndex = uri.IndexOf(SetupElement.Separator, StringComparison.Ordinal);
            string name = separatorIndex > 0 ? uri.Substring(0, separatorIndex) : uri;

            Resource resource = ResolveResource(type, name);

            if (resource != null)
            {
                if (separatorIndex > 0)
                {
                    string childUri = uri.Substring(separatorIndex);
                    result = resource.ResolveRelativeUri(childUri);
                }
                else
                {
                    result = resource;
                }
            }

            return result;
        }
        #endregion

        #region Implementation of Private Setup Members

        /// <summary>
        /// URI namespace to resolver; the root folder's entry is added at construction, and one
        /// more for each resource key type when it first appears.
        /// </summary>
        private readonly Dictionary<string, Func<string, SetupElement>> m_uriResolver = new Dictionary<string, Func<string, SetupElement>>();

        internal static char NamespaceSeparator => ':';
        #endregion

        #region ISetup Members

        public string VariantName => m_capabilitiesToken == null ?
            Resources.NullVariantName :
            m_capabilitiesToken.VariantName;

        /// <summary>
        /// Null without a capabilities token.
        /// </summary>
        public Version VariantVersion => m_capabilitiesToken?.VariantVersion;

        public string VariantDescription => m_capabilitiesToken == null ?
            string.Empty :
            m_capabilitiesToken.Description;

        public bool HasProtectionCode { get; private set; }

        public ICollection<byte> ProtectionCode => m_variantProperties?.EncryptedProtectionCode;

        public bool HasSeriesProtectionCode { get; private set; }

        public ICollection<byte> SeriesProtectionCode => m_variantProperties?.EncryptedSeriesProtectionCode;

        /// <summary>
        /// Manufacturer choices are offered only when the variant has no protection code of its
        /// own; otherwise the list is empty.
        /// </summary>
        public IEnumerable<string> AvailableManufacturers
        {
            get
            {
                if (!HasProtectionCode)
                {
                    return m_manufacturerNameToProtectionCode.Keys;
                }

                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Returns a new stream over the stored array for a known name, or null for an unknown one;
        /// a null name throws, as Dictionary lookups do.
        /// </summary>
        public MemoryStream GetNamedProtectionCode(string name)
        {
            MemoryStream result = null;

            if (m_manufacturerNameToProtectionCode.ContainsKey(name))
            {
                result = new MemoryStream(m_manufacturerNameToProtectionCode[name]);
            }

            return result;
        }

        /// <summary>
        /// Name of the first manufacturer whose code matches byte for byte, or null when none
        /// matches.
        /// </summary>
        public string GetNameFromProtectionCode(byte[] protectionCode)
        {
            return
                m_manufacturerNameToProtectionCode
                    .FirstOrDefault(m => m.Value.SequenceEqual(protectionCode)).Key;
        }

        #endregion

        private string m_name;

        /// <summary>
        /// Record filled by the open transaction and null between transactions; while it is set,
        /// GetUndoToken hands out the dummy token and Undo and Redo throw.
        /// </summary>
        private UndoRedoRecord m_currentUndoRecord;

        private readonly UndoRedoToken m_dummyToken;

        /// <summary>
        /// Signal whether this setup can be compiled.
        /// </summary>
        private bool m_canCompile = true;

        /// <summary>
        /// Validation results per source element, read by UpdateCanCompile and ValidationResults.
        /// </summary>
        private readonly Dictionary<SetupElement, List<ValidationResult>> m_elementValidationResults = new Dictionary<SetupElement, List<ValidationResult>>();

        private readonly ProtectionCodeResourceValidator m_protectionCodeResourceValidator;

        private readonly IVariant m_capabilitiesToken;

        /// <summary>
        /// Set only while Compile runs.
        /// </summary>
        private InternalProgressEventArgs m_progressEventArgs;

        private bool m_compiling;

        private const string s_logSource = "Setup";

        /// <summary>
        /// Validates resources registered under ProtectionCodeKey. Outside a batch it validates at
        /// once. During a batch it records each name once, validates only wildcard codes (Code
        /// null) straight away, and when the batch ends validates every current resource of each
        /// recorded name, looked up fresh from the cache.
        /// </summary>
        private sealed class ProtectionCodeResourceValidator
        {
            private readonly Setup m_setup;
            private bool m_batching;
            private readonly HashSet<string> m_pendingValidation = new HashSet<string>();

            public ProtectionCodeResourceValidator(Setup setup) => m_setup = setup;

            public void BeginBatchValidation() => m_batching = true;

            public void EndBatchValidation()
            {
                if (m_pendingValidation.Any())
                {
                    if (m_setup.m_resourceCache.TryGetValue(typeof(ProtectionCodeKey), out Dictionary<string, List<Resource>> resource))
                    {
                        foreach (string name in m_pendingValidation)
                        {
                            if (resource.TryGetValue(name, out List<Resource> resources))
                            {
                                Validate(resources);
                            }
                        }
                    }

                    m_pendingValidation.Clear();
                }

                m_batching = false;
            }

            public void Validate(string name, List<Resource> resources)
            {
                if (m_batching)
                {
                    if (!m_pendingValidation.Contains(name))
                    {
                        foreach (Resource resource in resources)
                        {
                            // If we're validating a wildcard resources we need to be sure that we validate the wildcard key.
                            if (resource is ProtectionCode protectionCode && protectionCode.Code == null)
                            {
                                resource.Validate();
                            }
                        }

                        m_pendingValidation.Add(name);
                    }
                }
                else
                {
                    Validate(resources);
                }
            }

            private static void Validate(List<Resource> resources)
            {
                foreach (Resource resource in resources)
                {
                    resource.Validate();
                }
            }
        }

        /// <summary>
        /// Opens a protection-code batch on construction and closes it on Dispose, so a using block
        /// bounds the batch.
        /// </summary>
        private sealed class ResourceRequirementsChangeScope : IDisposable
        {
            private readonly ProtectionCodeResourceValidator m_protectionCodeResourceValidator;

            public ResourceRequirementsChangeScope(ProtectionCodeResourceValidator protectionCodeResourceValidator)
            {
                m_protectionCodeResourceValidator = protectionCodeResourceValidator;
                m_protectionCodeResourceValidator.BeginBatchValidation();
            }

            public void Dispose() => Dispose(true);

            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    m_protectionCodeResourceValidator.EndBatchValidation();
                }
            }
        }

        /// <summary>
        /// Builds a renderer from the top-level nodes only, ordered by name; nodes that return no
        /// renderer are left out.
        /// </summary>
        public SetupRenderer GenerateSetupRenderer()
        {
            var renderer = new SetupRenderer(this);

            foreach (var node in m_rootFolder.Contents.OrderBy(n => n.Name))
            {
                var nodeRenderer = node.InternalGenerateRenderer();
                if (nodeRenderer != null)
                {
                    renderer.Nodes.Add(nodeRenderer);
                }
            }

            return renderer;
        }

        private readonly RootFolder m_rootFolder = new RootFolder();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// One instance per property name, reused for every notification of that property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_validationResultsEventArgs = new PropertyChangedEventArgs("ValidationResults");
        private static readonly PropertyChangedEventArgs s_hasUnsavedChangesEventArgs = new PropertyChangedEventArgs("HasUnsavedChanges");
        private static readonly PropertyChangedEventArgs s_nameEventArgs = new PropertyChangedEventArgs("Name");
        private static readonly PropertyChangedEventArgs s_undoItemsEventArgs = new PropertyChangedEventArgs("UndoItems");
        private static readonly PropertyChangedEventArgs s_redoItemsEventArgs = new PropertyChangedEventArgs("RedoItems");
        private static readonly PropertyChangedEventArgs s_canUndoEventArgs = new PropertyChangedEventArgs("CanUndo");
        private static readonly PropertyChangedEventArgs s_canRedoEventArgs = new PropertyChangedEventArgs("CanRedo");
        private static readonly PropertyChangedEventArgs s_uniqueIdentifierEventArgs = new PropertyChangedEventArgs("UniqueIdentifier");
        private static readonly PropertyChangedEventArgs s_lastSentIdentifierEventArgs = new PropertyChangedEventArgs("LastSentIdentifier");
        private static readonly PropertyChangedEventArgs s_setupMessageEventArgs = new PropertyChangedEventArgs("SetupStatusMessage");
        private static readonly List<ResourceRequirement> s_emptyRequirements = new List<ResourceRequirement>();

        public bool ProtectDiagnosticResources
        {
            get
            {
                return m_protectDiagnosticResources;
            }

            // Writable only while m_haveSetProtectDiagnosticResources is false; the first set
            // stores the value and raises the flag, so any later set throws NotSupportedException.
            set
            {
                if (m_haveSetProtectDiagnosticResources)
                {
                    throw new NotSupportedException("ProtectDiagnosticResources may only be set once.");
                }

                m_protectDiagnosticResources = value;
                m_haveSetProtectDiagnosticResources = true;
            }
        }

        /// <summary>
        /// Set only in the constructor, and only when the variant has a protection code.
        /// </summary>
        public bool IsLocked { get; private set; } = false;
        /// <summary>
        /// Raises PropertyChanged and SetupStatusMessageChanged only when the text differs; it is
        /// changed through InternalSetSetupStatusMessage.
        /// </summary>
        public string SetupStatusMessage
        {
            get { return m_setupStatusMessage; }
            private set
            {
                if (m_setupStatusMessage != value)
                {
                    m_setupStatusMessage = value;
                    OnSetupStatusMessageChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler SetupStatusMessageChanged;

        protected virtual void OnSetupStatusMessageChanged(EventArgs e) 
        {
            OnPropertyChanged(s_setupMessageEventArgs);
            SetupStatusMessageChanged?.Invoke(this, e);
        }

        public IEnumerable<string> Tags { get; }

        internal void InternalSetSetupStatusMessage(string message)
        {
            SetupStatusMessage = message;
        }

        private string m_setupStatusMessage;
        private bool m_hasUnsavedChanges;
        private bool m_protectDiagnosticResources;
        private bool m_haveSetProtectDiagnosticResources;
        private readonly string m_deviceDisplayName;
        private readonly Dictionary<string, byte[]> m_manufacturerNameToProtectionCode;
        /// <summary>
        /// Each instance starts with a new identifier; Load replaces it only for a matching file.
        /// </summary>
        private Guid m_uniqueIdentifier = Guid.NewGuid();
        /// <summary>
        /// Empty until Load reads one or Save is asked to update it.
        /// </summary>
        private Guid m_lastSentIdentifier = Guid.Empty;
        /// <summary>
        /// Concrete resource type, and its non-abstract bases, to key type, filled by AddResource.
        /// </summary>
        private readonly Dictionary<Type, Type> m_resourceKeyLookup = new Dictionary<Type, Type>();
        private readonly CompilationCacheDictionary m_compilationCache = new CompilationCacheDictionary();
        /// <summary>
        /// Pending ResourcesChanged args per key type, filled by AddResource and RemoveResource and
        /// emptied by CommitAggregatedResourceChanges.
        /// </summary>
        private readonly Dictionary<Type, ResourcesChangedEventArgs> m_accumulatedResourceChanges = new Dictionary<Type, ResourcesChangedEventArgs>();
    }
}
