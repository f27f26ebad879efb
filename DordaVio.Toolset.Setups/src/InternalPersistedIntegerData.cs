using System;
using System.IO;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   Describes a <see cref="Int32" /> <see cref="SmartProperty{T}" /> that allows to persist the value of the property.
  /// </summary>
  /// <typeparam name="TSetupElement">The setup element type the data is attached to.</typeparam>
  internal class InternalPersistedIntegerData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, Int32> where TSetupElement : SetupElement
  {
    /// <summary>
    ///   Initializes a new <see cref="InternalPersistedIntegerData{TSetupElement}" />.
    /// </summary>
    /// <param name="notify">The method that should be notified in case the property's value has changed.</param>
    public InternalPersistedIntegerData(Action<TSetupElement, Int32> notify)
      : base(notify)
    {
    }

    /// <summary>
    ///   Initializes a new <see cref="InternalPersistedIntegerData{TSetupElement}" />.
    /// </summary>
    /// <param name="notify">The method that should be notified in case the property's value has changed.</param>
    /// <param name="validation">The validation method that should be used to validate the property value.</param>
    public InternalPersistedIntegerData(Action<TSetupElement, Int32> notify, ValueValidation<Int32, TSetupElement> validation)
      : base(notify, validation)
    {
    }

    /// <summary>
    ///   Reads an <see cref="Int32" /> from the input channel.
    /// </summary>
    /// <param name="reader">The <see cref="BinaryReader" /> the value should be read from.</param>
    public static Int32 Read(BinaryReader reader)
    {
      // This static helper is also used by the Read override, so the null check covers both paths.
      if (reader == null)
        throw new ArgumentNullException("reader");

      // The value is stored as exactly four little-endian bytes with no version number of its own.
      // Changing this format breaks data that has already been saved.
      return reader.ReadInt32();
    }

    /// <inheritdoc />
    protected override void Read(SmartProperty<Int32, TSetupElement> property, TSetupElement parent, BinaryReader reader)
    {
      if (property == null)
        throw new ArgumentNullException("property");
      if (parent == null)
        throw new ArgumentNullException("parent");
      if (reader == null)
        throw new ArgumentNullException("reader");

      // The value is set through SetValue, so it is expected to pass through the property's notify
      // and validation paths, as the constructors supply them.
      property.SetValue(parent, Read(reader));
    }

    /// <inheritdoc />
    protected override void Write(BinaryWriter writer, Int32 data)
    {
      if (writer == null)
        throw new ArgumentNullException("writer");

      // This writes the same four-byte layout that the static Read consumes.
      writer.Write(data);
    }
  }
}
