using System;
using System.Collections.Generic;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Parameters to a metadata send task provider's WriteSendTasks() method
    /// </summary>
    public class SendTaskGenerationParameters
    {
        /// <summary>
        /// No argument is checked, so any value may be null and consumers must cope with that. The
        /// setters are private, so the values are fixed once constructed.
        /// </summary>
        public SendTaskGenerationParameters(
            IDeviceProperties deviceProperties,
            MetadataDeviceContext metadataDeviceContext,
            MetadataDeviceContextParameters metadataDeviceContextParameters,
            IDataSetStore dataSets,
            IDataSetStore dynamicDataSets,
            IDataSetStore currentPCPrivate,
            IDataSetStore targetPCPrivate,
            IEnumerable<String> targetAncillaries)
        {
            this.DeviceProperties = deviceProperties;
            this.MetadataDeviceContext = metadataDeviceContext;
            this.MetadataDeviceContextParameters = metadataDeviceContextParameters;
            this.DataSets = dataSets;
            this.DynamicDataSets = dynamicDataSets;
            this.CurrentPCPrivate = currentPCPrivate;
            this.TargetPCPrivate = targetPCPrivate;
            // The sequence is kept as given rather than copied into a list, so a deferred query is
            // re-evaluated on each enumeration and sees its source's state at that time.
            this.TargetAncillaries = targetAncillaries;
        }

        /// <summary>
        /// Gets the IDeviceProperties of the downstream device
        /// </summary>
        public IDeviceProperties DeviceProperties { get; private set; }

        /// <summary>
        /// Gets the context required to filter partitions
        /// </summary>
        public MetadataDeviceContext MetadataDeviceContext { get; private set; }

        /// <summary>
        /// Gets the metadata parameters required to filter conditional partitions
        /// </summary>
        public MetadataDeviceContextParameters MetadataDeviceContextParameters { get; private set; }

        /// <summary>
        /// Gets the data sets to use to retrieve storage partition data
        /// </summary>
        public IDataSetStore DataSets { get; private set; }

        /// <summary>
        /// Gets the data set to use to retrieve storage partition data
        /// </summary>
        public IDataSetStore DynamicDataSets { get; private set; }

        /// <summary>
        /// Gets a data set of the PC private data the last time the current device was connected
        /// </summary>
        public IDataSetStore CurrentPCPrivate { get; private set; }

        /// <summary>
        /// Gets a data set of the PC private data if the target device was connected
        /// </summary>
        public IDataSetStore TargetPCPrivate { get; private set; }

        /// <summary>
        /// Gets the ancillaries that may be connected by the time this task is expected to be run
        /// </summary>
        public IEnumerable<String> TargetAncillaries { get; private set; }
    }
}
