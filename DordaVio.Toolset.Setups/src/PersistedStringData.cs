namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a data member whose type is <see cref="String"/> and that has persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedStringData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, String>
      where TSetupElement : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedStringData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      public PersistedStringData(Action<TSetupElement, String> notify) : base(notify) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedStringData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      public PersistedStringData(Action<TSetupElement, String> notify, ValueValidation<String, TSetupElement> validation) :
         base(notify, validation) {
      }

      /// <summary>
      /// Reads a <see cref="String"/> from a stream using the specified <paramref name="reader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The <see cref="String"/> that was read.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
      public static String Read(BinaryReader reader) {
         //--------------------------------------------------------------------------------
         if (reader == null) {
            throw new ArgumentNullException("reader");
         }
         //--------------------------------------------------------------------------------
         var isNull = !reader.ReadBoolean();
         // A leading Boolean tells null apart from empty. False means null with nothing following,
         // and true is followed by the length-prefixed string. Example: an empty string is stored
         // as true and then a zero length, two bytes in all.
         return (isNull) ? null : reader.ReadString();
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
      protected override void Read(SmartProperty<String, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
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
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Write(BinaryWriter writer, String data) {
         //--------------------------------------------------------------------------------
         if (writer == null) {
            throw new ArgumentNullException("writer");
         }
         //--------------------------------------------------------------------------------
         if (data != null) {
            // The flag comes before the text so that Read can return null without reading a
            // string.
            writer.Write(true);
            writer.Write(data);
         }
         else {
            // Null is written as the single false byte, with no length and no text.
            writer.Write(false);
         }
      }
   }
}
