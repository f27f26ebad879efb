namespace DordaVio.Toolset.Setups {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;

   /// <summary>
   /// Represents a data member that implements persistence semantics. 
   /// </summary>
   /// <typeparam name="TSetupElement">
   /// The type of the parent <see cref="SetupElement"/>.
   /// </typeparam>
   /// <typeparam name="TData">
   /// The type of the data to persist.
   /// </typeparam>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class PersistedData<TSetupElement, TData> : PersistedSmartPropertyData<TSetupElement, TData>
      where TSetupElement : SetupElement 
      where TData : struct  {
      /// <summary>
      /// The delegate used to create the data.
      /// </summary>
      private readonly Func<TSetupElement, BinaryReader, TData> m_create;

      /// <summary>
      /// The delegate used to persist the data.
      /// </summary>
      private readonly Action<BinaryWriter, TData> m_persist;

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedData{TSetupElement,TData}"/> class.
      /// </summary>
      /// <param name="create">
      /// The delegate used to instantiate a <typeparamref name="TData"/> from a stream using a specified <see cref="IO.BinaryReader"/>.
      /// </param>
      /// <param name="persist">
      /// The delegate used to persist a <typeparamref name="TData"/> to a stream using a specified <see cref="BinaryWriter"/> object.
      /// </param>
      /// <param name="notify">
      /// The delegate to be invoked when the value changes.
      /// </param>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
      public PersistedData(Func<TSetupElement, BinaryReader, TData> create, Action<BinaryWriter, TData> persist, Action<TSetupElement, TData> notify)
         : base(notify) {
         //--------------------------------------------------------------------------------
         if (create == null) {
            // Both delegates are required: without create no value can be read, and without
            // persist none can be written. The base constructor has already run when these checks
            // fail.
            throw new ArgumentNullException("create");
         }
         if (persist == null) {
            throw new ArgumentNullException("persist");
         }
         //--------------------------------------------------------------------------------
         m_create = create;
         // Between them, create and persist define the byte layout. Whatever persist writes,
         // create must read back exactly, or later properties in the stream are misread.
         m_persist = persist;
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="PersistedData{TSetupElement,TData}"/> class.
      /// </summary>
      /// <param name="create">
      /// The delegate tused to instantiate a <typeparamref name="TData"/> from a stream using a specified <see cref="IO.BinaryReader"/>.
      /// </param>
      /// <param name="persist">
      /// The delegate used to persist a <typeparamref name="TData"/> to a stream using a specified <see cref="BinaryWriter"/> object.
      /// </param>
      /// <param name="notify">
      /// The delegate to be invoked when the value changes.
      /// </param>
      /// <param name="validation">
      /// The <see cref="ValueValidation{TData,TSetupElement}"/> object that validates the values of the <see cref="SmartProperty{TData,TSetupElement}"/>.
      /// </param>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
      public PersistedData(Func<TSetupElement, BinaryReader, TData> create, Action<BinaryWriter, TData> persist, Action<TSetupElement, TData> notify, ValueValidation<TData, TSetupElement> validation)
         : base(notify, validation) {
         //--------------------------------------------------------------------------------
         if (create == null) {
            // These are the same checks as in the three-argument constructor. The validation
            // object goes to the base unchanged.
            throw new ArgumentNullException("create");
         }
         if (persist == null) {
            throw new ArgumentNullException("persist");
         }
         //--------------------------------------------------------------------------------
         m_create = create;
         m_persist = persist;
      }

      /// <summary>
      /// Reads a <typeparamref name="TData"/> from a stream using the specified <see cref="BinaryReader"/>.
      /// </summary>
      /// <param name="parent">
      /// The parent of the object to be read.
      /// </param>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to read from.
      /// </param>
      /// <returns>
      /// The <typeparamref name="TData"/> that was read.
      /// </returns>
      public TData Read(TSetupElement parent, BinaryReader reader) {
         // The parent is passed to create, so a value can be built with reference to the element
         // that will own it. TData is a struct, so the result is never null.
         return m_create(parent, reader);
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
      protected override void Read(SmartProperty<TData, TSetupElement> property, TSetupElement parent, BinaryReader reader) {
         // The same parent that receives the value is the one passed to create.
         property.SetValue(parent, Read(parent, reader));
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
      protected override void Write(BinaryWriter writer, TData data) {
         // No flag or length is added around the delegate's output, so the stream holds only what
         // persist writes.
         m_persist(writer, data);
      }
   }
}
