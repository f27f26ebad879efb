/*
 * Creates an inner device actions context for a device, but only when the metadata cache reports
 * the device's metadata key as compatible; otherwise it returns null. The factory instance itself
 * is created through the cache. Because it derives from MarshalByRefObject, its instance method
 * can run where the cache places it and still be called through a proxy.
 */
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Metadata;
using System;

namespace DordaVio.Toolset.Shell.Actions
{
    public class InnerDeviceActionsContextFactory : MarshalByRefObject
    {
        public static IInnerDeviceActionsContext CreateInnerContext(IDevice device, MetadataCache metadataCache)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (metadataCache == null)
            {
                throw new ArgumentNullException(nameof(metadataCache));
            }

            IInnerDeviceActionsContext innerContext = null;
            var metadataKey = device.MetadataKey;
            if (metadataCache.IsCompatible(metadataKey, out Version minimumToolsetVersion))
            {
                innerContext = metadataCache.CreateInstanceAndUnwrap<InnerDeviceActionsContextFactory>(metadataKey).CreateMetadataDeviceContext(device, minimumToolsetVersion);
            }
            return innerContext;
        }

        public IInnerDeviceActionsContext CreateMetadataDeviceContext(IDevice device, Version minimumToolsetVersion)
        {
            return new InnerDeviceActionsContext(device, minimumToolsetVersion);
        }
    }
}
