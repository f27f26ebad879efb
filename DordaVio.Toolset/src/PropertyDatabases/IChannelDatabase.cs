using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Encapsulates a database of channels and their display properties and provides
    /// mechanisms to retrieve that information.
    /// </summary>
    public interface IChannelDatabase : IMarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the database is a snapshot (a copy not kept in a file).
        /// </summary>
        bool IsSnapshot { get; }

        /// <summary>
        /// Gets the channel display information matching the specified identifier.
        /// </summary>
        /// <seealso cref="DordaVio.Toolset.PropertyDatabases.ChannelIdentifier"/>
        /// <param name="identifier">
        /// The <see cref="ChannelIdentifier"/> referring to the channel display system.
        /// </param>
        /// <returns>
        /// An <see cref="IChannelDisplayInformation"/> instance representing the channel,
        /// or the default display information if the identifier is not found in the system.
        /// </returns>
        IChannelDisplayInformation GetInformation(ChannelIdentifier identifier);

        /// <summary>
        /// Gets the collection of channel display information matching the specified identifiers.
        /// </summary>
        /// <param name="identifiers">A collection of for channel identifiers to retrieve information about.</param>
        /// <returns>A collection of channel display information.</returns>
        IEnumerable<IChannelDisplayInformation> GetInformation(IEnumerable<ChannelIdentifier> identifiers);

        /// <summary>
        /// Allows listeners to determine if a push notification can remove a given channel
        /// from the database.  To permit the channel to be removed all attached event handlers
        /// must want the removal to proceed.
        /// </summary>
        event QueryRemoveChannelEventHandler QueryRemoval;

        /// <summary>
        /// Fires after one or more channels are edited in the user's channel database. This
        /// includes when channels are added or removed.
        /// </summary>
        event EventHandler<ChannelsEditedEventArgs> ChannelsEdited;

        /// <summary>
        /// Ensures that the database contains an entry for the specified channel.
        /// </summary>
        /// <param name="identifier"></param>
        void EnsureContains(ChannelIdentifier identifier);

        /// <summary>
        /// Ensures that the database contains an entry for the specified channel.
        /// </summary>
        /// <param name="identifier">An identifier to a channel that should exist</param>
        /// <param name="suggestedInfo">Suggested display information used if the entry does not already exist</param>
        void EnsureContains(ChannelIdentifier identifier, IChannelDisplayInformation suggestedInfo);

        /// <summary>
        /// Imports channel database information from a serialized channel database file.
        /// </summary>
        /// <param name="sourceStream">A stream from which to read the data.</param>
        /// <param name="replaceExistingEntries">True to replace existing entries.</param>
        void Import(Stream sourceStream, bool replaceExistingEntries);

        /// <summary>
        /// Exports channel database information to a serialized channel database file.
        /// </summary>
        /// <param name="channelsToExport">The channels for which to export data.</param>
        /// <param name="destinationStream">The stream to write the data to.</param>
        void Export(IEnumerable<ChannelIdentifier> channelsToExport, Stream destinationStream);

        /// <summary>
        /// Exports channel database information to a legacy serialized channel database file.
        /// Legacy export can only be used to import the database into DyRe or PiLink. The data
        /// files cannot be imported into Toolbox 10 (or later).
        /// </summary>
        /// <param name="channelsToExport">The channels for which to export data.</param>
        /// <param name="destinationStream">The stream to write the data to.</param>
        void ExportLegacy(IEnumerable<ChannelIdentifier> channelsToExport, Stream destinationStream);

        /// <summary>
        /// Indicates that a channel is considered to be diagnostic data.
        /// </summary>
        /// <param name="identifier">An identifier to a channel that to mark as diagnostic</param>
        void MarkAsDiagnostic(ChannelIdentifier identifier);

        /// <summary>
        /// Marks an item as hidden, meaning it will not be exported in non-data-viewer scenarios.
        /// </summary>
        /// <param name="identifier">An indentifier to a channel that should be marked as hidden.</param>
        void MarkAsHidden(ChannelIdentifier identifier);
	}
}
