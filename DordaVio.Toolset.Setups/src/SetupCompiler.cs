using System;
using System.IO;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a compiler which compiles a <see cref="Setup"/>.
    /// </summary>
    public static class SetupCompiler
    {
        private const string s_logSource = "SetupCompiler";

        /// <summary>
        /// Compiles the specified setup as per the DG1.
        /// </summary>
        /// <param name="setupPackage">The setup to compile.</param>
        /// <returns><see langword="true" /> if compilation is succescful, otherwise <see langword="false" />.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="setupPackage"/> is <see langword="null"/>.</exception>
        public static bool CompileSetup(SetupPackage setupPackage)
        {
            return CompileSetup(setupPackage, false);
        }

        /// <summary>
        /// Compiles the specified setup as per the DG1.
        /// </summary>
        /// <param name="setupPackage">The setup to compile.</param>
        /// <param name="sendingUpdates">Whether we are sending just updates</param>
        /// <returns><see langword="true" /> if compilation is succescful, otherwise <see langword="false" />.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="setupPackage"/> is <see langword="null"/>.</exception>
        public static bool CompileSetup(SetupPackage setupPackage, bool sendingUpdates)
        {
            var succes = false;

            // Ensure we have a setup to compile

            if (setupPackage == null)
                throw new ArgumentNullException(nameof(setupPackage));

            // Take a MemoryBackedDataSetStore for DynamicDataDumps and program configuration. In the dynamic
            // data dump, we only store the files(doesn't ever change). In the program configuration we also store filenames + metadata.

            // A BinaryFileBackedDataSetStore will cause filesystem corruption due to asynchronous reading and writing from two service
            // calls, so we must avoid using a BinaryFileBackedDataSetStore in that case.

            using (IDataSetStore dynamicDataDump = sendingUpdates ? null : new MemoryBackedDataSetStore())
            using (IDataSetStore programConfigurationDataDump = new MemoryBackedDataSetStore())
            using (IBlobStore blobStore = setupPackage.Setup.SaveBlobs())
            {
                dynamicDataDump?.RequireDirectoryStructureToBeFlattenedOnSend();
                programConfigurationDataDump?.RequireDirectoryStructureToBeFlattenedOnSend();

                if (setupPackage.Compile(dynamicDataDump, programConfigurationDataDump, sendingUpdates))
                {
                    // Checked only after a successful compile; a wrong extension throws instead of
                    // returning false.
                    if (!setupPackage.FileName.EndsWith(MetadataPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("The setup needs to end with the correct filename extension.");

                    if (dynamicDataDump != null)
                    {
                        dynamicDataDump.RecordTheNameOfTheLastDataSetToSend(setupPackage.Setup.DeviceParameters.DataSetContainingSetupGuid);
                        // embed the context metadata file (as <device name>.APMetadata)
                        // reason for this is to lighten future functionality for obtaining it, i.e. not to require switching dumps
                        var tempMetadataPackageFile = Path.GetTempFileName();
                        // GetTempFileName creates an empty file; deleting it leaves just a unique
                        // path for MetadataPackage.Create to write to.
                        tempMetadataPackageFile.TryDelete();
                        try
                        {
                            MetadataPackage.Create(tempMetadataPackageFile, MetadataContext.Current.MetadataFilesDirectory, MetadataContext.Current.Key, setupPackage.DeviceName, setupPackage.IsLittleEndian, MetadataContext.Current.AutoCodingFilesDirectory);
                            // The bytes are copied into memory so the temp file can be deleted in
                            // the finally block.
                            var metadataStream = new MemoryStream(File.ReadAllBytes(tempMetadataPackageFile), false);
                            var metadataFileName = setupPackage.DeviceName + MetadataPackage.FileExtensionWithPeriod;

                            dynamicDataDump.Stores[DataSetStoreOperations.MetadataStoreName].DataSets.Add(metadataFileName, metadataStream);
                            
                            // The stream is rewound and the writer left undisposed; the stored
                            // name is length-prefixed by BinaryWriter, in the encoding that the
                            // setup read from the device (EthernetDevice) decodes it with.
                            var stream = new MemoryStream();
                            var writer = new BinaryWriter(stream, System.Text.Encoding.Default);
                            writer.Write(Path.GetFileName(setupPackage.FileName));
                            writer.Flush();
                            stream.Position = 0;
                            dynamicDataDump.Stores[DataSetStoreOperations.PCPrivateStoreName].DataSets.Add(DataSetStoreOperations.SetupNameDataSetName, stream);
                        }
                        finally
                        {
                            tempMetadataPackageFile.TryDelete();
                        }
                    }

                    // A full send caches every store under the setup identifier; an update caches
                    // only the program configuration under the last sent identifier.
                    if (!sendingUpdates)
                    {
                        SendCache.EnsureStoresAreCached(dynamicDataDump, programConfigurationDataDump, blobStore, setupPackage.Setup.UniqueIdentifier);
                    }
                    else
                    {
                        UpdateCache.CacheStore(programConfigurationDataDump, setupPackage.Setup.LastSentIdentifier);
                    }
                    succes = true;
                }

                return succes;
            }
        }

        /// <summary>
        /// Compiles the specified setup as per the DG1 DataSetStore.
        /// </summary>
        /// <param name="setup">The setup to compile.</param>
        /// <param name="rootStore">The root RootStore.</param>
        /// <param name="dynamicRootStore">The dynamic data dump RootStore.</param>
        /// <param name="success">Whether the compiling was successfull</param>
        /// <exception cref="ArgumentNullException"><paramref name="setup"/> is <see langword="null"/>.</exception>
        public static void CompileSetup(Setup setup, IDataSetStore rootStore, IDataSetStore dynamicRootStore, ref bool success)
        {
            // Ensure we have a setup to compile
            if (setup == null)
                throw new ArgumentNullException(nameof(setup));

            // Compile the setup and save stores which are detachable into the data dumps
            success = setup.Compile(rootStore, dynamicRootStore, false);
        }
    }
}
