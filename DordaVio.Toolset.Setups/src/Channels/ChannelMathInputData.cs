using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Define Channel math's input data.
    /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public sealed class ChannelMathInputData : VariableQuantityMathInputData
  {
    private const Int32 s_currentVersion = 2;

    /// <summary>
    /// Make rate validator available.
    /// </summary>
    private static readonly RateValidator<ChannelMathInputData> s_rateValidator = new RateValidator<ChannelMathInputData>(RateValidationAdditionalRates.OffAndMaximum);

    /// <summary>
    /// Define input channel.
    /// </summary>
    private static readonly SmartProperty<ChannelKey, ChannelMathInputData> s_channel = SetupElement.CreateProperty<ChannelKey, ChannelMathInputData>(inputData => inputData.Channel, new ResourceKeyData<ChannelMathInputData, ChannelKey>());

    /// <summary>
    /// Define requirement properties.
    /// </summary>
    private static readonly SmartProperty<ChannelRequirement, ChannelMathInputData> s_requirement = SetupElement.CreateHiddenProperty<ChannelRequirement, ChannelMathInputData>(new SmartPropertyData<ChannelMathInputData, ChannelRequirement>());

    /// <summary>
    /// Define limit rate properties.
    /// </summary>
    private static readonly SmartProperty<Boolean, ChannelMathInputData> s_limitRate = SetupElement.CreateProperty(inputData => inputData.LimitRate, new PersistedBooleanData<ChannelMathInputData>((inputData, limit) => inputData.OnLimitRateChanged(EventArgs.Empty)));

    /// <summary>
    /// Define maximum rate properties.
    /// </summary>
    private static readonly SmartProperty<Int32, ChannelMathInputData> s_maximumRate = SetupElement.CreateProperty(inputData => inputData.MaximumRate, new PersistedIntegerData<ChannelMathInputData>((inputData, maxRate) => inputData.OnMaximumRateChanged(EventArgs.Empty)));

    /// <summary>
    /// Define on system requirement properties.
    /// </summary>
    private static readonly SmartProperty<ChannelRequirement, ChannelMathInputData> s_onSystemRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, ChannelMathInputData>(new SmartPropertyData<ChannelMathInputData, ChannelRequirement>());

    /// <summary>
    /// Define use maximum rate of channel properties.
    /// </summary>
    private static readonly SmartProperty<Boolean, ChannelMathInputData> s_useMaximumRateOfChannel = SetupElement.CreateProperty(inputData => inputData.UseMaximumRateOfChannel, new PersistedBooleanData<ChannelMathInputData>((inputData, limit) => inputData.OnUseMaximumRateOfChannelChanged(EventArgs.Empty)));

    /// <summary>
    /// Link requirement errors to the channel property.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
    static ChannelMathInputData()
    {
      // Errors raised by both hidden requirement properties are reported against the visible
      // channel property.
      s_channel.LinkErrorsFrom(s_requirement);
      s_channel.LinkErrorsFrom(s_onSystemRequirement);
    }

    /// <summary>
    /// Create a new instance for deserialization.
    /// </summary>
    internal ChannelMathInputData()
    {
      // The parameterless constructor leaves the channel unset; Deserialize supplies it and then
      // fixes up the compatibility requirement key.
      s_onSystemRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.RequiredOnSystem));
      s_requirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { QuantityConstraintApplies = true });
    }

    /// <summary>
    /// Create a new instance for materialization.
    /// </summary>
    /// <param name="channel">Input channel.</param>
    internal ChannelMathInputData(ChannelKey channel)
    {
      // Ensure we have a valid channel.
      if (channel == null)
      {
        throw new ArgumentNullException("channel");
      }

      // Create a new instance.
      s_channel.SetValue(this, channel);
      // New inputs start with rate limiting on and the channel's own maximum rate in use, which
      // ConfigureRate later adjusts for a key input.
      s_limitRate.SetValue(this, true);
      s_useMaximumRateOfChannel.SetValue(this, true);
      s_requirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { QuantityConstraintApplies = true, Key = channel });
      s_onSystemRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.RequiredOnSystem) { Key = channel });
    }

    /// <summary>
    /// Deserialize this instance.
    /// </summary>
    /// <param name="reader">Data source.</param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader)
    {
      // Identify serialized data version.
      Int32 version = reader.ReadInt32();
      // Version 2 added the use-maximum-rate-of-channel flag; data from a newer format is refused
      // rather than misread, while versions 1 and 2 both load.
      if (version > s_currentVersion)
      {
        throw new IOException(SetupElement.PersistenceVersionTooNew);
      }

      // Load base data.
      base.Deserialize(reader);

      // Load our data.
      s_channel.Read(this, reader);
      // Fields must be read in exactly the order Serialize writes them: channel, limit rate,
      // maximum rate, then the version 2 flag.
      s_limitRate.Read(this, reader);
      s_maximumRate.Read(this, reader);
      // Version 1 data stops after the maximum rate, so the flag is read only when present;
      // otherwise it keeps whatever value it held before loading.
      if (version > 1)
      {
        s_useMaximumRateOfChannel.Read(this, reader);
      }

      // Deserialization bypasses the channel constructor, so the requirement's quantity and key
      // are refreshed here from the loaded values; without this the compatibility check would use
      // stale data.
      UpdateQuantityRequirement();
      // The system requirement key is not set here, so after loading IsRequiredOnSystem reports
      // false until its setter runs.
      s_requirement.GetValue(this).Key = s_channel.GetValue(this);
    }

    /// <summary>
    /// Serialize this instance.
    /// </summary>
    /// <param name="writer">Data sink.</param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer)
    {
      // Save serialization format version.
      writer.Write(s_currentVersion);

      // Save base data.
      base.Serialize(writer);

      // Save our data.
      s_channel.Write(this, writer);
      // The version 2 flag is always written last, so a version 1 reader's field order stays a
      // prefix of this layout.
      s_limitRate.Write(this, writer);
      s_maximumRate.Write(this, writer);
      s_useMaximumRateOfChannel.Write(this, writer);
    }

    /// <summary>
    /// Gets input channel.
    /// </summary>
    public ChannelKey Channel
    {
      get
      {
        return s_channel.GetValue(this);
      }
    }

    /// <summary>
    /// Gets or sets whether to limit rate propagation.
    /// </summary>
    public Boolean LimitRate
    {
      get
      {
        return s_limitRate.GetValue(this);
      }
      set
      {
        // While locked by the parent, editing throws; internal callers such as ConfigureRate set
        // the values directly and skip this check.
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_limitRate.SetValue(this, value);
      }
    }

    /// <summary>
    /// Occurs when the <see cref="LimitRate"/> property value changes.
    /// </summary>
    public event EventHandler LimitRateChanged;

    /// <summary>
    /// Raise the <see cref="LimitRateChanged"/> event.
    /// </summary>
    /// <param name="e">Event arguments</param>
    private void OnLimitRateChanged(EventArgs e)
    {
      // Revalidate rate.
      s_maximumRate.Revalidate(this);

      EventHandler handler = LimitRateChanged;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// Gets or sets the maximum input rate.
    /// </summary>
    public Int32 MaximumRate
    {
      get
      {
        return s_maximumRate.GetValue(this);
      }
      set
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_maximumRate.SetValue(this, value);
      }
    }

    /// <summary>
    /// Occurs when the <see cref="MaximumRate"/> property value changes.
    /// </summary>
    public event EventHandler MaximumRateChanged;

    /// <summary>
    /// Raise the <see cref="MaximumRateChanged"/> event.
    /// </summary>
    /// <param name="e">Event arguments</param>
    private void OnMaximumRateChanged(EventArgs e)
    {
      EventHandler handler = MaximumRateChanged;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// Raise the <see cref="SetupElement.QuantityChanged"/> event.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected override void OnQuantityChanged(EventArgs e)
    {
      // Update base.
      base.OnQuantityChanged(e);

      // Update requirement as well.
      UpdateQuantityRequirement();
    }

    /// <summary>
    /// Update the quantity requirements.
    /// </summary>
    private void UpdateQuantityRequirement()
    {
      // Update requirement.
      s_requirement.GetValue(this).Quantity = Quantity;
    }

    /// <summary>
    /// Gets or sets whether this input is required to exist on the system.
    /// </summary>
    internal Boolean IsRequiredOnSystem
    {
      get
      {
        // A non-null key means true here, matching the setter, which stores the channel when
        // given true.
        return s_onSystemRequirement.GetValue(this).Key != null;
      }
      set
      {
        // Update key requirement.
        s_onSystemRequirement.GetValue(this).Key = value ? Channel : null;
      }
    }

    /// <summary>
    /// Validate properties of this instance.
    /// </summary>
    protected override void OnValidate()
    {
      // Clear our errors.
      ClearErrorsForProperty(s_limitRate);
      ClearErrorsForProperty(s_maximumRate);

      // Validate base.
      base.OnValidate();

      // Verify limit rate.
      ChannelKey ourFixedKeyInput = (Parent as BaseMathChannel).GetKeyInput();
      // The key input is matched by resource key comparison, not by reference.
      if (LimitRate && ourFixedKeyInput != null && ResourceKeyComparer<ChannelKey>.Default.Equals(ourFixedKeyInput, Channel))
      {
        // We cannot specify limit rate for key input.
        AddErrorForProperty(s_limitRate, new ValidationResult(this, ChannelResources.CannotLimitPropagationOfPreferredRateToKeyInput, ValidationSeverity.Error));
      }

      // Verify maximum rate range.
      if (MaximumRate < 0)
      {
        // A negative rate is reported here on its own; the system minimum check applies only when
        // the rate is not negative.
        AddErrorForProperty(s_maximumRate, new ValidationResult(this, ChannelResources.MaximumPropagatedRateCannotBeNegative, ValidationSeverity.Error));
      }
      else if (LimitRate && !UseMaximumRateOfChannel && MaximumRate < Setup.DeviceParameters.MinimumSystemRate)
      {
        AddErrorForProperty(s_maximumRate, new ValidationResult(this, ChannelResources.PropagatedRateUsedButLessThanMinimumSystemRate, ValidationSeverity.Error));
      }

      // Verify fixed rate here.
      ValidationResult result = s_rateValidator.Validate(this, MaximumRate);
      if (result != null)
      {
        AddErrorForProperty(s_maximumRate, result);
      }
    }

    /// <summary>
    /// Gets or sets whether to use the channel maximum rate.
    /// </summary>
    public Boolean UseMaximumRateOfChannel
    {
      get
      {
        return s_useMaximumRateOfChannel.GetValue(this);
      }
      set
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_useMaximumRateOfChannel.SetValue(this, value);
      }
    }

    /// <summary>
    /// Occurs when the <see cref="UseMaximumRateOfChannel"/> property value changes.
    /// </summary>
    public event EventHandler UseMaximumRateOfChannelChanged;

    /// <summary>
    /// Raise the <see cref="UseMaximumRateOfChannelChanged"/> event.
    /// </summary>
    /// <param name="e">Event arguments</param>
    private void OnUseMaximumRateOfChannelChanged(EventArgs e)
    {
      // Revalidate rate.
      s_maximumRate.Revalidate(this);

      EventHandler handler = UseMaximumRateOfChannelChanged;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// Configures the input rate.
    /// </summary>
    /// <param name="isKeyInput">Whether this input is key input.</param>
    internal void ConfigureRate(bool isKeyInput)
    {
      // A key input gets both flags cleared, since OnValidate reports an error when LimitRate is
      // set on the key input.
      s_useMaximumRateOfChannel.SetValue(this, !isKeyInput);
      s_limitRate.SetValue(this, !isKeyInput);
    }
  }

  /// <summary>
  /// Base class for Math input data collection.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public abstract class MathInputDataCollection<TData> : SetupElementCollection<TData, BaseMathChannel> where TData : MathInputData
  {
    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="onCollectionChanged">Collection changed handler.</param>
    protected MathInputDataCollection(Action<System.Collections.Specialized.NotifyCollectionChangedEventArgs> onCollectionChanged)
      : base(true, onCollectionChanged)
    {
    }

    /// <summary>
    /// Add input data items.
    /// </summary>
    /// <param name="items">Data items.</param>
    internal void AddItems(System.Collections.Generic.List<TData> items)
    {
      AddItemRange(items);
    }

    /// <summary>
    /// Remove input data items.
    /// </summary>
    /// <param name="items">Data items.</param>
    internal void RemoveItems(System.Collections.Generic.List<TData> items)
    {
      RemoveItemRange(items);
    }
  }

  /// <summary>
  /// Collection of <see cref="ChannelMathInputData"/> elements.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public sealed class ChannelMathInputDataCollection : MathInputDataCollection<ChannelMathInputData>
  {
    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="onCollectionChanged">Collection changed handler.</param>
    internal ChannelMathInputDataCollection(Action<System.Collections.Specialized.NotifyCollectionChangedEventArgs> onCollectionChanged)
      : base(onCollectionChanged)
    {
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override String GetChildName(ChannelMathInputData item)
    {
      // Child names come from the channel name, which assumes items created by CreateItem have
      // been loaded before naming.
      return item.Channel.Name;
    }

    protected override ChannelMathInputData CreateItem()
    {
      // Items are built empty here and filled by Deserialize.
      return new ChannelMathInputData();
    }
  }
}
