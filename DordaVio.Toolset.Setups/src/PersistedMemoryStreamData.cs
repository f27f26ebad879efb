namespace DordaVio.Toolset.Setups {
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a <see cref="MemoryStream"/> data member that implements persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedMemoryStreamData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, MemoryStream>
      where TSetupElement : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedMemoryStreamData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      public PersistedMemoryStreamData(Action<TSetupElement, MemoryStream> notify) : base(notify) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedMemoryStreamData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      public PersistedMemoryStreamData(Action<TSetupElement, MemoryStream> notify, ValueValidation<MemoryStream, TSetupElement> validation) :
         base(notify, validation) {
      }

      /// <summary>
      /// Reads a <see cref="MemoryStream"/> from a stream using the specified <paramref name="reader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The <see cref="MemoryStream"/> that was read.
      /// </returns>
      public static MemoryStream Read(BinaryReader reader) {
         //--------------------------------------------------------------------------------
         if (reader == null) {
            throw new ArgumentNullException("reader");
         }
         //--------------------------------------------------------------------------------
         MemoryStream result = null;
         // Layout: an Int32 byte count followed by that many bytes. A count of zero stands for
         // both a null and an empty stream.
         var count = reader.ReadInt32();
         // A count of zero or less yields null, so an empty stream that was written earlier reads
         // back as null, not as an empty MemoryStream.
         if (count > 0) {
            var buffer = new Byte[count];
            reader.Read(buffer, 0, count);
            // The returned stream wraps the buffer and starts at position zero.
            result = new MemoryStream(buffer);
         }
         return result;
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
      protected override void Read(SmartProperty<MemoryStream, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         //--------------------------------------------------------------------------------
         if (property == null) {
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
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "It is already checked")]
      protected override void Write(BinaryWriter writer, MemoryStream data) {
         //--------------------------------------------------------------------------------
         if (writer == null) {
            throw new ArgumentNullException("writer");
         }
         //--------------------------------------------------------------------------------
         var length = (data != null) ? (Int32)data.Length : 0;
         // A null stream is written as length zero, exactly like an empty one, and no bytes
         // follow.
         writer.Write(length);
         if (length > 0) {
            // The stream is rewound so its whole content is copied wherever the caller left the
            // position. This changes the position of the caller's stream.
            data.Position = 0;
            data.CopyTo(writer.BaseStream, length);
         }
      }
   }
}
