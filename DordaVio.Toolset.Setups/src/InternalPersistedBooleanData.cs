/*
 * Persists a bool-valued smart property as the single byte that BinaryWriter.Write(bool) produces
 * and BinaryReader.ReadBoolean consumes. The static Read does the raw read, and the explicit
 * interface Read passes its result to property.SetValue on the parent, so both paths use the same
 * one-byte format.
 */
namespace DordaVio.Toolset.Setups {
  using System;
  using System.IO;

  internal sealed class InternalPersistedBooleanData<TSetupElement> : 
    SmartPropertyData<TSetupElement, bool>, ISmartPropertyPersistence<TSetupElement, bool>
    where TSetupElement : SetupElement {
    /// <summary>
    /// Public and static so a stored flag can be decoded without an instance of this class.
    /// </summary>
    public static bool Read(BinaryReader reader) {
      if (reader == null) throw new System.ArgumentNullException("reader");
      return reader.ReadBoolean();
    }
    
    public InternalPersistedBooleanData(Action<TSetupElement, bool> notify) : base(notify) { }
    public InternalPersistedBooleanData(Action<TSetupElement, bool> notify, ValueValidation<bool, TSetupElement> validation) : 
      base(notify, validation) { }

    void ISmartPropertyPersistence<TSetupElement, bool>.Read(SmartProperty<bool, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
      if (property == null) throw new System.ArgumentNullException("property");
      if (parent == null) throw new System.ArgumentNullException("parent");
      if (reader == null) throw new System.ArgumentNullException("reader");
      property.SetValue(parent, Read(reader));
    }

    void ISmartPropertyPersistence<TSetupElement, bool>.Write(BinaryWriter writer, bool data) {
      if (writer == null) throw new System.ArgumentNullException("writer");
      writer.Write(data);
    }
  }
}
