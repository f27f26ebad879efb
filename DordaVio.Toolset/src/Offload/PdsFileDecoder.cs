using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DordaVio.DataAccess;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.PropertyDatabases;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Decodes the data that loggers recorded for an outing into a data (PDS) file. The loggers' channels come from
    /// the <see cref="ChannelInformationDataSet"/> of their setup's PC private store; they are added with
    /// <see cref="AddLoggerDevice"/> before <see cref="CreateFile"/>. Blocks are in the logger's byte order.
    /// <para>A channel data block holds, one after another: <c>int ChannelId, long StartTime, long Interval</c> (PDS
    /// ticks), <c>uint Count</c>, then Count samples of the channel's raw data type.</para>
    /// <para>An event block holds, one after another: <c>long Time</c> (PDS ticks), then the name, the message and the
    /// information, each as a ushort length and its bytes (ASCII for the texts).</para>
    /// The creator, and so the decoder, must be used on an STA thread.
    /// </summary>
    public sealed class PdsFileDecoder : IDisposable
    {
        private readonly PdsFileCreator m_creator;
        private readonly bool m_isLittleEndian;
        private readonly Dictionary<IOuting, Dictionary<int, ChannelInformation>> m_channels = new Dictionary<IOuting, Dictionary<int, ChannelInformation>>();
        private readonly Dictionary<IOuting, string> m_sources = new Dictionary<IOuting, string>();
        private readonly HashSet<string> m_addedChannels = new HashSet<string>();
        private readonly Dictionary<IOuting, Dictionary<int, byte[]>> m_rateInformation = new Dictionary<IOuting, Dictionary<int, byte[]>>();
        private PdsFileWriter m_writer;
        private readonly List<Blob> m_setupBlobs = new List<Blob>();
        private TimeRegion[] m_trimRegions;

        /// <summary>
        /// The category of the blobs that hold the setups the outings were logged with (the Toolset reads a setup
        /// back out of a data file with <see cref="GetSetupBlob"/>).
        /// </summary>
        public static readonly Guid SetupBlobCategory = new Guid("7E4B2C91-0D3F-4A58-B6E2-19C4F7A0D5B3");
        private int[] m_trimLoggers;

        public PdsFileDecoder(PdsFileCreator creator, IChannelDatabase channelDatabase, bool isScrutineering, bool isLittleEndian)
        {
            m_creator = creator ?? throw new ArgumentNullException(nameof(creator));
            m_isLittleEndian = isLittleEndian;
        }

        /// <summary>
        /// Adds the channels of a logger's outing, from the channel information of its setup's PC private store,
        /// and returns the setup identifier that the channel information names.
        /// </summary>
        /// <exception cref="IOException">The store holds no channel information.</exception>
        public Guid AddLoggerDevice(string source, IOuting outing, IDataSetStore pcPrivateStore, Stream setup, TimeSyncEntryCollection syncData)
        {
            if (outing == null)
            {
                throw new ArgumentNullException(nameof(outing));
            }
            if (pcPrivateStore == null)
            {
                throw new ArgumentNullException(nameof(pcPrivateStore));
            }
            if (m_writer != null)
            {
                throw new InvalidOperationException("Loggers must be added before the file is created");
            }

            var channelInformation = new ChannelInformationDataSet(pcPrivateStore);
            var channels = new Dictionary<int, ChannelInformation>();
            foreach (ChannelInformation channel in channelInformation.Channels.Values)
            {
                channels[channel.Id] = channel;
                if (m_addedChannels.Add(channel.Name))
                {
                    m_creator.AddBasicChannel(channel.Name, channel.DataType, channel.Quantity, new ChannelDisplayProperties());
                }
            }
            m_channels[outing] = channels;
            m_sources[outing] = source;
            if (setup != null)
            {
                using (var bytes = new MemoryStream())
                {
                    if (setup.CanSeek)
                        setup.Position = 0;
                    setup.CopyTo(bytes);
                    string name = string.Concat((source ?? "Setup").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                    m_setupBlobs.Add(new Blob(name + Metadata.MetadataPackage.FileExtensionWithPeriod, SetupBlobCategory, bytes.ToArray()));
                }
            }
            return channelInformation.SetupIdentifier;
        }

        /// <summary>
        /// Creates the data file with the outing's details.
        /// </summary>
        public void CreateFile(string filePath, PdsOutingInformation outingInformation)
        {
            m_writer = m_creator.CreatePdsFile(filePath, m_isLittleEndian);
            m_writer.SetOutingInformation(outingInformation);
            foreach (Blob blob in m_setupBlobs)
            {
                m_writer.AddBlob(blob.Name, blob.Type, blob.Data);
            }
        }

        /// <summary>
        /// Decodes a block of channel data of an outing's logger into the file.
        /// </summary>
        /// <exception cref="CorruptChannelOffloadDataAccessException">The block names a channel the setup does not have, or is cut short.</exception>
        public void AddChannelData(IOuting outing, int loggerNumber, byte[] data)
        {
            Dictionary<int, ChannelInformation> channels = GetChannels(outing);
            var reader = new ByteStreamReader(new MemoryStream(data, false), m_isLittleEndian);
            long startTime = 0;
            while (reader.Stream.Position < reader.Stream.Length)
            {
                int channelId = 0;
                long interval = 0;
                uint count = 0;
                try
                {
                    channelId = reader.Read<int>();
                    startTime = reader.Read<long>();
                    interval = reader.Read<long>();
                    count = reader.Read<uint>();
                    if (!channels.TryGetValue(channelId, out ChannelInformation channel))
                    {
                        throw new InvalidDataException("Logger " + loggerNumber + " recorded unknown channel " + channelId);
                    }
                    var values = new double[count];
                    for (uint i = 0; i < count; ++i)
                    {
                        values[i] = ReadSample(reader, channel.RawDataType);
                        if (channel.RawDataType != channel.DataType)
                        {
                            values[i] = values[i] * channel.NormalizationGain + channel.NormalizationOffset;
                        }
                    }
                    AddTrimmedChannelData(channel, loggerNumber, startTime, interval, values);
                }
                catch (Exception e) when (e is EndOfStreamException || e is InvalidDataException)
                {
                    long endTime = startTime + interval * count;
                    throw new CorruptChannelOffloadDataAccessException(e.Message, ref startTime, ref startTime, ref endTime, 0);
                }
            }
        }

        /// <summary>
        /// Decodes a block of events into the file, keeping those from <paramref name="startTime"/> to
        /// <paramref name="endTime"/>. Returns false when nothing could be decoded; <paramref name="partiallyDecoded"/>
        /// tells that the block ended in an event cut short.
        /// </summary>
        public bool AddEvents(IOuting outing, byte[] data, DateTime startTime, DateTime endTime, WaitHandle cancel, Action<int> progress, out bool partiallyDecoded)
        {
            partiallyDecoded = false;
            if (data == null || m_writer == null)
            {
                return false;
            }

            m_sources.TryGetValue(outing, out string source);
            long first = startTime.ToPdsTicks();
            long last = endTime.ToPdsTicks();
            var reader = new ByteStreamReader(new MemoryStream(data, false), m_isLittleEndian);
            int decoded = 0;
            while (reader.Stream.Position < reader.Stream.Length && (cancel == null || !cancel.WaitOne(0)))
            {
                try
                {
                    long time = reader.Read<long>();
                    string name = Encoding.ASCII.GetString(ReadField(reader));
                    string message = Encoding.ASCII.GetString(ReadField(reader));
                    byte[] information = ReadField(reader);
                    if (time >= first && time <= last)
                    {
                        m_writer.AddEvent(name, time, message, source, 0, information, null);
                    }
                    ++decoded;
                }
                catch (EndOfStreamException)
                {
                    partiallyDecoded = true;
                    break;
                }
                progress?.Invoke((int)(reader.Stream.Position * 100 / reader.Stream.Length));
            }

            return decoded > 0 || !partiallyDecoded;
        }

        /// <summary>
        /// Limits the channel data decoded from now on to <paramref name="regions"/> (e.g. the fast
        /// laps of the outing), leaving out there the data of the loggers in
        /// <paramref name="trimLoggers"/> (those that dropped out during a region); <c>null</c>
        /// regions keep all the data.
        /// </summary>
        public void SetTrimRegions(TimeRegion[] regions, int[] trimLoggers)
        {
            m_trimRegions = regions;
            m_trimLoggers = trimLoggers;
        }

        /// <summary>
        /// Adds the rate information file of an outing's logger. The channel data blocks carry
        /// their own sample intervals; the rate information is kept with the logger.
        /// </summary>
        public void AddRateInformation(IOuting outing, int loggerNumber, byte[] rateInformation)
        {
            GetChannels(outing);
            if (!m_rateInformation.TryGetValue(outing, out Dictionary<int, byte[]> rates))
            {
                rates = new Dictionary<int, byte[]>();
                m_rateInformation[outing] = rates;
            }
            rates[loggerNumber] = rateInformation;
        }

        /// <summary>
        /// Adds a blob (data the outing's metadata offloads besides the channel data) to the file.
        /// </summary>
        public void AddBlob(IOuting outing, string name, Guid category, byte[] data)
        {
            GetChannels(outing);
            m_writer.AddBlob(name, category, data);
        }

        /// <summary>
        /// Completes the file.
        /// </summary>
        public void FinishedAddingData()
        {
            m_writer?.Dispose();
            m_writer = null;
        }

        /// <summary>
        /// Gets the (first) setup stored in a data file, and its name; null when the file holds none.
        /// </summary>
        public static Blob GetSetupBlob(IPdsReader reader, out string setupName)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            BlobInfo info = reader.GetAllBlobDescriptions().FirstOrDefault(blob => blob.Type == SetupBlobCategory);
            setupName = info?.Name;
            return info == null ? null : new Blob(info.Name, info.Type, reader.GetBlobData(info.Name));
        }

        public void Dispose()
        {
            FinishedAddingData();
        }

        private Dictionary<int, ChannelInformation> GetChannels(IOuting outing)
        {
            if (m_writer == null)
            {
                throw new InvalidOperationException("The file has not been created");
            }
            if (outing == null || !m_channels.TryGetValue(outing, out Dictionary<int, ChannelInformation> channels))
            {
                throw new DataAccessException("No decoder exists for the given logger.");
            }
            return channels;
        }

        private static byte[] ReadField(ByteStreamReader reader)
        {
            var field = new byte[reader.Read<ushort>()];
            reader.ReadRawBytes(field);
            return field;
        }

        private static double ReadSample(ByteStreamReader reader, DataType dataType)
        {
            switch (dataType)
            {
                case DataType.U8: return reader.Read<byte>();
                case DataType.S8: return reader.Read<sbyte>();
                case DataType.U16: return reader.Read<ushort>();
                case DataType.S16: return reader.Read<short>();
                case DataType.U32: return reader.Read<uint>();
                case DataType.S32: return reader.Read<int>();
                case DataType.F32: return reader.Read<float>();
                case DataType.F64: return reader.Read<double>();
                default: throw new InvalidDataException("Unknown data type " + dataType);
            }
        }

        /// <summary>
        /// Writes the samples that the trim regions keep, each run of kept samples as one block.
        /// </summary>
        private void AddTrimmedChannelData(ChannelInformation channel, int loggerNumber, long startTime, long interval, double[] values)
        {
            if (m_trimRegions == null)
            {
                AddChannelData(channel, startTime, interval, values);
                return;
            }

            bool isTrimmedLogger = m_trimLoggers != null && m_trimLoggers.Contains(loggerNumber);
            int runStart = -1;
            for (int i = 0; i <= values.Length; ++i)
            {
                long time = startTime + interval * i;
                bool keep = i < values.Length && !isTrimmedLogger && m_trimRegions.Any(region => time >= region.Start && time <= region.End);
                if (keep && runStart < 0)
                {
                    runStart = i;
                }
                else if (!keep && runStart >= 0)
                {
                    AddChannelData(channel, startTime + interval * runStart, interval, values.Skip(runStart).Take(i - runStart).ToArray());
                    runStart = -1;
                }
            }
        }

        private void AddChannelData(ChannelInformation channel, long startTime, long interval, double[] values)
        {
            switch (channel.DataType)
            {
                case DataType.U8: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (byte)v).ToArray()); break;
                case DataType.S8: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (sbyte)v).ToArray()); break;
                case DataType.U16: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (ushort)v).ToArray()); break;
                case DataType.S16: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (short)v).ToArray()); break;
                case DataType.U32: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (uint)v).ToArray()); break;
                case DataType.S32: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (int)v).ToArray()); break;
                case DataType.F32: m_writer.AddChannelData(channel.Name, startTime, interval, true, values.Select(v => (float)v).ToArray()); break;
                case DataType.F64: m_writer.AddChannelData(channel.Name, startTime, interval, true, values); break;
                default: throw new InvalidDataException("Unknown data type " + channel.DataType);
            }
        }
    }
}
