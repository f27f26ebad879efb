namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a <see cref="DateTime"/> data member that implements persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedDateTimeData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, DateTime>
      where TSetupElement : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedDateTimeData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      public PersistedDateTimeData(Action<TSetupElement, DateTime> notify) : base(notify) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedDateTimeData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      public PersistedDateTimeData(Action<TSetupElement, DateTime> notify, ValueValidation<DateTime, TSetupElement> validation) :
         base(notify, validation) {
      }

      /// <summary>
      /// Reads a <see cref="DateTime"/> from a stream using the specified <see cref="BinaryReader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The <see cref="DateTime"/> that was read.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
      public static DateTime Read(BinaryReader reader) {
         // The flag here must match the one Write passes below. Both use true, and a mismatch
         // would change how the stored value is interpreted.
         return reader.ReadDateTime(true);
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
      protected override void Read(SmartProperty<DateTime, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         // The value that is read replaces the current one through SetValue.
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
      protected override void Write(BinaryWriter writer, DateTime data) {
         // The value is written with the same true flag that ReadDateTime uses, so the pair
         // round-trips.
         writer.Write(data, true);
      }
   }
}
