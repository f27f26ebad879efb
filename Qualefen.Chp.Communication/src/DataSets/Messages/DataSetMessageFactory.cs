using DordaVio;
namespace Qualefen.Chp.Communication.DataSets.Messages
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    /// <summary>
    /// Factory class for creating dataset message instances.
    /// </summary>
    internal static class DataSetMessageFactory
    {
        /// <summary>
        /// Creates a new dataset <see cref="Message" /> from
        /// the byte data of a message.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>
        /// The newly created <see cref="Message" />.
        /// </returns>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "We have a lot of message types!")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "We have a lot of message types!")]
        public static DataSetMessage FromStream(ByteStreamReader reader)
        {
            // The header is a 32-byte ASCII type field followed by a 4-byte body length; both are
            // consumed before any body is read.
            string messageType = reader.ReadAsciiString(DataSetMessage.CommandTokenLengthBytes);
            uint messageLength = reader.Read<uint>();

            // Rejects a body that is longer than the bytes left in the stream, so no constructor
            // reads past the end of the data received.
            if (reader.Stream.Length - reader.Stream.Position < messageLength)
            {
                throw new ArgumentException("The message body is incomplete.", "reader");
            }

            DataSetMessage message;
            // Types are matched by exact, case-sensitive comparison against the decoded type text.
            // The "DYN" forms are separate message types and must not be confused with their plain
            // counterparts.
            switch (messageType)
            {
                case "CHECK":
                    message = new CheckDataSetMessage(reader);
                    break;
                case "DYN CHECK":
                    message = new CheckDynamicDataSetMessage(reader);
                    break;
                case CheckedDataSetMessage.CommandToken:
                    message = new CheckedDataSetMessage(reader);
                    break;
                // The delete-all requests carry no body fields, so nothing is read from the stream
                // for them.
                case "DELETE ALL":
                    message = new DeleteAllDataSetsMessage();
                    break;
                case "DYN DELETE ALL":
                    message = new DeleteAllDynamicDataSetsMessage();
                    break;
                case DeletedAllDataSetsMessage.CommandToken:
                    message = new DeletedAllDataSetsMessage(reader);
                    break;
                case "RETRIEVE":
                    message = new RetrieveDataSetMessage(reader);
                    break;
                case "DYN RETRIEVE":
                    message = new RetrieveDynamicDataSetMessage(reader);
                    break;
                case "RETRIEVED":
                    message = new RetrievedDataSetMessage(reader);
                    break;
                case "STORE":
                    message = new StoreDataSetMessage(reader);
                    break;
                case "DYN STORE":
                    message = new StoreDynamicDataSetMessage(reader);
                    break;
                case "STORED":
                    message = new StoredDataSetMessage(reader);
                    break;
                case CheckProtectedDataSetMessage.CommandToken:
                    message = new CheckProtectedDataSetMessage(reader);
                    break;
                case CheckProtectedDynamicDataSetMessage.CommandToken:
                    message = new CheckProtectedDynamicDataSetMessage(reader);
                    break;
                case RetrieveProtectedDataSetMessage.CommandToken:
                    message = new RetrieveProtectedDataSetMessage(reader);
                    break;
                case RetrieveProtectedDynamicDataSetMessage.CommandToken:
                    message = new RetrieveProtectedDynamicDataSetMessage(reader);
                    break;
                case RetrieveProtectedLearntDataSetMessage.CommandToken:
                    message = new RetrieveProtectedLearntDataSetMessage(reader);
                    break;
                case StoreProtectedDataSetMessage.CommandToken:
                    message = new StoreProtectedDataSetMessage(reader);
                    break;
                case StoreProtectedDynamicDataSetMessage.CommandToken:
                    message = new StoreProtectedDynamicDataSetMessage(reader);
                    break;
                case StoreProtectedLearntDataSetMessage.CommandToken:
                    message = new StoreProtectedLearntDataSetMessage(reader);
                    break;
                case DeleteProtectedDataSetMessage.CommandToken:
                    message = new DeleteProtectedDataSetMessage(reader);
                    break;
                case DeleteProtectedDynamicDataSetMessage.CommandToken:
                    message = new DeleteProtectedDynamicDataSetMessage(reader);
                    break;
                case DeleteProtectedLearntDataSetMessage.CommandToken:
                    message = new DeleteProtectedLearntDataSetMessage(reader);
                    break;
                case DeletedProtectedDataSetMessage.CommandToken:
                    message = new DeletedProtectedDataSetMessage(reader);
                    break;
                case "DYN GET GUID":
                    message = new GetDataSetGuidMessage(reader);
                    break;
                case "DYN SET GUID":
                    message = new SetDataSetGuidMessage(reader);
                    break;
                case "DYN GUID":
                    message = new DataSetGuidMessage(reader);
                    break;
                case "DYN DUPLICATE":
                    message = new DuplicateDataSetMessage(reader);
                    break;
                case "DYN DUPLICATED":
                    message = new DuplicatedDataSetMessage(reader);
                    break;
                case "DYN PATCH":
                    message = new PatchDataSetMessage(reader);
                    break;
                case "DYN PATCHED":
                    message = new PatchedDataSetMessage(reader);
                    break;
                case "DYN READ":
                    message = new ReadDataSetMessage(reader);
                    break;
                case "DYN READ DONE":
                    message = new ReadDataSetDoneMessage(reader);
                    break;
                case "DYN RESTORE":
                    message = new RestoreDataSetMessage(reader);
                    break;
                case "DYN RESTORED":
                    message = new RestoredDataSetMessage(reader);
                    break;
                case "DYN SWAP":
                    message = new SwapDataSetMessage(reader);
                    break;
                case "DYN SWAPPED":
                    message = new SwappedDataSetMessage(reader);
                    break;
                // An unknown type skips its declared length, leaving the stream positioned at the
                // next message so that reading can continue.
                default:
                    message = new UnrecognizedDataSetMessage();
                    reader.Stream.Seek(messageLength, SeekOrigin.Current);
                    break;
            }

            return message;
        }
    }
}
