using System;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups.Buttons;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// <see cref="SetupElement"/> object that defines a decode push button group.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    #pragma warning disable 612, 618 // don't complain about obsolete members
    public sealed class DecodePushButtonGroupContent : PushButtonGroupContent
    #pragma warning restore 612, 618
    {
        /// <summary>
        /// Version 2 appended IsProtected after the timeout behavior. Version 1 streams end before
        /// it.
        /// </summary>
        private const Int32 s_currentVersion = 2;

        /// <summary>
        /// This is set in OnInitialized. OnValidate dereferences it, so validation requires
        /// initialization to have run.
        /// </summary>
        private IOStream m_stream;

        /// <summary>
        /// Creates a new instance of the <see cref="DecodePushButtonGroupContent"/> class.
        /// </summary>
        /// <param name="measuresAreInBits">Whether measures start and end positions are in bits instead of bytes.</param>
        internal DecodePushButtonGroupContent(Boolean measuresAreInBits)
            : base(IOStreamDirection.Decode, measuresAreInBits)
        {
            // The key stays null until CreatePushButtonGroup runs. Minimum and Maximum are pinned
            // to the rate in UpdateRateRequirements.
            s_channelRequirement.SetValue(
                this,
                new ChannelRequirement(KeyValidation.None, FixedRequirements.RequiredOnSystem | FixedRequirements.Essential)
                { RateConstraintsApply = true });
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            { throw new IOException(PersistenceVersionTooNew); }
            base.Deserialize(reader);
            s_name.Read(this, reader);
            s_timeoutBehavior.Read(this, reader);
            // A version 1 stream carries no protection flag, so IsProtected keeps its value from
            // before the read.
            if (version > 1)
            { s_isProtected.Read(this, reader); }
            // The group is rebuilt only after every field is read. Before initialization, this
            // call does nothing.
            CreatePushButtonGroup();
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The current version is always written, including IsProtected, so older data is
            // upgraded on save.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_name.Write(this, writer);
            s_timeoutBehavior.Write(this, writer);
            s_isProtected.Write(this, writer);
        }

        /// <summary>
        /// Represents the channel representing the collection of buttons in this group.
        /// </summary>
        public ChannelKey Channel { get; private set; }

        #region Name Property

        /// <summary>
        /// Gets or sets the name of this element.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public String Name
        {
            get
            { return s_name.GetValue(this); }
            set
            {
                // Name checks only the parent lock, whereas TimeoutBehavior and IsProtected check
                // IsEditable, which also includes the parent lock.
                if (LockedByParent)
                { throw new NotEditableException(); }

                // String inequality compares by value, so reassigning the same name records no
                // undo entry and triggers no rebuild.
                if(s_name.GetValue(this) != value)
                {
                    using(GetUndoToken(StreamsResources.SetNameUndoToken))
                    {
                        s_name.SetValue(this, value);
                        // The group and channel key are rebuilt within the same undo scope, so the
                        // key follows the new name.
                        CreatePushButtonGroup();
                    }
                }
            }
        }
        /// <summary>
        /// Called when <see cref="Name"/> changes.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Called when <see cref="Name"/> changes.
        /// </summary>
        /// <param name="e">Event data describing the change.</param>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            if (NameChanged != null)
            { NameChanged(this, e); }
        }

        #endregion

        #region TimeoutBehavior Property

        /// <summary>
        /// Gets or sets the time signal channel timeout behavior.
        /// </summary>
        public TimeoutBehavior TimeoutBehavior
        {
            get
            { return s_timeoutBehavior.GetValue(this); }
            set
            {
                // The timeout behavior is not part of the built group, so this setter triggers no
                // rebuild.
                if(!IsEditable)
                { throw new NotEditableException(); }

                s_timeoutBehavior.SetValue(this, value);
            }
        }
        /// <summary>
        /// Called when <see cref="TimeoutBehavior"/> changes.
        /// </summary>
        public event EventHandler TimeoutBehaviorChanged;

        /// <summary>
        /// Called when <see cref="TimeoutBehavior"/> changes.
        /// </summary>
        /// <param name="e">Event data describing the change.</param>
        private void OnTimeoutBehaviorChanged(EventArgs e)
        {
            if(TimeoutBehaviorChanged != null)
            { TimeoutBehaviorChanged(this, e); }
        }

        #endregion

        #region IsProtected Property

        /// <summary>
        /// Determines whether the push button group is protected.
        /// </summary>
        public Boolean IsProtected
        {
            get
            { return s_isProtected.GetValue(this); }
            set
            {
                if(!IsEditable)
                { throw new NotEditableException(); }

                if(s_isProtected.GetValue(this) != value)
                {
                    using(GetUndoToken(StreamsResources.SetIsProtectedUndoToken))
                    {
                        s_isProtected.SetValue(this, value);
                        // Protection is fixed when the group is constructed, so any change needs a
                        // new group.
                        CreatePushButtonGroup();
                    }
                }
            }
        }
        /// <summary>
        /// Called when the <see cref="IsProtected"/> property changes.
        /// </summary>
        public event EventHandler IsProtectedChanged;

        /// <summary>
        /// Called when the <see cref="IsProtected"/> property changes.
        /// </summary>
        /// <param name="e">Event parameters describing the change.</param>
        private void OnIsProtectedChanged(EventArgs e)
        {
            if(IsProtectedChanged != null)
            { IsProtectedChanged(this, e); }
        }
        #endregion

        /// <inheritdoc/>
        protected override void OnPreviewRateChanged(Int32 newRate)
        {
            // This runs before the rate changes, keeping the channel requirement in step with the
            // new rate.
            UpdateRateRequirements(newRate);
        }

        private void UpdateRateRequirements(Int32 newRate)
        {
            ChannelRequirement timeRequirements = s_channelRequirement.GetValue(this);
            // Maximum and Minimum are set to the same value, so the channel must run at exactly
            // this rate: a rate of 100 gives a minimum of 100 and a maximum of 100. The shared
            // requirement object is changed in place.
            timeRequirements.Maximum = newRate;
            timeRequirements.Minimum = newRate;
        }

        /// <inheritdoc/>
        protected override void OnButtonsChanged(NotifyCollectionChangedEventArgs args)
        {
            base.OnButtonsChanged(args);
            // The rebuild follows base revalidation, so added, removed or reordered buttons reach
            // the group.
            CreatePushButtonGroup();
        }

        private void CreatePushButtonGroup()
        {
            // Calls made before initialization leave Channel untouched. OnInitialized performs the
            // first real build.
            if(HasBeenInitialized)
            {
                PushButtonGroup pushButtons = null;
                ChannelKey key = null;

                // Without a name, the group, the requirement key and Channel are all set to null.
                if (!String.IsNullOrEmpty(Name))
                {
                    // We construct the collection of push buttons here
                    pushButtons = new DecodePushButtonGroup(IsProtected)
                    {
                        Name = this.Name
                    };

                    foreach (PushButtonContent button in Buttons)
                    { pushButtons.Buttons.Add(button.InternalName, false, PushButtonInversion.None); }

                    // Lock is called only once every button has been added.
                    pushButtons.Lock();

                    // The key comes from the group name, which equals Name: a group named "Panel"
                    // yields channel key "Panel".
                    key = new ChannelKey(pushButtons.Name);
                }

                // These three are updated together so the stored group, the requirement key and
                // Channel never disagree.
                s_pushButtonGroup.SetValue(this, pushButtons);
                s_channelRequirement.GetValue(this).Key = key;
                Channel = key;
            }
        }

        #region SetupElement Overrides

        /// <inheritdoc/>
        protected override void OnValidate()
        {
            base.OnValidate();

            // Both properties are cleared first, so fixed problems drop their old errors.
            ClearErrorsForProperty(s_name);
            ClearErrorsForProperty(s_isProtected);

            if(String.IsNullOrEmpty(Name))
            { AddErrorForProperty(s_name, new ValidationResult(this, StreamsResources.PushButtonGroupMustBeNamed, ValidationSeverity.Error)); }

            // A protected group inside an unprotected stream is an error. An unprotected group
            // inside a protected stream is allowed.
            if (this.IsProtected && !m_stream.IsProtected)
            {
                String message =
                    String.Format(
                        CultureInfo.CurrentCulture,
                        StreamsResources.Error_ProtectedChannelInUnprotectedStream,
                        Name,
                        m_stream.Name);
                AddErrorForProperty(s_isProtected, new ValidationResult(this, message, ValidationSeverity.Error));
            }
        }

        /// <inheritdoc/>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // First() throws InvalidOperationException when no IOStream ancestor exists. The first
            // one yielded by GetAncestors is used.
            m_stream = this.GetAncestors(false).OfType<IOStream>().First();

            // This is the first build to take effect, since HasBeenInitialized now allows it.
            CreatePushButtonGroup();
        }

        /// <inheritdoc/>
        protected override String GetName()
        { return Name; }

        #endregion

        #region Other Overrides

        /// <inheritdoc/>
        protected override string GetUriTypeName()
        {
            // The type name shown for this element is "Push Button Group".
            return "Push Button Group";
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Specialized <see cref="PushButtonGroup"/> representing the exposed interface to the engine.
        /// </summary>
        private class DecodePushButtonGroup : PushButtonGroup
        {
            /// <summary>
            /// This is captured once in the constructor, which is why changing IsProtected rebuilds
            /// the whole group.
            /// </summary>
            private readonly Boolean m_isProtected;

            /// <summary>
            /// Creates a new instance of the <see cref="DecodePushButtonGroup"/> class.
            /// </summary>
            /// <param name="isProtected">Protection state of the group.</param>
            public DecodePushButtonGroup(Boolean isProtected)
                : base(DataType.U32, PushButtonDebounceOption.AlreadyDebounced)
            {
                m_isProtected = isProtected;
            }

            /// <inheritdoc/>
            public override Boolean IsProtected
            { get { return m_isProtected; } }
        }
        #endregion

        #region Smart Properties

        /// <summary>
        /// The smart property representing the <see cref="Name"/> property.
        /// </summary>
        private static readonly SmartProperty<String, DecodePushButtonGroupContent> s_name =
            CreateProperty<String, DecodePushButtonGroupContent>(
                content => content.Name,
                new PersistedStringData<DecodePushButtonGroupContent>(
                    (content, newName) =>
                    { content.OnNameChanged(EventArgs.Empty); }));

        /// <summary>
        /// The smart property representing the <see cref="TimeoutBehavior"/> property.
        /// </summary>
        private static readonly SmartProperty<TimeoutBehavior, DecodePushButtonGroupContent> s_timeoutBehavior =
            CreateProperty<TimeoutBehavior, DecodePushButtonGroupContent>(
                content => content.TimeoutBehavior,
                new EnumData<DecodePushButtonGroupContent, TimeoutBehavior>(
                    (content, behavior) =>
                    { content.OnTimeoutBehaviorChanged(EventArgs.Empty); }));

        /// <summary>
        /// The hidden smart property holding the push button group.
        /// </summary>
        #pragma warning disable 0169
        private static readonly SmartProperty<PushButtonGroup, DecodePushButtonGroupContent> s_pushButtonGroup =
        #pragma warning restore 0169
            CreateHiddenProperty<PushButtonGroup, DecodePushButtonGroupContent>(
                new SmartPropertyData<DecodePushButtonGroupContent, PushButtonGroup>());

        /// <summary>
        /// The hidden smart property holding the channel requirement of the <see cref="Channel"/>.
        /// </summary>
        #pragma warning disable 0169
        private static readonly SmartProperty<ChannelRequirement, DecodePushButtonGroupContent> s_channelRequirement =
        #pragma warning restore 0169
            CreateHiddenProperty<ChannelRequirement, DecodePushButtonGroupContent>(
                new SmartPropertyData<DecodePushButtonGroupContent, ChannelRequirement>());

        /// <summary>
        /// The smart property representing the <see cref="IsProtected"/> property.
        /// </summary>
        private static readonly SmartProperty<Boolean, DecodePushButtonGroupContent> s_isProtected =
            CreateProperty<Boolean, DecodePushButtonGroupContent>(
                content => content.IsProtected,
                new PersistedBooleanData<DecodePushButtonGroupContent>(
                    (content, isProtected) =>
                    { content.OnIsProtectedChanged(EventArgs.Empty); }));

        #endregion
    }
}
