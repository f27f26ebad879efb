namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a <see cref="Guid"/> data member that implements persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedGuidData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, Guid>
      where TSetupElement : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedGuidData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      public PersistedGuidData(Action<TSetupElement, Guid> notify) : base(notify) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedGuidData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      public PersistedGuidData(Action<TSetupElement, Guid> notify, ValueValidation<Guid, TSetupElement> validation) :
         base(notify, validation) {
      }

      /// <summary>
      /// Reads a <see cref="Guid"/> from a stream using the specified <paramref name="reader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The <see cref="Guid"/> that was read.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
      public static Guid Read(BinaryReader reader) {
         // ReadGuid pairs with the Write(Guid) call below. Guid.Empty is a valid stored value
         // here, unlike the node type MathNode accepts.
         return reader.ReadGuid();
      }

      /// <summary>
      /// Reads the data and sets the value of <paramref name="property"/> accordingly.
      /// </summary>
      /// <param name="property">
      /// The <see cref="SmartProperty{TData,TSetupElement}"/> to be read.
      /// </param>
      /// <param name="parent">
      /// The <see cref="SetupElement"/> that is the parent of this property.
      /// </param>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Read(SmartProperty<Guid, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         // The Guid that is read replaces the property's value through SetValue.
         property.SetValue(parent, Read(reader));
      }

      /// <summary>
      /// Writes the specified <paramref name="data"/> to a stream using the specified <paramref name="writer"/>.
      /// </summary>
      /// <param name="writer">
      /// The <see cref="BinaryWriter"/> to write to.
      /// </param>
      /// <param name="data">
      /// The data to be written.
      /// </param>
      protected override void Write(BinaryWriter writer, Guid data) {
         // This writes the Guid in the layout ReadGuid above reads back.
         writer.Write(data);
      }
   }
}
