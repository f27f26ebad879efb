using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset
{
    /// <summary>
    /// The telemetry keys this PC knows, each with the setup and device that send it, kept in a
    /// file in the hidden store so radios can decode telemetry from a car without connecting to it
    /// first. Clients are told of the known keys when they subscribe and whenever a key is added.
    /// </summary>
    public static class TelemetryDecodeCache
    {
        private const int s_currentVersion = 1;
        private const string s_fileName = "TelemetryDecodeCache.bin";
        private const string s_logSource = nameof(TelemetryDecodeCache);

        private static readonly object s_lock = new object();
        private static readonly List<TelemetryDecodeCacheKeysChangedAction> s_clients = new List<TelemetryDecodeCacheKeysChangedAction>();
        private static Dictionary<ushort, TelemetryDecodeInformation> s_keys;

        /// <summary>
        /// Subscribes a client, which is at once given the known keys.
        /// </summary>
        public static void AddClient(TelemetryDecodeCacheKeysChangedAction client)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            List<TelemetryDecodeInformation> keys;

            lock (s_lock)
            {
                s_clients.Add(client);
                keys = Keys.Values.ToList();
            }

            client(keys);
        }

        /// <summary>
        /// Unsubscribes a client.
        /// </summary>
        public static void RemoveClient(TelemetryDecodeCacheKeysChangedAction client)
        {
            lock (s_lock)
                s_clients.Remove(client);
        }

        /// <summary>
        /// Stores the decode information of a key, replacing what was known of that key, and tells
        /// the clients.
        /// </summary>
        public static void Persist(TelemetryDecodeInformation information)
        {
            if (information == null)
                throw new ArgumentNullException(nameof(information));

            List<TelemetryDecodeInformation> keys;
            List<TelemetryDecodeCacheKeysChangedAction> clients;

            lock (s_lock)
            {
                Keys[information.Key] = information;
                Save();

                keys = Keys.Values.ToList();
                clients = new List<TelemetryDecodeCacheKeysChangedAction>(s_clients);
            }

            foreach (TelemetryDecodeCacheKeysChangedAction client in clients)
                client(keys);
        }

        /// <summary>
        /// Looks up a key; the callback is given whether it is known and, if so, its decode
        /// information.
        /// </summary>
        public static void GetDecodeInformation(ushort key, Action<bool, TelemetryDecodeInformation> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            TelemetryDecodeInformation information;
            bool found;

            lock (s_lock)
                found = Keys.TryGetValue(key, out information);

            callback(found, information);
        }

        private static string FilePath => ApplicationDetails.GetHiddenFileLocation(s_fileName);

        /// <summary>
        /// The keys, read from the file on first use. Callers hold <see cref="s_lock"/>.
        /// </summary>
        private static Dictionary<ushort, TelemetryDecodeInformation> Keys
        {
            get
            {
                if (s_keys == null)
                {
                    s_keys = new Dictionary<ushort, TelemetryDecodeInformation>();

                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            using (BinaryReader reader = new BinaryReader(File.OpenRead(FilePath)))
                            {
                                if (reader.ReadInt32() <= s_currentVersion)
                                {
                                    int count = reader.ReadInt32();
                                    for (int i = 0; i < count; i++)
                                    {
                                        var information = new TelemetryDecodeInformation(reader.ReadUInt16(), reader.ReadGuid(), reader.ReadString(), reader.ReadInt32(), DateTime.FromBinary(reader.ReadInt64()));
                                        s_keys[information.Key] = information;
                                    }
                                }
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        s_keys.Clear();
                        Log.Add(Severity.Error, s_logSource, "Failed to load: {0}", ex.Message);
                    }
                }

                return s_keys;
            }
        }

        private static void Save()
        {
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(FilePath)))
                {
                    writer.Write(s_currentVersion);
                    writer.Write(s_keys.Count);
                    foreach (TelemetryDecodeInformation information in s_keys.Values)
                    {
                        writer.Write(information.Key);
                        writer.Write(information.SetupIdentifier);
                        writer.Write(information.DeviceName ?? string.Empty);
                        writer.Write(information.SerialNumber);
                        writer.Write(information.CreationTime.ToBinary());
                    }
                }
            }
            catch (IOException ex)
            {
                Log.Add(Severity.Error, s_logSource, "Failed to save: {0}", ex.Message);
            }
        }
    }
}
