/*
 * Extends the library's CodePackageProperties with a MetadataKey that pairs the metadata name with
 * a parsed Version. The first constructor passes the raw version text to the base and builds the
 * key only when the name is non-empty and the text parses. As a result, MetadataKey may be null
 * even though the base received both values. The second constructor takes a ready key and derives
 * the base's name and version text from it, so the base and the key always describe the same
 * metadata.
 */
using Qualefen.Chp.CodePackage;
using DordaVio.Toolset.Metadata;
using System;
using Version = System.Version;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
   /// <summary>
   /// Represents the properties of a code package.
   /// </summary>
   public class CodePackageProperties : global::Qualefen.Chp.CodePackage.CodePackageProperties
   {
      /// <summary>
      /// Initialises a new instance of the <see cref="CodePackageProperties"/> class; initialised
      /// with the specified <paramref name="title"/>, <paramref name="description"/>,
      /// <paramref name="minimumToolsetVersion"/>, <paramref name="metadataName"/>,
      /// <paramref name="metadataVersion"/> and <paramref name="auxiliaryDevices"/>.
      /// </summary>
      /// <param name="title">
      /// The title of the code package.
      /// </param>
      /// <param name="description">
      /// The description of the code package.
      /// </param>
      /// <param name="minimumToolsetVersion">
      /// The minimum <see cref="Version"/> of the Toolset that is required to use the code
      /// package.
      /// </param>
      /// <param name="metadataName">
      /// The name of the metadata.
      /// </param>
      /// <param name="metadataVersion">
      /// The version of the metadata.
      /// </param>
      /// <param name="auxiliaryDevices">
      /// The <see cref="Collection{String}"/> of auxiliary devices that can be modified by the
      /// code package.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="title"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="description"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="minimumToolsetVersion"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="auxiliaryDevices"/> is <see langword="null"/>.</para>
      /// </exception>
      public CodePackageProperties(string title, string description, Version minimumToolsetVersion, string metadataName, string metadataVersion, Collection<string> auxiliaryDevices) : base(title, description, minimumToolsetVersion, metadataName, metadataVersion, auxiliaryDevices)
      {
         Version version;
         if (!string.IsNullOrEmpty(metadataName) && Version.TryParse(metadataVersion, out version))
         {
            this.MetadataKey = new MetadataKey(metadataName, version);
         }
      }

      /// <summary>
      /// Initialises a new instance of the <see cref="CodePackageProperties"/> class; initialised
      /// with the specified <paramref name="title"/>, <paramref name="description"/>,
      /// <paramref name="minimumToolsetVersion"/>, <paramref name="metadataKey"/> and
      /// <paramref name="auxiliaryDevices"/>.
      /// </summary>
      /// <param name="title">
      /// The title of the code package.
      /// </param>
      /// <param name="description">
      /// The description of the code package.
      /// </param>
      /// <param name="minimumToolsetVersion">
      /// The minimum <see cref="Version"/> of the Toolset that is required to use the code
      /// package.
      /// </param>
      /// <param name="metadataKey">
      /// The <see cref="MetadataKey"/> referring to the metadata.
      /// </param>
      /// <param name="auxiliaryDevices">
      /// The <see cref="Collection{String}"/> of auxiliary devices that can be modified by the
      /// code package.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="title"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="description"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="minimumToolsetVersion"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="metadataKey"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="auxiliaryDevices"/> is <see langword="null"/>.</para>
      /// </exception>
      public CodePackageProperties(string title, string description, Version minimumToolsetVersion, MetadataKey metadataKey, Collection<string> auxiliaryDevices) : base(title, description, minimumToolsetVersion, metadataKey.MetadataName, metadataKey.MetadataVersion.ToString(), auxiliaryDevices)
      {
         // The caller's key is kept as given rather than rebuilt from the text that went to the
         // base. The base call has already read metadataKey's name and version before this body
         // runs.
         this.MetadataKey = metadataKey;
      }

      /// <summary>
      /// Gets the <see cref="MetadataKey"/> referring to the data within the <see cref="MetadataPackage"/>.
      /// </summary>
      public MetadataKey MetadataKey
      {
         // Only the constructors assign this. After the first constructor it is null whenever no
         // key could be built.
         get;
         private set;
      }
   }
}
