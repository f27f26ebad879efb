using System;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Functions;

namespace DordaVio.Toolset.Setups.Channels
{
   /// <summary>
   /// Obsolete: use FixedQuantityChannel.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class VariableChannel : FixedQuantityChannel
   {
      /// <summary>
      /// Version number written ahead of the base class data; Deserialize rejects any stream whose
      /// version is greater than this, so raise it only when the layout written here changes.
      /// </summary>
      private const int s_currentVersion = 1;

      #region Construction

      /// <summary>
      /// Creates a <see cref="VariableChannel"/> instance with default values.
      /// </summary>
      /// <param name="dataType">The channel's data type.</param>
      public VariableChannel(DataType dataType)
         : base(String.Empty, dataType)
      {
      }


      /// <summary>
      /// Initializes a new instance of the <see cref="DordaVio.Toolset.Setups.Channels.VariableChannel"/> class.
      /// </summary>
      public VariableChannel(int minRate, int maxRate, DataType dataType)
         : base(String.Empty, minRate, maxRate, dataType)
      {
      }


      /// <summary>
      /// Same as the other constructors, but with a single rate in place of a minimum and maximum.
      /// </summary>
      public VariableChannel(int rate, DataType dataType)
         : base(String.Empty, rate, dataType)
      {
      }

      #endregion

      #region ISerializable Members

      /// <summary>
      /// Used to populate an object from previously serialized data.
      /// </summary>
      /// <param name="reader">The reader to read.</param>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Deserialize(BinaryReader reader)
      {
         // Read and validate version
         int version = reader.ReadInt32();
         // Older or equal versions are accepted and handed on; only a newer version throws, before
         // anything else is read.
         if (version > s_currentVersion)
            throw new IOException(SetupElement.PersistenceVersionTooNew);

         // Let the base class do its job.
         base.Deserialize(reader);
      }

      /// <summary>
      /// Used to persist an object to a stream.
      /// </summary>
      /// <param name="writer">The writer to export the data to.</param>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Serialize(BinaryWriter writer)
      {
         // The version must be written first because Deserialize reads it before calling the base
         // class; swapping these two writes breaks round-tripping.
         writer.Write(s_currentVersion);
         base.Serialize(writer);
      }

      #endregion

      #region Properties

      /// <see cref="FixedQuantityChannel.Quantity"/>
      public new Quantity Quantity
      {
         get { return base.Quantity; }
         set
         {
            // Hides the base property so that writes are refused when the channel is not editable;
            // reads go straight through.
            if (!IsEditable)
               throw new NotEditableException();

            base.Quantity = value;
         }
      }

      /// <see cref="FixedQuantityChannel.UserUnit"/>
      public new string UserUnit
      {
         get { return base.UserUnit; }
         set
         {
            // Same editability guard as Quantity; a write is refused before it reaches the base
            // setter.
            if (!IsEditable)
               throw new NotEditableException();

            base.UserUnit = value;
         }
      }

      #endregion

   }
}
