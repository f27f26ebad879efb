/*
 * Persists a string-valued smart property with a leading presence flag, so null and an empty
 * string stay distinct after a round trip. For example, null is stored as one false byte, while
 * "ab" is stored as a true byte followed by BinaryWriter's length-prefixed string.
 */
namespace DordaVio.Toolset.Setups {
  using std = System;
  using stdio = System.IO;

  internal sealed class InternalPersistedStringData<TSetupElement> :
    SmartPropertyData<TSetupElement, string>, ISmartPropertyPersistence<TSetupElement, string>
    where TSetupElement : SetupElement {
    public static string Read(stdio::BinaryReader reader) {
      if (reader == null) throw new std::ArgumentNullException("reader");
      // Mirrors Write: a string follows only a true flag, so a false flag yields null without
      // reading further.
      return reader.ReadBoolean() ? reader.ReadString() : null;
    }

    public InternalPersistedStringData(std::Action<TSetupElement, string> notify) : base(notify) { }
    public InternalPersistedStringData(std::Action<TSetupElement, string> notify, ValueValidation<string, TSetupElement> validation) :
      base(notify, validation) { }

    void ISmartPropertyPersistence<TSetupElement, string>.Read(SmartProperty<string, TSetupElement> property, TSetupElement parent, stdio::BinaryReader reader) {
      if (property == null) throw new std::ArgumentNullException("property");
      if (parent == null) throw new std::ArgumentNullException("parent");
      if (reader == null) throw new std::ArgumentNullException("reader");
      property.SetValue(parent, Read(reader));
    }

    void ISmartPropertyPersistence<TSetupElement, string>.Write(stdio::BinaryWriter writer, string data) {
      if (writer == null) throw new std::ArgumentNullException("writer");
      if (data is null) writer.Write(false);
      else {
        writer.Write(true);
        writer.Write(data);
      }
    }
  }
}
