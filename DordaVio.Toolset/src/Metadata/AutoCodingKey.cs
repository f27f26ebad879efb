using DordaVio.Toolset.Properties;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Schema;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// A key that describes a loaded metadata file uniquely.
    /// </summary>
    [Serializable]
    public class AutoCodingKey : ISerializable, ISerializableKey
    {
        /// <summary>
        /// The current serialization version.
        /// </summary>
        private const uint s_serializationVersion = 1;
        /// <summary>
        /// All three parts are required because equality and hashing read each of them.
        /// </summary>
        public AutoCodingKey(string metadataName, string projectName, Version modelVersion)
        {
            //Validate arguments
            if (string.IsNullOrEmpty(metadataName))
                throw new ArgumentNullException(nameof(metadataName));

            if (string.IsNullOrEmpty(projectName))
                throw new ArgumentNullException(nameof(projectName));

            if (modelVersion == null)
                throw new ArgumentNullException(nameof(modelVersion));

            this.MetadataName = metadataName;
            this.ProjectName = projectName;
            ModelVersion = modelVersion;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="AutoCodingKey"/> class.
        /// Deserialisation constructor.
        /// </summary>
        /// <param name="info">The serialisation information object.</param>
        /// <param name="context">The streaming context object.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/></exception>
        /// <exception cref="SerializationException">Deserialization error</exception>
        protected AutoCodingKey(SerializationInfo info, StreamingContext context)
        {
            //Validate arguments.
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            //Check the serialization version issued.
            var serialisationVersion = info.GetUInt32("SerializationVersion");
            // Older or equal versions are accepted; only newer ones are refused.
            if (serialisationVersion > s_serializationVersion)
                throw new SerializationException("The serialized object is too new.");

            //Get the data
            this.MetadataName = info.GetString("MetadataName");
            this.ProjectName = info.GetString("ProjectName");
            // Read with an explicit type to match the object stored by GetObjectData.
            ModelVersion = (Version)info.GetValue("ModelVersion", typeof(Version));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoCodingKey"/> class.
        /// </summary>
        /// <param name="reader">The reader containing a saved setup key.</param>
        /// <exception cref="System.Runtime.Serialization.SerializationException">Too new persistence version</exception>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/></exception>
        public AutoCodingKey(BinaryReader reader)
        {
            // Reads version, metadata name, project name, model version in that order.
            Deserialize(reader);
        }

        #region Implementation of ISerializable.

        /// <summary>
        /// Populates a <see cref="SerializationInfo" /> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo" /> to populate with data.</param>
        /// <param name="context">The destination (see <see cref="StreamingContext" />) for this serialization.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/></exception>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            info.AddValue("SerializationVersion", s_serializationVersion);

            //Add the data
            info.AddValue("MetadataName", this.MetadataName);
            info.AddValue("ProjectName", this.ProjectName);
            info.AddValue("ModelVersion", this.ModelVersion);
        }
        #endregion
        /// <summary>
        /// De-serialises the current instance information object from the reader provided.
        /// </summary>
        /// <param name="reader">The reader containing a saved state.</param>
        /// <exception cref="System.Runtime.Serialization.SerializationException">Too new persistence version</exception>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/></exception>
        private void Deserialize(BinaryReader reader)
        {
            // Validate args.
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            
            // Check the persistence version.
            if (reader.ReadInt32() > s_serializationVersion)
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceVersionTooNew);
            
            // Strings are read in the order Serialize writes them.
            MetadataName = reader.ReadString();
            ProjectName = reader.ReadString();

            // ReadVersion and Write(Version) must agree on the version layout.
            ModelVersion = reader.ReadVersion();
        }

        /// <summary>
        /// Writes a uint version that Deserialize reads back as an Int32; the four bytes read the
        /// same for version 1.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            // Validate args.
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // The version goes first so Deserialize can reject newer data before reading fields.
            writer.Write(s_serializationVersion);
            writer.Write(MetadataName);
            writer.Write(ProjectName);
            writer.Write(ModelVersion);
        }

        /// <summary>
        /// Gets the name of the metadata.
        /// </summary>
        /// <value>
        /// The name of the metadata.
        /// </value> 
        public string MetadataName { get; private set; }

        /// <summary>
        /// Gets the name of the project.
        /// </summary>
        /// <value>
        /// The name of the project.
        /// </value>
        public string ProjectName
        {
            get; private set;
        }

        /// <summary>
        /// Gets the model version.
        /// </summary>
        /// <value>
        /// The model version.
        /// </value>
        public  Version ModelVersion
        {
            get; private set;
        }

        /// <summary>
        /// Returns the minimum metafile name defined by metadata name and project name.
        /// </summary>
        /// <value>
        /// The file name of the metafile.
        /// </value>
        public string MetafileName
        {
            get
            {
                // Uses the current culture; with plain strings the result is "name@project", for
                // example "Engine@Rig".
                return string.Format(CultureInfo.CurrentCulture, "{0}@{1}", MetadataName, ProjectName);
            }
        }

        /// <summary>
        /// Implementation of ToString
        /// </summary>
        /// <returns>A string describing the key. </returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} MetadataName:{1}, ProjectName: {2}, ModelVersion:{3}", typeof(AutoCodingKey).Name, MetadataName, ProjectName, ModelVersion);
        }
    }

    /// <summary>
    /// Provides a equality comparison algorithm for auto coding keys based on metadata name, project name and model version.
    /// </summary>
    public class AutoCodingKeyEqualityComparer : IEqualityComparer<AutoCodingKey>
    {
        /// <summary>
        /// Private so the shared Instance is the only one.
        /// </summary>
        private AutoCodingKeyEqualityComparer()
        { 
        }

        /// <summary>
        /// Gets the instance of the equality comparer.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static readonly AutoCodingKeyEqualityComparer Instance = new AutoCodingKeyEqualityComparer();
        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first object of type <see cref="AutoCodingKey" /> to compare.</param>
        /// <param name="y">The second object of type <see cref="AutoCodingKey" /> to compare.</param>
        /// <returns>
        ///   <c>true</c> if the specified objects are equal; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(AutoCodingKey x, AutoCodingKey y)
        {
            bool result;
            
            // If the keys are the same object reference or both null return true.
            // If only one is null the result must be false.
            if (x == null)
            {
                // Two nulls are equal.
                result = y == null;
            }
            else if (y == null)
            {
                result = false;
            }
            else
            {
                // Metadata name compares ordinally; project name uses the default string equality,
                // also ordinal.
                result = x.MetadataName.Equals(y.MetadataName, StringComparison.Ordinal) &&
                     x.ProjectName.Equals(y.ProjectName) &&
                     x.ModelVersion.Equals( y.ModelVersion);
            }

            return result;
        }
      
        /// <summary>
        /// Returns a hash code for the specified object.
        /// </summary>
        /// <param name="obj">The <see cref="AutoCodingKey"/> for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns> 
        /// <exception cref="ArgumentNullException"><paramref name="obj"/> null</exception>
        public int GetHashCode(AutoCodingKey obj)
        {
            // A null key cannot be hashed, so a hash set rejects null keys here.
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            // Perform an exclusive OR on the metadata name, project name and model version.
            return obj.MetadataName.GetHashCode() ^ obj.ProjectName.GetHashCode() ^ obj.ModelVersion.GetHashCode();
        }        
    }
}
