using System;
using System.IO;
using System.Text;
using DordaVio.DataAccess;

namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// Provides information about a required version of a piece of software that must
    /// be available on a particular device/drive.
    /// </summary>
    public sealed class RequiredComponentVersion
    {
        /// <summary>
        /// Values are stored as given; none is checked for null.
        /// </summary>
        internal RequiredComponentVersion(string ancillaryDevice, string name, Version version)
        {
            AncillaryDevice = ancillaryDevice;
            Name = name;
            Version = version;
        }

        /// <summary>
        /// Gets the expected drive or ancillary device name on which the component is expected to reside.
        /// </summary>
        /// <value>The ancillary device name.</value>
        public string AncillaryDevice { get; private set; }

        /// <summary>
        /// Gets the name of the required component.
        /// </summary>
        /// <value>The component name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the version of the required component.
        /// </summary>
        /// <value>The version.</value>
        public Version Version { get; private set; }
    }

    /// <summary>
    /// Encapsulates a DataSet used for a split message within the Toolset master data file
    /// </summary>
    public sealed class SplitBeaconDataSet
    {
        /// <summary>
        /// Raising this requires keeping the load path able to read every earlier layout, since
        /// only versions above this value are refused.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Key under which the dataset lives in the store; writing and reading must use the same
        /// name.
        /// </summary>
        private const string s_datasetName = "SplitBeacon";

        /// <summary>
        /// Initializes a new instance of the <see cref="SplitBeaconDataSet"/> class.
        /// </summary>
        /// <param name="eventId">The integer identification that will be used to identify this
        /// message when it is encountered on the device.</param>
        /// <param name="beaconCodeOffset">The offset into the beacon code block that the code exists.</param>
        public SplitBeaconDataSet(uint eventId, uint beaconCodeOffset)
        {
            EventId = eventId;
            BeaconCodeOffset = beaconCodeOffset;
            IsValid = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SplitBeaconDataSet"/> class.
        /// </summary>
        /// <param name="store">The store which includes the dataset which will
        /// be used to describe the split message block.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="store"/> is a
        /// null reference.</exception>
        /// <exception cref="DordaVio.Toolset.DataSets.PersistenceVersionTooNewException">Thrown when the
        /// version of the dataset is newer than what this component can interpret.</exception>
        public SplitBeaconDataSet(IDataSetStore store)
        {
            // check parameters
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            // Obtain stream
            Stream dataset;
            // When the store has no SplitBeacon entry no exception is raised: the instance stays
            // with IsValid false and EventId and BeaconCodeOffset at zero.
            if (store.DataSets.TryGetValue(s_datasetName, out dataset))
            {
                // set dataset to beginning and load
                dataset.Position = 0;
                // leaveOpen is true so disposing the reader keeps the store's stream usable;
                // rereading later works because Position is reset to 0 first.
                using (BinaryReader reader = new BinaryReader(dataset, Encoding.UTF8, true))
                {
                    // version check
                    int version = reader.ReadInt32();
                    // Only newer versions are refused; any version up to the current one,
                    // including zero or negative values, is read with the version 1 layout.
                    if (version > s_currentVersion)
                    {
                        throw new PersistenceVersionTooNewException(
                            DataSetsResources.UnableToLoadDecodeInformation);
                    }

                    // Load event id and beacon code offset
                    EventId = reader.ReadUInt32();
                    // Layout is three little-endian 4-byte fields (version, event id, offset), 12
                    // bytes in all; a shorter stream makes these reads throw EndOfStreamException.
                    BeaconCodeOffset = reader.ReadUInt32();

                    // Set as valid
                    IsValid = true;
                }
            }
        }

        /// <summary>
        /// Creates the data set and provides it in the provided store.
        /// </summary>
        /// <param name="store">The store.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="store"/> is a
        /// null reference.</exception>
        public void CreateDataSet(IDataSetStore store)
        {
            // check parameters
            if (store == null)
            {
                // Rejected before any stream is built, so a null store leaves nothing half
                // written.
                throw new ArgumentNullException("store");
            }

            // Create a memory stream
            Stream dataset = new MemoryStream();

            // Save contents to stream
            BinaryWriter writer = new BinaryWriter(dataset);
            // Written as Int32 because the constant is an int, matching ReadInt32 on load; the
            // field order here must match the read order exactly.
            writer.Write(s_currentVersion);
            writer.Write(EventId);
            writer.Write(BeaconCodeOffset);

            // seek to the start so data set is ready to be read.
            dataset.Position = 0;

            // Create
            store.DataSets.Add(s_datasetName, dataset);
        }

        /// <summary>
        /// Gets a value indicating whether the dataset is valid (e.g. it was created or loaded).
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets the event id used to identify the message.
        /// </summary>
        /// <value>The event id.</value>
        public uint EventId { get; private set; }

        /// <summary>
        /// Gets the offset into the beacon code block that contextualizes this information.
        /// </summary>
        /// <value>The beacon code offset.</value>
        public uint BeaconCodeOffset { get; private set; }
    }
}
