/*
 * Connects a collection-valued smart property to the collection's own stream format. Reading does
 * not build a new collection: it takes the instance the parent already holds and has it load in
 * place. Writing hands the whole collection to its own Persist, and child names also come from the
 * collection.
 */
namespace DordaVio.Toolset.Setups {
  using std = System;
  using stdio = System.IO;

  internal sealed class InternalPersistedCollectionData<TSetupElement, TCollection, TData> :
    SmartCollectionPropertyData<TSetupElement, TCollection, TData>, ISmartPropertyPersistence<TSetupElement, TCollection>
     where TSetupElement : SetupElement
     where TCollection : SmartCollection<TData, TSetupElement> {
    public InternalPersistedCollectionData() { }

    public InternalPersistedCollectionData(ListValidation<TData, TSetupElement> validation) : base(validation) { }

    void ISmartPropertyPersistence<TSetupElement, TCollection>.Read(SmartProperty<TCollection, TSetupElement> property, TSetupElement parent, stdio::BinaryReader reader) {
      if (property == null) throw new std::ArgumentNullException("property");
      if (parent == null) throw new std::ArgumentNullException("parent");
      if (reader == null) throw new std::ArgumentNullException("reader");
      // The parent must already hold a collection here, because Load runs on the existing instance
      // and nothing new is assigned.
      property.GetValue(parent).Load(reader);
    }

    void ISmartPropertyPersistence<TSetupElement, TCollection>.Write(stdio::BinaryWriter writer, TCollection data) {
      if (writer == null) throw new std::ArgumentNullException("writer");
      // Unlike the reader, this path does not check its data argument, so a collection must be
      // passed.
      data.Persist(writer);
    }

    protected override string GetChildName(TCollection data, SetupElement child) {
      if (data == null) throw new std::ArgumentNullException("data");
      if (child == null) throw new std::ArgumentNullException("child");
      return data.GetNameForElement(child);
    }
  }
}
