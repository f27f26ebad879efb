namespace DordaVio.Toolset.Setups {
  using std = System;
  using stdio = System.IO;

  /// <summary>
  /// Represents an encapsulated getter/setter for a <see cref="SmartProperty{T}" /> typed property that represents
  /// setup data of a .Net data type.
  /// </summary>
  /// <typeparam name="TSetupElement">The type of the setup element.</typeparam>
  public abstract class PersistedSetupElementSmartPropertyData<TSetupElement, TData> : PersistedSmartPropertyData<TSetupElement, TData>
     where TSetupElement : SetupElement
     where TData : SetupElement {
    // ### constructors ###

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSetupElementSmartPropertyData{TSetupElement,TData}" /> class.
    /// </summary>
    /// <param name="notify">The notification <see cref="Action{T1,T2}" />.</param>
    /// <param name="validation">A function which validates a value.</param>
    protected PersistedSetupElementSmartPropertyData(std::Action<TSetupElement, TData> notify, ValueValidation<TData, TSetupElement> validation) : base(notify, validation) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSetupElementSmartPropertyData{TSetupElement,TData}" /> class.
    /// </summary>
    /// <param name="notify">The notification <see cref="Action{T1,T2}" />.</param>
    protected PersistedSetupElementSmartPropertyData(std::Action<TSetupElement, TData> notify) : base(notify) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSetupElementSmartPropertyData{TSetupElement,TData}" /> class.
    /// </summary>
    /// <param name="validation">A function which validates a value.</param>
    protected PersistedSetupElementSmartPropertyData(ValueValidation<TData, TSetupElement> validation) : base(validation) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSetupElementSmartPropertyData{TSetupElement,TData}" /> class.
    /// </summary>
    protected PersistedSetupElementSmartPropertyData() { }

    // ### methods callable by derived classes that read and write to and from BinaryReader/Writer ###

    /// <summary>
    /// Deserializes data from a <see cref="BinaryReader"/>.
    /// </summary>
    /// <param name="reader">The reader to deserialize the data from.</param>
    /// <param name="data">The data to deserialize.</param>
    protected static void Load(TData data, stdio::BinaryReader reader) {
      // Thin wrappers that let derived property-data classes reach SetupElement.Load and Persist.
      // A null data argument results in a NullReferenceException.
      data.Load(reader);
    }

    /// <summary>
    /// Serializes the specified data to a <see cref="BinaryWriter"/>.
    /// </summary>
    /// <param name="writer">The writer to serialize to.</param>
    /// <param name="data">The setup element data to serialize.</param>
    protected static void Persist(stdio::BinaryWriter writer, TData data) {
      data.Persist(writer);
    }

    // ### methods callable by derived classes that modify properties ###

    /// <summary>
    /// Pseudo property setter which informs the setup element <paramref name="parent"/> that its <see cref="SetupElement.State"/>
    /// must be re-validated.
    /// </summary>
    /// <param name="property">A <see cref="SmartProperty{T}"/> object which represents the changed property.</param>
    /// <param name="parent">The <see cref="SetupElement" /> on which to execute the setter.</param>
    protected void MarkNeedsValidationAndUnsavedChanges(SmartProperty<TData, TSetupElement> property, TSetupElement parent) {
      // Both arguments are checked before anything is marked, so a bad call leaves the property's
      // state untouched.
      if (property == null) throw new std::ArgumentNullException("property");
      if (parent == null) throw new std::ArgumentNullException("parent");
      property.MarkNeedsValidationAndUnsavedChanges(parent);
    }

    /// <summary>
    /// Obtains the name of the specified <paramref name="property"/>.
    /// </summary>
    /// <param name="property">The SmartProperty whose name is to be retrieved.</param>
    /// <returns>The name of the specified <paramref name="property"/>.</returns>
    protected string GetPropertyName(SmartProperty<TData, TSetupElement> property) {
      // The null check gives callers an ArgumentNullException instead of a NullReferenceException
      // when property is missing.
      if (property == null) throw new std::ArgumentNullException("property");
      return property.Name;
    }
  }
}
