using System;
using System.IO;
using DordaVio.Toolset.Licensing;

namespace DordaVio.Toolset.Metadata
{
	/// <summary>
	/// Represents a cache from a given set of key to <see cref="MetadataAppDomain"/>.
	/// </summary>
	public interface IMetadataCache
	{
        /// <summary>
        /// Raised when a new metadata app domain is created from the cache.
        /// </summary>
        event EventHandler<MetadataAppDomainCreatedEventArgs> MetadataAppDomainCreated;

        /// <summary>
        /// Raised when a new metadata pack package is added to the cache.
        /// </summary>
        event EventHandler MetadataAdded;

        /// <summary>
        /// Represents settings that impact how metadata is handled.
        /// </summary>
        IMetadataOptions MetadataOptions { get; }

		/// <summary>
		/// Instantiates a new instance of type <typeparamref name="T"/> within the contained assembly's <see cref="System.AppDomain"/>.
		/// </summary>
		/// <typeparam name="T">The type of instance to create.</typeparam>
		/// <param name="key">The key referencing a metadata bucket stored by the cache.</param>
		/// <returns>A proxy to an instance of type <typeparamref name="T"/>.</returns>
		T CreateInstanceAndUnwrap<T>(MetadataKey key);

        /// <summary>
        /// Unlike CreateInstanceAndUnwrap, this returns the remoting handle unwrapped, so the
        /// caller decides when to unwrap and passes constructor arguments in order.
        /// </summary>
        System.Runtime.Remoting.ObjectHandle CreateInstance<T>(MetadataKey key, object[] arguments);

        /// <summary>
        /// Updates the cache with a metadata package.
        /// </summary>
        /// <param name="package">A package to add to the cache.</param>
        void Update(MetadataPackage package);

        /// <summary>
        /// Opens a part of the cached package for the given key; the URI is relative to the package
        /// root.
        /// </summary>
        Stream GetStreamForCachedPackagePart(MetadataKey metadataKey, Uri relativeUri);

        /// <summary>
        /// Same as the URI overload, but the part is named by a relative file path.
        /// </summary>
        Stream GetStreamForCachedPackagePart(MetadataKey metadataKey, string relativeFilePath);
        string GetMetadataFilesDirectory(MetadataKey metadataKey);

		/// <summary>
        /// Checks to see if the cache contains any version of the specified metadata.
        /// (For example, if <code>key.MetafileVersion</code> is not 0, and it is not in the cache, then another version that is in the cache will return true).
        /// </summary>
        /// <param name="key">The key of metadata to check for existance begin in the cache.</param>
        /// <returns>True if the cache contains any version of the metadata represented by the base key, false otherwise.</returns>
        bool ContainsAtLeastMetadata(MetadataKey key);

        /// <summary>
        /// Checks to see if the cache contains the defined metadata (but does not check to see if other versions are
        /// contained within the cache).
        /// </summary>
        /// <param name="key">The key of metadata to check for existance begin in the cache.</param>
        /// <returns>True if the cache contains the specificall represented metadata, false otherwise.</returns>
        bool ContainsSpecificMetadata(MetadataKey key);

        /// <summary>
        /// Invokes the specified method in the <see cref="AppDomain"/> from the cache instance matching the specified key.
        /// </summary>
        /// <param name="key">The key representing a previously set <see cref="AppDomain"/>.</param>
        /// <param name="callbackDelegate">A delegate to be invoked in the <see cref="AppDomain"/> represented by <paramref name="key"/>.</param>
        void DoCallback(MetadataKey key, CrossAppDomainDelegate callbackDelegate);

        /// <summary>
        /// The callback receives the protection code stream and returns whether protected content
        /// may be shown.
        /// </summary>
        void SetProtectedContentViewingCheck(Func<MemoryStream, bool> showProtectedContent);
        /// <summary>
        /// Resolved by metafile name rather than by key, so it can be used before the metadata is
        /// loaded.
        /// </summary>
        System.Net.IPAddress GetDefaultIPAddress(string metafileName);

        /// <summary>
        /// Gets the pre-release tag of the metadata stored under a given <see cref="MetadataKey"/>.
        /// </summary>
        /// <param name="metadataKey">The <see cref="MetadataKey"/> of metadata in the cache.</param>
        /// <returns>The preRelease tag of the metadata, or an empty string if none is present.</returns>
        string GetPreReleaseTag(MetadataKey metadataKey);

        /// <summary>
        /// Ensures that the metadata contained within the specified metafile
        /// is cached.
        /// </summary>
        /// <param name="metafileName">The path to a metadata file that should be cached.</param>
        /// <returns>
        /// The metadata key that identifies the metadata contained within the metafile.
        /// </returns>
        MetadataKey EnsureMetadataIsCached(string metafileName);
    }
}
