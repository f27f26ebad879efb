namespace DordaVio.Toolset.Setups {
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using DordaVio;

  /// <summary>
  /// Encapsulates a protection code used for protected channels.
  /// </summary>
  public class ProtectionCode : Resource {
    private MemoryStream m_code;
    /// <summary>
    /// This is the format version of this type's own header. Data with a higher version is rejected
    /// on load, and older or equal versions are accepted.
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProtectionCode"/> class.
    /// </summary>
    public ProtectionCode() : base(DordaVio.Toolset.Setups.Properties.Resources.ChannelProtectionCodeName) { }

    /// <summary>
    /// Extracts protection code from the specified <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">The reader from which data is to be loaded.</param>
    protected override void Deserialize(BinaryReader reader) {
      // The version int must be read before the base data so the stream stays aligned with
      // Serialize, which writes it first.
      if (reader.ReadInt32() > s_currentVersion) throw new PersistenceVersionTooNewException(DordaVio.Toolset.Setups.Properties.Resources.PersistenceToolsetVersionTooNew);
      base.Deserialize(reader);
    }

    /// <summary>
    /// Provides serialization services.
    /// </summary>
    /// <param name="writer">The writer to serialize data to.</param>
    protected override void Serialize(BinaryWriter writer) {
      writer.Write(s_currentVersion);
      base.Serialize(writer);
    }

    /// <summary>
    /// Obtains the key for the channel protection code.
    /// </summary>
    public static ProtectionCodeKey ChannelProtectionKey => new ProtectionCodeKey(DordaVio.Toolset.Setups.Properties.Resources.ChannelProtectionCodeName);

    /// <summary>
    /// Gets the protection code.
    /// </summary>
    public MemoryStream Code {
      get => m_code;
      private set {
        // The change check uses reference equality, so assigning a different stream with identical
        // bytes still raises CodeChanged.
        if (!ReferenceEquals(m_code, value)) {
          m_code = value;
          OnCodeChanged(System.EventArgs.Empty);
        }
      }
    }
    /// <summary>
    /// Occurs when the <see cref="Code"/> property has changed.
    /// </summary>
    public event System.EventHandler CodeChanged;
    /// <summary>
    /// Raises the <see cref="CodeChanged"/> event.
    /// </summary>
    /// <param name="args">The event data.</param>
    protected virtual void OnCodeChanged(System.EventArgs args) {
      CodeChanged?.Invoke(this, args);
      OnPropertyChanged(s_codePropertyChangedEventArgs);
    }
    
    /// <inheritdoc />
    public override string TypeName => DordaVio.Toolset.Setups.Properties.Resources.ProtectionCodeKeyTypeName;

    /// <summary>
    /// Implementation of the <see cref="Resource.CreateResourceKey"/> method.
    /// </summary>
    /// <returns>A <see cref="ProtectionCodeKey" />.</returns>
    protected override ResourceKey CreateResourceKey() {
      return new ProtectionCodeKey(Name);
    }

    /// <inheritdoc />
    protected override System.Type ResourceKeyType => typeof(ProtectionCodeKey);

    /// <inheritdoc />
    /// <remarks>We always force the protection code to be used once we reach this level of setup.</remarks>
    protected override void OnInitialized() {
      // InUse is set before the base initialization runs, so any logic in the base that checks
      // usage already sees this resource as used.
      InUse = true;
      base.OnInitialized();
    }

    /// <inheritdoc />
    protected override System.Collections.Generic.IEnumerable<ValidationResult> OnValidateRequirements(System.Collections.Generic.IEnumerable<ResourceRequirement> resourceRequirements) {
      System.Collections.Generic.List<ValidationResult> list = null;
      var errors = base.OnValidateRequirements(resourceRequirements);
      // flag to check if all of the protection codes are the same
      var codesAreDifferent = false;
      MemoryStream codeToUse = null;
      // Only requirements whose constraint applies take part. Among them the first non-null code
      // becomes the reference, and each later code is compared byte for byte against it; every
      // mismatch adds its own error.
      foreach (var r in resourceRequirements.OfType<ProtectionCodeRequirement>().Where(r => r.ProtectionCodeConstraintApplies)) {
        var code = r.ProtectionCode;
        if (code != null) {
          if (codeToUse == null)
            codeToUse = code;
          else {
            var newVerificationCode = code.ToArray();
            if (!newVerificationCode.SequenceEqual(codeToUse.ToArray())) {
              // The list is created lazily from the base errors, so they are kept when mismatch
              // errors are added.
              EnsureValidationResultsInitialized(ref list, errors);
              list.Add(new ValidationResult(r, string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                             SetupsResources.ProtectionCodesDifferent, Name), ValidationSeverity.Error));
              codesAreDifferent = true;
            }
          }
        }
      }
      // Fallback order: on any conflict, the shared empty default stream is used. Otherwise the
      // agreed requirement code is used, then a copy of the setup's own code, then the empty
      // default.
      if (codesAreDifferent)
        Code = s_defaultProtectionCodeStream;
      else
       Code = codeToUse != null ? codeToUse : (Setup.HasProtectionCode ? new MemoryStream(Setup.ProtectionCode.ToArray()) : s_defaultProtectionCodeStream);
      return list != null ? list : errors;
    }

    /// <summary>
    /// One empty stream is shared by every instance. Assigning it repeatedly is a reference-equal
    /// no-op in the Code setter.
    /// </summary>
    private static readonly MemoryStream s_defaultProtectionCodeStream = new MemoryStream();
    private static readonly PropertyChangedEventArgs s_codePropertyChangedEventArgs = new PropertyChangedEventArgs("Code");
  }
}
