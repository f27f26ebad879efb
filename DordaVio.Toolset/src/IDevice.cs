using System;
using System.Collections.Generic;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A device known to the Toolset.
    /// </summary>
    public interface IDevice : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the device was found by discovery (and is identified by
        /// its <see cref="Key"/>) rather than only described.
        /// </summary>
        bool IsDiscoveryDevice { get; }

        /// <summary>
        /// Gets the key that identifies the device.
        /// </summary>
        DeviceKey Key { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        int SerialNumber { get; }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Occurs when the <see cref="DeviceName"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> DeviceNameChanged;

        /// <summary>
        /// Gets the state of the device.
        /// </summary>
        DeviceStateType State { get; }

        /// <summary>
        /// Occurs when the <see cref="State"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> StateChanged;

        /// <summary>
        /// Gets the version of the metafile the device runs, negative when it is not known.
        /// </summary>
        int MetafileVersion { get; }

        /// <summary>
        /// Occurs when the <see cref="MetafileVersion"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> MetafileVersionChanged;

        /// <summary>
        /// Gets a value indicating whether the device supports variants.
        /// </summary>
        bool SupportsVariants { get; }

        /// <summary>
        /// Occurs when the <see cref="SupportsVariants"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> SupportsVariantsChanged;

        /// <summary>
        /// Gets the name of the variant the device runs.
        /// </summary>
        string Variant { get; }

        /// <summary>
        /// Occurs when the <see cref="Variant"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> VariantChanged;

        /// <summary>
        /// Gets the version of the variant the device runs.
        /// </summary>
        Version VariantVersion { get; }

        /// <summary>
        /// Occurs when the <see cref="VariantVersion"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> VariantVersionChanged;

        /// <summary>
        /// Gets the identifier the user gave the device.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Occurs when the <see cref="Id"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> IdChanged;

        /// <summary>
        /// Gets the offload properties (name, comments, category) that the device's outings take.
        /// </summary>
        DeviceOffloadProperties OffloadProperties { get; }

        /// <summary>
        /// Gets an identifier of at most 31 characters, made unique among
        /// <paramref name="existingNames"/> (which may be null).
        /// </summary>
        string GetShortId(IEnumerable<string> existingNames);

        /// <summary>
        /// Gets the device's network address.
        /// </summary>
        System.Net.IPAddress NetworkAddress { get; }

        /// <summary>
        /// Gets a value indicating whether the device is reached through another toolset.
        /// </summary>
        bool IsRemote { get; }

        /// <summary>
        /// Gets a value indicating whether telemetry from the device is being decoded.
        /// </summary>
        bool IsReceivingTelemetry { get; }

        /// <summary>
        /// Gets the device port connected PC telemetry is requested on, 0 when it is not offered.
        /// </summary>
        ushort ConnectedPCTelemetryRequestPort { get; }

        /// <summary>
        /// Gets a value indicating whether the device stores its data little-endian.
        /// </summary>
        bool IsLittleEndian { get; }

        /// <summary>
        /// Gets a value indicating whether the device is connected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Occurs when the <see cref="IsConnected"/> property changes.
        /// </summary>
        event EventHandler IsConnectedChanged;

        /// <summary>
        /// Gets the identifier of the setup the device runs.
        /// </summary>
        Guid SetupIdentifier { get; }

        /// <summary>
        /// Occurs when the <see cref="SetupIdentifier"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> SetupIdentifierChanged;

        /// <summary>
        /// Gets the key of the metadata the device's setup was made with.
        /// </summary>
        MetadataKey MetadataKey { get; }

        /// <summary>
        /// Gets a value indicating whether a change of the device's variant waits to be sent.
        /// </summary>
        bool IsVariantChangePending { get; }

        /// <summary>
        /// Occurs when the <see cref="IsVariantChangePending"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> IsVariantChangePendingChanged;

        /// <summary>
        /// Gets the context the device's metadata works with.
        /// </summary>
        IMetadataDeviceContext MetadataDeviceContext { get; }

        /// <summary>
        /// Gets the names of the ancillary devices that are connected.
        /// </summary>
        IEnumerable<string> ConnectedAncillaryDevices { get; }

        /// <summary>
        /// Occurs when the <see cref="ConnectedAncillaryDevices"/> property changes.
        /// </summary>
        event EventHandler ConnectedAncillaryDevicesChanged;

        /// <summary>
        /// Gets the names of the auxiliary devices that are connected.
        /// </summary>
        IEnumerable<string> ConnectedAuxiliaryDevices { get; }

        /// <summary>
        /// Occurs when the <see cref="ConnectedAuxiliaryDevices"/> property changes.
        /// </summary>
        event EventHandler ConnectedAuxiliaryDevicesChanged;

        /// <summary>
        /// Gets the checksums of the dynamic data sets on the device, by name.
        /// </summary>
        IDictionary<string, uint> DynamicDataSetChecksums { get; }

        /// <summary>
        /// Occurs when the <see cref="DynamicDataSetChecksums"/> property changes.
        /// </summary>
        event EventHandler<EventArgs> DynamicDataSetChecksumsChanged;

        /// <summary>
        /// Starts reading the checksums of the named dynamic data sets from the device.
        /// </summary>
        void BeginCheckingDynamicDataSets(IEnumerable<string> dataSets);

        /// <summary>
        /// Gets the token that the dynamic data sets being patched on the device carry.
        /// </summary>
        Guid DynamicDataSetsPatchingToken { get; }

        /// <summary>
        /// Records the checksum of a dynamic data set on the device.
        /// </summary>
        void SetDynamicDataSetChecksum(string name, uint checksum);

        // Members the Toolset shell (DordaVio.Toolset.Shell) reads through IDevice; EthernetDevice (DordaVio.Toolset.Ethernet) declares them.

        /// <summary>
        /// Gets a value indicating whether the user has hidden the device.
        /// </summary>
        bool IsHidden { get; }

        /// <summary>
        /// Occurs when <see cref="IsHidden"/> changes.
        /// </summary>
        event EventHandler IsHiddenChanged;

        /// <summary>
        /// Occurs when <see cref="IsReceivingTelemetry"/> changes.
        /// </summary>
        event EventHandler IsReceivingTelemetryChanged;

        /// <summary>
        /// Gets the application version the device reports.
        /// </summary>
        string ApplicationVersion { get; }

        /// <summary>
        /// Gets the name of the machine the device is connected to.
        /// </summary>
        string ConnectedMachineName { get; }

        /// <summary>
        /// Occurs when <see cref="ConnectedMachineName"/> changes.
        /// </summary>
        event EventHandler<EventArgs> ConnectedMachineNameChanged;

        /// <summary>
        /// Gets a value indicating whether the device is connected through a port other than the expected one.
        /// </summary>
        bool IsConnectedToADifferentPort { get; }

        /// <summary>
        /// Sets the device's identifier, as given at the timestamp.
        /// </summary>
        void UpdateId(string id, DateTime timestamp);

        /// <summary>
        /// Begins sending the setup that the send progress carries.
        /// </summary>
        void BeginSend(SendProgress sendProgress);

        /// <summary>
        /// Gets a value indicating whether the setup can be read from the device.
        /// </summary>
        bool CanRead { get; }

        /// <summary>
        /// Occurs when <see cref="CanRead"/> changes.
        /// </summary>
        event EventHandler<EventArgs> CanReadChanged;

        /// <summary>
        /// Reads the setup from the device into a file.
        /// </summary>
        void Read(out string fileName, out string setupName);

        /// <summary>
        /// Gets the device's offload service.
        /// </summary>
        Offload.IOffloadService OffloadService { get; }

        /// <summary>
        /// Occurs before <see cref="OffloadService"/> changes.
        /// </summary>
        event EventHandler<EventArgs> OffloadServiceChanging;

        /// <summary>
        /// Occurs when <see cref="OffloadService"/> has changed.
        /// </summary>
        event EventHandler<EventArgs> OffloadServiceChanged;

        /// <summary>
        /// Gets the device's watch service.
        /// </summary>
        IWatchService WatchService { get; }

        /// <summary>
        /// Occurs before <see cref="WatchService"/> changes.
        /// </summary>
        event EventHandler<EventArgs> WatchServiceChanging;

        /// <summary>
        /// Occurs when <see cref="WatchService"/> has changed.
        /// </summary>
        event EventHandler<EventArgs> WatchServiceChanged;

        /// <summary>
        /// Gets the device's telltale service.
        /// </summary>
        ITelltaleService TelltaleService { get; }

        /// <summary>
        /// Occurs when <see cref="TelltaleService"/> has changed.
        /// </summary>
        event EventHandler<EventArgs> TelltaleServiceChanged;

        /// <summary>
        /// Occurs before <see cref="MetadataDeviceContext"/> changes.
        /// </summary>
        event EventHandler<EventArgs> MetadataDeviceContextChanging;

        /// <summary>
        /// Occurs when <see cref="MetadataDeviceContext"/> has changed.
        /// </summary>
        event EventHandler<EventArgs> MetadataDeviceContextChanged;
    }
}
