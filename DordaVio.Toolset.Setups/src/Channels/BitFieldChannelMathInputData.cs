using System;
using System.IO;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>Math input W.r.t. channel data of a bit field.</summary>
  [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public sealed class BitFieldChannelMathInputData : MathInputData {
    /// <summary>The later version of the math input data which we serialize.</summary>
    private const int s_currentVersion = 1;
    /// <summary>Occurs when the <see cref="BitFieldChannelMathInputData.LimitRate"/> property changes.</summary>
    public event EventHandler LimitRateChanged;

    /// <summary>Occurs when the <see cref="BitFieldChannelMathInputData.MaximumRate"/> property changes.</summary>
    public event EventHandler MaximumRateChanged;

    /// <summary>Occurs when the <see cref="BitFieldChannelMathInputData.UseMaximumRateOfChannel"/> property changes.</summary>
    public event EventHandler UseMaximumRateOfChannelChanged;

    /// <summary>Gets the value bound to the <see cref="BitFieldChannelMathInputData.Channel"/> property.</summary>
    private static readonly SmartProperty<ChannelKey, BitFieldChannelMathInputData> s_channel;

    /// <summary>The value associated with the <see cref="BitFieldChannelMathInputData.Requirement"/> property.</summary>
    private static readonly SmartProperty<ChannelRequirement, BitFieldChannelMathInputData> s_requirement;

    /// <summary>Gets the value bound to the <see cref="BitFieldChannelMathInputData.LimitRate"/> property.</summary>
    private static readonly SmartProperty<bool, BitFieldChannelMathInputData> s_limitRate;

    /// <summary>Gets the value bound to the <see cref="BitFieldChannelMathInputData.MaximumRate"/> property.</summary>
    private static readonly SmartProperty<int, BitFieldChannelMathInputData> s_maximumRate;

    /// <summary>The value associated with the <see cref="BitFieldChannelMathInputData.IsRequiredOnSystem"/> property.</summary>
    private static readonly SmartProperty<ChannelRequirement, BitFieldChannelMathInputData> s_onSystemRequirement;

    /// <summary>Gets the value bound to the <see cref="BitFieldChannelMathInputData.UseMaximumRateOfChannel"/> property.</summary>
    private static readonly SmartProperty<bool, BitFieldChannelMathInputData> s_useMaximumRateOfChannel;

    /// <summary>The maximum rate validator for <see cref="BitFieldChannelMathInputData"/> instances.</summary>
    private static readonly RateValidator<BitFieldChannelMathInputData> s_rateValidator;

    #region Constructors
    /// <summary>Initializes static members of the <see cref="BitFieldChannelMathInputData"/> class.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
    static BitFieldChannelMathInputData() {
      // The channel key is persisted and exposed publicly, while the two requirement properties
      // below are hidden and only mirror that key for validation.
      s_channel = CreateProperty(inputData => inputData.Channel, new ResourceKeyData<BitFieldChannelMathInputData, ChannelKey>());
      s_requirement = CreateHiddenProperty(new SmartPropertyData<BitFieldChannelMathInputData, ChannelRequirement>());
      s_limitRate = CreateProperty(inputData => inputData.LimitRate, new PersistedBooleanData<BitFieldChannelMathInputData>((inputData, limit) => {
        inputData.OnLimitRateChanged(EventArgs.Empty);
      }));
      s_maximumRate = CreateProperty(inputData => inputData.MaximumRate, new PersistedIntegerData<BitFieldChannelMathInputData>((inputData, maxRate) => {
        inputData.OnMaximumRateChanged(EventArgs.Empty);
      }));
      s_onSystemRequirement = CreateHiddenProperty(new SmartPropertyData<BitFieldChannelMathInputData, ChannelRequirement>());
      s_useMaximumRateOfChannel = CreateProperty(inputData => inputData.UseMaximumRateOfChannel, new PersistedBooleanData<BitFieldChannelMathInputData>((inputData, limit) => {
        inputData.OnUseMaximumRateOfChannelChanged(EventArgs.Empty);
      }));
      s_rateValidator = new RateValidator<BitFieldChannelMathInputData>(RateValidationAdditionalRates.OffAndMaximum);
      // Errors raised by either requirement are reported against the Channel property, so a
      // missing or invalid key shows up on the channel the user edits.
      s_channel.LinkErrorsFrom(s_requirement);
      s_channel.LinkErrorsFrom(s_onSystemRequirement);
    }

    /// <summary>Initializes a new instance of the <see cref="BitFieldChannelMathInputData"/> class.</summary>
    internal BitFieldChannelMathInputData() {
      // A parameterless instance starts with no key; the requirement demands a valid non-null key,
      // so it reports an error until deserialization fills the channel in.
      s_requirement.SetValue(this, new ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.RequiredOnSystem | FixedRequirements.Essential));
      // The on-system requirement applies no key validation and holds a key only while
      // IsRequiredOnSystem is true.
      s_onSystemRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
    }

    /// <summary>Initializes a new instance of the <see cref="BitFieldChannelMathInputData"/> class.</summary>
    /// <param name="channel">The channel which is this input data points at.</param>
    internal BitFieldChannelMathInputData(ChannelKey channel) {
      if (channel == null) {
        throw new ArgumentNullException("channel");
      }
      s_channel.SetValue(this, channel);
      // Both requirements are seeded with the same key so that validation and the on-system flag
      // refer to the channel this input was created for.
      s_requirement.SetValue(this, new ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.RequiredOnSystem | FixedRequirements.Essential) { Key = channel });
      s_onSystemRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) { Key = channel });
    }
    #endregion

    #region SetupElement Overrides
    /// <summary>Loads this element from a binary stream.</summary>
    /// <param name="reader">The reader used to deserialize this element.</param>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/>.</exception>
    /// <exception cref="IOException">An I/O problem occurred while reading from the stream.</exception>
    protected override void Deserialize(BinaryReader reader) {
      if (reader == null) {
        throw new ArgumentNullException("reader");
      }
      // The version is read first and anything newer than this class writes is rejected, so older
      // code never misreads a layout it does not know.
      var version = reader.ReadInt32();
      if (version > s_currentVersion) {
        throw new IOException(PersistenceVersionTooNew);
      }
      // Reads must follow the exact order Serialize writes: version, base data, channel, limit
      // flag, maximum rate, then the use-channel-maximum flag.
      base.Deserialize(reader);
      s_channel.Read(this, reader);
      s_limitRate.Read(this, reader);
      s_maximumRate.Read(this, reader);
      s_useMaximumRateOfChannel.Read(this, reader);
      // The requirement key is not persisted, so it is re-synchronised from the loaded channel;
      // the on-system requirement stays untouched and must be set externally.
      s_requirement.GetValue(this).Key = s_channel.GetValue(this);
    }

    /// <summary>Saves this element to a binary stream.</summary>
    /// <param name="writer">The writer used to serialize this element.</param>
    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
    /// <exception cref="IOException">An I/O problem occurred while writing to the stream.</exception>
    protected override void Serialize(BinaryWriter writer) {
      if (writer == null) {
        throw new ArgumentNullException("writer");
      }
      // The field order here must match Deserialize exactly; adding a field means bumping the
      // version and reading it conditionally.
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_channel.Write(this, writer);
      s_limitRate.Write(this, writer);
      s_maximumRate.Write(this, writer);
      s_useMaximumRateOfChannel.Write(this, writer);
    }
    #endregion

    #region Properties
    /// <summary>Gets the key of the channel which this math input refers to.</summary>
    /// <value>The channel which this input data points at.</value>
    public ChannelKey Channel {
      get { return s_channel.GetValue(this); }
    }

    /// <summary>Gets or sets a value indicating whether to limit the rate propagated to the input channel.</summary>
    /// <value><see langword="true"/> if the rate needs to be limited; otherwise, <see langword="false"/>.</value>
    /// <exception cref="NotEditableException">Underlying <see cref="SetupElement"/> is locked by the setup and cannot be modified.</exception>
    public bool LimitRate {
      get { return s_limitRate.GetValue(this); }
      set {
        if (LockedByParent) {
          throw new NotEditableException();
        }
        s_limitRate.SetValue(this, value);
      }
    }

    /// <summary>Raises the <see cref="LimitRateChanged"/> event.</summary>
    /// <param name="e">The event arguments.</param>
    private void OnLimitRateChanged(EventArgs e) {
      // Whether MaximumRate is valid depends on LimitRate, so the rate is revalidated whenever
      // this flag flips.
      s_maximumRate.Revalidate(this);
      if (LimitRateChanged != null) {
        LimitRateChanged(this, e);
      }
    }

    /// <summary>Gets or sets the rate which should be propagated to the input channel.</summary>
    /// <value>The rate which should be propagated</value>
    public int MaximumRate {
      get { return s_maximumRate.GetValue(this); }
      set {
        if (LockedByParent) {
          throw new NotEditableException();
        }
        s_maximumRate.SetValue(this, value);
      }
    }

    /// <summary>Raises the <see cref="MaximumRateChanged"/> event.</summary>
    /// <param name="e">The event arguments.</param>
    private void OnMaximumRateChanged(EventArgs e) {
      if (MaximumRateChanged != null) {
        MaximumRateChanged(this, e);
      }
    }

    /// <summary>Gets or sets a value indicating whether the input channel is required by this input.</summary>
    /// <value><see langword="true"/> if the input channel is required by this input; otherwise, <see langword="false"/>.</value>
    /// <remarks>This is not serialized in the setup and must be determined externally by examining uses of math function blocks.</remarks>
    internal bool IsRequiredOnSystem {
      get { return s_onSystemRequirement.GetValue(this).Key != null; }
      set {
        // The flag is encoded as presence of the key: true stores the current channel, false
        // clears it, so the getter only checks for null.
        s_onSystemRequirement.GetValue(this).Key = value
          ? Channel
          : null;
      }
    }

    /// <summary>Checks whether the object's state and property values are valid.</summary>
    protected override void OnValidate() {
      // Errors from the previous pass are cleared first because each branch below only adds errors
      // and never removes them.
      ClearErrorsForProperty(s_limitRate);
      ClearErrorsForProperty(s_maximumRate);
      base.OnValidate();
      ChannelKey parentChannel = null;
      // The parent is expected to be either a math bit-field channel or another math channel; any
      // other parent would make the cast yield null and fail on the Key access.
      var parentMode = Parent as MathBitFieldChannel;
      if (parentMode != null) {
        parentChannel = parentMode.Key as ChannelKey;
      } else {
        parentChannel = (Parent as BaseMathChannel).Key as ChannelKey;
      }
      // A rate limit is rejected when the input refers to the very channel that owns it.
      if (LimitRate && parentChannel != null && ResourceKeyComparer<ChannelKey>.Default.Equals(parentChannel, Channel)) {
        AddErrorForProperty(s_limitRate, new ValidationResult(this, ChannelResources.CannotLimitPropagationOfPreferredRateToKeyInput, ValidationSeverity.Error));
      }
      // A negative rate is always an error; the minimum-system-rate check only applies when
      // limiting with an explicit rate rather than the channel's own maximum.
      if (MaximumRate < 0) {
        AddErrorForProperty(s_maximumRate, new ValidationResult(this, ChannelResources.MaximumPropagatedRateCannotBeNegative, ValidationSeverity.Error));
      } else if (LimitRate && !UseMaximumRateOfChannel && MaximumRate < Setup.DeviceParameters.MinimumSystemRate) {
        AddErrorForProperty(s_maximumRate, new ValidationResult(this, ChannelResources.PropagatedRateUsedButLessThanMinimumSystemRate, ValidationSeverity.Error));
      }
      // The rate validator accepts Off and Maximum as additional values besides the regular rates,
      // and its result is added on top of the checks above.
      var result = s_rateValidator.Validate(this, MaximumRate);
      if (result != null) {
        AddErrorForProperty(s_maximumRate, result);
      }
    }

    /// <summary>Gets or sets a value indicating whether to use the maximum rate of the input channel.</summary>
    /// <value><see langword="true"/> to use the maximum rate of the input channel; otherwise, <see langword="false"/>.</value>
    public bool UseMaximumRateOfChannel {
      get { return s_useMaximumRateOfChannel.GetValue(this); }
      set {
        if (LockedByParent) {
          throw new NotEditableException();
        }
        s_useMaximumRateOfChannel.SetValue(this, value);
      }
    }

    /// <summary>Raises the <see cref="UseMaximumRateOfChannelChanged"/> event.</summary>
    /// <param name="e">The event arguments.</param>
    private void OnUseMaximumRateOfChannelChanged(EventArgs e) {
      // Switching to the channel's own maximum changes whether the minimum-rate check applies, so
      // the rate is revalidated.
      s_maximumRate.Revalidate(this);
      if (UseMaximumRateOfChannelChanged != null) {
        UseMaximumRateOfChannelChanged(this, e);
      }
    }
    #endregion
  }
}
