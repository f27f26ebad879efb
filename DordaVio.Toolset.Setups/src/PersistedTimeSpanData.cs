namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a <see cref="TimeSpan"/> data member that implements persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedTimeSpanData<TSetupElement> : PersistedSmartPropertyData<TSetupElement, TimeSpan>
      where TSetupElement : SetupElement {
      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedTimeSpanData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      public PersistedTimeSpanData(Action<TSetupElement, TimeSpan> notify) : base(notify) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedTimeSpanData{TSetupElement}"/> class.
      /// </summary>
      /// <param name="notify">
      /// The value change notification delegate.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      public PersistedTimeSpanData(Action<TSetupElement, TimeSpan> notify, ValueValidation<TimeSpan, TSetupElement> validation) :
         base(notify, validation) {
      }

      /// <summary>
      /// Reads a <see cref="TimeSpan"/> from a stream using the specified <paramref name="reader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The <see cref="TimeSpan"/> that was read.
      /// </returns>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
      public static TimeSpan Read(BinaryReader reader) {
         // ReadTimeSpan is the counterpart of the Write(TimeSpan) call below, and the two must
         // keep the same layout.
         return reader.ReadTimeSpan();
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
      protected override void Read(SmartProperty<TimeSpan, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         // The TimeSpan that is read replaces the property's value through SetValue.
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
      protected override void Write(BinaryWriter writer, TimeSpan data) {
         // This writes the TimeSpan in the layout ReadTimeSpan above reads back, so negative and
         // zero spans round-trip as stored.
         writer.Write(data);
      }
   }
}
