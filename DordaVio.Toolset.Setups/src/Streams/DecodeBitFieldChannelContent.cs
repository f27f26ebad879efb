using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Streams {
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
    /// <summary>
    /// <para>Represents content data that should be decoded as a bit field channel.</para>
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DecodeBitFieldChannelContent : PacketContent {
        #region Private Section
        private static readonly SmartProperty<UInt32, DecodeBitFieldChannelContent> s_default =
            CreateProperty<UInt32, DecodeBitFieldChannelContent>(content => content.Default,
            new PersistedUnsignedIntegerData<DecodeBitFieldChannelContent>((content, defaultValue) =>
                content.OnDefaultChanged(EventArgs.Empty)));
        private static readonly SmartProperty<bool, DecodeBitFieldChannelContent> s_hasDefault =
            CreateProperty<bool, DecodeBitFieldChannelContent>(content => content.HasDefault,
            new PersistedBooleanData<DecodeBitFieldChannelContent>((content, hasDefault) => { }));
        private static readonly SmartProperty<TimeoutBehavior, DecodeBitFieldChannelContent> s_timeoutBehavior =
            CreateProperty<TimeoutBehavior, DecodeBitFieldChannelContent>(content => content.TimeoutBehavior,
            new EnumData<DecodeBitFieldChannelContent, TimeoutBehavior>((content, behavior) =>
                content.OnTimeoutBehaviorChanged(EventArgs.Empty)));
        private static readonly SmartProperty<BitFieldChannel, DecodeBitFieldChannelContent> s_channel =
            CreateHiddenProperty<BitFieldChannel, DecodeBitFieldChannelContent>(new SetupElementData<DecodeBitFieldChannelContent, BitFieldChannel>());
        private static readonly SmartProperty<ChannelRequirement, DecodeBitFieldChannelContent> s_channelRequirement =
            CreateHiddenProperty<ChannelRequirement, DecodeBitFieldChannelContent>(new SmartPropertyData<DecodeBitFieldChannelContent, ChannelRequirement>());
        private static readonly SmartProperty<bool, DecodeBitFieldChannelContent> s_isProtected =
            CreateProperty<bool, DecodeBitFieldChannelContent>(content => content.IsProtected, new PersistedBooleanData<DecodeBitFieldChannelContent>(
                (content, isProtected) => content.OnIsProtectedChanged(EventArgs.Empty)));

        private const Int32 s_currentVersion = 2;
        private IOStream m_stream;

        internal DecodeBitFieldChannelContent(Boolean measuresAreInBits)
            : base(measuresAreInBits) {
            // Stored without going through the Channel setter, so no handlers are attached yet.
            // HookupChannel runs in OnInitialized. Channel is still null here, so the new channel
            // has no name and no fields.
            s_channel.SetValue(this, CreateBitFieldChannel());
            // RateOnly with min and max kept equal to the content's rate (see
            // OnPreviewRateChanged). The key stays null until the channel has a name.
            s_channelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { RateConstraintsApply = true });
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // The version comes first and must be checked before anything else is read. Data
            // written by a newer format is refused rather than misread.
            var version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            s_timeoutBehavior.Read(this, reader);
            s_channel.Read(this, reader);
            s_hasDefault.Read(this, reader);
            s_default.Read(this, reader);
            // Version 1 data has no IsProtected value, so it keeps its default of false.
            if (version > 1) {
                s_isProtected.Read(this, reader);
            }

            // Rebuilt after all reads so that the channel's fixed IsProtected matches the value
            // just read. The setter also attaches handlers to the new instance and clears them
            // from the deserialized one.
            Channel = CreateBitFieldChannel();
            UpdateChannelRequirement(Channel.Name);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // The write order must match the read order in Deserialize exactly, with the version
            // first and IsProtected last.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_timeoutBehavior.Write(this, writer);
            s_channel.Write(this, writer);
            s_hasDefault.Write(this, writer);
            s_default.Write(this, writer);
            s_isProtected.Write(this, writer);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the name of the channel that will be decoded
        /// from the container data.
        /// </summary>
        /// <returns>
        /// The name of the channel that will be decoded from the container
        /// data. The default value is an empty <see cref="String"/>.
        /// </returns>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public String Name {
            get { return Channel.Name; }
            set {
                // Guarded by LockedByParent rather than IsEditable.
                if (LockedByParent) {
                    throw new NotEditableException();
                }

                Channel.Name = value;
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Name"/> property changes.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Occurs when the <see cref="Name"/> property changes.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> that contains event data.</param>
        protected override void OnNameChanged(EventArgs e) {
            base.OnNameChanged(e);
            if (NameChanged != null) {
                NameChanged(this, e);
            }
        }

        /// <summary>
        /// <para>Gets or sets the behavior for when communications time out.</para>
        /// </summary>
        /// <value>
        /// <para>One of the enumeration values that specifies the behavior when
        /// communications time out.</para>
        /// <para>The default is <see cref="TimeoutBehavior.Unspecified"/>.</para>
        /// </value>
        public TimeoutBehavior TimeoutBehavior {
            get { return s_timeoutBehavior.GetValue(this); }
            set {
                if (IsEditable) {
                    s_timeoutBehavior.SetValue(this, value);
                }
                else {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// <para>Occurs when the <see cref="TimeoutBehavior"/> property changes.</para>
        /// </summary>
        public event EventHandler TimeoutBehaviorChanged;

        private void OnTimeoutBehaviorChanged(EventArgs e) {
            if (TimeoutBehaviorChanged != null) {
                TimeoutBehaviorChanged(this, e);
            }
        }

        /// <summary>
        /// Gets or sets the default bit mask if the channel cannot be decoded.
        /// </summary>
        /// <value>
        /// The default value to use if the channel cannot be decoded.
        /// </value>
        public UInt32 Default {
            // Until Default is set, the value is derived from the bit fields and follows their
            // changes.
            get { return HasDefault ? s_default.GetValue(this) : DetermineDefault(); }
            set {
                if (IsEditable) {
                    // Setting a value equal to the derived default still records it, so that
                    // HasDefault becomes true. Value and flag change inside one undo token.
                    if (!HasDefault || (s_default.GetValue(this) != value)) {
                        using (GetUndoToken(StreamsResources.SetDefaultUndoToken)) {
                            s_default.SetValue(this, value);
                            s_hasDefault.SetValue(this, true);
                        }
                    }
                }
                else {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Default"/> property changes.
        /// </summary>
        public event EventHandler DefaultChanged;

        private void OnDefaultChanged(EventArgs e) {
            if (DefaultChanged != null) {
                DefaultChanged(this, e);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a default value.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has default value; otherwise, <c>false</c>.
        /// </value>
        public Boolean HasDefault {
            get { return s_hasDefault.GetValue(this); }
        }

        /// <summary>
        /// Gets the bit field channel that will be decoded.
        /// </summary>
        /// <value>The channel holding the <see cref="BitField"/>s.</value>
        public BitFieldChannel Channel {
            get { return s_channel.GetValue(this); }
            private set {
                var currentValue = Channel;
                // Handlers are removed from the old channel before the swap, so its name and mask
                // changes stop reaching this content. BitFieldsChanged is raised as well because
                // BitFields reads through Channel.
                if (value != currentValue) {
                    UnhookChannel();
                    s_channel.SetValue(this, value);
                    HookupChannel();
                    OnChannelChanged(EventArgs.Empty);
                    OnBitFieldsChanged(EventArgs.Empty);
                }
            }
        }

        private void UnhookChannel() {
            if (Channel != null) {
                Channel.NameChanged -= Channel_NameChanged;
                Channel.BitFields.CollectionChanged -= BitFields_CollectionChanged;
                foreach (var bitField in Channel.BitFields) {
                    bitField.BitmaskChanged -= BitField_BitMaskChanged;
                }
            }

            // Clears the requirement key so that an unhooked content requires no channel.
            // HookupChannel restores the key from the new name.
            UpdateChannelRequirement(String.Empty);
        }

        private void HookupChannel() {
            if (Channel != null) {
                UpdateChannelRequirement(Channel.Name);
                Channel.NameChanged += Channel_NameChanged;
                Channel.BitFields.CollectionChanged += BitFields_CollectionChanged;
                foreach (var bitField in Channel.BitFields) {
                    bitField.BitmaskChanged += BitField_BitMaskChanged;
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Channel"/> property changes.
        /// </summary>
        public event EventHandler ChannelChanged;

        /// <summary>
        /// Occurs when the <see cref="Channel"/> property changes.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> that contains event data.</param>
        private void OnChannelChanged(EventArgs e) {
            if (ChannelChanged != null) {
                ChannelChanged(this, e);
            }
        }

        /// <summary>
        /// Gets the definitions of the bit fields.
        /// </summary>
        /// <value>The <see cref="BitFields"/> for the channel.</value>
        public BitFieldCollection BitFields {
            get { return Channel.BitFields; }
        }

        /// <summary>
        /// Occurs when the <see cref="BitFields"/> property changes.
        /// </summary>
        public event EventHandler BitFieldsChanged;

        /// <summary>
        /// Occurs when the <see cref="BitFields"/> property changes.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> that contains event data.</param>
        private void OnBitFieldsChanged(EventArgs e) {
            if (BitFieldsChanged != null) {
                BitFieldsChanged(this, e);
            }
        }

        /// <summary>
        /// Keeps BitmaskChanged subscriptions in step with the collection, so that removed fields
        /// stop triggering revalidation.
        /// </summary>
        private void BitFields_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e) {
            if (e.OldItems != null) {
                foreach (BitField oldBit in e.OldItems) {
                    oldBit.BitmaskChanged -= BitField_BitMaskChanged;
                }
            }
            if (e.NewItems != null) {
                foreach (BitField newBit in e.NewItems) {
                    newBit.BitmaskChanged += BitField_BitMaskChanged;
                }
            }
            // Revalidation waits for initialization, because OnValidate reads m_stream, which is
            // only assigned in OnInitialized.
            if (HasBeenInitialized) {
                Setup.Revalidate(this);
            }
        }

        private void BitField_BitMaskChanged(Object sender, EventArgs e) {
            if (HasBeenInitialized) {
                Setup.Revalidate(this);
            }
        }

        /// <summary>
        /// <para>Gets or sets a value indicating whether the packet content is
        /// decoded from encrypted container data.</para>
        /// </summary>
        /// <value>
        /// <para><see langword="true"/> if the packet content is decoded
        /// from encrypted container data; otherwise, <see langword="false"/></para>
        /// <para>The default is <see langword="false"/>.</para>
        /// </value>
        public Boolean IsProtected {
            get { return s_isProtected.GetValue(this); }
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }

                if (s_isProtected.GetValue(this) != value) {
                    using (GetUndoToken(StreamsResources.SetIsProtectedUndoToken)) {
                        s_isProtected.SetValue(this, value);
                        // DecodeBitFieldChannel fixes IsProtected when it is constructed, so
                        // changing protection needs a new channel instance. It is built inside the
                        // same undo token so both changes are undone together.
                        Channel = CreateBitFieldChannel();
                    }
                }
            }
        }

        /// <summary>
        /// <para>Occurs when the <see cref="IsProtected"/> property changes.</para>
        /// </summary>
        public event EventHandler IsProtectedChanged;

        private void OnIsProtectedChanged(EventArgs e) {
            if (IsProtectedChanged != null) {
                IsProtectedChanged(this, e);
            }
        }

        /// <summary>
        /// <para>Gets a value indicating whether the dongle protection code exists for this stream.</para>
        /// </summary>
        /// <returns>
        /// <para><see langword="true"/> if the dongle protection code exists;
        /// otherwise, <see langword="false"/>.</para>
        /// </returns>
        public Boolean DongleProtectionCodeExists {
            // False before initialization, when Setup is not yet available.
            get { return HasBeenInitialized && Setup.DongleProtectionCodeExists; }
        }
        #endregion

        protected override void OnIsEditableChanged(EventArgs e) {
            base.OnIsEditableChanged(e);
            OnBitFieldsChanged(EventArgs.Empty);
        }

        protected override void OnPreviewIsEditableChanged() {
            base.OnPreviewIsEditableChanged();
            // A fresh copy is built on every editability change. It is locked when not editable,
            // which makes the channel's own edits follow this content.
            var channel = CreateBitFieldChannel();
            if (!IsEditable) {
                channel.Lock();
            }
            Channel = channel;
        }

        protected override void OnPreviewRateChanged(Int32 newRate) {
            var requirement = s_channelRequirement.GetValue(this);
            // Setting minimum and maximum to the same value pins the channel to exactly this rate.
            requirement.Maximum = newRate;
            requirement.Minimum = newRate;
        }

        protected override void OnInitialized() {
            // First throws if there is no IOStream ancestor, so this content must sit below a
            // stream.
            m_stream = GetAncestors(false).OfType<IOStream>().First();
            UnhookChannel();
            HookupChannel();
        }

        protected override void OnValidate() {
            base.OnValidate();

            ClearErrorsForProperty(s_isProtected);

            UInt32 bitMask;
            // Length counts either bits or bytes. Two bytes becomes 16 bits, which gives a mask of
            // 0xFFFF.
            var length = (MeasuresAreInBits) ? Length : Length * 8;
            // Shifting a UInt32 by 32 in C# uses only the low five bits of the count, so 1 << 32
            // gives 1 and the mask would end up 0. A full 32-bit length therefore takes its mask
            // directly. For example, 12 bits gives (1 << 12) - 1 = 0xFFF.
            if (length == 32) {
                bitMask = UInt32.MaxValue;
            }
            else {
                bitMask = (UInt32)1 << length;
                bitMask--;
            }
            foreach (var bitField in BitFields) {
                // A field fails when any bit of its mask lies outside the decoded length. For
                // example, mask 0x1F000 against 16 bits fails.
                if ((bitField.Bitmask & bitMask) != bitField.Bitmask) {
                    AddError(new ValidationResult(this,
                        StreamsResources.Error_BitFieldChannelDoesNotContainEnoughBits,
                        ValidationSeverity.Error));
                }
            }

            // Protection must be matched by the stream. A protected channel inside an unprotected
            // stream is an error that is attached to IsProtected. That error is cleared at the
            // start of each validation.
            if (IsProtected && !m_stream.IsProtected) {
                String message =
                    String.Format(CultureInfo.CurrentCulture,
                        StreamsResources.Error_ProtectedChannelInUnprotectedStream,
                        Name, m_stream.Name);
                AddErrorForProperty(s_isProtected, new ValidationResult(this, message, ValidationSeverity.Error));
            }
        }

        private BitFieldChannel CreateBitFieldChannel() {
            String name = null;
            var oldChannel = Channel;
            if (oldChannel != null) {
                name = oldChannel.Name;
            }
            var channel = new DecodeBitFieldChannel(IsProtected);
            // Bit fields are copied only when the old channel has a name. An unnamed channel is
            // always replaced by an empty one.
            if (!String.IsNullOrEmpty(name)) {
                channel.Name = name;
                foreach (var bitField in BitFields) {
                    var assign = channel.BitFields.Add(bitField.Name);
                    assign.AbbreviatedName = bitField.AbbreviatedName;
                    assign.Bitmask = bitField.Bitmask;
                    assign.DefaultColor = bitField.DefaultColor;
                    assign.DefaultText = bitField.DefaultText;
                    foreach (var entry in bitField.Entries) {
                        assign.Entries.Add(entry.Name, entry.Value, entry.Color);
                    }
                }
            }

            return channel;
        }

        private void Channel_NameChanged(Object sender, EventArgs e) {
            OnNameChanged(EventArgs.Empty);
            // An empty or null name makes the key null.
            UpdateChannelRequirement(Channel.Name);
        }

        private void UpdateChannelRequirement(String name) {
            s_channelRequirement.GetValue(this).Key = String.IsNullOrEmpty(name) ? null : new ChannelKey(name);
        }

        protected override String GetName() {
            return Name;
        }

        /// <summary>
        /// Derives the value used while no explicit default has been set. Each field proposes one
        /// candidate, the last field whose candidate passes wins, and the result is 0 when none
        /// pass or there are no fields.
        /// </summary>
        private UInt32 DetermineDefault() {
            UInt32 currentValue = 0;
            foreach (var bit in BitFields) {
                UInt32 possibleValue = 0;
                // Counts upward from 0 through the entry values in order. Entries 0, 1 and 3 give
                // a candidate of 2. A repeated value also counts, so entries 0 and 0 give 2.
                foreach (var bitValue in bit.Entries.OrderBy(entry => entry.Value)) {
                    if (possibleValue < bitValue.Value) {
                        // Possible value has been skipped, no sense in checking
                        // any other values
                        break;
                    }

                    possibleValue++;
                }

                // The candidate is kept only when every bit of the field's mask is already set in
                // it. With mask 0x3, a candidate of 3 is kept and a candidate of 2 is not.
                var maskedPossible = possibleValue | bit.Bitmask;
                if (possibleValue == maskedPossible) {
                    currentValue = possibleValue;
                }
            }

            return currentValue;
        }
        #region PacketContent Members

        protected override String GetUriTypeName() {
            return "Bit Field";
        }
        #endregion
        private class DecodeBitFieldChannel : BitFieldChannel {
            private readonly Boolean m_isProtected;

            /// <summary>
            /// Protection is fixed for the life of this instance.
            /// </summary>
            public DecodeBitFieldChannel(Boolean isProtected) {
                m_isProtected = isProtected;
            }
            public override Boolean IsProtected
            {
                get { return m_isProtected; }
            }
        }
    }
}
