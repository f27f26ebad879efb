using System;
using System.IO;
using System.Xaml;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Ethernet
{
    public partial class EthernetService
    {
        /// <summary>
        /// Adds, for the latest version of each cached metadata, the firmware that the metadata's
        /// DeviceCompatibility.xaml names as compatible (a <see cref="CompatibleDeviceCollection"/>)
        /// to the compatibility cache: firmware of that name runs a device described by the metadata.
        /// </summary>
        private void PopulateCompatibleDeviceFromMetadata()
        {
            foreach (MetadataKey key in GetLatestMetdataKeys())
            {
                object content = LoadMetadataXaml(key, s_deviceCompatibilityFileName);
                if (content is CompatibleDeviceCollection devices)
                {
                    foreach (CompatibleDevice device in devices)
                    {
                        CompatibilityCache.Add(device.Name, key.MetadataName, key.MetadataVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Adds, for the latest version of each cached metadata, the firmware components named in
        /// the metadata's FirmwareComponents.xaml (a <see cref="FirmwareComponentCollection"/>) to
        /// the component cache, by product number.
        /// </summary>
        internal void PopulateComponentCacheFromMetadata()
        {
            foreach (MetadataKey key in GetLatestMetdataKeys())
            {
                object content = LoadMetadataXaml(key, s_firmwareComponentsFileName);
                if (content is FirmwareComponentCollection components)
                {
                    foreach (FirmwareComponent component in components)
                    {
                        ComponentCache.Add(component.ProductNumber, component.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Loads a XAML file of a cached metadata; <c>null</c> when the metadata has no such file
        /// or the file cannot be read.
        /// </summary>
        private object LoadMetadataXaml(MetadataKey key, string fileName)
        {
            if (!MetadataCache.TryGetStreamForCachePackagePart(key, fileName, out Stream stream))
            {
                return null;
            }

            using (stream)
            {
                var schemaContext = new XamlSchemaContext();
                try
                {
                    schemaContext.GetAllXamlNamespaces();
                }
                catch (ArgumentException)
                {
                    // Mono's XAML reader keeps one XAML namespace for each CLR namespace and stops at its own
                    // WindowsBase, which maps one to several: the namespaces read until then serve these files.
                }

                try
                {
                    return XamlServices.Load(new XamlXmlReader(stream, schemaContext));
                }
                catch (XamlException ex)
                {
                    Log.Add(Severity.Error, s_source, "Unable to read {0} of {1}: {2}", fileName, key, ex.Message);
                    return null;
                }
            }
        }
    }
}
