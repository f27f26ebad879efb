using System;
using System.IO;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Defines the interface of the offload settings.
    /// </summary>
    public interface IOffloadSettings
    {
        /// <summary>
        /// Gets the channel database.
        /// </summary>
        IChannelDatabase ChannelDatabase { get; }

        /// <summary>
        /// Gets a value indicating whether the deleted outings should be included.
        /// </summary>
        bool IncludeDeletedOutings { get; }

        /// <summary>
        /// Gets the metadata cache. The cache is active only during the offload process.
        /// </summary>
        MetadataCache MetadataCache { get; }

        /// <summary>
        /// Gets the display name for the remote device.
        /// </summary>
        string GetDisplayName(string deviceName);
    
        /// <summary>
        /// Gets the offload file path.
        /// If it was not defined previously prompts the user.
        /// </summary>
        /// <param name="outingInfo">The outing information.</param>
        /// <param name="isScrutineering">A value indicating whether the offload is scrutineering.</param>
        string GetOffloadFilePath(OutingInformation outingInfo, bool isScrutineering);

        /// <summary>
        /// Gets a <see cref="IDataSetStore"/> for the given Setup Identifier.
        /// </summary>
        /// <param name="setupIdentifier">The Setup Id.</param>
        /// <returns>a <see cref="IDataSetStore"/> representing the store.</returns>
        IDataSetStore GetPCPrivateStore(Guid setupIdentifier);

        /// <summary>
        /// Adds a DataSet store stream to the offload cache.
        /// </summary>
        /// <param name="setupId">The Setup Identifier.</param>
        /// <param name="stream">The store stream.</param>
        void CachePCPrivateData(Guid setupId, Stream stream);

        /// <summary>
        /// Verifies whether the PC/Private data for a setup was cached.
        /// </summary>
        /// <param name="setupId">The Setup Identifier.</param>
        /// <returns>true if exists; false otherwise.</returns>
        bool IsPCPrivateDataSetCached(Guid setupId);

        /// <summary>
        /// Generates the outing information.
        /// </summary>
        /// <param name="outing">The <see cref="IOuting"/> instance representing the remote outing.</param>
        /// <param name="outingRecordChunk">The record chunk.</param>
        /// <param name="pcPrivateStore">The <see cref="IDataSetStore"/> instance.</param>
        /// <param name="deviceCategory">The device category.</param>
        /// <param name="metadataName">The metadata name.</param>
        OutingInformation GenerateOutingInfo(IOuting outing, OutingRecordChunk outingRecordChunk, IDataSetStore pcPrivateStore, string deviceCategory, 
                                             string metadataName);

        /// <summary>
        /// Checks whether the outing duration corresponds to a short outing.
        /// </summary>
        /// <param name="duration">The outing duration.</param>
        bool IsShortOuting(TimeSpan duration);

        /// <summary>
        /// Occurs when the short outing duration threshold is changed.
        /// </summary>
        event EventHandler ShortOutingDurationChanged;
    }
}
