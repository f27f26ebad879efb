namespace DordaVio.Toolset.Setups {
  using std = System;
  using stdio = System.IO;

  /// <summary>
  /// Represents an encapsulated getter/setter for a <see cref="SmartProperty{T}" /> typed property that represents
  /// setup data of a .Net data type.
  /// </summary>
  /// <typeparam name="TSetupElement">The type of the setup element.</typeparam>
  /// <typeparam name="TData">The encapsulated setup data type.</typeparam>
  public abstract class PersistedSmartPropertyData<TSetupElement, TData> : SmartPropertyData<TSetupElement, TData>, ISmartPropertyPersistence<TSetupElement, TData>
     where TSetupElement : SetupElement {
    /// <summary>
    /// Deserializes data from a <see cref="BinaryReader"/>.
    /// </summary>
    /// <param name="property">The \c SmartProperty object where the data is to be registered.</param>
    /// <param name="parent">The <see cref="SetupElement" /> on which to execute the setter.</param>
    /// <param name="reader">The reader to deserialize the data from.</param>
    protected abstract void Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, stdio::BinaryReader reader);

    /// <summary>
    /// Serializes the specified data to a <see cref="BinaryWriter"/>.
    /// </summary>
    /// <param name="writer">The writer to serialize to.</param>
    /// <param name="data">The <see cref="TData">data</see> to serialize.</param>
    protected abstract void Write(stdio::BinaryWriter writer, TData data);

    // ### constructors ###

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSmartPropertyData{TTarget,TData}" /> class.
    /// </summary>
    /// <param name="notify">The notification <see cref="Action{T1,T2}" />.</param>
    /// <param name="validation">A function which validates a value.</param>
    protected PersistedSmartPropertyData(std::Action<TSetupElement, TData> notify, ValueValidation<TData, TSetupElement> validation) : base(notify, validation) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSmartPropertyData{TTarget,TData}" /> class.
    /// </summary>
    /// <param name="notify">The notification <see cref="Action{T1,T2}" />.</param>
    protected PersistedSmartPropertyData(std::Action<TSetupElement, TData> notify) : base(notify) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSmartPropertyData{TTarget,TData}" /> class.
    /// </summary>
    /// <param name="validation">A function which validates a value.</param>
    protected PersistedSmartPropertyData(ValueValidation<TData, TSetupElement> validation) : base(validation) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PersistedSmartPropertyData{TTarget,TData}" /> class.
    /// </summary>
    protected PersistedSmartPropertyData() { }

    // ### ISmartPropertyPersistence interface implementation ###

    void ISmartPropertyPersistence<TSetupElement, TData>.Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, stdio::BinaryReader reader) {
      // The explicit interface implementation keeps the persistence entry points off the public
      // surface and simply forwards to the protected abstract members. No argument checks are done
      // here, so derived classes receive nulls unchanged.
      Read(property, parent, reader);
    }

    /// <summary>
    /// Forwards without checks; derived Write implementations must handle a null writer or null
    /// data themselves.
    /// </summary>
    void ISmartPropertyPersistence<TSetupElement, TData>.Write(stdio::BinaryWriter writer, TData data) {
      Write(writer, data);
    }
  }
}
