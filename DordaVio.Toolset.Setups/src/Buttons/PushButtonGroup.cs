using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Collections.Specialized;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Events;
using System.Windows.Media;
using System.Linq;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Buttons
{
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
  /// <summary>
  /// Represents a group of buttons that are connected to the same underlying channel.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public class PushButtonGroup : SetupElement
  {
    #region Data Fields
    /// <summary>
    /// Written first by Serialize. Deserialize rejects any higher version and still reads the
    /// layouts of versions 1 to 3.
    /// </summary>
    private const int s_currentVersion = 4;
    private EventHandler m_nameChanged;
    private EventHandler m_isInvertedChanged;
    #endregion

    #region Property Definitions
    private static readonly SmartProperty<String, PushButtonGroup> s_name =
      CreateProperty((PushButtonGroup group) => group.Name,
      new PersistedStringData<PushButtonGroup>((group, value) =>
      {
        // Raised only after the stored value has changed. Listeners reading Name in the handler
        // see the new name.
        group.OnNameChanged(EventArgs.Empty);
      }));

    private static readonly SmartProperty<PushButtonCollection, PushButtonGroup>
      s_buttons = CreateProperty((PushButtonGroup group) => group.Buttons,
      new PersistedCollectionData<PushButtonGroup, PushButtonCollection, PushButton>(
      new ContentsValidation()));

    /// <summary>
    /// Hidden and not persisted. Every assignment, including null, goes through OnChannelChanged so
    /// the channel requirement key follows the channel.
    /// </summary>
    private static readonly SmartProperty<BitFieldChannel, PushButtonGroup> s_channel =
      CreateHiddenProperty(new SmartPropertyData<PushButtonGroup, BitFieldChannel>(
      (group, channel) =>
        {
          group.OnChannelChanged(channel);
        }));

    private static readonly SmartProperty<ChannelRequirement, PushButtonGroup> s_channelRequirement =
      CreateHiddenProperty(new SmartPropertyData<PushButtonGroup, ChannelRequirement>());

    /// <summary>
    /// Defines a class of input validations.
    /// </summary>
    private sealed class ContentsValidation
      : ListValidation<PushButton, PushButtonGroup>
    {
      /// <summary>
      /// Initializes a new instance of the <see cref="ContentsValidation"/> class.
      /// </summary>
      public ContentsValidation()
      {
        // A group needs at least one button. The upper limit of 32 matches the bitmask: each named
        // button takes one bit of a UInt32.
        AddValidator(new MinimumItemCountValidator<PushButton, PushButtonGroup>(
          1, ButtonsResources.AtLeastOnePushButtonMustBeDefined));
        AddValidator(new MaximumItemCountValidator<PushButton, PushButtonGroup>(32,
          ButtonsResources.TooManyButtonsInGroup));
        // Renaming a button can change the group's validity, so each button's NameChanged triggers
        // a revalidation of the group. The ContainsKey check keeps a button from being subscribed
        // twice.
        AddChangeHandler = (button, group) =>
        {
          if (!ChangeHandlers.ContainsKey(button))
          {
            EventHandler handler = (sender, args) =>
            {
              Revalidate(group);
            };
            button.NameChanged += handler;
            ChangeHandlers.Add(button, handler);
          }
        };

        // Unsubscribing needs the same delegate instance that was added. That is why handlers are
        // kept per button in ChangeHandlers.
        RemoveChangeHandler = (button, group) =>
        {
          EventHandler handler;
          if (ChangeHandlers.TryGetValue(button, out handler))
          {
            button.NameChanged -= handler;
            ChangeHandlers.Remove(button);
          }
        };
      }
    }
    #endregion

    #region Fields
    /// <summary>
    /// When true, the name is fixed at construction. Serialize does not write it and the Name
    /// setter throws.
    /// </summary>
    private readonly Boolean m_nameProvided;
    /// <summary>
    /// Set only by the protected constructor. It selects a MathBitFieldChannel instead of a
    /// ButtonsBitFieldChannel in CreateChannel.
    /// </summary>
    private readonly Boolean m_usesMathBitFields;
    private static readonly Color s_releasedColor = Colors.Gray;
    private static readonly Color s_pressedColor = Colors.CornflowerBlue;
    #endregion // Fields

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    public PushButtonGroup(DataType dataType)
      : this(dataType, PushButtonDebounceOption.NeedsDebouncing)
    {}

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    /// <param name="debounceOptions">Whether the button device already performs
    /// software debouncing.</param>
    public PushButtonGroup(DataType dataType,
      PushButtonDebounceOption debounceOptions)
    {
      // The collection calls OnButtonsChanged on every change, so the channel is rebuilt whenever
      // buttons are added or removed.
      s_buttons.SetValue(this, new PushButtonCollection(OnButtonsChanged));

      switch (debounceOptions)
      {
        case PushButtonDebounceOption.NeedsDebouncing:
          IsAlreadyDebounced = false;
          break;
        case PushButtonDebounceOption.AlreadyDebounced:
          IsAlreadyDebounced = true;
          break;
        // Undefined enum values are rejected rather than treated as either option.
        default:
          throw new ArgumentOutOfRangeException("debounceOptions");
      }

      // CreateChannel reads the requirement's DataType, so the requirement must exist before the
      // first channel is built.
      CreateChannelRequirement(dataType);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    /// <param name="canBeInverted">Indicates whether or not the button can be inverted
    /// in the debouncer.</param>
    [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "canBeInverted")]
    [Obsolete("Inversion has been moved to the individual PushButton objects", true)]
    public PushButtonGroup(DataType dataType, Boolean canBeInverted)
      : this(dataType)
    {}

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    /// <param name="canBeInverted">Indicates whether or not the button can be inverted
    /// in the debouncer.</param>
    /// <param name="isAlreadyDebounced">Whether the button device already performs
    /// software debouncing.</param>
    [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "canBeInverted")]
    [Obsolete("Inversion has been moved to the individual PushButton objects", true)]
    public PushButtonGroup(DataType dataType, Boolean canBeInverted,
      Boolean isAlreadyDebounced)
      : this(dataType)
    {
      // This runs after the chained constructor, so it overrides the NeedsDebouncing default that
      // the chain set.
      IsAlreadyDebounced = isAlreadyDebounced;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="name">The name of the group.</param>
    /// <param name="buttons">The buttons contained in the group.</param>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    /// <param name="canBeInverted">Indicates whether or not the button can be inverted
    /// in the debouncer.</param>
    [Obsolete("Inversion has been moved to the individual PushButton objects", true)]
    public PushButtonGroup(String name, IEnumerable<PushButton> buttons, DataType dataType, Boolean canBeInverted)
      : this(name, buttons, dataType, canBeInverted, false)
    {}

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="name">The name of the group.</param>
    /// <param name="buttons">The buttons contained in the group.</param>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    /// <param name="canBeInverted">Indicates whether or not the button can be inverted
    /// in the debouncer.</param>
    /// <param name="isAlreadyDebounced">Whether the button device already performs
    /// software debouncing.</param>
    [Obsolete("Inversion has been moved to the individual PushButton objects", true)]
    [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "canBeInverted")]
    public PushButtonGroup(String name, IEnumerable<PushButton> buttons,
      DataType dataType, Boolean canBeInverted, Boolean isAlreadyDebounced)
    {
      m_nameProvided = true;
      s_buttons.SetValue(this, new PushButtonCollection(buttons, true, OnButtonsChanged));

      IsAlreadyDebounced = isAlreadyDebounced;

      CreateChannelRequirement(dataType);

      // Setting through s_name bypasses the Name setter. The setter would throw here because
      // m_nameProvided is already true.
      s_name.SetValue(this, name);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="name">The name of the group.</param>
    /// <param name="buttons">The buttons contained in the group.</param>
    /// <param name="dataType">The type of data (e.g. unsigned integer) used
    /// by the button. Currently (in Toolset Version 5.7) the only type
    /// supported by the Real-time System is <see cref="DataType.U32"/>, so
    /// a value of <see cref="DataType.U32"/> should be specified.</param>
    /// <param name="debounceOptions">Whether the button device already performs
    /// software debouncing.</param>
    public PushButtonGroup(String name, IEnumerable<PushButton> buttons,
      DataType dataType, PushButtonDebounceOption debounceOptions)
      : this(buttons, dataType, false, debounceOptions)
    {
      // A readonly field may still be assigned in the body after chaining to another constructor.
      // The name is then written directly, bypassing the setter's check.
      m_nameProvided = true;
      s_name.SetValue(this, name);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// </summary>
    /// <param name="buttons">The buttons.</param>
    /// <param name="dataType">Type of the data.</param>
    /// <param name="usesMathBitFields">if set to <c>true</c> then the channel
    /// is created as a math bit field channel.</param>
    /// <param name="debounceOptions">Whether the button device already performs
    /// software debouncing.</param>
    protected PushButtonGroup(IEnumerable<PushButton> buttons, DataType dataType,
      Boolean usesMathBitFields, PushButtonDebounceOption debounceOptions)
    {
      m_usesMathBitFields = usesMathBitFields;
      s_buttons.SetValue(this, new PushButtonCollection(buttons, true, OnButtonsChanged));

      switch (debounceOptions)
      {
        case PushButtonDebounceOption.NeedsDebouncing:
          IsAlreadyDebounced = false;
          break;
        case PushButtonDebounceOption.AlreadyDebounced:
          IsAlreadyDebounced = true;
          break;
        default:
          throw new ArgumentOutOfRangeException("debounceOptions");
      }

      CreateChannelRequirement(dataType);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonGroup"/> class.
    /// Required for <see cref="SmartProperty{V,T}.TryAssignFrom"/>.
    /// </summary>
    [Obsolete("Use the constructor with the explict data type", true)]
    public PushButtonGroup()
        : this(DataType.U32, false, false)
    {
    }
    #endregion

    #region Overrides
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader)
    {
      // The version is read before the base data, which matches the order Serialize writes them.
      Int32 version = reader.ReadInt32();
      if(version > s_currentVersion)
      {
        throw new IOException(PersistenceVersionTooNew);
      }

      // The base data comes before the group's own fields. Reordering either side breaks files
      // already written.
      base.Deserialize(reader);

      if(m_nameProvided)
      {
        // Fixed name
        if(version < 4)
        {
          // Versions below 4 stored the name even when it was fixed. It is read and discarded to
          // keep the stream aligned.
          PersistedStringData<PushButtonGroup>.Read(reader);
        }
      }
      else
      {
        s_name.Read(this, reader);
      }

      s_buttons.Read(this, reader);
      // Only version 2 carries an extra Boolean after the buttons. It is read and discarded.
      if((version > 1) && (version < 3))
      {
        PersistedBooleanData<PushButtonGroup>.Read(reader);
      }
      // The channel is not persisted. It is rebuilt from the loaded name and buttons.
      CreateChannel();
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer)
    {
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      // A fixed name is supplied by the constructor again on load, so it is not written.
      if(!m_nameProvided)
      {
        s_name.Write(this, writer);
      }
      s_buttons.Write(this, writer);
    }
    #endregion

    #region Properties
    #region Name
    /// <summary>
    /// Gets or sets the name, which is also the name of the underlying channel
    /// used by the group.
    /// </summary>
    public String Name
    {
      get
      {
        return s_name.GetValue(this);
      }
      set
      {
        // A fixed name cannot be changed, and neither can any name while the parent locks this
        // element.
        if(LockedByParent || m_nameProvided)
        {
          throw new NotEditableException();
        }

        if(s_name.GetValue(this) != value)
        {
          // The name change and the channel rebuild happen inside the same undo token scope. The
          // channel takes the group's name.
          using(GetUndoToken(ButtonsResources.SetNameUndoToken))
          {
            s_name.SetValue(this, value);
            CreateChannel();
          }
        }
      }
    }
    #endregion

    #region NameChanged Event
    /// <summary>
    /// Occurs when the <see cref="Name"/> property has been changed. 
    /// </summary>
    /// <seealso cref="OnNameChanged"/>
    public event EventHandler NameChanged
    {
      add
      {
        m_nameChanged = (EventHandler)(Delegate.Combine(m_nameChanged, value));
      }
      remove
      {
        m_nameChanged = (EventHandler)(Delegate.Remove(m_nameChanged, value));
      }
    }

    /// <summary>
    /// Raises the <see cref="NameChanged"/> event.
    /// </summary>
    /// <param name="e">An <see cref="System.EventArgs"/> instance that
    /// contains the event data.</param>
    /// <seealso cref="NameChanged"/>
    protected virtual void OnNameChanged(EventArgs e)
    {
      if(m_nameChanged != null)
      {
        m_nameChanged(this, e);
      }
    }
    #endregion

    #region Buttons

    /// <summary>
    /// Gets the buttons that comprise the group.
    /// </summary>
    /// <value>The buttons.</value>
    public PushButtonCollection Buttons
    {
      get
      {
        return s_buttons.GetValue(this);
      }
    }

    /// <summary>
    /// Called when buttons have changed.
    /// </summary>
    /// <param name="args">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
    private void OnButtonsChanged(NotifyCollectionChangedEventArgs args)
    {
      CreateChannel();
    }
    #endregion

    #region IsInverted
    [Obsolete("Set this property on the individual buttons", true)]
    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
    [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "value")]
    public Boolean IsInverted
    {
      // Always false. The setter ignores its value.
      get { return false; }
      set { }
    }
    #endregion

    #region IsInvertedChanged Event
    /// <summary>
    /// Occurs when the <see cref="IsInverted"/> property has been changed.
    /// </summary>
    /// <remarks>Not implemented - do not use.</remarks>
    /// <seealso cref="OnIsInvertedChanged"/>
    [Obsolete("Use the event from individual buttons", true)]
    public event EventHandler IsInvertedChanged
    {
      add
      {
        m_isInvertedChanged = (EventHandler)(Delegate.Combine(m_isInvertedChanged, value));
      }
      remove
      {
        m_isInvertedChanged = (EventHandler)(Delegate.Remove(m_isInvertedChanged, value));
      }
    }

    /// <summary>
    /// Raises the <see cref="IsInvertedChanged"/> event.
    /// </summary>
    /// <param name="e">An <see cref="System.EventArgs"/> instance that
    /// contains the event data.</param>
    /// <seealso cref="IsInvertedChanged"/>
    [Obsolete("Use the event from individual buttons", true)]
    protected virtual void OnIsInvertedChanged(EventArgs e)
    {
      if(m_isInvertedChanged != null)
      {
        m_isInvertedChanged(this, e);
      }
    }
    #endregion

    #region CanBeInverted
    /// <summary>
    /// Gets whether the button can be inverted.
    /// </summary>
    [Obsolete("Set this property on the individual buttons", true)]
    public Boolean CanBeInverted { get; private set; }
    #endregion // CanBeInverted

    #region IsAlreadyDebounced
    /// <summary>
    /// Gets whether the button has already been debounced by the button device.
    /// </summary>
    public Boolean IsAlreadyDebounced { get; private set; }
    #endregion
    #endregion

    #region Methods
    /// <summary>
    /// Does nothing before initialization. OnInitialized calls it once initialization is complete.
    /// With an empty or null group name, the channel is set to null.
    /// </summary>
    internal void CreateChannel()
    {
      if(HasBeenInitialized)
      {
        String name = Name;
        BitFieldChannel channel = null;
        ChannelRequirement pressRequirement =
          s_channelRequirement.GetValue(this);

        // Create available channels
        if(String.IsNullOrEmpty(name) == false)
        {
          if(!m_usesMathBitFields)
          {
            var bitFields = new List<BitField>();

            Int32 count = 0;
            foreach(PushButton button in Buttons)
            {
              // Buttons without a name are skipped and use no bit. For example, buttons "A", "",
              // "B" get the masks 1 and 2.
              if(String.IsNullOrEmpty(button.Name) == false)
              {
                BitField bitField = new BitField
                {
                  Name = button.Name,
                  AbbreviatedName = button.Name
                };

                // The nth named button gets bit n: the third named button gets 4. Its two states
                // are 0 and 4.
                UInt32 value = (UInt32) (1 << count);
                bitField.Bitmask = value;
                // For an inverted button, pressed maps to 0 and released maps to the bit value.
                // Otherwise the mapping is the reverse.
                if(button.IsUnderlyingChannelValueInverted)
                {
                  bitField.Entries.Add(ButtonsResources.ButtonPressedState,
                    0, s_pressedColor);
                  bitField.Entries.Add(ButtonsResources.ButtonReleasedState,
                    value, s_releasedColor);
                }
                else
                {
                  bitField.Entries.Add(ButtonsResources.ButtonReleasedState,
                    0, s_releasedColor);
                  bitField.Entries.Add(ButtonsResources.ButtonPressedState,
                    value, s_pressedColor);
                }
                count++;

                bitFields.Add(bitField);
              }
            }

            // This is built with the setup's system rate range, the requirement's data type, and
            // IsProtected. In the base class IsProtected is false in this branch.
            channel = new ButtonsBitFieldChannel(name,
              Setup.DeviceParameters.MinimumSystemRate,
              Setup.DeviceParameters.MaximumSystemRate,
              bitFields, pressRequirement.DataType, IsProtected);
            channel.Lock();
          }
          else
          {
            // A math channel runs at the fixed MinimumPreferredRate instead of the system rate
            // range.
            channel = new MathBitFieldChannel
            {
              Name = name,
              Rate = PushButtonConfiguration.MinimumPreferredRate,
              RateMode = MathChannelRateMode.FixedRate,
            };

            Int32 count = 0;
            foreach(PushButton button in Buttons)
            {
              if(String.IsNullOrEmpty(button.Name) == false)
              {
                BitField bitField = channel.BitFields.Add(button.Name);
                bitField.AbbreviatedName = button.Name;

                UInt32 value = (UInt32)(1 << count);
                bitField.Bitmask = value;
                if(button.IsUnderlyingChannelValueInverted)
                {
                  bitField.Entries.Add(ButtonsResources.ButtonPressedState,
                    0, s_pressedColor);
                  MathBitFieldEntry entry =
                    bitField.Entries.Add(ButtonsResources.ButtonReleasedState,
                    value, s_releasedColor) as MathBitFieldEntry;
                  // Only the entry whose value is the button's bit is handed to
                  // ConfigureBitFieldForButton. The zero entry is not.
                  ConfigureBitFieldForButton(entry, button);
                }
                else
                {
                  bitField.Entries.Add(ButtonsResources.ButtonReleasedState,
                    0, s_releasedColor);
                  MathBitFieldEntry entry =
                    bitField.Entries.Add(ButtonsResources.ButtonPressedState,
                    value, s_pressedColor) as MathBitFieldEntry;
                  ConfigureBitFieldForButton(entry, button);
                }
                count++;
              }
            }
          }
        }

        // This is assigned even when null, so a group without a name drops any earlier channel.
        s_channel.SetValue(this, channel);
      }
    }

    private void OnChannelChanged(BitFieldChannel channel)
    {
      UpdateChannelRequirement(channel);
    }

    private void UpdateChannelRequirement(BitFieldChannel channel)
    {
      // The key stays null when there is no channel or the channel has no name. The requirement
      // then refers to no channel.
      ChannelKey channelKey = null;
      if((channel != null) && (String.IsNullOrEmpty(channel.Name) == false))
      {
        channelKey = new ChannelKey(channel.Name);
      }

      s_channelRequirement.GetValue(this).Key = channelKey;
    }

    /// <summary>
    /// Hook for subclasses to configure each button's bit-set entry on a math channel. The base
    /// does nothing.
    /// </summary>
    protected virtual void ConfigureBitFieldForButton(MathBitFieldEntry entry, PushButton button)
    {}

    private void CreateChannelRequirement(DataType dataType)
    {
      // Only the data type is fixed. Quantity must be None, and the preferred rate constraint
      // applies only when MinimumPreferredRate is nonzero.
      s_channelRequirement.SetValue(this, new ChannelRequirement(
        KeyValidation.None, FixedRequirements.None)
      {
        DataType = dataType,
        DataTypeConstraintApplies = true,
        Quantity = Quantity.None,
        QuantityConstraintApplies = true,
        PreferredRate = PushButtonConfiguration.MinimumPreferredRate,
        PreferredRateConstraintApplies =
          (PushButtonConfiguration.MinimumPreferredRate == 0) ? false : true,
        GiveErrorIfFailToMeetPreferredRate = false
      });
    }

    #region Overrides
    protected override void OnInitialized()
    {
      base.OnInitialized();
      // The channel cannot be built before initialization, so the first build happens here.
      CreateChannel();
    }
    #endregion

    #region Virtuals
    /// <summary>
    /// False unless the group uses math bit fields and currently has a channel. In that case the
    /// channel's own flag is returned.
    /// </summary>
    public virtual Boolean IsProtected
    {
      get
      {
        Boolean isProtected = false;

        if (m_usesMathBitFields)
        {
          BitFieldChannel channel = s_channel.GetValue(this);
          if (channel != null)
          {
            isProtected = channel.IsProtected;
          }
        }

        return isProtected;
      }
    }
    #endregion
    #endregion
  }
}
