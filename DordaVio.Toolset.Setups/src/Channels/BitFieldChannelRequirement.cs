using System;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>Represents a requirement of a <see cref="BitField"/> channel.</summary>
  [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public class BitFieldChannelRequirement : ResourceRequirement<BitFieldChannel> {
    /// <summary>The later version of this requirement which can be serialized.</summary>
    private const int s_currentVersion = 1;
    /// <summary>Initializes a new instance of the <see cref="BitFieldChannelRequirement"/> class.</summary>
    /// <param name="validation">Indicates the level of validation to be applied to the key value associated with this requirement.</param>
    /// <param name="fixedRequirements">Indicates what requirements have been implemented by the consuming <see cref="SetupElement"/>.</param>
    public BitFieldChannelRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
      : base(UsageRestrictions.None, validation, fixedRequirements) { }

    /// <summary>Loads this element from a binary stream.</summary>
    /// <param name="reader">The reader used to deserialize this element.</param>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/>.</exception>
    /// <exception cref="IOException">An I/O problem occurred while reading from the stream.</exception>
    protected override void Deserialize(BinaryReader reader) {
      if (reader == null) {
        throw new ArgumentNullException("reader");
      }
      // The version gate rejects data written by a newer format; this class adds no fields of its
      // own beyond the base.
      var version = reader.ReadInt32();
      if (version > s_currentVersion) {
        throw new IOException(PersistenceVersionTooNew);
      }
      base.Deserialize(reader);
    }

    /// <summary>Saves this element to a binary stream.</summary>
    /// <param name="writer">The writer used to serialize this element.</param>
    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
    /// <exception cref="IOException">An I/O problem occurred while writing to the stream.</exception>
    protected override void Serialize(BinaryWriter writer) {
      if (writer == null) {
        throw new ArgumentNullException("writer");
      }
      writer.Write(s_currentVersion);
      base.Serialize(writer);
    }

    /// <summary>Gets or sets the key related to the resource.</summary>
    /// <value>The resource's key, or <see langword="null"/> if the resource is not set.</value>
    /// <exception cref="ArgumentException">
    /// The <paramref name="value"/> value doesn't match the required key type returned by the <see cref="ResourceRequirement.GetRequiredKeyType"/> method.
    /// </exception>
    public ChannelKey Key {
      // The cast yields null when no key is set or the stored key is not a channel key.
      get { return ResourceKey as ChannelKey; }
      set { ResourceKey = value; }
    }

    /// <summary>Gets the error message reported when a resource of the wrong type is used with this requirement.</summary>
    /// <param name="resource">The resource which is not of the correct type.</param>
    /// <returns>The error message.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="resource"/> is <see langword="null"/>.</exception>
    protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
      if (resource == null) {
        throw new ArgumentNullException("resource");
      }
      return string.Format(CultureInfo.CurrentCulture, ChannelResources.ResourceIsNotABitFieldChannel, resource.Name);
    }

    /// <summary>Gets a friendly name of the resource type which is permitted for this requirement.</summary>
    /// <returns>The type name.</returns>
    /// <remarks>The returned value may contain whitespaces and must be localized for the current language.</remarks>
    protected override string GetResourceTypeDisplayName() {
      // The display name is the one for channel keys in general, not one specific to bit-field
      // channels.
      return ResourceKey.GetTypeDisplayName(typeof(ChannelKey));
    }
  }
}
