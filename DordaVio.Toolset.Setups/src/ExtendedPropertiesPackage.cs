using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Changelog;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   A base implementation of the <see cref="IExtendedProperties" /> interface that can be used to reflect all
  ///   added extended properties.
  /// </summary>
  /// <remarks>
  ///   This implementation can be given to other components so that they may add extended properties.
  /// </remarks>
  public sealed class ExtendedPropertiesPackage : IExtendedProperties
  {
    /// <summary>
    ///   The current version number of this <see cref="ExtendedPropertiesPackage" />.
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    ///   Initializes a new <see cref="ExtendedPropertiesPackage" />.
    /// </summary>
    public ExtendedPropertiesPackage()
      : this(Enumerable.Empty<String>(), 0, 0)
    {
    }

    /// <summary>
    ///   Initializes a new <see cref="ExtendedPropertiesPackage" />.
    /// </summary>
    /// <param name="tags">The tags attached to the <see cref="SetupElement" /> implementation.</param>
    /// <param name="version">The version of the <see cref="SetupElement" /> implementation.</param>
    /// <param name="manufacturerVersion">The manufacturer version of the <see cref="SetupElement" /> implementation.</param>
    /// <exception cref="ArgumentNullException">Gets thrown if <paramref name="tags" /> is <c>null</c>.</exception>
    private ExtendedPropertiesPackage(IEnumerable<String> tags, Int32 version, Int32 manufacturerVersion)
    {
      // This private constructor is reached only from the public constructor and from Read. Both
      // always pass a non-null sequence.
      if (tags == null)
        throw new ArgumentNullException("tags");

      Tags = tags;
      Version = version;
      ManufacturerVersion = manufacturerVersion;
    }

    /// <inheritdoc />
    public IEnumerable<String> Tags { get; private set; }

    /// <inheritdoc />
    public Int32 Version { get; private set; }

    /// <inheritdoc />
    public Int32 ManufacturerVersion { get; private set; }

    /// <summary>
    ///   Changes the tags.
    /// </summary>
    /// <param name="tags">The tags attached to the <see cref="SetupElement" /> implementation.</param>
    public void ChangeTags(IEnumerable<String> tags)
    {
      // Unlike the constructor, this does not check for null. A null value here makes Write fail
      // when it calls Tags.Count().
      Tags = tags;
    }

    /// <summary>
    ///   Changes the version.
    /// </summary>
    /// <param name="changelog">The changelog to use in order to retrieve the newest version.</param>
    public void ChangeVersion(IChangelog changelog)
    {
      if (changelog == null)
        throw new ArgumentNullException("changelog");

      // Both values are taken from the changelog together, so Version and ManufacturerVersion
      // always describe the same changelog state.
      Version = changelog.GetVersion();
      ManufacturerVersion = changelog.GetManufacturerVersion();
    }

    /// <summary>
    ///   Reads a <see cref="ExtendedPropertiesPackage" /> from the given stream.
    /// </summary>
    /// <param name="reader">The reader that should be used to read the extended properties.</param>
    public static ExtendedPropertiesPackage Read(BinaryReader reader)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      // Older versions pass on and newer versions are refused. Note that this throws a different
      // message resource than the setup elements do.
      if (reader.ReadInt32() > s_currentVersion)
        throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);

      var tags = new List<String>();
      // The tag count comes first, then each tag as a length-prefixed string. A count of zero or
      // less yields an empty tag list.
      var numberOfTags = reader.ReadInt32();
      for (var i = 0; i < numberOfTags; ++i)
        tags.Add(reader.ReadString());

      // Version and ManufacturerVersion follow the tags in this fixed order, which must match
      // Write.
      var version = reader.ReadInt32();
      var manufacturerVersion = reader.ReadInt32();

      return new ExtendedPropertiesPackage(tags, version, manufacturerVersion);
    }

    /// <summary>
    ///   Writes the extended properties to a given stream.
    /// </summary>
    /// <param name="writer">The writer that should be used to write the extended properties.</param>
    public void Write(BinaryWriter writer)
    {
      writer.Write(s_currentVersion);
      // Tags is enumerated twice, once for the count and once for the loop, so a lazy sequence
      // must yield the same items both times or the count will not match the strings written.
      writer.Write(Tags.Count());
      foreach (var tag in Tags)
        writer.Write(tag);

      writer.Write(Version);
      writer.Write(ManufacturerVersion);
    }
  }
}
