namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a data member whose type is <see cref="Double"/> and that has persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedDoubleData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, Double>
      where TSetupElement : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedDoubleData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      public PersistedDoubleData(Action<TSetupElement, Double> notify) : base(notify) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedDoubleData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      public PersistedDoubleData(Action<TSetupElement, Double> notify, ValueValidation<Double, TSetupElement> validation) :
         base(notify, validation) {
      }

      /// <summary>
      /// Reads a <see cref="Double"/> from a stream using the specified <paramref name="reader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The double that was read.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
      public static Double Read(BinaryReader reader) {
         //--------------------------------------------------------------------------------
         if (reader == null) {
            // This Read is public and static, so it can be used without a property. It therefore
            // checks its own reader.
            throw new ArgumentNullException("reader");
         }
         //--------------------------------------------------------------------------------
         return reader.ReadDouble();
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
      protected override void Read(SmartProperty<Double, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         //--------------------------------------------------------------------------------
         if (property == null) {
            // All three arguments are checked before anything is read, so a null argument leaves
            // the stream position unchanged.
            throw new ArgumentNullException("property");
         }
         if (parent == null) {
            throw new ArgumentNullException("parent");
         }
         if (reader == null) {
            throw new ArgumentNullException("reader");
         }
         //--------------------------------------------------------------------------------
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
      protected override void Write(BinaryWriter writer, Double data) {
         //--------------------------------------------------------------------------------
         if (writer == null) {
            // BinaryWriter writes the eight bytes that BinaryReader.ReadDouble expects. The bits
            // are copied as they are, so NaN and the infinities round-trip unchanged.
            throw new ArgumentNullException("writer");
         }
         //--------------------------------------------------------------------------------
         writer.Write(data);
      }
   }
}
