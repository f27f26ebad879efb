using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Setups.Buttons;
using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.Latches
{
    /// <summary>
    /// A button press latch type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class ButtonPressTriggeredLatch : Latch
    {
        /// <summary>
        /// The current reader/writer version number.
        /// </summary>
        private const int s_currentVersion = 1;

        #region Properties

        /// <summary>
        /// The backing store for the Trigger property.
        /// </summary>
        private static readonly SmartProperty<PushButtonKey, ButtonPressTriggeredLatch> s_trigger = CreateProperty(
            latch => latch.Trigger, new ResourceKeyData<ButtonPressTriggeredLatch, PushButtonKey>(
            (latch, key) => latch.OnTriggerChanged(EventArgs.Empty)));

        /// <summary>
        /// The backing store for the ButtonPressOperation property.
        /// </summary>
        private static readonly SmartProperty<string, ButtonPressTriggeredLatch> s_buttonPressOperation =
            CreateProperty(latch => latch.ButtonPressOperation,
            new PersistedStringData<ButtonPressTriggeredLatch>((latch, key) =>
                latch.OnButtonPressOperationChanged(EventArgs.Empty)));

        /// <summary>
        /// The backing store for the PushButtonRequirement property.
        /// </summary>
        private static readonly SmartProperty<PushButtonRequirement, ButtonPressTriggeredLatch>
            s_pushButtonRequirement = CreateHiddenProperty(new SmartPropertyData<ButtonPressTriggeredLatch,
            PushButtonRequirement>());

        #endregion Properties

        #region Init

        /// <summary>
        /// Initializes static members of the <see cref="ButtonPressTriggeredLatch"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ButtonPressTriggeredLatch()
        {
            // Validation errors raised on the hidden push button requirement are reported against
            // Trigger, the visible property the user can change.
            s_trigger.LinkErrorsFrom(s_pushButtonRequirement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ButtonPressTriggeredLatch"/> class. 
        /// </summary>
        public ButtonPressTriggeredLatch()
        {
            // Each latch owns its own requirement, created here with the first available press
            // operation. Until ButtonPressOperation is set or loaded, the requirement's operation
            // can differ from the property.
            s_pushButtonRequirement.SetValue(this, new PushButtonRequirement(
                KeyValidation.None, FixedRequirements.None)
            {
                ButtonPressOperation = PushButton.AvailableOperations.First()
            });
        }

        #endregion Init

        #region Persistence

        /// <summary>
        /// Deserializes the Latch from the specified reader.
        /// </summary>
        /// <param name="reader">Contains the serialized data.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="reader"/> is <see langword="null"/>.
        /// </exception>
        protected override void Deserialize(BinaryReader reader)
        {
            // The reader is checked before any read, so a null argument never reaches ReadInt32.
            if (reader == null)
                throw new ArgumentNullException("reader");

            // A stream shorter than four bytes throws an EndOfStreamException here.
            int version = reader.ReadInt32();
            // Older or equal versions are accepted and read with the current layout. Only a stream
            // written by a newer format is rejected. With only version 1 defined, any value above
            // 1 fails here.
            if (version > s_currentVersion)
            {
                // The exception message comes from the shared base class resource, so every latch
                // type reports the same text.
                throw new IOException(PersistenceVersionTooNew);
            }

            // The version number is read before the base data, so the base class's own block must
            // follow it. This must match Serialize, which writes the version first and then the
            // base data.
            base.Deserialize(reader);

            // Trigger is read before the press operation, the same order Serialize writes them.
            // Swapping either side alone would misread every stored latch.
            s_trigger.Read(this, reader);
            // The operation is read after the trigger, mirroring the write order.
            s_buttonPressOperation.Read(this, reader);

            // Reading through the smart properties may not pass through the Trigger and
            // ButtonPressOperation setters. These two calls copy the loaded values into the hidden
            // requirement and, once initialized, refresh the information cache.
            UpdateTriggerRequirements();
            // The press operation is synchronized after the trigger, so the final cache entry
            // holds both loaded values.
            UpdatePushButtonRequirement();
        }

        /// <summary>
        /// Serializes the Latch to the specified writer.
        /// </summary>
        /// <param name="writer"></param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="writer"/> is <see langword="null"/>.
        /// </exception>
        protected override void Serialize(BinaryWriter writer)
        {
            // The writer is checked before the version is written.
            if (writer == null)
                throw new ArgumentNullException("writer");

            // The version must stay the first field written, because Deserialize checks it before
            // reading anything else. Raise the constant whenever the field layout below changes.
            writer.Write(s_currentVersion);

            // The base block sits between the version and this class's own fields.
            base.Serialize(writer);

            // Written in the same order Deserialize reads them.
            s_trigger.Write(this, writer);
            // The press operation is written last, after the trigger key.
            s_buttonPressOperation.Write(this, writer);
        }

        #endregion Persistence

        #region Trigger

        /// <summary>
        /// Gets or sets the trigger that determines when this Latch is active, specified as a push button key.
        /// </summary>
        /// <value>
        /// The key of the push button that will activate this Latch, or <see cref="PushButtonKey.None"/> if it
        /// is inactive.
        /// </value>
        public PushButtonKey Trigger
        {
            // The value comes from the static smart property store for this instance.
            get { return s_trigger.GetValue(this); }
            set
            {
                // Changes are allowed only while the latch is editable. Otherwise the stored key
                // stays unchanged and an exception is thrown.
                if (IsEditable)
                {
                    // Assigning a value raises OnTriggerChanged through the resource key data
                    // callback.
                    s_trigger.SetValue(this, value);
                }
                else
                {
                    // The key is left unchanged when this throws.
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Trigger"/> property has been changed.
        /// </summary>
        public event EventHandler TriggerChanged;

        /// <summary>
        /// Called when the Trigger has been changed.
        /// </summary>
        /// <remarks>
        /// Overrides should ensure the base class method is called.
        /// </remarks>
        /// <param name="e">Information about the event.</param>
        protected virtual void OnTriggerChanged(EventArgs e)
        {
            // Subscribers run before the requirement is synchronized. A handler that reads the
            // requirement still sees the previous key.
            if (TriggerChanged != null) 
                TriggerChanged(this, e);

            // Overrides that skip the base call leave the requirement and information cache out of
            // step with Trigger.
            UpdateTriggerRequirements();
        }

        /// <summary>
        /// Updates the key stored in the trigger requirement to be equal to the current value of the 
        /// <see cref="Trigger"/> property.
        /// </summary>
        private void UpdateTriggerRequirements()
        {
            // The value is read once so that the requirement and the cache receive the same key.
            var triggerKey = Trigger;
            // The requirement is updated in place, not replaced, so the error link set up in the
            // static constructor keeps working.
            s_pushButtonRequirement.GetValue(this).Key = triggerKey;
            
            // Only do this if we're initialized -> when not it will be
            // called in the OnInitialized method instead because setups haven't been created yet.
            if(HasBeenInitialized)
                UpdateInformationCache(new ButtonPressTriggeredLatchInformation(triggerKey, ButtonPressOperation,
                    Setup));
        }

        #endregion Trigger

        #region ButtonPressOperation

        /// <summary>
        /// Gets or sets the type of button press by the user that will activate this Latch.
        /// </summary>
        /// <value>
        /// A string that uniquely identifies the necessary user operation on the push button, or
        /// an empty string if this Latch is inactive.
        /// </value>
        public string ButtonPressOperation
        {
            // The value is never null once set through the property.
            get { return s_buttonPressOperation.GetValue(this); }
            set
            {
                // A null value is stored as an empty string, which means the latch is inactive.
                // The property therefore never holds null.
                if (value == null)
                    value = string.Empty;

                // Null is normalized before the editability check. A null assignment to a
                // non-editable latch still throws NotEditableException.
                if (IsEditable)
                {
                    // Assigning a value raises OnButtonPressOperationChanged through the property
                    // data callback.
                    s_buttonPressOperation.SetValue(this, value);
                }
                else
                {
                    // The operation is left unchanged when this throws.
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="ButtonPressOperation"/> has changed.
        /// </summary>
        public event EventHandler ButtonPressOperationChanged;

        /// <summary>
        /// Called when the value of the ButtonPressOperation has been changed.
        /// </summary>
        /// <param name="e">Information about the event.</param>
        private void OnButtonPressOperationChanged(EventArgs e)
        {
            // The handler list is read directly. Subscribers run before the requirement is
            // updated.
            if (ButtonPressOperationChanged != null)
            {
                // Subscribers are notified before the requirement is synchronized.
                ButtonPressOperationChanged(this, e);
            }

            // This keeps the hidden requirement's operation equal to the property after each
            // change.
            UpdatePushButtonRequirement();
        }

        /// <summary>
        /// Updates the <see cref="PushButtonRequirement.ButtonPressOperation"/> property with the value of
        /// the <see cref="ButtonPressOperation"/> property.
        /// </summary>
        private void UpdatePushButtonRequirement()
        {
            // The value is never null, because the setter turns null into an empty string.
            string pressOp = ButtonPressOperation;
            // The requirement object is mutated rather than replaced, so the error link stays
            // valid.
            s_pushButtonRequirement.GetValue(this).ButtonPressOperation = pressOp;

            // Only do this if we're initialized -> when not it will be
            // called in the OnInitialized method instead because setups haven't been created yet.
            if (HasBeenInitialized)
                UpdateInformationCache(new ButtonPressTriggeredLatchInformation(Trigger, pressOp, Setup));
        }

        #endregion ButtonPressOperation

        #region Information

        /// <summary>
        /// Performs additional initialization on the Latch after it has been initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            // The base initialization runs first so that Setup is available for the information
            // below.
            base.OnInitialized();

            // This covers any Trigger or operation changes made before initialization, which
            // skipped the cache update.
            UpdateInformationCache(new ButtonPressTriggeredLatchInformation(Trigger, ButtonPressOperation, Setup));
        }

        #endregion Information
    }

    /// <summary>
    /// Provides information describing a LatchType into the LatchType information cache.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class LatchInformation
    {
        /// <summary>
        /// Gets a key that identifies when this Latch becomes active.
        /// </summary>
        /// <value>
        /// An Event key, that will be <see cref="EventKey.None"/> when this Latch never becomes active.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Event")]
        public abstract EventKey Event { get; }
    }

    /// <summary>
    /// Provides information about a LatchType that is triggered by a button-press operation (e.g. press down, then 
    /// release).
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ButtonPressTriggeredLatchInformation : LatchInformation
    {
        /// <summary>
        /// This key identifies which push button to look up in the Setup's cache.
        /// </summary>
        private readonly PushButtonKey m_pushButton;
        /// <summary>
        /// This holds the name of the press operation, used as the index into the button's
        /// information.
        /// </summary>
        private readonly string m_state;
        /// <summary>
        /// The setup is kept so Event can query its push button cache later.
        /// </summary>
        private readonly Setup m_setup;

        /// <summary>
        /// Initializes a new instance of the ButtonPressTriggeredLatchInformation class.
        /// </summary>
        /// <param name="key">The PushButtonKey for the push button this Latch responds to.</param>
        /// <param name="state">The name of a button press operation on the push button represented by key.</param>
        /// <param name="setup">The setup containing the push button represented by <paramref name="key"/>.
        /// </param>
        internal ButtonPressTriggeredLatchInformation(PushButtonKey key, string state, Setup setup)
        {
            // No validation is done here. A key that is not a push button only fails when Event is
            // read.
            m_pushButton = key;
            // The state string is stored as given and used later as a lookup name.
            m_state = state;
            // The reference is held rather than copied, so later Setup changes are visible to
            // Event.
            m_setup = setup;
        }

        /// <summary>
        /// Gets the EventKey that the push button raises for the button press operation.
        /// </summary>
        /// <value>
        /// The EventKey looked up in the push button information of the setup for the button press operation.
        /// </value>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SwitchKey")]
        public override EventKey Event
        {
            // The getter may throw NotSupportedException as well as any exceptions from the cache
            // lookup.
            get 
            {
                // The lookup happens every time Event is read, so the result follows the Setup's
                // current compilation cache rather than the moment this object was created.
                var buttons = m_setup.GetCompilationCache<PushButtonInformationCache, PushButtonKey>();
                // The indexer may return null for a key that is not a push button, which is
                // handled below.
                var button = buttons[m_pushButton];
                // When the key is not a push button in the cache, the getter throws instead of
                // returning EventKey.None.
                if (button != null)
                {
                    // The event comes from the button's entry for this operation name. What an
                    // unknown or empty name returns depends on the cache entry's indexer.
                    return button[m_state];
                }
                else
                {
                    // The message refers to a SwitchKey, but the check is for a missing push
                    // button entry.
                    throw new NotSupportedException("Provided SwitchKey must represent a PushButton.");
                }
            }
        }
    }

    /// <summary>
    /// An event triggered latch type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class EventTriggeredLatch : Latch
    {
        /// <summary>
        /// The current reader/writer version number.
        /// </summary>
        private const int s_currentVersion = 1;

        #region Properties

        /// <summary>
        /// The backing store for the Trigger property.
        /// </summary>
        private static readonly SmartProperty<EventKey, EventTriggeredLatch> s_trigger =
            CreateProperty(latch => latch.Trigger, new ResourceKeyData<EventTriggeredLatch, EventKey>(
                (latch, key) => latch.OnTriggerChanged(EventArgs.Empty)));

        /// <summary>
        /// The backing store for the TriggerRequirement.
        /// </summary>
        private static readonly SmartProperty<EventRequirement, EventTriggeredLatch> s_triggerRequirement =
            CreateHiddenProperty(new SmartPropertyData<EventTriggeredLatch, EventRequirement>());

        #endregion Properties

        #region Init

        /// <summary>
        /// Initializes static members of the <see cref="EventTriggeredLatch"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static EventTriggeredLatch()
        {
            // Errors from the hidden event requirement are shown against Trigger, the visible
            // property the user edits.
            s_trigger.LinkErrorsFrom(s_triggerRequirement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventTriggeredLatch"/> class.
        /// </summary>
        public EventTriggeredLatch()
        {
            // Each instance gets its own requirement. Its Key is filled from Trigger on
            // deserialization and whenever Trigger changes.
            s_triggerRequirement.SetValue(this, 
                new EventRequirement(KeyValidation.None, FixedRequirements.None));
        }

        #endregion Init

        #region Persistence

        /// <summary>
        /// Deserializes the Latch from the specified reader.
        /// </summary>
        /// <param name="reader">Contains the serialized data.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The format matches the button latch: a version number, then the base data, then this
            // class's fields.
            int version = reader.ReadInt32();
            // With the version constant at 1, only values above 1 fail.
            if (version > s_currentVersion)
            {
                // Newer stream versions are rejected. Version 1 and below are read with the
                // current layout.
                throw new IOException(PersistenceVersionTooNew);
            }

            // The base data sits between the version and Trigger in the stream.
            base.Deserialize(reader);

            // Only Trigger is persisted. The requirement is rebuilt from it on the next line
            // rather than stored.
            s_trigger.Read(this, reader);

            // This rebuilds the requirement's key and the cache entry from the loaded trigger.
            UpdateTriggerRequirements();
        }

        /// <summary>
        /// Serializes the Latch to the specified writer.
        /// </summary>
        /// <param name="writer"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version must come first, because Deserialize reads it before the base data.
            writer.Write(s_currentVersion);

            // The base data follows the version number.
            base.Serialize(writer);

            // Must stay in the same order as the reads in Deserialize.
            s_trigger.Write(this, writer);
        }

        #endregion Persistence

        #region Trigger

        /// <summary>
        /// Gets or sets the trigger that determines when this Latch is active, specified as a Setup Late Event Key
        /// </summary>
        /// <value>
        /// The EventKey that will activate this Latch, or <see cref="EventKey.None"/> if it is inactive.
        /// </value>
        public EventKey Trigger
        {
            // The value comes from the static smart property store for this instance.
            get { return s_trigger.GetValue(this); }
            set
            {
                // Assignments are rejected once the latch is no longer editable.
                if (IsEditable)
                {
                    // Assigning a value raises OnTriggerChanged through the resource key data
                    // callback.
                    s_trigger.SetValue(this, value);
                }
                else
                {
                    // The key is left unchanged when this throws.
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Trigger"/> property has been changed.
        /// </summary>
        public event EventHandler TriggerChanged;

        /// <summary>
        /// Called when the Trigger has been changed.
        /// </summary>
        /// <remarks>
        /// Overrides should ensure the base class method is called.
        /// </remarks>
        /// <param name="e">Information about the event.</param>
        protected virtual void OnTriggerChanged(EventArgs e)
        {
            // Handlers run before the requirement and cache are updated.
            if (TriggerChanged != null)
                TriggerChanged(this, e);

            // Overrides must call this base method, or the requirement and the information cache
            // go stale.
            UpdateTriggerRequirements();
        }

        /// <summary>
        /// Updates the key stored in the trigger requirement to be equal to the current value of the 
        /// <see cref="EventTriggeredLatch.Trigger"/> property.
        /// </summary>
        private void UpdateTriggerRequirements()
        {
            // The value is read once so the requirement and the information cache share the same
            // key.
            var triggerKey = Trigger;
            // The same in-place update keeps the linked errors attached.
            s_triggerRequirement.GetValue(this).Key = triggerKey;
            // Unlike the button latch, this publishes without checking initialization.
            // EventTriggeredLatchInformation holds no Setup reference.
            UpdateInformationCache(new EventTriggeredLatchInformation(triggerKey));
        }

        #endregion Trigger
    }

    /// <summary>
    /// Provides information about a LatchType that is triggered by an event.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class EventTriggeredLatchInformation : LatchInformation
    {
        /// <summary>
        /// This is the trigger event as it was when the latch last published its information.
        /// </summary>
        private readonly EventKey m_event;

        /// <summary>
        /// Initializes a new instance of the EventTriggeredLatchInformation.
        /// </summary>
        /// <param name="key">The event that is the trigger for this Latch.</param>
        internal EventTriggeredLatchInformation(EventKey key)
        {
            // The key is stored without any checks.
            m_event = key;
        }

        /// <summary>
        /// Gets the SetupEventKey that occurs at the same time as this Latch's trigger.
        /// </summary>
        /// <value>
        /// Either 1) An EventKey guaranteeing the LatchType is active; 2) An EventKey guaranteeing the
        /// LatchType is not active; or 3) The EventKey that determines when the LatchType becomes active.
        /// </value>
        public override EventKey Event
        {
            // The key is fixed when this object is built. A new Trigger value produces a new
            // information object.
            get { return m_event; }
        }
    }
}
