using DordaVio.Toolset.Metadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Implements a machine wide METAREDIRECT file. The file is stored in the user cache folder (first instance adds it to the folder) so that we
    /// can circumvent loading duplicate versions of metadata at a later version for backwards compatibility.
    /// </summary>
    public class MetadataRedirect
    {
        // Version
        private const int s_currentVersion = 1;

        // Data set name.
        private const string s_datasetName = "MetaRedirect";

        /// <summary>
        /// No validation; null values throw later when CreateDataSet writes them.
        /// </summary>
        public MetadataRedirect( string metadataName, string storeLocation)
        {
            MetafileName = metadataName;
            StoreLocation = storeLocation;
        }

        /// <summary>
        /// Any positive version reads both strings; zero or a negative version leaves both
        /// properties null.
        /// </summary>
        public MetadataRedirect( Stream stream)
        {
            // The reader is not disposed, so the caller's stream stays open.
            var reader = new BinaryReader(stream);
            if( reader.ReadInt32() > 0)
            {
                MetafileName = reader.ReadString();
                StoreLocation = reader.ReadString();
            }
        }
        
        /// <summary>
        /// Gets the name of the metadata.
        /// </summary>
        /// <value>
        /// The name of the metadata.
        /// </value>
        public string MetafileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the store location.
        /// </summary>
        /// <value>
        /// The store location.
        /// </value>
        public string StoreLocation
        {
            get;
            private set;
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public KeyValuePair<string, Stream> CreateDataSet()
        {
            Stream stream = new MemoryStream();
            // The writer is left undisposed so the memory stream stays usable.
            var writer = new BinaryWriter(stream);

            // The layout is version, metafile name, store location, matching the stream
            // constructor.
            writer.Write(s_currentVersion);
            writer.Write(MetafileName);
            writer.Write(StoreLocation);
            // Rewound so the consumer reads from the start.
            stream.Seek(0, SeekOrigin.Begin);

            return new KeyValuePair<string, Stream>(s_datasetName, stream);
        }
    }

    /// <summary>
    /// Represents a split of the metadata and model major version. Needed for split installers where we
    /// need to install a model from a different installer to the metadata.
    /// </summary>
    public class SplitMetadataModelMajorVersions
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="SplitMetadataModelMajorVersions"/> class.
        /// </summary>
        /// <param name="metadataVersionMajor">The metadata version.</param>
        /// <param name="modelVersionMajor">The model version.</param>
        public SplitMetadataModelMajorVersions(int metadataVersionMajor, int modelVersionMajor)
        {
            // No range checks; any integers are stored.
            MetadataVersionMajor = metadataVersionMajor;
            ModelVersionMajor = modelVersionMajor;
        }

        /// <summary>
        /// Gets or sets the metadata version major.
        /// </summary>
        /// <value>
        /// The metadata version major.
        /// </value>
        public int MetadataVersionMajor
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the model version major.
        /// </summary>
        /// <value>
        /// The model version major.
        /// </value>
        public int ModelVersionMajor
        {
            get; set;
        }
    }
    
    /// <summary>
    /// Represents a metadata package file.
    /// </summary>
    public class MetadataPackageFile
    {       
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            // No validation; may be null.
            get; set; 
        }
    }

    /// <summary>
    /// Represents a collection of metadata package files.
    /// </summary>
    public class MetadataPackageFileCollection : System.Collections.ObjectModel.Collection<MetadataPackageFile>
    {
        /// <summary>
        /// Exists only to give the collection its own type.
        /// </summary>
        public MetadataPackageFileCollection()
        :base()
        {
        }
    }
}
