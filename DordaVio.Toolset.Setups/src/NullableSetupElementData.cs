namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;
   using DordaVio.Toolset.Setups.Properties;

   /// <summary>
   /// Provides access to persisted <see cref="SetupElement"/> semantics.
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   /// <typeparam name="TData">
   /// The type of the data component.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class NullableSetupElementData<TSetupElement, TData> : PersistedSetupElementSmartPropertyData<TSetupElement, TData>
      where TSetupElement : SetupElement
      where TData : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="NullableSetupElementData{TSetupElement,TData}"/> class.
      /// </summary>
      public NullableSetupElementData() {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="NullableSetupElementData{TSetupElement,TData}"/> class.
      /// </summary>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData, TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData, TSetupElement}"/>.
      /// </param>
      public NullableSetupElementData(ValueValidation<TData, TSetupElement> validation)
         : base(validation) {
         // This overload needs a validation object. Use the parameterless constructor when no
         // validation is wanted.
         if (validation == null)
            throw new ArgumentNullException("validation");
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
      protected override void Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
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
         var existingValue = property.GetValue(parent);
         // Layout: a Boolean presence flag, then, only when true, an Int32 byte length followed by
         // that many bytes of element data.
         var hasNode = reader.ReadBoolean();
         var hasExisting = (existingValue != null);
         if (hasNode) {
            var nodeLength = reader.ReadInt32();
            // Write always follows a true flag with the number of bytes persisted, so only a
            // negative length means the stream is damaged.
            if (nodeLength < 0) {
               throw new IOException(Resources.PersistenceStreamCorrupt);
            }
            // The end position is taken before loading, so the element's read can be checked
            // against it or skipped to it.
            var expectedNextNodePosition = reader.BaseStream.Position + nodeLength;
            if (hasExisting) {
               Load(existingValue, reader);
               // The element must consume exactly the recorded length. A read that stops early or
               // runs past the end would misalign every property that follows.
               if (reader.BaseStream.Position != expectedNextNodePosition) {
                  throw new IOException(String.Format(CultureInfo.CurrentCulture, Resources.InsufficientDataRead, GetPropertyName(property)));
               }
            }
            else {
               // With no existing element to load into, the bytes are skipped by length, and the
               // property is flagged as needing validation and as having unsaved changes.
               reader.BaseStream.Position = expectedNextNodePosition;
               MarkNeedsValidationAndUnsavedChanges(property, parent);
            }
         }
         else {
            if (hasExisting) {
               // The stream holds no value while the parent has one. The mismatch is flagged, and
               // the existing value is not cleared.
               MarkNeedsValidationAndUnsavedChanges(property, parent);
            }
         }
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
      protected override void Write(BinaryWriter writer, TData data) {
         //--------------------------------------------------------------------------------
         if (writer == null) {
            throw new ArgumentNullException("writer");
         }
         //--------------------------------------------------------------------------------
         if (data != null) {
            writer.Write(true);
            // The length prefix is filled in afterwards. A zero placeholder is written, the
            // element is persisted, then its byte count is written over the placeholder. Example:
            // placeholder at 100, data from 104 to 124, so 20 is written at 100 and the position
            // returns to 124. The stream must be seekable.
            var lengthPosition = writer.BaseStream.Position;
            writer.Write(0);
            var dataStart = writer.BaseStream.Position;
            Persist(writer, data);
            var dataEnd = writer.BaseStream.Position;
            writer.BaseStream.Position = lengthPosition;
            writer.Write((Int32)(dataEnd - dataStart));
            writer.BaseStream.Position = dataEnd;
         }
         else {
            writer.Write(false);
         }
      }
   }
}
