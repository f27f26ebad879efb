/*
 * Holds the editable, persisted settings shared by every input/output stream kind: name,
 * description, timeout, direction and a protection code. Each is stored through a static
 * smart-property descriptor whose callback raises the matching change event. Derived classes
 * supply their packets through GetPackets and a fixed StreamType. The base class walks those
 * packets to copy its editability onto them, and collects their contents for revalidation and for
 * a uniqueness check in OnValidate. Serialize writes a version number followed by the fields, and
 * Deserialize reads three layouts chosen by that number. Setting a protection code, directly or
 * through Protect and RemoveProtection, refreshes two hidden requirement properties and raises
 * IsProtected notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams {
    /// <summary>
    ///     Defines the base class for an Input/Output Stream.
    ///     
    ///     An IO Stream generically implements the Setup Element
    ///     interface and encapsulates a collection of Packets. The IO Stream framework provides
    ///     a consistent management and presentation layer regardless of the underlying
    ///     communication mechanism.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
    public abstract class IOStream : Resource {
        #region Fields
        /// <summary>
        /// Persistence layout version written by Serialize; Deserialize rejects any larger number
        /// and branches on smaller ones.
        /// </summary>
        private const int s_currentVersion = 3;
        /// <summary>
        /// Timeout bounds in seconds. The minimum is also the constructor's default timeout, and
        /// both bounds are passed to ValidateStreamTimeout from OnValidate.
        /// </summary>
        private const int s_minStreamTimeout = 1;
        private const int s_maxStreamTimeout = 1000;

        /// <summary>
        /// Backing delegates for the four custom events. Each is updated by a compare-and-swap loop
        /// in its accessors and read directly by the matching On... method.
        /// </summary>
        private EventHandler nameChanged;
        private EventHandler descriptionChanged; 
        private EventHandler timeoutChanged;
        private EventHandler protectionCodeChanged;

        /// <summary>
        /// Description descriptor: stores the value per instance, and its change callback raises
        /// DescriptionChanged through OnDescriptionChanged, so the property setter needs no event
        /// code of its own.
        /// </summary>
        private static readonly SmartProperty<string, IOStream> s_description = CreateProperty<string, IOStream>(
            stream => stream.Description,
            new PersistedStringData<IOStream>(
                (stream, description) => stream.OnDescriptionChanged(EventArgs.Empty)
            )
            );

        /// <summary>
        /// Same pattern for Timeout; the callback forwards to OnTimeoutChanged.
        /// </summary>
        private static readonly SmartProperty<TimeSpan, IOStream> s_timeout = CreateProperty<TimeSpan, IOStream>(
            stream => stream.Timeout,
            new PersistedTimeSpanData<IOStream>(
                (stream, timeout) => stream.OnTimeoutChanged(EventArgs.Empty)
            )
            );
        
        /// <summary>
        /// Direction has an empty change callback and no public setter. It is set in the
        /// constructor and otherwise only restored by Deserialize.
        /// </summary>
        private static readonly SmartProperty<IOStreamDirection, IOStream> s_direction = CreateProperty<IOStreamDirection, IOStream>(
                stream => stream.Direction,
                new EnumData<IOStream, IOStreamDirection>(
                    (stream, newDirection) => { }
                )
            );

        /// <summary>
        /// Protection code bytes kept as a MemoryStream. The callback runs OnProtectionCodeChanged,
        /// which also fires IsProtected notifications, revalidates contents and refreshes the
        /// protected-channels requirement.
        /// </summary>
        private static readonly SmartProperty<MemoryStream, IOStream> s_protectionCode = CreateProperty<MemoryStream, IOStream>(
                stream => stream.ProtectionCode,
                new PersistedMemoryStreamData<IOStream>(
                    (stream, newCode) => stream.OnProtectionCodeChanged(EventArgs.Empty)
                )
            );

        /// <summary>
        /// Hidden requirement that UpdateProtectedChannelsRequirement enables when a protection
        /// code is present and disables otherwise. ParticipateInUndo is false, so these toggles are
        /// kept out of undo.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, IOStream> s_protectedChannelsRequirement = CreateHiddenProperty<CoreFunctionalityRequirement, IOStream>(
            new SmartPropertyData<IOStream, CoreFunctionalityRequirement> {
                ParticipateInUndo = false
            });

        /// <summary>
        /// Hidden requirement that holds a copy of the current protection code, or null when the
        /// code is empty; it is rebuilt by UpdateProtectionCodeRequirement.
        /// </summary>
        private static readonly SmartProperty<ProtectionCodeRequirement, IOStream> s_protectionCodeRequirement = CreateHiddenProperty<ProtectionCodeRequirement, IOStream>(
            new SmartPropertyData<IOStream, ProtectionCodeRequirement> {
            });

        /// <summary>
        /// Checks that the collected packet contents have distinct InternalName values. For
        /// example, two contents both named Speed produce results, which OnValidate downgrades to
        /// warnings.
        /// </summary>
        private static readonly AllUniqueValidator<PacketContent, string, IOStream> s_contentUniquenessValidator = new AllUniqueValidator<PacketContent, string, IOStream>(
            content => content.InternalName,
            StreamsResources.PacketContentsMustBeUniquelyNamedInStream
            );

        /// <summary>
        /// Cached event args, so every IsProtected notification reuses one instance.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isProtectedPropertyChangedArgs = new PropertyChangedEventArgs("IsProtected");
        #endregion

        #region Methods That Must Be Overridden By Derived Classes
        /// <summary>
        ///  Gets all of the Packets that are associated with this IO Stream.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected abstract IEnumerable<Packet> GetPackets();
        /// <summary>
        ///     Gets the universally unique identifier for the type (actually the class) of stream implemented by a class that
        ///     derives from IO Stream.  Every class that derives from IO Stream must override this property and
        ///     return a constant unique identifier (guid).
        ///     
        ///     NOTE -- THIS PROPERTY MUST NOT CHANGE or all sorts of bad things will happen because then we won't be able to properly
        ///             locate and create IO Streams that are stored to disk.
        /// </summary>
        public abstract Guid StreamType { get; }
        #endregion
        
        /// <summary>
        ///     Derived classes can call this constructor to build a stream.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Cleaned up by smart property implementation")]
        protected IOStream(IOStreamDirection direction) : base(String.Empty) {
            // Direction is stored first. The protected-channels requirement gets its key before
            // any code exists; then an empty code and a one-second timeout become the defaults.
            s_direction.SetValue(this, direction);
            s_protectedChannelsRequirement.SetValue(this, new CoreFunctionalityRequirement { Key = new CoreFunctionalityKey(CoreFunctionality.ProtectedChannels) });
            // Starting with an empty code leaves the stream unprotected until a code is assigned.
            s_protectionCode.SetValue(this, new MemoryStream());
            // The default equals s_minStreamTimeout, so a new stream sits at the smallest timeout
            // OnValidate accepts without error.
            s_timeout.SetValue(this, TimeSpan.FromSeconds(s_minStreamTimeout));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // The version number is read before anything else because it decides which layout
            // follows; Serialize writes it in the same first position.
            var fileVersion = reader.ReadInt32();
            // A newer layout, such as version 4 against the current 3, is refused with an
            // IOException rather than misread.
            if (fileVersion > s_currentVersion) {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Versions 2 and 3 share the base Resource data plus description, timeout and
            // direction. Only version 3 appends the protection code, so a version 2 file keeps the
            // constructor's empty code.
            if (fileVersion > 1) {
                base.Deserialize(reader);
                s_description.Read(this, reader);
                s_timeout.Read(this, reader);
                s_direction.Read(this, reader);
                if (fileVersion > 2) {
                    s_protectionCode.Read(this, reader);
                }
                
            } else {
                // Before version 2, resources were derived from Smart Elements
                base.DeserializeBase(reader);
                // The order of these reads must match the version 1 layout: editability, a skipped
                // boolean, then the name, description, timeout and direction.
                IsEditable = PersistedBooleanData<IOStream>.Read(reader);
                // Persistence version check is currently being performed earlier so double check is not needed here
                PersistedBooleanData<IOStream>.Read(reader);
                base.Name = PersistedStringData<IOStream>.Read(reader);
                s_description.Read(this, reader);
                s_timeout.Read(this, reader);
                s_direction.Read(this, reader);

                // For version 1 data, a stream that is in use and was saved as not editable is
                // locked after loading.
                if (InUse && !IsEditable) {
                    Lock();
                }
            }
            // Whatever layout was read, both requirement properties are recomputed from the loaded
            // protection code so that they agree with it.
            UpdateProtectedChannelsRequirement();
            UpdateProtectionCodeRequirement();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // Always writes the newest layout, version 3, so saved files include the protection
            // code. The field order must stay in step with the version 3 branch of Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_description.Write(this, writer);
            s_timeout.Write(this, writer);
            s_direction.Write(this, writer);
            s_protectionCode.Write(this, writer);
        }

        /// <summary>
        /// Exports the setup element to the given stream.
        /// </summary>
        /// <param name="writer">The writer that receives the exported stream.</param>
        public void Export(BinaryWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }
            // After the null check, the actual writing is delegated to SetupElementFactory for
            // IOStream.
            SetupElementFactory<IOStream>.Export(writer, this);
        }

        /// <summary>
        /// Copies the stream's IsEditable onto each packet through UpdatePacketsAreEditable, unless
        /// the stream is locked by its parent.
        /// </summary>
        protected override void OnPreviewIsEditableChanged(EventArgs e) {
            UpdatePacketsAreEditable();
        }
        
        /// <summary>
        ///     Gets or sets the name of this IO stream.
        /// </summary>
        public new string Name {
            get {
                return base.Name;
            }
            // Hides the base Name, so assignments through an IOStream reference throw
            // NotEditableException when the stream is not editable; reads pass straight through.
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }
                base.Name = value;
            }
        }

        /// <summary>
        /// Replaces the inherited NameChanged with a local delegate list; OnNameChanged raises both
        /// the base event and this one.
        /// </summary>
        public new event EventHandler NameChanged {
            add {
                EventHandler localNameChanged;
                var updatedNameChanged = nameChanged;
                // The loop retries until no other thread has replaced the list between the read
                // and the swap, so concurrent subscribe or unsubscribe calls are not lost.
                do {
                    localNameChanged = updatedNameChanged;
                    var newNameChanged = (EventHandler)Delegate.Combine(localNameChanged, value);
                    updatedNameChanged = Interlocked.CompareExchange(ref nameChanged, newNameChanged, localNameChanged);
                } while (updatedNameChanged != localNameChanged);
            }
            remove {
                EventHandler localNameChanged;
                var updatedNameChanged = nameChanged;
                do {
                    localNameChanged = updatedNameChanged;
                    var newNameChanged = (EventHandler)Delegate.Remove(localNameChanged, value);
                    updatedNameChanged = Interlocked.CompareExchange(ref nameChanged, newNameChanged, localNameChanged);
                } while (updatedNameChanged != localNameChanged);
            }
        }

        /// <summary>
        /// Base handlers run first, then subscribers to this class's NameChanged.
        /// </summary>
        protected override void OnNameChanged(EventArgs e) {
            base.OnNameChanged(e);
            if (nameChanged != null) {
                nameChanged(this, e);
            }
        }

        /// <summary>
        ///     Gets or sets a description of this IO stream.
        /// </summary>
        public string Description {
            get {
                return s_description.GetValue(this);
            }
            // Follows the same editability rule as Name; the descriptor's callback raises
            // DescriptionChanged.
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }
                s_description.SetValue(this, value);
            }
        }

        /// <summary>
        /// Uses the same lock-free add and remove loop as NameChanged.
        /// </summary>
        public event EventHandler DescriptionChanged {
            add {
                EventHandler localDescriptionChanged;
                var updatedDescriptionChanged = descriptionChanged;
                do {
                    localDescriptionChanged = updatedDescriptionChanged;
                    var newDescriptionChanged = (EventHandler)Delegate.Combine(localDescriptionChanged, value);
                    updatedDescriptionChanged = Interlocked.CompareExchange(ref descriptionChanged, newDescriptionChanged, localDescriptionChanged);
                } while (updatedDescriptionChanged != localDescriptionChanged);
            }
            remove {
                EventHandler localDescriptionChanged;
                var updatedDescriptionChanged = descriptionChanged;
                do {
                    localDescriptionChanged = updatedDescriptionChanged;
                    var newDescriptionChanged = (EventHandler)Delegate.Remove(localDescriptionChanged, value);
                    updatedDescriptionChanged = Interlocked.CompareExchange(ref descriptionChanged, newDescriptionChanged, localDescriptionChanged);
                } while (updatedDescriptionChanged != localDescriptionChanged);
            }
        }

        /// <summary>
        /// Virtual so that derived streams can react; it is invoked from the description
        /// descriptor's change callback.
        /// </summary>
        protected virtual void OnDescriptionChanged(EventArgs e) {
            if (descriptionChanged != null) {
                descriptionChanged(this, e);
            }
        }

        /// <summary>
        ///     Gets or sets the maximum length of time that this stream will wait for an operation before
        ///     generating an error.
        /// </summary>
        public TimeSpan Timeout {
            get {
                return s_timeout.GetValue(this);
            }
            // Any TimeSpan is stored here. Range and fraction limits are only reported later, by
            // ValidateStreamTimeout during validation.
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }
                s_timeout.SetValue(this, value);
            }
        }

        /// <summary>
        /// Uses the same lock-free add and remove loop as NameChanged.
        /// </summary>
        public event EventHandler TimeoutChanged {
            add {
                EventHandler localTimeoutChanged;
                var updatedTimeoutChanged = timeoutChanged;
                do {
                    localTimeoutChanged = updatedTimeoutChanged;
                    var newTimeoutChanged = (EventHandler)Delegate.Combine(localTimeoutChanged, value);
                    updatedTimeoutChanged = Interlocked.CompareExchange(ref timeoutChanged, newTimeoutChanged, localTimeoutChanged);
                } while (updatedTimeoutChanged != localTimeoutChanged);
            }
            remove {
                EventHandler localTimeoutChanged;
                var updatedTimeoutChanged = timeoutChanged;
                do {
                    localTimeoutChanged = updatedTimeoutChanged;
                    var newTimeoutChanged = (EventHandler)Delegate.Remove(localTimeoutChanged, value);
                    updatedTimeoutChanged = Interlocked.CompareExchange(ref timeoutChanged, newTimeoutChanged, localTimeoutChanged);
                } while (updatedTimeoutChanged != localTimeoutChanged);
            }
        }

        /// <summary>
        /// Called by the timeout descriptor's change callback.
        /// </summary>
        protected virtual void OnTimeoutChanged(EventArgs e) {
            if (timeoutChanged != null) {
                timeoutChanged(this, e);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public MemoryStream ProtectionCode {
            get {
                // Returns a fresh read-only copy of the stored bytes, or an empty read-only stream
                // when nothing is stored. Callers therefore cannot change the stored code through
                // the result.
                var code = s_protectionCode.GetValue(this);
                return new MemoryStream(code != null ? code.ToArray() : new byte[0], false);
            }
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }

                // Null is turned into an empty stream; this is how RemoveProtection clears the
                // code.
                if (value == null) {
                    value = new MemoryStream();
                }

                // The comparison is by reference. Assigning the same stream object again does
                // nothing, while a different stream holding identical bytes is still stored.
                if (!ReferenceEquals(s_protectionCode.GetValue(this), value)) {
                    // The store and the requirement update are grouped under one undo token.
                    using (GetUndoToken(StreamsResources.SetProtectionCodeUndoToken)) {
                        s_protectionCode.SetValue(this, value);
                        UpdateProtectionCodeRequirement();
                    }
                }
            }
        }

        public event EventHandler ProtectionCodeChanged {
            add {
                EventHandler localProtectionCodeChanged;
                var updatedProtectionCodeChanged = protectionCodeChanged;
                do {
                    localProtectionCodeChanged = updatedProtectionCodeChanged;
                    var newProtectionCodeChanged = (EventHandler)Delegate.Combine(localProtectionCodeChanged, value);
                    updatedProtectionCodeChanged = Interlocked.CompareExchange(ref protectionCodeChanged, newProtectionCodeChanged, localProtectionCodeChanged);
                } while (updatedProtectionCodeChanged != localProtectionCodeChanged);
            }
            remove {
                EventHandler localProtectionCodeChanged;
                var updatedProtectionCodeChanged = protectionCodeChanged;
                do {
                    localProtectionCodeChanged = updatedProtectionCodeChanged;
                    var newProtectionCodeChanged = (EventHandler)Delegate.Remove(localProtectionCodeChanged, value);
                    updatedProtectionCodeChanged = Interlocked.CompareExchange(ref protectionCodeChanged, newProtectionCodeChanged, localProtectionCodeChanged);
                } while (updatedProtectionCodeChanged != localProtectionCodeChanged);
            }
        }

        /// <summary>
        /// Runs after a code change in this order: notify subscribers, raise IsProtected
        /// notifications, ask the setup to revalidate every collected packet content once
        /// initialized, then refresh the protected-channels requirement.
        /// </summary>
        protected virtual void OnProtectionCodeChanged(EventArgs e) {
            if (protectionCodeChanged != null) {
                protectionCodeChanged(this, e);
            }

            OnIsProtectedChanged(EventArgs.Empty);
            if (HasBeenInitialized) {
                var contents = GetStreamPacketContent();
                foreach (var content in contents) {
                    Setup.Revalidate(content);
                }
            }
            UpdateProtectedChannelsRequirement();
        }

        /// <summary>
        /// Gets a boolean property that indicates whether a protection code exists
        /// on the dongle, whether the dongle has been initialized.
        /// </summary>
        /// <seealso cref="Setup.CheckDongleProtectionCode"/>
        public bool DongleProtectionCodeExists {
            get {
                // Short-circuits to false before initialization, so Setup is consulted only after
                // the stream has been initialized.
                return HasBeenInitialized && Setup.DongleProtectionCodeExists;
            }
        }

        /// <summary>
        /// Gets a boolean property that indicates whether the stream is currently 
        /// the protected with the same protection code installed on the dongle.
        /// </summary>
        public bool ProtectionCodeMatchesDongle {
            get {
                // An empty code never matches, so an unprotected stream yields false without the
                // dongle check being made.
                var protectionCode = ProtectionCode;
                return protectionCode.Length > 0 && Setup.CheckDongleProtectionCode(ProtectionCode);
            }
        }

        /// <summary>
        /// Called from Deserialize and OnProtectionCodeChanged. Length comes from the getter's
        /// copy, so a missing stored code counts as zero.
        /// </summary>
        private void UpdateProtectedChannelsRequirement() {
            if (ProtectionCode.Length != 0) {
                s_protectedChannelsRequirement.Enable(this);
            } else {
                s_protectedChannelsRequirement.Disable(this);
            }
        }

        /// <summary>
        /// Builds a new requirement around the getter's copy of the code. For example, a 16-byte
        /// code yields a requirement carrying those 16 bytes and the channel protection key, while
        /// an empty code stores null.
        /// </summary>
        private void UpdateProtectionCodeRequirement() {
            ProtectionCodeRequirement requirement = null;
            var protectionCode = ProtectionCode;
            if (protectionCode.Length > 0) {
                requirement = new ProtectionCodeRequirement { ProtectionCode = protectionCode, Key = DordaVio.Toolset.Setups.ProtectionCode.ChannelProtectionKey };
            }
            s_protectionCodeRequirement.SetValue(this, requirement);
        }


        /// <summary>
        ///     Gets the direction that this IO Stream operates (receive or transmit).
        /// </summary>
        public IOStreamDirection Direction {
            // Read-only: the value set in the constructor or read back by Deserialize.
            get {
                return s_direction.GetValue(this);
            }
        }

        /// <summary>
        /// Sealed so derived streams cannot redefine it. It is true exactly when the stored code is
        /// non-null and holds at least one byte.
        /// </summary>
        public sealed override bool IsProtected {
            get {
                var protectionCode = s_protectionCode.GetValue(this);
                return protectionCode != null && protectionCode.Length > 0;
            }
        }

        /// <summary>
        /// Adds a PropertyChanged notification for IsProtected on top of the base behaviour.
        /// </summary>
        protected override void OnIsProtectedChanged(EventArgs e) {
            base.OnIsProtectedChanged(e);
            OnPropertyChanged(s_isProtectedPropertyChangedArgs);
        }
        
        /// <summary>
        /// After base initialization, the packets take the stream's editability.
        /// </summary>
        protected override void OnInitialized() {
            base.OnInitialized();
            UpdatePacketsAreEditable();
        }

        /// <summary>
        /// When LockedByParent is true the packets are left alone; otherwise each packet from
        /// GetPackets gets the stream's IsEditable value.
        /// </summary>
        private void UpdatePacketsAreEditable() {
            if (!LockedByParent) {
                foreach (var packet in GetPackets()) {
                    packet.IsEditable = IsEditable;
                }
            }
        }

        /// <summary>
        /// Protects this IO stream with the dongle protection code.  Upon
        /// successfully executing this command, other channels (including but
        /// not limited to other IO streams) may not be added, duplicated or 
        /// removed while this IO stream is protected.  They may still be 
        /// individually modified however.
        /// </summary>
        public void Protect() {
            // Editability is checked before the dongle, so a stream that is not editable fails
            // with NotEditableException even when a dongle is present.
            if (!IsEditable) {
                throw new NotEditableException();
            }

            if (!DongleProtectionCodeExists) {
                throw new InvalidOperationException("A valid dongle is required to protect a stream.");
            }
            // Goes through the ProtectionCode setter, so the undo token, requirement updates and
            // change events all apply.
            ProtectionCode = Setup.DongleProtectionCode;
        }

        /// <summary>
        ///     Removes protection from this IO stream by installing an
        ///     empty protection code.  Note that the stream must be
        ///     protected with the dongle's protection code before running
        ///     this command.
        /// </summary>
        public void RemoveProtection() {
            if (!IsEditable) {
                throw new NotEditableException();
            }

            // Protection can only be removed when the dongle's code matches the stored one. An
            // unprotected stream also fails here, because an empty code never matches.
            if (!ProtectionCodeMatchesDongle) {
                throw new InvalidOperationException("A valid dongle is required to remove protection from a stream.");
            }
            // The setter turns null into an empty code.
            ProtectionCode = null;
        }

        protected override void OnValidate() {
            base.OnValidate();

            // Earlier timeout results are cleared first, so each validation pass reports only
            // current timeout problems.
            ClearErrorsForProperty(s_timeout);
            // The base call passes whole-second bounds of 1 to 1000 and disallows fractions;
            // derived classes can override ValidateStreamTimeout to change how the check is done.
            ValidateStreamTimeout(s_minStreamTimeout, s_maxStreamTimeout, false);

            var contents = GetStreamPacketContent();
            var uniquenessResults = s_contentUniquenessValidator.Validate(this, contents);
            // Name clashes are downgraded to warnings before being added, so they are not reported
            // as errors.
            if (uniquenessResults.Any()) {
                foreach (var result in uniquenessResults) {
                    result.Severity = ValidationSeverity.Warning;
                }
                AddErrors(uniquenessResults);
            }
        }

        /// <summary>
        /// Validates the stream timeout given the specified parameters.
        /// </summary>
        /// <param name="minimumTimeout">The minimum allowable timeout value, in seconds.</param>
        /// <param name="maximumTimeout">The maximum allowable timeout value, in seconds.</param>
        /// <param name="allowFractionalTimeouts">A value indicating whether or not to allow fractional timeout values.</param>
        protected virtual void ValidateStreamTimeout(int minimumTimeout, int maximumTimeout, bool allowFractionalTimeouts) {
            // Checks stop at the first failure. A 0.5 second timeout with a minimum of 1 gets only
            // the too-small error, never the fraction warning.
            if (Timeout.TotalSeconds < minimumTimeout) {
                AddErrorForProperty(s_timeout, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, StreamsResources.TimeoutTooSmall, minimumTimeout), ValidationSeverity.Error));
                return;
            }

            if (Timeout.TotalSeconds > maximumTimeout) {
                AddErrorForProperty(s_timeout, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, StreamsResources.TimeoutTooLarge, maximumTimeout), ValidationSeverity.Error));
                return;
            }

            // Only the milliseconds component is tested, so 2.5 seconds (500 ms) warns, while
            // exactly 2 seconds does not.
            if (!allowFractionalTimeouts) {
                var extraMilliseconds = Timeout.Milliseconds != 0;
                if (extraMilliseconds) {
                    AddErrorForProperty(s_timeout, new ValidationResult(this, StreamsResources.OnlyTheIntegerPartOfTheTimeoutWillBeUsed, ValidationSeverity.Warning));
                }
            }
        }

        /// <summary>
        /// Flattens packet contents for the uniqueness check and for revalidation. Multiplex
        /// identifiers are skipped, a multiplexed region is replaced by the contents of all its
        /// sequences, and other contents are added unchanged, in packet order.
        /// </summary>
        private List<PacketContent> GetStreamPacketContent() {
            var allContent = new List<PacketContent>();

            foreach (var packet in GetPackets()) {
                foreach (var content in packet.Contents.Where(c => !(c is MultiplexIdentifierContent))) {
                    var region = content as MultiplexedRegionContent;
                    if (region != null) {
                        foreach (var sequenceContent in region.Sequences.SelectMany(sequence => sequence.Contents)) {
                            allContent.Add(sequenceContent);
                        }
                        // The region itself is not added, only its inner contents.
                        continue;
                    }
                    allContent.Add(content);
                }
            }

            return allContent;
        }
    }
}
