/*
 * Describes one region of an event's information data: the byte where it starts, how many bytes it
 * spans and how those bytes are read. String decodes take their length from the caller, while
 * numeric decodes derive it from the data type. Configure checks that the region fits inside the
 * information data before storing anything. Persistence writes a version number, then the base
 * data, then data type, start and length, and reading must follow that same order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Events
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class InformationDecode : SetupElement
    {
        /// <summary>
        /// Size in bytes of the information data that every configured decode must fit within.
        /// </summary>
        private const int s_informationDataSize = 32;

        /// <summary>
        /// Serialize writes this version first, and Deserialize rejects a stream that carries a
        /// higher one.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Start and Length are kept as two separately persisted integers, and their change
        /// callbacks do nothing.
        /// </summary>
        private static readonly SmartProperty<Int32, InformationDecode> s_start =
            CreateProperty(decode => decode.Start,
                new PersistedIntegerData<InformationDecode>(
                    (decode, value) =>
                    {
                        // Call nothing as we want two properties in perpetuity
                    }));

        private static readonly SmartProperty<Int32, InformationDecode> s_length =
            CreateProperty(decode => decode.Length,
                new PersistedIntegerData<InformationDecode>(
                    (decode, value) =>
                    {
                        // Call nothing as we want two properties in perpetuity
                    }));

        /// <summary>
        /// The data type is persisted as an enum value.
        /// </summary>
        private static readonly SmartProperty<EventInformationDataType, InformationDecode> s_dataType
            = CreateProperty(decode => decode.InformationDataType,
                new EnumData<InformationDecode, EventInformationDataType>());

        /// <summary>
        /// Leaves start, length and data type unset and skips Configure's checks;
        /// InformationDecodeCollection.CreateItem builds items this way.
        /// </summary>
        internal InformationDecode()
        {
            // Documented.
        }

        /// <summary>
        /// A string decode covers the given number of bytes, so start 4 with length 10 spans bytes
        /// 4 to 13.
        /// </summary>
        internal InformationDecode(Int32 start, Int32 length)
        {
            Configure(start, length, EventInformationDataType.String);
        }

        internal InformationDecode(Int32 start, Toolset.DataType type)
        {
            EventInformationDataType dataType;
            int length;
            // Each numeric type maps to a fixed byte length: 1 for 8-bit types, 2 for 16-bit
            // types, 4 for 32-bit integers and F32, and 8 for F64; any other DataType value
            // throws.
            switch (type)
            {
                case DataType.U8:
                    length = 1;
                    dataType = EventInformationDataType.U8;
                    break;
                case DataType.S8:
                    length = 1;
                    dataType = EventInformationDataType.S8;
                    break;
                case DataType.U16:
                    length = 2;
                    dataType = EventInformationDataType.U16;
                    break;
                case DataType.S16:
                    length = 2;
                    dataType = EventInformationDataType.S16;
                    break;
                case DataType.U32:
                    length = 4;
                    dataType = EventInformationDataType.U32;
                    break;
                case DataType.S32:
                    length = 4;
                    dataType = EventInformationDataType.S32;
                    break;
                case DataType.F32:
                    length = 4;
                    dataType = EventInformationDataType.F32;
                    break;
                case DataType.F64:
                    length = 8;
                    dataType = EventInformationDataType.F64;
                    break;
                default:
                    throw new UnexpectedEnumValueException("type", (int)type, typeof(DataType));
            }
            Configure(start, length, dataType);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // A version newer than this class writes is refused before any field is read.
            int persistenceVersion = reader.ReadInt32();
            if (persistenceVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);

            // This order must match Serialize: data type, then start, then length.
            s_dataType.Read(this, reader);
            s_start.Read(this, reader);
            s_length.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            s_dataType.Write(this, writer);
            s_start.Write(this, writer);
            s_length.Write(this, writer);
        }

        #region Private Members

        private void Configure(int start, int length, EventInformationDataType informationDataType)
        {
            // Only starts from 0 to 30 pass this check, so a 1-byte decode at start 31 is
            // rejected.
            if (start < 0 || start >= s_informationDataSize - 1)
            {
                throw new ArgumentOutOfRangeException("start");
            }
            // The region must end at or before byte 32, so start 24 with F64 (length 8) passes,
            // but start 28 with F64 gives 36 and throws.
            if (length <= 0 || start + length > s_informationDataSize)
            {
                throw new ArgumentOutOfRangeException("start");
            }
            // All three values are stored only after both checks pass, so a failed Configure
            // stores none of them.
            s_start.SetValue(this, start);
            s_length.SetValue(this, length);
            s_dataType.SetValue(this, informationDataType);
        }
        #endregion

        #region Public Member

        /// <summary>
        /// Start property.
        /// </summary>
        public Int32 Start
        {
            get
            {
                return s_start.GetValue(this);
            }
        }

        /// <summary>
        /// Length property.
        /// </summary>
        public Int32 Length
        {
            get
            {
                return s_length.GetValue(this);
            }
        }

        /// <summary>
        /// Gets the information data type.
        /// </summary>
        /// <value>The data type.</value>
        public EventInformationDataType InformationDataType
        {
            // The start-and-length constructor sets this to String, and the DataType constructor
            // sets the matching numeric kind.
            get
            {
                return s_dataType.GetValue(this);
            }
        }

        #endregion
    }
}
