namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using DordaVio.Toolset.Setups.Buttons;

    /// <summary>
    /// Encode-side push-button entry. Its hidden requirement always carries the current PushButton
    /// key, and that requirement's errors are reported on PushButton.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class EncodePushButtonContent : PushButtonContent
    {
        /// <summary>
        /// Written first by Serialize. Deserialize rejects any higher number, so raise this when
        /// the written layout changes and keep older layouts readable.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler pushButtonChanged;

        private static readonly SmartProperty<PushButtonKey, EncodePushButtonContent> s_pushButton;

        private static readonly SmartProperty<PushButtonRequirement, EncodePushButtonContent> s_pushButtonRequirement;

        /// <summary>
        /// Initializes static members of the 
        /// <see cref="EncodePushButtonContent"/> class.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static EncodePushButtonContent()
        {
            ParameterExpression parameter = Expression.Parameter(typeof(EncodePushButtonContent), "content");

            s_pushButton = CreateProperty(
                Expression.Lambda<Func<EncodePushButtonContent, PushButtonKey>>(
                    Expression.Property(parameter, typeof(EncodePushButtonContent).GetMethod("get_PushButton", new Type[0])),
                    parameter),
                new ResourceKeyData<EncodePushButtonContent, PushButtonKey>(
                    (content, key) => content.OnPushButtonChanged(EventArgs.Empty)));
            s_pushButtonRequirement = CreateHiddenProperty(new SmartPropertyData<EncodePushButtonContent, PushButtonRequirement>());
            // Errors from the hidden requirement appear on the PushButton property, where the user
            // can correct them.
            s_pushButton.LinkErrorsFrom(s_pushButtonRequirement);
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="EncodePushButtonContent"/> class.
        /// </summary>
        internal EncodePushButtonContent()
        {
            // Each new entry accepts a null key and starts with the first available press
            // operation. First throws if AvailableOperations is empty.
            s_pushButtonRequirement.SetValue(
                this,
                new PushButtonRequirement(
                    KeyValidation.None,
                    FixedRequirements.Essential)
                {
                    ButtonPressOperation = Buttons.PushButton.AvailableOperations.First()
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

            // Read order must mirror Serialize: version, then base fields, then the key.
            base.Deserialize(reader);
            s_pushButton.Read(this, reader);

            // Brings the requirement key in line with the loaded key, whether or not reading
            // raised the change callback.
            UpdatePushButtonRequirement();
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
            s_pushButton.Write(this, writer);
        }

        /// <summary>
        ///  Gets or sets the <see cref="PushButtonKey"/>.
        /// </summary>
        public PushButtonKey PushButton
        {
            get { return s_pushButton.GetValue(this); }
            set
            {
                // While the parent locks this entry, both the key and its requirement stay
                // unchanged.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_pushButton.SetValue(this, value);
            }
        }

        /// <summary>
        /// Responds to changes in the <see cref="PushButton"/> key.
        /// </summary>
        private void UpdatePushButtonRequirement()
        {
            PushButtonKey buttonKey = this.PushButton;
            s_pushButtonRequirement.GetValue(this).Key = buttonKey;
        }

        /// <summary>
        /// Occurs when a property on the <see cref="PushButton"/> changes.
        /// </summary>
        public event EventHandler PushButtonChanged
        {
            add
            {
                // Lock-free subscribe: retry until no other thread swapped the delegate between
                // the read and the exchange.
                EventHandler original = this.pushButtonChanged;
                EventHandler current = null;
                do
                {
                    current = original;
                    EventHandler updated = (EventHandler)Delegate.Combine(current, value);
                    original = Interlocked.CompareExchange(ref pushButtonChanged, updated, current);
                }
                while (original != current);
            }

            remove
            {
                // Same retry loop as add, removing the handler instead.
                EventHandler original = this.pushButtonChanged;
                EventHandler current = null;
                do
                {
                    current = original;
                    EventHandler updated = (EventHandler)Delegate.Remove(current, value);
                    original = Interlocked.CompareExchange(ref pushButtonChanged, updated, current);
                }
                while (original != current);
            }
        }

        /// <summary>
        /// Raises the <see cref="PushButtonChanged"/> event.
        /// </summary>
        /// <param name="e"><see cref="EventArgs"/> object containing data about the event.</param>
        private void OnPushButtonChanged(EventArgs e)
        {
            // The requirement is updated before subscribers run, so handlers already see the new
            // key in it.
            UpdatePushButtonRequirement();

            if (pushButtonChanged != null)
            {
                pushButtonChanged(this, e);
            }
        }

        /// <summary>
        /// Gets the name to be displayed to the user.
        /// </summary>
        /// <returns>The name to be displayed in the UI.</returns>
        protected override string GetName()
        {
            // With no key there is no display name, and callers get null rather than an empty
            // string.
            if (this.PushButton == null)
            {
                return null;
            }

            return this.PushButton.Name;
        }

        /// <summary>
        /// Gets the name to uniquely identify the type of this
        /// <see cref="EncodePushButtonContent"/> instance
        /// with its parent.
        /// </summary>
        /// <returns>
        /// A name unique from other children of the
        /// same type of parent.
        /// </returns>
        protected override string GetUriTypeName()
        {
            // Fixed text that identifies this kind of child within its parent. Changing it changes
            // how these entries are identified.
            return "PushButton";
        }
    }
}
