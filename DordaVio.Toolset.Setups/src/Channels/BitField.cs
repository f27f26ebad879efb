using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Channels
{
  using System.Windows.Media;
  using DordaVio.Toolset.Setups.Validators;

  /// <summary>
  ///   Defines the layout of fields within a <see cref="Channel"/>. Bit fields split a single
  ///   numeric value into named sub-parts, which are printed in log files and shown in online
  ///   and offline data views.
  /// </summary>
  [Obsolete ("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public class BitField : SetupElement
  {
    #region constants and constructors
    /// <summary>
    /// Written ahead of this class's fields on every save. Deserialize rejects any stream whose
    /// stored version is higher than this, and reads lower or equal versions with the same field
    /// layout.
    /// </summary>
    private const Int32 s_currentVersion = 1;

    /// <summary>
    ///   Default constructor. Initializes the <see cref="BitField"/> with a preset color,
    ///   bitmask, and empty entries.
    /// </summary>
    public BitField()
      : this(false)
    {
    }

    /// <summary>
    /// isMath is only handed on to the entry collection. The mask starts at UInt32.MaxValue, so all
    /// 32 bits belong to the field and the zero-mask check in OnValidate passes. The default text
    /// is set so its null check passes too. Name and AbbreviatedName are not set here.
    /// </summary>
    internal BitField(Boolean isMath)
    {
      s_defaultText.SetValue(this, ChannelResources.DefaultBitFieldText);
      s_defaultColor.SetValue(this, Colors.LightGray);
      // The mask is set before the entry collection exists, so OnBitmaskChanged must cope with
      // Entries being null or the object not yet initialized.
      s_bitmask.SetValue(this, UInt32.MaxValue);
      s_entries.SetValue(this, new BitFieldEntryCollection(isMath));
    }

    /// <summary>
    /// The change delegates passed below are static field initializers, which run before this body,
    /// so none of them is null when handed over.
    /// </summary>
    static BitField()
    {
      s_name = CreateProperty<String, BitField>(
        bitField => bitField.Name,
        new PersistedStringData<BitField>(NameOnChanged));

      s_abbreviatedName = CreateProperty<String, BitField>(
        bitField => bitField.AbbreviatedName,
        new PersistedStringData<BitField>(AbbreviatedNameOnChange));

      s_defaultText = CreateProperty<String, BitField>(
        bitField => bitField.DefaultText,
        new PersistedStringData<BitField>(DefaultTextOnChanged));

      s_defaultColor = CreateProperty<Color, BitField>(
        bitField => bitField.DefaultColor,
        new PersistedColorData<BitField>(DefaultColorOnChanged));

      s_bitmask = CreateProperty<UInt32, BitField>(
        bitField => bitField.Bitmask,
        new PersistedUnsignedIntegerData<BitField>(BitmaskOnChanged));

      // Entries has no change callback of its own. Edits inside the collection are tracked by
      // BitFieldEntriesValidation instead.
      s_entries = CreateProperty<BitFieldEntryCollection, BitField>(
        bitField => bitField.Entries,
        new PersistedCollectionData<BitField, BitFieldEntryCollection, BitFieldEntry>(
          new BitFieldEntriesValidation()));
    }
    #endregion constants and constructors

    #region deserialization and serialization

    /// <summary>
    ///   Reads all values relevant only to the current instance from the specified
    ///   <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">The reader to read from.</param>
    protected override void Deserialize(System.IO.BinaryReader reader)
    {
      if (reader == null)
      {
        throw new ArgumentNullException(nameof(reader));
      }

      var serializationVersion = reader.ReadInt32();

      // Older and equal versions are accepted and read with the current layout.
      if (serializationVersion > s_currentVersion)
      {
        throw new System.IO.IOException(PersistenceVersionTooNew);
      }

      base.Deserialize(reader);

      // The read order must match Serialize field for field. Any change to it needs a new
      // s_currentVersion, or existing streams are misread.
      s_name.Read(this, reader);
      s_abbreviatedName.Read(this, reader);
      s_defaultText.Read(this, reader);
      s_defaultColor.Read(this, reader);
      s_bitmask.Read(this, reader);
      s_entries.Read(this, reader);
    }

    /// <summary>
    ///   Writes all values relevant only to the current instance to the specified
    ///   <paramref name="writer"/>.
    /// </summary>
    /// <param name="writer">The writer to write to.</param>
    protected override void Serialize(System.IO.BinaryWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException(nameof(writer));
      }

      base.Serialize(writer);

      writer.Write(s_currentVersion);

      s_name.Write(this, writer);
      s_abbreviatedName.Write(this, writer);
      s_defaultText.Write(this, writer);
      s_defaultColor.Write(this, writer);
      s_bitmask.Write(this, writer);
      s_entries.Write(this, writer);
    }
    #endregion deserialization and serialization

    #region properties

    private static readonly SmartProperty<String, BitField> s_name;
    private static Action<BitField, String> NameOnChanged = 
      (bitField, newName) => bitField.OnNameChanged(EventArgs.Empty);

    /// <summary>
    ///   Name describing this <see cref="BitField"/>.
    /// </summary>
    public String Name
    {
      get
      {
        return s_name.GetValue(this);
      }

      set 
      {
        // Every setter refuses edits while the parent holds the lock. The value stays unchanged
        // and NotEditableException is thrown.
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_name.SetValue(this, value);
      }
    }

    /// <summary>
    ///   Triggered when the <see cref="Name"/> of this <see cref="BitField"/> has changed.
    /// </summary>
    public event EventHandler NameChanged;

    /// <summary>
    ///   Raises the <see cref="NameChanged"/> event.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnNameChanged(EventArgs e)
    {
      NameChanged?.Invoke(this, e);
    }

    private static readonly SmartProperty<String, BitField> s_abbreviatedName;
    private static Action<BitField, String> AbbreviatedNameOnChange = 
      (bitField, newName) => bitField.OnAbbreviatedNameChanged(EventArgs.Empty);

    /// <summary>
    ///   An abbreviated version of the <see cref="BitField"/> <see cref="Name"/>.
    /// </summary>
    public String AbbreviatedName
    {
      get 
      {
        return s_abbreviatedName.GetValue(this); 
      }

      set 
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_abbreviatedName.SetValue(this, value);
      }
    }

    /// <summary>
    ///   Triggered when the <see cref="AbbreviatedName"/> of this <see cref="BitField"/>
    ///   has changed.
    /// </summary>
    public event EventHandler AbbreviatedNameChanged;

    /// <summary>
    ///   Raises the <see cref="AbbreviatedNameChanged"/> event.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnAbbreviatedNameChanged(EventArgs e)
    {
      AbbreviatedNameChanged?.Invoke(this, e);
    }

    private static readonly SmartProperty<String, BitField> s_defaultText;
    private static Action<BitField, String> DefaultTextOnChanged =
      (bitField, text) => bitField.OnDefaultTextChanged(EventArgs.Empty);

    /// <summary>
    ///   The text to use when no special text is defined for a particular <see cref="BitField"/>
    ///   value, and the value does not match any defined <see cref="BitField"/>.
    /// </summary>
    public String DefaultText
    {
      get 
      {
        return s_defaultText.GetValue(this); 
      }

      set
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_defaultText.SetValue(this, value);
      }
    }

    /// <summary>
    ///   Triggered when the <see cref="DefaultText"/> of this <see cref="BitField"/> has changed.
    /// </summary>
    public event EventHandler DefaultTextChanged;

    /// <summary>
    ///   Raises the <see cref="DefaultTextChanged"/> event.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnDefaultTextChanged(EventArgs e)
    {
      DefaultTextChanged?.Invoke(this, e);
    }

    private static readonly SmartProperty<Color, BitField> s_defaultColor;
    private static Action<BitField, Color> DefaultColorOnChanged =
      (bitField, newColor) => bitField.OnDefaultColorChanged(EventArgs.Empty);

    /// <summary>
    ///   Gets/sets the <see cref="Color"/> to use when no special <see cref="Color"/> is defined
    ///   for a particular <see cref="BitField"/> value, and the value does not match any defined
    ///   <see cref="BitField"/>.
    /// </summary>
    public Color DefaultColor 
    {
      get 
      {
        return s_defaultColor.GetValue(this); 
      }

      set
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_defaultColor.SetValue(this, value);
      }
    }

    /// <summary>
    ///   Triggered when the <see cref="DefaultColor"/> of this <see cref="BitField"/> has
    ///   changed.
    /// </summary>
    public event EventHandler DefaultColorChanged;

    /// <summary>
    ///   Raises the <see cref="DefaultColorChanged"/> event.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnDefaultColorChanged(EventArgs e)
    {
      DefaultColorChanged?.Invoke(this, e);
    }

    private static readonly SmartProperty<UInt32, BitField> s_bitmask;
    private static Action<BitField, UInt32> BitmaskOnChanged =
      (bitField, mask) => bitField.OnBitmaskChanged(EventArgs.Empty);

    /// <summary>
    ///   Gets/sets the bitmask used for this <see cref="BitField"/>, indicating which parts of
    ///   a value correspond to this field.
    /// </summary>
    public UInt32 Bitmask 
    { 
      get
      {
        return s_bitmask.GetValue(this); 
      }

      set 
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        s_bitmask.SetValue(this, value);
      }
    }

    /// <summary>
    ///   Triggered when the <see cref="Bitmask"/> of this <see cref="BitField"/> has changed.
    /// </summary>
    public event EventHandler BitmaskChanged;

    /// <summary>
    ///   Raises the <see cref="BitmaskChanged"/> event.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnBitmaskChanged(EventArgs e)
    {
      // The event is raised before the guards below, so subscribers are told of every mask change,
      // including the one made by the constructor.
      BitmaskChanged?.Invoke(this, e);

      // During construction the mask is set before Entries exists, so there is nothing to
      // revalidate yet.
      if (!HasBeenInitialized)
      {
        return;
      }

      var entries = Entries;

      if (entries == null)
      {
        return;
      }

      // Once the field is initialized, every entry is revalidated on each mask change.
      foreach (var entry in entries)
      {
        Setup.Revalidate(entry);
      }
    }

    private static readonly SmartProperty<BitFieldEntryCollection, BitField> s_entries;

    /// <summary>
    ///   Gets the entries defined for the values of this <see cref="BitField"/>.
    /// </summary>
    public BitFieldEntryCollection Entries => s_entries.GetValue(this);

    #endregion properties

    #region methods

    /// <summary>
    ///   Override this method to perform custom validation.
    /// </summary>
    protected override void OnValidate()
    {
      // Let the base class validate first.
      base.OnValidate();

      // Since only the properties shown below can be invalid, we can reset the errors
      // at the start of validation. Put this line inside the derived channels, for
      // channels that perform custom validation

      ClearErrorsForProperty(s_name);
      ClearErrorsForProperty(s_abbreviatedName);
      ClearErrorsForProperty(s_defaultText);
      ClearErrorsForProperty(s_bitmask);

      // Run custom validation code.
      if (String.IsNullOrEmpty(Name))
      {
        AddErrorForProperty(s_name, new ValidationResult(
          this, ChannelResources.BitFieldNameNotDefined, ValidationSeverity.Error));
      }

      if (String.IsNullOrEmpty(AbbreviatedName))
      {
        AddErrorForProperty(s_abbreviatedName, new ValidationResult(
          this, ChannelResources.AbbreviatedBitFieldNameNotDefined, ValidationSeverity.Error));
      }

      // Only null is an error for the default text, so an empty string is accepted. The two names
      // must also be non-empty.
      if (DefaultText == null)
      {
        AddErrorForProperty(s_defaultText, new ValidationResult(
          this, ChannelResources.BitFieldDefaultTextNotSet, ValidationSeverity.Error));
      }

      // A zero mask selects no bits of the channel value.
      if (Bitmask == 0)
      {
        AddErrorForProperty(s_bitmask, new ValidationResult(
          this, ChannelResources.BitFieldMaskContainsNoBits, ValidationSeverity.Error));
      }
    }
    #endregion methods

    #region auxiliary classes
    /// <summary>
    /// Keeps entry names unique and entry values unique within one field. It also revalidates the
    /// field when an entry's name, value or enabled state changes, so a duplicate made by editing
    /// an existing entry is caught, not only one made by adding.
    /// </summary>
    private sealed class BitFieldEntriesValidation :
      ListValidation<BitFieldEntry, BitField>
    {
      public BitFieldEntriesValidation()
      {
        AddValidator(
          new AllUniqueValidator<BitFieldEntry, String, BitField>(
          entry => entry.Name, 
          ChannelResources.AllBitFieldEntriesMustHaveUniqueNames));

        AddValidator(
          new AllUniqueValidator<BitFieldEntry, UInt32, BitField>(
          entry => entry.Value, 
          ChannelResources.AllBitFieldEntriesMustHaveUniqueValues));

        // Add/remove the change handlers for the container's entries.
        AddChangeHandler = AddEntryChangeHandler;
        RemoveChangeHandler = RemoveEntryChangeHandler;
      }

      private void AddEntryChangeHandler(BitFieldEntry entry, BitField field)
      {
        // If we haven't seen this entry before, add a change handler.
        if (ChangeHandlers.ContainsKey(entry))
        {
          // Without this guard, an entry added twice would be subscribed twice and would still
          // trigger revalidation after a single removal.
          return;
        }

        // One handler instance is shared by all three events and stored, because unsubscribing
        // needs that same delegate; a newly created lambda would not match.
        EventHandler handler = (sender, args) => Revalidate(field);
        entry.NameChanged += handler;
        entry.ValueChanged += handler;
        entry.IsEnabledChanged += handler;
        ChangeHandlers.Add(entry, handler);
      }

      private void RemoveEntryChangeHandler(BitFieldEntry field, BitField parent)
      {
        // If the entry already has a change handler, remove it.
        EventHandler handler;

        // Entries that were never tracked are ignored.
        if (!ChangeHandlers.TryGetValue(field, out handler))
        {
          return;
        }

        field.NameChanged -= handler;
        field.ValueChanged -= handler;
        field.IsEnabledChanged -= handler;
        ChangeHandlers.Remove(field);
      }
    }
    #endregion auxiliary classes
  }
}
