using System;
using System.Linq;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Encapsulates information identifying metadata for a particular model
    /// </summary>
    public interface IMetadataKey
    {
        /// <summary>
        /// Gets the version of the metadata assembly 
        /// </summary>
        Version AssemblyVersion { get; }

        /// <summary>
        /// Gets the name of the metafile that contains this metadata
        /// </summary>
        string MetafileName { get; }

        /// <summary>
        /// Gets the version of the metafile that contains the metadata
        /// </summary>
        int MetafileVersion { get; }

        /// <summary>
        /// Gets the unique metadata name
        /// </summary>
        string MetadataName { get; }

        /// <summary>
        /// Gets the version of the metadata content
        /// </summary>
        Version MetadataVersion { get; }

        /// <summary>
        /// Indicates whether this metadata has been generated via automatic conversion of metadata from another toolset 
        /// (such as PECPro).
        /// </summary>
        bool IsAutoCoding { get; }

        /// <summary>
        /// Gets the primary (manually generated) <see cref="MetadataKey"/> that
        /// this key is based upon.
        /// </summary>
        /// <value>
        /// A manually generated <see cref="MetadataKey"/> instance if <see cref="IsAutoCoding"/>
        /// is true; null otherwise.
        /// </value>
        MetadataKey BaseMetadataKey { get; }

        /// <summary>
        /// Gets the <see cref="AutoCodingKey"/> that represents the auto coding name and version
        /// if <see cref="IsAutoCoding"/> is true; null otherwise.
        /// </summary>
        AutoCodingKey AutoCodingKey { get; }
    }
}
