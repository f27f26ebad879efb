using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// The PC private data set that lists a setup's telltales and names the telltales that give
    /// the lap number, the outing number and whether the data is valid. A store without the data
    /// set gives an instance that is not valid.
    /// </summary>
    public sealed class TelltalesDataSet
    {
        private const int s_currentVersion = 1;

        private const string s_datasetName = "Telltales";

        private readonly Dictionary<string, TelltaleInformation> m_telltales = new Dictionary<string, TelltaleInformation>();

        /// <summary>
        /// Reads the telltales from a PC private store.
        /// </summary>
        public TelltalesDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            if (store.DataSets.TryGetValue(s_datasetName, out Stream stream))
            {
                stream.Seek(0, SeekOrigin.Begin);
                BinaryReader reader = new BinaryReader(stream);

                int version = reader.ReadInt32();
                if (version > s_currentVersion)
                {
                    throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                }

                LapNumberTelltaleName = reader.ReadString();
                OutingNumberTelltaleName = reader.ReadString();
                ValidityTelltaleName = reader.ReadString();

                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    Quantity quantity = reader.ReadEnum<Quantity>();
                    string userUnit = reader.ReadString();
                    m_telltales[name] = new TelltaleInformation(name, quantity, userUnit);
                }

                IsValid = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the store held telltales.
        /// </summary>
        public bool IsValid { get; private set; }

        public string LapNumberTelltaleName { get; private set; }

        public string OutingNumberTelltaleName { get; private set; }

        public string ValidityTelltaleName { get; private set; }

        /// <summary>
        /// Gets the telltales keyed by channel name.
        /// </summary>
        public IDictionary<string, TelltaleInformation> Telltales
        {
            get { return m_telltales; }
        }
    }
}
