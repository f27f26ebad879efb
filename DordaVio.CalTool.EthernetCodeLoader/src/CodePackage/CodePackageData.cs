using Qualefen.Chp.CodePackage;
using System;
using System.Collections.ObjectModel;
using System.IO;
using Version = System.Version;

namespace DordaVio.CalTool.EthernetCodeLoader.CodePackage
{
   public interface ICodePackageData: ICodePackageProperties
   {
      string FilePath
      {
         get;
      }

      string FileName
      {
         get;
      }

      DateTime FileLastModifiedTime
      {
         get;
      }

      DateTime ImportTime
      {
         get;
      }
   }

   internal sealed class CodePackageData : ICodePackageData
   {
      /// <summary>Initializes a new instance of the <see cref="CodePackageData"/> class.</summary>
      public CodePackageData(string title, string filePath, Version minimumToolsetVersion, string metadataName, Version metadataVersion, DateTime lastModifiedTime, Collection<string> auxiliaryDevices)
      {
         Title = title; 
         FilePath = filePath;
         MinimumToolsetVersion = minimumToolsetVersion;
         m_metadataName = metadataName;
         m_metadataVersion = metadataVersion; 
         FileLastModifiedTime = lastModifiedTime;
         AuxiliaryDevices = auxiliaryDevices;
         ImportTime = DateTime.UtcNow;
      }

      /// <summary>Initializes a new instance of the <see cref="CodePackageData"/> class.</summary>
      /// <param name="reader">The reader.</param>
      internal CodePackageData(BinaryReader reader)
      {
         // Reads fields in exactly the order Serialize writes them. Records with version 1 have no
         // import time, so it defaults to now.
         if (reader == null)
         {
            throw new ArgumentNullException(nameof(reader));
         }

         int version = reader.ReadInt32();
         Title = reader.ReadString();
         FilePath = reader.ReadString();
         MinimumToolsetVersion = reader.ReadVersion();
         m_metadataName = reader.ReadString();
         m_metadataVersion = reader.ReadVersion();
         FileLastModifiedTime = reader.ReadDateTime();

         int count = reader.ReadInt32();
         Collection<string> auxiliaryDevices = new Collection<string>();
         for (int i = 0; i < count; ++i)
         {
            auxiliaryDevices.Add(reader.ReadString());
         }
         AuxiliaryDevices = auxiliaryDevices;

         if (version > 1)
         {
            ImportTime = reader.ReadDateTime();
         }
         else
         {
            ImportTime = DateTime.UtcNow;
         }
      }

      public void Serialize(BinaryWriter writer)
      {
         if (writer == null)
         {
            throw new ArgumentNullException(nameof(writer));
         }

         // The per-record version is independent of the cache file version. ImportTime was added
         // in record version 2.
         writer.Write(s_persistenceVersion);
         writer.Write(Title);
         writer.Write(FilePath);
         writer.Write(MinimumToolsetVersion);
         // BinaryWriter.Write throws on a null string, so null metadata is stored as an empty
         // string and an empty Version. These come back as those values, not as null.
         writer.Write(MetadataName ?? string.Empty);
         writer.Write(MetadataVersion ?? s_noVersion);
         writer.Write(FileLastModifiedTime);
         writer.Write(AuxiliaryDevices.Count);
         for (int i = 0; i < AuxiliaryDevices.Count; ++i)
         {
            writer.Write(AuxiliaryDevices[i]);
         }

         writer.Write(ImportTime);
      }

      /// <summary>
      ///    The title of the code package (not the title of the code file inside the
      ///    code package).
      /// </summary>
      public string Title { get; private set; }

      /// <summary>File path to the Code Package File.</summary>
      public string FilePath { get; private set; }

      /// <summary>The file name of the Code Package File.</summary>
      public string FileName
      {
         get { return Path.GetFileName(FilePath); }
      }

      /// <summary>Gets the minimum required version of the toolset's version.</summary>
      public Version MinimumToolsetVersion { get; private set; }

      /// <summary>Description of the code package.</summary>
      public string Description { get; private set; }

      /// <summary>The last time the Code Package File was modified.</summary>
      public DateTime FileLastModifiedTime { get; private set; }

      /// <summary>When the Code Package File was first imported.</summary>
      public DateTime ImportTime { get; private set; }

      /// <summary>Gets the auxiliary devices (i.e. Bluetooth) that is related to the main device (e.g. ECU code).</summary>
      public Collection<string> AuxiliaryDevices { get; private set; }

      /// <summary>
      ///    Gets the name used by services to better determine which file
      ///    maps to a given metadata file
      /// </summary>
      public string MetadataName
      {
         get { return m_metadataName; }
      }

      /// <summary>
      ///    Gets the version of the metadata used by services to map this
      ///    ECU code to the correct metadata file.
      /// </summary>
      public Version MetadataVersion
      {
         get { return m_metadataVersion; }
      }

      private static Version s_noVersion = new Version();

      private string m_metadataName;
      private Version m_metadataVersion;

      private const int s_persistenceVersion = 2;
   }
}
