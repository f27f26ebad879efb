/*
 * Holds the stored details of an imported code package and writes them to and reads them from a
 * versioned binary layout. Serialize always writes the newest layout (persistence version 3). The
 * BinaryReader constructor accepts any layout from 0 up to that version and fills in defaults for
 * what older layouts lack. The field order in Serialize must match the reading order in that
 * constructor exactly, because nothing in the stream marks where one field ends. Dismissed device
 * keys are written and read with BinaryFormatter directly on the underlying stream, right after
 * their count.
 */
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate.Properties;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Metadata;
using System;
using Version = System.Version;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
   /// <summary>
   /// Apart from the dismissed-device set, every property has a private setter that only the
   /// constructors assign, so an instance is otherwise fixed once it is built.
   /// </summary>
   public sealed class CodePackageData : ICodePackageData, ICodePackageProperties
   {
      /// <remarks>
      /// 0 indicates that <see cref="MinimumToolsetVersion"/> is absent.
      /// 1 indicates that <see cref="MinimumToolsetVersion"/> is present.
      /// 2 indicates that <see cref="ImportTime"/> and <see cref="MinimumToolsetVersion"/> are present.
      /// 3 indicates that <see cref="DismissedDevicesForFirmwareUpdates"/> as well.
      /// </remarks>
      private const int s_persistenceVersion = 3;

      /// <summary>
      /// Because this is a HashSet, adding a key that is already present (by the keys' own
      /// equality) leaves the set unchanged, so duplicates never reach Serialize.
      /// </summary>
      private readonly ICollection<IBaseDeviceKey> m_dismissedDevicesForFirmwareUpdate = new HashSet<IBaseDeviceKey>();
      /// <summary>
      /// Read once per process from the executing assembly, this is the version that
      /// CompatibleWithCurrentToolsetVersion compares against.
      /// </summary>
      private static readonly Version s_currentToolsetVersion = Assembly.GetExecutingAssembly().GetName().Version;
      /// <summary>
      /// Version 0.0 marks an absent version. Layout-0 records get it as their minimum toolset
      /// version, Serialize writes it for a null MetadataKey, and the reader compares against it by
      /// value to detect that case.
      /// </summary>
      private static readonly Version s_noVersion = new Version();

      /// <summary>
      /// Initialises a new instance of the <see cref="CodePackageData"/> class; initialised with
      /// the specified <paramref name="title"/>, <paramref name="filePath"/>,
      /// <paramref name="minimumToolsetVersion"/>, <paramref name="metadataKey"/> and
      /// <paramref name="auxiliaryDevices"/>.
      /// </summary>
      /// <param name="title">
      /// The <see cref="String"/> that represent the title of the code package.
      /// </param>
      /// <param name="filePath">
      /// The <see cref="String"/> that represent the file path to the code package.
      /// </param>
      /// <param name="minimumToolsetVersion">
      /// The minimum <see cref="Version"/> of the Toolset required to use the code package.
      /// </param>
      /// <param name="metadataKey">
      /// The <see cref="MetadataKey"/> referring to the metadata within the code package.
      /// </param>
      /// <param name="lastModifiedTime">
      /// The <see cref="DateTime"/> of the last modification to the file.
      /// </param>
      /// <param name="auxiliaryDevices">
      /// The <see cref="Collection{T}"/> of <see cref="String"/> that indicates the auxiliary
      /// devices used by the code package.
      /// </param>
      public CodePackageData(string title, string filePath, Version minimumToolsetVersion, MetadataKey metadataKey, DateTime lastModifiedTime, Collection<string> auxiliaryDevices)
      {
         Title = title;
         FilePath = filePath;
         MinimumToolsetVersion = minimumToolsetVersion;
         MetadataKey = metadataKey;
         FileLastModifiedTime = lastModifiedTime;
         AuxiliaryDevices = auxiliaryDevices;
         // ImportTime is the moment of construction in UTC. Serialize persists it, so later loads
         // keep the same value.
         ImportTime = DateTime.UtcNow;
      }

      /// <summary>
      /// Initialises a new instance of the <see cref="CodePackageData"/> class; initialised with
      /// the specified <see cref="BinaryReader"/>.
      /// </summary>
      /// <param name="reader">
      /// The <see cref="BinaryReader"/> to use to deserialize the class.
      /// </param>
      /// <exception cref="PersistenceVersionTooNewException">
      /// The persistence version in the <paramref name="reader"/> is too high to be intepreted by
      /// by this version of the <see cref="CodePackageData"/> class.
      /// </exception>
      /// <exception cref="ArgumentNullException">
      /// <paramref name="reader"/> is <see langword="null"/>.
      /// </exception>
      internal CodePackageData(BinaryReader reader)
      {
         if (reader == null)
         {
            throw new ArgumentNullException("reader");
         }

         // The leading Int32 is the layout version that Serialize writes first, and it decides
         // which optional fields follow.
         int persistenceVersion = reader.ReadInt32();
         // Check that the reader can understand the persistence version.
         if (persistenceVersion > s_persistenceVersion)
         {
            // This is thrown after only the version has been read, so newer records are refused
            // rather than misread with this class's field order.
            throw new PersistenceVersionTooNewException(DordaVio.Toolset.Ethernet.Properties.Resources.PersistenceVersionTooNew);
         }

         // Read in the properties.
         Title = reader.ReadString();
         FilePath = reader.ReadString();
         // Layout 0 has no minimum toolset version, so it gets 0.0. That is less than or equal to
         // any assembly version, which makes CompatibleWithCurrentToolsetVersion true.
         MinimumToolsetVersion = persistenceVersion > 0 ? reader.ReadVersion() : s_noVersion;

         string metadataName = reader.ReadString();
         Version metadataVersion = reader.ReadVersion();
         // Every layout carries a metadata name and version. An empty name or a 0.0 version, which
         // is what Serialize writes for a null key, leaves MetadataKey null.
         if (!string.IsNullOrEmpty(metadataName) && metadataVersion != s_noVersion)
         {
            MetadataKey = new MetadataKey(metadataName, metadataVersion);
         }

         FileLastModifiedTime = reader.ReadDateTime();
         // The auxiliary devices are a count-prefixed list, so a count of 0 yields an empty
         // collection, never null.
         int count = reader.ReadInt32();
         Collection<string> auxiliaryDevices = new Collection<string>();
         for (int i = 0; i < count; ++i)
         {
            auxiliaryDevices.Add(reader.ReadString());
         }

         AuxiliaryDevices = auxiliaryDevices;

         // Layouts 0 and 1 end after the auxiliary devices. Layout 2 adds ImportTime, and layout 3
         // adds the dismissed-device keys.
         if (persistenceVersion > 1)
         {
            ImportTime = reader.ReadDateTime();

            if (persistenceVersion > 2)
            {
               // Serialize writes this count even when it is 0, so a layout-3 stream always has it
               // at this point.
               int dismissedDevicesForFirmwareUpdateCount = reader.ReadInt32();
               if (dismissedDevicesForFirmwareUpdateCount > 0)
               {
                  BinaryFormatter formatter = new BinaryFormatter();
                  for (int i = 0; i < dismissedDevicesForFirmwareUpdateCount; ++i)
                  {
                     // Each key is deserialized from the reader's underlying stream at its current
                     // position and cast to IBaseDeviceKey, so an object of another type throws
                     // InvalidCastException.
                     DismissedDevicesForFirmwareUpdates.Add((IBaseDeviceKey)formatter.Deserialize(reader.BaseStream));
                  }
               }
            }
         }
         else
         {
            // Records older than layout 2 never stored an import time, so the loading time is used
            // instead. It becomes permanent the next time the record is serialized.
            ImportTime = DateTime.UtcNow;
         }
      }

      /// <summary>
      /// Serializes the <see cref="CodePackageData"/> to the specified
      /// <see cref="BinaryWriter"/>.
      /// </summary>
      /// <param name="writer">
      /// The <see cref="BinaryWriter"/> into which the <see cref="CodePackageData"/> will be
      /// serialized to.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <paramref name="writer"/> is <see langword="null"/>.
      /// </exception>
      public void Serialize(BinaryWriter writer)
      {
         if (writer == null)
         {
            throw new ArgumentNullException("writer");
         }

         // This is always the newest layout, so a record loaded from an older layout is upgraded
         // when written back, including any defaults filled in on load.
         writer.Write(s_persistenceVersion);
         writer.Write(Title);
         writer.Write(FilePath);
         writer.Write(MinimumToolsetVersion);
         // A null MetadataKey is written as an empty name with version 0.0, which is the pair the
         // reading constructor treats as having no key.
         writer.Write(MetadataKey != null ? MetadataKey.MetafileName : string.Empty);
         writer.Write(MetadataKey != null ? MetadataKey.AssemblyVersion : s_noVersion);
         writer.Write(FileLastModifiedTime);
         // The count is written first and then each string in order, mirroring the reading loop.
         writer.Write(AuxiliaryDevices.Count);
         for (int i = 0; i < AuxiliaryDevices.Count; ++i)
         {
            writer.Write(AuxiliaryDevices[i]);
         }

         writer.Write(ImportTime);

         // The count is written even when it is 0, so the reader can rely on finding it.
         writer.Write(DismissedDevicesForFirmwareUpdates.Count);
         if (DismissedDevicesForFirmwareUpdates.Any())
         {
            BinaryFormatter formatter = new BinaryFormatter();
            foreach (IBaseDeviceKey key in DismissedDevicesForFirmwareUpdates)
            {
               // The formatter writes to the same stream as the writer, so each key follows the
               // count and the previous key in the order the reader expects.
               formatter.Serialize(writer.BaseStream, key);
            }
         }
      }

      #region ICodePackageData

      /// <summary>
      /// Gets the title of the code package.
      /// </summary>
      public string Title { get; private set; }

      /// <summary>
      /// Gets the file path.
      /// </summary>
      public string FilePath { get; private set; }

      /// <summary>
      /// Gets the file name.
      /// </summary>
      /// <remarks>
      /// <para>The file name part of <see cref="FilePath"/> is returned.</para>
      /// </remarks>
      public string FileName
      {
         // Path.GetFileName keeps the part after the last directory separator; for example,
         // "C:\Packages\pump.pkg" gives "pump.pkg".
         get { return Path.GetFileName(FilePath); }
      }

      /// <summary>
      /// Gets the minimum version of the Toolset that is required to use the code package.
      /// </summary>
      public Version MinimumToolsetVersion { get; private set; }

      /// <summary>
      /// Gets a value indicating whether the code package is compatible with the current version of
      /// the Toolset.
      /// </summary>
      /// <value>
      /// <see langword="true"/> if the code package is compatible with the current version of the
      /// Toolset; otherwise <see langword="false"/>.
      /// </value>
      public bool CompatibleWithCurrentToolsetVersion
      {
         get { return MinimumToolsetVersion <= s_currentToolsetVersion; }
      }

      /// <summary>
      /// Gets the description of the code package.
      /// </summary>
      public string Description { get; private set; }

      /// <summary>
      /// Gets the <see cref="MetadataKey"/> referring to the metadata within the code package.
      /// </summary>
      public MetadataKey MetadataKey { get; private set; }

      /// <summary>
      /// Gets the date and time that the file was last modified.
      /// </summary>
      public DateTime FileLastModifiedTime { get; private set; }

      /// <summary>
      /// Gets the date and time that the file was imported.
      /// </summary>
      public DateTime ImportTime { get; private set; }

      /// <summary>
      /// Gets the <see cref="Collection{T}"/> of <see cref="String"/> that indicates the
      /// auxiliary devices used by the code package.
      /// </summary>
      /// <value>
      /// The <see cref="Collection{T}"/> of <see cref="String"/> that indicates the
      /// auxiliary devices used by the code package.
      /// </value>
      public Collection<string> AuxiliaryDevices { get; private set; }

      /// <summary>
      /// Gets the collection of devices that the user has decided to not perform a
      /// firmware update on when the code package was imported, since those devices
      /// already have firmware compatible with the code package.
      /// </summary>
      /// <value>
      /// The collection of devices that the user has decided to not perform a firmware
      /// update on when the code package was imported.
      /// </value>
      public ICollection<IBaseDeviceKey> DismissedDevicesForFirmwareUpdates
      {
         // The same set is returned every time, so callers edit it in place and Serialize writes
         // whatever they leave in it.
         get { return m_dismissedDevicesForFirmwareUpdate; }
      }
      #endregion ICodePackageData

      #region ICodePackageProperties

      /// <summary>
      /// Gets the name of the metadata.
      /// </summary>
      /// <value>
      /// The name of the metadata; <see langword="null"/> there is no metadata.
      /// </value>
      public string MetadataName
      {
         // This is null when there is no MetadataKey, for example after loading a record that
         // stored an empty metadata name.
         get { return MetadataKey?.MetadataName; }
      }

      /// <summary>
      /// Gets the version of the metadata.
      /// </summary>
      /// <value>
      /// The version of the metadata; <see langword="null"/> there is no metadata.
      /// </value>
      public Version MetadataVersion
      {
         // Like MetadataName, this is null whenever MetadataKey is null.
         get { return MetadataKey?.MetadataVersion; }
      }
      #endregion ICodePackageProperties
   }
}
