using Qualefen.Chp.CodePackage;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using System;
using Version = System.Version;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
   /// <summary>
   /// Represents a code package.
   /// </summary>
   public class CodePackage : global::Qualefen.Chp.CodePackage.CodePackage
   {
      /// <summary>
      /// The <see cref="MetadataPackage"/> within the code package.
      /// </summary>
      private MetadataPackage m_metadata;

      /// <summary>
      /// Initialises a new instance of the <see cref="CodePackage"/> class; initialised with the
      /// specified <paramref name="codePackageManifest"/>, <paramref name="package"/> and
      /// <paramref name="currentToolsetVersion"/>.
      /// </summary>
      /// <param name="codePackageManifest">
      /// The <see cref="ICodePackageManifest"/> representing the structure of the code package.
      /// </param>
      /// <param name="package">
      /// The <see cref="Package"/> to load the code package from.
      /// </param>
      /// <param name="currentToolsetVersion">
      /// The version of the current toolset.
      /// </param>
      private CodePackage(ICodePackageManifest codePackageManifest, Package package, Version currentToolsetVersion) : base(codePackageManifest, package, currentToolsetVersion)
      {
         LoadMetadataFromPackage(package);
         OnLoadProperties(package, m_codePackageManifest.CodeFiles.Where(a => !string.IsNullOrEmpty(a.AncillaryDevice)).Select(a => a.AncillaryDevice).Distinct().ToList());
      }

      /// <summary>
      /// Performs application-defined tasks associated with freeing, releasing, or resetting
      /// unmanaged resources.
      /// </summary>
      /// <param name="disposing">
      /// <see langword="true"/> if releasing unmanaged and managed resources; <see langword="false"/>
      /// if releasing unmanaged resources only.
      /// </param>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (m_metadata != null))
         {
            m_metadata.Dispose();
            m_metadata = null;
         }

         base.Dispose(disposing);
      }

      /// <summary>
      /// Attempts to loads the specified code package from the specified <see cref="Stream"/>.
      /// </summary>
      /// <param name="packageStream">
      /// The <see cref="Stream"/> containing the code package to load.
      /// </param>
      /// <param name="codePackage">
      /// When the method returns, if the code package is successfully loaded, contains the loaded
      /// code package; otherwise <see langword="null"/>.
      /// </param>
      /// <param name="minimumToolsetVersion">
      /// When the method returns, if the code package is successfully loaded, contains the minimum
      /// version of the toolset that is required to use the code package; otherwise
      /// <see langword="null"/>.
      /// </param>
      /// <returns>
      /// <see langword="true"/> if it locates and successfully loads the code package from the
      /// <paramref name="packageStream"/>; otherwise <see langword="false"/>.
      /// </returns>
      /// <exception cref="ArgumentNullException">
      /// <paramref name="packageStream"/> is <see langword="null"/>.
      /// </exception>
      /// <remarks>
      /// <para><c>TryLoad</c> does not throw on error. Unusual conditions such as startup errors
      /// affecting <paramref name="packageStream"/> or internal exceptions are hidden from
      /// the caller who is only notified by detecting that <paramref name="codePackage"/> is
      /// <see langword="null"/>.</para>
      /// <para>This method accepts a stream rather than a file path Because that enables the caller
      /// to take advantage of other I/O features. Use <see cref="FileStream"/> to load from files:
      /// open a file stream then effectively transfer ownership of the stream to
      /// <c>TryLoad</c>.</para>
      /// </remarks>
      public static bool TryLoad(Stream packageStream, out global::Qualefen.Chp.CodePackage.CodePackage codePackage, out Version minimumToolsetVersion)
      {
         if (packageStream == null)
         {
            throw new ArgumentNullException("packageStream");
         }

         codePackage = null;
         minimumToolsetVersion = null;
         try
         {
            using (Package package = Package.Open(packageStream))
            {
               Version currentToolsetVersion = DetermineCurrentToolsetVersion();

               if (package.GetParts().Any(part => part.Uri.ToString().Contains("/Metadata/")))
               {
                  if (!Version.TryParse(package.PackageProperties.Version, out minimumToolsetVersion))
                  {
                     // Version 2.0 is the minimum version that shipped with support for version numbers.
                     minimumToolsetVersion = new Version(2, 0);
                  }

                  ICodePackageManifest codePackageManifest = GetCodePackageManifest(currentToolsetVersion, minimumToolsetVersion, package);
                  codePackage = new CodePackage(codePackageManifest, package, currentToolsetVersion);
               }
               else
               {
                  global::Qualefen.Chp.CodePackage.CodePackage.TryLoad(packageStream, currentToolsetVersion, out codePackage, out minimumToolsetVersion);
               }
            }
         }
         catch (FileFormatException)
         {
            FileStream fileStream = packageStream as FileStream;
            if (fileStream != null)
            {
               Log.Add(Severity.Warning, "CodePackage", "Unable to open corrupt file: " + fileStream.Name);
            }
            else
            {
               Log.Add(Severity.Warning, "CodePackage", "Unable to open corrupt file");
            }
         }
         catch (InvalidOperationException)
         {
            FileStream fileStream = packageStream as FileStream;
            if (fileStream != null)
            {
               Log.Add(Severity.Warning, "CodePackage", "Unable to open corrupt file: " + fileStream.Name);
            }
            else
            {
               Log.Add(Severity.Warning, "CodePackage", "Unable to open corrupt file");
            }
         }

         return codePackage != null;
      }

      /// <summary>
      /// Gets the read-only <see cref="Stream"/> that represents the metadata file.
      /// </summary>
      /// <returns>
      /// The read-only <see cref="Stream"/> that represents the metadata file.
      /// </returns>
      public Stream GetMetadataFileStream()
      {
         return CopyToReadOnlyStream(m_metadataFileStream);
      }

      /// <summary>
      /// The <see cref="MetadataPackage"/> within the code package.
      /// </summary>
      /// <value>
      /// The <see cref="MetadataPackage"/> within the code package; <see langword="null"/> there is
      /// no metadata package.
      /// </value>
      public MetadataPackage Metadata
      {
         get
         {
            if ((m_metadata == null) && (m_metadataFileStream != null))
            {
               m_metadata = MetadataPackage.OpenRead(m_metadataFileStream);
            }

            return m_metadata;
         }
      }

      /// <summary>
      /// Loads the metadata from the <paramref name="package"/>.
      /// </summary>
      /// <param name="package">
      /// The <see cref="Package"/> to load the metadata from.
      /// </param>
      private void LoadMetadataFromPackage(Package package)
      {
         if ((m_codePackageManifest.MetadataFile != null) && !string.IsNullOrEmpty(m_codePackageManifest.MetadataFile.Path))
         {
            using (Stream stream = package.GetPart(new Uri(m_codePackageManifest.MetadataFile.Path, UriKind.Relative)).GetStream(FileMode.Open))
            {
               m_metadataFileStream = CopyToReadOnlyStream(stream);
            }
         }
      }

      /// <summary>
      /// Loads the properties of the <paramref name="package"/>.
      /// </summary>
      /// <param name="package">
      /// The <see cref="Package"/>.
      /// </param>
      /// <param name="auxiliaryDevices">
      /// The <see cref="List{T}"/> of <see cref="string"/> that represent the auxiliary devices
      /// referenced in the <paramref name="package"/>.
      /// </param>
      protected override void OnLoadProperties(Package package, List<string> auxiliaryDevices)
      {
         Version packageVersion;
         if (!Version.TryParse(package.PackageProperties.Version, out packageVersion))
         {
            // Version 2.0 is the minimum version that shipped with support for version numbers.
            packageVersion = new Version(2, 0);
         }

         if (this.Metadata != null)
         {
            base.Properties = new CodePackageProperties(package.PackageProperties.Title, package.PackageProperties.Description, packageVersion, this.Metadata.MetadataKey, new Collection<string>(auxiliaryDevices));
         }
         else
         {
            // Also reached from the base constructor, before the metadata is loaded, so the base
            // properties take the same tolerated version instead of parsing it again.
            base.Properties = new global::Qualefen.Chp.CodePackage.CodePackageProperties(package.PackageProperties.Title, package.PackageProperties.Description, packageVersion, package.PackageProperties.Subject, package.PackageProperties.Revision, new Collection<string>(auxiliaryDevices));
         }
      }

      /// <summary>
      /// Determines the version of the current toolset.
      /// </summary>
      /// <returns>
      /// The version of the current toolset.
      /// </returns>
      private static Version DetermineCurrentToolsetVersion()
      {
         return new Version(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().First().InformationalVersion);
      }
   }
}
