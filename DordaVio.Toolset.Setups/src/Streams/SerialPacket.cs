/*
 * Holds a serial-stream packet whose Double ID is stored through a static SmartProperty built in
 * the static constructor. Persistence writes a version number, then the base packet data, then the
 * ID, and reading must follow that same order before recomputing effective start positions. The
 * maximum length, data length and ID validation all read settings from the parent when it is a
 * SerialStream. Without such a parent, the maximum length is 0, the data length equals Length and
 * the ID is not range-checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;


namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Represents a packet in a serial stream.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SerialPacket : Packet, ISerialPacket
    {
        /// <summary>
        /// Written first by Serialize and compared on Deserialize, so data from a newer format is
        /// refused.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler m_idChanged;
        /// <summary>
        /// Backs Id for get, set, read and write, and is the key under which ID validation errors
        /// are stored and cleared.
        /// </summary>
        private static readonly SmartProperty<Double, SerialPacket> s_id;

        internal SerialPacket(IOStreamDirection direction)
            : base(direction, true)
        {
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();

            // Versions equal to or older than the current one are accepted; only a higher number
            // throws.
            if (version > s_currentVersion)
                throw new IOException(SetupElement.PersistenceVersionTooNew);

            // Base data precedes the ID here because Serialize writes them in that order.
            base.Deserialize(reader);
            s_id.Read(this, reader);

            // Runs only after all fields are loaded, since the positions depend on the restored
            // data.
            UpdateEffectiveStartPositions();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            s_id.Write(this, writer);
        }

        #region Properties
        /// <summary>
        /// Gets or sets the packet's ID.
        /// </summary>
        public Double Id
        {
            get { return s_id.GetValue(this); }
            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                // The change delegate given to PersistedDoubleData in the static constructor calls
                // OnIdChanged.
                s_id.SetValue(this, value);
            }
        }
        /// <summary>
        /// Raised when <see cref="Id"/> has been changed.
        /// </summary>
        public event EventHandler IdChanged
        {
            add { m_idChanged += value; }
            remove { m_idChanged -= value; }
        }
        /// <summary>
        /// Raises <see cref="IdChanged"/>
        /// </summary>
        private void OnIdChanged(EventArgs args)
        {
            // The backing delegate is null while no handler is attached.
            if (m_idChanged != null)
                m_idChanged(this, args);
        }
        /// <summary>
        /// Gets the maximum packet length allowed.
        /// </summary>
        public override int MaximumPacketLength
        {
            get
            {
                int result = 0;
                SerialStream stream = Parent as SerialStream;

                if (stream != null)
                {
                    // Integer division truncates; a transfer rate of 1000 with a Rate of 3 gives
                    // 333.
                    result = stream.DataTransferRate / Rate;
                }

                return result;
            }
        }
        /// <summary>
        /// Gets the length of the packet's data.
        /// </summary>
        internal override int DataLength
        {
            get
            {
                int result = Length;
                SerialStream stream = Parent as SerialStream;
                if (stream != null)
                {
                    // Removes the sync field, ID field and a U32 field from the total; if those
                    // sizes are 2, 2 and 4, a Length of 20 leaves 12.
                    result -= stream.SyncDataType.Size() + stream.IdDataType.Size() + DataType.U32.Size();
                }
                return result;
            }
        }
        #endregion Properties

        /// <summary>
        /// Validates the contents of the <see cref="SerialPacket"/>
        /// </summary>
        protected override IEnumerable<ValidationResult> ValidateContents()
        {
            return Enumerable.Empty<ValidationResult>();
        }
        /// <summary>
        /// Validates the <see cref="SerialPacket"/>
        /// </summary>
        protected override void OnValidate()
        {
            // Cleared first so an error from an earlier, invalid ID does not remain after the ID
            // is corrected.
            ClearErrorsForProperty(s_id);

            base.OnValidate();
            SerialStream stream = Parent as SerialStream;

            if (stream != null)
            {
                DataType idDataType = stream.IdDataType;

                Double maxID = idDataType.MaxValue();
                Double minID = idDataType.MinValue();

                // The integer check runs only when the ID lies within the ID type's range.
                if (this.Id > maxID)
                    AddErrorForProperty(s_id, new ValidationResult(this, String.Format(System.Globalization.CultureInfo.CurrentCulture, StreamsResources.IdValueTooLarge, maxID), ValidationSeverity.Error));
                else if (this.Id < minID)
                    AddErrorForProperty(s_id, new ValidationResult(this, String.Format(System.Globalization.CultureInfo.CurrentCulture, StreamsResources.IdValueTooSmall, minID), ValidationSeverity.Error));
                else
                {
                    bool isSigned = idDataType.IsSigned();
                    // A cast truncates, so 3.5 becomes 3 and differs from the original, which
                    // flags a fraction; signed types compare against Int32 and unsigned against
                    // UInt32.
                    if (isSigned && (Int32)this.Id != this.Id || !isSigned && (UInt32)this.Id != this.Id)
                    {
                        AddErrorForProperty(s_id, new ValidationResult(this, StreamsResources.IdValueIsNotAnInteger, ValidationSeverity.Error));
                    }
                }
            }
        }

        #region Static Construction
        static SerialPacket()
        {
            ParameterExpression parameter = Expression.Parameter(typeof(SerialPacket), "packet");

            // Builds a lambda that reads the Id getter, which is passed to CreateProperty together
            // with the persisted data handler.
            Expression<Func<SerialPacket, Double>> idExpression = Expression.Lambda<Func<SerialPacket, Double>>(
                Expression.Property(
                    parameter,
                    typeof(SerialPacket).GetMethod("get_Id", new Type[] { })),
                    new ParameterExpression[] { parameter });

            s_id = CreateProperty(
                idExpression,
                new PersistedDoubleData<SerialPacket>(
                    delegate(SerialPacket packet, Double id)
                    {
                        // Turns each change reported for the stored value into an IdChanged event
                        // on that packet.
                        packet.OnIdChanged(EventArgs.Empty);
                    }));
        }
        #endregion Static Construction
    }
}
