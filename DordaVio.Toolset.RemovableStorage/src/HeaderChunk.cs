using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using DordaVio;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// The header at the start of a removable storage (.rlu) file: it tells a logger how the file is laid out.
    /// It fills as many chunks as it needs; the setup records, the setup data and each logger's outing records
    /// and data follow it in that order. Layout, all values little-endian:
    /// <code>
    /// uint     Checksum                     CRC-32 of the rest of the header
    /// uint     Signature                    "RLU1"
    /// uint     Size                         header size in bytes
    /// uint     ChunkSize
    /// uint     InitCode                     written into every chunk of this file
    /// char[32] DeviceName                   the device that logs into the file
    /// uint     FirstSetupRecordChunkIndex, SetupRecordChunkCount, FirstSetupDataChunkIndex, SetupDataChunkCount
    /// uint     SetupFileCount, then each file path (uint length, ASCII)
    /// uint     LoggerCount, then each logger: byte LoggerType, byte[3] 0,
    ///          uint FirstOutingChunkIndex, OutingRecordChunkCount, FirstDataChunkIndex, DataChunkCount
    /// </code>
    /// </summary>
    public sealed class HeaderChunk
    {
        private const uint s_signature = 0x31554C52;
        private const int s_fixedSize = 76;
        private const int s_loggerSize = 20;
        private const int s_deviceNameLength = 32;
        private const uint s_maximumSize = 16 * 1024 * 1024;

        private readonly List<SetupFile> m_setupFiles;
        private readonly List<LoggerInfo> m_loggers = new List<LoggerInfo>();

        /// <summary>
        /// Lays out a new file for <paramref name="configuration"/>: standard loggers share the data space
        /// that the scrutineering fraction leaves.
        /// </summary>
        /// <exception cref="NotSupportedException">The configured records leave no data space.</exception>
        public HeaderChunk(DeviceConfiguration configuration, uint initCode)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            ChunkSize = configuration.ChunkSize;
            InitCode = initCode;
            SourceDeviceInfo = configuration.SourceDeviceInfo;
            m_setupFiles = configuration.SetupFiles.ToList();
            Size = (uint)(s_fixedSize + m_setupFiles.Sum(f => 4 + Encoding.ASCII.GetByteCount(f.FilePath ?? string.Empty))
                          + s_loggerSize * (configuration.StandardLoggerCount + (configuration.ScrutineeringFraction > 0.0 ? 1 : 0)));

            ulong index = (Size + ChunkSize - 1) / ChunkSize;
            SetupDataLayout = new SetupDataLayout((uint)index, configuration.SetupRecordChunkCount,
                                                  (uint)(index + configuration.SetupRecordChunkCount), configuration.SetupDataChunkCount);
            index += (ulong)configuration.SetupRecordChunkCount + configuration.SetupDataChunkCount;

            bool hasScrutineering = configuration.ScrutineeringFraction > 0.0;
            ulong records = (ulong)configuration.StandardLoggerCount * configuration.MaximumStandardLoggerOutingRecordCount
                            + (hasScrutineering ? configuration.MaximumScrutineeringLoggerOutingRecordCount : 0u);
            if (configuration.AllocatedChunks <= index + records)
            {
                throw new NotSupportedException("The file is too small for the configured records");
            }

            ulong dataChunks = configuration.AllocatedChunks - index - records;
            ulong scrutineeringDataChunks = hasScrutineering ? (ulong)(dataChunks * configuration.ScrutineeringFraction) : 0;
            ulong standardDataChunks = (dataChunks - scrutineeringDataChunks) / configuration.StandardLoggerCount;
            if (standardDataChunks == 0 || (hasScrutineering && scrutineeringDataChunks == 0))
            {
                throw new NotSupportedException("The file is too small for the configured loggers");
            }

            for (uint i = 0; i < configuration.StandardLoggerCount; ++i)
            {
                index = AddLogger(LoggerType.Standard, index, configuration.MaximumStandardLoggerOutingRecordCount, standardDataChunks);
            }
            if (hasScrutineering)
            {
                AddLogger(LoggerType.Scrutineering, index, configuration.MaximumScrutineeringLoggerOutingRecordCount, scrutineeringDataChunks);
            }

            IsChecksumValid = true;
        }

        /// <summary>
        /// Reads the header at the start of the stream of <paramref name="reader"/>.
        /// </summary>
        public HeaderChunk(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            m_setupFiles = new List<SetupFile>();
            reader.Stream.Position = 0;
            uint checksum = reader.Read<uint>();
            if (reader.Read<uint>() != s_signature)
            {
                return;
            }
            Size = reader.Read<uint>();
            if (Size < s_fixedSize || Size > s_maximumSize)
            {
                return;
            }

            var data = new byte[Size];
            reader.Stream.Position = 0;
            reader.ReadRawBytes(data);
            if (checksum != ComputeChecksum(data))
            {
                return;
            }

            var body = new ByteStreamReader(new MemoryStream(data, 12, data.Length - 12, false));
            ChunkSize = body.Read<uint>();
            InitCode = body.Read<uint>();
            SourceDeviceInfo = new SourceDeviceInfo(body.ReadAsciiString(s_deviceNameLength));
            SetupDataLayout = new SetupDataLayout(body.Read<uint>(), body.Read<uint>(), body.Read<uint>(), body.Read<uint>());
            uint fileCount = body.Read<uint>();
            for (uint i = 0; i < fileCount; ++i)
            {
                m_setupFiles.Add(new SetupFile(body.ReadAsciiString()));
            }
            uint loggerCount = body.Read<uint>();
            for (uint i = 0; i < loggerCount; ++i)
            {
                var loggerType = (LoggerType)body.Read<byte>();
                body.Read<byte>();
                body.Read<ushort>();
                m_loggers.Add(new LoggerInfo(loggerType, body.Read<uint>(), body.Read<uint>(), body.Read<uint>(), body.Read<uint>()));
            }
            IsChecksumValid = true;
        }

        /// <summary>
        /// Gets the chunk size of the file.
        /// </summary>
        public uint ChunkSize { get; }

        /// <summary>
        /// Gets the init code that every chunk of the file carries.
        /// </summary>
        public uint InitCode { get; }

        /// <summary>
        /// Gets a value indicating whether the header was read whole and its checksum holds.
        /// </summary>
        public bool IsChecksumValid { get; }

        /// <summary>
        /// Gets the size of the header in bytes.
        /// </summary>
        public uint Size { get; }

        /// <summary>
        /// Gets the device that logs into the file.
        /// </summary>
        public SourceDeviceInfo SourceDeviceInfo { get; }

        /// <summary>
        /// Gets where the setup records and data stand.
        /// </summary>
        public SetupDataLayout SetupDataLayout { get; }

        /// <summary>
        /// Gets the number of setup files.
        /// </summary>
        public uint SetupFileCount => (uint)m_setupFiles.Count;

        /// <summary>
        /// Gets the setup files that the logger stores, in the order of their indices.
        /// </summary>
        public IReadOnlyList<SetupFile> SetupFiles => m_setupFiles;

        /// <summary>
        /// Gets the loggers of the file.
        /// </summary>
        public IReadOnlyList<LoggerInfo> Loggers => m_loggers;

        /// <summary>
        /// Writes the header at the start of the stream of <paramref name="writer"/>.
        /// </summary>
        public void Write(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            var data = new byte[Size];
            var body = new ByteStreamWriter(new MemoryStream(data, true));
            body.Write(0u);
            body.Write(s_signature);
            body.Write(Size);
            body.Write(ChunkSize);
            body.Write(InitCode);
            body.WriteAsciiString(SourceDeviceInfo?.DeviceName, s_deviceNameLength);
            body.Write(SetupDataLayout.FirstSetupRecordChunkIndex);
            body.Write(SetupDataLayout.SetupRecordChunkCount);
            body.Write(SetupDataLayout.FirstSetupDataChunkIndex);
            body.Write(SetupDataLayout.SetupDataChunkCount);
            body.Write(SetupFileCount);
            foreach (SetupFile file in m_setupFiles)
            {
                body.WriteAsciiString(file.FilePath);
            }
            body.Write((uint)m_loggers.Count);
            foreach (LoggerInfo logger in m_loggers)
            {
                body.Write((byte)logger.LoggerType);
                body.Write((byte)0);
                body.Write((ushort)0);
                body.Write(logger.FirstOutingChunkIndex);
                body.Write(logger.OutingRecordChunkCount);
                body.Write(logger.FirstDataChunkIndex);
                body.Write(logger.DataChunkCount);
            }
            BitConverter.GetBytes(ComputeChecksum(data)).CopyTo(data, 0);

            writer.Stream.Position = 0;
            writer.WriteRawBytes(data);
        }

        private ulong AddLogger(LoggerType loggerType, ulong index, uint outingRecordChunkCount, ulong dataChunkCount)
        {
            m_loggers.Add(new LoggerInfo(loggerType, (uint)index, outingRecordChunkCount, (uint)(index + outingRecordChunkCount), (uint)dataChunkCount));
            return index + outingRecordChunkCount + dataChunkCount;
        }

        private static uint ComputeChecksum(byte[] data)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, 4, data.Length - 4));
        }
    }
}
