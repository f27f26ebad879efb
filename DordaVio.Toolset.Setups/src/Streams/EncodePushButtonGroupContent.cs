namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq.Expressions;
    using System.Threading;
    using DordaVio.Toolset.Setups.Channels;

    /// <summary>
    /// Encode-direction push-button group. Its Name doubles as the key of the channel it requires,
    /// so renaming the group retargets Channel and the hidden channel requirement.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class EncodePushButtonGroupContent : PushButtonGroupContent
    {
        /// <summary>
        /// Written first by Serialize. Deserialize rejects any higher number, so raise this when
        /// the written layout changes.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler nameChanged;

        private static readonly SmartProperty<string, EncodePushButtonGroupContent> s_name;

        private static readonly SmartProperty<ChannelRequirement, EncodePushButtonGroupContent> s_channelRequirement;

        /// <summary>
        /// Initializes static members of the 
        /// <see cref="EncodePushButtonGroupContent"/> class.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static EncodePushButtonGroupContent()
        {
            ParameterExpression parameter = Expression.Parameter(typeof(EncodePushButtonGroupContent), "content");

            s_name = CreateProperty(
                Expression.Lambda<Func<EncodePushButtonGroupContent, string>>(
                    Expression.Property(parameter, typeof(EncodePushButtonGroupContent).GetMethod("get_Name", new Type[0])),
                    parameter),
                new PersistedStringData<EncodePushButtonGroupContent>(
                    (content, name) => content.OnNameChanged(EventArgs.Empty)));
            s_channelRequirement = CreateHiddenProperty(new SmartPropertyData<EncodePushButtonGroupContent, ChannelRequirement>());
            // Errors from the hidden channel requirement are reported on the Name property.
            s_name.LinkErrorsFrom(s_channelRequirement);

        }

        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="EncodePushButtonGroupContent"/> class.
        /// </summary>
        /// <param name="measuresAreInBits">
        /// Boolean value indicating if the
        /// grouping of this object is bits (true)
        /// or symbols (false).
        /// </param>
        internal EncodePushButtonGroupContent(bool measuresAreInBits)
            : base(IOStreamDirection.Encode, measuresAreInBits)
        {
            // The channel must exist on the system and the quantity constraint applies, starting
            // from the default quantity. The preferred rate is checked, but missing it is not an
            // error. That rate is filled in later by OnPreviewRateChanged.
            s_channelRequirement.SetValue(
                this,
                new ChannelRequirement(
                    KeyValidation.None,
                    FixedRequirements.Essential)
                {
                    PreferredRateConstraintApplies = true,
                    GiveErrorIfFailToMeetPreferredRate = false,
                    IsRequiredOnSystem = true,
                    Quantity = default(Quantity),
                    QuantityConstraintApplies = true
                });
        }

        /// <summary>
        /// Populates all properties from the given reader.
        /// </summary>
        /// <param name="reader">Reader to use.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Read order must mirror Serialize: version, then base fields, then the name.
            base.Deserialize(reader);
            s_name.Read(this, reader);

            // Channel is not persisted, so after loading it is rebuilt from Name along with the
            // requirement key.
            UpdateChannelRequirement();
        }

        /// <summary>
        /// Writes all properties for this data to the 
        /// given writer.
        /// </summary>
        /// <param name="writer">Writer to use.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_name.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the name of this push button group.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Naming",
            "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public string Name
        {
            get { return s_name.GetValue(this); }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_name.SetValue(this, value);
            }
        }

        /// <summary>
        /// Responds to changes in the <see cref="Name"/> property.
        /// </summary>
        private void UpdateChannelRequirement()
        {
            // One new key per call, shared by the requirement and Channel, so the two always name
            // the same channel.
            ChannelKey channelKey = new ChannelKey(this.Name);
            s_channelRequirement.GetValue(this).Key = channelKey;
            Channel = channelKey;
        }

        /// <summary>
        /// Occurs when the <see cref="Name"/>
        /// property changes.
        /// </summary>
        public event EventHandler NameChanged
        {
            add
            {
                EventHandler original = this.nameChanged;
                EventHandler current = null;
                do
                {
                    current = original;
                    EventHandler updated = (EventHandler)Delegate.Combine(current, value);
                    original = Interlocked.CompareExchange(ref nameChanged, updated, current);
                }
                while (original != current);
            }

            remove
            {
                EventHandler original = this.nameChanged;
                EventHandler current = null;
                do
                {
                    current = original;
                    EventHandler updated = (EventHandler)Delegate.Remove(current, value);
                    original = Interlocked.CompareExchange(ref nameChanged, updated, current);
                }
                while (original != current);
            }
        }

        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// <see cref="EventArgs"/> object containing information about the event.
        /// </param>
        protected override void OnNameChanged(EventArgs e)
        {
            // Order: base handling first, then the channel update, then subscribers. Handlers
            // therefore see Channel already matching the new name.
            base.OnNameChanged(e);
            UpdateChannelRequirement();

            if (nameChanged != null)
            {
                nameChanged(this, e);
            }
        }

        /// <summary>
        /// Gets the <see cref="ChannelKey"/> of the channel this object
        /// references.
        /// </summary>
        public ChannelKey Channel
        {
            get;
            private set;
        }

        /// <summary>
        /// Called when the <see cref="PacketContent.PreviewRate"/> has changed.
        /// </summary>
        /// <param name="newRate">The new rate.</param>
        protected override void OnPreviewRateChanged(int newRate)
        {
            // Only the preferred rate follows the preview rate. Per the constructor settings,
            // failing to meet it raises no error.
            s_channelRequirement.GetValue(this).PreferredRate = newRate;
        }

        /// <summary>
        /// Gets the name to be displayed to the user.
        /// </summary>
        /// <returns>The name to be displayed in the UI.</returns>
        protected override string GetName()
        {
            return this.Name;
        }

        /// <summary>
        /// Gets the name to uniquely identify the type of this
        /// <see cref="EncodePushButtonGroupContent"/> instance
        /// with its parent.
        /// </summary>
        /// <returns>
        /// A name unique from other children of the
        /// same type of parent.
        /// </returns>
        protected override string GetUriTypeName()
        {
            // Fixed text that identifies this kind of child within its parent. Changing it changes
            // how these groups are identified.
            return "Push Button Group";
        }
    }
}
