/*
 * Identifies a metadata package by metafile name and assembly version, and can be written and read
 * either by .NET serialization or by a binary reader and writer. A name containing '@' marks an
 * auto-coding key, whose version major packs a metadata major and a model major. Every constructor
 * calls SetBaseMetadataKey, which splits that packed major into an AutoCodingKey and a base key
 * for the plain metadata. A key whose name has no '@' is its own base key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using DordaVio.Toolset.Properties;
namespace DordaVio.Toolset.Metadata
{
	[Serializable]
	public class MetadataKey : ISerializable, ISerializableKey, IMetadataKey
	{
		/// <summary>
		/// Both values are required, and the base and auto-coding parts are derived immediately.
		/// </summary>
		public MetadataKey(string metafileName, Version assemblyVersion)
		{
			if (string.IsNullOrEmpty(metafileName))
			{
				throw new ArgumentNullException("metafileName");
			}
			if (assemblyVersion == null)
			{
				throw new ArgumentNullException("assemblyVersion");
			}
			this.MetafileName = metafileName;
			this.AssemblyVersion = assemblyVersion;
			this.SetBaseMetadataKey();
		}

		/// <summary>
		/// Rejects data written with a SerializationVersion newer than this class writes; data with
		/// an older or equal version is read.
		/// </summary>
		protected MetadataKey(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			if (info.GetUInt32("SerializationVersion") > MetadataKey.s_serializationVersion)
			{
				throw new SerializationException("The serialized object is too new.");
			}
			this.MetafileName = info.GetString("MetafileName");
			this.AssemblyVersion = (Version)info.GetValue("AssemblyVersion", typeof(Version));
			this.SetBaseMetadataKey();
		}

		/// <summary>
		/// This path reads the name and version, then derives the auto-coding key and base key.
		/// </summary>
		public MetadataKey(BinaryReader reader)
		{
			this.Deserialize(reader);
			this.SetBaseMetadataKey();
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			info.AddValue("SerializationVersion", MetadataKey.s_serializationVersion);
			info.AddValue("MetafileName", this.MetafileName);
			info.AddValue("AssemblyVersion", this.AssemblyVersion);
		}

		/// <summary>
		/// Reads the fields in the same order Serialize writes them: version number, metafile name,
		/// assembly version.
		/// </summary>
		private void Deserialize(BinaryReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			if (reader.ReadInt32() > MetadataKey.s_serializationVersion)
			{
				throw new PersistenceVersionTooNewException(Resources.PersistenceVersionTooNew);
			}
			this.MetafileName = reader.ReadString();
			this.AssemblyVersion = reader.ReadVersion();
		}

		public void Serialize(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			writer.Write(MetadataKey.s_serializationVersion);
			writer.Write(this.MetafileName);
			writer.Write(this.AssemblyVersion);
		}

		public string MetafileName { get; protected set; }

		/// <summary>
		/// For auto-coding keys, this major number packs both the metadata major and the model
		/// major.
		/// </summary>
		public int MetafileVersion
		{
			get
			{
				return this.AssemblyVersion.Major;
			}
		}

		public string MetadataName
		{
			get
			{
				return this.MetafileName.Split(new char[]
				{
					'@'
				}).First();
			}
		}

		public Version MetadataVersion
		{
			get
			{
				Version result;
				if (!this.IsAutoCoding)
				{
					result = this.AssemblyVersion;
				}
				else
				{
					// Replaces the packed major with the metadata major and keeps as many parts as
					// the assembly version has. For example, major 12293 splits into metadata 3
					// and model 5, so 12293.1 becomes 3.1 and 12293.1.2 becomes 3.1.2.
					result = (this.AssemblyVersion.Build < 0) ? new Version(this.m_splitVersions.MetadataVersionMajor, this.AssemblyVersion.Minor)
						: (this.AssemblyVersion.Revision < 0) ? new Version(this.m_splitVersions.MetadataVersionMajor, this.AssemblyVersion.Minor, this.AssemblyVersion.Build)
						: new Version(this.m_splitVersions.MetadataVersionMajor, this.AssemblyVersion.Minor, this.AssemblyVersion.Build, this.AssemblyVersion.Revision);
				}
				return result;
			}
		}

		public Version AssemblyVersion { get; protected set; }

		public bool IsAutoCoding
		{
			get
			{
				return this.MetafileName.Contains("@");
			}
		}

		public AutoCodingKey AutoCodingKey { get; private set; }

		public MetadataKey BaseMetadataKey
		{
			get
			{
				return this.m_baseMetadataKey;
			}
		}

		/// <summary>
		/// Sets the split versions, auto-coding key and base key from the name and version.
		/// </summary>
		private void SetBaseMetadataKey()
		{
			if (this.IsAutoCoding)
			{
				this.m_splitVersions = MetadataKey.SplitMetafileVersion(this.MetafileVersion);
				this.SetAutoCodingKey();
				// The base key's name has no '@', so its own constructor makes it its own base and
				// the recursion stops.
				this.m_baseMetadataKey = new MetadataKey(this.MetadataName, this.MetadataVersion);
			}
			else
			{
				this.m_baseMetadataKey = this;
			}
		}

		private void SetAutoCodingKey()
		{
			int atIndex = this.MetafileName.IndexOf('@');
			// The project name is everything after the first '@'; for example, 'Foo@Bar' gives
			// metadata name Foo and project Bar. The model version keeps only the model major, as
			// Major.0.
			string projectName = (atIndex >= 0) ? this.MetafileName.Substring(atIndex + 1) : null;
			Version modelVersion = new Version(this.m_splitVersions.ModelVersionMajor, 0);
			this.AutoCodingKey = new AutoCodingKey(this.MetadataName, projectName, modelVersion);
		}

		public override string ToString()
		{
			string result;
			if (this.IsAutoCoding)
			{
				result = string.Format(CultureInfo.InvariantCulture, "{0} MetafileName:{1}, MetadataVersion:{2}, ProjectName: {3}, ModelVersion:{4}", typeof(MetadataKey).Name, this.MetafileName, this.MetadataVersion, this.AutoCodingKey.ProjectName, this.AutoCodingKey.ModelVersion);
			}
			else
			{
				result = string.Format(CultureInfo.InvariantCulture, "{0} MetafileName:{1}, MetadataVersion:{2}", typeof(MetadataKey).Name, this.MetafileName, this.MetadataVersion);
			}
			return result;
		}

		public static SplitMetadataModelMajorVersions SplitMetafileVersion(int metafileVersion)
		{
			// Worked example: CombineMetadataAndModelVersion(3, 5) gives 3 * 4096 + 5 = 12293.
			// Here 12293 & 4095 gives model 5, and the masked upper part shifted right by 12 gives
			// metadata 3.
			int metadataVersionMajor = (int)((metafileVersion & MetadataKey.s_metadataVersionMask) >> 12);
			int modelVersionMajor = metafileVersion & MetadataKey.s_modelVersionMask;
			return new SplitMetadataModelMajorVersions(metadataVersionMajor, modelVersionMajor);
		}

		public static int CombineMetadataAndModelVersion(int metadataVersionMajor, int modelVersionMajor)
		{
			// This is the inverse of SplitMetafileVersion only while the model major stays below
			// 4096, so that it fits in the low 12 bits.
			return (metadataVersionMajor << 12) + modelVersionMajor;
		}

		private const uint s_serializationVersion = 1U;

		private MetadataKey m_baseMetadataKey;

		private SplitMetadataModelMajorVersions m_splitVersions;

		private const uint s_metadataVersionMask = 268431360U;

		private const int s_modelVersionMask = 4095;
	}
}
