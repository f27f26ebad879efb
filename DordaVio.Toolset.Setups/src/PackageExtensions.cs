namespace DordaVio.Toolset.Setups {
  using System.IO.Packaging;
  using std = System;
  using stdio = System.IO;
  using xmlres = DordaVio.Toolset.Setups.Properties.Resources;

  /// <summary>
  /// Extension helpers for System.IO.Packaging packages.
  /// </summary>
  internal static class PackageExtensions {
    /// <summary>
    /// Gets an existing part associated with the given Uri or creates one with the specified content type and 
    /// compression level.
    /// </summary>
    /// <param name="partUri">The URI of the part within the package to be created.</param>
    /// <param name="contentType">The type of content stored in the Part. Parts are encouraged, but not required, to 
    /// have a registered content type. Content Types for parts in a container can replaced at any time using PackagePart.ContentType.</param>
    /// <param name="compression">Specifies whether to compress the setup data.</param>
    /// <returns>A part on success; <c>null</c> otherwise.</returns>
    internal static PackagePart GetOrCreatePart(this Package package, std::Uri partUri, string contentType, CompressionOption compression) {
      PackagePart part;
      // If the part already exists, it is returned unchanged; contentType and compression are then
      // ignored and are not applied to it.
      if (package.PartExists(partUri))
        part = package.GetPart(partUri);
      else
        part = package.CreatePart(partUri, contentType, compression);
      return part;
    }
  }
}
