namespace DordaVio.Toolset.Setups {
  using std = System;
  using stdio = System.IO;

  /// <summary>
  /// Represents an encapsulated getter/setter for a <see cref="SmartProperty{T}" /> typed property that represents
  /// setup data of a .Net data type.
  /// </summary>
  /// <typeparam name="TSetupElement">The type of the setup element.</typeparam>
  /// <typeparam name="TCollection">The encapsulated collection type that contains the data.</typeparam>
  /// <typeparam name="TData">The encapsulated setup data type.</typeparam>
  public abstract class PersistedSmartCollectionPropertyData<TSetupElement, TCollection, TData> : SmartCollectionPropertyData<TSetupElement, TCollection, TData>, ISmartPropertyPersistence<TSetupElement, TCollection>
     where TSetupElement : SetupElement
     where TCollection : SmartCollection<TData, TSetupElement> {
    /// <summary>
    /// Deserializes data from a <see cref="BinaryReader"/>.
    /// </summary>
    /// <param name="property">The \c SmartProperty object where the data is to be registered.</param>
    /// <param name="parent">The <see cref="SetupElement" /> on which to execute the setter.</param>
    /// <param name="reader">The reader to deserialize the data from.</param>
    protected abstract void Read(SmartProperty<TCollection, TSetupElement> property, TSetupElement parent, stdio::BinaryReader reader);

    /// <summary>
    /// Serializes the specified data to a <see cref="BinaryWriter"/>.
    /// </summary>
    /// <param name="writer">The writer to serialize to.</param>
    /// <param name="data">The <see cref="TData">data</see> to serialize.</param>
    protected abstract void Write(stdio::BinaryWriter writer, TCollection data);

    // ### constructors ###

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSmartCollectionPropertyData{TSetupElement, TCollection, TData}" /> class.
    /// </summary>
    protected PersistedSmartCollectionPropertyData() { }
    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSmartCollectionPropertyData{TSetupElement, TCollection, TData}" /> class.
    /// </summary>
    /// <param name="validation">A function which validates a value.</param>
    protected PersistedSmartCollectionPropertyData(ListValidation<TData, TSetupElement> validation) : base(validation) { }

    // ### ISmartPropertyPersistence interface implementation ###

    void ISmartPropertyPersistence<TSetupElement, TCollection>.Read(SmartProperty<TCollection, TSetupElement> property, TSetupElement parent, stdio::BinaryReader reader) {
      // The arguments are validated once here so the derived Read implementations can assume they
      // are non-null.
      if (property == null) throw new std::ArgumentNullException("property");
      if (parent == null) throw new std::ArgumentNullException("parent");
      if (reader == null) throw new std::ArgumentNullException("reader");
      Read(property, parent, reader);
    }

    /// <summary>
    /// Unlike Read, Write forwards without validating writer or data.
    /// </summary>
    void ISmartPropertyPersistence<TSetupElement, TCollection>.Write(stdio::BinaryWriter writer, TCollection data) {
      Write(writer, data);
    }

    // ### protected members callable by derived classes ###

    /// <summary>
    /// Deserializes data for the specified <paramref name="collection"/> from the specified <paramref name="reader"/>.
    /// </summary>
    /// <param name="collection">The collection to load data into.</param>
    /// <param name="reader">The reader from which saved data is to be read.</param>
    protected void Load(TCollection collection, stdio::BinaryReader reader) {
      // Loads into the existing collection instance instead of replacing it, so references to the
      // collection stay valid.
      collection.Load(reader);
    }

    /// <summary>
    /// Serializes the specified <typeparamref name="TCollection" /> and all its children to the specified <paramref name="writer" />.
    /// </summary>
    /// <param name="writer">The writer to which the <see cref="SmartCollection{TData, TSetupElement}" /> should be serialized to.</param>
    /// <param name="collection">The <see cref="SmartCollection{TData, TSetupElement}" /> to be serialized.</param>
    protected void Persist(stdio::BinaryWriter writer, TCollection collection) {
      collection.Persist(writer);
    }

    /// <summary>
    /// Obtains the name of the specified <paramref name="element"/> assuming it is a child of the specified <paramref name="collection"/>.
    /// </summary>
    /// <param name="collection">The collection whose item name is to be retrieved.</param>
    /// <param name="element">The element of the collection for which the name should be retrieved.</param>
    /// <returns></returns>
    protected string GetNameForElement(TCollection collection, SetupElement element) {
      // Child naming is delegated to the collection, which knows whether its children have names.
      return collection.GetNameForElement(element);
    }
  }
}
