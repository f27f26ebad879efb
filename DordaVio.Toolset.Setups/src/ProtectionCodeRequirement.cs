namespace DordaVio.Toolset.Setups {
  using System;
  using System.IO;
  using System.Linq;

  /// <summary>
  /// Requires the protection code resource given by <see cref="ProtectionCodeRequirement.Key" />.
  /// </summary>
  public class ProtectionCodeRequirement : ResourceRequirement<ProtectionCode> {
    /// <summary>
    /// Cached resolved resource. It stays null until the requirement is initialized and in use, and
    /// is cleared again when usage ends.
    /// </summary>
    ProtectionCode m_protection;
    /// <summary>
    /// Version 2 added the constraint-applies flag; Deserialize still accepts version 1 data.
    /// </summary>
    private const int s_currentVersion = 2;
    /// <summary>
    /// Identifies the <see cref="ProtectionCode" /> property.
    /// </summary>
      static private readonly SmartProperty<MemoryStream, ProtectionCodeRequirement> s_protectionCode = CreateProperty<MemoryStream, ProtectionCodeRequirement>(requirement => requirement.ProtectionCode, new PersistedMemoryStreamData(
        (requirement, __) => requirement.OnChanged(EventArgs.Empty)));
    static private readonly SmartProperty<bool, ProtectionCodeRequirement> s_protectionCodeConstraintApplies = CreateProperty<bool, ProtectionCodeRequirement>(requirement => requirement.ProtectionCodeConstraintApplies, new InternalPersistedBooleanData<ProtectionCodeRequirement>(
        (requirement, __) => requirement.OnChanged(EventArgs.Empty)));

    /// <summary>
    /// Initializes a new instance of the <see cref="ProtectionCodeRequirement" /> class.
    /// </summary>
    public ProtectionCodeRequirement()
      : base(UsageRestrictions.AlwaysRequiredOnSystem, KeyValidation.ErrorWhenNoKey, FixedRequirements.None) {
      IsEssential = false;
      // Starts with an empty stream instead of null, so the getter's ToArray call always has a
      // value to work on.
      s_protectionCode.SetValue(this, new MemoryStream());
    }

    /// <summary>
    /// Extracts protection code requirement information from the specified <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">The reader from which data is to be loaded.</param>
    protected override void Deserialize(BinaryReader reader) {
      // Read order must match Serialize: version, base data, code, then the flag (only for version
      // 2 and later).
      var version = reader.ReadInt32();
      if (version > s_currentVersion)
        throw new PersistenceVersionTooNewException(DordaVio.Toolset.Setups.Properties.Resources.PersistenceToolsetVersionTooNew);
      base.Deserialize(reader);
      s_protectionCode.Read(this, reader);
      // The protection code constraints applies flag doesn't exist pre-version 2, thus if read version is greater 1
      // we read it; otherwise we assume that pre-version 2 constraints always applied
      if (version > 1) s_protectionCodeConstraintApplies.Read(this, reader);
      else s_protectionCodeConstraintApplies.SetValue(this, true);
    }

    /// <summary>
    /// Provides serialization services.
    /// </summary>
    /// <param name="writer">The writer to serialize data to.</param>
    protected override void Serialize(BinaryWriter writer) {
      // The current version is always written, so the flag is always present in newly saved data.
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_protectionCode.Write(this, writer);
      s_protectionCodeConstraintApplies.Write(this, writer);
    }

    /// <summary>
    /// Gets or sets the identifier for the resource required by this instance.
    /// </summary>
    /// <value>
    /// The identifier for the resource required by this instance.
    /// </value>
    /// <remarks>
    /// <para>
    /// You may modify this property regardless if <see cref="SetupElement.IsReadOnly"/> is <see langword="false"/>.
    /// </para>
    /// </remarks>
    public ProtectionCodeKey Key {
      get { return ResourceKey as ProtectionCodeKey; }
      set { ResourceKey = value; }
    }

    /// <summary>
    /// Gets or sets the protection code.
    /// </summary>
    /// <value>The protection code.</value>
    /// <remarks>
    /// <para>
    /// You may modify this property regardless if <see cref="SetupElement.IsReadOnly"/> is <see langword="false"/>.
    /// </para>
    /// </remarks>
    public MemoryStream ProtectionCode {
      // The getter returns a fresh read-only copy each time. Callers cannot modify the stored
      // code, and ReferenceEquals between two reads is always false.
      get => new MemoryStream(s_protectionCode.GetValue(this)?.ToArray() ?? new byte[0], false);
      set {
        if (IsReadOnly) throw new NotEditableException();
        // Null is normalized to an empty stream, matching the empty-equals-null convention used by
        // Read.
        if (value == null)
          value = new MemoryStream();
        // "if it is stupid but it works, it is not stupid" - protection codes always compare unequal
        // if we don't change protection constraints. thus we always re-assign though we're not sure that
        // they are different.
        if (!ProtectionCodeConstraintApplies || !this.ProtectionCode.ToArray().SequenceEqual(value.ToArray())) {
          // The code and the flag are set inside a single undo token, so one undo reverts both.
          using (GetUndoToken(SetupsResources.Undo_SetProtectionCodeRequirement)) {
            s_protectionCode.SetValue(this, value);
            s_protectionCodeConstraintApplies.SetValue(this, true);
          }
        }
      }
    }
    /// <summary>
    /// Gets or sets a value indicating  whether the protection code must be identical matched (<b>true</b>) or whether
    /// the protection code of the resource at setup time defines which protection code to use (<b>false</b>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default setting (<c>true</c>) requires that the protection code of this requirement be identical to the 
    /// protection code that the setup uses.
    /// </para>
    /// <para>
    /// Setting this property to <c>false</c> relaxes the requirement on the setup (<c>1</c>) to use a specific
    /// protection code and (<c>2</c>) allows to define gradually more restricted processing layers on the hardware
    /// elements being controlled. This allows sub-setups inherit the protection code from their parent, if the
    /// parent setup already placed a protection code requirement. As a consequence, this flag must be set to
    /// <c>false</c> for the parent setups in a setup hierarchy if the lowest level setups (the one that define the
    /// actual code) are not placed by the parent setups.
    /// </para>
    /// </remarks>
    public bool ProtectionCodeConstraintApplies {
      get => s_protectionCodeConstraintApplies.GetValue(this); 
      set {
        if (IsReadOnly) throw new NotEditableException();
        s_protectionCodeConstraintApplies.SetValue(this, value);
      }
    }

    /// <summary>
    /// Validates the specified <paramref name="resource" />.
    /// </summary>
    /// <param name="resource">The resource to validate.</param>
    /// <returns>When overriden in a derived class, a list of validation errors; otherwise an empty <see cref="System.Collections.Generic.IEnumerable{T}" />.</returns>
    /// <remarks>
    /// This method is called to retrieve validation errors when <paramref name="resource" /> is assigned to this
    /// requirement.
    /// </remarks>
    public override System.Collections.Generic.IEnumerable<ValidationResult> ValidateResource(Resource resource) {
      return Enumerable.Empty<ValidationResult>();
    }

    /// <summary>
    /// Implementation of the <see cref="ResourceRequirement.OnUsageChanged" /> method.
    /// </summary>
    /// <remarks>
    /// This method ensures that usage of this instance matches the <see cref="Resource" /> being used.
    /// </remarks>
    protected override void OnUsageChanged(System.EventArgs e) {
      base.OnUsageChanged(e);
      UpdateProtectionCodeResource();
    }
    /// <inheritdoc />
    protected override void OnInitialized() {
      InUse = true;
      base.OnInitialized();
      // This subscription lets a protection code resource added later be resolved.
      Setup.ResourcesChanged += Setup_ResourcesChanged;
      UpdateProtectionCodeResource();
    }

    private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e) {
      // Only reacts while nothing is resolved yet, and only to changes involving protection code
      // keys.
      if (m_protection == null && e.ContainsType<ProtectionCodeKey>()) UpdateProtectionCodeResource();
    }

    private void UpdateProtectionCodeResource() {
      // Resolution happens only after initialization and while in use; otherwise the handler is
      // unhooked so it cannot revalidate a requirement that is no longer used.
      if (HasBeenInitialized && InUse) {
        if (m_protection == null) {
          m_protection = Setup.ResolveResource<ProtectionCode>(DordaVio.Toolset.Setups.ProtectionCode.ChannelProtectionKey);
          // Resolution may return null, so the hook-up method checks for null.
          HookUpProtectionCodeChanges();
        }
      } else {
        UnhookProtectCodeChanges();
        m_protection = null;
      }
    }

    private void HookUpProtectionCodeChanges() {
      if (m_protection != null) {
        m_protection.CodeChanged += m_protection_CodeChanged;
      }
    }

    private void UnhookProtectCodeChanges() {
      if (m_protection != null) {
        m_protection.CodeChanged -= m_protection_CodeChanged;
      }
    }

    private void m_protection_CodeChanged(object sender, EventArgs e) {
      // A changed resource code can change the outcome of the code-match checks in OnValidate.
      Setup.Revalidate(this);
    }

    /// <inheritdoc />
    protected override void OnValidate() {
      // Errors are cleared first so that errors from the previous validation pass do not linger.
      ClearErrorsForProperty(s_protectionCode);
      base.OnValidate();
      if (IsEnabled) {
        if (ProtectionCodeConstraintApplies) {
          var code = ProtectionCode;
          // The code is never null here because the getter always returns a stream; an empty
          // stream means no code is set.
          if (code == null || code.Length == 0)
            AddErrorForProperty(s_protectionCode, new ValidationResult(Parent, DordaVio.Toolset.Setups.Properties.Resources.NoProtectionCodeSet, ValidationSeverity.Error));
          else if (this.Setup.HasProtectionCode && !this.Setup.ProtectionCode.SequenceEqual(code.ToArray()))
            AddErrorForProperty(s_protectionCode, new ValidationResult(Parent, string.Format(
              System.Globalization.CultureInfo.CurrentCulture, DordaVio.Toolset.Setups.Properties.Resources.ProtectionCodeDifferentFromSetupProtectionCode, Key.Name), ValidationSeverity.Error));
        } else {
          // in case the parent hasn't placed a native protection code, the current user's protection code is still empty, i.e., the
          // protection code procedure is effectively not in use
          if (!Setup.HasProtectionCode && (m_protection == null || m_protection.Code == null || m_protection.Code.Length == 0)) AddError(
              new ValidationResult(Parent, SetupsResources.Error_SetupLockingRequiredFromVariant, ValidationSeverity.Error));
        }
      }
    }

    /// <inheritdoc />
    protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
      return string.Format(System.Globalization.CultureInfo.CurrentCulture,
        DordaVio.Toolset.Setups.Properties.Resources.ResourceIsNotAProtectionCode, resource.Name);
    }

    /// <inheritdoc />
    protected override string GetResourceTypeDisplayName() {
      return ResourceKey.GetTypeDisplayName(typeof(ProtectionCodeKey));
    }

    private sealed class PersistedMemoryStreamData : SmartPropertyData<ProtectionCodeRequirement, MemoryStream>, ISmartPropertyPersistence<ProtectionCodeRequirement, MemoryStream> {
      public PersistedMemoryStreamData(Action<ProtectionCodeRequirement, MemoryStream> notify) : base(notify) { }

      void ISmartPropertyPersistence<ProtectionCodeRequirement, MemoryStream>.Read(SmartProperty<MemoryStream, ProtectionCodeRequirement> property, ProtectionCodeRequirement parent, BinaryReader reader) {
        if (property == null) throw new ArgumentNullException("property");
        if (parent == null) throw new ArgumentNullException("parent");
        if (reader == null) throw new ArgumentNullException("reader");
        property.SetValue(parent, Read(reader));
      }

      void ISmartPropertyPersistence<ProtectionCodeRequirement, MemoryStream>.Write(BinaryWriter writer, MemoryStream data) {
        if (writer == null) throw new ArgumentNullException("writer");
        // Layout is an int32 byte count followed by the raw bytes. Null and empty both write a
        // count of 0.
        var count = data is null ? 0 : (int)data.Length;
        writer.Write(count);
        if (count > 0) {
          // The stream is rewound because it may have been read or written past its start; only
          // count bytes are copied after that.
          data.Seek(0, SeekOrigin.Begin);
          data.CopyTo(writer.BaseStream, count);
        }
      }

      public static MemoryStream Read(BinaryReader reader) {
        // The protection code is annoying since its empty stream and null are equivalent.
        // Thus we need to make sure that setups are interchangeable between versions.
        MemoryStream retval = null;
        // A count of 0 or less yields null, so a stored empty code loads back as null.
        var count = reader.ReadInt32();
        if (count > 0) {
          var stream = reader.BaseStream;
          // For seekable streams, this rejects a count larger than the remaining bytes before
          // allocating the array.
          if (stream.CanSeek && count > stream.Length - stream.Position)
            throw new IOException(DordaVio.Toolset.Setups.Properties.Resources.PersistenceStreamCorrupt);
          var array = new byte[count];
          // The return value of Read is not checked, so a short read on a non-seekable stream
          // leaves trailing zeros in the array.
          reader.Read(array, 0, count);
          retval = new MemoryStream(array);
        }
        return retval;
      }
    }
  }
}
