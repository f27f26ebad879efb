using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Writes data set stores to folders and streams, the form in which they are cached and sent.
    /// A store becomes a folder: each data set a file, the store's settings the file
    /// <see cref="DataSetStoreOperations.StoreDataSetName"/>, each child store for a remote device
    /// a sub-folder; any other child store (the PC private and metadata stores) is packed into one
    /// data set of its name.
    /// </summary>
    internal static class BaseCache
    {
        /// <summary>
        /// Version of the store settings file: 1 ends after DataSetToSendLast; 2 adds
        /// CanBeUsedAsRemoteDevicePCSpecificStore behind a presence flag.
        /// </summary>
        public const int CurrentStoreFileVersion = 2;

        /// <summary>
        /// A working folder holds this file until it has been moved into place.
        /// </summary>
        public const string LockFileName = ".lock";

        /// <summary>
        /// Creates a new, uniquely named working folder (holding a lock file) in the folder given.
        /// </summary>
        public static string CreateWorkingDirectory(string parentDirectory)
        {
            string path = Path.Combine(parentDirectory, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            File.WriteAllBytes(Path.Combine(path, LockFileName), new byte[0]);
            return path;
        }

        /// <summary>
        /// Deletes the lock file of a folder moved into place.
        /// </summary>
        public static void DeleteLockFile(string directoryPath)
        {
            string lockFile = Path.Combine(directoryPath, LockFileName);
            IOOperation.PerformWithRetries(() =>
            {
                File.Delete(lockFile);
                return true;
            });
        }

        /// <summary>
        /// Moves a folder into place unless the destination already exists.
        /// </summary>
        /// <returns><c>true</c> if the folder was moved.</returns>
        public static bool MoveDirectory(string sourcePath, string destinationPath)
        {
            if (Directory.Exists(destinationPath))
                return false;

            return IOOperation.PerformWithRetries(() =>
            {
                Directory.Move(sourcePath, destinationPath);
                return true;
            });
        }

        /// <summary>
        /// Writes the data sets and child stores of a store into a folder.
        /// </summary>
        public static void SaveDataSetStoreToDirectory(IDataSetStore store, string directoryPath)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));
            if (string.IsNullOrEmpty(directoryPath))
                throw new ArgumentNullException(nameof(directoryPath));

            Directory.CreateDirectory(directoryPath);

            foreach (string name in store.DataSets)
            {
                using (var file = File.Create(Path.Combine(directoryPath, name)))
                {
                    CopyWhole(store.DataSets[name], file);
                }
            }

            if (store.Stores != null)
            {
                foreach (IDataSetStore child in store.Stores)
                {
                    if (child.IsForRemoteDevice)
                    {
                        string childPath = Path.Combine(directoryPath, child.Name);
                        SaveDataSetStoreToDirectory(child, childPath);
                        CreateStoreDataSet(child, childPath);
                    }
                    else
                    {
                        using (var file = File.Create(Path.Combine(directoryPath, child.Name)))
                        {
                            SaveDataSetStoreToStream(child, file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the settings of a store into its folder.
        /// </summary>
        public static void CreateStoreDataSet(IDataSetStore store, string directoryPath)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));

            using (var writer = new BinaryWriter(File.Create(Path.Combine(directoryPath, DataSetStoreOperations.StoreDataSetName))))
            {
                writer.Write(CurrentStoreFileVersion);
                writer.Write(store.IsForRemoteDevice);
                writer.Write(store.RemoteDeviceOffset);
                writer.Write(store.FlattenDirectoryStructureOnSend);
                writer.Write(store.DataSetToSendLast ?? string.Empty);
                writer.Write(store.CanBeUsedAsRemoteDevicePCSpecificStore.HasValue);
                if (store.CanBeUsedAsRemoteDevicePCSpecificStore.HasValue)
                {
                    writer.Write(store.CanBeUsedAsRemoteDevicePCSpecificStore.Value);
                }
            }
        }

        /// <summary>
        /// Packs the data sets of a store into one stream: a package whose parts of content type
        /// <see cref="DataSetStore.PackedDataSetContentType"/> are the data sets, by name.
        /// </summary>
        public static void SaveDataSetStoreToStream(IDataSetStore store, Stream destination)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            using (Package package = Package.Open(destination, FileMode.Create, FileAccess.ReadWrite))
            {
                foreach (string name in store.DataSets)
                {
                    PackagePart part = package.CreatePart(PartUriFromName(name), DataSetStore.PackedDataSetContentType, CompressionOption.Normal);
                    using (Stream partStream = part.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        CopyWhole(store.DataSets[name], partStream);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the data sets packed in a stream (see <see cref="SaveDataSetStoreToStream"/>)
        /// into memory.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Stream>> ReadPackedDataSets(Stream source, string contentType)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            var result = new List<KeyValuePair<string, Stream>>();
            source.Position = 0;
            using (Package package = Package.Open(source, FileMode.Open, FileAccess.Read))
            {
                foreach (PackagePart part in package.GetParts().Where(p => p.ContentType == contentType))
                {
                    var memory = new MemoryStream();
                    using (Stream partStream = part.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        partStream.CopyTo(memory);
                    }
                    memory.Position = 0;
                    result.Add(new KeyValuePair<string, Stream>(NameFromPartUri(part.Uri), memory));
                }
            }
            return result;
        }

        private static Uri PartUriFromName(string name)
        {
            return PackUriHelper.CreatePartUri(new Uri(Uri.EscapeDataString(name), UriKind.Relative));
        }

        private static string NameFromPartUri(Uri partUri)
        {
            return Uri.UnescapeDataString(partUri.OriginalString.TrimStart('/'));
        }

        private static void CopyWhole(Stream source, Stream destination)
        {
            source.Position = 0;
            source.CopyTo(destination);
            source.Position = 0;
        }
    }
}
