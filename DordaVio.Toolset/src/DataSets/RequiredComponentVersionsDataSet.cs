using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// The PC private data set that lists the component versions a setup needs on the device (or
    /// on its ancillary devices and drives) before it may be sent. A store without the data set
    /// gives an instance that is not valid and requires nothing.
    /// </summary>
    public sealed class RequiredComponentVersionsDataSet
    {
        private const int s_currentVersion = 1;

        private const string s_datasetName = "RequiredComponentVersions";

        private readonly List<RequiredComponentVersion> m_requiredComponentVersions = new List<RequiredComponentVersion>();

        /// <summary>
        /// Reads the list from a PC private store: the number of entries, then for each the
        /// ancillary device (empty for the device itself), the component name and its version text.
        /// </summary>
        public RequiredComponentVersionsDataSet(IDataSetStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (store.DataSets.TryGetValue(s_datasetName, out Stream dataset))
            {
                dataset.Position = 0;
                using (BinaryReader reader = new BinaryReader(dataset, Encoding.UTF8, true))
                {
                    int version = reader.ReadInt32();
                    if (version > s_currentVersion)
                    {
                        throw new PersistenceVersionTooNewException(DataSetsResources.UnableToLoadDecodeInformation);
                    }

                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string ancillaryDevice = reader.ReadString();
                        string name = reader.ReadString();
                        m_requiredComponentVersions.Add(new RequiredComponentVersion(ancillaryDevice, name, new Version(reader.ReadString())));
                    }

                    IsValid = true;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the store held the data set.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets the component versions the setup requires.
        /// </summary>
        public IEnumerable<RequiredComponentVersion> RequiredComponentVersions
        {
            get { return m_requiredComponentVersions; }
        }
    }
}
