namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Provides functionality to persist any munber of children collection based smart properties.
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent element.
   /// </typeparam>
   /// <typeparam name="TCollection">
   /// The type of the collection.
   /// </typeparam>
   /// <typeparam name="TData">
   /// The type of the child data elements.
   /// </typeparam>
   [SuppressMessage("Microsoft.Design", "CA1005:AvoidExcessiveParametersOnGenericTypes")]
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedCollectionData<TSetupElement, TCollection, TData> : PersistedSmartCollectionPropertyData<TSetupElement, TCollection, TData>
      where TSetupElement : SetupElement
      where TCollection : SmartCollection<TData, TSetupElement> {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedCollectionData{TSetupElement,TCollection,TData}"/> class.
      /// </summary>
      public PersistedCollectionData() : base() {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedCollectionData{TSetupElement,TCollection,TData}"/> class.
      /// </summary>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData, TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData, TSetupElement}"/>.
      /// </param>
      public PersistedCollectionData(ListValidation<TData, TSetupElement> validation) : base(validation) {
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
      protected override void Read(SmartProperty<TCollection, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         //--------------------------------------------------------------------------------
         if (property == null) {
            // The arguments are checked before the collection is fetched, so a null argument
            // consumes nothing from the stream.
            throw new ArgumentNullException("property");
         }
         if (parent == null) {
            throw new ArgumentNullException("parent");
         }
         if (reader == null) {
            throw new ArgumentNullException("reader");
         }
         //--------------------------------------------------------------------------------
         var collection = property.GetValue(parent);
         // The data is loaded into the collection the parent already holds, and no new collection
         // is assigned. The property must have a collection before reading, as MathNode ensures in
         // its constructor.
         Load(collection, reader);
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
      protected override void Write(BinaryWriter writer, TCollection data) {
         //--------------------------------------------------------------------------------
         if (writer == null) {
            throw new ArgumentNullException("writer");
         }
         if (data == null) {
            // A null collection is refused, not written as empty. Unlike NullableSetupElementData,
            // no presence flag is written here, so a collection property has no null state in the
            // stream.
            throw new ArgumentNullException("data");
         }
         //--------------------------------------------------------------------------------
         Persist(writer, data);
      }

      /// <summary>
      /// Gets the name used to identify a child element node.
      /// </summary>
      /// <param name="data">
      /// The <see cref="SmartCollection{TData,TSetupElement}"/> containing <paramref name="child"/>.
      /// </param>
      /// <param name="child">
      /// The <see cref="SetupElement"/> that represents the child node.
      /// </param>
      /// <returns>
      /// The name of the child element node.
      /// </returns>
      protected override String GetChildName(TCollection data, SetupElement child) {
         //--------------------------------------------------------------------------------
         if (data == null) {
            // The child name comes from GetNameForElement on the containing collection, so both
            // the collection and the child must be present.
            throw new ArgumentNullException("data");
         }
         if (child == null) {
            throw new ArgumentNullException("child");
         }
         //--------------------------------------------------------------------------------
         return GetNameForElement(data, child);
      }
   }
}
