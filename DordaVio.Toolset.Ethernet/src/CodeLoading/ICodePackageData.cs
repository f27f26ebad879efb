using Qualefen.Chp.CodePackage;
using DordaVio.Toolset.Metadata;
using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
   /// <summary>
   /// A code package file known to the <see cref="CodePackageCache"/>: its properties, where it
   /// lies and which devices have dismissed it as a firmware update.
   /// </summary>
   public interface ICodePackageData : ICodePackageProperties
   {
      /// <summary>Gets the path of the code package file.</summary>
      string FilePath { get; }

      /// <summary>Gets the file name of the code package file.</summary>
      string FileName { get; }

      /// <summary>Gets the time the code package file was last modified.</summary>
      DateTime FileLastModifiedTime { get; }

      /// <summary>Gets the time the code package file was imported.</summary>
      DateTime ImportTime { get; }

      /// <summary>Gets the key of the metadata within the code package.</summary>
      MetadataKey MetadataKey { get; }

      /// <summary>Gets the keys of the devices for which this package was dismissed as a firmware update.</summary>
      ICollection<IBaseDeviceKey> DismissedDevicesForFirmwareUpdates { get; }

      /// <summary>Writes the data to the cache's persistence file.</summary>
      void Serialize(BinaryWriter writer);
   }
}
